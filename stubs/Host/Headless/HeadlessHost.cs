// Stands in for the Windows desktop host of the WinUI head: runs the MAUI app headless on the calling thread.
// It builds the MauiApp, sets the dispatcher and Essentials, gives the application, its windows and the shown views
// their handlers (Penangan.cs), creates the window through the MAUI Application, then shows the top window's page
// as text and reads typed lines (see Bantuan). Like the platform it lays the shown page out to the window's size,
// raises Loaded/Unloaded as views come and go from view, shows list items through their templates, the shell's
// flyout, alerts, action sheets, prompts and windows the app opens, answers file pickers with a typed path, raises
// pointer input on a canvas (Penunjuk.cs) and ends on Application.Quit. A tap flips a switch or check box; `go` and
// `post` raise a web view's page events (a link followed, a message from the page's script).
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Media;
using SkiaSharp;
using ScottPlot.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Valrorio.Stubs.Host;

public static class HeadlessHost
{
    internal const string Bantuan =
        "commands: tap TEXT | tap switch|check N | type [N] TEXT | type N (clears) | pick [N] ITEM | file PATH | back | go [N] URL | post [N] JSON | save canvas|web [N] FILE | press [N] X Y [left|middle|right] | move|release [N] X Y | wheel [N] X Y DELTA | wait TEXT [SECONDS] | show | quit";

    /// <summary>Runs the app that <paramref name="callback"/> makes, reading commands from <paramref name="input"/>
    /// and writing the page text to <paramref name="output"/>, until quit or the end of input.</summary>
    public static void Run(Microsoft.UI.Xaml.ApplicationInitializationCallback callback, TextReader input, TextWriter output)
    {
        var d = new HostDispatcher(Thread.CurrentThread);
        var konteksLama = SynchronizationContext.Current;
        DispatcherProvider.SetCurrent(d);
        SynchronizationContext.SetSynchronizationContext(new HostDispatcher.Konteks(d));
        try
        {
            Essentials.Pasang(callback.Method.Module.Assembly.GetName().Name!, d, output);
            callback(new Microsoft.UI.Xaml.ApplicationInitializationCallbackParams());
            var app = Microsoft.UI.Xaml.Application.Current as MauiWinUIApplication
                ?? throw new InvalidOperationException("The start callback made no MauiWinUIApplication.");
            app.Luncurkan();
            new Sesi(app, d, input, output).Jalankan();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(konteksLama);
            DispatcherProvider.SetCurrent(null);
        }
    }

    private sealed class Sesi
    {
        private static readonly MethodInfo kirimMuat = typeof(VisualElement).GetMethod("SendLoaded", BindingFlags.Instance | BindingFlags.NonPublic, [typeof(bool)])!;
        private static readonly MethodInfo kirimLepas = typeof(VisualElement).GetMethod("SendUnloaded", BindingFlags.Instance | BindingFlags.NonPublic, [typeof(bool)])!;

        private readonly MauiWinUIApplication app;
        private readonly HostDispatcher d;
        private readonly TextReader input;
        private readonly TextWriter output;
        private readonly MauiContext konteks;
        private readonly BlockingCollection<string> baris = new();
        private readonly List<(string Teks, Action Ketuk)> tombol = new();
        private readonly List<InputView> isian = new();
        private readonly List<View> pilihan = new();
        private readonly List<View> kanvas = new();
        private readonly List<WebView> web = new();
        private readonly List<View> sakelar = new();
        private readonly List<Window> jendela = new();
        private readonly List<Dialog> dialog = new();
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemsView, List<View>> wujud = new();
        private readonly Penunjuk penunjuk = new();
        private HashSet<VisualElement> dimuat = new();
        private Page? ditata;
        private Size ukuranTata;
        private bool tataUlang;
        private string? tampilTerakhir, tunggu;
        private DateTime batasTunggu;
        private bool selesai;

