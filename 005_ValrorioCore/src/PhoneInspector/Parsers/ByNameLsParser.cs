using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>Output: <c>ls -l /dev/block/bootdevice/by-name/</c>.</summary>
public static class ByNameLsParser
{
    /// <summary>Key: partition name, value: resolved device basename (e.g. <c>mmcblk0p4</c>).</summary>
    public static IReadOnlyDictionary<string, string> Parse(CommandResult raw)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);

        if (!raw.Ok || string.IsNullOrEmpty(raw.StdOut))
        {
            return map;
        }

        foreach (var rawLine in raw.StdOut.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Expected format: "lrwxrwxrwx 1 root root 19 1970-01-01 00:00 boot -> /dev/block/mmcblk0p4"
            var arrowIdx = line.IndexOf("->", StringComparison.Ordinal);
            if (arrowIdx < 0)
            {
                // Skip any malformed or directory-only output (e.g. "total X", "drwxr-xr-x")
                continue;
            }

            var left = line[..arrowIdx].Trim();
            var right = line[(arrowIdx + 2)..].Trim();

            if (left.Length == 0 || right.Length == 0)
            {
                continue;
            }

            // The link header fields usually end with the link name itself.
            var cols = left.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // The link name is taken as the last field before "->". A name with spaces would keep
            // only its last word.
            var name = cols[^1];

            // Right side must contain the target device path; take the basename
            var slash = right.LastIndexOf('/');
            // Only the basename is kept. "/dev/block/mmcblk0p4" becomes "mmcblk0p4", and a target
            // with no slash is used as it is.
            var target = slash >= 0 ? right[(slash + 1)..] : right;

            if (name.Length == 0 || target.Length == 0)
            {
                continue;
            }

            // If the same name appears twice, the later line overwrites the earlier one.
            map[name] = target;
        }

        return map;
    }
}
