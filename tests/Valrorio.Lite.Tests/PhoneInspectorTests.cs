/*
 * Exercises the phone inspector end to end against the adb and fastboot executables under
 * stubs/Adb: mode detection, device profiles, log diagnosis, data-recovery assessment, and the
 * live boot-stage monitor and its page. The executables are found through CALNETIA_ADB and
 * CALNETIA_FASTBOOT. VALRORIO_PHONE_MODE selects the phone state the executables report, and
 * clearing it gives the adb state. The static constructor runs adb once with a long timeout before
 * any test. Most tests build a context in two steps: list the devices, probe capabilities, then
 * create a second context that carries them.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.CompilerServices;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Assessment;
using Valrorio.Core.PhoneInspector.Diagnostics;
using Valrorio.Core.PhoneInspector.Engine;
using Valrorio.Core.PhoneInspector.Live;
using Valrorio.Core.PhoneInspector.Transport;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;
using Valrorio.Lite.App.ViewModels;
using Xunit;

namespace Valrorio.Lite.Tests;

// Phone inspector and Live Mode against the adb/fastboot stand-in (stubs/Adb, sample phone in
// stubs/Adb/phone), found by AdbLocator through CALNETIA_ADB / CALNETIA_FASTBOOT. One class, so the
// environment it sets is never changed under another test.
public class PhoneInspectorTests
{
    /// <summary>
    /// Built from this file's compile-time path, so it does not depend on the working directory.
    /// </summary>
    static readonly string Stub = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Here())!, "..", "..", "stubs", "Adb"));
    /// <summary>
    /// CallerFilePath fills p with this source file's path at compile time.
    /// </summary>
    static string Here([CallerFilePath] string p = "") => p;

    // The wrapper builds the stand-in on first use; done here, before any command with a timeout.
    static PhoneInspectorTests() => new ProcessRunner().RunAsync(new ProcessSpec(Path.Combine(Stub, "adb"), ["version"], 180_000), default).Wait();

    /// <summary>
    /// xUnit builds a new instance for each test, so these lines restore the default paths and
    /// clear the mode even after a test pointed them elsewhere.
    /// </summary>
    public PhoneInspectorTests()
    {
        Environment.SetEnvironmentVariable("CALNETIA_ADB", Path.Combine(Stub, "adb"));
        Environment.SetEnvironmentVariable("CALNETIA_FASTBOOT", Path.Combine(Stub, "fastboot"));
        Environment.SetEnvironmentVariable("VALRORIO_PHONE_MODE", null);
    }

    /// <summary>
    /// Process-wide: every later command sees this state until the next test's constructor clears
    /// it.
    /// </summary>
    static void Mode(string m) => Environment.SetEnvironmentVariable("VALRORIO_PHONE_MODE", m);
    /// <summary>
    /// A new detector resolves the paths on each call, so environment changes made in a test take
    /// effect.
    /// </summary>
    static AdbFastbootModeDetector Detector() => new(new ProcessRunner(), AdbLocator.ResolveAdbPath(), AdbLocator.ResolveFastbootPath());

    /// <summary>
    /// Takes the first listed device and probes its capabilities starting from an empty set, then
    /// builds the context the builders use. Both contexts share the transport and evidence
    /// collector, so evidence gathered while probing is kept.
    /// </summary>
    static async Task<(InspectionContext Ctx, CapabilitySet Caps)> AdbContext()
    {
        var handle = (await Detector().ListAsync())[0];
        var transport = AdbLocator.CreateAdbTransport();
        var collector = new EvidenceCollector();
        var caps = await new AdbCapabilityProbe().ProbeAsync(new InspectionContext(transport, handle, new CapabilitySet(), collector));
        return (new InspectionContext(transport, handle, caps, collector), caps);
    }

    /// <summary>
    /// The default state is adb, fastboot mode still lists serial 7f3c91a2, and none means not
    /// connected.
    /// </summary>
    [Fact]
    public async Task ModeIsDetectedPerPhoneState()
    {
        Assert.Equal(DeviceMode.Adb, await Detector().DetectAsync());
        Mode("fastboot");
        Assert.Equal(DeviceMode.Fastboot, await Detector().DetectAsync());
        Assert.Equal("7f3c91a2", (await Detector().ListAsync())[0].Serial);
        Mode("none");
        Assert.Equal(DeviceMode.DeviceNotConnected, await Detector().DetectAsync());
    }

    /// <summary>
    /// With both paths pointing nowhere, AdbFound is false and detection gives Unknown, not
    /// DeviceNotConnected.
    /// </summary>
    [Fact]
    public async Task AdbMissingIsUnknownMode()
    {
        Environment.SetEnvironmentVariable("CALNETIA_ADB", "/nonexistent/adb");
        Environment.SetEnvironmentVariable("CALNETIA_FASTBOOT", "/nonexistent/fastboot");
        Assert.False(AdbLocator.AdbFound());
        Assert.Equal(DeviceMode.Unknown, await Detector().DetectAsync());
    }

    /// <summary>
    /// Checks values parsed from the sample phone. The expected storage total is 114294784 × 1024 =
    /// 117037858816 bytes.
    /// </summary>
    [Fact]
    public async Task ProfileShowsIdentityCpuStorageBattery()
    {
        var (ctx, _) = await AdbContext();
        var p = await new ProfileBuilder().BuildAsync(ctx);
        Assert.Equal("Xiaomi", p.Identity.Manufacturer.Value);
        Assert.Equal("Redmi Note 9 Pro", p.Identity.Model.Value);
        Assert.Equal(8, p.Cpu.CoreCount.Value);
        Assert.Equal(78, p.Battery.LevelPercent.Value);
        Assert.Equal(114294784L * 1024, p.Storage.TotalBytes.Value);
        Assert.Equal(StorageType.Ufs, p.StorageMedium.Value);
        // No root on the sample phone: by-name is denied, so partitions come back restricted.
        Assert.False(p.Capabilities.Has(InspectionCapability.CanRunAsRoot));
        Assert.Empty(p.Partitions);
        Assert.Equal(Availability.Restricted, p.PartitionMap!.ByNameToDevNode.Availability);
    }

    /// <summary>
    /// In fastboot mode the profile comes through a FastbootTransport on the resolved fastboot
    /// path.
    /// </summary>
    [Fact]
    public async Task FastbootProfileReadsGetvar()
    {
        Mode("fastboot");
        var handle = (await Detector().ListAsync())[0];
        var p = await new FastbootProfileBuilder().BuildAsync(new InspectionContext(
            new FastbootTransport(new ProcessRunner(), AdbLocator.ResolveFastbootPath()), handle, new CapabilitySet(), new EvidenceCollector()));
        Assert.Equal("joyeuse", p.Boot.Product.Value);
        Assert.Equal("locked", p.Boot.BootloaderState.Value);
        Assert.Equal("7f3c91a2", p.Identity.Serial.Value);
    }

    /// <summary>
    /// The sample logs give three errors and one warning, every finding tagged logcat/crash, and 89
    /// percent battery health.
    /// </summary>
    [Fact]
    public async Task LogDiagnosisFindsCrashesAndBatteryWear()
    {
        var (ctx, _) = await AdbContext();
        var d = await new LogDiagnosisBuilder().BuildAsync(ctx);
        Assert.True(d.BootCompleted);
        Assert.Equal(3, d.ErrorCount);
        Assert.Equal(1, d.WarningCount);
        Assert.All(d.Findings, f => Assert.Equal("logcat/crash", f.Source));
        Assert.Equal(89, d.Battery!.HealthPercent);
    }

    /// <summary>
    /// In the unauthorized state, property reading is not granted, model and battery level stay
    /// unknown instead of taking a default, and at least one evidence entry has low confidence.
    /// </summary>
    [Fact]
    public async Task FailingCommandsLeaveFieldsUnavailable()
    {
        Mode("unauthorized");
        var (ctx, caps) = await AdbContext();
        Assert.False(caps.Has(InspectionCapability.CanReadProperties));
        var p = await new ProfileBuilder().BuildAsync(ctx);
        Assert.False(p.Identity.Model.IsKnown);
        Assert.False(p.Battery.LevelPercent.IsKnown);
        Assert.Contains(ctx.Evidence.All, e => e.Confidence == Confidence.Low);
    }

    /// <summary>
    /// With no transitions or evidence, the outcome follows the mode. Adb with debugging on is
    /// Likely and Accessible, Fastboot is Uncertain and Restricted, and Disconnected is Unknown and
    /// Unavailable.
    /// </summary>
    [Theory]
    [InlineData(ServiceModeState.Adb, true, RecoveryOutlook.Likely, DataAccess.Accessible)]
    [InlineData(ServiceModeState.Fastboot, null, RecoveryOutlook.Uncertain, DataAccess.Restricted)]
    [InlineData(ServiceModeState.Disconnected, null, RecoveryOutlook.Unknown, DataAccess.Unavailable)]
    public void RecoveryOutlookFollowsMode(ServiceModeState state, bool? debugging, RecoveryOutlook outlook, DataAccess access)
    {
        var a = new DataRecoveryAssessor().Assess(new AssessmentInput(state, "7f3c91a2",
            Array.Empty<StateTransition>(), Array.Empty<LiveEvidence>(), null, debugging, DateTimeOffset.UtcNow));
        Assert.Equal((outlook, access), (a.Preservation, a.Access));
    }

    [Fact]
    public void InspectorPageKeepsPlaceholdersWithoutResults()
    {
        var vm = new PhoneInspectorViewModel();
        vm.ScanCommand.Execute(null);
        // The assertions run only off Windows; on Windows the scan would look for a device.
        if (!OperatingSystem.IsWindows())
        {
            // ADB inspection is Windows-only in this page; elsewhere it says so and keeps the placeholders.
            Assert.Contains("Windows", vm.StatusText);
            Assert.False(vm.HasResults);
            // All 13 sections stay listed as placeholders.
            Assert.Equal(13, vm.Sections.Count);
            vm.ExportCommand.Execute(null);
            Assert.StartsWith("Belum ada hasil untuk diekspor", vm.StatusText);
        }
    }

    /// <summary>
    /// Starts the live monitor and polls for up to 20 s (200 × 100 ms) until the apply flag is
    /// raised and the adb timeline row has arrived. Applying then clears the flag and records a
    /// result from ServiceModeLive; the finally block stops the monitor.
    /// </summary>
    [Fact]
    public async Task LiveModeReachesAndroidRungAndAppliesIt()
    {
        var vm = new ServiceModeLiveViewModel();
        vm.Mulai();
        try
        {
            // The rung and the timeline rows come from the monitor's own events, in either order, on other threads: a copy taken while a row is inserted may hold an empty slot.
            for (int i = 0; i < 200 && !(vm.TerapkanPerluKetukan && vm.Timeline.ToArray().Any(r => r?.Message.StartsWith("Mode terdeteksi: Adb") == true)); i++) await Task.Delay(100);
            Assert.Contains("sys.boot_completed=1", vm.TanggaTerbukti);
            Assert.Contains(vm.Timeline.ToArray(), r => r?.Message.StartsWith("Mode terdeteksi: Adb") == true);
            vm.TerapkanCommand.Execute(null);
            Assert.False(vm.TerapkanPerluKetukan);
            Assert.True(HasilAnalisa.AdaDari(SumberHasil.ServiceModeLive));
        }
        finally { vm.HentikanDariLuar(); }
    }

    [Fact]
    public void BootStagePage_StartsItsMonitorWhenShown_AndStopsWhenLeft()
    {
        // SesiHost runs the whole shell, and the tab is opened by its name.
        using var host = new SesiHost();
        host.TampilShell();
        var vm = host.DiUi(() => Valrorio.Lite.App.App.Services!.GetRequiredService<ServiceModeLiveViewModel>());
        Valrorio.Lite.App.AppShell.MintaBukaTab("bootstage");
        // Nothing but the view's own Loaded handler starts the monitor; its rung and timeline reach the screen.
        int dari = host.Teks.Length;
        Assert.True(host.Tunggu("Mode terdeteksi: Adb", dari), host.Teks[dari..]);
        Assert.True(host.Tunggu("sys.boot_completed=1", dari), host.Teks[dari..]);
        Assert.Contains("sys.boot_completed=1", vm.TanggaTerbukti);

        // Another page in the window: the view is unloaded and the monitor stops, so no new rows come.
        host.DiUi(() => { Valrorio.Lite.App.App.ShowPage(new Microsoft.Maui.Controls.ContentPage { Title = "lain" }); return 0; });
        Assert.True(host.Tunggu("== lain ==", dari));
        // The first 500 ms lets rows already in flight arrive; after that the count must not
        // change for 3 s.
        Thread.Sleep(500);
        int baris = vm.Timeline.Count;
        Thread.Sleep(3000);
        Assert.Equal(baris, vm.Timeline.Count);
    }

    [Fact]
    public async Task LiveModeDropsTheApplyNoteWhenTheNewRungGoesUnapplied()
    {
        var vm = new ServiceModeLiveViewModel();
        vm.Mulai();
        try
        {
            // Waits up to 20 s for a new rung that awaits TERAPKAN.
            for (int i = 0; i < 200 && !vm.TerapkanPerluKetukan; i++) await Task.Delay(100);
            Assert.Equal(Bahasa.Translate("Tahap baru terbaca. Ketuk TERAPKAN untuk menandai peta blok."), vm.TerapkanKabar);
            // The phone goes away before TERAPKAN: nothing is left to apply, nor a note asking for it.
            Mode("none");
            for (int i = 0; i < 200 && vm.TerapkanPerluKetukan; i++) await Task.Delay(100);
            Assert.False(vm.TerapkanPerluKetukan);
            // The note is cleared to an empty string, not to null.
            Assert.Equal("", vm.TerapkanKabar);
        }
        finally { vm.HentikanDariLuar(); }
    }
}