        /// <summary>An alert, action sheet or prompt: its buttons, the prompt's entry, and what answers it.</summary>
        private sealed record Dialog(string? Judul, string? Pesan, Entry? Isian, string?[] Tombol, Action<string?> Jawab);

        internal Sesi(MauiWinUIApplication app, HostDispatcher d, TextReader input, TextWriter output)
        {
            (this.app, this.d, this.input, this.output) = (app, d, input, output);
            konteks = new MauiContext(new LayananPlatform(app.Services, new Dictionary<string, object>
            {
                ["Microsoft.Maui.Controls.DisplayAlert"] = (Func<Page, AlertArguments, Task<bool>>)Peringatan,
                ["Microsoft.Maui.Controls.DisplayActionSheet"] = (Func<Page, ActionSheetArguments, Task<string>>)Lembar,
                ["Microsoft.Maui.Controls.DisplayPrompt"] = (Func<Page, PromptArguments, Task<string>>)Tanya,
                ["Microsoft.Maui.ViewCapture"] = (Func<object, Task<IScreenshotResult>>)(asli =>
                    Task.FromResult<IScreenshotResult>(PenanganTampilan.Potret((asli as TampilanAsli)?.Tampilan) is { } g ? new HasilPotret(g) : null!)),
            }));
            var perintah = new CommandMapper<IApplication, ApplicationHandler>(ApplicationHandler.CommandMapper)
            {
                [nameof(IApplication.OpenWindow)] = (_, _, a) => Buka((a as OpenWindowRequest)?.State),
                [nameof(IApplication.CloseWindow)] = (_, _, a) => { if (a is Window w) Tutup(w); },
                ["Terminate"] = (_, _, _) => selesai = true,
            };
            Pasang(app.Application, new PenanganAplikasi(app, perintah));
            Buka(null);
        }

        private Window Atas => jendela[^1];

        private void Pasang(IElement e, IElementHandler h)
        {
            h.SetMauiContext(konteks);
            e.Handler = h;
        }

        /// <summary>Makes a window through the app (its first, or one that OpenWindow asked for) and shows it on top.</summary>
        private void Buka(IPersistedState? keadaan)
        {
            var w = (Window)app.Application.CreateWindow(keadaan is null ? new ActivationState(konteks) : new ActivationState(konteks, keadaan));
            Pasang(w, new PenanganJendela());
            if (jendela.Count > 0) ((IWindow)Atas).Deactivated();
            jendela.Add(w);
            ((IWindow)w).Created();
            ((IWindow)w).Activated();
        }

        /// <summary>Closes a window; the one below shows again. The run ends with the last.</summary>
        private void Tutup(Window w)
        {
            if (!jendela.Remove(w)) return;
            ((IWindow)w).Destroying();
            if (jendela.Count == 0) selesai = true;
            else ((IWindow)Atas).Activated();
        }

        internal void Jalankan()
        {
            new Thread(() =>
            {
                for (string? l; (l = input.ReadLine()) != null;) baris.Add(l);
                baris.CompleteAdding();
            }) { IsBackground = true, Name = "host-input" }.Start();

            // The loop ends on quit, on Terminate, or when the last window closes. It also ends
            // once input has ended and every typed line has been taken. A pending wait keeps
            // taking queued work in 50 ms steps, and reads no line, until its text shows or its
            // deadline passes; only then is the screen written and the next line read.
            while (!selesai)
            {
                // The work queued so far, then the screen and a typed line: input is not starved by work that queues more.
                for (int n = d.Antrean.Count; n-- > 0 && d.Antrean.TryTake(out var kerja);) Kerjakan(kerja);
                var tampil = Tampilan();
                if (tunggu != null)
                {
                    bool dapat = tampil.Contains(tunggu, StringComparison.OrdinalIgnoreCase);
                    if (!dapat && DateTime.UtcNow < batasTunggu) { if (d.Antrean.TryTake(out var k, 50)) Kerjakan(k); continue; }
                    if (!dapat) output.WriteLine("[wait] timed out: " + tunggu);
                    tunggu = null;
                }
                if (tampil != tampilTerakhir) { output.Write(tampil); output.Flush(); tampilTerakhir = tampil; }
                if (baris.TryTake(out var perintah)) { Perintah(perintah.Trim()); continue; }
                if (baris.IsCompleted) break;
                if (d.Antrean.TryTake(out var kerja2, 50)) Kerjakan(kerja2);
            }
            // On exit every view still marked loaded gets Unloaded, then each window still open
            // gets Destroying, the top one first; the shown code raises no Deactivated before
            // these.
            foreach (var v in dimuat) kirimLepas.Invoke(v, [false]);
            for (int i = jendela.Count - 1; i >= 0; i--) ((IWindow)jendela[i]).Destroying();
        }

