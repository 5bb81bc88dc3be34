/*
 * Tests the board views: the single-board drawable's fit, screen-to-world inversion, net selection
 * and flow; the IC pin drawable's hit test under mirroring; and the multilayer board from the
 * sample pins.csv, painted offscreen and clicked through a session host. Board data comes either
 * from an inline JSON of three pads or from the demo folder under stubs/Server/content, found
 * relative to this source file. The multilayer paint test installs an in-memory preferences store
 * and a dispatcher that drops all work, so the canvas is painted only when the test calls its
 * paint handler. Tests that show pages run their UI calls through SesiHost.DiUi and wait for its
 * text output with Tunggu.
 */
using System.Reflection;
using System.Text;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Multilayer;
using Xunit;
using MlBoard = Valrorio.Lite.App.Multilayer.BoardData;
using Pad = Valrorio.Lite.App.BoardViewer.Pad;

namespace Valrorio.Lite.Tests;

/// <summary>Papan 2D/3D (BoardDrawable), pin IC (PinIcDrawable) dan papan multilayer dari CSV contoh.</summary>
public class PapanTests
{
    /// <summary>
    /// Pads sit at x 0 and 10000 and at y 0 and 8000, so the board is wider than tall; the fit test
    /// depends on that ratio.
    /// </summary>
    static Valrorio.Lite.App.BoardViewer.BoardData Papan() => BoardLoader.LoadBoardJson(new MemoryStream(Encoding.UTF8.GetBytes("""
        {"nets":[{"netidnum":1,"netname":"VBAT"},{"netidnum":2,"netname":"GND"}],
         "pads":[{"compname":"C1","pinnumber":1,"netid":1,"x":0,"y":0,"width1":500,"height":500},
                 {"compname":"C1","pinnumber":2,"netid":2,"x":10000,"y":0,"width1":500,"height":500},
                 {"compname":"U1","pinnumber":1,"netid":1,"x":0,"y":8000,"width1":500,"height":500}]}
        """)), "T");

    [Fact]
    public void BoardDrawable_FitsBoardBetweenTheMargins()
    {
        var papan = Papan();
        var g = new BoardDrawable { Board = papan };
        // Inside 400 by 300 with margins of 20 the usable area is 360 by 260: about 360/10000 =
        // 0.036 across against 260/8000 = 0.0325 down, so Y limits the scale and X is centred on
        // 200.
        g.FitToView(400, 300, 20);
        var a = g.WorldToScreen(papan.MinX, papan.MinY);
        var b = g.WorldToScreen(papan.MaxX, papan.MaxY);
        // The fit fills the limiting axis (here Y) between the margins and centres the other.
        Assert.Equal(20f, Math.Min(a.Y, b.Y), 2);
        Assert.Equal(280f, Math.Max(a.Y, b.Y), 2);
        Assert.Equal(200f, (a.X + b.X) / 2, 2);
    }

    [Fact]
    public void BoardDrawable_ScreenToWorldInvertsTurnMirrorAnd3D()
    {
        // Quarter turn, mirror and both 3D angles together: mapping a world point to the screen
        // and back must return it to 6 decimals.
        var g = new BoardDrawable { Board = Papan(), Putaran = 1, Mirror = true, Yaw3D = 0.4, Pitch3D = 0.6 };
        g.FitToView(400, 300, 20);
        var s = g.WorldToScreen(0.004, 0.002);
        var (x, y) = g.ScreenToWorld(s.X, s.Y);
        Assert.Equal(0.004, x, 6);
        Assert.Equal(0.002, y, 6);
        Assert.True(g.Proyeksi3DAktif);
        g.Reset3D();
        Assert.False(g.Proyeksi3DAktif);
    }

    [Fact]
    public void BoardDrawable_EmptyBoardUnknownNetAndFlow()
    {
        // With no board the fit leaves the preset scale of 7 untouched, hit tests find nothing and
        // the turned width is zero.
        var g = new BoardDrawable { Scale = 7 };
        g.FitToView(400, 300, 20);
        Assert.Equal(7, g.Scale);
        Assert.Null(g.HitTest(10, 10, 22));
        Assert.Equal(0, g.LebarPutar);

        var papan = Papan();
        g.Board = papan;
        // A net that is not on the board can still be toggled: the first call adds it and the
        // second removes it.
        var asing = new NetInfo { Id = 99, Name = "NOPE" };
        g.JungkitNet(asing);
        Assert.Single(g.NetTerpilih);
        g.JungkitNet(asing);
        Assert.Empty(g.NetTerpilih);
        // Flow needs a known source pad for a selected net.
        g.PilihNet(new[] { papan.Nets[1] });
        // A null source pad leaves the selected net without flow; one of that net's own pads gives
        // it flow.
        g.PatokPadSumber(new Pad?[] { null });
        Assert.False(g.AdaAliran);
        g.PatokPadSumber(new Pad?[] { papan.Nets[1].Pads[0] });
        Assert.True(g.AdaAliran);
    }

