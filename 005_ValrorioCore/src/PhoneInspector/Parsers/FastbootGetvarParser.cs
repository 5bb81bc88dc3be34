/*
 * Builds a case-insensitive variable map from fastboot getvar output, reading stdout and stderr
 * together and without checking the command status, and fails only when the text is blank or no
 * key: value pair is found.
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>
/// Parses output of <c>fastboot getvar all</c> from both stdout and stderr,
/// splitting lines on <c>key: value</c> pairs and stripping the optional
/// <c>(bootloader) </c> prefix. The first value seen for a key wins.
/// </summary>
public sealed class FastbootGetvarParser : IParser<IReadOnlyDictionary<string, string>> {
    private const string BootPrefix = "(bootloader) ";

    public ParseResult<IReadOnlyDictionary<string, string>> Parse(CommandResult raw) {
        // Null streams count as empty; the newline keeps the last stdout line from running into
        // the first stderr line.
        string combined = (raw.StdOut ?? string.Empty) + "\n" + (raw.StdErr ?? string.Empty);
        if (string.IsNullOrWhiteSpace(combined))
            return ParseResult<IReadOnlyDictionary<string, string>>.Failure($"empty output (status {raw.Status})");

        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (string line in combined.Split('\n')) {
            string trimmed = line.Trim();
            if (trimmed.Length == 0) continue;
            if (trimmed.StartsWith(BootPrefix, StringComparison.Ordinal))
                trimmed = trimmed[BootPrefix.Length..].Trim();
            // Lines starting with finished, in any case, are dropped before they can be split into
            // a key.
            if (trimmed.StartsWith("finished", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("Finished", StringComparison.OrdinalIgnoreCase))
                continue;

            // The separator is a colon followed by a space, so a line like a:b with no space is
            // skipped.
            int sep = trimmed.IndexOf(": ", StringComparison.Ordinal);
            if (sep <= 0) continue;

            string key = trimmed[..sep].Trim();
            string value = trimmed[(sep + 2)..].Trim();
            if (key.Length == 0) continue;
            // An all key with an empty value is skipped rather than stored.
            if (key.Equals("all", StringComparison.OrdinalIgnoreCase) && value.Length == 0) continue;
            // Because keys compare case-insensitively, Slot and slot collide and the first one
            // seen is kept.
            if (map.ContainsKey(key)) continue;
            map[key] = value;
        }
        if (map.Count == 0)
            return ParseResult<IReadOnlyDictionary<string, string>>.Failure("no fastboot variables parsed");
        return ParseResult<IReadOnlyDictionary<string, string>>.Success(map);
    }
}