        private void Kerjakan(Action kerja)
        {
            try { kerja(); }
            catch (Exception ex) when (app.Laporkan(ex)) { }
        }

        private void Perintah(string l)
        {
            output.WriteLine("> " + l);
            var (kata, sisa) = Pisah(l);
            try
            {
                switch (kata.ToLowerInvariant())
                {
                    case "": case "show": tampilTerakhir = null; break;
                    case "quit": case "exit": selesai = true; break;
                    case "tap": Ketuk(sisa); break;
                    case "type" when int.TryParse(sisa, out var kosong): Ambil(isian, kosong).Text = ""; break;
                    case "type": { var (n, teks) = Nomor(sisa); Ambil(isian, n).Text = teks; break; }
                    case "file":
                        Windows.Storage.Pickers.PickerFolders.Berikut = sisa.Length > 0 ? Path.GetFullPath(sisa) : null;
                        output.WriteLine("[file] the next picker answers " + (sisa.Length > 0 ? Path.GetFullPath(sisa) : "cancelled"));
                        break;
                    case "pick": { var (n, item) = Nomor(sisa); Pilih(Ambil(pilihan, n), item); break; }
                    case "back": Kembali(); break;
                    case "go": { var (n, url) = Nomor(sisa); Kerjakan(() => ((PenanganWeb)Ambil(web, n).Handler!).Ikuti(url)); break; }
                    case "post": { var (n, json) = Nomor(sisa); Kirim(Ambil(web, n), json); break; }
                    case "save": Simpan(sisa); break;
                    case "press": case "move": case "release": case "wheel": Tunjuk(kata.ToLowerInvariant(), sisa); break;
                    case "wait":
                    {
                        var (teks, detik) = Pisah(sisa, dariBelakang: true);
                        if (!double.TryParse(detik, out var s)) { teks = sisa; s = 30; }
                        tunggu = teks; batasTunggu = DateTime.UtcNow.AddSeconds(s);
                        break;
                    }
                    default: output.WriteLine(Bantuan); break;
                }
            }
            catch (HostException ex) { output.WriteLine("[host] " + ex.Message); }
        }

        private void Ketuk(string teks)
        {
            var cocok = tombol.FirstOrDefault(t => t.Teks.Equals(teks, StringComparison.OrdinalIgnoreCase));
            if (cocok.Ketuk is null) cocok = tombol.FirstOrDefault(t => t.Teks.Equals(teks + " …", StringComparison.OrdinalIgnoreCase));
            if (cocok.Ketuk is null) cocok = tombol.FirstOrDefault(t => t.Teks.Contains(teks, StringComparison.OrdinalIgnoreCase));
            if (cocok.Ketuk is null) throw new HostException("nothing to tap: " + teks);
            Kerjakan(cocok.Ketuk);
        }

