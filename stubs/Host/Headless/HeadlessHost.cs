// Stands in for the Windows desktop host of the WinUI head: runs the MAUI app headless on the calling thread.
// It builds the MauiApp, sets the dispatcher and Essentials, creates the window through the MAUI Application,
// then shows the current page as text and reads typed lines (see Bantuan). Used by Application.Start.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using SkiaSharp;
using ScottPlot.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Valrorio.Stubs.Host;

public static class HeadlessHost
{
    internal const string Bantuan =
        "commands: tap TEXT | type [N] TEXT | pick [N] ITEM | back | save canvas|web [N] FILE | wait TEXT [SECONDS] | show | quit";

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
            var window = (Window)app.Application.CreateWindow(new ActivationState(new MauiContext(app.Services)));
            ((IWindow)window).Created();
            ((IWindow)window).Activated();
            new Sesi(app, window, d, input, output).Jalankan();
            ((IWindow)window).Destroying();
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(konteksLama);
            DispatcherProvider.SetCurrent(null);
        }
    }

    private sealed class Sesi(MauiWinUIApplication app, Window window, HostDispatcher d, TextReader input, TextWriter output)
    {
        private readonly BlockingCollection<string> baris = new();
        private readonly List<(string Teks, Action Ketuk)> tombol = new();
        private readonly List<InputView> isian = new();
        private readonly List<View> pilihan = new();
        private readonly List<View> kanvas = new();
        private readonly List<WebView> web = new();
        private string? tampilTerakhir, tunggu;
        private DateTime batasTunggu;
        private bool selesai;

        internal void Jalankan()
        {
            new Thread(() =>
            {
                for (string? l; (l = input.ReadLine()) != null;) baris.Add(l);
                baris.CompleteAdding();
            }) { IsBackground = true, Name = "host-input" }.Start();

            while (!selesai)
            {
                while (d.Antrean.TryTake(out var kerja)) Kerjakan(kerja);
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
                    case "type": { var (n, teks) = Nomor(sisa); Ambil(isian, n).Text = teks; break; }
                    case "pick": { var (n, item) = Nomor(sisa); Pilih(Ambil(pilihan, n), item); break; }
                    case "back": Kembali(); break;
                    case "save": Simpan(sisa); break;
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
            if (cocok.Ketuk is null) cocok = tombol.FirstOrDefault(t => t.Teks.Contains(teks, StringComparison.OrdinalIgnoreCase));
            if (cocok.Ketuk is null) throw new HostException("nothing to tap: " + teks);
            Kerjakan(cocok.Ketuk);
        }

        private static void Pilih(View v, string item)
        {
            if (v is Picker p)
            {
                int i = p.Items.IndexOf(p.Items.FirstOrDefault(x => x.Equals(item, StringComparison.OrdinalIgnoreCase))
                    ?? p.Items.FirstOrDefault(x => x.Contains(item, StringComparison.OrdinalIgnoreCase)) ?? "\0");
                p.SelectedIndex = i >= 0 ? i : throw new HostException("no such item: " + item);
            }
            else if (v is SelectableItemsView s)
                s.SelectedItem = Butir(s).FirstOrDefault(o => $"{o}".Contains(item, StringComparison.OrdinalIgnoreCase))
                    ?? throw new HostException("no such item: " + item);
        }

        private void Kembali()
        {
            var halaman = window.Page;
            if (halaman is null) return;
            if (halaman.Navigation.ModalStack.Count > 0) { _ = halaman.Navigation.PopModalAsync(); return; }
            var kini = Kini(halaman);
            if (kini.SendBackButtonPressed()) return;
            var nav = kini.Navigation;
            if (nav.NavigationStack.Count > 1) _ = nav.PopAsync();
        }

        private void Simpan(string sisa)
        {
            var (jenis, sisa2) = Pisah(sisa);
            var (n, berkas) = Nomor(sisa2);
            if (berkas.Length == 0) throw new HostException("save needs a file name");
            if (jenis == "web")
            {
                File.WriteAllText(berkas, Ambil(web, n).Source switch
                {
                    HtmlWebViewSource h => h.Html ?? "",
                    UrlWebViewSource u => u.Url ?? "",
                    _ => "",
                });
            }
            else
            {
                switch (Ambil(kanvas, n))
                {
                    case SKSurfaceViewBase sk:
                        using (var png = sk.Gambar().Encode(SKEncodedImageFormat.Png, 100)) File.WriteAllBytes(berkas, png.ToArray());
                        break;
                    case MauiPlot mp:
                        mp.Refresh();
                        mp.Gambar!.SavePng(berkas);
                        break;
                }
            }
            output.WriteLine("[saved] " + Path.GetFullPath(berkas));
        }

        /// <summary>The page on top: a modal, else the shown page of a Shell, navigation, tab or flyout page.</summary>
        private Page Kini(Page p) => p switch
        {
            _ when p.Navigation.ModalStack.Count > 0 && p == window.Page => Kini(p.Navigation.ModalStack[^1]),
            Shell s when s.CurrentPage is { } c => Kini(c),
            NavigationPage n when n.CurrentPage is { } c => Kini(c),
            TabbedPage t when t.CurrentPage is { } c => Kini(c),
            FlyoutPage f when f.Detail is { } c => Kini(c),
            _ => p,
        };

        private string Tampilan()
        {
            tombol.Clear(); isian.Clear(); pilihan.Clear(); kanvas.Clear(); web.Clear();
            var sb = new StringBuilder();
            if (window.Page is null) return "== (no page) ==\n";
            var p = Kini(window.Page);
            sb.Append("== ").Append(string.IsNullOrEmpty(p.Title) ? p.GetType().Name : p.Title).Append(" ==\n");
            foreach (var t in p.ToolbarItems.Where(t => t.IsEnabled))
            {
                sb.Append("  [button: ").Append(t.Text).Append("]\n");
                tombol.Add((t.Text ?? "", () => ((IMenuItemController)t).Activate()));
            }
            Telusuri(p, sb);
            return sb.ToString();
        }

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
                    Tambah(sb, "button", b.Text ?? "", () => ((IButton)b).Clicked(), b.IsEnabled);
                    return;
                case ImageButton ib:
                    Tambah(sb, "button", ib.AutomationId ?? ib.Source?.ToString() ?? "image", ib.SendClicked, ib.IsEnabled);
                    return;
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
                    sb.Append($"  [list {pilihan.Count}] = {sv.SelectedItem} (items: {string.Join(" | ", Butir(sv).Take(20))})\n");
                    return;
                case SKSurfaceViewBase or MauiPlot:
                    kanvas.Add((View)e);
                    sb.Append($"  [canvas {kanvas.Count}]\n");
                    return;
                case WebView wv:
                    web.Add(wv);
                    sb.Append($"  [web {web.Count}: {(wv.Source as UrlWebViewSource)?.Url ?? "html"}]\n");
                    return;
                case View v when Ketukan(v) is { } kv:
                    var sub = new List<string>();
                    Kumpulkan(v, sub);
                    Tambah(sb, "tile", string.Join(" · ", sub), kv);
                    return;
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

        private static void Kumpulkan(Element e, List<string> teks)
        {
            if (e is VisualElement { IsVisible: false }) return;
            if (e is Label l && !string.IsNullOrWhiteSpace(TeksLabel(l))) teks.Add(TeksLabel(l).Trim());
            else if (e is Button b && !string.IsNullOrWhiteSpace(b.Text)) teks.Add(b.Text.Trim());
            if (e is IVisualTreeElement vt)
                foreach (var anak in vt.GetVisualChildren().OfType<Element>()) Kumpulkan(anak, teks);
        }

        private static string TeksLabel(Label l) => l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text ?? "";

        private static readonly MethodInfo kirimKetuk = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

        /// <summary>What the platform's gesture handler does on a tap: each tap recognizer's SendTapped.</summary>
        private static Action? Ketukan(View v)
        {
            var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
            if (taps.Count == 0) return null;
            return () => { foreach (var t in taps) kirimKetuk.Invoke(t, [v, null]); };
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
