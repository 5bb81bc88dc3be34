using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics;
using System.Reflection;
using Microsoft.Maui.Dispatching;
using Valrorio.App.Services;
using Valrorio.Core.Ports;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Pages;
using Valrorio.Lite.App.Services;
using Valrorio.Reference;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>CurrentScopePage on the demo probe: record, analyse, save, read back, export, journal; and its rules.</summary>
public class CurrentScopeTests
{
    /// <summary>Dispatched work waits here until the test runs it, on the test's own thread.</summary>
    sealed class Antrean : IDispatcherProvider, IDispatcher
    {
        readonly Queue<Action> kerja = new();
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action a) { kerja.Enqueue(a); return true; }
        public bool DispatchDelayed(TimeSpan d, Action a) => Dispatch(a);
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException("no timers in these tests");
        public IDispatcher GetForCurrentThread() => this;
        public void Jalankan() { while (kerja.Count > 0) kerja.Dequeue()(); }
    }

    sealed class Rahasia : ISecretStore
    {
        readonly Dictionary<string, string> isi = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(isi.TryGetValue(key, out var v) ? v : null);
        public Task SetAsync(string key, string value) { isi[key] = value; return Task.CompletedTask; }
        public Task RemoveAsync(string key) { isi.Remove(key); return Task.CompletedTask; }
        public string Describe() => "memory";
    }

    readonly Antrean Dispatcher = new();
    const BindingFlags Semua = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    static object? Panggil(object? o, string nama, params object?[] a) => typeof(CurrentScopePage).GetMethod(nama, Semua)!.Invoke(o, a);
    static T Baca<T>(object o, string nama) => (T)typeof(CurrentScopePage).GetField(nama, Semua)!.GetValue(o)!;
    static void Tulis(object o, string nama, object? v) => typeof(CurrentScopePage).GetField(nama, Semua)!.SetValue(o, v);
    static string Status(CurrentScopePage p) => Baca<Microsoft.Maui.Controls.Label>(p, "CaptureLabel").Text;

    static ProbeService Probe() => new(new DemoProbeTransport(null), new ActivationService(new Rahasia()), null);

    CurrentScopePage Halaman(ProbeService probe)
    {
        DispatcherProvider.SetCurrent(Dispatcher);
        var page = new CurrentScopePage(probe);
        Tulis(page, "WindowLength", 1.0);
        return page;
    }

    /// <summary>Current samples 10 ms apart from t0.</summary>
    static IList<ProbeSample> Arus(double t0, params double[] ma)
        => ma.Select((v, i) => new ProbeSample { HostSeconds = t0 + i * 0.01, HasCurrent = true, CurrentMilliAmpsExact = v }).ToList();

    [Fact]
    public async Task RekamDariProbeDemo_AnalisaSimpanBukaEksporJurnal()
    {
        var probe = Probe();
        await probe.ConnectAsync(DemoMode.Port());
        Assert.True((await probe.PrepareSessionAsync(2000)).Ready);
        var page = Halaman(probe);
        Tulis(page, "IsPageVisible", true);

        // RUN, then the page's own tick until the 1 s sweep closed and its analysis ran.
        Panggil(page, "OnRunClickedAsync", null, EventArgs.Empty);
        var jam = Stopwatch.StartNew();
        while (Baca<JalankanAnalisa.Hasil?>(page, "LastAnalysisResult") == null && jam.ElapsedMilliseconds < 15000)
        {
            Panggil(page, "OnRefreshTick", null, EventArgs.Empty);
            Dispatcher.Jalankan();
            Thread.Sleep(40);
        }
        var hasil = Baca<JalankanAnalisa.Hasil?>(page, "LastAnalysisResult");
        Assert.True(hasil is { Ok: true }, Status(page));
        int n = Baca<int>(page, "RecordedCountA");
        Assert.True(n > 50);
        Assert.Contains("SAMPLES", (string)Panggil(page, "BuildAiPrompt", new AiContext { Gejala = "HP mati total" })!);

        // SAVE: the sealed form, with the identity kept from an earlier capture; read back and re-analysed.
        Tulis(page, "LastFingerprint", new CaptureFingerprint { Brand = "Demo", Model = "Papan Uji", Condition = "mati_total" });
        var mulai = DateTime.UtcNow.AddSeconds(-1);
        // The capture folder lies in the documents folder the platform names (XDG_DOCUMENTS_DIR here): a temporary one.
        string? dokumenAsli = Environment.GetEnvironmentVariable("XDG_DOCUMENTS_DIR");
        string dokumen = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", dokumen);
        try
        {
            string folderRekaman = (string)Panggil(null, "GetCaptureFolder")!;
            Assert.StartsWith(dokumen, folderRekaman);
            // A window with a handle saves through the save picker, into the documents folder itself.
            string? Terbaru(string pola) => Directory.GetFiles(dokumen, pola, SearchOption.AllDirectories).Where(f => File.GetLastWriteTimeUtc(f) >= mulai).OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
            await (Task)Panggil(page, "SaveSealedCaptureAsync", true)!;
            string segel = Terbaru("*.gamiwave") ?? throw new Xunit.Sdk.XunitException(Status(page));
            Assert.True(ValrorioCaptureFormat.LooksSealed(File.ReadAllBytes(segel)));
            string teks = CaptureFile.ReadText(segel, out _)!;
            // The kept identity is written as reused (brand and model follow the selected board, if any).
            Assert.Equal("reused", CaptureMeta.Read(teks).IdentitySource);
            // Only the samples inside the view are saved; the sweep's last one may lie just past its edge.
            Assert.InRange(CurrentCsv.Read(CaptureFile.AsStream(teks), 600000).Current.Count, n - 1, n);
            var lagi = (JalankanAnalisa.Hasil)Panggil(null, "AnalyzeRecordingFile", new CurrentScopePage.CaptureTrace { Label = segel, Nama = Path.GetFileName(segel) })!;
            Assert.True(lagi.Ok, lagi.Galat);

            // EXPORT CSV: the same samples, plain.
            Panggil(page, "OnExportCsvClicked", null, EventArgs.Empty);
            string csv = Terbaru("*.csv") ?? throw new Xunit.Sdk.XunitException(Status(page));
            Assert.StartsWith("# nx.schema", File.ReadAllText(csv));
            Assert.InRange(CurrentCsv.Read(CaptureFile.AsStream(File.ReadAllText(csv)), 600000).Current.Count, n - 1, n);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", dokumenAsli);
            Directory.Delete(dokumen, true);
        }

        // Quick verdict into the journal beside the analysed recording.
        string folder = Directory.CreateTempSubdirectory().FullName;
        hasil.Folder = folder;
        var laporan = Activator.CreateInstance(typeof(CurrentScopePage).GetNestedType("ReportData", Semua)!)!;
        foreach (var (f, v) in new[] { ("Detail", "cap-1"), ("Footer", folder), ("Remark", "papan-1") })
            laporan.GetType().GetField(f)!.SetValue(laporan, v);
        Panggil(page, "SaveQuickVerdict", laporan);
        var vonis = Assert.Single(JurnalVonisIO.Baca(folder).Berlaku);
        Assert.Contains("cap-1", vonis.CaptureId);
        Assert.Equal("tidak_tahu", vonis.Bentuk);
    }

    [Fact]
    public void Aturan_TriggerPotongDesimasiPenomoran()
    {
        var page = Halaman(Probe());

        // Trigger at 2 mA: the first sample at or above fires, the history before it lands at negative times.
        Panggil(page, "StartArmed");
        Panggil(page, "ProcessSamples", Arus(10.0, 0.5, 0.5, 0.5, 3.0, 4.0));
        Assert.Equal(10.03, Baca<double>(page, "SequenceStartSeconds"), 9);
        Assert.Equal(5, Baca<int>(page, "RecordedCountA"));
        Assert.Equal(-0.03, Baca<double[]>(page, "CurrentTimes")[0], 9);
        // Armed above the level, it waits for the current to fall first.
        Panggil(page, "StartArmed");
        Panggil(page, "ProcessSamples", Arus(20.0, 5.0, 1.0, 3.0));
        Assert.Equal(20.02, Baca<double>(page, "SequenceStartSeconds"), 9);
        // One window after the trigger the sweep closes and records nothing more.
        Panggil(page, "ProcessSamples", Arus(21.5, 7.0, 7.0));
        Assert.Equal("Medium", Baca<object>(page, "CurrentPhase").ToString());
        Assert.Equal(4, Baca<int>(page, "RecordedCountA"));

        // Trimming drops the oldest quarter and keeps the order.
        var t = new double[] { 0, 1, 2, 3, 4, 5, 6, 7 };
        var a = new object?[] { t, (double[])t.Clone(), 8 };
        Panggil(null, "TrimSamples", a);
        Assert.Equal(6, a[2]);
        Assert.Equal(new double[] { 2, 3, 4, 5, 6, 7 }, t.Take(6));

        // Decimation keeps at most 2000 points in time order, with the one-sample spike.
        var xs = Enumerable.Range(0, 100000).Select(i => i * 1e-4).ToArray();
        var ys = xs.Select((_, i) => i == 54321 ? 900.0 : 5.0).ToArray();
        var d = new object?[] { xs, ys, 0, xs.Length, null, null };
        Panggil(null, "DecimateForPlot", d);
        var dx = (double[])d[4]!;
        Assert.True(dx.Length <= 2000);
        Assert.Contains(900.0, (double[])d[5]!);
        Assert.Equal(dx.OrderBy(x => x), dx);
        Assert.Equal(2, Panggil(null, "FirstIndexAtOrAbove", new double[] { 0, 1, 2, 3 }, 4, 1.5));
        Assert.Equal(4, Panggil(null, "FirstIndexAtOrAbove", new double[] { 0, 1, 2, 3 }, 4, 9.0));

        // A second AI answer in the same case gets the next number instead of overwriting the first.
        string kasus = Directory.CreateTempSubdirectory().FullName;
        Panggil(page, "WriteAnalysisMarkdown", "jawaban satu", kasus);
        Panggil(page, "WriteAnalysisMarkdown", "jawaban dua", kasus);
        Assert.Contains("jawaban satu", File.ReadAllText(Path.Combine(kasus, "jawaban-ai.md")));
        Assert.Contains("jawaban dua", File.ReadAllText(Path.Combine(kasus, "jawaban-ai-2.md")));
    }

    [Fact]
    public void BerkasBukanRekaman_DitolakDenganPesannya()
    {
        string berkas = Path.GetTempFileName();
        try
        {
            File.WriteAllText(berkas, "nama,alamat\nBudi,Jalan Mawar\n");
            var hasil = (JalankanAnalisa.Hasil)Panggil(null, "AnalyzeRecordingFile", new CurrentScopePage.CaptureTrace { Label = berkas, Nama = "catatan.csv" })!;
            Assert.False(hasil.Ok);
            Assert.NotEmpty(hasil.Galat);
            Assert.StartsWith("COLUMN HEADERS NOT RECOGNIZED", CurrentCsv.Read(File.OpenRead(berkas), 600000).Error);
        }
        finally { File.Delete(berkas); }
        // The cached copy is gone: the page says so rather than rebuilding from the screen.
        var hilang = (JalankanAnalisa.Hasil)Panggil(null, "AnalyzeRecordingFile", new CurrentScopePage.CaptureTrace { Label = berkas, Nama = "x.csv" })!;
        Assert.Contains("OPEN CSV", hilang.Galat);
    }

    /// <summary>A plain capture of 240 current samples 10 ms apart, in a temporary folder, after the header lines given.</summary>
    static string Csv240(string nama, params string[] kepala)
    {
        string csv = Path.Combine(Directory.CreateTempSubdirectory().FullName, nama);
        File.WriteAllLines(csv, kepala.Append("time,current_ma").Concat(Enumerable.Range(0, 240).Select(i =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{i * 0.01:0.00},{40 + i % 60 * 1.5:0.0}"))));
        return csv;
    }

    [Fact]
    public void OpenCsv_LoadsTheFileTheOpenPickerAnswers()
    {
        string csv = Csv240("tangkapan.csv");
        using var host = new SesiHost();
        host.DiUi(() => { Valrorio.Lite.App.App.ShowPage(Valrorio.Lite.App.App.Services!.GetRequiredService<CurrentScopePage>()); return 0; });
        Assert.True(host.Tunggu("[button: OPEN CSV]", 0));

        // The user picks the file in the page's own open picker.
        host.Ketik("file " + csv);
        int dari = host.Ketik("tap OPEN CSV");
        // A plain CSV has no identity yet: the page asks for it in a window of its own; cancelled, the page is back
        // with the file's 240 samples, 10 ms apart, on its sweep.
        Assert.True(host.Tunggu("[window 2: ", dari), host.Teks[dari..]);
        dari = host.Ketik("tap Cancel");
        Assert.True(host.Tunggu("DURASI 2.39 s", dari), host.Teks[dari..]);
    }

    [Fact]
    public void RunSweep_SavedText_GivesTheScreensBootWindow()
    {
        var page = Halaman(Probe());
        // RUN as the page's tick starts it: once samples flow, the sweep's zero is the supply switch-on.
        Tulis(page, "LastHostSeconds", 5.0);
        Tulis(page, "IsStartPending", true);
        Panggil(page, "UpdateSweepProgress");
        var arus = Enumerable.Range(0, 110).Select(i => i < 8 ? 0.4 : i < 20 ? 60.0 + i : i < 45 ? 180.0 + (i % 5) * 20 : i < 70 ? 95.0 : 140.0 + (i % 3) * 30).ToArray();
        Panggil(page, "ProcessSamples", Arus(5.005, arus));
        Panggil(page, "UpdateSweepProgress");
        for (int i = 0; i < 100 && Baca<JalankanAnalisa.Hasil?>(page, "LastAnalysisResult") == null; i++) { Dispatcher.Jalankan(); Thread.Sleep(20); }
        var layar = Baca<JalankanAnalisa.Hasil?>(page, "LastAnalysisResult");
        Assert.True(layar is { Ok: true }, Status(page));
        Assert.NotNull(layar.Fase);

        // Saved and read back: the same samples are analysed as the boot attempt, with the same phases.
        var berkas = JalankanAnalisa.DariTeks((string)Panggil(page, "BuildCaptureText", new CaptureFingerprint())!, "rekaman");
        Assert.True(berkas.Ok, berkas.Galat);
        Assert.Equal(layar.Waktu.Take(berkas.Waktu.Length).Select(t => Math.Round(t, 6)), berkas.Waktu.Select(t => Math.Round(t, 6)));
        Assert.Equal(layar.Fase.Spans.Select(s => (s.Phase, Math.Round(s.StartMilliseconds))), berkas.Fase?.Spans.Select(s => (s.Phase, Math.Round(s.StartMilliseconds))));
    }

    [Fact]
    public async Task OpenCsv_ASecondCaptureOverlaysTheFirst_WhileTheProbeStreams()
    {
        // Two 10 s captures at 5 kHz, as the scope records them.
        string folder = Directory.CreateTempSubdirectory().FullName;
        string[] berkas = { Path.Combine(folder, "pertama.csv"), Path.Combine(folder, "kedua.csv") };
        for (int f = 0; f < 2; f++)
            File.WriteAllLines(berkas[f], new[] { "time,current_ma" }.Concat(Enumerable.Range(0, 50000).Select(i =>
                string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{i * 0.0002:0.0000},{80 + f * 30 + i % 700 * 0.4:0.0}"))));
        using var host = new SesiHost();
        // The app's own probe on the demo port: the page's refresh tick runs while it is shown.
        var probe = Valrorio.Lite.App.App.Services!.GetRequiredService<ProbeService>();
        await probe.ConnectAsync(DemoMode.Port());
        var page = host.DiUi(() => { var p = Valrorio.Lite.App.App.Services!.GetRequiredService<CurrentScopePage>(); Valrorio.Lite.App.App.ShowPage(p); return p; });
        Assert.True(host.Tunggu("[button: OPEN CSV]", 0));

        // SHOW ALL keeps the earlier capture when the next one is opened; each plain CSV's identity is skipped.
        host.Ketik("tap TAMPILKAN SEMUA");
        foreach (var b in berkas)
        {
            host.Ketik("file " + b);
            int dari = host.Ketik("tap OPEN CSV");
            Assert.True(host.Tunggu("[window 2: ", dari), host.Teks[dari..]);
            dari = host.Ketik("tap Cancel");
            Assert.True(host.Tunggu("DIANALISA — " + Path.GetFileName(b), dari), host.Teks[dari..]);
        }
        Assert.Equal(new[] { "pertama.csv", "kedua.csv" }, host.DiUi(() => Baca<System.Collections.ObjectModel.ObservableCollection<CurrentScopePage.CaptureTrace>>(page, "Traces").Select(t => t.Nama).ToArray()));
        probe.Disconnect();
    }

    [Fact]
    public void OverlayList_ARowShowsItsCapture_AndItsRemoveButtonTakesItOff()
    {
        string csv = Csv240("lapisan.csv");
        using var host = new SesiHost();
        var page = host.DiUi(() => { var p = Valrorio.Lite.App.App.Services!.GetRequiredService<CurrentScopePage>(); Valrorio.Lite.App.App.ShowPage(p); return p; });
        Assert.True(host.Tunggu("[button: OPEN CSV]", 0));
        host.Ketik("tap TAMPILKAN SEMUA");
        host.Ketik("file " + csv);
        int dari = host.Ketik("tap OPEN CSV");
        Assert.True(host.Tunggu("[window 2: ", dari), host.Teks[dari..]);
        dari = host.Ketik("tap Cancel");
        // The overlay list's row names the capture, ticked; its x takes the capture off the sweep.
        Assert.True(host.Tunggu("[tile: ✓ · lapisan.csv]", dari), host.Teks[dari..]);
        dari = host.Ketik("tap x");
        Assert.True(host.Tunggu("(items: )", dari), host.Teks[dari..]);
        Assert.Empty(host.DiUi(() => Baca<System.Collections.ObjectModel.ObservableCollection<CurrentScopePage.CaptureTrace>>(page, "Traces").ToArray()));
    }

    /// <summary>The header of a capture with an id and a board, as the scope writes it.</summary>
    static string[] Kepala(string captureId, string boardId) => new[] { "# nx.schema: 1", "# nx.capture_id: " + captureId, "# nx.board_id: " + boardId };

    /// <summary>Shows the scope and opens <paramref name="csv"/> through its OPEN CSV, as a capture with an id (no identity asked).</summary>
    static SesiHost BukaRekaman(string csv)
    {
        var host = new SesiHost();
        host.DiUi(() => { Valrorio.Lite.App.App.ShowPage(Valrorio.Lite.App.App.Services!.GetRequiredService<CurrentScopePage>()); return 0; });
        Assert.True(host.Tunggu("[button: OPEN CSV]", 0));
        host.Ketik("file " + csv);
        int dari = host.Ketik("tap OPEN CSV");
        Assert.True(host.Tunggu("DIANALISA — " + Path.GetFileName(csv), dari), host.Teks[dari..]);
        return host;
    }

    [Fact]
    public void JurnalWindow_ClosesWithItsBackPress()
    {
        using var host = BukaRekaman(Csv240("jurnal.csv", Kepala("cap-j", "papan-j")));
        int dari = host.Ketik("tap JURNAL");
        Assert.True(host.Tunggu("[window 2: Jurnal vonis]", dari), host.Teks[dari..]);
        dari = host.Ketik("back");
        Assert.True(host.Tunggu("== CURRENT SCOPE ==", dari), host.Teks[dari..]);
        Assert.Single(host.DiUi(() => Application.Current!.Windows.ToArray()));
    }

    [Fact]
    public void Relink_OpensVonisWithTheEarlierVerdictPicked()
    {
        // An earlier verdict of the same board lies in the journal beside the capture taken after its repair.
        string csv = Csv240("sesudah.csv", Kepala("cap-sesudah", "papan-r"));
        JurnalVonisIO.Tambah(Path.GetDirectoryName(csv)!, new Vonis { CaptureId = { "cap-sebelum" }, BoardId = "papan-r", Waktu = "2026-01-02T10:00:00+00:00", Bentuk = "tidak_tahu", Sistem = "tidak_tahu" });
        using var host = BukaRekaman(csv);
        int dari = host.Ketik("tap Ya, tautkan");
        Assert.True(host.Tunggu("[window 2: Vonis]", dari), host.Teks[dari..]);
        // The "after of" picker shows the earlier verdict picked, not "— bukan rekaman sesudah —".
        Assert.True(host.Tunggu("] = 2026-01-02  ·  ", dari), host.Teks[dari..]);
    }

    [Fact]
    public void OpenedCapture_ItsVerdictIsListedByJurnalAfterARestart()
    {
        string csv = Csv240("dibuka.csv", Kepala("cap-d", "papan-d"));
        using (var host = BukaRekaman(csv))
        {
            int dari = host.Ketik("tap Vonis cepat");
            Assert.True(host.Tunggu("VONIS CEPAT TERSIMPAN", dari), host.Teks[dari..]);
        }
        // The next start empties the cache of opened captures the first time it opens one (once per process).
        Tulis(null!, "CacheFolder", null);
        using (var host = BukaRekaman(csv))
        {
            int dari = host.Ketik("tap JURNAL");
            Assert.True(host.Tunggu("Dibaca 1 vonis", dari), host.Teks[dari..]);
        }
    }

    [Fact]
    public void AiPrompt_SparklineDrawsTheOpenedCaptureTheStatisticsDescribe()
    {
        var page = Halaman(Probe());
        var xs = Enumerable.Range(0, 50).Select(i => i * 0.01).ToArray();
        Baca<System.Collections.ObjectModel.ObservableCollection<CurrentScopePage.CaptureTrace>>(page, "Traces")
            .Add(new CurrentScopePage.CaptureTrace { Nama = "a.csv", XValues = xs, YValues = xs.Select(x => 40 + x * 100).ToArray() });
        // Nothing live: the statistics and the sparkline both read the capture.
        Panggil(page, "UpdateStatistics");
        Assert.Equal(50, Baca<int>(page, "StatSampleCount"));
        Assert.EndsWith(", 89", (string)Panggil(page, "BuildSparkline")!);
    }

    [Fact]
    public void Identity_AStoredBrandAndModelAreShownForEditing()
    {
        PilihanPapan.Kini.Pasang("", "");
        var page = new CaptureFingerprintPage(new CaptureFingerprint { Brand = "Xiaomi", Model = "Redmi 9A" }, "power_on", true);
        Microsoft.Maui.Controls.Entry Isian(string nama) => (Microsoft.Maui.Controls.Entry)typeof(CaptureFingerprintPage).GetField(nama, Semua)!.GetValue(page)!;
        Assert.Equal(("Xiaomi", "Redmi 9A"), (Isian("isianBrand").Text, Isian("isianTipe").Text));
    }
}