        private void Pilih(View v, string item)
        {
            if (v is Picker p)
            {
                int i = p.Items.IndexOf(p.Items.FirstOrDefault(x => x.Equals(item, StringComparison.OrdinalIgnoreCase))
                    ?? p.Items.FirstOrDefault(x => x.Contains(item, StringComparison.OrdinalIgnoreCase)) ?? "\0");
                p.SelectedIndex = i >= 0 ? i : throw new HostException("no such item: " + item);
            }
            else if (v is SelectableItemsView s)
                s.SelectedItem = Butir(s).FirstOrDefault(o => Tampak(s, o).Contains(item, StringComparison.OrdinalIgnoreCase))
                    ?? throw new HostException("no such item: " + item);
        }

        private void Kembali()
        {
            // Back first answers the oldest dialog with null. An alert then gives false, and a
            // prompt or action sheet gives null, just as their cancel buttons do. Back reaches the
            // page only when no dialog waits. With a modal open it pops the modal without asking
            // the page's OnBackButtonPressed, and the pop is not awaited.
            if (dialog.Count > 0) { var dl = dialog[0]; dialog.RemoveAt(0); dl.Jawab(null); return; }
            var halaman = Atas.Page;
            if (halaman is null) return;
            if (halaman.Navigation.ModalStack.Count > 0) { _ = halaman.Navigation.PopModalAsync(); return; }
            var kini = Kini(halaman);
            if (kini.SendBackButtonPressed()) return;
            var nav = kini.Navigation;
            // When the shown page's stack cannot go back, the top window is closed if another
            // window stays beneath it; with a single window left, back does nothing.
            if (nav.NavigationStack.Count > 1) _ = nav.PopAsync();
            else if (jendela.Count > 1) ((Application)app.Application).CloseWindow(Atas);
        }

        /// <summary>What the page's script does with postMessage; the messages the app posts back are shown.</summary>
        private void Kirim(WebView w, string json)
        {
            var inti = (w.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2)?.CoreWebView2
                ?? throw new HostException("this web view has no CoreWebView2 yet");
            if (!inti.Settings.IsWebMessageEnabled) throw new HostException("web messages are not enabled on this web view");
            int lama = inti.PostedMessages.Count;
            Kerjakan(() => inti.Terima(json));
            foreach (var m in inti.PostedMessages.Skip(lama))
                output.WriteLine($"[to the page] {(m.Length > 120 ? m[..120] + $"… ({m.Length} chars)" : m)}");
        }

        private void Simpan(string sisa)
        {
            var (jenis, sisa2) = Pisah(sisa);
            var (n, berkas) = Nomor(sisa2);
            if (berkas.Length == 0) throw new HostException("save needs a file name");
            if (jenis == "web")
            {
                File.WriteAllText(berkas, Laman(Ambil(web, n)));
            }
            else
            {
                var v = Ambil(kanvas, n);
                if (v is MauiPlot mp)
                {
                    mp.Refresh();
                    mp.Gambar!.SavePng(berkas);
                }
                else
                {
                    var gambar = PenanganTampilan.Potret(v) ?? throw new HostException($"canvas {n} has no size");
                    using var png = gambar.Encode(SKEncodedImageFormat.Png, 100);
                    File.WriteAllBytes(berkas, png.ToArray());
                }
            }
            output.WriteLine("[saved] " + Path.GetFullPath(berkas));
        }

        /// <summary>Pointer input at X Y of canvas N (default 1): press [left|middle|right], move, release, wheel DELTA.</summary>
        private void Tunjuk(string jenis, string sisa)
        {
            var kata = sisa.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            string? tombol = jenis == "press" ? "left" : null;
            if (jenis == "press" && kata.Count > 0 && kata[^1] is "left" or "middle" or "right") { tombol = kata[^1]; kata.RemoveAt(kata.Count - 1); }
            var angka = kata.Select(k => double.TryParse(k, System.Globalization.CultureInfo.InvariantCulture, out var a) ? a : double.NaN).ToList();
            int perlu = jenis == "wheel" ? 3 : 2;
            if (angka.Count != perlu && angka.Count != perlu + 1 || angka.Any(double.IsNaN)) throw new HostException(Bantuan);
            var v = Ambil(kanvas, angka.Count > perlu ? (int)angka[0] : 1);
            var a = angka[^perlu..];
            Kerjakan(() => penunjuk.Kirim(jenis, v, a[0], a[1], tombol, jenis == "wheel" ? (int)a[2] : 0));
        }

