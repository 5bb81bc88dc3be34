/*
 * Shows the education and tutorial pages in a WebView, reading them from files written under the
 * app data folder. On first appearance the page asks the content service for the education
 * package. It copies the package's EduFiles/ entries to disk only when their SHA-256 fingerprint
 * differs from the stored one. If no package can be prepared, it falls back to a one-time copy of
 * the page bundled with the app. Book folders are prepared lazily: OnNavigating cancels the first
 * file navigation into an unprepared book, fetches that book's own package and then reloads the
 * URL. A loading overlay and an error panel sit above the WebView, and all disk writes are
 * serialized through one static semaphore.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Education &amp; Tutorial — materi &amp; buku dari paket edukasi di server, ditampilkan di WebView.
/// Paket disalin ke data aplikasi &amp; dicek sidiknya; tiap buku disiapkan saat pertama dibuka.
/// Bila paket dari server gagal, dipakai salinan bawaan aplikasi.
/// </summary>
public sealed class EdukasiPage : ContentPage
{
    const string FOLDER = "edukasi";
    const string HALAMAN = "edukasi.html";
    internal const string WebViewAutomationId = "valrorio-edukasi";
    const string PAKET = "edukasi-paket";
    const string AWALAN = "EduFiles/";
    const string PEMERIKSA = ".sidik";

    /// <summary>
    /// Shared by every instance and every preparation path, so the main package, the fallback copy
    /// and single books never write to disk at the same time.
    /// </summary>
    static readonly SemaphoreSlim _kunci = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Set by SiapkanBukuAsync when the server package can't be used, and read afterwards by
    /// BukaAsync to choose the error panel. An empty string means the server package succeeded.
    /// </summary>
    static string SebabGagal = "";
    static bool _statisSiap;

    /// <summary>
    /// Books already prepared on this page instance; OnNavigating lets file navigation into these
    /// folders through without interception.
    /// </summary>
    readonly HashSet<string> _materiTerbuka = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    readonly WebView _web;
    readonly View _bedaPanel;
    readonly Label _beda;
    readonly Grid _layar = new Grid();
    readonly Label _pesanLayar = new Label();
    readonly ProgressBar _palang = new ProgressBar();
    readonly ActivityIndicator _putar = new ActivityIndicator();
    /// <summary>
    /// True once preparation has started, so OnAppearing doesn't start it again on every return to
    /// the page; failure paths reset it so the next appearance retries.
    /// </summary>
    bool _dibuka;
    /// <summary>
    /// Timer that polls download counters while the overlay waits for the server; null when no
    /// polling is running.
    /// </summary>
    IDispatcherTimer? _tPantau;
    /// <summary>
    /// Fallback page URL kept after a server failure, so the open-without-books button can load it
    /// without preparing again.
    /// </summary>
    string? _alamat;
    Button? _bukaTanpaBuku;

    static EdukasiPage()
    {
        EnsureStaticInit();
    }

    public EdukasiPage()
    {
        Title = "Education & Tutorial";
        BackgroundColor = Theme.Current.PageBg;

        _web = new WebView { BackgroundColor = Theme.Current.PageBg, AutomationId = WebViewAutomationId };
        _web.Navigating += OnNavigating;
        _web.Navigated += OnNavigated;

        _beda = new Label { FontSize = 12, TextColor = Theme.Current.WarnAccent,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            Margin = new Thickness(20, 0, 20, 12) };
        _bedaPanel = BuatBedaPanel();
        _bedaPanel.IsVisible = false;

        // Children of one Grid cell overlap, and later children draw on top: WebView at the
        // bottom, then the loading overlay, then the error panel.
        var tumpukan = new Grid { BackgroundColor = Theme.Current.PageBg };
        tumpukan.Add(_web);
        tumpukan.Add(BuatLayar());
        tumpukan.Add(_bedaPanel);
        Content = tumpukan;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Fire-and-forget; BukaAsync reports its own errors through the panel, so the discarded
        // task is never awaited.
        if (!_dibuka) _ = BukaAsync();
    }

    async Task BukaAsync()
    {
        _dibuka = true;
        SiagaLayar();
        try
        {
            // Progress callbacks may arrive on a background thread because of
            // ConfigureAwait(false); Beritakan marshals them to the main thread.
            string alamat = await SiapkanAsync((p, t) => Beritakan(p, t));
            MainThread.BeginInvokeOnMainThread(BukaHalaman);
            // The query is added after preparation, because SiapkanAsync returns a plain file URI
            // with no query string.
            alamat += "?app=1";                       // tema mengikuti aplikasi, bukan sistem HP
            if (Theme.BidangTerang) alamat += "&tema=light";
            // A non-empty SebabGagal here means the returned URL is the bundled fallback page, so
            // the user is offered a choice instead of loading it straight away.
            if (SebabGagal.Length > 0)
            {
                string sebab = SebabGagal;
                _dibuka = false;                      // coba lagi kalau kembali kelihatan
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    SelesaiMuat();
                    _alamat = alamat;
                    // The null-forgiving operator is sound because BuatBedaPanel, called from the
                    // constructor, always assigns this button.
                    _bukaTanpaBuku!.IsVisible = true;
                    _beda.Text = Bahasa.Translate("Materi & buku dari server belum bisa dibuka.") + "\n(" + sebab + ")";
                    _bedaPanel.IsVisible = true;
                });
                return;
            }
            MainThread.BeginInvokeOnMainThread(() => MuatKe(alamat));
        }
        catch (Exception ex)
        {
            // Any exception, including a failed fallback copy, lands here; the open-without-books
            // button is hidden because no usable URL exists.
            _dibuka = false;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                SelesaiMuat();
                _bukaTanpaBuku!.IsVisible = false;
                _beda.Text = Bahasa.Translate("Materi belajar tidak dapat dibuka.") + "\n" + ex.Message;
                _bedaPanel.IsVisible = true;
            });
        }
    }

    /// <summary>
    /// Alamat halaman edukasi: paket dari server bila bisa; kalau tidak, salinan bawaan
    /// aplikasi (edukasi/edukasi.html) disalin ke data aplikasi sekali per versi.
    /// </summary>
    static async Task<string> SiapkanAsync(Action<double, string> beritakan)
    {
        // The server package wins; the bundled page is used only when SiapkanBukuAsync returns
        // null.
        var dariServer = await SiapkanBukuAsync(beritakan).ConfigureAwait(false);
        if (dariServer != null) return dariServer;

        string folder = Path.Combine(FileSystem.AppDataDirectory, FOLDER);
        string tujuan = Path.Combine(folder, HALAMAN);
        string tanda  = Path.Combine(folder, ".versi");                // versi app yg disalin
        // Version plus build, so a new build of the app rewrites the fallback copy even when the
        // version string is unchanged.
        string tagTulis = AppInfo.VersionString + "-" + AppInfo.BuildString;

        await _kunci.WaitAsync().ConfigureAwait(false);   // dua sumber tidak berebut berkas yg sama
        try
        {
            // The copy is rewritten when the page or the tag file is missing, or when the tag
            // differs from the running build.
            if (!File.Exists(tujuan) || !File.Exists(tanda)
                || File.ReadAllText(tanda).Trim() != tagTulis)
            {
                Directory.CreateDirectory(folder);
                using (Stream sumber = await BukaIsiCadanganAsync().ConfigureAwait(false))
                using (var keluaran = File.Create(tujuan))
                    await sumber.CopyToAsync(keluaran).ConfigureAwait(false);
                // The tag is written only after the copy has completed, so an interrupted copy
                // leaves a stale or missing tag and is redone next time.
                File.WriteAllText(tanda, tagTulis);
            }
        }
        finally { _kunci.Release(); }

        return new Uri(tujuan).AbsoluteUri;
    }

    /// <summary>
    /// Materi &amp; buku dari paket edukasi di server. Mengembalikan null (dengan
    /// <see cref="SebabGagal"/> terisi) bila paket tidak bisa disiapkan.
    /// </summary>
    static async Task<string?> SiapkanBukuAsync(Action<double, string> beritakan)
    {
        // Cleared first so a reason left over from an earlier attempt can't mark this attempt as
        // failed.
        SebabGagal = "";
        var layan = SumberKonten.Layanan;
        if (layan == null) { SebabGagal = "layanan konten belum siap"; return null; }
        PaketPapan? papan = await layan.AmbilEdukasiAsync().ConfigureAwait(false);
        if (papan == null)
        {
            SebabGagal = layan.SebabGlobal.Length > 0 ? layan.SebabGlobal : "paket edukasi tidak turun";
            return null;
        }
        // A package without the main page can't be shown at all, so it is rejected before anything
        // is written.
        if (!papan.Ada("EduFiles/edukasi.html")) { SebabGagal = "paket tanpa edukasi.html"; return null; }

        string akar = Path.Combine(FileSystem.AppDataDirectory, PAKET);
        string tujuan = Path.Combine(akar, HALAMAN);
        string pemeriksa = Path.Combine(akar, PEMERIKSA);

        await _kunci.WaitAsync().ConfigureAwait(false);
        try
        {
            IList<string> berkas = papan.Dibawah(AWALAN);
            beritakan(-1, Bahasa.Translate("Memeriksa isi…"));
            // Hashing runs inside the lock, so two callers comparing fingerprints can't both
            // decide to rewrite the folder.
            string sidik = SidikPaket(papan, berkas);

            // The page counts as current only if the page exists and the stored fingerprint equals
            // the one just computed.
            bool serasi = File.Exists(tujuan) && File.Exists(pemeriksa)
                && File.ReadAllText(pemeriksa).Trim() == sidik;

            if (!serasi)
            {
                // Hapus berkas yang tak ada lagi di paket & folder buku yang akan disalin ulang.
                Directory.CreateDirectory(akar);
                var masih = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var akarBuku = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Collects the relative paths still in the package and the first folder segment of
                // each nested path. For example, "EduFiles/kimia/index.html" yields the path
                // "kimia/index.html" and the book folder "kimia".
                for (int i = 0; i < berkas.Count; i++)
                {
                    string rel = berkas[i].Substring("EduFiles/".Length);
                    // Entries that reduce to an empty path or contain ".." are skipped here and in
                    // SalinKanon alike.
                    if (rel.Length == 0 || rel.Contains("..")) continue;
                    masih.Add(rel.Replace('\\', '/'));
                    int sep = rel.IndexOfAny(new[] { '/', '\\' });
                    if (sep > 0) akarBuku.Add(rel.Substring(0, sep));
                }
                // Only loose files at the root are compared against the package, by file name, so
                // the root holds nothing the package dropped.
                foreach (string lama in Directory.GetFiles(akar))
                    if (!masih.Contains(Path.GetFileName(lama))) File.Delete(lama);
                // Book folders the package carries are removed whole and copied again; folders the
                // package doesn't name are left untouched.
                foreach (string buku in akarBuku)
                {
                    string dirBuku = Path.Combine(akar, buku);
                    if (Directory.Exists(dirBuku)) Directory.Delete(dirBuku, true);
                }
                SalinKanon(papan, berkas, beritakan);
                // The fingerprint is stored last, so a copy that throws midway keeps the folder
                // marked stale.
                File.WriteAllText(pemeriksa, sidik);
            }
            return new Uri(tujuan).AbsoluteUri;
        }
        catch (Exception ex)
        {
            // Write failures become a reason rather than an exception, letting SiapkanAsync fall
            // back to the bundled page.
            SebabGagal = "gagal ditulis: " + ex.Message;
            return null;
        }
        finally { _kunci.Release(); }
    }

    /// <summary>
    /// Siapkan satu folder buku dari paket bukunya; bila paket tak turun tetapi salinan
    /// lama masih ada, salinan itu dipakai.
    /// </summary>
    static async Task<(bool, string)> SiapkanBukuIniAsync(string buku, Action<double, string> beritakan)
    {
        // Book files live in a subfolder of the same root that SalinKanon writes into. Entry
        // "EduFiles/buku/x" lands at PAKET/buku/x.
        string akar = Path.Combine(FileSystem.AppDataDirectory, PAKET, buku);
        string indeks = Path.Combine(akar, "index.html");
        var layan = SumberKonten.Layanan;
        PaketPapan? papan = layan == null
            ? null
            : await layan.AmbilEdukasiBukuAsync(KunciBuku(buku)).ConfigureAwait(false);
        if (papan == null)
        {
            // With no package but a complete earlier copy, the old copy is used; the stored
            // fingerprint isn't checked here.
            if (File.Exists(indeks)) return (true, "");
            string sebab = layan == null ? "layanan konten belum siap"
                : layan.SebabGlobal.Length > 0 ? layan.SebabGlobal : "paket bukunya tidak turun";
            return (false, sebab);
        }

        IList<string> berkas = papan.Dibawah(AWALAN + buku + "/");
        // A package that holds nothing under this book's prefix counts as missing, and the same
        // old-copy rule applies.
        if (berkas.Count == 0)
        {
            if (File.Exists(indeks)) return (true, "");
            return (false, buku + " " + Bahasa.Translate("belum ada di paket edukasi"));
        }

        await _kunci.WaitAsync().ConfigureAwait(false);
        try
        {
            beritakan?.Invoke(-1, Bahasa.Translate("Memeriksa isi…"));
            string sidik = SidikPaket(papan, berkas);
            string pemeriksa = Path.Combine(akar, PEMERIKSA);
            bool serasi = File.Exists(indeks) && File.Exists(pemeriksa)
                && File.ReadAllText(pemeriksa).Trim() == sidik;
            if (!serasi)
            {
                // On a mismatch the whole book folder is emptied, so files dropped from the book's
                // package don't linger.
                if (Directory.Exists(akar)) Directory.Delete(akar, true);
                Directory.CreateDirectory(akar);
                SalinKanon(papan, berkas, beritakan);
                File.WriteAllText(pemeriksa, sidik);
            }
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, "gagal ditulis: " + ex.Message);
        }
        finally { _kunci.Release(); }
    }

    /// <summary>
    /// Returns the book's index URL with an empty reason on success, or null and the reason on
    /// failure.
    /// </summary>
    internal static async Task<(string?, string)> PrepareBookAsync(string buku, Action<double, string> beritakan)
    {
        var (ok, sebab) = await SiapkanBukuIniAsync(buku, beritakan).ConfigureAwait(false);
        if (!ok) return (null, sebab);
        return (new Uri(Path.Combine(FileSystem.AppDataDirectory, PAKET, buku, "index.html")).AbsoluteUri, "");
    }

    internal static string? GetBookIndexUrl(string buku)
    {
        try
        {
            // A held lock means some folder may be mid-write, so no URL is handed out until
            // writing ends.
            if (_kunci.CurrentCount == 0) return null;
            string akar = Path.Combine(FileSystem.AppDataDirectory, PAKET);
            string tujuan = Path.Combine(akar, buku, "index.html");
            // Both the fingerprint file and the index must exist; the fingerprint is written last,
            // so its presence marks a finished copy.
            if (!File.Exists(Path.Combine(akar, buku, PEMERIKSA)) || !File.Exists(tujuan)) return null;
            return new Uri(tujuan).AbsoluteUri;
        }
        catch (Exception) { return null; }
    }

    internal static void EnsureStaticInit()
    {
        // Later calls return at once; the only effect is setting the flag.
        if (_statisSiap) return;
        _statisSiap = true;
    }

    /// <summary>
    /// Sidik materi &amp; bukunya: nama + isinya, hanya soal berkas EduFiles/.
    /// </summary>
    static string SidikPaket(PaketPapan papan, IList<string> berkas)
    {
        // Fingerprint over each name, a newline, then the content bytes, in list order.
        // Reordering, renaming or editing any file changes the result; a missing content entry
        // adds zero bytes.
        using var inc = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        for (int i = 0; i < berkas.Count; i++)
        {
            inc.AppendData(Encoding.UTF8.GetBytes(berkas[i] + "\n"));
            inc.AppendData(papan.Ambil(berkas[i]) ?? Array.Empty<byte>());
        }
        // Uppercase hexadecimal, 64 characters for SHA-256, compared against the stored file after
        // trimming.
        return Convert.ToHexString(inc.GetHashAndReset());
    }

    /// <summary>
    /// Isi cadangan bawaan aplikasi (edukasi/edukasi.html), dipakai bila paket dari
    /// server tidak bisa disiapkan.
    /// </summary>
    static async Task<Stream> BukaIsiCadanganAsync()
    {
        // The path is first tried with a forward slash; if that throws, it is tried again with a
        // backslash separator.
        try { return await FileSystem.OpenAppPackageFileAsync("edukasi/edukasi.html").ConfigureAwait(false); }
        catch { return await FileSystem.OpenAppPackageFileAsync("edukasi\\edukasi.html").ConfigureAwait(false); }
    }

    View BuatLayar()
    {
        _pesanLayar.FontSize = 13;
        _pesanLayar.TextColor = Theme.Current.TextPrimary;
        _pesanLayar.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        _palang.ProgressColor = Theme.Current.Accent;
        _palang.HeightRequest = 4;
        _palang.WidthRequest = 300;
        _palang.HorizontalOptions = LayoutOptions.Center;
        _putar.Color = Theme.Current.Accent;
        _putar.HeightRequest = 32; _putar.WidthRequest = 32;
        _putar.HorizontalOptions = LayoutOptions.Center;

        var tumpukan = new VerticalStackLayout { Spacing = 12,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        tumpukan.Add(new Label
        {
            Text = "EDUCATION & TUTORIAL", FontSize = 13, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.TextSecondary,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center
        });
        tumpukan.Add(_putar);
        tumpukan.Add(_pesanLayar);
        tumpukan.Add(_palang);

        _layar.BackgroundColor = Theme.Current.PageBg;
        _layar.IsVisible = false;
        _layar.Add(tumpukan);
        return _layar;
    }

    void SiagaLayar() => MainThread.BeginInvokeOnMainThread(MulaiPantauBuku);

    /// <summary>
    /// A progress from 0 to 1 shows the bar at that value. Anything else, such as -1, hides the bar
    /// and runs the spinner. A null text keeps the current message.
    /// </summary>
    void Tampilkan(double progres, string? teks)
    {
        if (teks != null) _pesanLayar.Text = teks;
        bool pasti = progres >= 0 && progres <= 1;
        if (pasti) _palang.Progress = progres;
        _palang.IsVisible = pasti;
        _putar.IsVisible = !pasti;
        _putar.IsRunning = !pasti;
    }

    void Beritakan(double progres, string teks)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The first real progress report ends download polling, so timer ticks can't overwrite
            // copy progress.
            HentikanPantauBuku();
            Tampilkan(progres, teks);
        });
    }

    void SelesaiMuat()
    {
        // Called from Navigated, from the 10-second fallback and from error paths. Running it more
        // than once only hides the overlay again.
        HentikanPantauBuku();
        _layar.IsVisible = false;
        _putar.IsRunning = false;
    }

    void BukaHalaman()
    {
        HentikanPantauBuku();
        Tampilkan(-1, Bahasa.Translate("Membuka…"));
    }

    void MuatKe(string alamat)
    {
        _bedaPanel.IsVisible = false;
        _web.Source = new UrlWebViewSource { Url = alamat };
        // Layar tunggu ditutup paling lambat 10 detik kemudian, walau Navigated belum datang.
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(10), SelesaiMuat);
    }

    /// <summary>
    /// Shows the overlay and starts polling every 250 ms. Any earlier timer is stopped first so two
    /// never tick together.
    /// </summary>
    void MulaiPantauBuku()
    {
        _bedaPanel.IsVisible = false;
        Tampilkan(-1, Bahasa.Translate("Menghubungi server…"));
        _layar.IsVisible = true;
        HentikanPantauBuku();
        _tPantau = Dispatcher.CreateTimer();
        _tPantau.Interval = TimeSpan.FromMilliseconds(250);
        _tPantau.Tick += PantauTimer_Tick;
        _tPantau.Start();
    }

    void CobaLagiKlik(object? sender, EventArgs e)
    {
        _ = BukaAsync();
    }

    void PantauTimer_Tick(object? sender, EventArgs e)
    {
        var layan = SumberKonten.Layanan;
        // Nothing is shown until the service reports downloaded bytes, so the "contacting server"
        // message stays up until then.
        if (layan == null || layan.EdukasiTerbaca <= 0) return;
        long terbaca = layan.EdukasiTerbaca, total = layan.EdukasiSeluruh;
        string hitung = Bahasa.Translate("Mengunduh materi & buku…") + "  " + JutaanMb(terbaca)
            + (total > 0 ? " / " + JutaanMb(total) : "") + " MB";
        // Example: 5242880 of 10485760 bytes reads "5.0 / 10.0 MB" and sets the bar to 0.5. An
        // unknown total shows the spinner and the count alone.
        Tampilkan(total > 0 ? Math.Min(1, (double)terbaca / total) : -1, hitung);
    }

    void BukaTanpaBukuKlik(object? sender, EventArgs e)
    {
        // The URL exists only after a server failure in BukaAsync; otherwise the click does
        // nothing.
        if (_alamat == null) return;
        _dibuka = true;                // sudah disiapkan, tidak perlu siap-ulang
        MuatKe(_alamat);
    }

    void HentikanPantauBuku()
    {
        if (_tPantau == null) return;
        _tPantau.Stop();
        _tPantau = null;
    }

    /// <summary>
    /// Divides by 1048576 (1024 × 1024) and formats one decimal with a dot regardless of device
    /// culture.
    /// </summary>
    static string JutaanMb(long jumlah) => (jumlah / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture);

    View BuatBedaPanel()
    {
        var judul = new Label
        {
            Text = "EDUCATION & TUTORIAL",
            FontSize = 13, FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.TextPrimary,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        var coba = new Button
        {
            Text = Bahasa.Translate("COBA LAGI"), FontSize = 11,
            HeightRequest = 30, CornerRadius = 4,
            BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextSecondary
        };
        coba.Clicked += CobaLagiKlik;
        var menu = new Button
        {
            Text = "◀  MENU", FontSize = 11, FontAttributes = FontAttributes.Bold,
            HeightRequest = 30, CornerRadius = 4,
            BackgroundColor = Theme.Current.ControlQuiet, TextColor = Theme.Current.TextSecondary
        };
        // Returns to the selection screen without touching any prepared files.
        menu.Clicked += (_, _) => AppShell.KembaliKePilihan();
        var baris = new HorizontalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Center };
        // "Buka tanpa buku" — muncul hanya saat paket dari server gagal; membuka salinan bawaan.
        _bukaTanpaBuku = new Button
        {
            Text = Bahasa.Translate("BUKA TANPA BUKU"), FontSize = 11,
            HeightRequest = 30, CornerRadius = 4,
            BackgroundColor = Theme.Current.ControlQuiet, TextColor = Theme.Current.TextSecondary,
            IsVisible = false
        };
        _bukaTanpaBuku.Clicked += BukaTanpaBukuKlik;
        baris.Add(menu);
        baris.Add(coba);
        baris.Add(_bukaTanpaBuku);

        var isi = new VerticalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
        };
        isi.Add(judul);
        isi.Add(_beda);
        isi.Add(baris);

        var sarung = new Grid { BackgroundColor = Theme.Current.PageBg };
        sarung.Add(isi);
        return sarung;
    }

    static void SalinKanon(PaketPapan papan, IList<string> berkas, Action<double, string> beritakan)
    {
        string akar = Path.Combine(FileSystem.AppDataDirectory, PAKET);
        for (int i = 0; i < berkas.Count; i++)
        {
            string nama = berkas[i];
            // Reports on every 25th file and on the last. For 60 files that gives 1/60, 26/60,
            // 51/60 and 60/60. A report is made before the skip check, so skipped entries still
            // count.
            if (i % 25 == 0 || i == berkas.Count - 1)
                beritakan?.Invoke((i + 1) / (double)berkas.Count, Bahasa.Translate("Menyiapkan buku…") + "  " + (i + 1) + " / " + berkas.Count + " " + Bahasa.Translate("berkas"));
            string rel = nama.Substring("EduFiles/".Length);
            if (rel.Length == 0 || rel.Contains("..")) continue;     // bukan lingkup ini
            // Package paths use '/', which is converted to the platform separator before the
            // folders are created.
            string keluar = Path.Combine(akar, rel.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(keluar)!);
            // Content is assumed present for every name in the list; a null would fail here and
            // surface as "gagal ditulis".
            File.WriteAllBytes(keluar, papan.Ambil(nama)!);
        }
    }

    /// <summary>
    /// Siapkan folder buku dari paket edukasi, lalu buka halamannya.
    /// Buku yang sudah disiapkan dicatat supaya tidak dicegat lagi.
    /// </summary>
    async Task BukaBukuAsync(string buku, string url)
    {
        SiagaLayar();
        try
        {
            // Runs off the main thread; every UI change below is posted back with
            // BeginInvokeOnMainThread.
            var (ok, sebab) = await SiapkanBukuIniAsync(buku, (p, t) => Beritakan(p, t)).ConfigureAwait(false);
            if (!ok)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    SelesaiMuat();
                    _bukaTanpaBuku!.IsVisible = false;
                    _beda.Text = Bahasa.Translate("Buku ini belum bisa dibuka.") + "\n(" + sebab + ")";
                    _bedaPanel.IsVisible = true;
                });
                return;
            }
            // Only a prepared book is marked, so after a failure the next tap on it prepares it
            // again; later navigation to a prepared book on this page is not intercepted again.
            _materiTerbuka.Add(buku);
            // The original URL, which may point past index.html, is loaded again now that its
            // folder exists.
            MainThread.BeginInvokeOnMainThread(() => MuatKe(url));
        }
        catch (Exception ex)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                SelesaiMuat();
                _bukaTanpaBuku!.IsVisible = false;
                _beda.Text = Bahasa.Translate("Buku ini belum bisa dibuka.") + "\n" + ex.Message;
                _bedaPanel.IsVisible = true;
            });
        }
    }

    void OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        string url = e?.Url ?? string.Empty;

        // 1) Berkas lokal: buku yang belum disiapkan dicegat, disiapkan dulu, lalu dibuka.
        if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            // Returns the book folder only for URLs inside the package root and at least one
            // folder deep, so the main page itself never gets intercepted.
            string? gerendel = BukuGerendel(url);
            if (gerendel != null && !_materiTerbuka.Contains(gerendel))
            {
                // The WebView navigation is stopped; BukaBukuAsync reloads the same URL itself
                // after preparation.
                e!.Cancel = true;
                _ = BukaBukuAsync(gerendel, url);
            }
            return;
        }

        // 2) about: dibiarkan.
        if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;

        // Everything past this point is cancelled: the menu scheme and web links are handled by
        // the app, and any other scheme is dropped.
        e!.Cancel = true;

        // 3) ← Menu: kembali ke Pilihan.
        if (url.StartsWith("valrorio://menu", StringComparison.OrdinalIgnoreCase))
        {
            MainThread.BeginInvokeOnMainThread(AppShell.KembaliKePilihan);
            return;
        }

        // 4) Tautan web dibuka di luar aplikasi.
        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // Launcher errors are swallowed so a link that can't be opened doesn't break the page.
            try { _ = Launcher.OpenAsync(url); } catch { }
        }
    }

    static string? BukuGerendel(string url)
    {
        try
        {
            string akar = Path.Combine(FileSystem.AppDataDirectory, PAKET);
            // LocalPath turns the file URI back into a platform path, so the prefix check below
            // compares like with like.
            string lokal = new Uri(url).LocalPath;
            if (!lokal.StartsWith(akar + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
            string rel = lokal.Substring(akar.Length + 1);
            int sep = rel.IndexOf(Path.DirectorySeparatorChar);
            // Example: ".../edukasi-paket/kimia/bab1.html" gives "kimia". A file sitting directly
            // in the root has no separator and gives null.
            return sep <= 0 ? null : rel.Substring(0, sep);
        }
        catch (Exception) { return null; }
    }

    void OnNavigated(object? sender, WebNavigatedEventArgs e) => SelesaiMuat();

    /// <summary>
    /// Builds the key for AmbilEdukasiBukuAsync by uppercasing the name and turning every
    /// non-ASCII-alphanumeric character into '_'. Edge underscores are trimmed, so "buku-satu"
    /// becomes "BUKU_SATU" and "  a b " becomes "A_B". A null name gives an empty key.
    /// </summary>
    static string KunciBuku(string nama)
    {
        var s = new System.Text.StringBuilder();
        foreach (char c in (nama ?? "").ToUpperInvariant())
            s.Append(char.IsLetterOrDigit(c) && c < 128 ? c : '_');
        return s.ToString().Trim('_');
    }
}
