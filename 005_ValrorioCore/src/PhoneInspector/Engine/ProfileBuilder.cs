/*
 * Gathers a phone's platform profile over a shell transport by running a fixed series of read-only
 * commands, parsing each output and passing the parsed values to static mapper classes. A single
 * su probe runs first and sets a root flag that the local `RunR` helper reads, so every later root
 * read is either wrapped in su or sent as a plain shell command. Both local helpers log each
 * command's output or error into `ctx.Evidence` before returning it. The final profile takes
 * `ctx.Evidence.All`, so it must be assembled only after the last command has run.
 */
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;
using Valrorio.Core.PhoneInspector.Inspectors;
using Valrorio.Core.PhoneInspector.Parsers;
using Valrorio.Core.PhoneInspector.Vendors;

namespace Valrorio.Core.PhoneInspector.Engine;

/// <summary>
/// Builds a complete <see cref="PhonePlatformProfile"/> by issuing the verified read-only command
/// battery against a device, then delegating to the pure parsers and mappers. This class contains
/// all command dispatch; everything below it is side-effect free.
/// </summary>
public sealed class ProfileBuilder : IProfileBuilder
{
    /// <summary>
    /// One parser instance per command output, created with the builder and reused on every
    /// `BuildAsync` call.
    /// </summary>
    private readonly GetPropParser _getprop = new();
    private readonly UnameParser _uname = new();
    private readonly CpuinfoParser _cpuinfo = new();
    private readonly DumpsysBatteryParser _battery = new();
    private readonly MeminfoParser _meminfo = new();
    private readonly WmSizeParser _wmSize = new();
    private readonly WmDensityParser _wmDensity = new();
    private readonly DisplayRefreshParser _display = new();
    private readonly DfParser _df = new();
    private readonly MountsParser _mounts = new();
    private readonly ProcPartitionsParser _procPartitions = new();
    private readonly LpdumpParser _lpdump = new();