        /// <summary>The page on top: a modal, else the shown page of a Shell, navigation, tab or flyout page.</summary>
        private Page Kini(Page p) => p switch
        {
            _ when p.Navigation.ModalStack.Count > 0 && p == Atas.Page => Kini(p.Navigation.ModalStack[^1]),
            Shell s when s.CurrentPage is { } c => Kini(c),
            NavigationPage n when n.CurrentPage is { } c => Kini(c),
            TabbedPage t when t.CurrentPage is { } c => Kini(c),
            FlyoutPage f when f.Detail is { } c => Kini(c),
            _ => p,
        };

        private string Tampilan()
        {
            tombol.Clear(); isian.Clear(); pilihan.Clear(); kanvas.Clear(); web.Clear();
            sakelar.Clear();
            var sb = new StringBuilder();
            if (jendela.Count > 1) sb.Append($"[window {jendela.Count}: {Atas.Title}]\n");
            // While any dialog waits, only the first queued one is shown, and its buttons and
            // prompt entry are the only things that answer. The page beneath is neither loaded nor
            // laid out until every dialog is answered.
            if (dialog.Count > 0) { TampilDialog(dialog[0], sb); return sb.ToString(); }
            if (Atas.Page is null) return sb.Append("== (no page) ==\n").ToString();
            var p = Kini(Atas.Page);
            var laci = Atas.Page is Shell s && s.Navigation.ModalStack.Count == 0 && s.FlyoutBehavior != FlyoutBehavior.Disabled && (s.FlyoutIsPresented || s.FlyoutBehavior == FlyoutBehavior.Locked && s.FlyoutWidth != 0) ? s : null;
            var c = (IShellController?)laci;
            var laciIsi = new[] { c?.FlyoutHeader, c?.FlyoutContent, c?.FlyoutFooter }.OfType<View>().ToList();
            Muat(p, laciIsi);
            Tata(p);
            sb.Append("== ").Append(string.IsNullOrEmpty(p.Title) ? p.GetType().Name : p.Title).Append(" ==\n");
            if (laci is not null)
            {
                sb.Append("  -- menu --\n");
                foreach (var v in laciIsi) Telusuri(v, sb);
                if (c!.FlyoutContent is null)
                    foreach (var item in laci.Items.Where(i => i.IsVisible && Shell.GetFlyoutItemIsVisible(i)))
                        Tambah(sb, "tile", item.Title ?? item.Route, () => { laci.CurrentItem = item; laci.FlyoutIsPresented = false; });
                sb.Append("  -- page --\n");
            }
            // Disabled toolbar items are left out altogether, rather than shown greyed as WinUI's
            // command bar shows them.
            foreach (var t in p.ToolbarItems.Where(t => t.IsEnabled))
            {
                sb.Append("  [button: ").Append(t.Text).Append("]\n");
                tombol.Add((t.Text ?? "", () => ((IMenuItemController)t).Activate()));
            }
            Telusuri(p, sb);
            return sb.ToString();
        }

        private void TampilDialog(Dialog dl, StringBuilder sb)
        {
            sb.Append("== ").Append(dl.Judul).Append(" ==\n");
            if (!string.IsNullOrWhiteSpace(dl.Pesan)) sb.Append("  ").Append(dl.Pesan.Trim()).Append('\n');
            if (dl.Isian is { } e)
            {
                isian.Add(e);
                sb.Append($"  [entry 1: {e.Placeholder}] {e.Text}\n");
            }
            foreach (var b in dl.Tombol.Where(b => !string.IsNullOrEmpty(b)))
                Tambah(sb, "button", b!, () => { dialog.Remove(dl); dl.Jawab(b); });
        }

