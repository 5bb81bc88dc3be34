/*
 * Turns raw Android storage readings (block device lists, getprop values, by-name and mapper
 * symlink maps, sysfs SCSI and MMC attributes, lpdump rows and a raw GPT) into Evidence values,
 * each with a confidence and a SourceRef naming the command it came from. The StorageType from
 * DetectStorageType is what BuildUfs and BuildEmmc check, and each returns null for the other
 * type. BuildDynamic derives super and logical partitions from symlink maps.
 * BuildDynamicFromLpdump builds the same DynamicPartitionInfo from lpdump rows at High confidence,
 * and LogicalOf reads the list back out of either. All members are static, share no state, and
 * build their own lookup dictionaries from the block device list on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;
using Valrorio.Core.PhoneInspector.Parsers;

namespace Valrorio.Core.PhoneInspector.Inspectors;

/// <summary>
/// Memetakan mentah storage (block device, bootdevice, by-name, LPDUMP) menjadi
/// nilai model bukti-terbobot: storage UFS/eMMC, UFS LUN/region, eMMC boot/RPMB,
/// serta dynamic partition/super/logical.
/// Semua penentuan ber-CONFIDENCE-labelled (DESIGN A.2).
/// </summary>
public static class StorageArchMapper
{
    /// <summary>
    /// Tentukan tipe storage: UFS jika ada /dev/block/sda atau bootdevice berisi ufs,
    /// eMMC jika mmcblk0, Unknown dengan alasan.
    /// </summary>
    public static Evidence<StorageType> DetectStorageType(
        IReadOnlyDictionary<string, string> props,
        IReadOnlyList<BlockDevice> blockDevices,
        IReadOnlyCollection<string>? extraNames = null)
    {
        // The ordinal set merges known block device names with extraNames and drops duplicates;
        // devices whose Name is not known are skipped.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in blockDevices)
            if (b.Name.IsKnown) names.Add(b.Name.Value);
        if (extraNames is not null)
            foreach (var n in extraNames) names.Add(n);

        // Bukti blok mentah
        var blockRef = new SourceRef(
            "adb shell ls /dev/block; ls /sys/class/block",
            string.Join(",", names.Take(16)),
            "block names",
            SourceChannel.AdbShellSys,
            Confidence.High);

        // 1) Bootdevice kernel berisi "ufs" → UFS
        if (props.TryGetValue("ro.boot.bootdevice", out var bootdevice) && bootdevice.Length > 0)
        {
            var lower = bootdevice.ToLowerInvariant();
            // This SourceRef is built before the "ufs" test, so when the bootdevice is not UFS it
            // is discarded and rebuilt in step 3.
            var bootRef = new SourceRef(
                "adb shell getprop ro.boot.bootdevice",
                $"[ro.boot.bootdevice]: [{bootdevice}]",
                bootdevice,
                SourceChannel.AdbGetprop,
                Confidence.High);
            // The match runs on the lowered string, so any case of "ufs" in the bootdevice counts.
            // Because this check comes before the mmcblk0 test, a UFS bootdevice wins even when
            // mmcblk0 is also listed.
            if (lower.Contains("ufs"))
                return Evidence.Known(StorageType.Ufs, Confidence.High, bootRef);
        }

        // 2) mmcblk0 ada → eMMC
        if (names.Contains("mmcblk0"))
            return Evidence.Known(StorageType.Emmc, Confidence.High, blockRef);

        // 3) Bootdevice kernel bernada eMMC (sdhci/emmc/mmc/dw_mmc)
        if (props.TryGetValue("ro.boot.bootdevice", out var bootdeviceFallback) && bootdeviceFallback.Length > 0)
        {
            var lower = bootdeviceFallback.ToLowerInvariant();
            var bootRef = new SourceRef(
                "adb shell getprop ro.boot.bootdevice",
                $"[ro.boot.bootdevice]: [{bootdeviceFallback}]",
                bootdeviceFallback,
                SourceChannel.AdbGetprop,
                Confidence.High);
            // Step 3 runs only when the bootdevice was not UFS and no mmcblk0 name exists. Any of
            // these substrings gives eMMC at High confidence.
            if (lower.Contains("sdhci") || lower.Contains("emmc") || lower.Contains("mmc") || lower.Contains("sdhc") || lower.Contains("dw_mmc"))
                return Evidence.Known(StorageType.Emmc, Confidence.High, bootRef);
        }

        // 4) Block device names
        if (names.Any(IsUfsLunName))
            return Evidence.Known(StorageType.Ufs, Confidence.Medium, blockRef);
        // The sdX test runs before the mmcblk test, so a list holding both "sda" and "mmcblk1"
        // gives Ufs. Either match here is Medium, because it rests on names alone.
        if (names.Any(n => n.StartsWith("mmcblk", StringComparison.Ordinal)))
            return Evidence.Known(StorageType.Emmc, Confidence.Medium, blockRef);

        // This is reached when nothing matched, including empty props and an empty device list; no
        // SourceRef is attached.
        return Evidence.Unknown<StorageType>();
    }

    /// <summary>Bangun evidence UFS dari mentah, atau null bila bukan UFS.</summary>
    public static UfsInfo? BuildUfs(StorageType type, IReadOnlyList<BlockDevice> blockDevices,
        IReadOnlyDictionary<string, string> byNamePartitions, StorageRawData s)
    {
        if (type != StorageType.Ufs) return null;

        // ToDictionary throws on duplicate keys, so two block devices with the same known name
        // make this method fail.
        var sd = blockDevices.Where(b => b.Name.IsKnown).ToDictionary(b => b.Name.Value, b => b, StringComparer.Ordinal);
        var luns = new List<UfsLun>();
        // Only exact three-letter sdX names count as LUNs, so partitions such as "sda5" are
        // excluded. The ordinal sort puts sda before sdb.
        foreach (var name in sd.Keys.Where(IsUfsLunName).OrderBy(n => n, StringComparer.Ordinal))
        {
            var blk = sd[name];
            var ddRef = new SourceRef(
                "adb shell grep . /sys/class/block/sd*/device/*",
                $"LUN {name}",
                name,
                SourceChannel.AdbShellSys,
                Confidence.High);
            // The LUN index comes from the third letter: "sdc" gives 'c' - 'a' = 2.
            luns.Add(new UfsLun(
                Evidence.Known(name[2] - 'a', Confidence.High, ddRef),
                blk.SizeBytes,
                blk.LogicalBlockSize));
        }

        // Fallback: jika sda* tidak muncul di block device (restricted by-name listing),
        // derive dari cara-name by-name partition untuk menghitung jumlah LUN.
        if (luns.Count == 0)
        {
            // The fallback runs only when no sdX device was listed. The sorted set collapses every
            // partition of one disk into one LUN, so targets "sda1" to "sda30" yield just "sda".
            var sdNames = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var target in byNamePartitions.Values)
            {
                var parent = BlockDeviceMapper.DeriveParent(target); // cth: "sda5" → "sda"
                // Parents that are not exactly sdX, such as mmcblk names, are dropped here.
                if (IsUfsLunName(parent)) sdNames.Add(parent);
            }
            foreach (var name in sdNames)
            {
                var ddRef = new SourceRef(
                    "adb shell ls -l /dev/block/by-name/",
                    $"LUN {name} (dari by-name)",
                    name,
                    SourceChannel.AdbShell,
                    Confidence.Medium); // jumlah valid, ukuran tidak (sudah Restricted)
                // The by-name listing gives no sizes, so size and logical block size are
                // Restricted. The index is Medium because it is inferred from partition targets.
                luns.Add(new UfsLun(
                    Evidence.Known(name[2] - 'a', Confidence.Medium, ddRef),
                    Evidence.Restricted<long>(),
                    Evidence.Restricted<int>()));
            }
        }

        // Inquiry (vendor/model) dan rev firmware
        Evidence<string> inquiry = InquiryEvidence(s, true); // vendor/model otomatis dari LUN[device]
        // The revision is taken from the first key beginning with "sd" in ordinal order. Because
        // required is true, a missing value becomes Restricted rather than Unknown.
        Evidence<string> rev = ScsiEvidence(s.ScsiRev, "sd", "device/rev", true);

        // Daftar LUN
        var lunEvidence = luns.Count > 0
            ? Evidence.Known<IReadOnlyList<UfsLun>>(luns, Confidence.Medium,
                new SourceRef("adb shell", $"{luns.Count} LUN", $"{luns.Count} LUN",
                    SourceChannel.AdbShellSys, Confidence.Medium))
            : Evidence.Restricted<IReadOnlyList<UfsLun>>();

        // Inquiry and revision can be Restricted while the LUN list is Known, and the reverse;
        // each field stands on its own evidence.
        return new UfsInfo(inquiry, lunEvidence, rev);
    }

    /// <summary>Bangun evidence eMMC dari mentah, atau null bila bukan eMMC.</summary>
    public static EmmcInfo? BuildEmmc(StorageType type, IReadOnlyList<BlockDevice> blockDevices, StorageRawData s)
    {
        if (type != StorageType.Emmc) return null;

        // Duplicate known device names make ToDictionary throw here as well.
        var idxMap = blockDevices.Where(b => b.Name.IsKnown).ToDictionary(b => b.Name.Value, b => b, StringComparer.Ordinal);

        // CID
        Evidence<string> cid = MmcEvidence(s.MmcCid, "mmcblk0", "mmcblk", "device/cid", SourceChannel.AdbShellSys);

        // Ukuran mmcblk0
        Evidence<long> blockCount = idxMap.TryGetValue("mmcblk0", out var mmc0) ? mmc0.SizeBytes : Evidence.Unknown<long>();

        // Boot partitions (mmcblk0boot0 + mmcblk0boot1)
        long bootSize = 0;
        // The flag separates "no boot partition had a known size" (Unknown) from a real total. For
        // example, if only mmcblk0boot0 is known at 4194304 bytes, the total is 4194304 at High
        // confidence.
        bool anyBootParsed = false;
        foreach (var boot in new[] { "mmcblk0boot0", "mmcblk0boot1" })
        {
            // Boot partitions that are missing or have an unknown size are skipped, so the total
            // may cover only one of the two.
            if (idxMap.TryGetValue(boot, out var bd) && bd.SizeBytes.IsKnown)
            {
                bootSize += bd.SizeBytes.Value;
                anyBootParsed = true;
            }
        }
        Evidence<long> bootTotal = anyBootParsed
            ? Evidence.Known(bootSize, Confidence.High, new SourceRef("adb shell ls /sys/class/block", "mmcblk0boot*", bootSize.ToString(), SourceChannel.AdbShellSys, Confidence.High))
            : Evidence.Unknown<long>();

        // RPMB eksistensi
        bool rpmbExists = idxMap.ContainsKey("mmcblk0rpmb");
        // RPMB presence is always Known at High confidence, even when false, because absence from
        // the listing is itself the answer.
        Evidence<bool> rpmbEx = Evidence.Known(rpmbExists, Confidence.High,
            new SourceRef("adb shell ls /sys/class/block", rpmbExists ? "mmcblk0rpmb ada" : "mmcblk0rpmb tidak ada", rpmbExists.ToString(),
                SourceChannel.AdbShellSys, Confidence.High));

        // Tipe eMMC
        Evidence<string> mmcType = MmcEvidence(s.MmcType, "mmcblk0", "mmcblk", "device/type", SourceChannel.AdbShellSys);

        return new EmmcInfo(cid, blockCount, bootTotal, rpmbEx, mmcType);
    }

    /// <summary>Dinamic partition dari mentah by-name dan block device.</summary>
    public static DynamicPartitionInfo? BuildDynamic(
        IReadOnlyDictionary<string, string> byName,
        IReadOnlyDictionary<string, string> mapper,
        IReadOnlyList<BlockDevice> blockDevices)
    {
        // The map goes from block device name to its size evidence, and SizeOf looks up symlink
        // targets in it. Duplicate names throw.
        var blkSize = blockDevices.Where(b => b.Name.IsKnown)
            .ToDictionary(b => b.Name.Value, b => b.SizeBytes, StringComparer.Ordinal);

        // superNode holds the by-name symlink target of "super", which is also the key used for
        // its size lookup.
        bool superExists = byName.TryGetValue("super", out var superNode);

        // Logical partition (read-only evidence + device mapper preferensi)
        var logicals = new List<LogicalPartition>();
        var source = mapper.Count > 0
            ? "adb shell ls -l /dev/block/mapper/"
            : "adb shell ls -l /dev/block/by-name/";
        // A non-empty mapper map is preferred, and the source string follows the same choice, so
        // each SourceRef names the listing the entries came from.
        var inputKeys = mapper.Count > 0 ? mapper : byName;

        // With mapper entries, every key only has to pass the name filter. With by-name entries,
        // the target must also start with "dm-": "system" -> "dm-3" is kept, but "boot_a" ->
        // "sda12" is dropped.
        foreach (var kv in inputKeys.Where(k => (mapper.Count > 0 || k.Value.StartsWith("dm-", StringComparison.Ordinal)) && StorageArchMapper.IsLogicalPartitionName(k.Key)).OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            var pref = new SourceRef(source, $"{kv.Key} -> {kv.Value}", kv.Value, SourceChannel.AdbShell, Confidence.Medium);
            // The size is looked up by the symlink target (for example "dm-3"), not by the
            // partition name. The group field is Restricted because neither listing carries it.
            logicals.Add(new LogicalPartition(
                Evidence.Known(kv.Key, Confidence.High, pref),
                SizeOf(kv.Value, ref blkSize),
                Evidence.Restricted<string>()));
        }

        // The super size is computed before the null check but is only used when a result is
        // returned.
        var superSize = superExists ? SizeOf(superNode!, ref blkSize) : Evidence.Unknown<long>();
        // Null is returned only when there is neither a super node nor any logical partition.
        if (!superExists && logicals.Count == 0) return null;

        var result = new DynamicPartitionInfo(
            superExists ? Evidence.Known(superNode!, Confidence.High, new SourceRef("adb shell ls -l /dev/block/by-name/super", $"super -> {superNode}", superNode!, SourceChannel.AdbShell, Confidence.High)) : Evidence.Unknown<string>(),
            superSize,
            logicals.Count > 0 ? Evidence.Known<IReadOnlyList<LogicalPartition>>(logicals, Confidence.Medium, new SourceRef(source, $"{logicals.Count} logical partitions", $"{logicals.Count}", SourceChannel.AdbShell, Confidence.Medium)) : Evidence.Restricted<IReadOnlyList<LogicalPartition>>());

        return result;
    }

    /// <summary>Rakit dynamic partition dari lpdump (ground truth ukuran/group logical partition).</summary>
    public static DynamicPartitionInfo? BuildDynamicFromLpdump(string superDev, Evidence<long> superSize, IReadOnlyList<LpPartition> parts)
    {
        // This one SourceRef backs both the super device and the whole list.
        var ddRef = new SourceRef("adb shell su 0 lpdump", $"{parts.Count} logical partitions", parts.Count.ToString(),
            SourceChannel.AdbShell, Confidence.High);
        var logicals = new List<LogicalPartition>();
        foreach (var p in parts.OrderBy(p => p.Name, StringComparer.Ordinal))
        {
            var pRef = new SourceRef("adb shell su 0 lpdump", $"{p.Name} group={p.Group} size={p.SizeBytes}", p.Name, SourceChannel.AdbShell, Confidence.High);
            // A size of zero or below, or an empty group name, is reported as Unknown instead of
            // being stored as a value.
            logicals.Add(new LogicalPartition(
                Evidence.Known(p.Name, Confidence.High, pRef),
                p.SizeBytes > 0 ? Evidence.Known(p.SizeBytes, Confidence.High, pRef) : Evidence.Unknown<long>(),
                p.Group.Length > 0 ? Evidence.Known(p.Group, Confidence.High, pRef) : Evidence.Unknown<string>()));
        }
        // The logical list is Known at High confidence even when parts is empty, unlike
        // BuildDynamic, which returns Restricted. The super size is passed through unchanged.
        return new DynamicPartitionInfo(
            !string.IsNullOrEmpty(superDev) ? Evidence.Known(superDev, Confidence.High, ddRef) : Evidence.Unknown<string>(),
            superSize,
            Evidence.Known<IReadOnlyList<LogicalPartition>>(logicals, Confidence.High, ddRef));
    }
    /// <summary>Ekstrak daftar logical partition yang diketahui, atau daftar kosong.</summary>
    public static IReadOnlyList<LogicalPartition> LogicalOf(DynamicPartitionInfo? dyn)
        => dyn?.Logical is { IsKnown: true, Value: not null }
            ? dyn.Logical.Value
            : Array.Empty<LogicalPartition>();

    /// <summary>Bangun `GptEntry` dari GPT mentah (dibaca via `dd` — root-gated).</summary>
    public static IReadOnlyList<GptEntry> WrapGpt(GptRaw gpt, int sectorSize = 512)
    {
        var entries = new List<GptEntry>();
        foreach (var e in gpt.Entries)
        {
            var ddRef = new SourceRef("dd if=<bootdevice> (butuh root)",
                $"{e.Name} {e.TypeGuid}", e.Name, SourceChannel.AdbShellSys, Confidence.High);
            // The LBA range is inclusive: first 34 and last 1057 give 1024 sectors, times 512 =
            // 524288 bytes. Devices with a different logical sector size need sectorSize passed
            // in.
            var size = (e.LastLba - e.FirstLba + 1) * sectorSize;
            entries.Add(new GptEntry(
                Evidence.Known(e.Name, Confidence.High, ddRef),
                Evidence.Known(e.PartitionGuid, Confidence.High, ddRef),
                Evidence.Known(e.TypeGuid, Confidence.High, ddRef),
                Evidence.Known(e.FirstLba, Confidence.High, ddRef),
                Evidence.Known(e.LastLba, Confidence.High, ddRef),
                Evidence.Known(size, Confidence.High, ddRef),
                Evidence.Known("0x" + e.Attributes.ToString("x"), Confidence.High, ddRef)));
        }
        return entries;
    }

    // ── helper ──

    private static bool IsUfsLunName(string name)
        => name.Length == 3 && name[0] == 's' && name[1] == 'd' && name[2] >= 'a' && name[2] <= 'z';

    /// <summary>
    /// Takes the ordinal-first key starting with name, so keys "sdb" and "sda" give "sda". If that
    /// key's value is empty, the result is null; later keys are not tried.
    /// </summary>
    private static string? FirstValueByPrefix(IReadOnlyDictionary<string, string> d, string name)
    {
        var key = d.Keys.Where(k => k.StartsWith(name, StringComparison.Ordinal)).OrderBy(k => k, StringComparer.Ordinal).FirstOrDefault();
        return key is not null && d[key].Length > 0 ? d[key] : null;
    }

    /// <summary>
    /// required only decides whether a missing value is Restricted or Unknown; a found value is
    /// always High.
    /// </summary>
    private static Evidence<string> ScsiEvidence(IReadOnlyDictionary<string, string> d, string name, string sub, bool required)
    {
        var v = FirstValueByPrefix(d, name);
        if (v is not null)
            return Evidence.Known(v, Confidence.High,
                new SourceRef($"adb shell grep . /sys/class/block/sd*/{sub}", v, v, SourceChannel.AdbShellSys, Confidence.High));
        return required ? Evidence.Restricted<string>() : Evidence.Unknown<string>();
    }

    private static Evidence<string> InquiryEvidence(StorageRawData s, bool required)
    {
        var model = FirstValueByPrefix(s.ScsiModel, "sd");
        var vendor = FirstValueByPrefix(s.ScsiVendor, "sd");
        if (model is not null)
        {
            // The vendor is prepended unless it equals the model ignoring case: vendor "X" and
            // model "Y" give "X Y". If the model is missing, the vendor alone is not used.
            var val = vendor is not null && !vendor.Equals(model, StringComparison.OrdinalIgnoreCase)
                ? $"{vendor} {model}".Trim() : model;
            return Evidence.Known(val, Confidence.High, new SourceRef($"adb shell grep . /sys/class/block/sd*/device/model", val, val, SourceChannel.AdbShellSys, Confidence.High));
        }
        return required ? Evidence.Restricted<string>() : Evidence.Unknown<string>();
    }

    private static Evidence<string> MmcEvidence(IReadOnlyDictionary<string, string> d, string blkName, string prefix, string sub, SourceChannel channel)
    {
        // An exact match on blkName gives High. Otherwise the first prefixed key in ordinal order
        // gives Medium, so a map holding only "mmcblk1" yields that value with "mmcblk1" in the
        // command.
        if (d.TryGetValue(blkName, out var val) && val.Length > 0)
            return Evidence.Known(val, Confidence.High, new SourceRef($"adb shell cat /sys/class/block/{blkName}/{sub}", val, val, channel, Confidence.High));
        // Fallback: kunci pertama yang berawalan prefix
        var prefKey = d.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).OrderBy(k => k, StringComparer.Ordinal).FirstOrDefault();
        if (prefKey is not null && d[prefKey].Length > 0)
            return Evidence.Known(d[prefKey], Confidence.Medium, new SourceRef($"adb shell cat /sys/class/block/{prefKey}/{sub}", d[prefKey], d[prefKey], channel, Confidence.Medium));
        return Evidence.Unknown<string>();
    }

    /// <summary>
    /// Restricted means no block sizes were available at all. Unknown means sizes exist, but none
    /// for this name.
    /// </summary>
    private static Evidence<long> SizeOf(string name, ref Dictionary<string, Evidence<long>> blkSize)
    {
        if (blkSize.TryGetValue(name, out var v))
            return v;
        return blkSize.Count > 0 ? Evidence.Unknown<long>() : Evidence.Restricted<long>();
    }

    /// <summary>
    /// Accepts names such as "system_a"; rejects names with a dot, names ending in "-verity" or
    /// "-cow", dm- device nodes, "userdata" and "metadata". So "system_a-cow" and "dm-5" both
    /// return false.
    /// </summary>
    public static bool IsLogicalPartitionName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        if (name.IndexOf('.') >= 0) return false;
        if (name.EndsWith("-verity", StringComparison.Ordinal) || name.EndsWith("-cow", StringComparison.Ordinal)) return false;
        if (name.Equals("dm-swapfile", StringComparison.Ordinal)) return false;
        if (name.StartsWith("dm-", StringComparison.Ordinal)) return false;
        if (name.Equals("userdata", StringComparison.Ordinal)) return false;
        if (name.Equals("metadata", StringComparison.Ordinal)) return false;
        return true;
    }
}
