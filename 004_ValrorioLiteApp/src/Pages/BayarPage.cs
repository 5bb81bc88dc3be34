/*
 * Shows a modal page that sets up a checkout session and then loads the payment page in an
 * embedded browser. On first appearance, Mulai runs BukaCheckoutAsync, which checks test vectors
 * and the content service and calls AlurCheckout.BukaAsync under a time limit. It then waits for
 * the native WebView2 core, plants the returned cookies and navigates to the checkout address.
 * Once the cookies are planted, _sadarHalaman turns on a navigation fence: both the MAUI
 * Navigating handler and the core NavigationStarting handler cancel any URL that
 * _checkout.HalamanSah rejects. Failures go through Gagal, which also decides whether the retry
 * button shows. Closing deletes the planted cookies, pops the modal and completes Selesai.
 */
using Valrorio.App.Akun;
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Web.WebView2.Core;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;
using PmicDiagram;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Modal perpanjangan lisensi: menyiapkan sesi checkout lalu membuka halaman pembayaran di WebView.
/// </summary>
public sealed class BayarPage : ContentPage
{
    /// <summary>
    /// Loaded first so the native core gets created and its Navigated event can set _sempatMuat
    /// before the payment URL is requested.
    /// </summary>
    private const string KosongHtml = "<!doctype html><html><body style=\"background:#101826\"></body></html>";
    private readonly ISecretStore _store;
    private readonly string _tokenReseller;
    private readonly KlienCheckout _checkout;
    /// <summary>
    /// Completed only in TutupClicked, so awaiting Selesai waits for the modal to close.
    /// </summary>
    private readonly TaskCompletionSource<bool> _tcs = new();
    /// <summary>
    /// Records each cookie actually added, so BuangKue deletes exactly those.
    /// </summary>
    private readonly List<KueCheckout> _kueDitanam = [];

    private WebView? _web;
    private Label? _status;
    private Button? _tombolUlang;
    /// <summary>
    /// Set on the first OnAppearing, so later appearances never start a second checkout.
    /// </summary>
    private bool _bayarAktif;
    /// <summary>
    /// True while Mulai is awaiting, which blocks overlapping starts from the retry button.
    /// </summary>
    private bool _sedangMelangkah;
    /// <summary>
    /// Set once by TutupClicked. Async steps check it after their awaits and stop.
    /// </summary>
    private bool _ditutup;
    /// <summary>
    /// Fence switch. While false, the placeholder and early loads pass unchecked.
    /// </summary>
    private bool _sadarHalaman;
    /// <summary>
    /// Once the payment URL has been requested, retry only reloads that page instead of rerunning
    /// the whole checkout.
    /// </summary>
    private bool _bukaMasih;
    /// <summary>
    /// Set by the first Navigated event before the fence is on, meaning the placeholder finished
    /// loading.
    /// </summary>
    private bool _sempatMuat;
    /// <summary>
    /// Marks a navigation the fence cancelled, so the next Navigated event is ignored once instead
    /// of being reported as a load failure.
    /// </summary>
    private bool _halamanTersesat;

    public BayarPage(ISecretStore store, string tokenReseller)
    {
        _store = store;
        // A null token becomes an empty string before it is passed to BukaAsync.
        _tokenReseller = tokenReseller ?? "";
        _checkout = new KlienCheckout(AlamatCheckout.Url);
        Title = "Renew";
        BackgroundColor = Theme.Current.PageBg;
        Padding = new Microsoft.Maui.Thickness(16, 12);
        // Built eagerly so _status, _tombolUlang and _web exist before OnAppearing calls Mulai.
        Content = Bangun();
    }

    /// <summary>Dipenuhi saat modal ini ditutup.</summary>
    public Task Selesai => _tcs.Task;

    /// <summary>Halaman bayar sempat dibuka.</summary>
    public bool SempatTerbuka { get; private set; }

