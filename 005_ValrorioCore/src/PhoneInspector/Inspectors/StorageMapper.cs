/*
 * Builds StorageInfo from the parsed df row for /data and the parsed mount list. Total and
 * available space share one SourceRef, and they are both Known or both Unknown depending only on
 * whether the df row exists. The mount list is Known when it has at least one entry.
 */
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;
using Valrorio.Core.PhoneInspector.Parsers;

namespace Valrorio.Core.PhoneInspector.Inspectors;

/// <summary>
/// Maps df /data and the mount table into StorageInfo.
/// Capacity from the /data partition is reported at Medium confidence.
/// </summary>
public static class StorageMapper
{
    public static StorageInfo Build(DfRow? dataRow, IReadOnlyList<MountEntry>? mounts)
    {
        Evidence<long> total, avail;
        if (dataRow is not null)
        {
            // The raw text is shortened to the filesystem and mount point rather than the full df
            // line.
            var tr = new SourceRef("adb shell df /data", $"{dataRow.Filesystem} … {dataRow.MountPoint}",
                dataRow.TotalBytes.ToString(), SourceChannel.AdbShell, Confidence.Medium);
            // Copies the total's SourceRef and changes only the parsed value, so both figures cite
            // the same command and line.
            var ar = tr with { ParsedValue = dataRow.AvailableBytes.ToString() };
            total = Evidence.Known(dataRow.TotalBytes, Confidence.Medium, tr);
            avail = Evidence.Known(dataRow.AvailableBytes, Confidence.Medium, ar);
        }
        else
        {
            total = Evidence.Unknown<long>();
            avail = Evidence.Unknown<long>();
        }

        Evidence<IReadOnlyList<MountEntry>> mnt;
        if (mounts is not null && mounts.Count > 0)
        {
            var r = new SourceRef("adb shell cat /proc/mounts", $"{mounts.Count} mounts",
                $"{mounts.Count} entries", SourceChannel.AdbShellProc, Confidence.High);
            mnt = Evidence.Known(mounts, Confidence.High, r);
        }
        else mnt = Evidence.Unknown<IReadOnlyList<MountEntry>>();

        return new StorageInfo(total, avail, mnt);
    }
}
