/*
 * Tests that build board pages (boot detail, boot map, block diagram, book library, schematic
 * viewer, edukasi book) with no window, from the sample boards under stubs/Server/content. Host
 * installs a dispatcher that drops dispatched work, a SynchronizationContext that queues posted
 * continuations until Tunggu drains them, and in-memory preferences. Paket zips a sample board
 * folder into a PaketPapan, and Layanan installs a LayananKonten with that package as its active
 * board. Tests then call private members by reflection and read private fields. The context,
 * dispatcher, content source and file system are process-wide, so each test sets them up before it
 * constructs its page.
 */
using System.IO.Compression;
using System.Reflection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Pages;
using Valrorio.Lite.App.Services;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>DetailHpPage, PetaBootPage dan BlockDiagramWebPage pada papan contoh di stubs/Server/content.</summary>
public class HalamanPapanTests
{
    /// <summary>
    /// Dispatch reports success but never runs or keeps the action, so page work sent through the
    /// dispatcher is dropped; only continuations posted to UtasUi run.
    /// </summary>
    sealed class Pengirim : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action a) => true;
        public bool DispatchDelayed(TimeSpan t, Action a) => true;
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
        public IDispatcher GetForCurrentThread() => this;
    }

    /// <summary>
    /// Keeps nothing: every read answers null and every write is discarded.
    /// </summary>
    sealed class Rahasia : ISecretStore
    {
        public Task<string> GetAsync(string k) => Task.FromResult<string>(null);
        public Task SetAsync(string k, string v) => Task.CompletedTask;
        public Task RemoveAsync(string k) => Task.CompletedTask;
        public string Describe() => "kosong";
    }

    /// <summary>
    /// In-memory preferences: Get returns the default when the key is missing or its stored value
    /// is not a T, and the sharing name is ignored.
    /// </summary>
    sealed class Pref : Microsoft.Maui.Storage.IPreferences
    {
        readonly Dictionary<string, object> isi = new();
        public bool ContainsKey(string k, string s = null) => isi.ContainsKey(k);
        public void Remove(string k, string s = null) => isi.Remove(k);
        public void Clear(string s = null) => isi.Clear();
        public void Set<T>(string k, T v, string s = null) => isi[k] = v;
        public T Get<T>(string k, T d, string s = null) => isi.TryGetValue(k, out var v) && v is T t ? t : d;
    }

    /// <summary>
    /// Utas UI pengganti: yang dikirim ke konteks ini (lanjutan await halaman) menunggu sampai tes menjalankannya
    /// di utasnya sendiri, satu per satu, seperti di utas UI aplikasi.
    /// </summary>
    sealed class UtasUi : SynchronizationContext
    {
        /// <summary>
        /// A BlockingCollection, so TryTake can wait with a timeout for the first posted callback.
        /// </summary>
        readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object)> antrean = new();
        public override void Post(SendOrPostCallback d, object s) => antrean.Add((d, s));
        /// <summary>
        /// Waits up to ms for the first callback, then sets ms to 0 and runs only what is already
        /// queued, one at a time on the calling thread. With an empty queue, Jalankan(50) returns
        /// after about 50 ms having run nothing.
        /// </summary>
        public void Jalankan(int ms) { while (antrean.TryTake(out var k, ms)) { k.Item1(k.Item2); ms = 0; } }
    }

    /// <summary>
    /// Static and shared by every test; once Host makes it the current context, await continuations
    /// in page code queue here rather than running on the thread pool.
    /// </summary>
    static readonly UtasUi ui = new();

    /// <summary>Dispatcher, utas UI dan preferensi pengganti host, untuk halaman tanpa jendela.</summary>
    static void Host()
    {
        // Set before any page is constructed, since pages created afterwards take whatever
        // dispatcher is current.
        DispatcherProvider.SetCurrent(new Pengirim());
        SynchronizationContext.SetSynchronizationContext(ui);
        // SetDefault is looked up by name among all methods and the first match is called, so
        // Preferences reads and writes go to a fresh Pref.
        typeof(Microsoft.Maui.Storage.Preferences).GetMethods(Semua).First(m => m.Name == "SetDefault").Invoke(null, new object[] { new Pref() });
    }

    const BindingFlags Semua = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    static object Panggil(object o, string nama, params object[] a) => o.GetType().GetMethod(nama, Semua)!.Invoke(o, a);
    static T Baca<T>(object o, string nama) => (T)o.GetType().GetField(nama, Semua)!.GetValue(o);

    /// <summary>
    /// CallerFilePath is the path of this source file when compiled, so the boards folder is found
    /// relative to the source tree, two levels up from the test folder.
    /// </summary>
    static string Akar([System.Runtime.CompilerServices.CallerFilePath] string sumber = "")
        => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sumber)!, "../../stubs/Server/content/boards"));

    /// <summary>Paket papan seperti yang dikirim pelayan: zip isi folder kelompoknya, ditambah berkas lain.</summary>
    internal static PaketPapan Paket(string id, params (string Nama, string Isi)[] tambahan)
    {
        // The zip leaves the stream open, and disposing the zip writes its central directory, so
        // ms.ToArray is read only after the using block ends.
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // Files in each group subfolder are named relative to that subfolder, so every group's
            // contents share the zip's root; backslashes become slashes for zip entry names.
            foreach (var k in Directory.GetDirectories(Path.Combine(Akar(), id)))
                foreach (var f in Directory.GetFiles(k, "*", SearchOption.AllDirectories))
                    using (var s = zip.CreateEntry(Path.GetRelativePath(k, f).Replace('\\', '/')).Open()) s.Write(File.ReadAllBytes(f));
            // Extra entries go in after the folder files, each written as text through a
            // StreamWriter.
            foreach (var (nama, isi) in tambahan)
                using (var s = new StreamWriter(zip.CreateEntry(nama).Open())) s.Write(isi);
        }
        // The package id is the board folder name passed in.
        return PaketPapan.Buka(ms.ToArray(), id);
    }

    /// <summary>Pasang layanan konten yang papan aktifnya paket ini (tanpa jaringan).</summary>
    static void Layanan(string merek, string tipe, PaketPapan paket)
    {
        Host();
        // Paket and PapanAktif are set by reflection; PapanAktif becomes the key KunciPapan builds
        // from brand and type, and a null paket leaves the service with no package.
        var l = new LayananKonten(new Rahasia(), "http://127.0.0.1:9");
        typeof(LayananKonten).GetProperty("Paket")!.SetValue(l, paket);
        typeof(LayananKonten).GetProperty("PapanAktif")!.SetValue(l,
            typeof(LayananKonten).GetMethod("KunciPapan", Semua)!.Invoke(null, new object[] { merek, tipe }));
        // Installed as the content source the pages read.
        SumberKonten.Pasang(l);
    }

    /// <summary>
    /// Runs up to 300 rounds, each draining the UI queue with a 50 ms wait, so a condition that
    /// never holds fails after about 15 s when nothing is posted.
    /// </summary>
    static void Tunggu(Func<bool> syarat)
    {
        for (int i = 0; i < 300 && !syarat(); i++) ui.Jalankan(50);
        Assert.True(syarat());
    }

    [Fact]
    public void DetailHp_PapanDemoMembukaRailPmicBlokRfDanPapannya()
    {
        // The RF description is taken from a different sample board and added to the demo package
        // as PapanDemo.rf.json.
        string rf = File.ReadAllText(Path.Combine(Akar(), "d4287d1905e71d1f046cda8e/ringan/PmicFiles/S1.rf.json"));
        Layanan("Contoh", "Papan Demo", Paket("8dca7fe985c36d4702a5245c", ("PmicFiles/PapanDemo.rf.json", rf)));
        var page = new DetailHpPage();
        Panggil(page, "OpenTab", "Contoh", "Papan Demo", "");
        // Loading finishes in continuations queued on ui, so the board data appears only after
        // Tunggu runs them.
        Tunggu(() => Baca<object>(page, "boardData") != null);

        var pmic = Baca<BerkasPmic.BoardDocument>(page, "pendingPmicFile");
        Assert.NotEmpty(pmic.Baris);
        // EnumerateRefs is called on the IC panel, and its result must hold at least one
        // reference.
        Assert.NotEmpty((IEnumerable<string>)Panggil(Baca<object>(page, "icPanel"), "EnumerateRefs"));
        Assert.True((bool)Panggil(Baca<object>(page, "rfSelector"), "HasBlock", "U1"));
        // The board takes the board's name, not the RF text.
        Assert.Equal("Contoh Papan Demo", ((Valrorio.Lite.App.BoardViewer.BoardData)Baca<object>(page, "boardData")).Name);
    }

    [Fact]
    public void DetailHp_PapanTanpaPmicJsonAtauTanpaPaket_PesanHalaman()
    {
        // This package has no PMIC description, so the page drops the board from its list and says
        // so.
        Layanan("Sampel", "S2", Paket("5cd74b14f8d2c2fd2566cc22"));
        var page = new DetailHpPage();
        Panggil(page, "OpenTab", "Sampel", "S2", "");
        var hint = Baca<Label>(page, "hintLabel");
        // The expected text goes through Bahasa.Translate, so the check holds in whatever language
        // is current.
        string pesan = Bahasa.Translate("Papan ini belum punya uraian pin — barisnya dilepas dari daftar.");
        Tunggu(() => hint.Text == pesan);
        Assert.Contains("Sampel/S2", Baca<HashSet<string>>(page, "typesWithoutDetail"));
        Assert.Null(Baca<object>(page, "pendingPmicFile"));

        // A unit that is not activated gets no package: the page says the board cannot be downloaded.
        Layanan("Sampel", "S2", null);
        // With no package installed, opening S1 must end in the message that the board cannot be
        // downloaded.
        Panggil(page, "OpenTab", "Sampel", "S1", "");
        Tunggu(() => hint.Text.StartsWith(Bahasa.Translate("Papan ini tidak dapat diunduh")));
    }

    [Fact]
    public void PetaBoot_PetaPapanDemoTersusun_PapanTanpaPmicDitolak()
    {
        // The map is built from the demo package, and mapResult becomes non-null once the build
        // finishes.
        Layanan("Contoh", "Papan Demo", Paket("8dca7fe985c36d4702a5245c"));
        var page = new PetaBootPage();
        var web = Baca<WebView>(page, "mapWeb");
        Panggil(page, "OpenBoard", "Contoh", "Papan Demo", "");
        Tunggu(() => Baca<object>(page, "mapResult") != null);
        Assert.Contains("<html", ((HtmlWebViewSource)web.Source).Html, StringComparison.OrdinalIgnoreCase);

        Layanan("Sampel", "S2", Paket("5cd74b14f8d2c2fd2566cc22"));
        Panggil(page, "OpenBoard", "Sampel", "S2", "");
        // For a board with no PMIC json, the web view shows a message naming the .pmic.json file
        // and mapResult is cleared.
        Tunggu(() => ((HtmlWebViewSource)web.Source).Html.Contains(".pmic.json"));
        Assert.Null(Baca<object>(page, "mapResult"));
    }

    [Fact]
    public void FaultMapping_DiagramBlokMasukWebViewSebagaiHtml()
    {
        // The diagram page needs only the host substitutes, with no content service installed.
        Host();
        var page = new BlockDiagramWebPage();
        Panggil(page, "BuildDiagram");
        string html = ((HtmlWebViewSource)Baca<WebView>(page, "webView").Source).Html;
        Assert.Contains("<html", html, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("COULD NOT BE BUILT", html);
    }

    [Fact]
    public void DetailHp_RfBlockTapFocusesItsPartThenItsNet()
    {
        // A one-block RF description: transceiver U1000 powered from net VPROC.
        string rf = "{\"merek\":\"Contoh\",\"tipe\":\"Papan Demo\",\"blok\":[{\"ref\":\"U1000\",\"kelas\":\"Transceiver\",\"daya\":[{\"net\":\"VPROC\"}]}]}";
        Layanan("Contoh", "Papan Demo", Paket("8dca7fe985c36d4702a5245c", ("PmicFiles/PapanDemo.rf.json", rf)));
        var page = new DetailHpPage();
        Panggil(page, "OpenTab", "Contoh", "Papan Demo", "");
        // Both conditions are awaited: board data loaded and the RF selector holding U1000.
        Tunggu(() => Baca<object>(page, "boardData") != null && (bool)Panggil(Baca<object>(page, "rfSelector"), "HasBlock", "U1000"));
        var status = Baca<Label>(page, "diagramStatusLabel");
        // Clicks the first button in the analysis panel whose text starts with the prefix, raising
        // Clicked through IButtonController.
        void Ketuk(string awal) => ((IButtonController)Baca<View>(page, "analysisPanel").GetVisualTreeDescendants().OfType<Button>().First(b => b.Text.StartsWith(awal))).SendClicked();
        Ketuk("U1000");
        // Each tap puts the tapped name first on the status label, part first, then net.
        Assert.StartsWith("U1000  ·  ", status.Text);
        Ketuk("VPROC");
        Assert.StartsWith("VPROC  ·  ", status.Text);
    }

    [Fact]
    public void PustakaBuku_PapanDemoTerdaftar_BukunyaDibukaDariKelompokSkema()
    {
        Layanan("Contoh", "Papan Demo", Paket("8dca7fe985c36d4702a5245c"));
        // The active group is set to Penuh.
        typeof(LayananKonten).GetProperty("KelompokAktif")!.SetValue(SumberKonten.Layanan, KelompokPaket.Penuh);
        var page = new PustakaBukuPage();
        // The list-filling method is looked up on PustakaSkemaPage and run on the book page.
        typeof(PustakaSkemaPage).GetMethod("IsiDaftar", Semua)!.Invoke(page, null);
        // Exactly one button apart from the menu button must be listed: the demo board.
        var papan = page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text != "◀  MENU");
        Assert.Equal("Contoh  ·  Papan Demo", papan.Text);
        ((IButtonController)papan).SendClicked();
        // The board's Skema group opens in the viewer, the service manual beside the schematic as its own tab.
        var lihat = (Valrorio.Lite.App.Controls.SkemaLihat)typeof(PustakaSkemaPage).GetField("_lihat", Semua)!.GetValue(page)!;
        // The viewer's active key is brand and type joined by a slash.
        Assert.Equal("Contoh/Papan Demo", lihat.KunciAktif);
        Assert.Contains("Service Manual", lihat.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text));
        // The viewer's setup of the first tab (no WebView2 without a window here) is let finish.
        Tunggu(() => !Baca<Grid>(lihat, "busyLayer").IsVisible);
    }

    /// <summary>Cache di folder sementara; berkas paket aplikasi dari samping program, seperti host.</summary>
    sealed class Berkas(string cache) : Microsoft.Maui.Storage.IFileSystem
    {
        /// <summary>
        /// Cache and app data share the one temporary folder.
        /// </summary>
        public string CacheDirectory => cache;
        public string AppDataDirectory => cache;
        /// <summary>
        /// App package files are read from the test's output folder.
        /// </summary>
        public Task<Stream> OpenAppPackageFileAsync(string nama) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, nama)));
        public Task<bool> AppPackageFileExistsAsync(string nama) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, nama)));
    }

    [Fact]
    public async Task PenampilSkema_AsetPdfJsTerpasang_PdfHtmlBertema_DokumenDilayaniLewatToken()
    {
        // The viewer extracts its assets into this temporary cache folder.
        var cache = Directory.CreateTempSubdirectory("valrorio-skema");
        var pasang = typeof(Microsoft.Maui.Storage.FileSystem).GetMethods(Semua).First(m => m.Name == "SetCurrent");
        pasang.Invoke(null, new object[] { new Berkas(cache.FullName) });
        try
        {
            byte[] pdf = File.ReadAllBytes(Path.Combine(Akar(), "8dca7fe985c36d4702a5245c/skema/SchematicsFiles/Schematic.pdf"));
            // The PDF bytes are registered under the key, and the token returned names them in the
            // address and the request answer.
            string token = PenampilSkema.Daftarkan("Contoh/Papan Demo|SchematicsFiles/Schematic.pdf", pdf);
            Assert.True(await PenampilSkema.SiapkanAsync());

            // pdfjs.zip is extracted into the cache; the viewer script's find box is guarded for the "hp" class.
            string akar = PenampilSkema.Akar;
            // The .untai marker file in the asset root records which asset set was extracted.
            Assert.Equal("pdfjs28", File.ReadAllText(Path.Combine(akar, ".untai")));
            Assert.True(File.Exists(Path.Combine(akar, "pdf.worker.min.js")));
            Assert.Contains("if(!document.body.classList.contains('hp'))$('find').focus();", File.ReadAllText(Path.Combine(akar, "pdf.js")));
            // pdf.html is the template with the theme's CSS variables in place of its placeholders.
            string html = File.ReadAllText(Path.Combine(akar, "pdf.html"));
            var bg = Theme.Current.PageBg;
            // Each colour channel of the page background goes through ToByte and is written as two
            // hex digits.
            Assert.Contains($"--page:#{PenampilSkema.ToByte(bg.Red):X2}{PenampilSkema.ToByte(bg.Green):X2}{PenampilSkema.ToByte(bg.Blue):X2};", html);
            Assert.DoesNotContain("__AKAR__", html);
            Assert.DoesNotContain("__HPCLS__", html);

            // The address names the token; the page's {minta} request gets the document's bytes back.
            Assert.StartsWith("https://valrorio-skema.local/pdf.html?file=mem%3A" + token + "&cari=skema&tema=", PenampilSkema.Alamat(token, true));
            Assert.Contains(Convert.ToBase64String(pdf), PenampilSkema.JawabMinta(token));
        }
        finally
        {
            // Installs null as the file system again, then removes the temporary folder.
            pasang.Invoke(null, new object[] { null });
            cache.Delete(true);
            // The assets went with this cache: a later viewer in the app's own cache extracts them again.
            typeof(PenampilSkema).GetField("_siapHabis", Semua)!.SetValue(null, false);
        }
    }

    [Fact]
    public async Task KamusNetname_BukunyaDisiapkanTanpaPelaporKemajuan()
    {
        // Book pages are written into this temporary app data folder.
        var data = Directory.CreateTempSubdirectory("valrorio-buku");
        var pasang = typeof(Microsoft.Maui.Storage.FileSystem).GetMethods(Semua).First(m => m.Name == "SetCurrent");
        pasang.Invoke(null, new object[] { new Berkas(data.FullName) });
        try
        {
            // The edukasi book package BUKU_KAMUS as the server sends it: a zip of its package folder.
            string folder = Path.Combine(Akar(), "../paket/edukasi-BUKU_KAMUS");
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var f in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    using (var s = zip.CreateEntry(Path.GetRelativePath(folder, f).Replace('\\', '/')).Open()) s.Write(File.ReadAllBytes(f));
            var l = new LayananKonten(new Rahasia(), "http://127.0.0.1:9");
            ((Dictionary<string, PaketPapan>)typeof(LayananKonten).GetField("edukasiBuku", Semua)!.GetValue(l)!)["BUKU_KAMUS"] = PaketPapan.Buka(ms.ToArray(), "edukasi-BUKU_KAMUS");
            SumberKonten.Pasang(l);

            // The Kamus Netname page prepares its book with no progress to report: the book is written all the same.
            var (alamat, sebab) = await EdukasiPage.PrepareBookAsync("BUKU-KAMUS", null);
            Assert.True(alamat != null, sebab);
            // The written page must match the package's index.html exactly.
            Assert.Equal(File.ReadAllText(Path.Combine(folder, "EduFiles/BUKU-KAMUS/index.html")), File.ReadAllText(new Uri(alamat).LocalPath));
        }
        finally
        {
            pasang.Invoke(null, new object[] { null });
            data.Delete(true);
        }
    }

    [Fact]
    public void DetailHp_TombolFlagsAdaDiBilahPapan()
    {
        Host();
        var page = new DetailHpPage();
        // A non-null Parent shows the flag button was added to a layout, not just created.
        Assert.NotNull(Baca<Button>(Baca<object>(page, "boardController"), "_btnFlag").Parent);
    }

    [Fact]
    public void JendelaInspeksi_TabDipilihSetelahGanti_HanyaTabItuTampil()
    {
        // Ganti adds a third tab, WAVE, and PilihTab(1) picks tab B, so only b is visible and both
        // A and the new tab are hidden.
        var (a, b, lain) = (new Label(), new Label(), new Label());
        var jendela = new Valrorio.Lite.App.Controls.JendelaInspeksi(new Grid(), "ALAT", ("A", a), ("B", b));
        jendela.Ganti("WAVE", lain);
        jendela.PilihTab(1);
        Assert.Equal(new[] { false, true, false }, new[] { a.IsVisible, b.IsVisible, lain.IsVisible });
    }
}
