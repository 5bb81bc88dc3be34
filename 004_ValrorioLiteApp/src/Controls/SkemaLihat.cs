/*
 * A Grid control that shows a package's schema files as clickable tabs, each backed by its own
 * WebView, and keeps up to three recently opened schema sets alive, keyed by a case-insensitive
 * string. Pasang finds or builds the group for a key, puts its tab frames into the strip, trims
 * older groups and calls ShowTabAsync. ShowTabAsync creates the WebView on first show, waits for
 * the WebView2 core, registers content with PenampilSkema and navigates to the address it returns.
 * Lepas only hides the active group, while Buang, BuangSemua and RemoveGroup discard groups. Cari
 * sends a search into the loaded page through JavaScript, and OnNavigating turns clicked word
 * links into the KataDipilih event.
 */
using System.Text;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PmicDiagram;

namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Pustaka skema laman Analisis yang menampilkan berkas skema sebuah paket di WebView2.
/// Tiap berkas punya tab yang DISENTUHKAN untuk menggantinya. Tiap kunci menempati tempatnya sendiri,
/// dan membukanya lagi tidak mengosongkan pilihan.
/// </summary>
public sealed class SkemaLihat : Grid
{
    /// <summary>
    /// Cap on retained groups; TrimGroups discards the least recently shown non-active groups
    /// beyond this count, so with A, B, C, D held and D active, A goes.
    /// </summary>
    private const int MaxGroups = 3;

    /// <summary>Kata skema yang diketuk.</summary>
    public event Action<string>? KataDipilih;

    /// <summary>
    /// Holds only the active group's tab frames; Lepas clears it and Pasang refills it.
    /// </summary>
    private readonly HorizontalStackLayout tabStrip = new();
    /// <summary>
    /// Holds every WebView created by any retained group; visibility alone decides which one shows.
    /// </summary>
    private readonly Grid viewHost = new();
    private readonly Grid busyLayer = new();
    private readonly Label busyLabel = new();
    private readonly Label messageLabel = new();

    /// <summary>
    /// Ordered least recently shown first, because Pasang removes a reused group and appends it
    /// again.
    /// </summary>
    private readonly List<SchemaGroup> groups = new();
    private SchemaGroup? activeGroup;

    public SkemaLihat()
    {
        BackgroundColor = Theme.Current.PlotBg;
        RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        RowDefinitions.Add(new RowDefinition(GridLength.Star));

        tabStrip.Spacing = 3;
        tabStrip.Padding = new Thickness(6, 4);
        var wadah = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            Content = tabStrip,
            BackgroundColor = Theme.Current.ControlQuiet
        };

        messageLabel.FontSize = 12; messageLabel.TextColor = Theme.Current.TextMuted;
        messageLabel.HorizontalTextAlignment = TextAlignment.Center; messageLabel.VerticalTextAlignment = TextAlignment.Center;
        messageLabel.HorizontalOptions = LayoutOptions.Center; messageLabel.VerticalOptions = LayoutOptions.Center;
        messageLabel.Margin = new Thickness(16);

        busyLabel.FontSize = 11; busyLabel.TextColor = Theme.Current.TextMuted;
        busyLabel.HorizontalOptions = LayoutOptions.Center; busyLabel.VerticalOptions = LayoutOptions.Center;
        busyLayer.BackgroundColor = Theme.Current.PlotBg;
        busyLayer.IsVisible = false;
        busyLayer.Add(busyLabel);

