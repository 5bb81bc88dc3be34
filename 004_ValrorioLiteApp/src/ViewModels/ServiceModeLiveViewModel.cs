using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Live;
using Valrorio.Core.PhoneInspector.Transport;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.ViewModels;

/// <summary>
/// Live Mode panel. A ServiceModeMonitor samples adb, fastboot and the USB bus once a second;
/// every sample places the board on the boot ladder (TanggaBoot) and every monitor event becomes
/// a timeline row. The ladder reaches the block map only when the user taps TERAPKAN.
/// </summary>
public sealed class ServiceModeLiveViewModel : INotifyPropertyChanged
{
    private static readonly TimeSpan Jeda = TimeSpan.FromSeconds(1);
    // The timeline keeps the newest rows; older ones drop off the end.
    private const int BatasTimeline = 200;

    private CancellationTokenSource? cts;
    private SynchronizationContext? ui;
    private AnakTangga tercapai = AnakTangga.TidakTerdeteksi;
    private AnakTangga? diterapkan;
    private string tanggaTerbukti = "";
    private string tanggaDicurigai = "";
    private string tanggaKenapa = "";
    private bool kenapaTampil;
    private bool terapkanPerluKetukan;
    private string terapkanKabar = "";

    public ServiceModeLiveViewModel()
    {
        Tangga = TanggaBoot.Semua().Select(b => new TanggaRow(b)).ToArray();
        ToggleKenapaCommand = new Command(() => KenapaTampil = !KenapaTampil);
        TerapkanCommand = new Command(Terapkan);
        TampilkanTangga(AnakTangga.TidakTerdeteksi, "");
    }

    /// <summary>Anak tangga boot, terbawah dulu.</summary>
    public IReadOnlyList<TanggaRow> Tangga { get; }

    /// <summary>Kronologi peristiwa mode servis, terbaru di atas.</summary>
    public ObservableCollection<TimelineEntryRow> Timeline { get; } = [];

    public string TanggaTerbukti { get => tanggaTerbukti; private set { tanggaTerbukti = value; Notify(); } }
    public string TanggaDicurigai { get => tanggaDicurigai; private set { tanggaDicurigai = value; Notify(); } }
    public string TanggaKenapa { get => tanggaKenapa; private set { tanggaKenapa = value; Notify(); } }

    public bool KenapaTampil
    {
        get => kenapaTampil;
        private set { kenapaTampil = value; Notify(); Notify(nameof(KenapaLabel)); }
    }

    public string KenapaLabel => KenapaTampil ? Bahasa.Translate("TUTUP ▴") : Bahasa.Translate("KENAPA? ▾");

    /// <summary>True while the rung read now has not yet been applied to the block map.</summary>
    public bool TerapkanPerluKetukan { get => terapkanPerluKetukan; private set { terapkanPerluKetukan = value; Notify(); } }
    public string TerapkanKabar { get => terapkanKabar; private set { terapkanKabar = value; Notify(); } }

    public ICommand ToggleKenapaCommand { get; }
    public ICommand TerapkanCommand { get; }

    /// <summary>Mulai memantau; tidak berbuat apa-apa bila sudah berjalan.</summary>
    public void Mulai()
    {
        if (cts != null) return;
        // Captured on the caller's (UI) thread; samples and events arrive on pool threads.
        ui = SynchronizationContext.Current;
        cts = new CancellationTokenSource();
        var runner = new ProcessRunner();
        string adb = AdbLocator.ResolveAdbPath();
        var probe = new ProbeTangga(new ProcessServiceModeProbe(runner, new WindowsUsbEnumerator(), adb, AdbLocator.ResolveFastbootPath()),
            runner, adb, this);
        var monitor = new ServiceModeMonitor(probe, new ServiceModeDetector(),
            new ServiceModeLiveSession(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow));
        monitor.Observed += Teramati;
        var token = cts.Token;
        _ = Task.Run(async () =>
        {
            await monitor.RunAsync(Jeda, token).ConfigureAwait(false);
            monitor.Observed -= Teramati;
        });
    }