    private View Bangun()
    {
        var kepala = new Label { Text = Bahasa.Translate("PERPANJANG LISENSI"), FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.TextPrimary, VerticalTextAlignment = TextAlignment.Center };
        var tutup = new Button { Text = Bahasa.Translate("TUTUP"), FontSize = 12, HeightRequest = 34, MinimumWidthRequest = 110, CornerRadius = 4, BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextSecondary };
        tutup.Clicked += TutupClicked;
        var bilah = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        bilah.Add(kepala, 0, 0);
        bilah.Add(tutup, 1, 0);

        _status = new Label { FontSize = 12, TextColor = Theme.Current.TextMuted, LineBreakMode = LineBreakMode.WordWrap, VerticalTextAlignment = TextAlignment.Center };
        _tombolUlang = new Button
        {
            Text = Bahasa.Translate("COBA LAGI"), FontSize = 12, HeightRequest = 34, MinimumWidthRequest = 110, CornerRadius = 4,
            BackgroundColor = Theme.Current.Accent, TextColor = Theme.Current.PageBg, IsVisible = false,
        };
        _tombolUlang.Clicked += UlangClicked;
        var statusRow = new Grid { ColumnSpacing = 8, ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        statusRow.Add(_status, 0, 0);
        statusRow.Add(_tombolUlang, 1, 0);

        _web = new WebView
        {
            Source = new HtmlWebViewSource { Html = KosongHtml },
        };
        // This handler and the core handler added in BukaCheckoutAsync apply the same HalamanSah
        // rule.
        _web.Navigating += WebNavigating;
        _web.Navigated += WebNavigated;

        var kolom = new Grid { RowSpacing = 8, RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        kolom.Add(bilah, 0, 0);
        kolom.Add(statusRow, 0, 1);
        kolom.Add(_web, 0, 2);
        return kolom;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // OnAppearing bisa terjadi berkali-kali bila tampilan kembali: aktifkan Bayar hanya sekali.
        if (_bayarAktif) return;
        _bayarAktif = true;
        Mulai();
    }

    /// <summary>
    /// Async void, started from OnAppearing and UlangClicked. Exceptions from BukaCheckoutAsync are
    /// caught here and shown as retryable failures.
    /// </summary>
    private async void Mulai()
    {
        if (_sedangMelangkah || _ditutup) return;
        _sedangMelangkah = true;
        _tombolUlang!.IsVisible = false; // sisa status gagal pembukaan awal tidak boleh tampil bersama pemuatan ulang
        try
        {
            await BukaCheckoutAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Gagal($"{ex.GetType().Name}: {ex.Message}", boleh: true);
        }
        finally
        {
            // Cleared in finally so a retry is possible after both success and failure.
            _sedangMelangkah = false;
        }
    }

    private async Task BukaCheckoutAsync()
    {
        var tak = KontrakCheckout.PeriksaVektor();
        // A non-empty result describes mismatches. The flow stops without offering retry.
        if (tak.Length > 0)
        {
            Gagal($"Vektor uji tidak cocok ({tak}). Jangan lanjut; laporkan.", boleh: false);
            return;
        }

        var layanan = SumberKonten.Layanan;
        if (layanan is null || _store is null)
        {
            Gagal(Bahasa.Translate("Layanan konten belum siap. Tutup aplikasi lalu buka lagi."), boleh: false);
            return;
        }

        Status(Bahasa.Translate("Menyiapkan pembayaran…"), Theme.Current.TextMuted);

        // The whole session setup must finish within 75 seconds. Cancellation is reported as a
        // retryable connection failure.
        using var batas = new CancellationTokenSource(TimeSpan.FromSeconds(75));
        HasilCheckout hasil;
        try
        {
            hasil = await AlurCheckout.BukaAsync(
                new SimpananSesi(_store),
                new AkunClient("YOUR_API_KEY", null),
                new DaftarClient(LayananAkun.UrlDaftar, null),
                layanan, _checkout, _tokenReseller, batas.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            Gagal(Bahasa.Translate("Tidak ada sambungan ke server."), boleh: true);
            return;
        }

        // The user may have closed the modal during the await, so the method stops without
        // touching the UI.
        if (_ditutup) return;

        if (!hasil.Ok)
        {
            // The second argument controls the retry button: it shows only when NeedsTicketRefresh
            // says so.
            Gagal(CheckoutMessageText.AccountStatusMessage(hasil), CheckoutMessageText.NeedsTicketRefresh(hasil));
            return;
        }

        SempatTerbuka = true;
        Status(Bahasa.Translate("Membuka halaman pembayaran…"), Theme.Current.TextMuted);
        // Null means the core never appeared within about 20 seconds (100 polls of 200 ms).
        var inti = await TungguIntiAsync().ConfigureAwait(true);
        if (_ditutup) return;
        if (inti is null)
        {
            Gagal(Bahasa.Translate("Halaman pembayaran tidak bisa dibuka di komputer ini. Hubungi admin."), boleh: false);
            return;
        }

        // Cookies are planted before the fence is on and before navigating, so the first payment
        // request carries the session.
        TanamKue(inti, hasil.Kue);
        _sadarHalaman = true; // semua navigasi mulai sesudah ini menjadi pagar
        // Removing before adding keeps a single subscription if a retry reaches this point again.
        inti.NavigationStarting -= WebCoreNavigationStarting;
        inti.NavigationStarting += WebCoreNavigationStarting;

        _bukaMasih = true;
        BukaPembayaran();
        Status(Bahasa.Translate("Sesudah membayar, tekan TUTUP. Masa lisensi diperiksa ulang sesudah itu."), Theme.Current.TextSecondary);
    }

    private void BukaPembayaran()
    {
        // HalamanSah must accept this URL, or the fence would cancel it.
        _web!.Source = new UrlWebViewSource { Url = _checkout.Asal + "/valrorio/checkout" };
    }

    /// <summary>Menunggu CoreWebView2 siap, lalu menunggu halaman kosong selesai dimuat (paling lama 15 putaran lagi).</summary>
    private async Task<CoreWebView2?> TungguIntiAsync()
    {
        CoreWebView2? inti = null;
        var siap = 0;
        for (var tahan = 0; tahan < 100 && !_ditutup; tahan++)
        {
            inti = (_web!.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2)?.CoreWebView2;
            if (inti is not null)
            {
                // Example: the core appears at tahan 4 but _sempatMuat never becomes true. Then
                // siap reaches 15 at tahan 18, and the core is returned at tahan 19.
                if (_sempatMuat || siap >= 15) return inti;
                siap++;
            }

            await Task.Delay(200).ConfigureAwait(true);
        }

        // Also reached when closing stops the loop, or when the core appears late in the 100
        // polls. The caller checks _ditutup before using the result.
        return inti;
    }

    private void TanamKue(CoreWebView2 inti, List<KueCheckout> kue)
    {
        var jar = inti.CookieManager;
        for (var i = 0; i < kue.Count; i++)
        {
            var k = kue[i];
            // Each cookie is forced to Secure with SameSite Lax. Only HttpOnly follows the source
            // cookie.
            var cookie = jar.CreateCookie(k.Nama, k.Nilai, k.Domain, k.Jalur);
            cookie.IsSecure = true;
            cookie.IsHttpOnly = k.HanyaHttp;
            cookie.SameSite = CoreWebView2CookieSameSiteKind.Lax;
            jar.AddOrUpdateCookie(cookie);
            _kueDitanam.Add(k);
        }
    }

    private void BuangKue()
    {
        if (_kueDitanam.Count == 0) return;
        // Without a reachable core, nothing is deleted and the list is kept.
        if (_web?.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.WebView2 hv || hv.CoreWebView2 is null) return;
        var jar = hv.CoreWebView2.CookieManager;
        for (var i = 0; i < _kueDitanam.Count; i++)
        {
            var k = _kueDitanam[i];
            // Deletes by the same name, domain and path each cookie was planted with.
            jar.DeleteCookiesWithDomainAndPath(k.Nama, k.Domain, k.Jalur);
        }

        _kueDitanam.Clear();
    }

    private void WebNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (!_sadarHalaman)
        {
            return;
        }

        // An allowed page clears a stale blocked flag, so a later real failure still gets
        // reported.
        if (_checkout.HalamanSah(e.Url))
        {
            _halamanTersesat = false;
            return;
        }

        e.Cancel = true;
        _halamanTersesat = true;
    }

    private void WebCoreNavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Unlike the MAUI handler, this handler never clears the blocked flag on allowed pages.
        if (_sadarHalaman && !_checkout.HalamanSah(e.Uri))
        {
            e.Cancel = true;
            _halamanTersesat = true;
        }
    }

    private void WebNavigated(object? sender, WebNavigatedEventArgs e)
    {
        if (!_sadarHalaman)
        {
            _sempatMuat = true;
            return;
        }

        if (_ditutup) return;
        if (_halamanTersesat)
        {
            _halamanTersesat = false;
            return;
        }

        // Successful loads leave the status text unchanged.
        if (e.Result is WebNavigationResult.Timeout or WebNavigationResult.Failure)
        {
            Gagal(Bahasa.Translate("Halaman pembayaran tidak bisa dimuat. Periksa koneksi internet, lalu tekan COBA LAGI."), boleh: true);
        }
    }

    private void UlangClicked(object? sender, EventArgs e)
    {
        if (_sedangMelangkah || _ditutup) return;
        // After the page was requested, retry reloads the URL with the existing session. Before
        // that, it reruns the full flow.
        if (_bukaMasih)
        {
            _tombolUlang!.IsVisible = false;
            Status(Bahasa.Translate("Membuka halaman pembayaran…"), Theme.Current.TextMuted);
            BukaPembayaran();
            return;
        }

        Mulai();
    }

    private async void TutupClicked(object? sender, EventArgs e)
    {
        if (_ditutup) return;
        // Set first so pending awaits stop. Errors from deleting cookies or popping the modal are
        // swallowed, so Selesai is still completed.
        _ditutup = true;
        try
        {
            BuangKue();
        }
        catch (Exception)
        {
        }

        try
        {
            var nav = Navigation;
            // Pops only when the modal stack is non-empty.
            if (nav is not null && nav.ModalStack.Count > 0) await nav.PopModalAsync().ConfigureAwait(true);
        }
        catch (Exception)
        {
        }

        _tcs.TrySetResult(true);
    }

    private void Gagal(string pesan, bool boleh)
    {
        Status(pesan, Theme.Current.WarnAccent);
        // After close the retry button stays hidden, whatever boleh says.
        if (_tombolUlang is not null) _tombolUlang.IsVisible = boleh && !_ditutup;
    }

    private void Status(string teks, Microsoft.Maui.Graphics.Color warna)
    {
        if (_status is null) return;
        _status.Text = teks;
        _status.TextColor = warna;
    }

}