        private Task<bool> Peringatan(Page p, AlertArguments a)
        {
            var t = new TaskCompletionSource<bool>();
            dialog.Add(new(a.Title, a.Message, null, [a.Accept, a.Cancel], b => t.SetResult(b is not null && b == a.Accept)));
            return t.Task;
        }

        private Task<string> Lembar(Page p, ActionSheetArguments a)
        {
            var t = new TaskCompletionSource<string>();
            dialog.Add(new(a.Title, null, null, [.. a.Buttons, a.Destruction, a.Cancel], b => t.SetResult(b!)));
            return t.Task;
        }

        private Task<string> Tanya(Page p, PromptArguments a)
        {
            var t = new TaskCompletionSource<string>();
            var e = new Entry { Placeholder = a.Placeholder, Text = a.InitialValue };
            dialog.Add(new(a.Title, a.Message, e, [a.Accept, a.Cancel], b => t.SetResult(b is not null && b == a.Accept ? e.Text : null!)));
            return t.Task;
        }

        /// <summary>What the platform does as views come into view: each gets a handler and Loaded, one gone from
        /// view Unloaded (MAUI sends each once until the other). The pages above the shown one get handlers too,
        /// so the window's alerts reach MAUI.</summary>
        private void Muat(Page p, IEnumerable<View> laci)
        {
            for (Element? e = p; e is not null; e = e.Parent)
                if (e is Page atas && atas.Handler is null) Pasang(atas, new PenanganTampilan());
            if (Atas.Page!.Handler is null) Pasang(Atas.Page, new PenanganTampilan());
            var baru = p.GetVisualTreeDescendants().Concat(laci.SelectMany(v => v.GetVisualTreeDescendants())).OfType<VisualElement>().ToHashSet();
            foreach (var v in baru)
            {
                if (v.Handler is null) Pasang(v, PenanganTampilan.Untuk(v));
                if (!dimuat.Contains(v)) kirimMuat.Invoke(v, [false]);
            }
            foreach (var v in dimuat.Where(v => !baru.Contains(v))) kirimLepas.Invoke(v, [false]);
            dimuat = baru;
        }

        /// <summary>Lays the shown page out to the window's content size (its height less the 32 px title bar),
        /// again whenever a view in it asks to be measured again.</summary>
        private void Tata(Page p)
        {
            // A 1024×768 window is laid out at 1024×736. A window whose size is not set (0) falls
            // back to 1920×1048, the headless display less the title bar.
            var ukuran = new Size(Atas.Width > 0 ? Atas.Width : 1920, Atas.Height > 32 ? Atas.Height - 32 : 1048);
            if (p == ditata && !tataUlang && ukuran == ukuranTata) return;
            if (p != ditata)
            {
                if (ditata is not null) ditata.MeasureInvalidated -= Ubah;
                p.MeasureInvalidated += Ubah;
                ditata = p;
            }
            (tataUlang, ukuranTata) = (false, ukuran);
            ((IView)p).Measure(ukuran.Width, ukuran.Height);
            ((IView)p).Arrange(new Rect(Point.Zero, ukuran));
        }

        private void Ubah(object? sender, EventArgs e) => tataUlang = true;

        private static string Laman(WebView w) => (w.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2)?.Laman ?? "";

