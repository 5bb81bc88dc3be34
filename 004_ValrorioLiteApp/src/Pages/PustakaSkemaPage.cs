/*
 * Lists catalog boards that meet the Skema condition, or the Buku condition in book mode, as
 * buttons in a fixed-width sidebar, and shows the chosen board's Skema package in the viewer on
 * the right. The list is rebuilt from KatalogPapan each time the page appears. A catalog problem
 * message takes priority over the board count. Clicking a board starts a download through
 * SumberKonten.Layanan. Each click cancels the previous token and records its own key, so a
 * download from an earlier click is discarded when it finishes and does not reach the viewer.
 */
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Pustaka SKEMA — semua papan katalog yang bertanda Skema, termasuk yang tanpa boardview.
/// Dalam mode buku (<c>inBook</c>) yang didaftar papan bertanda Buku: manual servis &amp; PDF
/// diagram blok. Berkasnya diambil dari kelompok paket Skema papan itu dan ditampilkan
/// <see cref="SkemaLihat"/> (PDF.js lewat <see cref="Services.PenampilSkema"/>).
/// </summary>
public class PustakaSkemaPage : ContentPage
{
    /// <summary>
    /// Set once in the constructor; it decides both the title and which SyaratPapan the list is
    /// filtered by.
    /// </summary>
    private readonly bool _buku;
    private readonly VerticalStackLayout _daftar = new() { Spacing = 2 };
    private readonly Label _pesan = new();
    private readonly SkemaLihat _lihat = new();
    /// <summary>
    /// _batal and _kunciMinta together track the newest download: the token lets an older one be
    /// cancelled, and the key lets a late result be recognised even if cancellation was not
    /// observed.
    /// </summary>
    private CancellationTokenSource? _batal;
    private string _kunciMinta = "";

    public PustakaSkemaPage(bool inBook = false)
    {
        _buku = inBook;
        Title = inBook ? "Official Book" : "Schematics";
        BackgroundColor = Theme.Current.PageBg;

        var judul = new Label
        {
            Text = inBook ? "OFFICIAL BOOK" : "SCHEMATICS", FontSize = 13, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.TextPrimary, Margin = new Thickness(10, 8, 10, 2)
        };
        _pesan.FontSize = 11; _pesan.TextColor = Theme.Current.TextMuted; _pesan.Margin = new Thickness(10, 0, 10, 6);
        var menu = new Button
        {
            Text = "◀  MENU", FontSize = 11, FontAttributes = FontAttributes.Bold, HeightRequest = 30, CornerRadius = 4,
            BackgroundColor = Theme.Current.ControlQuiet, TextColor = Theme.Current.TextSecondary, Margin = new Thickness(8)
        };
        menu.Clicked += (_, _) => AppShell.KembaliKePilihan();

        var bilah = new Grid { WidthRequest = 260, BackgroundColor = Theme.Current.Surface };
        bilah.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // judul
        bilah.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // pesan
        bilah.RowDefinitions.Add(new RowDefinition(GridLength.Star));   // daftar papan
        bilah.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // tombol MENU
        bilah.Add(judul, 0, 0);
        bilah.Add(_pesan, 0, 1);
        bilah.Add(new ScrollView { Content = _daftar }, 0, 2);
        bilah.Add(menu, 0, 3);

        var akar = new Grid();
        // An Auto first column lets the 260-wide sidebar keep its width while the viewer takes all
        // remaining space.
        akar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        akar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        akar.Add(bilah, 0, 0);
        akar.Add(_lihat, 1, 0);
        Content = akar;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Rebuilding here, not only in the constructor, picks up catalog changes each time the
        // page returns to view.
        IsiDaftar();
    }