    [Fact]
    public void PinIcDrawable_HitTestFollowsMirror()
    {
        // Two pins 10 units apart in X, so after the fit the left pin's centre lies at the view
        // centre minus 5 scaled units.
        var kemasan = new KemasanIc { Pins = new[]
        {
            new PinIc { Pin = "1", Nama = "VIN", X = 0, Y = 0, W = 1, H = 1, Indeks = 0 },
            new PinIc { Pin = "2", Nama = "GND", X = 10, Y = 0, W = 1, H = 1, Indeks = 1 },
        } };
        var g = new PinIcDrawable { Kemasan = kemasan };
        g.Paskan(300, 200);
        float kiri = 300 / 2f - 5 * g.Scale;
        Assert.Equal(0, g.PadDi(kiri, 100));
        // A point near the top edge, away from both pins, hits no pin and returns -1.
        Assert.Equal(-1, g.PadDi(150, 20));
        g.Cermin = true;
        // Mirroring flips X, so the same screen point now falls on the second pin.
        Assert.Equal(1, g.PadDi(kiri, 100));
    }

    /// <summary>
    /// The demo folder is reached two levels up from this test file's own folder.
    /// </summary>
    static string Contoh([System.Runtime.CompilerServices.CallerFilePath] string uji = "") =>
        Path.Combine(Path.GetDirectoryName(uji)!, "../../stubs/Server/content/boards/8dca7fe985c36d4702a5245c/bitmap/BitmapBoardFiles/PapanDemo");

