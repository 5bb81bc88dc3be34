using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;
using Valrorio.Core.PhoneInspector.Parsers;

namespace Valrorio.Core.PhoneInspector.Inspectors;

/// <summary>
/// Native Android block + partition enumeration mapped through the <see cref="Evidence"/> policy.
/// The sources are the sysfs attribute read, <c>/proc/partitions</c> and the by-name listing.
/// An unreadable <c>/sys/class/block</c> reads as a mask (<c>Restricted</c>), while absent
/// parse signal stays <c>Unknown</c>.
/// </summary>
public static class BlockDeviceMapper
{
    // `grep .` both names and reads every /sys/.../block/<dev>/<attr> file — one shell, all disks.
    private const string SysReadCommand = "adb shell grep . /sys/class/block/*";
    private const string ProcPartitionsCommand = "adb shell cat /proc/partitions";
    private const string ByNameCommand = "adb shell ls -l /dev/block/by-name/";

    public static IReadOnlyList<BlockDevice> BuildBlockDevices(BlockRawData d)
    {
        // Names are the union of /proc/partitions and the sysfs dev and size maps, so a device
        // seen by only one source still gets an entry; ordinal sorting keeps the output order
        // stable.
        var names = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var pe in d.Proc) names.Add(pe.Name);
        foreach (var key in d.Dev.Keys) names.Add(key);
        foreach (var key in d.Size.Keys) names.Add(key);

        // ToDictionary throws on a duplicate name, so the proc entries must be unique by name.
        var procByName = d.Proc.ToDictionary(p => p.Name, p => p, StringComparer.Ordinal);
        var devices = new List<BlockDevice>();
        foreach (var name in names)
        {
            var major = Evidence.Unknown<int>();
            var minor = Evidence.Unknown<int>();
            // The sysfs dev value is "major:minor", e.g. "179:0"; anything that does not split
            // into exactly two integers falls through to /proc/partitions.
            if (d.Dev.TryGetValue(name, out var devStr) && devStr.Contains(':'))
            {
                var m = devStr.Split(':');
                if (m.Length == 2 && int.TryParse(m[0], out var maj) && int.TryParse(m[1], out var min))
                {
                    major = Known(maj, SysReadCommand, $"{name}/dev: {devStr}", SourceChannel.AdbShellSys);
                    minor = Known(min, SysReadCommand, $"{name}/dev: {devStr}", SourceChannel.AdbShellSys);
                }
            }
            // /proc/partitions fills major and minor only when sysfs gave no usable pair, so sysfs
            // wins whenever both exist.
            if (!major.IsKnown && procByName.TryGetValue(name, out var pp))
            {
                major = Known(pp.Major, ProcPartitionsCommand, $"{pp.Major} {pp.Minor} {pp.Blocks1K} {name}", SourceChannel.AdbShellProc);
                minor = Known(pp.Minor, ProcPartitionsCommand, $"{pp.Major} {pp.Minor} {pp.Blocks1K} {name}", SourceChannel.AdbShellProc);
            }

            var size = Evidence.Unknown<long>();
            if (d.Size.TryGetValue(name, out var sec) && long.TryParse(sec, out var secs))
            {
                // sysfs size counts 512-byte sectors regardless of the logical block size:
                // 61071360 sectors → 31268536320 bytes.
                size = Known(secs * 512L, SysReadCommand, $"{name}/size: {sec}", SourceChannel.AdbShellSys);
            }
            else if (procByName.TryGetValue(name, out var procEntry))
            {
                // /proc/partitions counts 1 KiB blocks: 30535680 blocks → 31268536320 bytes.
                size = Known(procEntry.Blocks1K * 1024L, ProcPartitionsCommand, $"{name} {procEntry.Blocks1K} blocks", SourceChannel.AdbShellProc);
            }

            // Attribute facts turn Restricted instead of Unknown only when the whole sysfs read
            // was unreadable.
            var ro = BoolAttr(d.Ro, name, "ro", d.SysReadable);
            var removable = BoolAttr(d.Removable, name, "removable", d.SysReadable);
            var logical = IntAttr(d.LogicalBlock, name, "queue/logical_block_size", d.SysReadable);
            var physical = IntAttr(d.PhysicalBlock, name, "queue/physical_block_size", d.SysReadable);
            var parent = DeriveParent(name);
            // The shape rule alone cannot tell a digit-ended whole disk (mmcblk0, nvme0n1) from a
            // partition, so a derived parent counts only when that device was actually seen.
            var parentEv = parent.Length > 0 && names.Contains(parent)
                ? Known(parent, SysReadCommand, $"{name} → parent {parent}", SourceChannel.AdbShellSys)
                : Evidence.Unknown<string>();

            devices.Add(new BlockDevice(
                Known(name, SysReadCommand, name, SourceChannel.AdbShellSys),
                major, minor, size, logical, physical, ro, removable, parentEv));
        }

