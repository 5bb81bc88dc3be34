using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>Satu baris output <c>df -k</c>. Ukuran dari df ditampilkan dalam 1K blok.</summary>
public sealed record DfRow(
    string Filesystem,
    long TotalBytes,
    long UsedBytes,
    long AvailableBytes,
    string MountPoint);

/// <summary>
/// Parser output <c>df -k</c> (toybox/busybox). Menangani baris filesystem panjang yang
/// ter-wrap menjadi dua baris (busybox memotong kolom saat nama filesystem melebihi lebar kolom).
/// </summary>
public sealed class DfParser : IParser<IReadOnlyList<DfRow>>
{
    private const long KibibyteInBytes = 1024;

    public ParseResult<IReadOnlyList<DfRow>> Parse(CommandResult raw)
    {
        if (!raw.Ok)
        {
            return ParseResult<IReadOnlyList<DfRow>>.Failure($"command status {raw.Status}");
        }

        var rows = new List<DfRow>();
        string? pendingFilesystem = null;

        foreach (var rawLine in raw.StdOut.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith("Filesystem", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A wrapped filesystem name held from the previous line is put back in front of this
            // line's numbers.
            var candidate = pendingFilesystem is null ? line : $"{pendingFilesystem} {line}";
            var cols = candidate.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);

            // A single token means the numbers are on the next line. Several one-token lines in a
            // row keep building up.
            if (cols.Length == 1)
            {
                // Nama filesystem panjang yang ter-wrap: baris ini menunggu angkanya di baris berikutnya.
                pendingFilesystem = candidate;
                continue;
            }

            // The pending name is cleared here, so a row that is malformed later cannot carry it
            // into the next row.
            pendingFilesystem = null;

            if (cols.Length < 6)
            {
                continue;
            }

            var mountPoint = cols[^1];
            // Columns are counted from the end (mount, use%, avail, used, total) so a filesystem
            // name that contains spaces still lines up.
            if (!TryParseKibibytes(cols[^5], out var totalK)
                || !TryParseKibibytes(cols[^4], out var usedK)
                || !TryParseKibibytes(cols[^3], out var availableK))
            {
                continue;
            }

            // Everything before the five numeric columns is the filesystem name. For example, "a b
            // 100 40 60 40% /x" gives "a b".
            var filesystem = string.Join(' ', cols[..^5]);
            // df -k reports 1 KiB blocks. For example, 2048 becomes 2,097,152 bytes.
            rows.Add(new DfRow(
                filesystem,
                totalK * KibibyteInBytes,
                usedK * KibibyteInBytes,
                availableK * KibibyteInBytes,
                mountPoint));
        }

        // Output with no rows at all counts as a failure, not an empty success.
        if (rows.Count == 0)
        {
            return ParseResult<IReadOnlyList<DfRow>>.Failure("no df rows parsed");
        }

        return ParseResult<IReadOnlyList<DfRow>>.Success(rows);
    }

    private static bool TryParseKibibytes(string value, out long kibibytes)
    {
        return long.TryParse(value, out kibibytes);
    }
}