    /// <summary>
    /// Step order matters: the root probe must come first because `RunR` captures `root`. Block
    /// data must be gathered before the storage-type, dynamic-partition and GPT steps, because
    /// those steps read `blocks` and `byName`.
    /// </summary>
    public async Task<PhonePlatformProfile> BuildAsync(InspectionContext ctx, CancellationToken ct = default)
    {
        // ---- Capability probe: do we have root? (single su call gates every root command) ----
        var id = await ctx.Transport.ExecuteAsync(ctx.Device, DeviceCommand.ShellRaw("su 0 id"), ct).ConfigureAwait(false);
        // Root counts only when the call succeeded and stdout contains "uid=0" (ordinal match).
        // For example, "uid=0(root) gid=0(root)" gives true and "uid=2000(shell)" gives false.
        bool root = id.Ok && id.StdOut.IndexOf("uid=0", StringComparison.Ordinal) >= 0;
        ctx.Capabilities.Set(InspectionCapability.CanRunAsRoot, root);

        /* Issue a non-root command, record raw evidence, return the captured result. */
        async Task<CommandResult> Run(string cmd, string field, SourceChannel ch)
        {
            // On success the evidence holds stdout with High confidence and Known availability. On
            // failure it holds stderr with Low confidence, the availability mapped from the
            // status, and the status name as the error text.
            var r = await ctx.Transport.ExecuteAsync(ctx.Device, DeviceCommand.Shell(cmd), ct).ConfigureAwait(false);
            ctx.Evidence.Record(new EvidenceRecord(field, "adb shell " + cmd, r.Ok ? r.StdOut : r.StdErr, null, ch, r.TimestampUtc,
                r.Ok ? Confidence.High : Confidence.Low, r.Ok ? Availability.Known : Unavailable(r.Status), r.Ok ? null : r.Status.ToString()));
            return r;
        }

        /* Issue a ROOT command (wrapped via `su 0 sh -c '<cmd>'`), record raw evidence for provenance. */
        async Task<CommandResult> RunR(string cmd, string field, SourceChannel ch)
        {
            // Without root, the same command is sent as a plain shell call, so root reads are
            // still attempted. The evidence records `dc.Display`, so the log shows whether the su
            // wrapper was used.
            var dc = root ? DeviceCommand.ShellRaw("su 0 sh -c '" + cmd + "'") : DeviceCommand.Shell(cmd);
            var r = await ctx.Transport.ExecuteAsync(ctx.Device, dc, ct).ConfigureAwait(false);
            ctx.Evidence.Record(new EvidenceRecord(field, dc.Display, r.Ok ? r.StdOut : r.StdErr, null, ch, r.TimestampUtc,
                r.Ok ? Confidence.High : Confidence.Low, r.Ok ? Availability.Known : Unavailable(r.Status), r.Ok ? null : r.Status.ToString()));
            return r;
        }

        // ---- 1. System properties ----
        var propsR = await Run("getprop", "SystemProperties", SourceChannel.AdbGetprop).ConfigureAwait(false);
        // A null parse result becomes an empty dictionary, so every mapper below gets a non-null
        // map. An empty map later makes the system-properties evidence Unknown.
        System.Collections.Generic.IReadOnlyDictionary<string, string> props = _getprop.Parse(propsR).Value
            ?? new System.Collections.Generic.Dictionary<string, string>();

        // ---- 2. Android info: kernel ----
        var unameR = await Run("uname -r", "AndroidInfo.KernelVersion", SourceChannel.AdbShell).ConfigureAwait(false);
        var kernelParsed = _uname.Parse(unameR);
        // The source reference keeps the trimmed raw `uname -r` line next to the parsed value.
        var kernelEv = kernelParsed.Ok
            ? Evidence.Known(kernelParsed.Value, Confidence.High, new[] { new SourceRef("adb shell uname -r", unameR.StdOut.Trim(), kernelParsed.Value, SourceChannel.AdbShell, Confidence.High) })
            : Evidence.Unavailable<string>();

        // ---- 3. CPU ----
        var cpuR = await Run("cat /proc/cpuinfo", "CpuInfo", SourceChannel.AdbShellProc).ConfigureAwait(false);
        // These parse values are taken without checking success and may be null. Battery and
        // memory are null-checked during assembly; `cpus` is passed to `CpuMapper` as is.
        CpuinfoReadings cpus = _cpuinfo.Parse(cpuR).Value;

        // ---- 4. Battery ----
        var batR = await Run("dumpsys battery", "BatteryInfo", SourceChannel.AdbDumpsys).ConfigureAwait(false);
        BatteryReadings batteryReadings = _battery.Parse(batR).Value;
        // ---- 5. Memory ----
        var memR = await Run("cat /proc/meminfo", "MemoryInfo", SourceChannel.AdbShellProc).ConfigureAwait(false);
        System.Collections.Generic.IReadOnlyDictionary<string, long> memFields = _meminfo.Parse(memR).Value;
        // ---- 6. Display ----
        var wmSizeR = await Run("wm size", "DisplayInfo.Resolution", SourceChannel.AdbShell).ConfigureAwait(false);
        string wmSize = _wmSize.Parse(wmSizeR).Value;
        var wmDenR = await Run("wm density", "DisplayInfo.Density", SourceChannel.AdbShell).ConfigureAwait(false);
        // The full parse results are kept here, not just `.Value`, so that `Ok` can be checked
        // when the display is built.
        var wmDen = _wmDensity.Parse(wmDenR);
        var dispR = await Run("dumpsys display", "DisplayInfo.RefreshRate", SourceChannel.AdbDumpsys).ConfigureAwait(false);
        var disp = _display.Parse(dispR);
        // ---- 7. Partitions / mounts / block devices ----
        var dfR = await Run("df /data", "StorageInfo", SourceChannel.AdbShell).ConfigureAwait(false);
        var dfRows = _df.Parse(dfR).Value;
        // Uses the row whose mount point is exactly "/data"; otherwise the last row; and null if
        // parsing gave no rows.
        DfRow? dataRow = dfRows?.FirstOrDefault(r => r.MountPoint == "/data") ?? dfRows?.LastOrDefault();
        var mountsR = await Run("cat /proc/mounts", "StorageInfo.Mounts", SourceChannel.AdbShellProc).ConfigureAwait(false);
        IReadOnlyList<MountEntry> mounts = _mounts.Parse(mountsR).Value;
        var procR = await RunR("cat /proc/partitions", "BlockDevices", SourceChannel.AdbShellProc).ConfigureAwait(false);
        // Falls back to an empty array so that `proc.Count` below cannot fail on null.
        System.Collections.Generic.IReadOnlyList<ProcPartitionEntry> proc = _procPartitions.Parse(procR).Value ?? System.Array.Empty<ProcPartitionEntry>();

        // /sys/class/block device numbers; a non-empty result means the sysfs tree is readable.
        var grepDevR = await RunR("grep . /sys/class/block/*/dev", "BlockDevices.dev", SourceChannel.AdbShellSys).ConfigureAwait(false);
        var devMap = SysBlockGrepParser.Parse(grepDevR);
        bool sysReadable = devMap.Count > 0;

        // by-name symlinks: the logical->physical mapping root data.
        var byNameR = await RunR("ls -l /dev/block/by-name/", "PartitionMapping", SourceChannel.AdbShell).ConfigureAwait(false);
        System.Collections.Generic.IReadOnlyDictionary<string, string> byName = ByNameLsParser.Parse(byNameR);
        // `ls` on the by-name directory came back empty or unparsed, so the bootdevice path is
        // read instead, and its result replaces the empty map.
        if (byName.Count == 0)
        {
            // Try the older boot_device path as a second attempt (MTK/Qualcomm Android O-era).
            var byNameBootR = await RunR("ls -l /dev/block/bootdevice/by-name/", "PartitionMapping.bootdevice", SourceChannel.AdbShell).ConfigureAwait(false);
            byName = ByNameLsParser.Parse(byNameBootR);
        }

        // Filled in stages: proc and dev maps now, then size, ro, removable, block sizes,
        // partition flag, by-name map and the readability flag.
        var blockData = new BlockRawData
        {
            Proc = proc,
            Dev = devMap,
        };

        // Root detail reads: size / ro / removable / queue limits for every discovered block device.
        var grepSizeR = await RunR("grep . /sys/class/block/*/size", "BlockDevices.size", SourceChannel.AdbShellSys).ConfigureAwait(false);
        blockData.Size = SysBlockGrepParser.Parse(grepSizeR);
        var grepRoR = await RunR("grep . /sys/class/block/*/ro", "BlockDevices.ro", SourceChannel.AdbShellSys).ConfigureAwait(false);
        blockData.Ro = SysBlockGrepParser.Parse(grepRoR);
        var grepRemovableR = await RunR("grep . /sys/class/block/*/removable", "BlockDevices.removable", SourceChannel.AdbShellSys).ConfigureAwait(false);
        blockData.Removable = SysBlockGrepParser.Parse(grepRemovableR);
        var grepLbsR = await RunR("grep . /sys/class/block/*/queue/logical_block_size", "BlockDevices.lbs", SourceChannel.AdbShellSys).ConfigureAwait(false);
        blockData.LogicalBlock = SysBlockGrepParser.Parse(grepLbsR);
        var grepPbsR = await RunR("grep . /sys/class/block/*/queue/physical_block_size", "BlockDevices.pbs", SourceChannel.AdbShellSys).ConfigureAwait(false);
        blockData.PhysicalBlock = SysBlockGrepParser.Parse(grepPbsR);
        var grepPartFlagR = await RunR("grep . /sys/class/block/*/partition", "BlockDevices.partition", SourceChannel.AdbShellSys).ConfigureAwait(false);
        blockData.PartitionFlag = SysBlockGrepParser.Parse(grepPartFlagR);
        blockData.ByName = byName;
        blockData.SysReadable = sysReadable;
        var blockRaw = blockData;

        // When neither /proc/partitions nor sysfs produced anything, the block-device list is
        // empty. Partitions and mapping are still built from the same raw data either way.
        IReadOnlyList<BlockDevice> blocks = (proc.Count == 0 && !sysReadable)
            ? System.Array.Empty<BlockDevice>()
            : Valrorio.Core.PhoneInspector.Inspectors.BlockDeviceMapper.BuildBlockDevices(blockRaw);
        IReadOnlyList<Partition> parts = Valrorio.Core.PhoneInspector.Inspectors.BlockDeviceMapper.BuildPartitions(blockRaw);
        PartitionMapping mapping = Valrorio.Core.PhoneInspector.Inspectors.BlockDeviceMapper.BuildMapping(blockRaw, true);

        // Device node listing under /dev/block.
        var devBlkR = await RunR("ls /dev/block/", "BlockDevices.devnodes", SourceChannel.AdbShell).ConfigureAwait(false);
        // May be null; it is handed on to storage-type detection as returned.
        IReadOnlyList<string>? devListing = Valrorio.Core.PhoneInspector.Parsers.LsPlainParser.Parse(devBlkR);

        // ---- 8. Storage / Firmware / GPT (root) ----
        var storageRaw = new StorageRawData();
        // The `sd*` globs read SCSI device attributes for UFS; the `mmcblk*` globs read eMMC card
        // attributes. Each grep output is parsed into its own map.
        var umR = await RunR("grep . /sys/class/block/sd*/device/model", "UfsInfo.model", SourceChannel.AdbShellSys).ConfigureAwait(false);
        storageRaw.ScsiModel = SysBlockGrepParser.Parse(umR);
        var urR = await RunR("grep . /sys/class/block/sd*/device/rev", "UfsInfo.rev", SourceChannel.AdbShellSys).ConfigureAwait(false);
        storageRaw.ScsiRev = SysBlockGrepParser.Parse(urR);
        var uvR = await RunR("grep . /sys/class/block/sd*/device/vendor", "UfsInfo.vendor", SourceChannel.AdbShellSys).ConfigureAwait(false);
        storageRaw.ScsiVendor = SysBlockGrepParser.Parse(uvR);
        var emR = await RunR("grep . /sys/class/block/mmcblk*/device/cid", "EmmcInfo.cid", SourceChannel.AdbShellSys).ConfigureAwait(false);
        storageRaw.MmcCid = SysBlockGrepParser.Parse(emR);
        var emtR = await RunR("grep . /sys/class/block/mmcblk*/device/type", "EmmcInfo.type", SourceChannel.AdbShellSys).ConfigureAwait(false);
        storageRaw.MmcType = SysBlockGrepParser.Parse(emtR);
        var storageData = storageRaw;

        // Storage architecture — use auto-detection from block map + model.
        Abstractions.Evidence<StorageType> storTypeRes = Valrorio.Core.PhoneInspector.Inspectors.StorageArchMapper.DetectStorageType(props, blocks, devListing);
        var storType = storTypeRes.IsKnown ? storTypeRes.Value : StorageType.Unknown;

        // Both builders always run and receive the detected type.
        var ufs = Valrorio.Core.PhoneInspector.Inspectors.StorageArchMapper.BuildUfs(storType, blocks, byName, storageData);
        var emmc = Valrorio.Core.PhoneInspector.Inspectors.StorageArchMapper.BuildEmmc(storType, blocks, storageData);

        // ---- 9. Dynamic partitions (live lpdump on root) ----
        var mapperR = await RunR("ls -l /dev/block/mapper/", "DynamicPartition.mapper", SourceChannel.AdbShell).ConfigureAwait(false);
        var mapperEntries = Valrorio.Core.PhoneInspector.Parsers.ByNameLsParser.Parse(mapperR);

        DynamicPartitionInfo? dynamic = null;
        // `lpdump` is tried only with root; an empty or failed parse leaves `dynamic` null.
        if (root)
        {
            var lpR = await RunR("lpdump", "DynamicPartition.lpdump", SourceChannel.AdbShell).ConfigureAwait(false);
            var liveLogical = _lpdump.Parse(lpR).Value;
            if (liveLogical != null && liveLogical.Count > 0)
            {
                string? superNode;
                // If by-name has no "super" entry, `superNode` stays null. `superSize` becomes
                // Unknown whenever no block device's name matches.
                byName.TryGetValue("super", out superNode);
                var superSize = blocks.FirstOrDefault(b => b.Name.Value == superNode)?.SizeBytes
                    ?? Evidence.Unknown<long>();
                // build live dynamic info from real lpdump
                dynamic = Valrorio.Core.PhoneInspector.Inspectors.StorageArchMapper.BuildDynamicFromLpdump(superNode, superSize, liveLogical);
            }
        }

        // Used when root is missing or `lpdump` gave no logical partitions; it builds the info
        // from by-name links, mapper entries and block devices.
        dynamic ??= Valrorio.Core.PhoneInspector.Inspectors.StorageArchMapper.BuildDynamic(byName, mapperEntries, blocks);

        // logical partition list — from lpdump or from the manual build above
        var logical = Valrorio.Core.PhoneInspector.Inspectors.StorageArchMapper.LogicalOf(dynamic);
        System.Collections.Generic.IReadOnlyList<GptEntry> gptParsed = Array.Empty<GptEntry>();
        if (root)
        {
            // Raw GPT reading needs root and a device guessed from the by-name links.
            string? gptDev = FindGptDevice(byName);
            // The name is spliced into the `dd` command line, so only letters, digits, '_', '-'
            // and '.' are accepted. Slashes, spaces and shell characters are rejected, and so is
            // an empty name.
            if (gptDev != null && IsPlainDeviceName(gptDev))
            {
                // Reads the first 34 blocks of 4096 bytes, which covers sector 0, the GPT header at
                // sector 1 and the entries (16384 bytes, room for 128 entries of 128 bytes) with
                // either 512-byte or 4096-byte logical sectors. The output goes through base64
                // because the transport returns text, and stderr is dropped so that dd's transfer
                // summary does not corrupt the stream.
                var gptDd = await RunR($"dd if=/dev/block/{gptDev} bs=4096 count=34 2>/dev/null | base64", "Gpt", SourceChannel.AdbShellSys).ConfigureAwait(false);
                if (gptDd.Ok)
                {
                    try
                    {
                        // Whitespace is removed because base64 output is wrapped across lines. A
                        // malformed string throws, and the empty catch then leaves `gptParsed` as
                        // the empty array.
                        var gptBytes = Convert.FromBase64String(new string(gptDd.StdOut.Where(c => !char.IsWhiteSpace(c)).ToArray()));
                        // The 512-byte sector size is tried first; only a null result from the
                        // parser leads to a second try at 4096. The sector size that worked is
                        // passed on to `WrapGpt`.
                        int gptSector = 512;
                        var gptRaw = Valrorio.Core.PhoneInspector.Parsers.GptParser.Parse(gptBytes, gptSector);
                        if (gptRaw == null)
                        {
                            gptSector = 4096;
                            gptRaw = Valrorio.Core.PhoneInspector.Parsers.GptParser.Parse(gptBytes, gptSector);
                        }
                        if (gptRaw != null) gptParsed = Valrorio.Core.PhoneInspector.Inspectors.StorageArchMapper.WrapGpt(gptRaw, gptSector);
                    }
                    catch { }
                }
            }
        }

        // ---- 10. Build all mapper outputs ----
        var vendorRegistry = new VendorRegistry(null);
        // Vendor detection, like the identity, Android, CPU and boot mappers, works only from the
        // property map.
        var vendor = vendorRegistry.Detect(props);
        var identity = Valrorio.Core.PhoneInspector.Inspectors.IdentityMapper.Build(props);
        var android = Valrorio.Core.PhoneInspector.Inspectors.AndroidMapper.Build(props, kernelEv);
        var cpu = Valrorio.Core.PhoneInspector.Inspectors.CpuMapper.Build(props, cpus);
        // Null readings from a failed parse give an all-Unavailable record in place of calling the
        // mapper.
        var battery = batteryReadings is not null ? Valrorio.Core.PhoneInspector.Inspectors.BatteryMapper.Build(batteryReadings) : BatteryUnavailable();
        var memory = memFields is not null ? Valrorio.Core.PhoneInspector.Inspectors.MemoryMapper.Build(memFields) : MemoryUnavailable();
        // Resolution is passed as the raw parse value, while density and refresh rate become null
        // when their parse failed.
        var displayBuilder = Valrorio.Core.PhoneInspector.Inspectors.DisplayMapper.Build(wmSize,
            wmDen.Ok ? wmDen.Value : null,
            disp.Ok ? disp.Value : null);
        var storage = Valrorio.Core.PhoneInspector.Inspectors.StorageMapper.Build(dataRow, mounts);
        // The source reference records only the count. For example, 850 properties gives "850
        // properties" and "850 keys".
        var sysProps = new SystemProperties(props.Count > 0
            ? Evidence.Known(props, Confidence.High, new[] { new SourceRef("adb shell getprop", $"{props.Count} properties", $"{props.Count} keys", SourceChannel.AdbGetprop, Confidence.High) })
            : Evidence.Unknown<System.Collections.Generic.IReadOnlyDictionary<string, string>>());
        var boot = Valrorio.Core.PhoneInspector.Inspectors.BootMapper.FromProps(props);

        // ---- 11. Assemble PhonePlatformProfile ----
        var profile = new PhonePlatformProfile(
            ctx.Device.Mode, identity, android, cpu, memory, battery, displayBuilder, storage,
            sysProps, blocks, parts, logical, mapping, storTypeRes, ufs, emmc, gptParsed,
            dynamic, boot, vendor, ctx.Capabilities, ctx.Evidence.All);
        return profile;
    }

