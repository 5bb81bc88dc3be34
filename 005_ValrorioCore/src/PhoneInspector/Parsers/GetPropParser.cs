/*
 * Maps each [key]: [value] line of getprop output into a case-sensitive dictionary, dropping lines
 * that do not match the pattern.
 */
using System.Text.RegularExpressions;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>
/// Parses the output of <c>getprop</c>, which prints lines of the form
/// <c>[key]: [value]</c>.
/// </summary>
public sealed class GetPropParser : IParser<IReadOnlyDictionary<string, string>> {
    /// <summary>
    /// The key stops at the first ]: while the value runs to the last ] on the line, so [a.b]: [x]
    /// gives key a.b and value x.
    /// </summary>
    private static readonly Regex Pattern = new(@"^\[(?<k>.*?)\]:\s*\[(?<v>.*)\]$", RegexOptions.Compiled);

    public ParseResult<IReadOnlyDictionary<string, string>> Parse(CommandResult raw) {
        if (!raw.Ok)
            return ParseResult<IReadOnlyDictionary<string, string>>.Failure($"command status {raw.Status}");

        Dictionary<string, string> map = new(StringComparer.Ordinal);
        string[] lines = raw.StdOut.Split('\n');
        foreach (string line in lines) {
            // Only trailing characters are trimmed, so a line with leading spaces fails the ^\[
            // anchor.
            string trimmed = line.TrimEnd('\r', '\n', ' ');
            if (trimmed.Length == 0) continue;
            Match m = Pattern.Match(trimmed);
            // A repeated key overwrites the earlier value.
            if (m.Success) map[m.Groups["k"].Value] = m.Groups["v"].Value;
        }

        if (map.Count == 0) return ParseResult<IReadOnlyDictionary<string, string>>.Failure("no properties parsed");
        return ParseResult<IReadOnlyDictionary<string, string>>.Success(map);
    }
}
