/*
 * Builds a floating report panel over a root grid from three parts: a title row with a close
 * button, a strip of equally wide tab buttons when two or more tab names are given, and a content
 * cell where each tab's HTML appears in its own WebView, created when first needed. Isi stores the
 * pages for each tab and picks the active tab. TampilkanTabAktif swaps WebViews and reloads only
 * HTML that changed, and PerbaruiTombolTab restyles the strip from which pages exist. Closing only
 * hides the panel, so BukaLagi can show the last result again while PernahTampil is true. Dragging
 * the title moves the panel inside the root grid until Labuhkan docks it, and links under the
 * local address are handed to Lapor instead of being followed.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace Valrorio.Lite.App.Controls;

/// <summary>Jendela laporan yang melayang. Isinya halaman HTML, satu per tab. Tombol ✕
/// menutup; menutup hanya menyembunyikan, jadi buka lagi menampilkan hasil terakhir.
/// Jendela digerakkan dengan menyeret judulnya.</summary>
public sealed class JendelaLaporan : Border
{
    /// <summary>
    /// Holds the empty-page label and every tab's WebView in one cell, so visibility alone decides
    /// which one is seen.
    /// </summary>
    private readonly Grid wadahIsi;
    private readonly Label labelJudul;
    /// <summary>
    /// Root grid the panel is added to by Pasang; its size also limits how far dragging can move
    /// the panel.
    /// </summary>
    private readonly Grid akar;
    private Grid barisJudul;
    /// <summary>
    /// Set by the first Labuhkan call, so docking happens only once.
    /// </summary>
    private bool sudahBerlabuh;
    private readonly string[] namaTab;
    private readonly WebView[] tampilan;
    /// <summary>
    /// Latest HTML for each tab from Isi; a null or empty entry means the tab has no page and its
    /// button is disabled.
    /// </summary>
    private readonly string?[] halaman;
    /// <summary>
    /// HTML last assigned to each tab's WebView, compared against new pages to skip reloading
    /// identical content.
    /// </summary>
    private readonly string?[] halamanTermuat;
    private readonly Label labelKosong;
    private int tabAktif;
    private const double TinggiDeretanTab = 26;
    /// <summary>
    /// Links starting with this prefix are intercepted by SaatMenavigasi instead of being loaded.
    /// </summary>
    private const string AlamatLokal = "https://valrorio.local/";

    public JendelaLaporan(Grid gridAkar, string namaJendela, params string[] tab)
        : this(gridAkar, namaJendela, LebarBawaan, TinggiBawaan, tab) { }

    /// <param name="tab">Tab judul yang ditampilkan di jalur tab di bawah judul jendela,
    /// dengan urutan yang sama dengan halaman HTML untuk <see cref="Isi"/>.</param>
    public JendelaLaporan(Grid gridAkar, string namaJendela, double lebar, double tinggi, params string[] tab)
    {
        akar = gridAkar;
        // With no tab names a single unnamed tab is used, so every per-tab array has at least one
        // slot and no tab strip is built.
        string[] l = tab is { Length: > 0 } ? tab : new[] { "" };
        namaTab = l;
        tampilan = new WebView[l.Length];
        halaman = new string?[l.Length];
        halamanTermuat = new string?[l.Length];

        labelJudul = new Label
        {
            Text = namaJendela,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1,
            TextColor = Theme.Current.Accent,
            VerticalOptions = LayoutOptions.Center,
        };

        Button tutup = new()
        {
            Text = "✕",
            FontSize = 12,
            Padding = new Thickness(8, 2),
            MinimumWidthRequest = 32,
            BackgroundColor = Theme.Current.ControlQuiet,
            TextColor = Theme.Current.TextPrimary,
        };
        tutup.Clicked += TutupDiklik;

        barisJudul = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(10, 4),
            BackgroundColor = Theme.Current.Control,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        barisJudul.Add(labelJudul, 0, 0);
        barisJudul.Add(tutup, 1, 0);

        // Jendela digeser lewat TranslationX/TranslationY dengan menyeret baris judulnya.
        PanGestureRecognizer seret = new();
        seret.PanUpdated += SaatDiseret;
        this.barisJudul.GestureRecognizers.Add(seret);

        // Deretan tombol tab, satu kolom sama lebar per tab.
        Grid? deretan = null;
        // The strip exists only for two or more tabs; otherwise tombolTab stays null.
        if (l.Length > 1)
        {
            tombolTab = new Button[l.Length];
            deretan = new Grid
            {
                ColumnSpacing = 1,
                HeightRequest = TinggiDeretanTab,
                BackgroundColor = Theme.Current.ControlQuiet,
            };
            for (int i = 0; i < l.Length; i++)
            {
                // Copies the loop variable, because a lambda capturing i itself would see its
                // final value after the loop ends.
                int no = i;
                deretan.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                Button kol = new()
                {
                    Text = l[i],
                    FontSize = 10,
                    FontAttributes = FontAttributes.Bold,
                    CharacterSpacing = 1,
                    Padding = new Thickness(0),
                    CornerRadius = 0,
                    BorderWidth = 0,
                };
                kol.Clicked += (_, _) => PilihTab(no);
                tombolTab[i] = kol;
                deretan.Add(kol, i, 0);
            }
        }

        wadahIsi = new Grid();
        Label kep = new() { FontSize = 12, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
            Padding = new Thickness(24), TextColor = Theme.Current.TextMuted, IsVisible = false };
        labelKosong = kep;
        wadahIsi.Add(labelKosong);

        Grid isiJendela = new();
        isiJendela.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        isiJendela.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        isiJendela.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        isiJendela.Add(this.barisJudul, 0, 0);
        if (deretan != null) { isiJendela.Add(deretan, 0, 1); }
        isiJendela.Add(wadahIsi, 0, 2);

        Stroke = new SolidColorBrush(Theme.Current.AccentStroke);
        StrokeThickness = 1;
        BackgroundColor = LatarJendela;
        StrokeShape = new RoundRectangle { CornerRadius = 8 };
        Content = isiJendela;
        IsVisible = false;
        WidthRequest = lebar;
        // The strip's height is added on top of the requested content height, e.g. the default 380
        // becomes 406 when tabs are shown.
        HeightRequest = tinggi + (deretan != null ? TinggiDeretanTab : 0);
        HorizontalOptions = LayoutOptions.Start;
        VerticalOptions = LayoutOptions.Start;
        // With Start alignment these translations offset the panel from the root's top-left
        // corner, and dragging starts from this position.
        TranslationX = 24;
        TranslationY = 24;
        // Styles the tab buttons before any page exists, so all of them start disabled.
        PerbaruiTombolTab();
    }

    /// <summary>
    /// Switches from floating to docked: the panel fills its cell, HeightRequest -1 drops the fixed
    /// height, the offset and rounded corners go, and clearing the title's gestures stops further
    /// dragging.
    /// </summary>
    public void Labuhkan(double lebar)
    {
        if (sudahBerlabuh) return;
        sudahBerlabuh = true;
        WidthRequest = lebar;
        HeightRequest = -1;
        HorizontalOptions = LayoutOptions.Fill;
        VerticalOptions = LayoutOptions.Fill;
        TranslationX = 0;
        TranslationY = 0;
        StrokeShape = new RoundRectangle { CornerRadius = 0 };
        barisJudul?.GestureRecognizers.Clear();
    }

    public const double LebarBawaan = 620;
    public const double TinggiBawaan = 380;
    /// <summary>
    /// Recomputed from the current theme on each access as the surface colour at 85% opacity.
    /// </summary>
    private static Microsoft.Maui.Graphics.Color LatarJendela => Theme.Current.Surface.WithAlpha(0.85f);

    public void Pasang(int kolom, int baris) => akar.Add(this, kolom, baris);

    /// <summary>
    /// Becomes true once Isi receives at least one non-empty page and false when a later Isi gets
    /// none; BukaLagi reopens the panel only while it is true.
    /// </summary>
    public bool PernahTampil { get; private set; }

    /// <summary>
    /// Wraps one page as a one-element array, so it fills tab 0 and leaves any other tabs empty.
    /// </summary>
    public void Tampilkan(string html, string keterangan) => Tampilkan(new[] { html }, keterangan);

    /// <summary>Menampilkan laporan setelah Isi; bila tak ada satu pun isinya, jendela
    /// ini disembunyikan saja.</summary>
    public void Tampilkan(string?[] html, string keterangan)
    {
        if (Isi(html, keterangan)) IsVisible = true;
    }

    /// <summary>Mengisi jendela tanpa menampilkannya.</summary>
    public bool Isi(string?[] html, string keterangan)
    {
        bool pernahAda = false;
        for (int i = 0; i < halaman.Length; i++)
        {
            // Pages are matched to tabs by position: extra entries are ignored and missing ones
            // clear their tab, e.g. three tabs given {"a", null} leave only tab 0 filled. A null
            // array clears every tab.
            halaman[i] = html != null && i < html.Length ? html[i] : null;
            if (!string.IsNullOrEmpty(halaman[i])) pernahAda = true;
        }
        if (!pernahAda)
        {
            PernahTampil = false;
            IsVisible = false;
            return false;
        }
        PernahTampil = true;
        // An empty caption keeps the previous title.
        if (!string.IsNullOrEmpty(keterangan)) labelJudul.Text = keterangan;
        // The active tab is kept while it still has a page; otherwise the first filled tab is
        // chosen, e.g. active tab 1 with pages {a, "", c} moves to tab 0.
        if (string.IsNullOrEmpty(halaman[tabAktif]))
        {
            for (int i = 0; i < halaman.Length; i++)
                if (!string.IsNullOrEmpty(halaman[i])) { tabAktif = i; break; }
        }
        TampilkanTabAktif();
        return true;
    }

    public void PilihTab(int nomor)
    {
        // Casting to uint turns a negative number into a very large one, so a single comparison
        // rejects both negative and too-large indexes.
        if ((uint)nomor >= (uint)halaman.Length) return;
        // A tab without a page cannot be selected, which matches its disabled button.
        if (string.IsNullOrEmpty(halaman[nomor])) return;
        tabAktif = nomor;
        TampilkanTabAktif();
    }

    private void TampilkanTabAktif()
    {
        // Hides every WebView except the active tab's; tabs that were never shown have no WebView
        // yet.
        for (int i = 0; i < tampilan.Length; i++)
            if (tampilan[i] != null) tampilan[i].IsVisible = i == tabAktif;
        string? isi = halaman[tabAktif];
        if (string.IsNullOrEmpty(isi))
        {
            // Names the active tab in the message when there are several tabs, otherwise uses a
            // generic text.
            labelKosong.Text = namaTab.Length > 1
                ? "Section " + namaTab[tabAktif] + " was not included in this result."
                : "There is no page to show.";
            labelKosong.IsVisible = true;
            PerbaruiTombolTab();
            return;
        }
        labelKosong.IsVisible = false;
        // A tab's WebView is created the first time that tab has a page to show, gets the link
        // interceptor, and sits over the empty label in the same cell.
        if (tampilan[tabAktif] == null)
        {
            tampilan[tabAktif] = new WebView { BackgroundColor = Theme.Current.Surface };
            tampilan[tabAktif].Navigating += SaatMenavigasi;
            wadahIsi.Add(tampilan[tabAktif]);
        }
        // Menyetel Source selalu memuat ulang halamannya, maka isi yang sama dengan yang
        // terakhir dimuat dilewati saja.
        if (!string.Equals(halamanTermuat[tabAktif], isi, StringComparison.Ordinal))
        {
            tampilan[tabAktif].Source = new HtmlWebViewSource { Html = isi };
            halamanTermuat[tabAktif] = isi;
        }
        tampilan[tabAktif].IsVisible = true;
        PerbaruiTombolTab();
    }

    /// <summary>Dipicu bila halaman laporan membuka tautan di bawah alamat lokal;
    /// navigasinya dibatalkan dan sisa jalurnya diteruskan.</summary>
    public event Action<string>? Lapor;

    private void SaatMenavigasi(object? sender, WebNavigatingEventArgs e)
    {
        string jalur = e?.Url ?? "";
        // Only URLs beginning with the local address, compared ignoring case, are taken over; any
        // other URL loads normally.
        if (!jalur.StartsWith(AlamatLokal, StringComparison.OrdinalIgnoreCase)) return;
        e!.Cancel = true;
        Lapor?.Invoke(jalur.Substring(AlamatLokal.Length));
    }

    /// <summary>
    /// Null when the panel has a single tab, which makes PerbaruiTombolTab return at once.
    /// </summary>
    private readonly Button[]? tombolTab;

    private void PerbaruiTombolTab()
    {
        if (tombolTab is null) return;
        for (int i = 0; i < tombolTab.Length; i++)
        {
            // A tab without a page is disabled with ghost text; only the active tab that has a
            // page gets the selected background and accent text.
            bool ada = !string.IsNullOrEmpty(halaman[i]);
            bool terpilih = i == tabAktif && ada;
            tombolTab[i].IsEnabled = ada;
            tombolTab[i].BackgroundColor = terpilih ? Theme.Current.Selected : Theme.Current.ControlQuiet;
            tombolTab[i].TextColor = !ada ? Theme.Current.TextGhost
                : terpilih ? Theme.Current.Accent : Theme.Current.TextMuted;
        }
    }

    /// <summary>
    /// Hides the panel the same way the close button does, keeping the pages and PernahTampil so
    /// BukaLagi still works.
    /// </summary>
    public void Tutup() => IsVisible = false;

    /// <summary>
    /// Translation at the start of a drag; while the drag runs, the gesture's total offset is added
    /// to these values.
    /// </summary>
    private double awalX;
    private double awalY;

    /// <summary>Tampilkan laporan kali yang lalu bila ada.</summary>
    public void BukaLagi()
    {
        if (!PernahTampil) return;
        IsVisible = true;
    }

    /// <summary>Laporan mesti dapat ditampilkan lagi untuk hasil yang sama tanpa
    /// menghitung ulang: ia cuma disembunyikan. Buka lagi menampilkan isi terakhir.</summary>
    private void TutupDiklik(object? sender, EventArgs e)
    {
        IsVisible = false;
    }

    /// <summary>Menggeser jendela selama judulnya diseret, dibatasi di dalam grid akar.</summary>
    private void SaatDiseret(object? sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                awalX = TranslationX;
                awalY = TranslationY;
                break;
            case GestureStatus.Running:
                // The left edge can go no further than 120 units before the root's right side and
                // the top no lower than 40 above its bottom, so part of the panel stays in reach.
                // Math.Max keeps each bound non-negative, since Math.Clamp throws when the maximum
                // is below the minimum. A 1000×600 root gives X in 0..880 and Y in 0..560.
                double lb = Math.Max(0, akar.Width - 120);
                double tb = Math.Max(0, akar.Height - 40);
                TranslationX = Math.Clamp(awalX + e.TotalX, 0, lb);
                TranslationY = Math.Clamp(awalY + e.TotalY, 0, tb);
                break;
        }
    }
}
