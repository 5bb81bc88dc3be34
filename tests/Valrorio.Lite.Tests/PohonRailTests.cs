/*
 * Tests PohonRailPage's rail-check, boardview and exploration modes by calling its private methods
 * and reading its private fields through reflection. The inputs are a small board from inline
 * JSON, zipped rail files and the sample PMIC file. Each page is built inside Baru with a
 * dispatcher whose actions and timers never run, so only the synchronous work of the called
 * methods is observed, and the previous dispatcher provider is put back afterwards. The static
 * constructor swaps MAUI Preferences for an in-memory dictionary before any page reads settings.
 * Content sources and net sets installed by a test are removed in finally blocks.
 */
using System.Collections;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Pages;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>PohonRailPage in its three modes (Rail Check, Boardview, Board Exploration) and its rules.</summary>
public class PohonRailTests
{
    /// <summary>
    /// Dispatched and delayed actions are reported as queued but never run.
    /// </summary>
    sealed class Pengirim : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action a) => true;
        public bool DispatchDelayed(TimeSpan d, Action a) => true;
        public IDispatcherTimer CreateTimer() => new Pewaktu();
        public IDispatcher GetForCurrentThread() => this;
    }

    sealed class Pewaktu : IDispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        /// <summary>
        /// Tick discards every handler, so the timer never fires even while it is marked as
        /// running.
        /// </summary>
        public event EventHandler? Tick { add { } remove { } }
        public void Start() => IsRunning = true;
        public void Stop() => IsRunning = false;
    }

    /// <summary>
    /// Get returns the default unless the stored value is exactly of type T; for example, an int
    /// stored and then read as long gives the default.
    /// </summary>
    sealed class Pref : IPreferences
    {
        readonly Dictionary<string, object?> isi = new();
        public bool ContainsKey(string key, string? sharedName = null) => isi.ContainsKey(key);
        public void Remove(string key, string? sharedName = null) => isi.Remove(key);
        public void Clear(string? sharedName = null) => isi.Clear();
        public void Set<T>(string key, T value, string? sharedName = null) => isi[key] = value;
        public T Get<T>(string key, T defaultValue, string? sharedName = null) => isi.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
    }

    /// <summary>
    /// Covers public and non-public, instance and static members for the reflection helpers below.
    /// </summary>
    const BindingFlags Semua = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Picks the first PohonRailPage method with this name and argument count without comparing
    /// parameter types. An exception from the method arrives wrapped in TargetInvocationException.
    /// </summary>
    static object? Panggil(object o, string nama, params object?[] a) => typeof(PohonRailPage).GetMethods(Semua).First(m => m.Name == nama && m.GetParameters().Length == a.Length).Invoke(o, a);
    /// <summary>
    /// A wrong field name ends in a NullReferenceException when the value is read.
    /// </summary>
    static T Medan<T>(object o, string nama) => (T)typeof(PohonRailPage).GetField(nama, Semua)!.GetValue(o)!;

    /// <summary>
    /// One inert dispatcher is shared by every page built here.
    /// </summary>
    static readonly Pengirim pengirim = new();

    /// <summary>The page keeps the dispatcher current at its construction; the shared one is put back for other tests.</summary>
    static PohonRailPage Baru(Func<PohonRailPage> buat)
    {
        // The previous provider is restored in finally even if construction throws.
        var lama = DispatcherProvider.Current;
        DispatcherProvider.SetCurrent(pengirim);
        try { return buat(); }
        finally { DispatcherProvider.SetCurrent(lama); }
    }

    static PohonRailTests()
    {
        // SetDefault is non-public, so it is invoked through reflection to install the in-memory
        // store for the whole process.
        typeof(Preferences).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).First(m => m.Name == "SetDefault").Invoke(null, new object[] { new Pref() });
    }

    /// <summary>
    /// Two nets and three pads: VBAT on C1 pin 1 (with diode value 0.38) and on U1 pin 1, and GND
    /// on C1 pin 2. VBAT therefore has two pads and U1 has one pin.
    /// </summary>
    static BoardData Papan() => BoardLoader.LoadBoardJson(new MemoryStream(Encoding.UTF8.GetBytes("""
        {"nets":[{"netidnum":1,"netname":"VBAT"},{"netidnum":2,"netname":"GND"}],
         "pads":[{"compname":"C1","pinnumber":1,"netid":1,"x":0,"y":0,"width1":500,"height":500,"diodaval":"0.38"},
                 {"compname":"C1","pinnumber":2,"netid":2,"x":10000,"y":0,"width1":500,"height":500},
                 {"compname":"U1","pinnumber":1,"netid":1,"x":0,"y":8000,"width1":500,"height":500}]}
        """)), "T");

    [Fact]
    public void RailCheck_ListsRailItemsUnderStagesInCatalogOrder()
    {
        var page = Baru(() => new PohonRailPage());
        Medan<HashSet<string>>(page, "expandedKeys").Add("A|T|Contoh|Papan Demo");
        Medan<IList>(page, "BoardRowList").Clear();
        Panggil(page, "AddTroubleshootingRow", "Contoh", "Papan Demo");
        var baris = Medan<List<PohonRailPage.Baris>>(page, "BoardRowList");
        Assert.Equal("TROUBLESHOOTING", baris[0].Teks);
        var tahap = baris.Where(b => b.Jenis == PohonRailPage.JenisBaris.Stage).Select(b => b.Teks).ToArray();
        // Stage rows must appear exactly in KatalogSolusi.Stage order.
        Assert.Equal(KatalogSolusi.Stage, tahap);
        // Every rail item sits one level under the stage row before it, in the stage's own order.
        for (int i = 1; i < baris.Count; i++)
            if (baris[i].Jenis == PohonRailPage.JenisBaris.Item)
                Assert.Equal(baris.Last(b => baris.IndexOf(b) < i && b.Jenis == PohonRailPage.JenisBaris.Stage).Tingkat + 1, baris[i].Tingkat);
        // Closed stages hide their items: only the root and the stage rows are drawn.
        Panggil(page, "RebuildVisibleRows");
        // treeStack holds one child per visible row: the root plus one for each stage.
        Assert.Equal(1 + tahap.Length, Medan<VerticalStackLayout>(page, "treeStack").Count);
    }

    [Fact]
    public void Boardview_TappedPadShowsItsNetAndComponentPins()
    {
        var page = Baru(PohonRailPage.Boardview);
        var papan = Papan();
        Panggil(page, "ApplyBoard", papan, "T");
        var pad = papan.Components["U1"].Pads[0];
        // Selecting U1's only pad puts VBAT in the status, U1 as the selection and U1's single pin
        // in the list. The drawable must blink the very same pad list the VBAT net holds, not a
        // copy.
        Panggil(page, "SelectPad", pad, null, true);
        Assert.Contains("VBAT", Medan<Label>(page, "statusLabel").Text);
        Assert.Equal("U1", Medan<Label>(page, "selectionNameLabel").Text);
        Assert.Single(Medan<IList>(page, "pinRows"));
        Assert.Same(papan.Nets.Values.First(n => n.Name == "VBAT").Pads, Medan<BoardDrawable>(page, "gambar").PadKedip);
    }

    [Fact]
    public void Exploration_StageTreeFollowsPowerSequenceOrder()
    {
        var page = Baru(PohonRailPage.Eksplorasi);
        // The sample PMIC file is parsed and its boot map built, then stored in the page's cache
        // under brand/type, where BuildTreeRows finds it.
        var teks = File.ReadAllText(Path.Combine(AkarRepo(), "stubs/Server/content/boards/8dca7fe985c36d4702a5245c/ringan/PmicFiles/PapanDemo.pmic.json"));
        var hasil = PetaBoot.Susun(BerkasPmic.Urai(teks)!);
        Assert.NotNull(hasil);
        PilihanPapan.Kini.Pasang("Contoh", "Papan Demo");
        Medan<IDictionary>(page, "analysisCache")["Contoh/Papan Demo"] = hasil;
        Medan<IList>(page, "BoardRowList").Clear();
        Panggil(page, "BuildTreeRows", "Contoh", "Papan Demo");
        var tahap = Medan<List<PohonRailPage.Baris>>(page, "BoardRowList").Where(b => b.Kunci.StartsWith("TH|")).Select(b => b.Tahap).ToList();
        // Stage rows, whose keys start with TH|, must carry stages 1 through JumlahTahap in order,
        // for example 1, 2, 3 for three stages.
        Assert.Equal(Enumerable.Range(1, hasil.JumlahTahap), tahap);
    }

    /// <summary>
    /// Records three readings under file uji. VBAT reads 3.9 against 3.9 and is within, and PP1V8
    /// reads 1.2 against 1.8, a third low, and deviates. NET_X must show the dim colour and TANPA
    /// ACUAN.
    /// </summary>
    [Fact]
    public void MeasuredVerdicts_ColourWithinDeviatingAndNoReference()
    {
        var page = Baru(() => new PohonRailPage());
        HasilUkur.CatatVolt("uji", "VBAT", 3.9);
        HasilUkur.CatatVolt("uji", "PP1V8", 1.2);
        HasilUkur.CatatVolt("uji", "NET_X", 2.0);
        var lulus = new PohonRailPage.BarisUkur { Net = "VBAT", Berkas = "uji", AcuanVolt = "3.9" };
        var simpang = new PohonRailPage.BarisUkur { Net = "PP1V8", Berkas = "uji", AcuanVolt = "1.8" };
        var tanpa = new PohonRailPage.BarisUkur { Net = "NET_X", Berkas = "uji", AcuanVolt = "2" };
        foreach (var b in new[] { lulus, simpang, tanpa }) Panggil(page, "EvaluateMeasurement", b);
        // The result text is formatted with three decimals.
        Assert.Equal(("3.900", Theme.Current.VerdictWithin), (lulus.Hasil, lulus.WarnaStatus));
        Assert.Equal(Theme.Current.VerdictDeviating, simpang.WarnaStatus);
        Assert.Equal(Theme.Current.TextDim, tanpa.WarnaStatus);
        Assert.Equal(Bahasa.Translate("TANPA ACUAN"), tanpa.Status);
    }

    [Fact]
    public void UnknownBoardAndMissingRailFile_ShowThePagesOwnMessages()
    {
        // An unknown brand/type and a missing rail file each produce the page's own translated
        // message, and the net list stays empty.
        var page = Baru(PohonRailPage.Boardview);
        PilihanPapan.Kini.Pasang("Tak", "Dikenal", true);
        Panggil(page, "LoadSelectedBoard");
        Assert.Equal(Bahasa.Translate("Papan ini tidak ada di katalog — pilih tipenya dari pohon."), Medan<Label>(page, "statusLabel").Text);

        var rail = Baru(() => new PohonRailPage());
        Panggil(rail, "ShowBoardFile", "99 Tidak ada");
        Assert.EndsWith(Bahasa.Translate(" — berkasnya tidak ada di papan ini"), Medan<Label>(rail, "netnameLabel").Text);
        Assert.Empty(Medan<IList>(rail, "netRows"));
    }

    [Fact]
    public void RailCheck_EachTappedItemOpensItsOwnFileWithItsNetCount()
    {
        var zip = new MemoryStream();
        // Two rail-check files in the zip: Battery input lists VBAT and GND on C1, and Power
        // button lists PWR_KEY on SW1.
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (nama, isi) in new[] { ("01 Battery input", "VBAT,C1\nGND,C1\n"), ("01 Power button", "PWR_KEY,SW1\n") })
                using (var s = new StreamWriter(z.CreateEntry("BoardSolutionFiles/RAIL CHECK/" + nama + ".txt").Open())) s.Write(isi);
        var layanan = new LayananKonten(new SecretStore(), "http://127.0.0.1:9");
        typeof(LayananKonten).GetProperty("Paket")!.SetValue(layanan, PaketPapan.Buka(zip.ToArray(), "uji"));
        SumberKonten.Pasang(layanan);
        try
        {
            var page = Baru(() => new PohonRailPage());
            PilihanPapan.Kini.Pasang("Contoh", "Papan Demo");
            // Under the key the page gives the picked board (brand/type), so a tapped item finds it open and does not reload it.
            Panggil(page, "ApplyBoard", Papan(), "Contoh/Papan Demo");
            Medan<IList>(page, "BoardRowList").Clear();
            Panggil(page, "BuildSolutionStageRows", "Contoh", "Papan Demo");
            var baris = Medan<List<PohonRailPage.Baris>>(page, "BoardRowList");
            string Ketuk(string teks)
            {
                // A Label bound to the row is passed as the clicked element, the way the page's
                // tap handler receives it.
                Panggil(page, "HandleRowClick", new Label { BindingContext = baris.First(b => b.Teks == teks) }, true);
                return Medan<Label>(page, "netnameLabel").Text;
            }
            // Both of Battery input's nets exist on the board, giving two measuring points.
            Assert.Equal("Battery input — 2" + Bahasa.Translate(" titik ukur"), Ketuk("1. Battery input"));
            // A rail file's line is net and part; the diode reference comes from the net's pads.
            var vbat = Medan<IEnumerable<PohonRailPage.BarisUkur>>(page, "netRows").First();
            Assert.Equal(("VBAT", "C1", "0.38"), (vbat.Net, vbat.Komponen, vbat.AcuanDioda));
            // PWR_KEY is not a net on the board, so Power button reports one measuring point, one
            // of them missing from the board, and PWR_KEY is its only row.
            Assert.Equal("Power button — 1" + Bahasa.Translate(" titik ukur") + ", 1" + Bahasa.Translate(" tidak ada di papan"), Ketuk("1. Power button"));
            Assert.Equal("PWR_KEY", Assert.Single(Medan<IEnumerable<PohonRailPage.BarisUkur>>(page, "netRows")).Net);
        }
        finally { SumberKonten.Lepas(); }
    }

    [Fact]
    public void Boardview_NetSearchRowsShowNames_AndALoadedBoardReachesTheOpenComparisonTab()
    {
        var page = Baru(PohonRailPage.Boardview);
        var tab = new PohonRailPage.BoardInfo { Version = 1 };
        // The viewer is created for the tab and the tab is made the selected board before
        // ApplyBoard, so the loaded board reaches that tab's painter.
        Panggil(page, "EnsureViewerCreated", tab);
        typeof(PohonRailPage).GetField("selectedBoard", Semua)!.SetValue(page, tab);
        var papan = Papan();
        Panggil(page, "ApplyBoard", papan, "T");
        Assert.Same(papan, tab.BoardPainter.Board);

        // A typed part of a net name offers the net, its row showing the name.
        Medan<Entry>(page, "netSearchEntry").Text = "vb";
        var daftar = Medan<CollectionView>(page, "netSearchList");
        // The item template is built by hand and bound to the single filtered item to check what a
        // row displays.
        var baris = (Label)daftar.ItemTemplate.CreateContent();
        baris.BindingContext = daftar.ItemsSource.Cast<object>().Single();
        Assert.Equal("VBAT", baris.Text);
    }

    [Fact]
    public void MemoryMeter_ReferenceModeLeavesTheNetListAlone_AndMemoryModeThenTakesItsNewNames()
    {
        var probe = new ProbeService(new DemoProbeTransport(null), new ActivationService(new SecretStore()), null);
        var page = new PasiveMethodPage(probe, new Valrorio.Lite.App.Services.ProbeReferenceCatalog(probe));
        void Isi(string nama, object v) => typeof(MemoryMeterPage).GetField(nama, Semua)!.SetValue(page, v);
        object? Jalan(string nama, params object[] a) => typeof(MemoryMeterPage).GetMethod(nama, Semua)!.Invoke(page, a);
        SetNetPapan.Pasang("p", "m", "t", "", new[] { new BarisNet { Nama = "VBAT" } });
        try
        {
            Isi("_referenceMode", true);
            // In reference mode a stored reading leaves the work list alone, so VBAT's result
            // stays NaN.
            Jalan("StoreReading", 0.5, 1, 0.0);
            Assert.True(double.IsNaN(SetNetPapan.Baris[0].Hasil));

            // The work list changes while the reference points are shown; back in memory mode the cells follow it.
            SetNetPapan.Pasang("p", "m", "t", "", new[] { new BarisNet { Nama = "PP1V8" } });
            Jalan("SyncWorkList");
            Isi("_referenceMode", false);
            Jalan("SyncWorkList");
            // After syncing in memory mode, the layout key must end with PP1V8, the name in the
            // new list.
            Assert.EndsWith("PP1V8", (string)typeof(MemoryMeterPage).GetField("_layoutKey", Semua)!.GetValue(page)!);
        }
        finally { SetNetPapan.Kosongkan(); }
    }

    /// <summary>
    /// Goes two folders up from this file's compile-time folder, where Akar in the instrument tests
    /// searches upward for the solution file instead.
    /// </summary>
    static string AkarRepo([System.Runtime.CompilerServices.CallerFilePath] string f = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(f)!, "../.."));
}
