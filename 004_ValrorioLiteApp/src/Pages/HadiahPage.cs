/*
 * Shows this computer's referral code and the reward days already credited, loading them from the
 * license server the first time the page appears and again on each press of the refresh button.
 * Muat reads the unit id and device key from the secret store, asks the server for a challenge
 * nonce for "hadiah", then sends the key and nonce to get the rewards. Tampil fills the code,
 * counts and one row per reward, while TampilHasil drives the single status label used for
 * progress, errors and copy feedback. _sedangMuat keeps refreshes from overlapping, and _kodeMilik
 * carries the loaded code to the copy button.
 */
using Valrorio.App.Konten;
using Valrorio.App.Services;

namespace Valrorio.Lite.App.Pages;

/// Layar "Hadiah saya" di Lite: kode referral milik komputer ini dan daftar hari
/// hadiah yang sudah masuk ke masa lisensinya.
public sealed class HadiahPage : ContentPage
{
    /// <summary>
    /// Muat checks this for null; a null store gives an empty unit id and no key, which ends in the
    /// "not active" warning rather than a server call.
    /// </summary>
    private readonly ISecretStore? _store;
    private Label _kode = null!;
    private Button _salin = null!;
    private Label _jumlah = null!;
    private Label _hari = null!;
    private VerticalStackLayout _rincian = null!;
    private Label _hasil = null!;
    private Button _muat = null!;
    /// <summary>
    /// Set on first appearance so the automatic load runs once; later loads come only from the
    /// refresh button.
    /// </summary>
    private bool _dimuat;
    /// <summary>
    /// True while a load is in flight; a second Muat call during that time returns immediately.
    /// </summary>
    private bool _sedangMuat;
    /// <summary>
    /// Code from the last successful load; empty means none, and the copy handler then does
    /// nothing.
    /// </summary>
    private string _kodeMilik = "";

    public HadiahPage(ISecretStore store)
    {
        _store = store;
        Title = Bahasa.Translate("Hadiah saya");
        BackgroundColor = Theme.Current.PageBg;
        Padding = new Thickness(24, 20);
        Content = Bangun();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Returning to this page does not reload; the user must press refresh.
        if (_dimuat) return;
        _dimuat = true;
        Muat();
    }