    [Fact]
    public void Multilayer_SampleCsvLoadsAndDraws()
    {
        var papan = MlBoard.Load(Path.Combine(Contoh(), "pins.csv"));
        Assert.Equal(new[] { 1, 2, 3, 4 }, papan.CopperLayers);
        Assert.Equal(99, papan.ShieldLayer);
        Assert.Single(papan.EdgeLoops);
        Assert.Equal("Baterai utama", papan.NetDesc["VBAT"]);
        Assert.False(papan.Nets.ContainsKey("NOPE"));
        // A loader whose file lookup returns null for every name makes Load throw
        // FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => MlBoard.Load(_ => null));

        // The GPU marker left by a failed run makes the view start on the CPU canvas.
        typeof(Preferences).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).First(m => m.Name == "SetDefault")
            .Invoke(null, new object[] { new Pref() });
        // Preferences.Default is the in-memory Pref installed just above, so this marker affects
        // this process only.
        Preferences.Default.Set("multilayer_render_gpu_trying", true);
        // Diam accepts dispatched work but never runs it, so repaints do not happen on their own
        // and the test paints once below.
        DispatcherProvider.SetCurrent(new Diam());
        var view = new BoardView();
        view.SetBoard(papan);
        view.Mode3D = true;
        view.SelectedNet = "VBAT";
        var info = new SKImageInfo(320, 240);
        using var surface = SKSurface.Create(info);
        // The paint handler is invoked directly with a null sender on the 320 by 240 offscreen
        // surface.
        typeof(BoardView).GetMethod("OnPaintCanvas", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(view, new object?[] { null, new SKPaintSurfaceEventArgs(surface, info) });
        using var gambar = surface.Snapshot();
        using var piksel = SKBitmap.FromImage(gambar);
        // The selected net's pads, and no others, are painted in the alert red where the view projects them.
        var proyeksi = typeof(BoardView).GetMethod("ProjectFoldedPoint", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var lapis = typeof(BoardView).GetMethod("PadLayerOffset", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Di projects a pad through the view's own ProjectFoldedPoint, including its layer offset,
        // and reads the pixel at the rounded point.
        SKColor Di(Valrorio.Lite.App.Multilayer.Pad p)
        {
            var s = (SKPoint)proyeksi.Invoke(view, new[] { p.X, p.Y, lapis.Invoke(view, new object[] { p })! })!;
            return piksel.GetPixel((int)MathF.Round(s.X), (int)MathF.Round(s.Y));
        }
        var merah = new SKColor(0xFF, 0x3B, 0x30);
        Assert.Equal(3, papan.Pads.Count(p => p.Net == "VBAT"));
        // The red pads must equal the VBAT pads in the same order, so no other pad may be painted
        // red.
        Assert.Equal(papan.Pads.Where(p => p.Net == "VBAT"), papan.Pads.Where(p => Di(p) == merah));
    }

    [Fact]
    public void Multilayer_APadClickedWhereItIsDrawn_IsPicked()
    {
        using var host = new SesiHost();
        var papan = MlBoard.Load(Path.Combine(Contoh(), "pins.csv"));
        var dipilih = new List<Valrorio.Lite.App.Multilayer.Pad>();
        var view = host.DiUi(() =>
        {
            var v = new BoardView();
            v.SetBoard(papan);
            v.PadClicked += dipilih.Add;
            Valrorio.Lite.App.App.ShowPage(new Microsoft.Maui.Controls.ContentPage { Content = v });
            return v;
        });
        // Ketik returns a position in the host's text and Tunggu waits for the echo after it, so
        // the page has been shown before coordinates are read.
        Assert.True(host.Tunggu("> show", host.Ketik("show")));
        // VBAT's first pad, where the canvas draws it: a left click there (press and release on canvas 1) picks it.
        var (pad, x, y) = host.DiUi(() =>
        {
            var p = papan.Pads.First(p => p.Net == "VBAT");
            // The screen position comes from the view's own ComputeScreenX and ComputeScreenY,
            // read on the UI thread.
            float Layar(string nama) => (float)typeof(BoardView).GetMethod(nama, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(view, new object[] { p.X, p.Y })!;
            return (p, Layar("ComputeScreenX"), Layar("ComputeScreenY"));
        });
        // Press and release on the same whole-pixel point on canvas 1 make a click without a drag.
        host.Ketik($"press 1 {x:0} {y:0}");
        host.Ketik($"release 1 {x:0} {y:0}");
        // The second show waits until the click has been handled before the picked pads are read.
        Assert.True(host.Tunggu("> show", host.Ketik("show")));
        Assert.Equal(new[] { pad }, host.DiUi(() => dipilih.ToArray()));
    }

    [Fact]
    public void Multilayer_AFolderWhoseLoadFailed_LoadsWhenTriedAgain()
    {
        using var host = new SesiHost();
        // Folder a receives a copy of the demo files, while folder b starts empty.
        string a = Directory.CreateTempSubdirectory().FullName, b = Directory.CreateTempSubdirectory().FullName;
        foreach (var f in Directory.GetFiles(Contoh())) File.Copy(f, Path.Combine(a, Path.GetFileName(f)));
        var view = host.DiUi(() => new MultilayerView());
        var buka = typeof(MultilayerView).GetMethod("ResolvePinsPathAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // Each open runs ResolvePinsPathAsync on the UI thread and blocks until its task ends.
        void Buka(string folder) => host.DiUi(() => (Task)buka.Invoke(view, new object[] { folder })!).Wait();
        Buka(a);
        // The second folder has no pins.csv yet: its load fails and the first board stays.
        Buka(b);
        Assert.Equal(a, host.DiUi(() => view.PapanTerpasang));
        // Once b holds the files, opening it again loads it, so a failed load does not block a
        // later attempt on the same folder.
        foreach (var f in Directory.GetFiles(Contoh())) File.Copy(f, Path.Combine(b, Path.GetFileName(f)));
        Buka(b);
        Assert.Equal(b, host.DiUi(() => view.PapanTerpasang));
    }

    /// <summary>Dispatcher that holds repaints back, so the test paints the canvas itself.</summary>
    sealed class Diam : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => false;
        /// <summary>
        /// Work is reported as accepted but dropped, which is what holds repaints back.
        /// </summary>
        public bool Dispatch(Action action) => true;
        public bool DispatchDelayed(TimeSpan delay, Action action) => true;
        public IDispatcherTimer CreateTimer() => throw new NotSupportedException("no timers in this test");
        public IDispatcher GetForCurrentThread() => this;
    }

    sealed class Pref : IPreferences
    {
        readonly Dictionary<string, object?> isi = new();
        public bool ContainsKey(string key, string? sharedName = null) => isi.ContainsKey(key);
        public void Remove(string key, string? sharedName = null) => isi.Remove(key);
        public void Clear(string? sharedName = null) => isi.Clear();
        public void Set<T>(string key, T value, string? sharedName = null) => isi[key] = value;
        /// <summary>
        /// A missing key or a stored value of another type both return the default.
        /// </summary>
        public T Get<T>(string key, T defaultValue, string? sharedName = null) => isi.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
    }
}
