/*
 * Inspects a connected Android phone and shows the results on a page as titled sections of
 * labelled rows, with a summary header above them. A scan first finds the device mode through adb
 * and fastboot. When no device is found, it falls back to detecting USB vendor service modes.
 * Otherwise it builds a platform profile, which ApplyProfile renders as sections, while
 * IsiPenilaianDariInputan fills the diagnosis pillar strings from the device state alone. Log
 * diagnosis replaces the sections with findings instead. Sections, SummaryChips and the Has* flags
 * are shared state that copy and export read back, and IsBusy keeps scan and diagnosis from
 * overlapping.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;
using Valrorio.Core.PhoneInspector.Assessment;
using Valrorio.Core.PhoneInspector.Diagnostics;
using Valrorio.Core.PhoneInspector.Engine;
using Valrorio.Core.PhoneInspector.Transport;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.ViewModels;

/// <summary>
/// Every property setter is private, so only the actions below change what the page shows. Each
/// setter raises PropertyChanged on every assignment, except AdaPenilaianData, which skips equal
/// values.
/// </summary>
public sealed class PhoneInspectorViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Set at the start of ScanAsync and DiagnoseLogAsync and cleared in their finally blocks, so
    /// it stays true for the whole awaited run.
    /// </summary>
    private bool _isBusy;
    private bool _hasResults;
    private bool _hasSummary;
    /// <summary>
    /// Becomes true only after both Assess and Explain succeed in IsiPenilaianDariInputan; every
    /// action starts by resetting it to false.
    /// </summary>
    private bool _adaPenilaianData;
    private string _summaryModel = "";
    private string _summaryMode = "";
    /// <summary>
    /// Translated once, when the view model is constructed, so the prompt uses the language active
    /// at that moment.
    /// </summary>
    private string _statusText = Bahasa.Translate("Sambungkan perangkat Android (USB debugging), lalu tekan Pindai.");
    /// <summary>
    /// Both engines are created per view model and used only by IsiPenilaianDariInputan; they hold
    /// no per-scan input between calls.
    /// </summary>
    private readonly IDataRecoveryAssessor assessor = new DataRecoveryAssessor();
    private readonly IExplanationEngine explainer = new ExplanationEngine();
    /// <summary>
    /// The em dash marks a pillar with no assessment yet; BulletList returns the same dash for an
    /// empty list, so the two look identical on screen.
    /// </summary>
    private string _dataPreservation = "—";
    private string _dataAccess = "—";
    private string _riskText = "—";
    private string _recommendation = "—";
    private string _reasonsText = "—";
    private string _nextStepsText = "—";
    private string _avoidText = "—";

    public PhoneInspectorViewModel()
    {
        // ScanCommand's CanExecute reads IsBusy, but Command re-evaluates it only when
        // ChangeCanExecute is called, which both actions do in their finally blocks. The other
        // three commands have no CanExecute and rely on their own early-return checks instead.
        ScanCommand = new Command(async () => await ScanAsync(), () => !IsBusy);
        CopyCommand = new Command(async () => await CopyAsync());
        ExportCommand = new Command(async () => await ExportAsync());
        DiagnoseCommand = new Command(async () => await DiagnoseLogAsync());
        // Fills Sections with empty rows so the page shows its full layout before the first scan.
        BuildPlaceholderSections();
    }

    /// <summary>
    /// Cleared and rebuilt by scanning, log diagnosis and USB service-mode detection, and read back
    /// row by row by the text and JSON reports.
    /// </summary>
    public ObservableCollection<InspectorSection> Sections { get; } = [];
    public ObservableCollection<SummaryChip> SummaryChips { get; } = [];

    public bool IsBusy
    {
        get => _isBusy;
        private set { _isBusy = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Set true only by ApplyProfile, ApplyDiagnosis and ScanUsbModes; placeholder sections never
    /// set it, so copy and export refuse to run until a real result exists.
    /// </summary>
    public bool HasResults
    {
        get => _hasResults;
        private set { _hasResults = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// True once AddSummary has run; BuildReportText prints the device, mode and chip lines only
    /// while it is set.
    /// </summary>
    public bool HasSummary
    {
        get => _hasSummary;
        private set { _hasSummary = value; OnPropertyChanged(); }
    }

    public string SummaryModel
    {
        get => _summaryModel;
        private set { _summaryModel = value; OnPropertyChanged(); }
    }

    public string SummaryMode
    {
        get => _summaryMode;
        private set { _summaryMode = value; OnPropertyChanged(); }
    }

    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); }
    }

    /// <summary>True supaya panel hasil diinspeksi ditampilkan.</summary>
    public bool AdaPenilaianData
    {
        get => _adaPenilaianData;
        private set
        {
            // The equality check avoids raising a change event when a failed or repeated
            // assessment writes the same value again.
            if (_adaPenilaianData == value) { return; }
            _adaPenilaianData = value;
            OnPropertyChanged();
        }
    }

    /// <summary>Nilai singkat tiap pilar diagnosis — diisi dari penilaian atas
    /// keadaan perangkat (peluang data, akses data, risiko, rekomendasi +
    /// alasan/langkah lanjut).</summary>
    public string DataPreservation
    {
        get => _dataPreservation;
        private set { _dataPreservation = value; OnPropertyChanged(); }
    }

    public string DataAccess
    {
        get => _dataAccess;
        private set { _dataAccess = value; OnPropertyChanged(); }
    }

    public string RiskText
    {
        get => _riskText;
        private set { _riskText = value; OnPropertyChanged(); }
    }

    public string Recommendation
    {
        get => _recommendation;
        private set { _recommendation = value; OnPropertyChanged(); }
    }

    public string ReasonsText
    {
        get => _reasonsText;
        private set { _reasonsText = value; OnPropertyChanged(); }
    }

    public string NextStepsText
    {
        get => _nextStepsText;
        private set { _nextStepsText = value; OnPropertyChanged(); }
    }

    public string AvoidText
    {
        get => _avoidText;
        private set { _avoidText = value; OnPropertyChanged(); }
    }

    /// <summary>Hasilkan pilar diagnosis dari keadaan inputan aktual. Tidak
    /// melakukan aksi berisiko — hanya terjemahan keadaan ke rekomendasi.</summary>
    private void IsiPenilaianDariInputan(global::Valrorio.Core.PhoneInspector.Live.ServiceModeState state,
        bool? debugging, string? serial = null)
    {
        // Any exception from Assess or Explain hides the panel. The pillar strings keep whatever
        // they held before the throw, which may be values from an earlier assessment.
        try
        {
            // The input carries only the mode state, the optional serial and the debugging flag.
            // The transition and evidence lists are empty, the fifth argument is null, and the
            // time is the current UTC time, so the assessment never depends on profile data.
            var input = new global::Valrorio.Core.PhoneInspector.Live.AssessmentInput(
                state,
                serial,
                Array.Empty<global::Valrorio.Core.PhoneInspector.Live.StateTransition>(),
                Array.Empty<global::Valrorio.Core.PhoneInspector.Live.LiveEvidence>(),
                null,
                debugging,
                DateTimeOffset.UtcNow);

            // The assessment drives the four short pillar values; the explanation below adds the
            // bullet lists built from the same input.
            var a = assessor.Assess(input);
            DataPreservation = Describe(a.Preservation);
            DataAccess = Describe(a.Access);
            // Both risk parts are interpolated as they are, through ToString, and are not passed
            // through Bahasa.Translate.
            RiskText = $"Bootloader: {a.Risk.BootloaderModification} · Wipe: {a.Risk.DataWipe}";
            Recommendation = a.Recommendation;

            // The explainer receives the same input object together with the assessment, so its
            // reasons match the pillars set above.
            var explain = explainer.Explain(input, a);
            ReasonsText = BulletList(explain.Reasons);
            NextStepsText = BulletList(explain.NextSteps);
            AvoidText = BulletList(explain.Avoid);

            // This is reached only when every step above succeeded, which keeps the panel from
            // showing a half-filled assessment.
            AdaPenilaianData = true;
        }
        catch
        {
            AdaPenilaianData = false;
        }
    }

    /// <summary>
    /// Joins items with a newline and bullet prefix; for example ["a", "b"] gives "•  a\n•  b", and
    /// an empty list gives the single dash.
    /// </summary>
    private static string BulletList(IReadOnlyList<string> baris)
        => baris.Count == 0 ? "—" : "•  " + string.Join("\n•  ", baris);

    /// <summary>
    /// Any outlook other than the three listed, including values added later to the enum, falls
    /// through to the unknown label.
    /// </summary>
    private static string Describe(RecoveryOutlook o) => o switch
    {
        RecoveryOutlook.Likely => Bahasa.Translate("BERPELUANG DISELAMATKAN"),
        RecoveryOutlook.Uncertain => Bahasa.Translate("TIDAK PASTI"),
        RecoveryOutlook.Unlikely => Bahasa.Translate("KECIL"),
        _ => Bahasa.Translate("TIDAK DIKETAHUI"),
    };

    /// <summary>
    /// Same mapping for data access; the fully qualified type name keeps it apart from the
    /// DataAccess string property of this class.
    /// </summary>
    private static string Describe(global::Valrorio.Core.PhoneInspector.Assessment.DataAccess d) => d switch
    {
        global::Valrorio.Core.PhoneInspector.Assessment.DataAccess.Accessible => Bahasa.Translate("DAPAT DIBACA"),
        global::Valrorio.Core.PhoneInspector.Assessment.DataAccess.Restricted => Bahasa.Translate("TERBATAS"),
        global::Valrorio.Core.PhoneInspector.Assessment.DataAccess.Unavailable => Bahasa.Translate("TIDAK TERSEDIA"),
        _ => Bahasa.Translate("TIDAK DIKETAHUI"),
    };

    public ICommand ScanCommand { get; }
    public ICommand CopyCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand DiagnoseCommand { get; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name, so each setter notifies for itself
    /// without a string literal.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // ---------------------------------------------------------------- Actions

    private async Task ScanAsync()
    {
        // Guards re-entry, because the button may fire again before ChangeCanExecute has been
        // called.
        if (IsBusy) { return; }
        IsBusy = true;
        // Old results are cleared before the try block, so a failed or early-returning scan never
        // leaves stale rows; the finally block restores placeholders if nothing was added.
        Sections.Clear();
        SummaryChips.Clear();
        HasResults = false;
        HasSummary = false;
        AdaPenilaianData = false;
        try
        {
            // The ADB path runs only on Windows; the early return still passes through finally,
            // which clears IsBusy and restores placeholders.
            if (!OperatingSystem.IsWindows())
            {
                StatusText = Bahasa.Translate("Inspeksi via ADB tersedia di Windows. Jalur host-Android menyusul.");
                return;
            }

            StatusText = Bahasa.Translate("Mendeteksi mode perangkat…");
            // One runner and the two resolved tool paths are shared by the detector, which reports
            // a single mode for the whole scan.
            var runner = new ProcessRunner();
            var adbPath = AdbLocator.ResolveAdbPath();
            var fastbootPath = AdbLocator.ResolveFastbootPath();
            var detector = new AdbFastbootModeDetector(runner, adbPath, fastbootPath);
            var mode = await detector.DetectAsync();

            // Unknown and DeviceNotConnected both try the USB service-mode scan first. If it finds
            // a hit, it has already filled the sections, summary and status, so the scan ends.
            // Otherwise a Disconnected assessment with unknown debugging runs, and the status text
            // tells a missing adb tool apart from a missing device.
            if (mode == DeviceMode.Unknown || mode == DeviceMode.DeviceNotConnected)
            {
                if (ScanUsbModes()) { return; }
                IsiPenilaianDariInputan(global::Valrorio.Core.PhoneInspector.Live.ServiceModeState.Disconnected, null);
                StatusText = mode == DeviceMode.Unknown
                    ? string.Format(Bahasa.Translate("adb.exe tidak ditemukan. Taruh adb.exe + AdbWinApi.dll + AdbWinUsbApi.dll di:\n{0}\n(atau set env CALNETIA_ADB, atau tambah platform-tools ke PATH), lalu Pindai lagi."), AdbLocator.SuggestedBundleFolder())
                    : Bahasa.Translate("Tidak ada perangkat terhubung (ADB/Fastboot/mode servis). Aktifkan USB debugging & setujui komputer ini.");
                return;
            }

            // Fastboot devices are read through a separate path; Android runtime data stays out of
            // reach in this mode.
            if (mode == DeviceMode.Fastboot)
            {
                var fbDevices = await detector.ListAsync();
                // An empty list in fastboot mode still produces a Bootloader assessment, without a
                // serial, before returning.
                if (fbDevices.Count == 0)
                {
                    IsiPenilaianDariInputan(global::Valrorio.Core.PhoneInspector.Live.ServiceModeState.Bootloader, null);
                    StatusText = Bahasa.Translate("Perangkat fastboot terdeteksi tetapi tidak dapat dienumerasi. Cek driver fastboot.");
                    return;
                }
                // Only the first listed device is inspected; any further devices are ignored.
                var fbHandle = fbDevices[0];
                StatusText = string.Format(Bahasa.Translate("Mode Fastboot — membaca {0}…"), fbHandle.Serial);
                // The assessment runs before the profile is built, so it is based only on the mode
                // and the serial.
                IsiPenilaianDariInputan(global::Valrorio.Core.PhoneInspector.Live.ServiceModeState.Bootloader, null, fbHandle.Serial);
                // This uses a fresh runner and fastboot transport, and a context with an empty
                // CapabilitySet, so no capability probe runs in fastboot mode.
                var fbTransport = new FastbootTransport(new ProcessRunner(), AdbLocator.ResolveFastbootPath());
                var fbCollector = new EvidenceCollector();
                var fbProfile = await new FastbootProfileBuilder().BuildAsync(
                    new InspectionContext(fbTransport, fbHandle, new CapabilitySet(), fbCollector));
                // ApplyProfile renders the same section layout as the ADB path, so every Level 1
                // to 5 section appears even for a fastboot profile.
                ApplyProfile(fbProfile);
                {
                    // OrUnknown returns "?" both when the evidence is unknown and when it is known
                    // but null, so the product check below covers both cases.
                    var bootloader = OrUnknown(fbProfile.Boot.BootloaderState);
                    var product = OrUnknown(fbProfile.Boot.Product);
                    // None of these chips is blank, since each carries a prefix, so AddSummary
                    // keeps all three; an unknown product is replaced by the generic fastboot
                    // label.
                    AddSummary(product == "?" ? Bahasa.Translate("Perangkat Fastboot") : product, "Fastboot",
                        ["bootloader " + bootloader, "slot " + OrUnknown(fbProfile.Boot.CurrentSlot), Bahasa.Translate("varian ") + OrUnknown(fbProfile.Boot.Variant)]);
                    StatusText = string.Format(Bahasa.Translate("Mode Fastboot — bootloader {0}, slot {1}, produk {2}. (Data runtime Android perlu mode ADB.)"),
                        OrUnknown(fbProfile.Boot.BootloaderState),
                        OrUnknown(fbProfile.Boot.CurrentSlot),
                        OrUnknown(fbProfile.Boot.Product));
                }
                return;
            }

            // Every detected mode other than Unknown, DeviceNotConnected and Fastboot reaches the
            // ADB path.
            var devices = await detector.ListAsync();
            // An empty ADB list is taken to mean the device has not been authorized yet, so the
            // assessment records debugging as false.
            if (devices.Count == 0)
            {
                IsiPenilaianDariInputan(global::Valrorio.Core.PhoneInspector.Live.ServiceModeState.Adb, false);
                StatusText = Bahasa.Translate("Perangkat ADB terdeteksi tetapi belum authorized. Setujui prompt di layar HP.");
                return;
            }

            var handle = devices[0];
            StatusText = string.Format(Bahasa.Translate("Membaca perangkat {0}…"), handle.Serial);
            // A listed ADB device counts as debugging enabled, and its serial is passed to the
            // assessment.
            IsiPenilaianDariInputan(global::Valrorio.Core.PhoneInspector.Live.ServiceModeState.Adb, true, handle.Serial);
            var transport = AdbLocator.CreateAdbTransport();
            var collector = new EvidenceCollector();
            // The capability probe runs first with an empty CapabilitySet. The profile builder
            // then gets the probed capabilities, with the same transport, handle and evidence
            // collector in both contexts.
            var capabilities = await new AdbCapabilityProbe().ProbeAsync(
                new InspectionContext(transport, handle, new CapabilitySet(), collector));
            var profile = await new ProfileBuilder().BuildAsync(
                new InspectionContext(transport, handle, capabilities, collector));

            // ApplyProfile appends the fixed sections, and EnrichAsync may append one more section
            // after them, so that section always appears last on the page and in reports.
            ApplyProfile(profile);
            await EnrichAsync(transport, handle, profile);

            var root = profile.Capabilities.Has(InspectionCapability.CanRunAsRoot)
                ? Bahasa.Translate("root: ya")
                : Bahasa.Translate("root: tidak");
            // Ringkasan eksekutif — langsung terlihat tanpa scroll.
            var nameSummary = $"{OrEmpty(profile.Identity.Manufacturer)} {OrEmpty(profile.Identity.Model)}".Trim();
            // The fourth chip shows the vendor platform only when Vendor is present and its
            // Platform is known; otherwise it shows the CPU hardware id with a "SoC" prefix.
            AddSummary(
                string.IsNullOrWhiteSpace(nameSummary) ? Bahasa.Translate("Perangkat Android") : nameSummary,
                "ADB",
                new[] { "Android " + OrUnknown(profile.Android.AndroidVersion), "SDK " + OrUnknown(profile.Android.SdkLevel), profile.Vendor is { Platform.IsKnown: true } v ? v.Platform.Value! : "SoC " + OrUnknown(profile.Cpu.HardwareId), root, $"{profile.AllEvidence.Count} evidence" });

            // The root flag is read again here so the status explains why some rows may show as
            // Restricted.
            StatusText = string.Format(Bahasa.Translate("Selesai — {0} {1} · {2} · {3} jejak evidence."),
                                  OrEmpty(profile.Identity.Manufacturer), OrEmpty(profile.Identity.Model),
                                  profile.Capabilities.Has(InspectionCapability.CanRunAsRoot) ? Bahasa.Translate("root: ya (ukuran & GPT terbaca)") : Bahasa.Translate("root: tidak (sebagian Restricted)"),
                                  profile.AllEvidence.Count);
        }
        catch (Exception ex)
        {
            // Any exception hides the assessment and shows its message. Sections already added
            // before the throw stay visible.
            AdaPenilaianData = false;
            StatusText = Bahasa.Translate("Gagal membaca perangkat: ") + ex.Message;
        }
        finally
        {
            // Runs on every exit, including the early returns, so the busy flag and the scan
            // button's enabled state are always restored.
            IsBusy = false;
            (ScanCommand as Command)?.ChangeCanExecute();
            // Placeholders come back only when no branch added any section, for example after the
            // non-Windows return or a failure before ApplyProfile.
            if (Sections.Count == 0) { BuildPlaceholderSections(); }
        }
    }

    /// <summary>Diagnosa log perangkat via ADB — membutuhkan sesi ADB
    /// (USB debugging aktif).</summary>
    private async Task DiagnoseLogAsync()
    {
        // The same re-entry guard as ScanAsync; both actions share IsBusy, so they cannot run at
        // the same time.
        if (IsBusy) { return; }
        IsBusy = true;
        // The assessment panel is hidden for the whole diagnosis and is not refilled when it
        // succeeds.
        AdaPenilaianData = false;
        // Sections are not cleared here, so earlier scan results stay visible until ApplyDiagnosis
        // replaces them, and remain if diagnosis fails before that point.
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                StatusText = Bahasa.Translate("Diagnosa log via ADB tersedia di Windows.");
                return;
            }

            StatusText = Bahasa.Translate("Mendeteksi perangkat untuk diagnosa log…");
            var runner = new ProcessRunner();
            var detector = new AdbFastbootModeDetector(runner, AdbLocator.ResolveAdbPath(), AdbLocator.ResolveFastbootPath());
            var mode = await detector.DetectAsync();
            // Only ADB mode can read logs; fastboot, disconnected and unknown modes all end with
            // the same hint.
            if (mode != DeviceMode.Adb)
            {
                StatusText = Bahasa.Translate("Diagnosa log butuh mode ADB. Aktifkan USB debugging & setujui komputer ini.");
                return;
            }
            var devices = await detector.ListAsync();
            if (devices.Count == 0)
            {
                StatusText = Bahasa.Translate("Perangkat ADB belum authorized. Setujui prompt di layar HP.");
                return;
            }

            var handle = devices[0];
            StatusText = string.Format(Bahasa.Translate("Membaca log {0}…"), handle.Serial);
            var transport = AdbLocator.CreateAdbTransport();
            var collector = new EvidenceCollector();
            // Capabilities are probed first, so the log builder knows whether root is available;
            // the status line reports that same flag.
            var caps = await new AdbCapabilityProbe().ProbeAsync(
                new InspectionContext(transport, handle, new CapabilitySet(), collector));
            var diag = await new LogDiagnosisBuilder().BuildAsync(
                new InspectionContext(transport, handle, caps, collector));
            ApplyDiagnosis(diag);

            var withRoot = caps.Has(InspectionCapability.CanRunAsRoot);
            // The fourth placeholder is a suffix that already carries its own separator, so
            // nothing sits between it and the warning count.
            StatusText = string.Format(Bahasa.Translate("Diagnosa selesai — {0} kritis · {1} error · {2} peringatan{3}"),
                diag.CriticalCount, diag.ErrorCount, diag.WarningCount,
                withRoot ? Bahasa.Translate(" · root: ya") : Bahasa.Translate(" · root: tidak (log kernel dalam terbatas)"));
        }
        catch (Exception ex)
        {
            StatusText = Bahasa.Translate("Gagal diagnosa log: ") + ex.Message;
        }
        finally
        {
            IsBusy = false;
            (ScanCommand as Command)?.ChangeCanExecute();
            if (Sections.Count == 0) { BuildPlaceholderSections(); }
        }
    }

    /// <summary>Tampilkan hasil diagnosa log (ringkasan + temuan).</summary>
    private void ApplyDiagnosis(LogDiagnosis d)
    {
        // Clears the summary and sets HasSummary to false, so the text report loses its device
        // header, although SummaryModel and SummaryMode keep their last values.
        Sections.Clear();
        SummaryChips.Clear();
        HasSummary = false;

        // A null BootCompleted shows "?", telling "not reported" apart from a reported false.
        Sections.Add(new InspectorSection(Bahasa.Translate("Diagnosa Log — Ringkasan"), new InspectorRow[]
        {
            InspectorRow.Plain("Boot completed", d.BootCompleted is null ? "?" : (d.BootCompleted.Value ? Bahasa.Translate("Ya") : Bahasa.Translate("TIDAK")), RowStatus.Info),
            InspectorRow.Plain(Bahasa.Translate("Root dipakai"), d.UsedRoot ? Bahasa.Translate("Ya (log dalam terbaca)") : Bahasa.Translate("Tidak (sebagian log terbatas)"), RowStatus.Info),
            InspectorRow.Plain(Bahasa.Translate("Kritis"), d.CriticalCount.ToString(), RowStatus.Info),
            InspectorRow.Plain("Error", d.ErrorCount.ToString(), RowStatus.Info),
            InspectorRow.Plain(Bahasa.Translate("Peringatan"), d.WarningCount.ToString(), RowStatus.Info),
        }, "🩺"));

        // Each vitals group becomes its own section, keeping the group's title and glyph.
        foreach (var g in d.Vitals)
        {
            Sections.Add(new InspectorSection(g.Title,
                g.Rows.Select(r => InspectorRow.Plain(r.Label, r.Value, RowStatus.Info)).ToList(), g.Glyph));
        }

        var rows = new List<InspectorRow>();
        if (d.Findings.Count == 0)
        {
            rows.Add(InspectorRow.Plain("Log", Bahasa.Translate("Tidak ada error terdeteksi 👍"), RowStatus.Info));
        }
        else
        {
            // OrderByDescending sorts by the numeric value of the severity enum, largest first.
            foreach (var f in d.Findings.OrderByDescending(x => x.Severity))
            {
                rows.Add(InspectorRow.Plain(f.Category, $"{Glyph(f.Severity)} {f.Message}  · {f.Source}", RowStatus.Info));
            }
        }
        // The title count comes from Findings.Count, not from rows.Count, so it reads zero when
        // the single no-errors row is shown.
        Sections.Add(new InspectorSection(string.Format(Bahasa.Translate("Temuan Log — {0}"), d.Findings.Count), rows, "🔎"));
        // Setting HasResults lets the diagnosis be copied or exported like a scan.
        HasResults = true;
    }

    /// <summary>
    /// Any severity not listed, including Info, gets the information glyph.
    /// </summary>
    private static string Glyph(LogSeverity s) => s switch
    {
        LogSeverity.Critical => "⛔", LogSeverity.Error => "✖",
        LogSeverity.Warning => "⚠", _ => "ℹ",
    };

    /// <summary>
    /// Appends sections without clearing; callers clear Sections first. Each InspectorRow.From call
    /// takes an evidence value plus an optional formatter for known values.
    /// </summary>
    private void ApplyProfile(PhonePlatformProfile p)
    {
        Sections.Add(new InspectorSection("Identity", new InspectorRow[]
        {
            InspectorRow.From("Manufacturer", p.Identity.Manufacturer),
            InspectorRow.From("Brand", p.Identity.Brand),
            InspectorRow.From("Model", p.Identity.Model),
            InspectorRow.From("Device", p.Identity.Device),
            InspectorRow.From("Product", p.Identity.Product),
            InspectorRow.From("Board", p.Identity.Board),
            InspectorRow.From("Hardware", p.Identity.Hardware),
            InspectorRow.From("Codename", p.Identity.Codename),
            InspectorRow.From("Serial", p.Identity.Serial),
        }, "🪪"));

        Sections.Add(new InspectorSection("Android", new InspectorRow[]
        {
            InspectorRow.From("Android version", p.Android.AndroidVersion),
            InspectorRow.From("SDK level", p.Android.SdkLevel),
            InspectorRow.From("Build ID", p.Android.BuildId),
            InspectorRow.From("Fingerprint", p.Android.BuildFingerprint),
            InspectorRow.From("Security patch", p.Android.SecurityPatch),
            InspectorRow.From("Kernel", p.Android.KernelVersion),
        }, "🤖"));

        Sections.Add(new InspectorSection("Hardware / SoC", new InspectorRow[]
        {
            InspectorRow.From("CPU architecture", p.Cpu.Architecture),
            InspectorRow.From("ABIs", p.Cpu.Abis, s => string.Join(", ", s)),
            InspectorRow.From("CPU cores", p.Cpu.CoreCount),
            InspectorRow.From("Hardware id", p.Cpu.HardwareId),
            InspectorRow.From("SoC properties", p.Cpu.SocProperties, d => string.Join(", ", d.Select(kv => kv.Key + "=" + kv.Value))),
            InspectorRow.From("RAM total", p.Memory.RamTotalBytes, Human),
            InspectorRow.From("RAM available", p.Memory.RamAvailableBytes, Human),
        }, "🧠"));

        Sections.Add(new InspectorSection("Display", new InspectorRow[]
        {
            InspectorRow.From("Resolution", p.Display.Resolution),
            InspectorRow.From("Density (dpi)", p.Display.DensityDpi),
            InspectorRow.From("Refresh rate (Hz)", p.Display.RefreshRateHz, d => d.ToString("0.##")),
        }, "🖥"));

        Sections.Add(new InspectorSection("Battery", new InspectorRow[]
        {
            InspectorRow.From("Level (%)", p.Battery.LevelPercent),
            InspectorRow.From("Voltage (mV)", p.Battery.VoltageMilliVolt),
            InspectorRow.From("Temperature (°C)", p.Battery.TemperatureC, d => d.ToString("0.#")),
            InspectorRow.From("Current (µA)", p.Battery.CurrentMicroAmp),
            InspectorRow.From("Charging status", p.Battery.ChargingStatus),
            InspectorRow.From("Health", p.Battery.Health),
        }, "🔋"));

        Sections.Add(new InspectorSection("Storage", new InspectorRow[]
        {
            InspectorRow.From("Total (/data)", p.Storage.TotalBytes, Human),
            InspectorRow.From("Available (/data)", p.Storage.AvailableBytes, Human),
            InspectorRow.From("Mounted filesystems", p.Storage.Mounts, l => string.Format(Bahasa.Translate("{0} entri"), l.Count)),
        }, "💾"));

        Sections.Add(new InspectorSection("Boot / Bootloader (Level 2)", new InspectorRow[]
        {
            InspectorRow.From("Bootloader state", p.Boot.BootloaderState),
            InspectorRow.From("Current slot", p.Boot.CurrentSlot),
            InspectorRow.From("Available slots", p.Boot.AvailableSlots, s => string.Join(", ", s)),
            InspectorRow.From("A/B device", p.Boot.IsAbDevice, b => b ? Bahasa.Translate("Ya") : Bahasa.Translate("Tidak")),
            InspectorRow.From("Bootloader version", p.Boot.VersionBootloader),
            InspectorRow.From("Product (fastboot)", p.Boot.Product),
            InspectorRow.From("Variant (fastboot)", p.Boot.Variant),
        }, "⚙"));

        // --- Level 3 ---
        var blockRows = new List<InspectorRow>();
        // Level 3 sections show their entry count in the title. An empty list becomes a single
        // NotAvailable row instead of an empty section.
        if (p.BlockDevices.Count == 0)
        {
            blockRows.Add(InspectorRow.Plain("Block devices", Bahasa.Translate("Tidak tersedia (butuh ADB / akses /sys)"), RowStatus.NotAvailable));
        }
        else
        {
            foreach (var b in p.BlockDevices)
            {
                // Each block device row reads "size · major:minor · RO/RW", with "?" for unknown
                // parts; for example 4096 bytes, device 259:0, read-only gives "4 KB · 259:0 ·
                // RO".
                var size = b.SizeBytes.IsKnown ? Human(b.SizeBytes.Value) : "?";
                // Minor is printed whenever Major is known; the two are not checked separately.
                var mm = b.Major.IsKnown ? $"{b.Major.Value}:{b.Minor.Value}" : "?";
                var ro = b.ReadOnly.IsKnown ? (b.ReadOnly.Value ? "RO" : "RW") : "?";
                blockRows.Add(InspectorRow.Plain(b.Name.Value ?? "?", $"{size} · {mm} · {ro}", RowStatus.Info));
            }
        }
        Sections.Add(new InspectorSection($"Block Devices — {p.BlockDevices.Count} (Level 3)", blockRows, "🧱"));

        var partRows = new List<InspectorRow>();
        if (p.Partitions.Count == 0)
        {
            // An empty partition list is labelled Restricted only when the by-name lookup reported
            // Restricted. Every other cause shows as NotAvailable.
            var st = p.PartitionMap is { ByNameToDevNode.Availability: Availability.Restricted } ? RowStatus.Restricted : RowStatus.NotAvailable;
            partRows.Add(InspectorRow.Plain("Partitions (by-name)", st == RowStatus.Restricted ? Bahasa.Translate("Terbatas (butuh root)") : Bahasa.Translate("Tidak tersedia"), st));
        }
        else
        {
            foreach (var part in p.Partitions)
            {
                // Each partition row reads "→ node (kind)", with "?" for an unknown link or kind.
                var node = part.ByNameLink.IsKnown ? part.ByNameLink.Value : "?";
                var kind = part.Kind.IsKnown ? part.Kind.Value.ToString() : "?";
                partRows.Add(InspectorRow.Plain(part.Name.Value ?? "?", $"→ {node} ({kind})", RowStatus.Info));
            }
        }
        Sections.Add(new InspectorSection($"Partitions by-name — {p.Partitions.Count} (Level 3)", partRows, "🗂"));

        // --- Level 4 ---
        var archRows = new List<InspectorRow> { InspectorRow.From("Storage medium", p.StorageMedium, s => s.ToString()) };
        if (p.Ufs is { } ufs)
        {
            archRows.Add(InspectorRow.From("UFS model", ufs.Model));
            archRows.Add(InspectorRow.From("UFS version", ufs.Version));
            // Each LUN is shown as its id and capacity; for example id 0 with 1073741824 bytes
            // gives "LUN0:1 GB".
            archRows.Add(InspectorRow.From("UFS LUNs", ufs.Luns, s => string.Join(", ", s.Select(l => "LUN" + (l.Id.IsKnown ? l.Id.Value.ToString() : "?") + ":" + (l.CapacityBytes.IsKnown ? Human(l.CapacityBytes.Value) : "?")))));
        }
        if (p.Emmc is { } emmc)
        {
            archRows.Add(InspectorRow.From("eMMC CID", emmc.Cid));
            archRows.Add(InspectorRow.From("eMMC user area", emmc.UserAreaBytes, Human));
            archRows.Add(InspectorRow.From("eMMC boot area", emmc.BootAreaBytes, Human));
            archRows.Add(InspectorRow.From("eMMC RPMB", emmc.HasRpmb, b => b ? Bahasa.Translate("Ya") : Bahasa.Translate("Tidak")));
        }
        if (p.DynamicPartition is { } dyn)
        {
            archRows.Add(InspectorRow.From("super device", dyn.SuperDevice));
            archRows.Add(InspectorRow.From("super size", dyn.SuperSizeBytes, Human));
        }
        Sections.Add(new InspectorSection("Storage Architecture (Level 4)", archRows, "🏗"));

        var lpRows = new List<InspectorRow>();
        if (p.LogicalPartitions.Count == 0)
        {
            lpRows.Add(InspectorRow.Plain("Logical partitions", Bahasa.Translate("Tidak tersedia (butuh super/dm-* atau lpdump)"), RowStatus.NotAvailable));
        }
        else
        {
            foreach (var lp in p.LogicalPartitions)
            {
                lpRows.Add(InspectorRow.From(lp.Name.Value ?? "?", lp.SizeBytes, Human));
            }
        }
        Sections.Add(new InspectorSection($"super → Logical Partitions — {p.LogicalPartitions.Count} (Level 4)", lpRows, "🧩"));

        var gptRows = new List<InspectorRow>();
        // An empty GPT list is always labelled Restricted, unlike partitions, which check the
        // lookup's reported availability.
        if (p.Gpt.Count == 0)
        {
            gptRows.Add(InspectorRow.Plain("GPT header/GUID", Bahasa.Translate("Terbatas (butuh root: dd raw disk)"), RowStatus.Restricted));
        }
        else
        {
            foreach (var g in p.Gpt)
            {
                var size = g.SizeBytes.IsKnown ? Human(g.SizeBytes.Value) : "?";
                // An unknown type GUID becomes an empty string, so that row ends in "size · " with
                // nothing after it.
                var guid = g.TypeGuid.IsKnown ? g.TypeGuid.Value : "";
                gptRows.Add(InspectorRow.Plain(g.Name.IsKnown ? g.Name.Value : "?", size + " · " + guid, RowStatus.Info));
            }
        }
        Sections.Add(new InspectorSection(string.Format(Bahasa.Translate("GPT — {0} entri (Level 4)"), p.Gpt.Count), gptRows, "🧭"));

        // --- Level 5 ---
        var vendorRows = new List<InspectorRow>();
        // Service modes are listed only when the evidence is known and its list is not null; each
        // mode's availability is shown through its ToString.
        if (p.Vendor is { } v)
        {
            vendorRows.Add(InspectorRow.From("SoC vendor", v.Vendor, x => x.ToString()));
            vendorRows.Add(InspectorRow.From("Platform", v.Platform));
            if (v.ServiceModes.IsKnown && v.ServiceModes.Value is { } modes)
            {
                foreach (var m in modes)
                {
                    var availability = m.Availability.IsKnown ? m.Availability.Value.ToString() : "?";
                    vendorRows.Add(InspectorRow.Plain(m.ModeName.Value ?? "?", availability, RowStatus.Info));
                }
            }
        }
        else
        {
            // A missing vendor object leaves just one NotAvailable row in the section.
            vendorRows.Add(InspectorRow.Plain("Vendor", Bahasa.Translate("Tidak tersedia"), RowStatus.NotAvailable));
        }
        Sections.Add(new InspectorSection("Vendor / Service Mode (Level 5)", vendorRows, "🛠"));

        HasResults = true;
    }

    /// <summary>Deteksi mode servis via USB tanpa ADB; true bila ada perangkat yang cocok.</summary>
    private bool ScanUsbModes()
    {
        // Any exception from USB enumeration or matching counts as no hits, so the caller falls
        // back to the disconnected assessment.
        IReadOnlyList<Valrorio.Core.PhoneInspector.ServiceModes.UsbServiceHit> hits;
        try
        {
            var usbEnum = new Valrorio.Lite.App.Services.WindowsUsbEnumerator();
            hits = Valrorio.Core.PhoneInspector.ServiceModes.UsbModeDetector.Detect(usbEnum.List());
        }
        catch
        {
            hits = Array.Empty<Valrorio.Core.PhoneInspector.ServiceModes.UsbServiceHit>();
        }

        if (hits.Count == 0)
        {
            return false;
        }

        // default for bool? is null, so the assessment records USB debugging as unknown in vendor
        // service mode.
        IsiPenilaianDariInputan(global::Valrorio.Core.PhoneInspector.Live.ServiceModeState.VendorService, default);

        // Only Sections is cleared here; AddSummary below clears and refills the chips itself.
        Sections.Clear();
        var rows = new List<InspectorRow>();
        var chip = new List<string>();
        foreach (var h in hits)
        {
            // VID and PID are printed as four uppercase hex digits, for example 0x0A0B as "0A0B".
            // The suffix marks a match made on the vendor id alone.
            var extra = $"VID {h.Device.Vid:X4} / PID {h.Device.Pid:X4}" + (h.Match.ExactPid ? "" : " (VID-only)");
            rows.Add(InspectorRow.Plain(h.Match.ModeName, extra, RowStatus.Info));
            chip.Add($"{h.Device.Vid:X4}:{h.Device.Pid:X4}");
        }
        Sections.Add(new InspectorSection(string.Format(Bahasa.Translate("Mode Servis Terdeteksi via USB — {0} (Level 5)"), hits.Count), rows, "🔌"));
        HasResults = true;
        // The summary and the status name only the first hit's mode, while every hit gets its own
        // row and chip.
        AddSummary(hits[0].Match.ModeName, Bahasa.Translate("Mode Servis USB"), chip);
        StatusText = string.Format(Bahasa.Translate("Mode servis terdeteksi: {0}. Identifikasi saja — tanpa bypass keamanan."), hits[0].Match.ModeName);
        return true;
    }

    private async Task EnrichAsync(IDeviceTransport transport, DeviceHandle handle, PhonePlatformProfile profile)
    {
        // Any exception is swallowed, so enrichment never fails a scan that otherwise succeeded.
        // The extra section may already be added when a later step throws.
        try
        {
            // The snapshot supplies Baris rows and a Keadaan state whose Peran dictionary maps
            // role keys to block states; the checks below add rows and roles from the profile.
            var snap = await Valrorio.Lite.App.Analysis.BacaFitur.BacaAsync(transport, handle, CancellationToken.None);
            // The fuel gauge role is marked only when both level and voltage were read; the
            // indexer overwrites an existing key instead of throwing.
            if (profile.Battery.LevelPercent.IsKnown && profile.Battery.VoltageMilliVolt.IsKnown)
            {
                snap.Baris.Add(new Valrorio.Lite.App.Analysis.BarisInspeksi { Label = "Fuel gauge", Nilai = profile.Battery.LevelPercent.Value + "%  ·  " + profile.Battery.VoltageMilliVolt.Value + " mV", Terbaca = true });
                snap.Keadaan.Peran["ifpm_gauge"] = Valrorio.Lite.App.Analysis.BlockState.Proven;
            }
            // The temperature must be strictly between 0 and 80 °C; for example 36.5 is accepted,
            // while 0 or 80 are not.
            if (profile.Battery.TemperatureC.IsKnown && profile.Battery.TemperatureC.Value > 0 && profile.Battery.TemperatureC.Value < 80)
            {
                snap.Baris.Add(new Valrorio.Lite.App.Analysis.BarisInspeksi { Label = Bahasa.Translate("NTC baterai"), Nilai = profile.Battery.TemperatureC.Value.ToString("0.#") + " °C", Terbaca = true });
                snap.Keadaan.Peran["ifpm_suhu"] = Valrorio.Lite.App.Analysis.BlockState.Proven;
            }
            if (profile.Display.Resolution.IsKnown)
            {
                // A known but null resolution is shown as an empty string.
                snap.Baris.Add(new Valrorio.Lite.App.Analysis.BarisInspeksi { Label = "Display controller", Nilai = profile.Display.Resolution.Value ?? "", Terbaca = true });
                snap.Keadaan.Peran["soc_dpu"] = Valrorio.Lite.App.Analysis.BlockState.Proven;
            }
            // The section appears only when there are rows; each row's status comes from its
            // Terbaca flag.
            if (snap.Baris.Count > 0)
            {
                var rows = new List<InspectorRow>();
                foreach (var b in snap.Baris) { rows.Add(InspectorRow.Plain(b.Label, b.Nilai, b.Terbaca ? RowStatus.Info : RowStatus.NotAvailable)); }
                // The title counts every entry in Peran, including any entries set by BacaAsync,
                // not just the three marked here.
                Sections.Add(new InspectorSection(string.Format(Bahasa.Translate("Fitur Terbaca — {0} peran ditandai"), snap.Keadaan.Peran.Count), rows, "🧩"));
            }
            var nama = $"{OrEmpty(profile.Identity.Manufacturer)} {OrEmpty(profile.Identity.Model)}".Trim();
            // Builds the name the same way as the scan summary, with the same generic fallback
            // when both parts are missing.
            if (nama.Length == 0) nama = Bahasa.Translate("Perangkat Android");
            snap.Keadaan.Catatan = string.Format(Bahasa.Translate("Phone Inspector menandai {0} peran dari bacaan ADB pada {1}. Bacaan membuktikan bagian itu MENJAWAB — bukan bahwa seluruh fungsinya sehat."), snap.Keadaan.Peran.Count, nama);
            // The finished state is handed to HasilAnalisa.Setel, labelled with the device name
            // and tagged with the PhoneInspector source.
            Valrorio.Lite.App.Analysis.HasilAnalisa.Setel("Phone Inspector · " + nama, null, null, snap.Keadaan, Valrorio.Lite.App.Analysis.SumberHasil.PhoneInspector);
        }
        catch
        {
        }
    }

    private void AddSummary(string model, string mode, IEnumerable<string> chips)
    {
        SummaryModel = model;
        SummaryMode = mode;
        SummaryChips.Clear();
        // Blank or whitespace chips are dropped, so a missing value never shows as an empty chip.
        foreach (var c in chips) { if (!string.IsNullOrWhiteSpace(c)) { SummaryChips.Add(new SummaryChip(c)); } }
        HasSummary = true;
    }

    // ----------------------------------------------------------- Copy / Export

    private async Task CopyAsync()
    {
        // HasResults is false during and after a failed scan, so copy refuses to run rather than
        // copying placeholder rows.
        if (!HasResults)
        {
            StatusText = Bahasa.Translate("Belum ada hasil untuk disalin. Pindai perangkat dulu.");
            return;
        }
        try
        {
            // The clipboard gets the same text that export writes to the .txt file.
            await Clipboard.Default.SetTextAsync(BuildReportText());
            StatusText = Bahasa.Translate("Laporan disalin ke clipboard.");
        }
        catch (Exception ex)
        {
            StatusText = Bahasa.Translate("Gagal menyalin: ") + ex.Message;
        }
    }

    private async Task ExportAsync()
    {
        if (!HasResults)
        {
            StatusText = Bahasa.Translate("Belum ada hasil untuk diekspor. Pindai perangkat dulu.");
            return;
        }
        try
        {
            // Reports go to Documents\VALRORIO\PhoneInspector. CreateDirectory does nothing if the
            // folder already exists.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VALRORIO", "PhoneInspector");
            Directory.CreateDirectory(root);
            // The stamp uses local time to the second; WriteAllTextAsync replaces an existing
            // file, so two exports in the same second share one pair of file names.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var txtPath = Path.Combine(root, "phone-inspector-" + stamp + ".txt");
            var jsonPath = Path.Combine(root, "phone-inspector-" + stamp + ".json");
            // Both files are written one after the other; if the JSON write fails, the .txt file
            // already exists and the status shows the error.
            await File.WriteAllTextAsync(txtPath, BuildReportText());
            await File.WriteAllTextAsync(jsonPath, BuildReportJson());
            StatusText = string.Format(Bahasa.Translate("Laporan diekspor ke: {0}  (phone-inspector-{1}.txt / .json)"), root, stamp);
        }
        catch (Exception ex)
        {
            StatusText = Bahasa.Translate("Gagal ekspor: ") + ex.Message;
        }
    }

    private string BuildReportText()
    {
        // The header, then the summary lines only while HasSummary is set, then the local time,
        // then every section in on-screen order followed by a blank line.
        var sb = new StringBuilder();
        sb.AppendLine(Bahasa.Translate("ONION FIXIT Phone Inspector — Laporan Inspeksi"));
        sb.AppendLine(Bahasa.Translate("Catatan: alat IDENTIFIKASI. Tanpa bypass keamanan/FRP/auth."));
        if (HasSummary)
        {
            sb.AppendLine(Bahasa.Translate("Perangkat : ") + SummaryModel);
            sb.AppendLine($"Mode      : {SummaryMode}");
            if (SummaryChips.Count > 0) { sb.AppendLine(Bahasa.Translate("Ringkas   : ") + string.Join(" · ", SummaryChips.Select(c => c.Text))); }
        }
        sb.AppendLine(Bahasa.Translate("Waktu     : ") + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine();
        foreach (var s in Sections)
        {
            sb.AppendLine($"== {s.Title} ==");
            foreach (var r in s.Rows)
            {
                var badge = r.HasBadge ? "  [" + r.Badge + "]" : "";
                // Labels are left-aligned in 22 characters, so "Model" gives "  Model
                // : value", and a badge is added in brackets when the row has one.
                sb.AppendLine($"  {r.Label,-22}: {r.Value}{badge}");
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Model, mode and summary chips are written whatever HasSummary says. Status is the enum name,
    /// badge is null when a row has none, and the time uses the round-trip "o" format.
    /// </summary>
    private string BuildReportJson()
    {
        // Value-only agar Export mudah di-render; JSON tetap mempertahankan
        // badge kejujuran per baris melalui kolom "status"/"badge".
        var model = new
        {
            tool = "ONION FIXIT Phone Inspector",
            disclaimer = "Identification tool. No security/FRP/auth bypass.",
            generated = DateTime.Now.ToString("o"),
            model = SummaryModel,
            mode = SummaryMode,
            summary = SummaryChips.Select(c => c.Text).ToArray(),
            sections = Sections.Select(s => new
            {
                title = s.Title,
                rows = s.Rows.Select(r => new { label = r.Label, value = r.Value, status = r.Status.ToString(), badge = r.HasBadge ? r.Badge : null }).ToArray()
            }).ToArray(),
        };
        // Indented output keeps the exported file readable by hand.
        return JsonSerializer.Serialize(model, new JsonSerializerOptions { WriteIndented = true });
    }

    // ------------------------------------------------------------- Placeholder

    private void BuildPlaceholderSections()
    {
        // The Level 1 and 2 titles and row labels match ApplyProfile; the Level 3 to 5 titles
        // carry no counts until a scan supplies them.
        Sections.Clear();
        Sections.Add(new InspectorSection("Identity", [PlaceholderRow("Manufacturer"), PlaceholderRow("Brand"), PlaceholderRow("Model"), PlaceholderRow("Device"), PlaceholderRow("Product"), PlaceholderRow("Board"), PlaceholderRow("Hardware"), PlaceholderRow("Codename"), PlaceholderRow("Serial")], "🪪"));
        Sections.Add(new InspectorSection("Android", [PlaceholderRow("Android version"), PlaceholderRow("SDK level"), PlaceholderRow("Build ID"), PlaceholderRow("Fingerprint"), PlaceholderRow("Security patch"), PlaceholderRow("Kernel")], "🤖"));
        Sections.Add(new InspectorSection("Hardware / SoC", [PlaceholderRow("CPU architecture"), PlaceholderRow("ABIs"), PlaceholderRow("CPU cores"), PlaceholderRow("Hardware id"), PlaceholderRow("SoC properties"), PlaceholderRow("RAM total"), PlaceholderRow("RAM available")], "🧠"));
        Sections.Add(new InspectorSection("Display", [PlaceholderRow("Resolution"), PlaceholderRow("Density (dpi)"), PlaceholderRow("Refresh rate (Hz)")], "🖥"));
        Sections.Add(new InspectorSection("Battery", [PlaceholderRow("Level (%)"), PlaceholderRow("Voltage (mV)"), PlaceholderRow("Temperature (°C)"), PlaceholderRow("Current (µA)"), PlaceholderRow("Charging status"), PlaceholderRow("Health")], "🔋"));
        Sections.Add(new InspectorSection("Storage", [PlaceholderRow("Total (/data)"), PlaceholderRow("Available (/data)"), PlaceholderRow("Mounted filesystems")], "💾"));
        Sections.Add(new InspectorSection("Boot / Bootloader (Level 2)", [PlaceholderRow("Bootloader state"), PlaceholderRow("Current slot"), PlaceholderRow("Available slots"), PlaceholderRow("A/B device"), PlaceholderRow("Bootloader version"), PlaceholderRow("Product (fastboot)"), PlaceholderRow("Variant (fastboot)")], "⚙"));
        // Level 3
        Sections.Add(new InspectorSection("Block Devices (Level 3)", new[] { InspectorRow.Plain("Block devices", Bahasa.Translate("belum dipindai"), RowStatus.Info) }, "🧱"));
        Sections.Add(new InspectorSection("Partitions by-name (Level 3)", new[] { InspectorRow.Plain("Partitions", Bahasa.Translate("belum dipindai"), RowStatus.Info) }, "🗂"));
        // Level 4
        Sections.Add(new InspectorSection("Storage Architecture (Level 4)", [PlaceholderRow("Storage medium"), PlaceholderRow("UFS/eMMC"), PlaceholderRow("super device")], "🏗"));
        Sections.Add(new InspectorSection("super → Logical Partitions (Level 4)", new[] { InspectorRow.Plain("Logical partitions", Bahasa.Translate("belum dipindai"), RowStatus.Info) }, "🧩"));
        Sections.Add(new InspectorSection("GPT (Level 4)", new[] { InspectorRow.Plain("GPT", Bahasa.Translate("belum dipindai"), RowStatus.Info) }, "🧭"));
        // Level 5
        Sections.Add(new InspectorSection("Vendor / Service Mode (Level 5)", [PlaceholderRow("SoC vendor"), PlaceholderRow("Platform")], "🛠"));
    }

    /// <summary>
    /// A dash with Info status, the same marker the pillar strings use for "not read yet".
    /// </summary>
    internal static InspectorRow PlaceholderRow(string label)
        => InspectorRow.Plain(label, "—", RowStatus.Info);

    // ----------------------------------------------------------------- Helpers

    private static string OrUnknown(Evidence<string> t)
        => t.IsKnown ? (t.Value ?? "?") : "?";

    /// <summary>
    /// Unknown and known-but-null both give an empty string, which lets callers join name parts and
    /// trim the result.
    /// </summary>
    private static string OrEmpty(Evidence<string> t)
        => t.IsKnown ? (t.Value ?? "") : "";

    /// <summary>
    /// Converts any evidence value with Convert.ToString; string evidence resolves to the
    /// non-generic overload above.
    /// </summary>
    private static string OrUnknown<T>(Evidence<T> t)
        => t.IsKnown ? (Convert.ToString(t.Value) ?? "?") : "?";

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached. For example 1536 gives "1.5
    /// KB", and 5000000000000000 stays in TB as "4547.47 TB". Negative values are never divided and
    /// print in B.
    /// </summary>
    private static string Human(long bytes)
    {
        double b = bytes;
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        while (b >= 1024 && i < units.Length - 1) { b /= 1024; i++; }
        return $"{b:0.##} {units[i]}";
    }
}
