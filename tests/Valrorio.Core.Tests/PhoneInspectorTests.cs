/*
 * Turns raw adb and fastboot text into device facts and checks the results. The parsers return a
 * result with Ok and Value. The mappers turn that into Evidence values that have IsKnown and
 * Confidence. The tests also cover block devices and partitions from /proc and by-name data,
 * reading top processes through a fake transport, and refusing failed or empty command output.
 */
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Diagnostics;
using Valrorio.Core.PhoneInspector.Engine;
using Valrorio.Core.PhoneInspector.Inspectors;
using Valrorio.Core.PhoneInspector.Parsers;
using Valrorio.Core.PhoneInspector.Vendors;
using Xunit;

namespace Valrorio.Core.Tests;

public class PhoneInspectorTests
{
    /// <summary>
    /// The model value has brackets inside it, to show that the parser keeps inner brackets. The
    /// last line is indented, and ro.skipped must not appear in the result.
    /// </summary>
    const string Getprop = "[ro.product.manufacturer]: [Xiaomi]\n[ro.product.model]: [Redmi [Note] 9]\n[ro.product.name]: [merlin_global]\n" +
        "[ro.build.version.release]: [12]\n[ro.build.version.sdk]: [31]\n[ro.board.platform]: [mt6768]\n[ro.boot.slot_suffix]: [_b]\n  [ro.skipped]: [x]\n";

    [Fact]
    public void GetpropTextMapsToIdentityAndroidBootAndVendor()
    {
        var parsed = new GetPropParser().Parse(CommandResult.Success("adb shell getprop", Getprop));
        Assert.True(parsed.Ok);
        var p = parsed.Value;
        Assert.False(p.ContainsKey("ro.skipped"));
        var id = IdentityMapper.Build(p);
        Assert.Equal("Redmi [Note] 9", id.Model.Value);
        Assert.Equal("merlin_global", id.Product.Value);
        // The text has no serial property, so Serial stays unknown instead of being filled with a
        // placeholder.
        Assert.False(id.Serial.IsKnown);
        // AndroidMapper is given an unknown second evidence value, so only the props are used.
        var android = AndroidMapper.Build(p, Evidence.Unknown<string>());
        Assert.Equal(31, android.SdkLevel.Value);
        var boot = BootMapper.FromProps(p);
        Assert.Equal("_b", boot.CurrentSlot.Value);
        // With getprop, A/B is inferred from the slot suffix, and Confidence.Medium is expected.
        Assert.Equal((true, Confidence.Medium), (boot.IsAbDevice.Value, boot.IsAbDevice.Confidence));
        var vendor = new VendorRegistry().Detect(p);
        Assert.Equal(VendorKind.MediaTek, vendor.Vendor.Value);
        Assert.Equal("mt6768", vendor.Platform.Value);
    }

    [Fact]
    public void FastbootGetvarTextMapsToBootInfo()
    {
        // "unlocked: no" should map to "locked", and "slot-count: 2" to slots a and b. "product"
        // appears twice, and the first value, lavender, is kept. version-baseband is expected in
        // VersionBootloader. The "all:" and "Finished" lines lack the (bootloader) prefix.
        var text = "(bootloader) current-slot: a\n(bootloader) slot-count: 2\n(bootloader) unlocked: no\n" +
                   "(bootloader) product: lavender\n(bootloader) version-baseband: MPSS.1\n(bootloader) product: other\nall: \nFinished. Total time: 0.1s\n";
        var parsed = new FastbootGetvarParser().Parse(new CommandResult("fastboot getvar all", "", text, 0, TimeSpan.Zero, DateTimeOffset.UtcNow, CommandStatus.Ok));
        Assert.True(parsed.Ok);
        var boot = BootMapper.FromFastbootVars(parsed.Value);
        Assert.Equal("locked", boot.BootloaderState.Value);
        Assert.Equal(new[] { "a", "b" }, boot.AvailableSlots.Value);
        Assert.True(boot.IsAbDevice.Value);
        Assert.Equal("lavender", boot.Product.Value);
        Assert.Equal("MPSS.1", boot.VersionBootloader.Value);
        Assert.False(boot.Variant.IsKnown);
    }

