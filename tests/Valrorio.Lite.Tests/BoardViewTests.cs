/*
 * Exercises BoardViewPage on the demo board in two ways. Most tests build the page directly, with
 * an inline dispatcher stub, and reach its private fields and handlers by reflection. The SesiHost
 * tests instead drive a shown page with typed command lines and wait for text in the host's
 * transcript. Process-wide pieces (dispatcher provider, content source, PilihanPapan.Kini, HOME
 * and the page's isOnScreen flag) are set by the constructor or the test and put back in finally
 * blocks, so one test's board choice does not reach another test's page.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Collections;
using System.Reflection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Valrorio.App.Services;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Pages;
using Valrorio.Lite.App.Services;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>BoardViewPage pada papan contoh (stubs/Server/content): buka, ketuk pad, cari, sorot, 3D, solusi, alat ukur, potret.</summary>
public class BoardViewTests
{
    /// <summary>
    /// Dispatcher stub that runs every dispatched action at once on the caller's thread and is its
    /// own provider for any thread, so page code that posts work has finished before the next
    /// assertion.
    /// </summary>
    sealed class Pengirim : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action a) { a(); return true; }
        /// <summary>
        /// Delayed work is dropped but reported as queued, so nothing the page schedules for later
        /// ever runs here.
        /// </summary>
        public bool DispatchDelayed(TimeSpan d, Action a) => true;
        public IDispatcherTimer CreateTimer() => new Pewaktu();
        public IDispatcher GetForCurrentThread() => this;
    }

    /// <summary>
    /// Timer that only records Start and Stop; Tick handlers are never kept, so it never fires, and
    /// tests can still read IsRunning (as for blinkTimer).
    /// </summary>
    sealed class Pewaktu : IDispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning { get; private set; }
        public event EventHandler? Tick { add { } remove { } }
        public void Start() => IsRunning = true;
        public void Stop() => IsRunning = false;
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with this dispatcher and
    /// with no content service left over.
    /// </summary>
    public BoardViewTests()
    {
        DispatcherProvider.SetCurrent(new Pengirim());
        // No content service from another test class: each board here is loaded by the test or not at all.
        SumberKonten.Lepas();
    }

    const BindingFlags Semua = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
    /// <summary>
    /// Finds a BoardViewPage method by name and argument count only, not by parameter types, so
    /// null arguments need no type; the first match from GetMethods is invoked.
    /// </summary>
    static object? Panggil(object o, string nama, params object?[] a) =>
        typeof(BoardViewPage).GetMethods(Semua).First(m => m.Name == nama && m.GetParameters().Length == a.Length).Invoke(o, a);
    /// <summary>
    /// Reads a named field of BoardViewPage and casts it; a missing name makes GetField return null
    /// and the call throws.
    /// </summary>
    static T Medan<T>(object o, string nama) => (T)typeof(BoardViewPage).GetField(nama, Semua)!.GetValue(o)!;

    /// <summary>
    /// Climbs from the folder of this source file, filled in by CallerFilePath at compile time,
    /// until one holds Valrorio.sln, then points into the demo board's content. With no such
    /// ancestor, d becomes null and the next check throws.
    /// </summary>
    static string Contoh(string jalur, [System.Runtime.CompilerServices.CallerFilePath] string sumber = "")
    {
        var d = new DirectoryInfo(Path.GetDirectoryName(sumber)!);
        while (!File.Exists(Path.Combine(d!.FullName, "Valrorio.sln"))) d = d.Parent;
        return Path.Combine(d.FullName, "stubs/Server/content/boards/8dca7fe985c36d4702a5245c", jalur);
    }

    /// <summary>Halaman dengan papan demo termuat, kanvas 800×600.</summary>
    static (BoardViewPage page, BoardData papan, BoardDrawable gambar) Buka()
    {
        var page = new BoardViewPage();
        var kanvas = Medan<GraphicsView>(page, "boardCanvas");
        // The canvas gets its 800×600 size before the board loads, so the load already has a size
        // to fit to; the 3D test relies on the board opening tilted for this reason.
        kanvas.Layout(new Rect(0, 0, 800, 600));
        var papan = BoardData.Parse(File.ReadAllBytes(Contoh("bitmap/BitmapBoardFiles/PapanDemo.json")), "Papan Demo");
        Panggil(page, "LoadBoard", papan);
        return (page, papan, Medan<BoardDrawable>(page, "boardDrawable"));
    }

    /// <summary>
    /// percentLabel serves as the page's status line: net picks and search misses are reported
    /// there.
    /// </summary>
    static string Status(BoardViewPage p) => Medan<Label>(p, "percentLabel").Text;

    [Fact]
    public void OpenBoard_ThenTapPad_ShowsItsNet()
    {
        var (page, papan, gambar) = Buka();
        Assert.Same(papan, gambar.Board);
        // The title starts with the counts of components, nets and pads taken from the loaded
        // board.
        Assert.StartsWith($"{papan.Components.Count} components · {papan.Nets.Count} nets · {papan.Pads.Count} pads", Medan<Label>(page, "titleLabel").Text);

        // Ketuk tepat di atas pad J1000 pada BAT_ID: net itu terpilih dan dilaporkan.
        var pad = papan.Pads.First(p => p.Component.Name == "J1000" && p.Net!.Name == "BAT_ID");
        var layar = gambar.WorldToScreen(pad.X, pad.Y);
        // The pad's own screen point hits back to the same pad, so world-to-screen and hit testing
        // agree.
        var kena = gambar.HitTest(layar.X, layar.Y, 22f);
        Assert.Same(pad, kena);
        Panggil(page, "SelectPad", kena, false);
        Assert.Same(pad.Net, gambar.SelectedNet);
        Assert.Contains("NET: BAT_ID", Status(page));
        // A tap selects exactly one net; NetTerpilih holds only BAT_ID.
        Assert.Equal(new[] { "BAT_ID" }, gambar.NetTerpilih.Select(n => n.Name));
    }

    [Fact]
    public void Search_FindsPartsAndNets_AndReportsWhatIsMissing()
    {
        var (page, _, gambar) = Buka();
        // Lower case with a space where the name has an underscore still finds BAT_ID.
        Panggil(page, "SearchComponentOrNet", "bat id");
        Assert.Equal("BAT_ID", gambar.SelectedNet?.Name);
        Panggil(page, "SearchComponentOrNet", "u3000");
        Assert.Equal("U3000", gambar.SelectedComponent?.Name);
        Panggil(page, "SearchComponentOrNet", "NO_SUCH_NET");
        // A search with no match leaves a "was not found" message in the status line.
        Assert.Contains("was not found", Status(page));

        // Daftar hasil saat mengetik: komponen lalu net; kosong disembunyikan.
        var entri = Medan<Entry>(page, "searchEntry");
        // Setting Text raises the change handler that fills componentList; "VBUS" yields two rows
        // on this board.
        entri.Text = "VBUS";
        var hasil = (IList)Medan<CollectionView>(page, "componentList").ItemsSource;
        Assert.Equal(2, hasil.Count);
        Assert.True(Medan<Border>(page, "searchResultsBorder").IsVisible);
        // Submitting while results show selects the VBUS net.
        Panggil(page, "OnSearchSubmitted", null, EventArgs.Empty);
        Assert.Equal("VBUS", gambar.SelectedNet?.Name);
        // A text with no matches hides the results box.
        entri.Text = "zzz";
        Assert.False(Medan<Border>(page, "searchResultsBorder").IsVisible);
    }

    [Fact]
    public void ShiftNets_BlinkAndSolo_LockAndClear()
    {
        var (page, papan, gambar) = Buka();
        NetInfo Net(string n) => papan.Nets.Values.First(x => x.Name == n);
        Panggil(page, "ToggleNetSelection", Net("VBAT"));
        Panggil(page, "ToggleNetSelection", Net("VSYS"));
        // Toggling two nets keeps both, in the order they were picked, and shows the net list.
        Assert.Equal(new[] { "VBAT", "VSYS" }, gambar.NetTerpilih.Select(n => n.Name));
        Assert.True(Medan<Border>(page, "netListBorder").IsVisible);

        Panggil(page, "BlinkNetPads", Net("VSYS"));
        // The blink set is the net's own Pads list, not a copy, and blinkTimer is the Pewaktu
        // stub, so it reports running without ticking.
        Assert.Same(Net("VSYS").Pads, gambar.PadKedip);
        Assert.True(Medan<IDispatcherTimer>(page, "blinkTimer").IsRunning);

        // Clear stops the blink and hides the net list.
        Panggil(page, "OnClearClicked", null, EventArgs.Empty);
        Assert.Null(gambar.PadKedip);
        Assert.False(Medan<Border>(page, "netListBorder").IsVisible);
    }

    [Fact]
    public void ViewButtons_Tilt3D_Xray_Rotate90_AndSwing()
    {
        var (page, _, gambar) = Buka();
        // A board opens tilted once the canvas has a size; the button flips between 2D and 3D.
        Assert.True(gambar.Proyeksi3DAktif);
        Panggil(page, "OnToggle3DClicked", null, EventArgs.Empty);
        Assert.False(gambar.Proyeksi3DAktif);
        // With 3D off, the button offers "3D VIEW".
        Assert.Equal("3D VIEW", Medan<Button>(page, "view3DButton").Text);
        Panggil(page, "OnToggle3DClicked", null, EventArgs.Empty);
        Assert.True(gambar.Proyeksi3DAktif);

        Panggil(page, "OnXrayClicked", null, EventArgs.Empty);
        Assert.True(gambar.Xray > 0);
        Panggil(page, "OnRotate90Clicked", null, EventArgs.Empty);
        // One press of rotate-90 turns the board one step; Putaran counts steps.
        Assert.Equal(1, gambar.Putaran);
        Panggil(page, "OnRotateClicked", null, EventArgs.Empty);
        // The plain rotate button starts a continuous swing, so LajuPutar becomes positive.
        Assert.True(gambar.LajuPutar > 0);
    }

    [Fact]
    public void SolutionNets_ListedWithDiode_AndMissingNetsCounted()
    {
        var (page, _, gambar) = Buka();
        // Read as the role check reads it (net, part); the diode reference comes from the net's pads.
        var baris = KatalogSolusi.Baca(Contoh("ringan/BoardSolutionFiles/RAIL CHECK/01 Battery input.txt"), true);
        // A net absent from the board is added so that exactly one row goes missing.
        baris.Add(new BarisNet { Nama = "NO_SUCH_NET" });
        Panggil(page, "ShowSolutionNets", baris, "01 Battery input");
        var daftar = (IList)Medan<CollectionView>(page, "netList").ItemsSource;
        // The two nets from the file are listed; NO_SUCH_NET is counted in the detail label but
        // not listed.
        Assert.Equal(2, daftar.Count);
        Assert.Contains("1 missing", Medan<Label>(page, "detailLabel").Text);
        Assert.Contains("2 NET", Medan<Label>(page, "pathLabel").Text);
        // The row type has no public shape here, so Dioda is read by reflection; 0.38 comes from
        // the first net's pads.
        Assert.Equal("0.38", daftar[0]!.GetType().GetProperty("Dioda")!.GetValue(daftar[0]));
        // A row picked shows that net alone and locks the selection to it.
        Panggil(page, "ShowSoloNet", daftar[1]);
        Assert.Equal(new[] { "VSYS" }, gambar.NetTerpilih.Select(n => n.Name));
        Assert.True(Medan<Border>(page, "netListBorder").IsVisible);
    }

    [Fact]
    public async Task MeterTab_MountsTheToolInTheFloatingBox_AndClosesIt()
    {
        // The probe is connected over the demo transport, with a secret store that holds nothing,
        // before the tool page is built on it.
        var probe = new ProbeService(new DemoProbeTransport(null), new ActivationService(new SimpananKosong()), null);
        await probe.ConnectAsync(DemoMode.Port());
        var (page, _, _) = Buka();
        var alat = new PasiveMethodPage(probe, new ProbeReferenceCatalog(probe));
        var isi = alat.Content;
        // Placing the tool in slot 0 of toolPages makes the passive tab show this instance.
        Medan<ContentPage?[]>(page, "toolPages")[0] = alat;
        var tab = Medan<Button>(page, "passiveTabButton");
        // The first click moves the tool's content into pageHost, leaving the tool page empty, and
        // shows the floating box; the second click hands the content back and hides the box.
        Panggil(page, "OnToolTabClicked", tab, EventArgs.Empty);
        Assert.Null(alat.Content);
        Assert.Same(isi, Medan<ContentView>(page, "pageHost").Content);
        Assert.True(Medan<Border>(page, "panTarget").IsVisible);
        Panggil(page, "OnToolTabClicked", tab, EventArgs.Empty);
        Assert.Same(isi, alat.Content);
        Assert.False(Medan<Border>(page, "panTarget").IsVisible);
    }

    /// <summary>
    /// Secret store that finds nothing for any key and keeps nothing it is given.
    /// </summary>
    sealed class SimpananKosong : ISecretStore
    {
        public Task<string?> GetAsync(string key) => Task.FromResult<string?>(null);
        public Task SetAsync(string key, string value) => Task.CompletedTask;
        public Task RemoveAsync(string key) => Task.CompletedTask;
        public string Describe() => "kosong";
    }

    [Fact]
    public async Task Load_RefusesWithoutBoardChoice_AndClearsWhenBoardJsonIsMissing()
    {
        var (page, _, gambar) = Buka();
        // isOnScreen is forced on so that board-choice changes reach this page.
        typeof(BoardViewPage).GetField("isOnScreen", Semua)!.SetValue(page, true);
        try
        {
        PilihanPapan.Kini.Pasang("", "");
        // With an empty brand and type the prompt returns false and no board is left drawn.
        Assert.False(await (Task<bool>)Panggil(page, "PromptAsync")!);
        Assert.Null(gambar.Board);

        // A chosen board whose content has no board.json: the change reloads, the page clears and waits on the alert.
        Panggil(page, "LoadBoard", BoardData.Parse(File.ReadAllBytes(Contoh("bitmap/BitmapBoardFiles/PapanDemo.json")), "Papan Demo"));
        // Choosing a board whose content has no board.json reloads the page; the loop polls up to
        // 300 × 50 ms = 15 s for the board to clear.
        PilihanPapan.Kini.Pasang("Sampel", "Tanpa Papan");
        for (int i = 0; i < 300 && gambar.Board is not null; i++) await Task.Delay(50);
        Assert.Null(gambar.Board);
        }
        finally
        {
            // Off screen again, so a board chosen by a later test does not reload this page (its alert waits for a window).
            typeof(BoardViewPage).GetField("isOnScreen", Semua)!.SetValue(page, false);
            // The empty choice is set after the flag is off, so clearing it does not reload this
            // page.
            PilihanPapan.Kini.Pasang("", "");
        }
    }

    [Fact]
    public void Snapshot_OpensTheImageEditorWithTheBoardsPictureAtItsSize_AndSavesItAsPng_AsDoesTheMenusSnapshot()
    {
        // Ketik returns the transcript offset where its output begins, and Tunggu looks for a text
        // from such an offset; DiUi runs a step on the UI thread.
        using var host = new SesiHost();
        var page = host.TampilHalaman<BoardViewPage>();
        Assert.True(host.Tunggu("[button: SNAPSHOT]", 0));
        // The board is loaded once the page has appeared (appearing loads the picked board: none here).
        host.DiUi(() => Panggil(page, "LoadBoard", BoardData.Parse(File.ReadAllBytes(Contoh("bitmap/BitmapBoardFiles/PapanDemo.json")), "Papan Demo")));
        int dari = host.Ketik("tap SNAPSHOT");
        // The editor opens in its own window; its title says whether the board's canvas gave a picture.
        Assert.True(host.Tunggu("[window 2: ONION FIXIT — Image Editor]", dari), host.Teks[dari..]);
        Assert.True(host.Tunggu("Board View — Papan Demo", dari), host.Teks[dari..]);
        // The picture is the board canvas as laid out, at that size.
        var (w, h) = host.DiUi(() => { var k = Medan<GraphicsView>(page, "boardCanvas"); return ((int)Math.Ceiling(k.Width), (int)Math.Ceiling(k.Height)); });
        Assert.True(host.Tunggu($"{w} × {h} px", dari), host.Teks[dari..]);
        // Its save writes a PNG of the picture at that size.
        string nama = "uji-" + Guid.NewGuid().ToString("N") + ".png";
        string jalur = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Valrorio", "Image-capture", nama);
        host.Ketik("tap Save the result");
        host.Ketik("type " + nama);
        dari = host.Ketik("tap Save");
        Assert.True(host.Tunggu("== Saved ==", dari), host.Teks[dari..]);
        try
        {
            using var png = SkiaSharp.SKBitmap.Decode(jalur);
            Assert.Equal((w, h), (png.Width, png.Height));
            // At least one pixel differs from the first, so the picture is not a single flat
            // colour.
            Assert.Contains(png.Pixels, p => p != png.Pixels[0]);
        }
        finally { File.Delete(jalur); }
        dari = host.Ketik("tap OK");
        // After the saved message is dismissed, the editor shows its Pas button again.
        Assert.True(host.Tunggu("[button: Pas]", dari), host.Teks[dari..]);
        // Closing it returns to the board.
        dari = host.Ketik("back");
        Assert.True(host.Tunggu("[button: SNAPSHOT]", dari), host.Teks[dari..]);
        // The ☰ menu's snapshot hands the editor the same picture.
        host.Ketik("tap ☰");
        dari = host.Ketik("tap Snapshot to image editor");
        Assert.True(host.Tunggu("== Image Editor ==", dari), host.Teks[dari..]);
        // The menu path shows the same title and size as the SNAPSHOT button.
        Assert.True(host.Tunggu($"Board View — Papan Demo   ·   {w} × {h} px", dari), host.Teks[dari..]);
    }

    [Fact]
    public void SearchButton_FocusesTheEntry_TypedTextFindsAPartAndANet()
    {
        using var host = new SesiHost();
        var page = host.TampilHalaman<BoardViewPage>();
        Assert.True(host.Tunggu("[button: SEARCH]", 0));
        host.DiUi(() => Panggil(page, "LoadBoard", BoardData.Parse(File.ReadAllBytes(Contoh("bitmap/BitmapBoardFiles/PapanDemo.json")), "Papan Demo")));
        int dari = host.Ketik("tap SEARCH");
        Assert.True(host.Tunggu("[entry 1:", dari), host.Teks[dari..]);
        // The SEARCH button gives focus to searchEntry, checked on the UI thread.
        Assert.True(host.DiUi(() => Medan<Entry>(page, "searchEntry").IsFocused));
        // A pick from the results list selects the part, then the net.
        string? Terpilih(Func<BoardDrawable, string?> apa)
        {
            // Polls the drawable on the UI thread every 50 ms for up to 20 s and returns the first
            // non-null name, or null to fail the assertion.
            for (var batas = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < batas; Thread.Sleep(50))
                if (host.DiUi(() => apa(Medan<BoardDrawable>(page, "boardDrawable"))) is { } n) return n;
            return null;
        }
        dari = host.Ketik("type U3000");
        Assert.True(host.Tunggu("U3000", dari), host.Teks[dari..]);
        host.Ketik("pick U3000");
        Assert.Equal("U3000", Terpilih(g => g.SelectedComponent?.Name));
        dari = host.Ketik("type BAT_ID");
        Assert.True(host.Tunggu("BAT_ID", dari), host.Teks[dari..]);
        host.Ketik("pick BAT_ID");
        Assert.Equal("BAT_ID", Terpilih(g => g.SelectedNet?.Name));
    }

    [Fact]
    public void BoardCanvas_ByTheMouse_TapSelectsAPad_WheelZooms_DragPans()
    {
        using var host = new SesiHost();
        var page = host.TampilHalaman<BoardViewPage>();
        Assert.True(host.Tunggu("[canvas 1]", 0));
        host.DiUi(() => Panggil(page, "LoadBoard", BoardData.Parse(File.ReadAllBytes(Contoh("bitmap/BitmapBoardFiles/PapanDemo.json")), "Papan Demo")));
        var gambar = Medan<BoardDrawable>(page, "boardDrawable");
        // Typed lines, then the echo of a "show" after them: the host has done them all.
        void Ketik(params string[] baris)
        {
            // The host handles lines in order, so once the echo of "show" appears every earlier
            // line has been done.
            foreach (var l in baris) host.Ketik(l);
            Assert.True(host.Tunggu("> show", host.Ketik("show")));
        }

        // A click where J1000's BAT_ID pad is drawn on canvas 1 (the board) selects its net.
        var layar = host.DiUi(() =>
        {
            var pad = gambar.Board!.Pads.First(p => p.Component.Name == "J1000" && p.Net!.Name == "BAT_ID");
            return gambar.WorldToScreen(pad.X, pad.Y);
        });
        // The offset is taken before the click, so only text produced by it counts.
        int dari = host.Teks.Length;
        // Press and release at the same rounded point with button 1 make a tap, not a drag.
        Ketik($"press 1 {layar.X:0} {layar.Y:0}", $"release 1 {layar.X:0} {layar.Y:0}");
        Assert.True(host.Tunggu("NET: BAT_ID", dari), host.Teks[dari..]);

        // One wheel notch up zooms in by 1.3924; a left drag moves the board with the mouse once past 3 px.
        float skala = host.DiUi(() => gambar.Scale);
        Ketik("wheel 1 400 150 120");
        // The scale is compared to three decimal places.
        Assert.Equal(skala * 1.3924f, host.DiUi(() => gambar.Scale), 3);
        var (x, y) = host.DiUi(() => (gambar.OffsetX, gambar.OffsetY));
        // The 10 px move from (100, 100) to (110, 100) only starts the drag; the pan follows from
        // there to (150, 130), so the offset changes by (40, 30), not by (50, 30).
        Ketik("press 1 100 100", "move 1 110 100", "move 1 150 130", "release 1 150 130");
        Assert.Equal((x + 40, y + 30), host.DiUi(() => (gambar.OffsetX, gambar.OffsetY)));
    }

    /// <summary>A white picture of a given size, as the Windows head's PlatformImage gives the editor.</summary>
    sealed class Putih(float lebar, float tinggi) : Microsoft.Maui.Graphics.IImage
    {
        public float Width => lebar;
        public float Height => tinggi;
        /// <summary>
        /// Always writes a white PNG at the picture's size truncated to whole pixels; the format
        /// and quality arguments are not used.
        /// </summary>
        public void Save(Stream s, ImageFormat f = ImageFormat.Png, float q = 1)
        {
            using var bmp = new SkiaSharp.SKBitmap((int)lebar, (int)tinggi);
            bmp.Erase(SkiaSharp.SKColors.White);
            bmp.Encode(s, SkiaSharp.SKEncodedImageFormat.Png, 100);
        }
        public Task SaveAsync(Stream s, ImageFormat f = ImageFormat.Png, float q = 1) { Save(s, f, q); return Task.CompletedTask; }
        public Microsoft.Maui.Graphics.IImage Downsize(float m, bool d = false) => this;
        public Microsoft.Maui.Graphics.IImage Downsize(float w, float h, bool d = false) => this;
        /// <summary>
        /// Downsize returns the same picture, while Resize returns a new white one at the asked
        /// size.
        /// </summary>
        public Microsoft.Maui.Graphics.IImage Resize(float w, float h, ResizeMode r = ResizeMode.Fit, bool d = false) => new Putih(w, h);
        public Microsoft.Maui.Graphics.IImage ToPlatformImage() => this;
        public void Draw(ICanvas c, RectF r) => c.DrawImage(this, r.X, r.Y, r.Width, r.Height);
        public void Dispose() => GC.SuppressFinalize(this);
    }

    [Fact]
    public void ImageEditor_AMarkDrawnByTheMouse_ShowsOnItsCanvas()
    {
        using var host = new SesiHost();
        // The editor is shown first, then given a 400×300 white picture.
        host.DiUi(() => { var p = new ImageEditorPage(); App.App.ShowPage(p); p.PasangGambar(new Putih(400, 300), "uji", "uji"); return 0; });
        Assert.True(host.Tunggu("0 marks", 0));
        // A unique temporary path keeps an older file from passing the check.
        var sesudah = Path.Combine(Path.GetTempPath(), $"editor-{Guid.NewGuid():N}.png");
        host.Ketik("tap Freehand");
        // The canvas has drawn itself once shown, so the first press already lands on the picture.
        foreach (var l in new[] { "press 1 300 200", "move 1 320 210", "move 1 360 230", "release 1 360 230" }) host.Ketik(l);
        int dari = host.Ketik("save canvas 1 " + sesudah);
        // The mark count is looked for from the start, since it may have changed before the save
        // was typed.
        Assert.True(host.Tunggu("1 marks", 0), host.Teks);
        Assert.True(host.Tunggu("[saved] " + sesudah, dari), host.Teks[dari..]);
        using var b = SkiaSharp.SKBitmap.Decode(sesudah);
        // The stroke runs through (340, 220) of the white picture; a pixel far from it stays white.
        Assert.NotEqual(SkiaSharp.SKColors.White, b.GetPixel(340, 220));
        Assert.Equal(SkiaSharp.SKColors.White, b.GetPixel(300, 100));
        File.Delete(sesudah);
    }

    [Fact]
    public async Task NewBoardPick_ReloadsThenAsks_CancelKeepsTheValues_ConfirmLoadsValuesCsv()
    {
        // leaveOpen keeps the MemoryStream usable after the archive is disposed and has written
        // its directory, so ToArray gives a complete zip holding only the demo board JSON.
        var zip = new MemoryStream();
        using (var z = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
        using (var s = z.CreateEntry("BitmapBoardFiles/PapanDemo.json").Open())
            s.Write(File.ReadAllBytes(Contoh("bitmap/BitmapBoardFiles/PapanDemo.json")));
        var layanan = new Valrorio.App.Konten.LayananKonten(new SimpananKosong(), "http://127.0.0.1:9");
        // Paket is set by reflection to the package opened from the zip, so board content comes
        // from memory.
        layanan.GetType().GetProperty("Paket")!.SetValue(layanan, Valrorio.App.Konten.PaketPapan.Buka(zip.ToArray(), "uji"));
        // Installed as the content source for this test only and released in finally.
        SumberKonten.Pasang(layanan);
        var home = Environment.GetEnvironmentVariable("HOME");
        // HOME points at a new temporary folder for this test and is restored in finally.
        Environment.SetEnvironmentVariable("HOME", Directory.CreateTempSubdirectory().FullName);
        var page = new BoardViewPage();
        typeof(BoardViewPage).GetField("isOnScreen", Semua)!.SetValue(page, true);
        try
        {
            // Of the three rows, J1000 pin 1 and U2000 pin A1 exist on the board and U9999 does
            // not: J1000 gives "D:0.41  V:3.85", U2000 gives "D:0.36  R:12", hence two measured
            // values.
            File.WriteAllText(Path.Combine((string)Panggil(page, "GetNetSetFolder")!, "values.csv"),
                "komponen,pin,nama,dioda,volt,ohm,kapasitor\nJ1000,1,,0.41,3.85,,\nU2000,A1,,0.36,,12,\nU9999,1,,0.5,,,\n");
            // Sets the choice, polls up to 200 × 20 ms for a modal, then clicks the button with
            // that text in the last layout of the newest modal; every child of that layout is cast
            // to Button.
            async Task Jawab(string merek, string tipe, string tombol)
            {
                PilihanPapan.Kini.Pasang(merek, tipe);
                for (int i = 0; i < 200 && page.Navigation.ModalStack.Count == 0; i++) await Task.Delay(20);
                var isi = (Layout)((ContentPage)page.Navigation.ModalStack[^1]).Content;
                ((Button)isi.OfType<Layout>().Last().First(v => ((Button)v).Text == tombol)).SendClicked();
            }
            // Cancel: the picked board is loaded with its own values only.
            await Jawab("Contoh", "Papan Demo", "CANCEL");
            var papan = Medan<BoardDrawable>(page, "boardDrawable").Board!;
            // After CANCEL, the five pads listed keep the board's own values.
            Assert.Equal(new[] { "J1000.1", "J1000.3", "TP1001.1", "U2000.E4", "U3000.7" }, papan.Pads.Where(p => p.NilaiUkur.Length > 0).Select(p => p.Label).Order());
            // Confirm: the board's values are replaced by the pins that values.csv names on it.
            await Jawab("Contoh", "Papan Demo B", "LOAD FROM FILE  📥");
            var judul = Medan<Label>(page, "titleLabel");
            // Loading values.csv ends by adding " · 2 measured values" to the title, so the test
            // waits for that.
            for (int i = 0; i < 200 && !judul.Text.EndsWith(" · 2 measured values"); i++) await Task.Delay(20);
            papan = Medan<BoardDrawable>(page, "boardDrawable").Board!;
            Assert.Equal("Papan Demo B", papan.Name);
            Assert.Equal(new[] { "J1000.1 D:0.41  V:3.85", "U2000.A1 D:0.36  R:12" },
                papan.Pads.Where(p => p.NilaiUkur.Length > 0).Select(p => p.Label + " " + p.NilaiUkur).Order());
        }
        finally
        {
            // The flag goes off before the choice is cleared, so the reset does not reload the
            // page.
            typeof(BoardViewPage).GetField("isOnScreen", Semua)!.SetValue(page, false);
            PilihanPapan.Kini.Pasang("", "");
            Environment.SetEnvironmentVariable("HOME", home);
            SumberKonten.Lepas();
        }
    }

    [Fact]
    public void LabelNet_KomponenLewatBatas_TiapKomponenDihitungSekali()
    {
        // Nine other parts on the net, the ninth with two pads: eight names, then "+1".
        var net = new NetInfo { Id = 1, Name = "VBAT" };
        // U0 owns the pad passed in as the current one, so it is left out; R9 appears twice to
        // show that a part is counted once.
        foreach (var nama in new[] { "U0", "C1", "C2", "C3", "C4", "C5", "C6", "C7", "C8", "R9", "R9" })
            net.Pads.Add(new Pad { Component = new ComponentInfo { Name = nama }, Pin = "1" });
        // Eight names are shown, C1 to C8, and the ninth part, R9, is counted once as "+1" despite
        // its two pads.
        Assert.Equal("C1, C2, C3, C4, C5, C6, C7, C8 +1", PmicDiagram.BoardLabels.OtherComponents(net, net.Pads[0]));
    }
}
