/*
 * Runs the instrument pages (the passive and active memory meters, the power supply, the Pico tool
 * and the net-name dictionary) against the demo probe and in-memory fakes, and adds two parsing
 * checks. A fake dispatcher runs dispatched actions inline and records every timer it creates in
 * one shared list. Tests advance page timers by ticking that list themselves rather than waiting
 * on a clock. Pages are shown and hidden by invoking Page's protected OnAppearing/OnDisappearing
 * through reflection, and private fields such as the memory slots and gauges are read the same
 * way. The test constructor installs a fresh provider before any page is built, because each page
 * binds the current dispatcher when it is constructed.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Core.Model;
using Valrorio.Core.Ports;
using Valrorio.Hal;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Pages;
using Valrorio.Lite.App.Services;
using Valrorio.Reference;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>Alat ukur (Pasive/Active), PicoTool dan Kamus Netname lewat halamannya sendiri.</summary>
public class InstrumenTests
{
    /// <summary>Dispatcher uji: aksi langsung dijalankan; detak timer ditembakkan oleh tes.</summary>
    sealed class Pengirim : IDispatcher, IDispatcherProvider
    {
        /// <summary>
        /// Holds every timer created through CreateTimer in any test and is never cleared, so a
        /// tick also reaches timers of pages from earlier tests. Access locks the list, and loops
        /// tick a ToArray snapshot so that a timer created during a tick does not change the list
        /// being enumerated.
        /// </summary>
        public static readonly List<Pewaktu> Semua = new();
        /// <summary>
        /// Returning false makes code that checks this run its work directly on the calling thread.
        /// </summary>
        public bool IsDispatchRequired => false;
        /// <summary>
        /// Runs the action synchronously on the caller's thread and reports it as queued.
        /// </summary>
        public bool Dispatch(Action a) { a(); return true; }
        /// <summary>
        /// Delayed actions are accepted but never run.
        /// </summary>
        public bool DispatchDelayed(TimeSpan t, Action a) => true;
        /// <summary>
        /// Each new timer is recorded so that a test can fire its Tick through Detak.
        /// </summary>
        public IDispatcherTimer CreateTimer() { var p = new Pewaktu(); lock (Semua) Semua.Add(p); return p; }
        public IDispatcher GetForCurrentThread() => this;
    }

    /// <summary>
    /// The Interval is stored but ignored: the timer fires only when a test calls Detak while it is
    /// running.
    /// </summary>
    sealed class Pewaktu : IDispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; }
        public bool IsRunning { get; private set; }
        public event EventHandler Tick;
        public void Start() => IsRunning = true;
        public void Stop() => IsRunning = false;
        /// <summary>
        /// Ticks reach a timer only while it runs, so a page that stopped its timer on disappearing
        /// gets no further ticks.
        /// </summary>
        public void Detak() { if (IsRunning) Tick?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// In-memory secret store for ActivationService; a missing key comes back as null.
    /// </summary>
    sealed class Rahasia : ISecretStore
    {
        readonly Dictionary<string, string> isi = new();
        public Task<string> GetAsync(string k) => Task.FromResult(isi.TryGetValue(k, out var v) ? v : null);
        public Task SetAsync(string k, string v) { isi[k] = v; return Task.CompletedTask; }
        public Task RemoveAsync(string k) { isi.Remove(k); return Task.CompletedTask; }
        public string Describe() => "memori";
    }

    // Penyedia dispatcher bersifat global; dipasang tiap tes, dan tiap halaman mengikat dispatcher-nya segera.
    public InstrumenTests() => DispatcherProvider.SetCurrent(new Pengirim());

    /// <summary>
    /// Depth-first walk that yields every descendant of type T, each parent before its children;
    /// the element passed in is not included.
    /// </summary>
    static IEnumerable<T> Turunan<T>(IVisualTreeElement e) =>
        e.GetVisualChildren().SelectMany(c => (c is T t ? new[] { t } : Enumerable.Empty<T>()).Concat(Turunan<T>(c)));

    /// <summary>
    /// Invokes the protected parameterless OnAppearing or OnDisappearing, so a page starts or stops
    /// its timers as if it had been navigated to.
    /// </summary>
    static void Tampil(Page p, bool ya) =>
        typeof(Page).GetMethod(ya ? "OnAppearing" : "OnDisappearing", BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes)!.Invoke(p, null);

    /// <summary>
    /// Reads MeasuredVolts of slot i from the page's private _slots array, where slot 0 is the M1
    /// cell; the tests treat NaN as a slot with no reading.
    /// </summary>
    static double NilaiSel(MemoryMeterPage p, int i)
    {
        var sel = ((Array)typeof(MemoryMeterPage).GetField("_slots", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(p)!).GetValue(i)!;
        return (double)sel.GetType().GetField("MeasuredVolts")!.GetValue(sel)!;
    }

    /// <summary>
    /// Connects to the demo transport on the demo port and asserts the prepared session is Ready,
    /// so a setup failure shows up here and not in a later reading.
    /// </summary>
    static async Task<ProbeService> ProbeDemo()
    {
        var probe = new ProbeService(new DemoProbeTransport(null), new ActivationService(new Rahasia()), null);
        await probe.ConnectAsync(DemoMode.Port());
        Assert.True((await probe.PrepareSessionAsync(2000)).Ready);
        return probe;
    }

    /// <summary>Detakkan halaman setiap 50 ms sampai M1 terisi; kembalikan M1 dan rentang bacaan tip.</summary>
    static (double m1, double min, double max, ToolKind alat) UkurM1(MemoryMeterPage page, ProbeService probe)
    {
        // Showing the page starts its polling timer before the loop ticks it.
        Tampil(page, true);
        var jam = Stopwatch.StartNew();
        // These sentinels matter when no tip reading ever arrives: min stays above max, and the
        // later InRange check on M1 cannot pass.
        double min = double.MaxValue, max = double.MinValue;
        // Loops until slot 0 holds a value or 8 s have passed.
        while (double.IsNaN(NilaiSel(page, 0)) && jam.ElapsedMilliseconds < 8000)
        {
            Thread.Sleep(50);
            // TipMilliVolts is divided by 1000 so the range is in volts like M1; it is sampled
            // once per 50 ms pass.
            if (probe.HasTipReading) { min = Math.Min(min, probe.TipMilliVolts / 1000); max = Math.Max(max, probe.TipMilliVolts / 1000); }
            lock (Pengirim.Semua) foreach (var p in Pengirim.Semua.ToArray()) p.Detak();
        }
        // The tool is read while the page is still shown.
        var alat = probe.AppliedTool;
        Tampil(page, false);
        return (NilaiSel(page, 0), min, max, alat);
    }

    /// <summary>
    /// The passive page must put the demo probe in diode mode and the active page must put it in
    /// volt-meter mode. Each M1 must lie inside the tip readings seen while it was filling.
    /// </summary>
    [Fact]
    public async Task DemoProbe_DiodeAndVoltReadingsAreAveragedIntoM1()
    {
        var probe = await ProbeDemo();
        var dioda = UkurM1(new PasiveMethodPage(probe, new ProbeReferenceCatalog(probe)), probe);
        Assert.Equal(ToolKind.DiodeMode, dioda.alat);
        // Rata-rata jendela berada di dalam rentang bacaan tip dan memenuhi pemicu (di bawah 2.5 V).
        Assert.InRange(dioda.m1, dioda.min, dioda.max);
        Assert.True(dioda.m1 < 2.5);

        var volt = UkurM1(new ActiveMethodPage(probe, new ProbeReferenceCatalog(probe)), probe);
        Assert.Equal(ToolKind.VoltMeter, volt.alat);
        Assert.InRange(volt.m1, volt.min, volt.max);
        // A volt reading must exceed 0.10 V, so a rail at 0 V fails.
        Assert.True(volt.m1 > 0.10);
    }

    /// <summary>
    /// Without ConnectAsync there is no session. The page reports not ready, shows the translated
    /// waiting text and refuses to apply its configuration, and one tick leaves M1 empty.
    /// </summary>
    [Fact]
    public void NoProbe_PageWaitsAndStoresNothing()
    {
        var probe = new ProbeService(new DemoProbeTransport(null), new ActivationService(new Rahasia()), null);
        var page = new ActiveMethodPage(probe, new ProbeReferenceCatalog(probe));
        Assert.False(page.JedaSiap());
        Assert.Equal(Bahasa.Translate("menunggu probe"), page.JedaMenunggu());
        Assert.False(page.TegakkanKonfigurasi());
        Assert.True(double.IsNaN(UkurM1Sekali(page)));
    }

    /// <summary>
    /// One appear, tick and disappear cycle with no waiting, enough to show that a tick stores
    /// nothing.
    /// </summary>
    static double UkurM1Sekali(MemoryMeterPage page)
    {
        Tampil(page, true);
        lock (Pengirim.Semua) foreach (var p in Pengirim.Semua.ToArray()) p.Detak();
        Tampil(page, false);
        return NilaiSel(page, 0);
    }

    /// <summary>
    /// With a 0.512 V reference and tolerances of 0.05 and 0.15: 1.04× (0.532 V) is Within, 0.90×
    /// (0.461 V) is Deviating and 1.30× (0.666 V) is Outside, while a NaN reading is NotCompared.
    /// </summary>
    [Fact]
    public void Reference_VerdictFollowsToleranceAndEmptyIsRefused()
    {
        // Jalur halaman dalam mode acuan demo: teks contoh -> ReferenceSet -> vonis 5/15 %.
        var set = ReferenceSet.ParseText("demo.dat", DemoReferenceCatalog.TextFor("PASIVE"), 35, out var galat);
        Assert.NotNull(set);
        double acuan = set.VoltsAt(1);
        Assert.Equal(0.512, acuan, 3);
        Assert.Equal(PointVerdict.Within, VerdictRule.Classify(acuan * 1.04, acuan, 0.05, 0.15));
        Assert.Equal(PointVerdict.Deviating, VerdictRule.Classify(acuan * 0.90, acuan, 0.05, 0.15));
        Assert.Equal(PointVerdict.Outside, VerdictRule.Classify(acuan * 1.30, acuan, 0.05, 0.15));
        Assert.Equal(PointVerdict.NotCompared, VerdictRule.Classify(double.NaN, acuan, 0.05, 0.15));

        // Empty text gives no set, and a non-empty error comes back through the out parameter.
        Assert.Null(ReferenceSet.ParseText("kosong.dat", "", 35, out galat));
        Assert.False(string.IsNullOrEmpty(galat));
    }

    /// <summary>
    /// Clicks JTAG / SWD through IButtonController, then polls every 20 ms on one stopwatch. The
    /// fake tool must reach Jtag within 3 s and the button must be enabled again within 5 s in all,
    /// before the mode and SWD log labels are checked.
    /// </summary>
    [Fact]
    public async Task PicoTool_ModeButtonSwitchesThePico()
    {
        var alat = new PicoToolPalsu();
        var page = new PicoToolPage(alat);
        // Confirms the page picked up the dispatcher installed by the test constructor.
        Assert.NotNull(page.Dispatcher);
        var jtag = Turunan<Button>(page).First(b => b.Text == "JTAG / SWD");
        ((IButtonController)jtag).SendClicked();
        var jam = Stopwatch.StartNew();
        while (alat.ModeKini != PicoMode.Jtag && jam.ElapsedMilliseconds < 3000) await Task.Delay(20);
        Assert.Equal(PicoMode.Jtag, alat.ModeKini);
        // The page unlocks its buttons once the mode command, the Pico's SWD wiring steps included, has finished.
        while (!jtag.IsEnabled && jam.ElapsedMilliseconds < 5000) await Task.Delay(20);
        Assert.Contains(Turunan<Label>(page), l => l.Text == "MODE: JTAG");
        Assert.Contains(Turunan<Label>(page), l => (l.Text ?? "").Contains("[swd] debug session siap"));
    }

    /// <summary>
    /// Packs the repository's sample dictionary JSON into an in-memory zip under KamusFiles/ and
    /// sets it as the content service's Kamus package through reflection. It then registers the
    /// service so that both the page and KamusNet read it.
    /// </summary>
    [Fact]
    public void KamusNetname_FindsASampleNetAndNotAnUnknownOne()
    {
        string sampel = File.ReadAllText(Path.Combine(Akar(), "stubs/Server/content/paket/kamus/kamus-netname.json"));
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and that disposal
        // writes the central directory, so ToArray returns a complete zip.
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var s = new StreamWriter(z.CreateEntry("KamusFiles/kamus-netname.json").Open())) s.Write(sampel);
        // The package is set directly below, not downloaded from this loopback address.
        var layanan = new LayananKonten(new Rahasia(), "http://127.0.0.1:9");
        typeof(LayananKonten).GetProperty("Kamus")!.SetValue(layanan, PaketPapan.Buka(zip.ToArray(), "kamus"));
        SumberKonten.Pasang(layanan);
        // The finally block unregisters the content source and calls KamusNet.Lupakan, so later
        // tests do not see this package.
        try
        {
            var page = new KamusNetnamePage();
            Tampil(page, true);
            var cari = Turunan<Entry>(page).First();
            var daftar = Turunan<CollectionView>(page).First();
            cari.Text = "VBAT_MAIN";
            // Typing into the entry filters the list: the sample net gives exactly one row and an
            // unknown name gives none.
            Assert.Single(daftar.ItemsSource.Cast<object>());
            cari.Text = "XQZ_TIDAK_ADA";
            Assert.Empty(daftar.ItemsSource.Cast<object>());
            // The static lookup agrees with the page: id vbat for the sample net and null for the
            // unknown one.
            Assert.Equal("vbat", KamusNet.Cari("VBAT_MAIN", null, null, out _).Id);
            Assert.Null(KamusNet.Cari("XQZ_TIDAK_ADA", null, null, out _));
        }
        finally { SumberKonten.Lepas(); KamusNet.Lupakan(); }
    }

    /// <summary>
    /// Walks up from this source file's compile-time folder to the first folder that contains the
    /// solution file.
    /// </summary>
    static string Akar([System.Runtime.CompilerServices.CallerFilePath] string sumber = "")
    {
        var d = new DirectoryInfo(Path.GetDirectoryName(sumber)!);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "Valrorio.sln"))) d = d.Parent;
        return d!.FullName;
    }

    /// <summary>
    /// Waits 50 ms and then ticks every recorded timer, kali times, so timers polling background
    /// work can see it progress.
    /// </summary>
    static void Detakkan(int kali)
    {
        for (int i = 0; i < kali; i++)
        {
            Thread.Sleep(50);
            lock (Pengirim.Semua) foreach (var p in Pengirim.Semua.ToArray()) p.Detak();
        }
    }

    /// <summary>
    /// Turning on the page's only relay switch must bring the private voltage gauge above 0.5 V. Up
    /// to 160 ticks (about 8 s) cover the demo rail's initial period at 0 V.
    /// </summary>
    [Fact]
    public async Task PowerSupply_SwitchOnDrivesTheRailIntoTheVoltageGauge()
    {
        var probe = await ProbeDemo();
        var page = new PowerSupplyPage(probe);
        Tampil(page, true);
        // Assert.Single fails if the page holds more than one relay control; the switch inside
        // that control is the one toggled.
        var saklar = Turunan<Microsoft.Maui.Controls.Switch>(Assert.Single(Turunan<SaklarRel>(page))).Single();
        saklar.IsToggled = true;
        var volt = (PanelMeterView)typeof(PowerSupplyPage).GetField("_voltageMeter", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!;
        // The demo rail steps on the board's own clock: 0 V for its first 2.5 s, then 1.8 V and 3.9 V until 7.5 s.
        for (int i = 0; i < 160 && !(volt.Value > 0.5); i++) Detakkan(1);
        Assert.True(volt.Value > 0.5, "gauge " + volt.Value);
        Tampil(page, false);
    }

    /// <summary>
    /// Toggling the switch on the active page must leave it on and set the relay's Diminta flag.
    /// </summary>
    [Fact]
    public async Task ActiveMethod_UserOnStaysOnAndIsCarriedOut()
    {
        var probe = await ProbeDemo();
        var page = new ActiveMethodPage(probe, new ProbeReferenceCatalog(probe));
        Tampil(page, true);
        var rel = Assert.Single(Turunan<SaklarRel>(page));
        var saklar = Turunan<Microsoft.Maui.Controls.Switch>(rel).Single();
        saklar.IsToggled = true;
        Assert.True(saklar.IsToggled);
        Assert.True(rel.Diminta);
        Tampil(page, false);
    }

    /// <summary>
    /// Runs the whole app through SesiHost. The probe comes from the app's service container,
    /// connecting runs on the UI thread through DiUi, and the test acts by typed commands whose
    /// output is searched in host.Teks.
    /// </summary>
    [Fact]
    public void PowerSupply_SwitchOnDrivesTheRail_OffStopsIt()
    {
        using var host = new SesiHost();
        var probe = App.App.Services!.GetRequiredService<ProbeService>();
        Assert.True(host.DiUi(async () => { await probe.ConnectAsync(DemoMode.Port()); return (await probe.PrepareSessionAsync(2000)).Ready; }).GetAwaiter().GetResult());
        var page = host.TampilHalaman<PowerSupplyPage>();
        // Offset 0 searches the whole transcript.
        Assert.True(host.Tunggu("[switch 1: OFF]", 0), host.Teks);
        // Reads the page's private _lastVoltage on the UI thread.
        double Volt() => host.DiUi(() => (double)typeof(PowerSupplyPage).GetField("_lastVoltage", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page)!);
        bool Sampai(Func<double, bool> syarat)
        {
            // Polls every 100 ms for up to 20 s of wall-clock time.
            for (var batas = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < batas; Thread.Sleep(100)) if (syarat(Volt())) return true;
            return false;
        }
        // A tap flips the relay switch as a click does: the rail is driven and the gauge reads it.
        int dari = host.Ketik("tap switch 1");
        Assert.True(host.Tunggu("[switch 1: ON]", dari), host.Teks[dari..]);
        // ON must drive the rail above 3.5 V, and the second tap (OFF) must bring it below 0.5 V.
        Assert.True(Sampai(v => v > 3.5), $"{Volt()} V");
        dari = host.Ketik("tap switch 1");
        Assert.True(host.Tunggu("[switch 1: OFF]", dari), host.Teks[dari..]);
        Assert.True(Sampai(v => v < 0.5), $"{Volt()} V");
    }

    /// <summary>
    /// Of the three rows, the current column must be returned (120, 125, 130) and not the sample
    /// column (0, 1, 2).
    /// </summary>
    [Fact]
    public void CurrentCsv_SampleColumnIsNotTakenForCurrent()
    {
        // A sample-number column before the current column: the current column is the one plotted, in mA.
        var r = CurrentCsv.Read(new MemoryStream("time,sample,current_ma\n0,0,120\n0.001,1,125\n0.002,2,130\n"u8.ToArray()), 600000);
        Assert.True(r.Ok, r.Error);
        Assert.Equal(new[] { 120d, 125, 130 }, r.Current);
    }
}