    /// <summary>Papan katalog "Merek/Tipe" yang memenuhi syarat halaman ini, urut katalog.</summary>
    internal static IList<string> PapanBersyarat(SyaratPapan syarat)
    {
        var hasil = new List<string>();
        foreach (string jalur in KatalogPapan.JalurPapan())
        {
            // Entries without a slash, or starting with one (index 0), are skipped, so every kept
            // path has a non-empty brand.
            int garis = jalur.IndexOf('/');
            if (garis <= 0) continue;
            string merek = jalur.Substring(0, garis), tipe = jalur.Substring(garis + 1);
            // A path is kept when its type appears, case-insensitively, among the types
            // TipeMemenuhi accepts for that brand and category; the break adds the path at most
            // once, e.g. 'Merek/abc' is kept if the accepted list holds 'ABC'.
            var tipeSah = KatalogPapan.TipeMemenuhi(merek, syarat, KatalogPapan.Kategori(merek, tipe));
            foreach (string t in tipeSah)
                if (string.Equals(t, tipe, StringComparison.OrdinalIgnoreCase)) { hasil.Add(jalur); break; }
        }
        return hasil;
    }

    private void IsiDaftar()
    {
        _daftar.Clear();
        IList<string> papan = PapanBersyarat(_buku ? SyaratPapan.Buku : SyaratPapan.Skema);
        string masalah = KatalogPapan.Masalah;
        // The catalog problem text wins; otherwise an empty list gets a translated notice and a
        // non-empty one shows the count, e.g. three boards give "3 " plus the translated word.
        _pesan.Text = masalah.Length > 0 ? masalah
            : papan.Count == 0 ? Bahasa.Translate(_buku ? "Belum ada papan dengan buku resmi." : "Belum ada papan dengan skema.")
            : papan.Count + " " + Bahasa.Translate("papan");
        foreach (string jalur in papan)
        {
            var baris = new Button
            {
                Text = jalur.Replace("/", "  ·  "), FontSize = 12, HeightRequest = 32, CornerRadius = 4,
                BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextPrimary, Margin = new Thickness(6, 0)
            };
            string kunci = jalur;
            // The returned task is discarded, so the click does not wait for the download.
            baris.Clicked += (_, _) => _ = BukaAsync(kunci);
            _daftar.Add(baris);
        }
        // With nothing to choose, the viewer is cleared and shows the same message as the sidebar.
        if (papan.Count == 0) _lihat.Lepas(_pesan.Text);
    }

    /// <summary>Ambil kelompok Skema papan ini (tanpa memasangnya sebagai papan aktif) lalu tampilkan.</summary>
    private async Task BukaAsync(string jalur)
    {
        // Paths here come from PapanBersyarat, which keeps only entries with a slash after the
        // first character, so garis is positive.
        int garis = jalur.IndexOf('/');
        string merek = jalur.Substring(0, garis), tipe = jalur.Substring(garis + 1);
        var layan = SumberKonten.Layanan;
        // Without a content service, the viewer shows a notice and no request starts, leaving the
        // previous token and key as they were.
        if (layan == null) { _lihat.Lepas(Bahasa.Translate("Layanan konten belum siap.")); return; }

        // The older download is cancelled before its source is replaced, and the new key is
        // recorded before awaiting so the check after the await can see newer clicks.
        _batal?.Cancel();
        _batal = new CancellationTokenSource();
        var batal = _batal.Token;
        _kunciMinta = jalur;
        _lihat.Lepas(Bahasa.Translate("Mengunduh skema…"));
        // ConfigureAwait(true) resumes on the captured context, so the viewer is updated from
        // there.
        PaketPapan? paket = await layan.AmbilPaketLepasAsync(merek, tipe, KelompokPaket.Skema, batal).ConfigureAwait(true);
        // Pilihan yang lebih baru menang; hasil yang datang terlambat dibuang.
        if (batal.IsCancellationRequested || _kunciMinta != jalur) return;
        if (paket == null)
        {
            // A null package shows a failure notice, with the service's Masalah text added in
            // parentheses on a new line when it is non-empty.
            string sebab = layan.Masalah ?? "";
            _lihat.Lepas(Bahasa.Translate("Skema papan ini belum bisa diunduh.") + (sebab.Length > 0 ? "\n(" + sebab + ")" : ""));
            return;
        }
        // The package reaches the viewer only after both staleness checks pass.
        _lihat.Pasang(jalur, paket);
    }
}