    [Fact]
    public void DigitEndedWholeDisksGetNoMadeUpParent()
    {
        // mmcblk0 and mmcblk0boot0 are whole disks whose names end in digits. Only the partition
        // mmcblk0p1 should get a parent, mmcblk0.
        var raw = new BlockRawData
        {
            Proc = new[] { new ProcPartitionEntry(179, 0, 30535680, "mmcblk0"), new ProcPartitionEntry(179, 1, 1024, "mmcblk0p1"), new ProcPartitionEntry(179, 32, 4096, "mmcblk0boot0") },
            ByName = new Dictionary<string, string> { ["boot"] = "mmcblk0p1", ["preloader"] = "mmcblk0boot0" },
        };
        var disks = BlockDeviceMapper.BuildBlockDevices(raw).ToDictionary(b => b.Name.Value, b => b.Parent);
        Assert.False(disks["mmcblk0"].IsKnown);
        Assert.False(disks["mmcblk0boot0"].IsKnown);
        Assert.Equal("mmcblk0", disks["mmcblk0p1"].Value);
        var parts = BlockDeviceMapper.BuildPartitions(raw).ToDictionary(p => p.Name.Value, p => p.ParentBlockDevice);
        // preloader points at mmcblk0boot0, which is a whole disk, so the partition gets no parent
        // device.
        Assert.False(parts["preloader"].IsKnown);
        Assert.Equal("mmcblk0", parts["boot"].Value);
    }

    /// <summary>
    /// A fake transport that answers only the "dumpsys cpuinfo" payload and returns NotFound for
    /// every other command. The diagnosis builder therefore sees just this one command succeed.
    /// </summary>
    sealed class CpuinfoOnly : IDeviceTransport
    {
        public TransportKind Kind => TransportKind.Adb;
        public Task<bool> IsAvailableAsync(CancellationToken ct) => Task.FromResult(true);
        public Task<IReadOnlyList<DeviceHandle>> ListDevicesAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<DeviceHandle>>(Array.Empty<DeviceHandle>());
        public Task<CommandResult> ExecuteAsync(DeviceHandle device, DeviceCommand command, CancellationToken ct) => Task.FromResult(command.Payload == "dumpsys cpuinfo"
            ? CommandResult.Success(command.Display, "  12% 1642/system_server: 7.1% user + 4.9% kernel\n  6.4% 918/surfaceflinger: 3.3% user + 3.1% kernel\n  3.9% 2310/com.android.systemui: 2.2% user + 1.7% kernel\n")
            : CommandResult.Fail(command.Display, CommandStatus.NotFound));
    }

    [Fact]
    public async Task TopProcessesKeepFractionalPercent()
    {
        var ctx = new InspectionContext(new CpuinfoOnly(), new DeviceHandle("s", DeviceMode.Adb), new CapabilitySet(), new EvidenceCollector());
        // The vitals group is found by its exact title, so changing the title in
        // LogDiagnosisBuilder breaks this lookup.
        var top = (await new LogDiagnosisBuilder().BuildAsync(ctx)).Vitals.Single(g => g.Title == "Top Proses (CPU)").Rows;
        // Each row shows the percent as written in the text, "6.4%" not "6%", with the pid taken
        // from before the slash.
        Assert.Equal(new[] { "12% (pid 1642)", "6.4% (pid 918)", "3.9% (pid 2310)" }, top.Select(r => r.Value));
    }

    [Fact]
    public void FailedOrEmptyOutputIsAFailure()
    {
        // A timed-out command, text with no "[key]: [value]" lines, and fastboot output that has
        // only the Finished line must each give Ok false.
        Assert.False(new GetPropParser().Parse(CommandResult.Fail("adb shell getprop", CommandStatus.Timeout)).Ok);
        Assert.False(new GetPropParser().Parse(CommandResult.Success("adb shell getprop", "garbage\n")).Ok);
        Assert.False(new FastbootGetvarParser().Parse(CommandResult.Success("fastboot getvar all", "Finished. Total time: 0s\n")).Ok);
    }
}
