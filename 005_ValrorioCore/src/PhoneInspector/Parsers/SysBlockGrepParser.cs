/*
 * Builds a map from block device name to the text grep -H printed after the file path, keyed by
 * the path segment right after /sys/class/block/. A failed command or empty output gives an empty
 * map rather than an error.
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>Output: <c>grep -H uevent /sys/class/block/*/uevent</c>.</summary>
public static class SysBlockGrepParser
{
    private const string Prefix = "/sys/class/block/";

    public static IReadOnlyDictionary<string, string> Parse(CommandResult raw)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);

        if (!raw.Ok || string.IsNullOrEmpty(raw.StdOut))
        {
            return map;
        }

        foreach (var rawLine in raw.StdOut.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r', '\n');
            if (line.Length == 0)
            {
                continue;
            }

            // The first colon separates path from content, so colons inside the content survive; a
            // colon at index 0 means there is no path.
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            var path = line[..colon];
            var content = line[(colon + 1)..].Trim();

            var prefixIdx = path.IndexOf(Prefix, StringComparison.Ordinal);
            if (prefixIdx < 0)
            {
                continue;
            }

            var afterPrefix = path[(prefixIdx + Prefix.Length)..];
            var slash = afterPrefix.IndexOf('/');
            if (slash <= 0)
            {
                continue;
            }

            // For "/sys/class/block/sda1/uevent:MAJOR=8" dev is "sda1" and content "MAJOR=8". Only
            // the first line seen for a device is kept, and later lines for it are ignored.
            var dev = afterPrefix[..slash];
            if (!map.ContainsKey(dev))
            {
                map[dev] = content;
            }
        }

        return map;
    }
}