        private void Telusuri(Element e, StringBuilder sb)
        {
            if (e is VisualElement { IsVisible: false }) return;
            switch (e)
            {
                case Label l:
                    var teks = TeksLabel(l);
                    if (Ketukan(l) is { } k) { Tambah(sb, "tile", teks, k); return; }
                    if (!string.IsNullOrWhiteSpace(teks)) sb.Append("  ").Append(teks.Trim()).Append('\n');
                    return;
                case Button b:
                    Tambah(sb, "button", Nama(b, b.Text), () => ((IButton)b).Clicked(), b.IsEnabled);
                    return;
                case ImageButton ib:
                    Tambah(sb, "button", Nama(ib, null), ib.SendClicked, ib.IsEnabled);
                    return;
                case Switch or CheckBox:
                {
                    // A click flips it through the view, as WinUI's ToggleSwitch and CheckBox do: Toggled or
                    // CheckedChanged runs.
                    var sk = (View)e;
                    sakelar.Add(sk);
                    var nama = $"{(e is Switch ? "switch" : "check")} {sakelar.Count(x => (x is Switch) == (e is Switch))}";
                    sb.Append($"  [{nama}: {(e is Switch { IsToggled: true } or CheckBox { IsChecked: true } ? "ON" : "OFF")}]{(sk.IsEnabled ? "" : " (disabled)")}\n");
                    if (sk.IsEnabled) tombol.Add((nama, e is Switch sw ? () => sw.IsToggled = !sw.IsToggled : () => ((CheckBox)e).IsChecked ^= true));
                    return;
                }
                case InputView iv when iv is Entry or Editor:
                    isian.Add(iv);
                    var ph = iv is Entry en ? en.Placeholder : ((Editor)iv).Placeholder;
                    var isi = iv is Entry { IsPassword: true } ? new string('*', iv.Text?.Length ?? 0) : iv.Text;
                    sb.Append($"  [entry {isian.Count}: {ph}] {isi}\n");
                    return;
                case Picker pk:
                    pilihan.Add(pk);
                    sb.Append($"  [picker {pilihan.Count}: {pk.Title}] = {pk.SelectedItem} (items: {string.Join(" | ", pk.Items.Take(20))})\n");
                    return;
                case SelectableItemsView sv:
                    pilihan.Add(sv);
                    Wujudkan(sv);
                    sb.Append($"  [list {pilihan.Count}] = {Tampak(sv, sv.SelectedItem)} (items: {string.Join(" | ", Butir(sv).Take(20).Select(o => Tampak(sv, o)))})\n");
                    // An item view that holds a tap or controls of its own is walked on, so they answer.
                    foreach (var c in wujud.TryGetValue(sv, out var l) ? l : [])
                        if (Ketukan(c) is not null || Kumpulkan(c, [])) Telusuri(c, sb);
                    return;
                case SKSurfaceViewBase or MauiPlot or GraphicsView:
                    kanvas.Add((View)e);
                    sb.Append($"  [canvas {kanvas.Count}]\n");
                    return;
                case WebView wv:
                    web.Add(wv);
                    var laman = Laman(wv);
                    sb.Append($"  [web {web.Count}: {(laman.TrimStart().StartsWith('<') ? "html" : laman)}]\n");
                    return;
                case View v when Ketukan(v) is { } kv:
                    // A tap over plain text is one tile; a tap over other controls is a tile too, and its
                    // controls are walked on.
                    var sub = new List<string>();
                    bool wadah = Kumpulkan(v, sub);
                    Tambah(sb, "tile", wadah ? (sub.FirstOrDefault() ?? v.GetType().Name) + " …" : string.Join(" · ", sub), kv);
                    if (!wadah) return;
                    break;
            }
            if (e is IVisualTreeElement vt)
                foreach (var anak in vt.GetVisualChildren().OfType<Element>()) Telusuri(anak, sb);
        }

        private void Tambah(StringBuilder sb, string jenis, string teks, Action ketuk, bool aktif = true)
        {
            teks = teks.Trim();
            sb.Append($"  [{jenis}: {teks}]{(aktif ? "" : " (disabled)")}\n");
            if (aktif) tombol.Add((teks, ketuk));
        }