        // Children added later draw above earlier ones in the same cell, so the busy layer covers
        // the WebViews, which cover the message label; ShowTabError hides the view so its message
        // can be seen.
        this.Add(wadah, 0, 0);
        this.Add(messageLabel, 0, 1);       // lapis pesan
        this.Add(viewHost, 0, 1);           // lapis penampil: semua WebView ada di sini, hanya yang aktif kelihatan
        this.Add(busyLayer, 0, 1);          // lapis isyarat: penyiapan pertama sebuah skema
    }

    /// <summary>Kunci skema yang sedang tampil; kosong bila belum ada.</summary>
    public string KunciAktif => activeGroup?.Key ?? "";

    /// <summary>
    /// Memasang pustaka skema milik <paramref name="kunci"/>. Memilih kembali kata yang sama TIDAK
    /// memuat ulang skema itu: yang sedang tampil dibiarkan, yang baru menempati tempatnya sendiri.
    /// </summary>
    public async void Pasang(string kunci, PaketPapan? paket)
    {
        kunci = kunci ?? "";

        // Choosing the key already on screen returns early when no package is given or it is the
        // same package instance, so nothing reloads.
        if (activeGroup != null && string.Equals(activeGroup.Key, kunci, StringComparison.OrdinalIgnoreCase) &&
            (paket is null || ReferenceEquals(activeGroup.Package, paket)))
            return;

        // The current group's views are hidden and the strip emptied before another group's frames
        // are added.
        Lepas("");

        var lama = FindGroup(kunci);
        // A cached group built from a different package instance is stale; it is discarded with
        // its WebViews blanked and rebuilt below.
        if (lama != null && paket is not null && !ReferenceEquals(lama.Package, paket))
        {
            RemoveGroup(lama, true);    // bukan isi milik kata ini — buang, lalu susun dari awal
            lama = null;
        }

        try
        {
            SchemaGroup group;
            if (lama is null)
            {
                // Only reached without a cached group, so a null package can still reopen a key
                // that is already cached.
                if (paket is null || kunci.Length == 0)
                {
                    ShowMessage(Bahasa.Translate("Pilih TYPE dulu untuk membuka skemanya."));
                    return;
                }
                var daftar = SumberKonten.DaftarSkema(paket);
                if (daftar.Count == 0) { ShowMessage(Bahasa.Translate("Tipe ini belum punya berkas skema.")); return; }

                group = new SchemaGroup { Key = kunci, Package = paket };
                // The preferred file is moved to the front while the rest keep their order:
                // ["a.pdf","b.pdf","c.pdf"] with pick "b.pdf" becomes ["b.pdf","a.pdf","c.pdf"].
                var pilihan = SumberKonten.PilihSkema(daftar);
                if (!string.IsNullOrEmpty(pilihan))
                {
                    var utama = new List<string> { pilihan };
                    for (int i = 0; i < daftar.Count; i++)
                        if (!string.Equals(daftar[i], pilihan, StringComparison.OrdinalIgnoreCase)) utama.Add(daftar[i]);
                    daftar = utama;
                }
                for (int i = 0; i < daftar.Count; i++)
                {
                    var tab = CreateTab(group, daftar[i]);
                    group.Tabs.Add(tab);
                    // Because the pick is already first, the selected tab always ends up being the
                    // first tab.
                    if (group.SelectedTab == null || string.Equals(daftar[i], pilihan, StringComparison.OrdinalIgnoreCase))
                        group.SelectedTab = tab;
                }
            }
            else { groups.Remove(lama); group = lama; }

            // Appending marks this group as the most recently shown, and setting activeGroup
            // before trimming keeps it from being evicted.
            groups.Add(group);
            activeGroup = group;
            for (int i = 0; i < group.Tabs.Count; i++) tabStrip.Add(group.Tabs[i].Frame);
            TrimGroups();
            // Pasang is async void, so every failure must be caught here; the busy layer is
            // cleared so it does not stay over an error.
            await ShowTabAsync(group.SelectedTab).ConfigureAwait(true);
        }
        catch (Exception ex) { SetBusy(false, ""); ShowMessage($"{Bahasa.Translate("Skema tidak dapat dibuka: ")}{ex.Message}"); }
    }

    /// <summary>Melepas tampilan; pustakanya dibiarkan hidup untuk dipakai lagi.</summary>
    public void Lepas(string kalimat)
    {
        // Views stay in viewHost and the group stays in the list, so reopening the key later shows
        // the already loaded pages.
        if (activeGroup is not null)
        {
            for (int i = 0; i < activeGroup.Tabs.Count; i++)
                if (activeGroup.Tabs[i].View is not null) activeGroup.Tabs[i].View!.IsVisible = false;
            activeGroup = null;
        }
        tabStrip.Clear();
        SetBusy(false, "");
        ShowMessage(kalimat);
    }

    /// <summary>Membuang semua skema milik <paramref name="kunci"/>.</summary>
    public void Buang(string kunci)
    {
        var group = FindGroup(kunci ?? "");
        if (group is null) return;
        // Detaching first clears the strip, so no frame of the discarded group remains tappable.
        if (ReferenceEquals(group, activeGroup)) Lepas("");
        RemoveGroup(group, true);
    }

    /// <summary>Buang semua pustaka. Bila <paramref name="kosongkan"/> true, WebView-nya juga
    /// dikosongkan dan dilepas dari penampil.</summary>
    public void BuangSemua(bool kosongkan)
    {
        Lepas("");
        while (groups.Count > 0) RemoveGroup(groups[0], kosongkan);
    }

    /// <summary>Mencari net atau komponen di skema yang tampil. Bila halamannya belum siap, kata itu disimpan di sana.</summary>
    public async void Cari(string net, string komponen)
    {
        var tab = activeGroup?.SelectedTab;
        // Loaded is set when the page address is assigned, not when the page finishes, so the
        // script stores the request in __netTertunda if cariNet is not yet defined.
        if (tab?.View is null || !tab.Loaded) return;
        net ??= ""; komponen ??= "";
        // Schematic tabs prefer the net and pass the component separately; other tabs search the
        // component alone: net "GND", component "U3" gives ("GND","U3") on a schematic and
        // ("U3","") elsewhere.
        var bukanSkematik = TabTitle(tab.Name).IndexOf("schem", StringComparison.OrdinalIgnoreCase) < 0;
        var kata = bukanSkematik && komponen.Length > 0 ? komponen : (net.Length > 0 ? net : komponen);
        var komp = bukanSkematik ? "" : komponen;
        if (kata.Length == 0) return;
        try
        {
            await tab.View.EvaluateJavaScriptAsync(
                "(function(n,k){if(typeof cariNet==='function')cariNet(n,k);else globalThis.__netTertunda={net:n,komp:k};})("
                + ToJsLiteral(kata) + "," + ToJsLiteral(komp) + ")").ConfigureAwait(true);
        }
        catch (Exception) { }
    }

    private SchemaGroup? FindGroup(string key)
    {
        for (int i = 0; i < groups.Count; i++)
            if (string.Equals(groups[i].Key, key, StringComparison.OrdinalIgnoreCase)) return groups[i];
        return null;
    }

    private void TrimGroups()
    {
        while (groups.Count > MaxGroups)
        {
            var luput = FindEvictable();
            // Guards the loop if only the active group remains.
            if (luput is null) break;
            RemoveGroup(luput, true);
        }
    }

    private SchemaGroup? FindEvictable()
    {
        // The first non-active group in the list is the least recently shown.
        for (int i = 0; i < groups.Count; i++) if (!ReferenceEquals(groups[i], activeGroup)) return groups[i];
        return null;
    }

    private void RemoveGroup(SchemaGroup group, bool kosongkan)
    {
        for (int i = 0; i < group.Tabs.Count; i++)
        {
            var tab = group.Tabs[i];
            // Closed stops a pending ShowTabAsync from assigning a source and ends the handler
            // wait in EnsureWebView2Async early.
            tab.Closed = true;
            if (tab.View is not null)
            {
                tab.View.Navigating -= OnNavigating;
                if (kosongkan)
                {
                    // Blank HTML unloads the page before the view is taken out of the host.
                    try { tab.View.Source = new HtmlWebViewSource { Html = "" }; } catch (Exception) { }
                    viewHost.Remove(tab.View);
                }
            }
        }
        groups.Remove(group);
    }

    private WebTab CreateTab(SchemaGroup group, string kunci)
    {
        var tab = new WebTab { Name = kunci };
        var tek = new Label { Text = TabTitle(kunci), FontSize = 10,
            FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        var cap = new Border
        {
            Content = tek,
            Padding = new Thickness(11, 5), StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(5) }
        };
        var ketuk = new TapGestureRecognizer();
        ketuk.Tapped += async (_, _) =>
        {
            // Only tabs of the group on screen react to taps.
            if (!ReferenceEquals(group, activeGroup)) return;
            await ShowTabAsync(tab).ConfigureAwait(true);
        };
        cap.GestureRecognizers.Add(ketuk);
        tab.Frame = cap;
        return tab;
    }

    // Nama berkas tanpa foldernya dan tanpa akhiran .pdf.
    private static string TabTitle(string path)
    {
        if (string.IsNullOrEmpty(path)) return "";
        int garis = path.LastIndexOf('/');
        // Only '/' separates folders, and a path ending in '/' is kept whole;
        // "docs/Board_Schematic.PDF" gives "Board_Schematic".
        var nama = garis >= 0 && garis + 1 < path.Length ? path.Substring(garis + 1) : path;
        if (nama.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) nama = nama.Substring(0, nama.Length - 4);
        return nama;
    }

    /// <summary>Menampilkan lembar <paramref name="tab"/>, menyiapkan WebView2-nya bila belum pernah.</summary>
    private async Task ShowTabAsync(WebTab? tab)
    {
        var group = activeGroup;
        // Tabs outside the active group are ignored, for example when a tap races with a switch of
        // group.
        if (tab is null || group is null || !group.Tabs.Contains(tab)) return;
        group.SelectedTab = tab;
        UpdateTabStyles();
        ShowMessage("");

        // The WebView is created on first show and stays in viewHost until its group is discarded
        // with kosongkan.
        if (tab.View is null)
        {
            tab.View = new WebView();
            tab.View.Navigated += (_, _) =>
            {
                // Busy is cleared only if this tab is still the one selected when its navigation
                // finishes.
                if (activeGroup != null && ReferenceEquals(tab, activeGroup.SelectedTab)) SetBusy(false, "");
            };
            tab.View.Navigating += OnNavigating;
            viewHost.Add(tab.View);
        }
        for (int i = 0; i < group.Tabs.Count; i++)
            if (group.Tabs[i].View is not null) group.Tabs[i].View!.IsVisible = ReferenceEquals(group.Tabs[i], tab);

        if (tab.Loaded) { SetBusy(false, ""); return; }
        // An earlier call is still preparing this tab; it shows the busy layer and leaves the
        // finishing to that call and the Navigated handler.
        if (tab.Loading) { SetBusy(true, Bahasa.Translate("Menyiapkan skema…")); return; }
        tab.Loading = true;

        try
        {
            SetBusy(true, Bahasa.Translate("Menyiapkan skema…"));
            var isi = SumberKonten.IsiSkema(group.Package, tab.Name);
            // Content is registered under "key|file name"; an empty address means registration
            // failed.
            var alamat = PenampilSkema.Daftarkan(group.Key + "|" + tab.Name, isi);
            var luput = "";
            // The checks short-circuit in order: registration, PenampilSkema.SiapkanAsync, then
            // the WebView2 core; any failure leaves luput empty.
            if (alamat.Length > 0 && await PenampilSkema.SiapkanAsync().ConfigureAwait(true)
                && await EnsureWebView2Async(tab).ConfigureAwait(true))
            {
                var skematik = TabTitle(tab.Name).IndexOf("schem", StringComparison.OrdinalIgnoreCase) >= 0;
                luput = PenampilSkema.Alamat(alamat, skematik, false);
            }

            // After the awaits the group may have been discarded, so a closed tab is not loaded.
            if (tab.Closed) return;
            var berlaku = activeGroup != null && ReferenceEquals(tab, activeGroup.SelectedTab);
            if (luput.Length == 0) { if (berlaku) ShowTabError(tab, Bahasa.Translate("Berkas skema ini tidak dapat dibuka.")); return; }

            // The source is assigned even if the user switched tabs meanwhile, so the page loads
            // in its hidden view.
            tab.View.Source = new UrlWebViewSource { Url = luput };
            tab.Loaded = true;
            alamat = null; luput = null;   // hanya dibutuhkan sampai alamatnya disusun
        }
        catch (Exception ex)
        {
            if (activeGroup != null && ReferenceEquals(tab, activeGroup.SelectedTab))
                ShowTabError(tab, $"{Bahasa.Translate("Skema tidak dapat dibuka: ")}{ex.Message}");
        }
        finally { tab.Loading = false; }
    }

    private void ShowTabError(WebTab tab, string pesan)
    {
        SetBusy(false, "");
        if (tab.View is not null) tab.View.IsVisible = false;
        ShowMessage(pesan);
    }

    private static async Task<bool> EnsureWebView2Async(WebTab tab)
    {
        if (tab.Initialized) return true;
        // Waits at most 40 × 50 ms = 2 s for the platform handler, stopping early if the tab is
        // closed.
        for (int percobaan = 0; percobaan < 40 && tab.View!.Handler == null && !tab.Closed; percobaan++)
            await Task.Delay(50).ConfigureAwait(true);

        var wv = tab.View!.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2;
        // Without a WebView2 platform view the tab cannot be prepared and the caller reports an
        // error.
        if (wv is null) return false;
        try
        {
            var tugas = wv.EnsureCoreWebView2Async().AsTask();
            // Initialisation is given 8 s; the timeout exception is caught below, so the method
            // returns false.
            if (await Task.WhenAny(tugas, Task.Delay(8000)).ConfigureAwait(true) != tugas)
                throw new TimeoutException("WebView2 did not initialise in time.");
            await tugas;

            // The virtual host maps to PenampilSkema.Akar with resource access allowed, so
            // addresses from PenampilSkema.Alamat can be served to this view.
            WebViewHardening.ApplySecuritySettings(wv.CoreWebView2);
            wv.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "valrorio-skema.local", PenampilSkema.Akar, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
            PenampilSkema.Layani(wv.CoreWebView2);
            // Set only after every setup step succeeds, so a partial failure is retried on the
            // next show.
            tab.Initialized = true;
        }
        catch (Exception) { }

        return tab.Initialized;
    }

    private void UpdateTabStyles()
    {
        if (activeGroup is null) return;
        for (int i = 0; i < activeGroup.Tabs.Count; i++)
        {
            // The selected tab uses the accent surface, stroke and text colors; the others use the
            // plain control colors.
            var terpilih = ReferenceEquals(activeGroup.Tabs[i], activeGroup.SelectedTab);
            var cap = activeGroup.Tabs[i].Frame!;
            cap.BackgroundColor = terpilih ? Theme.Current.AccentSurface : Theme.Current.Control;
            cap.Stroke = terpilih ? Theme.Current.Accent : Theme.Current.SurfaceStroke;
            if (cap.Content is Label tek)
                tek.TextColor = terpilih ? Theme.Current.AccentText : Theme.Current.TextMuted;
        }
    }

    /// <summary>Navigasi ke alamat kata dibatalkan dan dilaporkan sebagai kata yang diketuk.</summary>
    private void OnNavigating(object? pengirim, WebNavigatingEventArgs e)
    {
        var url = e.Url ?? "";
        // Word links are cancelled so the page never leaves. The tail is unescaped, so
        // "valrorio.local/kata/R%2012" reports "R 12". Malformed escapes are ignored.
        var k = url.IndexOf("valrorio.local/kata/", StringComparison.OrdinalIgnoreCase);
        // Any other navigation proceeds untouched.
        if (k < 0) return;
        e.Cancel = true;
        try
        {
            var kata = Uri.UnescapeDataString(url.Substring(k + "valrorio.local/kata/".Length));
            // An empty tail after the prefix is not reported.
            if (kata.Length > 0) KataDipilih?.Invoke(kata);
        }
        catch (Exception) { }
    }

    private void SetBusy(bool busy, string message)
    {
        busyLayer.IsVisible = busy;
        // The label text is only replaced when showing, so hiding keeps the last message.
        if (busy) busyLabel.Text = message;
    }

    /// <summary>
    /// Null counts as empty, and an empty message hides the label.
    /// </summary>
    private void ShowMessage(string message) { messageLabel.Text = message ?? ""; messageLabel.IsVisible = messageLabel.Text.Length > 0; }

    /// <summary>String sebagai literal JavaScript.</summary>
    private static string ToJsLiteral(string text)
    {
        text = text ?? "";
        var sb = new StringBuilder("'");
        for (int i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (ch == '\'' || ch == '\\') sb.Append('\\').Append(ch);
            else if (ch < 32) sb.Append("\\u").Append(((int)ch).ToString("X4"));
            else sb.Append(ch);
        }
        return sb.Append('\'').ToString();
    }

    private sealed class WebTab
    {
        /// <summary>
        /// The tab's caption border shown in the strip.
        /// </summary>
        public Border? Frame;
        public WebView? View;
        /// <summary>
        /// True once the page address has been assigned.
        /// </summary>
        public bool Loaded;
        public bool Initialized;   // pelayan skema terdaftar untuk WebView2 tab ini
        public bool Closed;        // tab sudah dibuang; penyiapan yang tertunda tidak memuatnya
        public bool Loading;       // sedang disiapkan
        /// <summary>
        /// The file path as listed by SumberKonten.DaftarSkema; TabTitle derives the caption from
        /// it.
        /// </summary>
        public string Name = "";
    }

    private sealed class SchemaGroup
    {
        /// <summary>
        /// Compared by reference in Pasang to decide whether the cached group still matches.
        /// </summary>
        public PaketPapan? Package;
        public string Key = "";
        public readonly List<WebTab> Tabs = new();
        public WebTab? SelectedTab;
    }
}