    /* The physical device most by-name entries point into is the one holding the GPT. */
    private static string? FindGptDevice(IReadOnlyDictionary<string, string> byName)
    {
        // Counts, for each by-name target, the parent device given by `DeriveParent`, and skips
        // empty parents. If targets give parents "sda", "sda" and "sdb", the counts are {sda:2,
        // sdb:1} and "sda" is returned.
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var target in byName.Values)
        {
            var parent = BlockDeviceMapper.DeriveParent(target);
            if (parent.Length != 0)
                counts[parent] = counts.TryGetValue(parent, out var n) ? n + 1 : 1;
        }

        string? best = null;
        int bestCount = 0;
        // The comparison is strict, so on a tie the first parent met in enumeration keeps the
        // lead. An empty map returns null.
        foreach (var kv in counts)
        {
            if (kv.Value > bestCount)
            {
                best = kv.Key;
                bestCount = kv.Value;
            }
        }
        return best;
    }

    /// <summary>
    /// True only for a non-empty name made entirely of letters, digits, '_', '-' or '.'.
    /// </summary>
    private static bool IsPlainDeviceName(string name)
        => name.Length > 0 && name.All(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.');

    /// <summary>
    /// Only PermissionDenied maps to Restricted; NotFound, Timeout and every other status map to
    /// Unavailable.
    /// </summary>
    private static Availability Unavailable(CommandStatus s) => s switch
    {
        CommandStatus.PermissionDenied => Availability.Restricted,
        CommandStatus.NotFound => Availability.Unavailable,
        CommandStatus.Timeout => Availability.Unavailable,
        _ => Availability.Unavailable,
    };

    /// <summary>
    /// Placeholder with all six battery fields Unavailable, used when the battery readings are
    /// null.
    /// </summary>
    private static BatteryInfo BatteryUnavailable()
        => new(Evidence.Unavailable<int>(), Evidence.Unavailable<int>(), Evidence.Unavailable<double>(),
               Evidence.Unavailable<int>(), Evidence.Unavailable<string>(), Evidence.Unavailable<string>());

    /// <summary>
    /// Placeholder with both memory fields Unavailable, used when the meminfo map is null.
    /// </summary>
    private static MemoryInfo MemoryUnavailable() => new(Evidence.Unavailable<long>(), Evidence.Unavailable<long>());

}
