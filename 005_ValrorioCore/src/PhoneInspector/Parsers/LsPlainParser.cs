/*
 * Splits plain ls output of partition names into a flat list, treating every run of spaces, tabs
 * and line breaks as a separator, so one-name-per-line and column layouts give the same list.
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>Output: <c>ls /dev/block/bootdevice/by-name/</c> (nama per-baris atau kolom).</summary>
public static class LsPlainParser
{
    public static IReadOnlyList<string> Parse(CommandResult raw)
    {
        var names = new List<string>();
        if (!raw.Ok || string.IsNullOrEmpty(raw.StdOut))
        {
            return names;
        }

        foreach (var token in raw.StdOut.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var name = token.Trim();
            // A token ending in a colon is dropped as a listing header, so "by-name:" adds
            // nothing.
            if (name.Length == 0 || name.EndsWith(":", StringComparison.Ordinal))
            {
                continue;
            }

            names.Add(name);
        }

        return names;
    }
}
