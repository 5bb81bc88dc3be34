/*
 * Turns "Key: value kB" lines into a case-insensitive map of kB values, and fails when MemTotal is
 * absent.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>
/// Parses /proc/meminfo into a key -> kB dictionary. MemTotal (KB) is required.
/// </summary>
public sealed class MeminfoParser : IParser<IReadOnlyDictionary<string, long>>
{
    /// <summary>
    /// Keys may contain parentheses, as in "Active(anon)"; lines without a kB unit do not match and
    /// are skipped.
    /// </summary>
    private static readonly Regex Line = new(@"^(?<k>[\w()]+):\s+(?<v>\d+)\s*kB", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public ParseResult<IReadOnlyDictionary<string, long>> Parse(CommandResult raw)
    {
        if (!raw.Ok) return ParseResult<IReadOnlyDictionary<string, long>>.Failure($"command status {raw.Status}");

        var dict = new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var row in raw.StdOut.Split('\n'))
        {
            var m = Line.Match(row.Trim());
            if (!m.Success) continue;
            // A repeated key keeps its last value, and a value too large for a long is dropped.
            if (long.TryParse(m.Groups["v"].Value, out long kb)) dict[m.Groups["k"].Value] = kb;
        }

        if (!dict.ContainsKey("MemTotal"))
            return ParseResult<IReadOnlyDictionary<string, long>>.Failure("MemTotal not found");

        return ParseResult<IReadOnlyDictionary<string, long>>.Success(dict);
    }
}
