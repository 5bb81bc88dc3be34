/*
 * Shows the KamusNet concept dictionary in three columns: a filterable list, a detail panel and an
 * embedded WebView book. Data is loaded from KamusNet in MuatData each time the page appears. If
 * it is not ready, a notice with a retry replaces the detail area. Otherwise BangunKelompok builds
 * one filter button per distinct group and Isi fills the list from the chosen group and the search
 * text. Picking a row calls TampilkanKonsep, which fills the detail panel and moves the book to
 * that concept. The first jump loads the book's full URL; later jumps, once the WebView has
 * navigated, only change location.hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Konsep = Valrorio.Lite.App.Analysis.KamusNet.Konsep;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// KAMUS NETNAME — kamus konsep interkoneksi boardview on the device,
/// dikelompokkan per kelompok (tombol filter di baris kedua).
/// Search on-device: nama/id, sub-tipe, atau keluhan client.
///
/// Tap a concept for the full detail panel; the reference book on the
/// right jumps to the same concept.
///
/// Layout: a toolbar, a row of group filters, then the main content —
/// the list left, the detail (its own scroll) middle, the book right.
///
/// If the data failed to load (KamusNet.Masalah) the page shows a
/// notice with a retry — never a fake "no results".
/// </summary>
public sealed class KamusNetnamePage : ContentPage
{
    /// <summary>
    /// Key passed to EdukasiPage to look up or prepare the book shown in the right column.
    /// </summary>
    private const string BukuKamus = "BUKU-KAMUS";
    /// <summary>
    /// Fixed widths of the list and detail columns; the book column takes whatever width is left.
    /// </summary>
    private const double C1Kontak = 360, C4Kontak = 460;

    private readonly Entry _cari;
    private readonly Label _hasil;
    private readonly HorizontalStackLayout _gallery;
    private readonly CollectionView _daftar;
    private readonly ScrollView _kartu;
    private readonly WebView _jelajah;   // right column: the reference book
    /// <summary>
    /// Stays null until a book path is found, then reused by every later jump.
    /// </summary>
    private string? _bukuFile;            // cached ENTRY path (BUKU-KAMUS)
    /// <summary>
    /// Set by the WebView's Navigated handler and never reset; it switches LompatLand from loading
    /// a full URL to changing only the hash.
    /// </summary>
    private bool _bukuSiapKulit;

    /// <summary>
    /// Replaced on every MuatData call, and left empty when KamusNet is not ready.
    /// </summary>
    private List<Konsep> _semua = new List<Konsep>();
    /// <summary>
    /// Distinct group names in first-seen order; concepts without a group are stored under "".
    /// </summary>
    private readonly List<string> _kelompok = new List<string>();
    /// <summary>
    /// Null means no group filter, which is the SEMUA button.
    /// </summary>
    private string? _pilihKelompok;
    private Button? _tombolSemua;
    /// <summary>
    /// Keyed by the same strings as _kelompok, so "" holds the button for concepts without a group.
    /// </summary>
    private readonly Dictionary<string, Button> _tombolKlp =
        new Dictionary<string, Button>(StringComparer.Ordinal);

    /// <summary>
    /// Runs EdukasiPage's static setup before any instance of this page asks it for book paths.
    /// </summary>
    static KamusNetnamePage()
    {
        EdukasiPage.EnsureStaticInit();
    }

    public KamusNetnamePage()
    {
        // The controls are created before BuatKonten because it configures and places these same
        // instances.
        _cari = new Entry();
        _hasil = new Label();
        _gallery = new HorizontalStackLayout { Spacing = 6 };
        _daftar = new CollectionView();
        _kartu = new ScrollView();
        _jelajah = new WebView();
        Title = "Kamus Netname";
        BackgroundColor = Theme.Current.PageBg;
        _daftar.SelectionMode = SelectionMode.Single;
        // Bindings use ConceptItem property names as strings, so renaming a property there
        // silently breaks the row.
        _daftar.ItemTemplate = new DataTemplate(() =>
        {
            var warna = new BoxView { WidthRequest = 10, HeightRequest = 10, CornerRadius = 3,
                VerticalOptions = LayoutOptions.Center };
            warna.SetBinding(BoxView.ColorProperty, nameof(ConceptItem.Warna));
            var nama = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Current.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation };
            nama.SetBinding(Label.TextProperty, nameof(ConceptItem.Nama));
            var keluhan = new Label { FontSize = 10, TextColor = Theme.Current.WarnAccent,
                LineBreakMode = LineBreakMode.TailTruncation };
            keluhan.SetBinding(Label.TextProperty, nameof(ConceptItem.Keluhan));
            // Hides the complaint line when Rangkum produced no labels, so the row has no empty
            // second line.
            keluhan.SetBinding(IsVisibleProperty, nameof(ConceptItem.AdaKeluhan));
            var teks = new VerticalStackLayout { Spacing = 2 };
            teks.Add(nama); teks.Add(keluhan);
            var grid = new Grid
            {
                ColumnSpacing = 8, Padding = new Thickness(12, 8),
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(14) },
                    new ColumnDefinition { Width = GridLength.Star },
                }
            };
            grid.Add(warna, 0, 0); grid.Add(teks, 1, 0);
            return grid;
        });
        _daftar.SelectionChanged += DaftarDipilih;
        _daftar.BackgroundColor = Theme.Current.Surface;
        // Only the layout is built here; the list stays empty until OnAppearing loads data.
        Content = BuatKonten();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Reloads on every appearance, which rebuilds the group buttons but keeps the chosen group
        // and the search text.
        MuatData();
    }

    /// <summary>
    /// Konten utama: toolbar, baris filter kelompok, lalu tiga kolom
    /// berdampingan. Kiri: daftar. Tengah: detail. Kanan: buku.
    /// </summary>
    private View BuatKonten()
    {
        var kembali = new Button
        {
            Text = "◀  " + Bahasa.Translate("MENU"),
            FontSize = 11, FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.5, HeightRequest = 34, CornerRadius = 4,
            Padding = new Thickness(10, 0), Margin = new Thickness(0, 0, 10, 0),
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Theme.Current.ControlQuiet,
            TextColor = Theme.Current.TextSecondary
        };
        kembali.Clicked += (s, e) => AppShell.KembaliKePilihan();
        var judul = new Label
        {
            Text = "KAMUS NETNAME",
            FontSize = 14, FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.5, TextColor = Theme.Current.TextPrimary,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        _cari.Placeholder = Bahasa.Translate("Cari netname atau konsep (contoh: PWRKEY, tombol power)…");
        _cari.FontSize = 13;
        _cari.HeightRequest = 38;
        _cari.HorizontalOptions = LayoutOptions.Fill;
        _cari.TextColor = Theme.Current.TextPrimary;
        _cari.PlaceholderColor = Theme.Current.TextDim;
        _cari.BackgroundColor = Theme.Current.Control;
        // Every keystroke refilters all of _semua; there is no debounce.
        _cari.TextChanged += CariBerubah;
        _hasil.FontSize = 12;
        _hasil.TextColor = Theme.Current.TextDim;
        _hasil.VerticalOptions = LayoutOptions.Center;
        _hasil.Margin = new Thickness(10, 0, 0, 0);
        var cari = new Grid
        {
            BackgroundColor = Theme.Current.Surface, Padding = new Thickness(10, 6),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }, new ColumnDefinition { Width = GridLength.Auto },
            }
        };
        cari.Add(kembali, 0, 0); cari.Add(judul, 1, 0); cari.Add(_cari, 2, 0); cari.Add(_hasil, 3, 0);

        // Second row: group filter buttons under search.
        var strip = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            Content = _gallery,
            BackgroundColor = Theme.Current.PageBg,
            Padding = new Thickness(10, 6)
        };
        _kartu.BackgroundColor = Theme.Current.PageBg;
        _kartu.Content = KartuKosong();
        _jelajah.BackgroundColor = Theme.Current.PageBg;
        _jelajah.AutomationId = "valrorio-edukasi";
        // Keeps the book's own navigation inside the WebView and sends other links to the system
        // browser.
        _jelajah.Navigating += (s, e) =>
        {
            // Internal: file:/ and about: stay; other URLs are external links
            // — cancel in-WebView and open in the system browser.
            var url = e?.Url ?? "";
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return;
            if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
            // Every other scheme is cancelled; only URLs starting with "http" go on to the
            // launcher, and the rest are dropped.
            e!.Cancel = true;
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Fire-and-forget; a synchronous failure from the launcher is swallowed so
                // navigation handling never throws.
                try { _ = Launcher.OpenAsync(url); } catch { }
            }
        };
        // After the book has loaded once, later jumps only change the hash;
        // the side panel of the book is closed and its toggle hidden.
        _jelajah.Navigated += (s, e) =>
        {
            // Runs after each completed navigation, so from the first load onward LompatLand only
            // sets the hash.
            _bukuSiapKulit = true;
            try { _ = _jelajah.EvaluateJavaScriptAsync("(function(){document.body.classList.add('samping-tutup');var t=document.getElementById('tombol-samping');if(t)t.style.display='none';})()"); }
            catch { }
        };

        // The 1-unit column spacing over the SurfaceStroke background draws the dividers between
        // the three panes.
        var tiga = new Grid
        {
            ColumnSpacing = 1,
            BackgroundColor = Theme.Current.SurfaceStroke,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(C1Kontak) },
                new ColumnDefinition { Width = new GridLength(C4Kontak) },
                new ColumnDefinition { Width = GridLength.Star },
            }
        };
        tiga.Add(_daftar, 0, 0);
        tiga.Add(_kartu, 1, 0);
        tiga.Add(_jelajah, 2, 0);

        var halaman = new Grid
        {
            RowSpacing = 1,
            BackgroundColor = Theme.Current.SurfaceStroke,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },   // group filters
                new RowDefinition { Height = GridLength.Star },
            }
        };
        halaman.Add(cari, 0, 0);
        halaman.Add(strip, 0, 1);
        halaman.Add(tiga, 0, 2);
        return halaman;
    }

    private void DaftarDipilih(object? sender, SelectionChangedEventArgs e)
    {
        // A cleared selection gives no ConceptItem, so the detail panel keeps the last concept
        // shown.
        if (_daftar.SelectedItem is ConceptItem r) TampilkanKonsep(r.Konsep);
    }

    private void MuatData()
    {
        var siap = KamusNet.Siap();
        // A fresh copy of KamusNet.Semua(), so filtering here never touches KamusNet's own
        // collection.
        _semua = siap ? new List<Konsep>(KamusNet.Semua()) : new List<Konsep>();
        if (!siap)
        {
            // Group buttons are removed when data is missing, so no filter points at a list that
            // is not loaded.
            _gallery.Children.Clear();
            TampilkanMasalah();
            return;
        }
        BangunKelompok();
        Isi();
    }

    private void BangunKelompok()
    {
        // All three collections are cleared so a repeated load does not add duplicate buttons.
        _gallery.Children.Clear();
        _tombolKlp.Clear();
        _kelompok.Clear();
        foreach (var k in _semua)
        {
            // Example: groups "A", null, "A", "B" give _kelompok ["A", "", "B"] and the buttons
            // SEMUA, A, LAINNYA, B.
            var kel = k.Kelompok ?? "";
            if (!_kelompok.Contains(kel)) _kelompok.Add(kel);
        }
        // The SEMUA button carries a null group, which clears the filter; it is not stored in
        // _tombolKlp.
        _tombolSemua = BuatTombolKelompok(Bahasa.Translate("SEMUA"), null);
        _gallery.Children.Add(_tombolSemua);
        foreach (var kel in _kelompok)
        {
            var tombol = BuatTombolKelompok(Kelompokku(kel), kel);
            _tombolKlp[kel] = tombol;
            _gallery.Children.Add(tombol);
        }
        TandaiKelompok();
    }

    private Button BuatTombolKelompok(string teks, string? kelompok)
    {
        var tombol = new Button
        {
            Text = teks, FontSize = 12, Padding = new Thickness(12, 4),
            MinimumHeightRequest = 32, CornerRadius = 16,
            BackgroundColor = Theme.Current.ControlQuiet,
            TextColor = Theme.Current.TextSecondary
        };
        tombol.Clicked += (s, e) =>
        {
            // The search text is kept; only the group filter changes before the list is refilled.
            _pilihKelompok = kelompok;
            TandaiKelompok();
            Isi();
        };
        return tombol;
    }

    private void TandaiKelompok()
    {
        // Exactly one button is highlighted: SEMUA when no group is chosen, otherwise the button
        // whose key matches ordinally.
        Tandai(_tombolSemua, _pilihKelompok == null);
        foreach (var pasangan in _tombolKlp)
            Tandai(pasangan.Value, _pilihKelompok != null
                && string.Equals(pasangan.Key, _pilihKelompok, StringComparison.Ordinal));
    }

    private static void Tandai(Button? tombol, bool aktif)
    {
        if (tombol == null) return;
        tombol.BackgroundColor = aktif ? Theme.Current.Accent : Theme.Current.ControlQuiet;
        tombol.TextColor = aktif ? Colors.White : Theme.Current.TextSecondary;
    }

    private void Isi()
    {
        // A blank or whitespace-only query applies no text filter, so the list shows the whole
        // chosen group.
        var q = (_cari.Text ?? "").Trim();
        IEnumerable<Konsep> daftar = _semua;
        if (_pilihKelompok != null)
            daftar = daftar.Where(k => string.Equals(k.Kelompok ?? "", _pilihKelompok, StringComparison.Ordinal));
        if (q.Length > 0)
            daftar = daftar.Where(k => Cocok(k, q));
        // A new list is assigned each time, and the count label shows rows after both filters,
        // e.g. "12 konsep".
        var hasil = daftar.Select(Rangkum).ToList();
        _daftar.ItemsSource = hasil;
        _hasil.Text = hasil.Count.ToString() + " " + Bahasa.Translate("konsep");
    }

    // One list row: the concept, its display name, group colour and
    // up to three complaint labels.
    private sealed class ConceptItem
    {
        public Konsep Konsep { get; set; } = null!;
        public string Nama { get; set; } = "";
        public Color Warna { get; set; } = null!;
        public string Keluhan { get; set; } = "";
        public bool AdaKeluhan { get; set; }
    }

    private static ConceptItem Rangkum(Konsep konsep)
    {
        // At most three complaint labels are shown; for complaints a, b, c, d the row shows the
        // labels of a, b and c joined by " · ".
        var keluhan = string.Join(" · ", (konsep.Keluhan ?? new List<string>())
            .Take(3).Select(KamusNet.LabelKeluhan));
        return new ConceptItem
        {
            Konsep = konsep,
            Nama = NamaPanjang(konsep),
            Warna = Color.FromArgb(KamusNet.WarnaKelompok(konsep.Kelompok)),
            Keluhan = keluhan,
            AdaKeluhan = keluhan.Length > 0,
        };
    }

    private void CariBerubah(object? sender, TextChangedEventArgs e) => Isi();

    private static bool Cocok(Konsep k, string q)
    {
        // Matches case-insensitively by upper-casing both sides; id, localized name and sub-type
        // are checked first, then KamusNet.Cocok gets the query as typed.
        var up = q.ToUpperInvariant();
        if (!string.IsNullOrEmpty(k.Id) && k.Id.ToUpperInvariant().Contains(up)) return true;
        var nama = k.LocalText.Nama;
        if (!string.IsNullOrEmpty(nama) && nama.ToUpperInvariant().Contains(up)) return true;
        if (!string.IsNullOrEmpty(k.SubT) && k.SubT.ToUpperInvariant().Contains(up)) return true;
        return KamusNet.Cocok(k, q);
    }

    /// <summary>
    /// Detail panel (scrollable), then the book jumps to #/konsep/&lt;id&gt;.
    /// </summary>
    private void TampilkanKonsep(Konsep konsep)
    {
        if (konsep == null) return;
        // The detail content is replaced wholesale, which also removes an earlier error notice.
        _kartu.Content = InfoNet.PanelKonsep(konsep, true);
        LompatLand(konsep.Id);
    }

    /// <summary>
    /// Land by hash. Once the book has loaded, only location.hash changes;
    /// before that the full URL (language, theme, hash) is loaded.
    /// </summary>
    private async void LompatLand(string id)
    {
        // An async void method: the catch below is the only thing stopping a failure from
        // escaping. An empty id leaves the book where it is.
        if (string.IsNullOrEmpty(id)) return;
        try
        {
            // The path is found in this order: the cached value, GetBookIndexUrl, then
            // PrepareBookAsync. If all fail, nothing is cached and the next jump tries again.
            if (_bukuFile == null)
            {
                _bukuFile = EdukasiPage.GetBookIndexUrl(BukuKamus);
                if (_bukuFile == null)
                {
                    var halaman = (await EdukasiPage.PrepareBookAsync(BukuKamus, null)).Item1;
                    if (halaman == null) return;
                    _bukuFile = halaman;
                }
            }
            // The id is URL-escaped, e.g. "PWR KEY" becomes "#/konsep/PWR%20KEY".
            var hash = "#/konsep/" + Uri.EscapeDataString(id);
            if (_bukuSiapKulit)
            {
                // The WebView is updated on the main thread because the await above may resume on
                // another thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // Only the hash changes, so the book does not reload and keeps the language
                    // and theme from its first load.
                    _ = _jelajah.EvaluateJavaScriptAsync("location.hash='" + hash + "'");
                });
            }
            else
            {
                // Example first load: the book path + "?app=1&lang=id&tema=light#/konsep/PWRKEY"
                // when the language is not English and the light theme is on.
                var url = _bukuFile + "?app=1&lang=" + (Bahasa.Inggris ? "en" : "id")
                    + (Theme.BidangTerang ? "&tema=light" : "") + hash;
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _jelajah.Source = new UrlWebViewSource { Url = url };
                });
            }
        }
        catch { }
    }

    private View KartuKosong() => new Label
    {
        Text = Bahasa.Translate("Pilih konsep untuk melihat detailnya."),
        FontSize = 12, TextColor = Theme.Current.TextDim,
        HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
        Margin = new Thickness(16)
    };

    private void TampilkanMasalah()
    {
        // Clears the list so rows from an earlier successful load do not sit beside the error
        // notice.
        _daftar.ItemsSource = null;
        var aturUlang = new Button
        {
            Text = Bahasa.Translate("COBA LAGI"), FontSize = 11, CornerRadius = 4,
            BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextSecondary
        };
        // Lupakan runs before MuatData so the retry does not reuse KamusNet's earlier failed
        // result.
        aturUlang.Clicked += (s, e) => { KamusNet.Lupakan(); MuatData(); };
        var masalah = new VerticalStackLayout
        {
            Spacing = 10, Padding = new Thickness(16),
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            Children =
            {
                new Label { Text = KamusNet.Masalah, FontSize = 12, TextColor = Theme.Current.WarnAccent,
                    HorizontalTextAlignment = TextAlignment.Center },
                aturUlang
            }
        };
        // The count is blanked because no list is shown.
        _hasil.Text = "";
        _kartu.Content = masalah;   // detail area hosts the error notice
    }

    private static string NamaPanjang(Konsep k)
    {
        var nama = k.LocalText.Nama;
        // Falls back to the id when there is no localized name, so a row is never blank for a
        // concept with an id.
        return string.IsNullOrEmpty(nama) ? k.Id : nama;
    }

    /// <summary>
    /// Group buttons for concepts without a group are labelled LAINNYA, and the label is not passed
    /// through Bahasa.Translate.
    /// </summary>
    private static string Kelompokku(string? kel) =>
        string.IsNullOrEmpty(kel) ? "LAINNYA" : kel!;
}