    /// <summary>Hentikan pemantauan dari halaman induk (panel ditutup atau diganti).</summary>
    public void HentikanDariLuar()
    {
        var c = cts;
        cts = null;
        c?.Cancel();
    }

    private void Teramati(object? sender, ServiceModeEvent e)
    {
        // EvidenceUpdated repeats the event it follows, so it gets no row of its own.
        if (e.Type == ServiceModeEventType.EvidenceUpdated) return;
        DiUi(() =>
        {
            Timeline.Insert(0, TimelineEntryRow.From(e));
            while (Timeline.Count > BatasTimeline) Timeline.RemoveAt(Timeline.Count - 1);
        });
    }

    private void TampilkanTangga(AnakTangga a, string keterangan)
    {
        tercapai = a;
        foreach (var r in Tangga) r.Setel(a);
        var b = TanggaBoot.Butir(a);
        TanggaTerbukti = b.Terbukti + (keterangan.Length > 0 ? "  (" + keterangan + ")" : "");
        TanggaDicurigai = b.Dicurigai;
        TanggaKenapa = b.Kenapa;
        bool perlu = a != AnakTangga.TidakTerdeteksi && a != diterapkan;
        if (perlu && !TerapkanPerluKetukan)
            TerapkanKabar = Bahasa.Translate("Tahap baru terbaca. Ketuk TERAPKAN untuk menandai peta blok.");
        else if (!perlu && TerapkanPerluKetukan)
            TerapkanKabar = "";
        TerapkanPerluKetukan = perlu;
    }

    private void Terapkan()
    {
        if (!TerapkanPerluKetukan) return;
        var label = TanggaBoot.Butir(tercapai).Label;
        HasilAnalisa.Setel("Service Mode Live · " + label, null, null,
            TanggaBoot.KeKeadaan(tercapai, false), SumberHasil.ServiceModeLive);
        diterapkan = tercapai;
        TerapkanPerluKetukan = false;
        TerapkanKabar = string.Format(Bahasa.Translate("Diterapkan ke peta blok: papan sampai di {0}."), label);
    }

    private void DiUi(Action a)
    {
        if (ui is null) a();
        else ui.Post(_ => a(), null);
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? nama = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nama));

    /// <summary>
    /// Wraps the process probe: after each sample it asks an authorized adb device for
    /// sys.boot_completed and places the board on the ladder from the same signals.
    /// </summary>
    private sealed class ProbeTangga : IServiceModeProbe
    {
        private readonly IServiceModeProbe dasar;
        private readonly IProcessRunner runner;
        private readonly string adbPath;
        private readonly ServiceModeLiveViewModel vm;

        public ProbeTangga(IServiceModeProbe dasar, IProcessRunner runner, string adbPath, ServiceModeLiveViewModel vm)
        {
            this.dasar = dasar;
            this.runner = runner;
            this.adbPath = adbPath;
            this.vm = vm;
        }

        public async Task<ServiceModeSignals> SampleAsync(CancellationToken ct)
        {
            var s = await dasar.SampleAsync(ct).ConfigureAwait(false);
            var siap = s.AdbDevices.FirstOrDefault(d => d.State == "device");
            bool bootSelesai = false;
            if (siap != null)
            {
                var r = await runner.RunAsync(new ProcessSpec(adbPath,
                    new[] { "-s", siap.Serial, "shell", "getprop", "sys.boot_completed" }, 8000), ct).ConfigureAwait(false);
                bootSelesai = r.Ok && r.StdOut.Trim() == "1";
            }
            var a = TanggaBoot.Kenali(s.UsbHits, s.AdbDevices.Count > 0, s.FastbootDevices.Count > 0, bootSelesai, out var ket);
            vm.DiUi(() => vm.TampilkanTangga(a, ket));
            return s;
        }
    }
}
