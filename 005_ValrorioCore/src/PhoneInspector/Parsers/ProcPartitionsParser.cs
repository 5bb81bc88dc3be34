/*
 * Turns /proc/partitions text into typed entries. Blank lines and the header are skipped, and each
 * remaining line is split on whitespace; a line becomes an entry only if its first three columns
 * parse as numbers. Failure is returned when the command failed or when no line qualified, so
 * Success always carries at least one entry.
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>Satu baris /proc/partitions: "major minor #blocks name" (blok 1KiB).</summary>
public sealed record ProcPartitionEntry(int Major, int Minor, long Blocks1K, string Name);

public sealed class ProcPartitionsParser : IParser<IReadOnlyList<ProcPartitionEntry>>
{
    public ParseResult<IReadOnlyList<ProcPartitionEntry>> Parse(CommandResult raw)
    {
        if (!raw.Ok)
        {
            return ParseResult<IReadOnlyList<ProcPartitionEntry>>.Failure($"command status {raw.Status}");
        }

        var entries = new List<ProcPartitionEntry>();
        foreach (var line in raw.StdOut.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("major", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A line like "179 4 65536 mmcblk0p4" gives Major 179, Minor 4, Blocks1K 65536 and
            // Name mmcblk0p4. Columns past the fourth are ignored, and a line where any number
            // fails to parse is dropped without error.
            var cols = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (cols.Length >= 4
                && int.TryParse(cols[0], out var major)
                && int.TryParse(cols[1], out var minor)
                && long.TryParse(cols[2], out var blocks))
            {
                entries.Add(new ProcPartitionEntry(major, minor, blocks, cols[3]));
            }
        }

        if (entries.Count == 0)
        {
            return ParseResult<IReadOnlyList<ProcPartitionEntry>>.Failure("no partitions parsed");
        }

        return ParseResult<IReadOnlyList<ProcPartitionEntry>>.Success(entries);
    }
}