    private View Bangun()
    {
        var judul = new Label
        {
            Text = Bahasa.Translate("HADIAH SAYA"),
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.TextPrimary,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        var labelKode = new Label
        {
            Text = Bahasa.Translate("KODE REFERRAL ANDA"),
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1.4,
            TextColor = Theme.Current.TextMuted,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        // Placeholder text until Tampil replaces it with the code or a dash.
        _kode = new Label
        {
            Text = "…",
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 2,
            TextColor = Theme.Current.Accent,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        // Stays disabled until Tampil receives a non-empty code.
        _salin = new Button
        {
            Text = Bahasa.Translate("SALIN KODE"),
            FontSize = 11,
            HeightRequest = 32,
            CornerRadius = 4,
            BackgroundColor = Theme.Current.Control,
            TextColor = Theme.Current.TextSecondary,
            HorizontalOptions = LayoutOptions.Center,
            IsEnabled = false,
        };
        _salin.Clicked += BtnSalinKlik;

        var cara = new Label
        {
            Text = Bahasa.Translate("Bagikan kode ini ke teknisi lain. Mereka mengisinya waktu mendaftar akun baru."),
            FontSize = 12,
            TextColor = Theme.Current.TextMuted,
            LineBreakMode = LineBreakMode.WordWrap,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        _jumlah = new Label { FontSize = 13, TextColor = Theme.Current.TextSecondary, HorizontalTextAlignment = TextAlignment.Center };
        _hari = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.TextPrimary, HorizontalTextAlignment = TextAlignment.Center };
        _rincian = new VerticalStackLayout { Spacing = 2 };

        // KontrakTiket.Aktif chooses the rule text; Tampil and PemicuIndonesia read the same flag,
        // so the explanation, counts label and reward rows agree.
        var catatan = new Label
        {
            Text = KontrakTiket.Aktif
                ? Bahasa.Translate("Hadiah untuk Anda, per orang yang memakai kode Anda: +3 hari saat ia membeli pertama kali; +7, +14, atau +30 hari saat ia membeli 3 bulan, 6 bulan, atau 1 tahun. Hari hadiah masuk sendiri ke masa lisensi Anda.")
                : Bahasa.Translate("Hadiah untuk Anda, per orang yang memakai kode Anda: +3 hari saat ia mendaftar dan membuka board pertama; +7, +14, atau +30 hari saat ia membeli 3 bulan, 6 bulan, atau 1 tahun. Hari hadiah masuk sendiri ke masa lisensi Anda."),
            FontSize = 11,
            TextColor = Theme.Current.TextMuted,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        var harap = new Label
        {
            Text = Bahasa.Translate("Komisi uang dicairkan lewat akun seller GSM PAY. Hubungi admin untuk mendaftar."),
            FontSize = 11,
            TextColor = Theme.Current.TextMuted,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        // Hidden until TampilHasil is given non-empty text.
        _hasil = new Label { FontSize = 11, TextColor = Theme.Current.TextMuted, LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Center, IsVisible = false };
        _muat = new Button
        {
            Text = Bahasa.Translate("SEGARKAN"),
            FontSize = 11,
            HeightRequest = 32,
            CornerRadius = 4,
            BackgroundColor = Theme.Current.Control,
            TextColor = Theme.Current.TextSecondary,
        };
        _muat.Clicked += BtnMuatKlik;

        var kartu = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(20, 18),
            BackgroundColor = Theme.Current.Control,
            MaximumWidthRequest = 460,
            HorizontalOptions = LayoutOptions.Center,
            Children = { judul, labelKode, _kode, _salin, cara, _jumlah, _hari, _rincian, catatan, harap, _hasil, _muat },
        };
        var kartuKomponen = new Border
        {
            Stroke = Theme.Current.SurfaceStroke,
            StrokeThickness = 1,
            Padding = new Thickness(0),
            Content = kartu,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        var tutupBtn = new Button
        {
            Text = Bahasa.Translate("KEMBALI"),
            FontSize = 12,
            HeightRequest = 34,
            MinimumWidthRequest = 160,
            CornerRadius = 4,
            BackgroundColor = Theme.Current.Control,
            TextColor = Theme.Current.TextSecondary,
            HorizontalOptions = LayoutOptions.Center,
        };
        tutupBtn.Clicked += BtnTutupKlik;

        var konten = new VerticalStackLayout
        {
            Spacing = 16,
            VerticalOptions = LayoutOptions.Center,
            Children = { kartuKomponen, tutupBtn },
        };
        return new ScrollView { Content = konten };
    }

    /// <summary>
    /// An async void method: every exception is caught here, and the finally block re-enables
    /// refresh and clears the busy flag whether the load succeeded, failed or timed out.
    /// </summary>
    private async void Muat()
    {
        if (_sedangMuat) return;
        _sedangMuat = true;
        _muat.IsEnabled = false;
        TampilHasil(Bahasa.Translate("Mengambil data hadiah…"), Theme.Current.TextMuted);
        try
        {
            var unitId = _store is null ? "" : await new SimpananUnit(_store).UnitIdAsync();
            var kunci = _store is null ? null : await new SimpananKunciDevice(_store).MuatAsync();
            // A missing unit id, a missing key or a key whose Lengkap is false all stop before any
            // network call.
            if (string.IsNullOrEmpty(unitId) || kunci == null || !kunci.Lengkap)
            {
                TampilHasil(Bahasa.Translate("Unit komputer ini belum aktif atau kuncinya hilang. Tutup aplikasi lalu buka lagi."), Theme.Current.WarnAccent);
                return;
            }
            var klien = new KlienKonten(Valrorio.Lite.App.Services.LicenseServer.Url);
            // One token covers both requests, so the 20 seconds bound the whole exchange rather
            // than each call; expiry surfaces as OperationCanceledException.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var siap = await klien.ChallengeAsync(unitId, "hadiah", cts.Token);
            if (!siap.Ok)
            {
                TampilHasil(Galat(siap), Theme.Current.WarnAccent);
                return;
            }
            // The nonce from the challenge step is passed here, so the two calls must run in this
            // order with the same unit id.
            var r = await klien.HadiahAsync(unitId, kunci, siap.Nonce, cts.Token);
            if (!r.Ok)
            {
                TampilHasil(Galat(r), Theme.Current.WarnAccent);
                return;
            }
            Tampil(r);
            // Empty text hides the status label once data is shown.
            TampilHasil("", Theme.Current.TextMuted);
        }
        catch (OperationCanceledException)
        {
            TampilHasil(Bahasa.Translate("Tidak ada sambungan ke server."), Theme.Current.WarnAccent);
        }
        catch (Exception e)
        {
            TampilHasil(Bahasa.Translate("Data hadiah tidak dapat diambil: ") + e.Message, Theme.Current.WarnAccent);
        }
        finally
        {
            _sedangMuat = false;
            _muat.IsEnabled = true;
        }
    }

    private void Tampil(KontenReply r)
    {
        // A null code is treated as empty, shown as a dash, and leaves copying disabled.
        _kodeMilik = r.KodeReferral ?? "";
        _kode.Text = _kodeMilik.Length > 0 ? _kodeMilik : "—";
        _salin.IsEnabled = _kodeMilik.Length > 0;
        _jumlah.Text = string.Format(KontrakTiket.Aktif
            ? Bahasa.Translate("Memakai kode Anda: {0} orang · sudah menghasilkan hadiah: {1}")
            : Bahasa.Translate("Memakai kode Anda: {0} orang · sudah aktif: {1}"), r.JumlahRujukan, r.JumlahAktif);
        _hari.Text = string.Format(Bahasa.Translate("Hadiah didapat: {0} hari"), r.HariDidapat);
        // Cleared first so a refresh replaces the rows instead of appending duplicates.
        _rincian.Clear();
        foreach (var item in r.Rincian)
        {
            // A timestamp outside HariValid drops the date prefix; for example At = 0 with trigger
            // "trial" and Hari = 3 renders only the translated trigger followed by "·  +3" and the
            // translated word for days.
            var tanggal = HariValid(item.At) ? DateTimeOffset.FromUnixTimeSeconds(item.At).ToLocalTime().ToString("dd-MM-yyyy") + "  ·  " : "";
            _rincian.Add(new Label
            {
                FontSize = 11,
                TextColor = Theme.Current.TextSecondary,
                Text = $"{tanggal}{PemicuIndonesia(item.Pemicu)}  ·  +{item.Hari} {Bahasa.Translate("hari")}",
            });
        }
    }

    /// <summary>
    /// Only "trial" is always translated; the purchase triggers are translated only when
    /// KontrakTiket.Aktif is set, otherwise the raw trigger string is shown, and null becomes
    /// empty.
    /// </summary>
    private static string PemicuIndonesia(string pemicu) => pemicu switch
    {
        "trial" => Bahasa.Translate("daftar + buka board pertama"),
        "beli_pertama" when KontrakTiket.Aktif => Bahasa.Translate("pembelian pertama"),
        "beli_3b" when KontrakTiket.Aktif => Bahasa.Translate("beli 3 bulan"),
        "beli_6b" when KontrakTiket.Aktif => Bahasa.Translate("beli 6 bulan"),
        "beli_12b" when KontrakTiket.Aktif => Bahasa.Translate("beli 1 tahun"),
        _ => pemicu ?? "",
    };

    private static string Galat(KontenReply r)
    {
        // A zero status or a "network" error is reported as no connection before any specific
        // error code is examined.
        if (r.Status == 0 || r.Error == "network") return Bahasa.Translate("Tidak ada sambungan ke server.");
        return r.Error switch
        {
            "belum_registrasi" => Bahasa.Translate("Komputer ini belum terdaftar. Masuk akun di ONION FIXIT dulu, lalu coba lagi."),
            "rate_limited" => Bahasa.Translate("Terlalu sering. Tunggu beberapa menit, lalu coba lagi."),
            "denied" => Bahasa.Translate("Lisensi komputer ini bermasalah. Buka AKUN → LISENSI untuk melihat sebabnya."),
            _ => r.Describe(),
        };
    }

    private async void BtnSalinKlik(object? sender, EventArgs e)
    {
        // Guards against a click arriving before a code has loaded.
        if (_kodeMilik.Length == 0) return;
        try
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(_kodeMilik);
            TampilHasil(Bahasa.Translate("Kode disalin."), Theme.Current.TextSecondary);
        }
        catch
        {
            // Any clipboard failure is reported in the status label instead of propagating out of
            // the async void handler.
            TampilHasil(Bahasa.Translate("Kode tidak dapat disalin. Ketik manual dari layar."), Theme.Current.WarnAccent);
        }
    }

    /// <summary>
    /// Keeps the value within the range DateTimeOffset.FromUnixTimeSeconds accepts, so zero,
    /// negative or oversized timestamps show no date instead of throwing.
    /// </summary>
    private static bool HariValid(long detik) => detik > 0 && detik < 253_402_300_799;

    private async void BtnTutupKlik(object? sender, EventArgs e)
    {
        try
        {
            // Pops only when a modal is on the stack; if the page was pushed non-modally the
            // button does nothing, and any navigation exception is swallowed.
            if (Navigation is { ModalStack.Count: > 0 }) await Navigation.PopModalAsync();
        }
        catch { }
    }

    private void BtnMuatKlik(object? sender, EventArgs e) => Muat();

    private void TampilHasil(string teks, Microsoft.Maui.Graphics.Color warna)
    {
        // Makes calls harmless if they arrive before Bangun has created the label.
        if (_hasil is null) return;
        _hasil.Text = teks;
        _hasil.TextColor = warna;
        _hasil.IsVisible = teks.Length > 0;
    }
}