        /// <summary>Collects the texts under a view; true when it holds a control of its own.</summary>
        private static bool Kumpulkan(Element e, List<string> teks)
        {
            bool kendali = false;
            if (e is VisualElement { IsVisible: false }) return false;
            if (e is Label l && !string.IsNullOrWhiteSpace(TeksLabel(l))) teks.Add(TeksLabel(l).Trim());
            else if (e is Button b && !string.IsNullOrWhiteSpace(b.Text)) teks.Add(b.Text.Trim());
            if (e is IVisualTreeElement vt)
                foreach (var anak in vt.GetVisualChildren().OfType<Element>())
                {
                    bool sendiri = anak is View { IsVisible: true } av && (av is Button or ImageButton or InputView or Picker or ItemsView or Switch or CheckBox
                        or SKSurfaceViewBase or MauiPlot or GraphicsView or WebView || Ketukan(av) is not null);
                    kendali |= Kumpulkan(anak, teks) | sendiri;
                }
            return kendali;
        }

        /// <summary>A button's text, else its tooltip, else its automation id, as a screen reader names it.</summary>
        private static string Nama(View v, string? teks)
            => !string.IsNullOrWhiteSpace(teks) ? teks : ToolTipProperties.GetText(v) as string ?? v.AutomationId ?? "image";

        private static string TeksLabel(Label l) => l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text ?? "";

        /// <summary>What the platform's gesture handler does on a tap: each tap recognizer's SendTapped.</summary>
        private static Action? Ketukan(View v)
        {
            var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            if (taps.Count == 0) return null;
            return () => { foreach (var t in taps) Penunjuk.kirimKetuk.Invoke(t, [v, null]); };
        }

        /// <summary>What the platform's items view does: each item (the first 50) is shown by its template's view,
        /// bound to the item, as a child of the items view; a view is made once and kept while its item stays.</summary>
        private void Wujudkan(ItemsView v)
        {
            if (v.ItemTemplate is not { } t) return;
            var butir = Butir(v).Take(50).ToList();
            var lama = wujud.GetOrCreateValue(v);
            // Views are matched to items by Equals. For example, items [a, b, c] shown after [a,
            // c] keep the views of a and c, make one for b, then re-add all three in item order.
            // Equal duplicate items each take their own view, because a matched view is removed
            // from the spare list.
            if (lama.Select(c => c.BindingContext).SequenceEqual(butir)) return;
            var sisa = lama.ToList();
            var baru = butir.Select(b =>
            {
                var c = sisa.FirstOrDefault(c => Equals(c.BindingContext, b));
                if (c is not null) { sisa.Remove(c); return c; }
                c = (t is DataTemplateSelector s ? s.SelectTemplate(b, v) : t).CreateContent() as View ?? new ContentView();
                c.BindingContext = b;
                return c;
            }).ToList();
            foreach (var c in lama) v.RemoveLogicalChild(c);
            foreach (var c in baru) v.AddLogicalChild(c);
            lama.Clear(); lama.AddRange(baru);
        }

        /// <summary>An item as its view shows it (its texts), else as text.</summary>
        private string Tampak(ItemsView v, object? o)
        {
            var teks = new List<string>();
            if (o is not null && wujud.TryGetValue(v, out var l) && l.FirstOrDefault(c => Equals(c.BindingContext, o)) is { } c) Kumpulkan(c, teks);
            return teks.Count > 0 ? string.Join(" · ", teks) : $"{o}";
        }

        private static IEnumerable<object> Butir(ItemsView v) => (v.ItemsSource as System.Collections.IEnumerable)?.Cast<object>() ?? [];

        private static T Ambil<T>(List<T> daftar, int n)
            => n >= 1 && n <= daftar.Count ? daftar[n - 1] : throw new HostException($"no {typeof(T).Name} {n} on this page");

        private static (int, string) Nomor(string s)
        {
            var (a, b) = Pisah(s);
            return int.TryParse(a, out var n) && b.Length > 0 ? (n, b) : (1, s);
        }

        private static (string, string) Pisah(string s, bool dariBelakang = false)
        {
            s = s.Trim();
            int i = dariBelakang ? s.LastIndexOf(' ') : s.IndexOf(' ');
            return i < 0 ? (dariBelakang ? ("", s) : (s, "")) : (s[..i], s[(i + 1)..].Trim());
        }
    }

    private sealed class HostException(string message) : Exception(message);
}