        return devices;
    }

    public static IReadOnlyList<Partition> BuildPartitions(BlockRawData d)
    {
        var procByName = d.Proc.ToDictionary(p => p.Name, p => p, StringComparer.Ordinal);
        var partitions = new List<Partition>();
        foreach (var pair in d.ByName.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            var part = pair.Key;
            var device = pair.Value;
            var parent = DeriveParent(device);
            // Only the kernel name prefix "dm-" marks a device-mapper partition; every other
            // target counts as physical.
            var kind = device.StartsWith("dm-", StringComparison.Ordinal) ? PartitionKind.LogicalPartition : PartitionKind.PhysicalPartition;
            // Size comes only from /proc/partitions here, so a by-name target missing from it
            // keeps an Unknown size.
            var size = procByName.TryGetValue(device, out var pp)
                ? Known(pp.Blocks1K * 1024L, ProcPartitionsCommand, $"{device} {pp.Blocks1K} blocks", SourceChannel.AdbShellProc)
                : Evidence.Unknown<long>();
            var src = new SourceRef(
                ByNameCommand,
                $"{part} -> {device}",
                device,
                SourceChannel.AdbShell,
                Confidence.High);
            // The fourth field is always Unknown; this mapper has no source for it.
            partitions.Add(new Partition(
                Evidence.Known(part, Confidence.High, src),
                Evidence.Known(device, Confidence.High, src),
                // As for block devices, a derived parent counts only when that device was seen.
                parent.Length > 0 && (procByName.ContainsKey(parent) || d.Dev.ContainsKey(parent) || d.Size.ContainsKey(parent))
                    ? Evidence.Known(parent, Confidence.High, src)
                    : Evidence.Unknown<string>(),
                Evidence.Unknown<long>(),
                size,
                Evidence.Known(kind, Confidence.High, src)));
        }

        return partitions;
    }

    public static PartitionMapping BuildMapping(BlockRawData d, bool byNameAttempted)
    {
        // A non-empty listing is reported as a single High-confidence fact holding the whole name
        // → device map.
        if (d.ByName.Count > 0)
        {
            var src = new SourceRef(
                ByNameCommand,
                $"{d.ByName.Count} entries",
                $"{d.ByName.Count} mappings",
                SourceChannel.AdbShell,
                Confidence.High);
            return new PartitionMapping(Evidence.Known<IReadOnlyDictionary<string, string>>(d.ByName, Confidence.High, src));
        }
        // The by-name listing was attempted but yielded nothing: report the gap as a mask.
        return new PartitionMapping(byNameAttempted
            ? Evidence.Restricted<IReadOnlyDictionary<string, string>>()
            : Evidence.Unknown<IReadOnlyDictionary<string, string>>());
    }

    // --- evidence + derivation helpers -------------------------------------

    private static Evidence<T> Known<T>(T v, string command, string payload, SourceChannel channel) =>
        Evidence.Known(v, Confidence.High, new SourceRef(command, payload, v?.ToString() ?? "", channel, Confidence.High));

    private static Evidence<bool> BoolAttr(
        IReadOnlyDictionary<string, string> p, string name, string attr, bool sysReadable)
    {
        if (p.TryGetValue(name, out var v))
        {
            // Only a trimmed "1" reads as true; "0", or any other value, reads as false.
            return Known(v.Trim() == "1", SysReadCommand, $"{name}/{attr}: {v}", SourceChannel.AdbShellSys);
        }
        // A readable /sys means this file is simply not exposed → Unknown.
        // Unreadable /sys → we masked it → Restricted.
        return sysReadable ? Evidence.Unknown<bool>() : Evidence.Restricted<bool>();
    }

    private static Evidence<int> IntAttr(
        IReadOnlyDictionary<string, string> p, string name, string attr, bool sysReadable)
    {
        // A present but non-integer value is treated like an absent one, so it can come out
        // Restricted when sysfs is unreadable.
        if (p.TryGetValue(name, out var v) && int.TryParse(v.Trim(), out var n))
        {
            return Known(n, SysReadCommand, $"{name}/{attr}: {v}", SourceChannel.AdbShellSys);
        }
        return sysReadable ? Evidence.Unknown<int>() : Evidence.Restricted<int>();
    }

    /// <summary>
    /// The whole-disk parent of a partition name — pure shape rule, "" when there is no parent:
    /// <c>mmcblk0p11</c> → <c>mmcblk0</c>, <c>sda3</c> → <c>sda</c>, while <c>sda</c> has no parent.
    /// <c>dm-N</c> is treated as its own root here (its map name lives in by-name, not the kernel name).
    /// </summary>
    public static string DeriveParent(string name)
    {
        if (name.StartsWith("dm-", StringComparison.Ordinal))
        {
            return "";
        }

        // Longest trailing-digit suffix = the partition number. A name without trailing digits
        // (sda, vdb) is already a whole disk, so it has no parent.
        var numStart = name.Length;
        // Walks back over the trailing digits: "mmcblk0p11" stops with numStart at 8, leaving
        // "mmcblk0p".
        while (numStart > 0 && char.IsDigit(name[numStart - 1]))
        {
            numStart--;
        }

        if (numStart == name.Length)
        {
            return "";
        }

        var alpha = name[..numStart];
        // mmcblk0p11 / nvme0n1p3: the `pN` the kernel inserts after a trailing digit marks a
        // partition; the disk is everything before that `p`.
        if (alpha.EndsWith("p", StringComparison.Ordinal) && alpha.Length >= 2 && char.IsDigit(alpha[^2]))
        {
            // "mmcblk0p" → "mmcblk0"; the digit check keeps a name that merely ends in "p" before
            // its number intact.
            return alpha[..^1];
        }

        return alpha;
    }
}
