/*
 * Shows a one-time pairing QR code for an Android phone, along with the phone currently paired to
 * this computer, and offers buttons to regenerate the code, refresh the status and unpair. Every
 * server action loads the unit id and device key from the secret store, asks for a challenge named
 * after the action, then sends the request with that nonce under a 20-second timeout. On the first
 * appearance the page builds a QR and then loads the status. A one-second dispatcher timer counts
 * the code down and reloads the status when it runs out. The shared counter _gen is bumped by each
 * new QR and by leaving the page, which lets stale timers and late server replies discard
 * themselves.
 */
namespace Valrorio.Lite.App.Pages;

/// <summary>Layar fitur "Pasang HP Android" — QR pasangan sekali pakai dari server.
///
/// Komputer meminta satu QR ke server ( <c>pairing_buat</c> , dengan kunci perangkatnya sendiri). HP
/// memindai QR berawalan <see cref="AwalanQr"/>.</summary>
public sealed class PairingQrPage : ContentPage
{
    // Pemindai HP mengenali awalan ini lebih dulu.
    public const string AwalanQr = "onionfixit:pair:v1:";

    /// <summary>
    /// Used when the remaining seconds computed in BuatAsync are zero or less, or above 900, so the
    /// countdown then starts at 5:00.
    /// </summary>
    const int JamDisplay = 300;   // detik — cadangan bila BerlakuSampai dari server tidak masuk akal.

    /// <summary>
    /// Nullable so that MuatKunciAsync can treat a missing store like a missing key and report no
    /// unit.
    /// </summary>
    readonly Valrorio.App.Services.ISecretStore? _store;

    /// <summary>
    /// These controls are created in Roots, which the constructor calls, so they are set before any
    /// handler or timer can run.
    /// </summary>
    Image  _qr = null!;
    Label  _sisa = null!;
    Label  _namaHp = null!;
    Label  _pesan = null!;
    Button _buatUlang = null!;
    Button _lepasBtn = null!;
    Button _segarkan = null!;

    bool _aktif;        // layar berjalan
    bool _dimuat;       // QR + status pertama sudah dimuat
    /// <summary>
    /// This flag guards only BuatAsync; status and unpair requests can still run alongside a QR
    /// request.
    /// </summary>
    bool _sedang;       // sedang ada permintaan ke server
    int  _gen;          // menghitung QR — umpan QR basi berhenti sendiri

    public PairingQrPage(Valrorio.App.Services.ISecretStore store)
    {
        _store = store;

        Title           = Bahasa.Translate("Pasang HP Android");
        BackgroundColor = Theme.Current.PageBg;
        Padding         = new Thickness(24, 20);
        Content         = Roots();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _aktif = true;
        // Later appearances only mark the page active; the QR cleared in OnDisappearing is not
        // rebuilt until BUAT ULANG is pressed.
        if (_dimuat) return;
        _dimuat = true;
        MuatAwal();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Clearing this flag stops the countdown timer on its next tick and makes a BuatAsync
        // still waiting on the server drop its result.
        _aktif = false;
        _gen++;   // QR lama langsung tak berlaku (timer-nya berdasar gen)
        if (_qr is not null) _qr.Source = null;   // jangan tampilkan QR lama saat layar kembali muncul
    }

    View Roots()
    {
        var judul = new Label
        {
            Text            = Bahasa.Translate("PASANG HP ANDROID"),
            FontSize        = 18, FontAttributes = FontAttributes.Bold,
            TextColor       = Theme.Current.TextPrimary, HorizontalTextAlignment = TextAlignment.Center
        };

        var pengantar = new Label
        {
            Text            = Bahasa.Translate("Di HP Android, buka ONION FIXIT lalu pindai QR ini. HP yang sebelumnya terpasang otomatis dilepas."),
            FontSize        = 12, TextColor = Theme.Current.TextMuted,
            LineBreakMode   = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Center
        };

        _qr = new Image
        {
            WidthRequest = 260, HeightRequest = 260,
            Aspect       = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Center,
            IsVisible    = false
        };

        _sisa = new Label
        {
            FontSize = 12, TextColor = Theme.Current.TextSecondary,
            HorizontalTextAlignment = TextAlignment.Center
        };

        var jaga = new Label
        {
            Text = Bahasa.Translate("Jangan tunjukkan QR ini ke orang lain. Siapa pun yang memindainya bisa memasang HP-nya dan menggantikan HP Anda."),
            FontSize = 11, TextColor = Theme.Current.WarnAccent,
            LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Center
        };

        _buatUlang = new Button
        {
            Text = Bahasa.Translate("BUAT ULANG"),
            FontSize = 12, HeightRequest = 38, CornerRadius = 4,
            BackgroundColor = Theme.Current.Accent, TextColor = Theme.Current.PageBg
        };
        // BuatAsync ignores clicks that arrive while its own request is still running, so repeated
        // presses do not stack requests.
        _buatUlang.Clicked += async (_, _) => await BuatAsync();

        _pesan = new Label
        {
            FontSize = 11, TextColor = Theme.Current.TextMuted,
            LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Center,
            MinimumHeightRequest = 30
        };

        var terpasang = new Label
        {
            Text = Bahasa.Translate("HP TERPASANG"),
            FontSize = 11, FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1.4, TextColor = Theme.Current.TextMuted
        };

        _namaHp = new Label
        {
            Text = "…", FontSize = 12, TextColor = Theme.Current.TextSecondary,
            LineBreakMode = LineBreakMode.WordWrap, VerticalTextAlignment = TextAlignment.Center
        };

        _segarkan = new Button
        {
            Text = Bahasa.Translate("SEGARKAN"), FontSize = 11, HeightRequest = 30, CornerRadius = 4,
            BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextSecondary
        };
        _segarkan.Clicked += async (_, _) => await MuatStatusAsync();

        // Starts disabled and is enabled only by MuatStatusAsync after the server reports a paired
        // phone.
        _lepasBtn = new Button
        {
            Text = Bahasa.Translate("LEPAS HP"), FontSize = 11, HeightRequest = 30, CornerRadius = 4,
            BackgroundColor = Theme.Current.AccentDeep, TextColor = Theme.Current.TextPrimary,
            IsEnabled = false
        };
        _lepasBtn.Clicked += async (_, _) => await LepasAsync();

        // The phone name takes the remaining width, while the refresh and unpair buttons take only
        // their own size.
        var statusBaris = new Grid { ColumnSpacing = 8 };
        statusBaris.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        statusBaris.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        statusBaris.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        statusBaris.Add(_namaHp,    0, 0);
        statusBaris.Add(_segarkan,  1, 0);
        statusBaris.Add(_lepasBtn,  2, 0);

        var kartu = new VerticalStackLayout
        {
            Spacing = 10, Padding = new Thickness(20, 18),
            BackgroundColor = Theme.Current.Control, MaximumWidthRequest = 460,
            HorizontalOptions = LayoutOptions.Center
        };

        kartu.Add(judul);
        kartu.Add(pengantar);
        kartu.Add(_qr);
        kartu.Add(_sisa);
        kartu.Add(jaga);
        kartu.Add(_buatUlang);
        kartu.Add(_pesan);
        kartu.Add(terpasang);
        kartu.Add(statusBaris);

        var garis = new Border
        {
            Stroke      = Theme.Current.SurfaceStroke, StrokeThickness = 1,
            Padding     = new Thickness(0),
            Content     = kartu,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center
        };

        var kembali = new Button
        {
            Text = Bahasa.Translate("KEMBALI"), FontSize = 12, HeightRequest = 34, MinimumWidthRequest = 160,
            CornerRadius = 4, BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextSecondary,
            HorizontalOptions = LayoutOptions.Center
        };
        kembali.Clicked += async (_, _) => await TutupAsync();

        var akar = new VerticalStackLayout
        {
            Spacing = 16, VerticalOptions = LayoutOptions.Center,
            Children = { garis, kembali }
        };
        // The ScrollView keeps the card reachable when the window is shorter than its content.
        return new ScrollView { Content = akar };
    }

    // ── Tindakan ───────────────────────────────────────────────────────────────────────────
    async void MuatAwal()
    {
        // The QR request finishes before the status load starts; the two never run in parallel.
        await BuatAsync().ConfigureAwait(true);
        await MuatStatusAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Lets the synchronous timer callback in Hitung start a status reload without awaiting it.
    /// </summary>
    async void SegarkanStatus() => await MuatStatusAsync().ConfigureAwait(true);

    async Task BuatAsync()
    {
        if (_sedang) return;
        _sedang = true;
        _buatUlang.IsEnabled = false;
        // Taking a new generation here makes any countdown left over from an earlier QR stop at
        // its next tick.
        int gen = ++_gen;
        _qr.Source    = null;
        _qr.IsVisible = false;
        _sisa.Text    = "";
        Pesan(Bahasa.Translate("Meminta QR ke server…"), Theme.Current.TextMuted);

        byte[]? bytesQr = null;
        try
        {
            var (unitId, kunci) = await MuatKunciAsync().ConfigureAwait(true);
            // MuatKunciAsync returns a null unit id when the store, the id or a complete device
            // key is missing.
            if (unitId is null)
            {
                Pesan(Bahasa.Translate("Unit komputer ini belum aktif atau kuncinya hilang. Tutup aplikasi lalu buka lagi."), Theme.Current.WarnAccent);
                return;
            }

            var klien = new Valrorio.App.Konten.KlienKonten(Services.LicenseServer.Url);
            // One token covers both the challenge and the create call, so together they get 20
            // seconds; a timeout lands in the OperationCanceledException handler.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            // The challenge is requested for this specific action name, and its nonce is passed to
            // the call that follows.
            var challenge = await klien.ChallengeAsync(unitId, "pairing_buat", cts.Token).ConfigureAwait(true);
            if (!challenge.Ok) { Pesan(JelaskanBalasan(challenge), Theme.Current.WarnAccent); return; }

            var hasil = await klien.PairingBuatAsync(unitId, kunci, challenge.Nonce, cts.Token).ConfigureAwait(true);
            if (!hasil.Ok) { Pesan(JelaskanBalasan(hasil), Theme.Current.WarnAccent); return; }

            if (!_aktif || gen != _gen) return;   // layar tertutup (atau ada permintaan baru) sementara menunggu server

            // The phone's scanner looks for AwalanQr followed by the pairing code returned by the
            // server.
            bytesQr = BuatPng(AwalanQr + hasil.KodePairing);
            // The factory builds a fresh MemoryStream over the same bytes each time it is called,
            // so the image can be read more than once.
            _qr.Source    = ImageSource.FromStream(() => new MemoryStream(bytesQr));
            _qr.IsVisible = true;
            Pesan("", Theme.Current.TextMuted);

            // For example, an expiry 180 seconds from now gives 180, shown as 3:00. An expiry that
            // has already passed, or is more than 900 seconds ahead, falls back to JamDisplay.
            long sisa = hasil.BerlakuSampai - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (sisa <= 0 || sisa > 900) sisa = JamDisplay;
            Hitung(gen, (int)sisa);
        }
        catch (OperationCanceledException)
        {
            Pesan(Bahasa.Translate("Tidak ada sambungan ke server."), Theme.Current.WarnAccent);
        }
        catch (Exception ex)
        {
            Pesan(Bahasa.Translate("QR tidak dapat dibuat: ") + ex.Message, Theme.Current.WarnAccent);
        }
        finally
        {
            // Runs on every path, including the early returns, so the flag is cleared and the
            // button is never left disabled.
            _sedang = false;
            _buatUlang.IsEnabled = true;
        }
    }

    // Memuat unit + kuncinya sendiri.
    async Task<(string? unitId, Valrorio.App.Konten.KunciDevice? kunci)> MuatKunciAsync()
    {
        if (_store is null) return (null, null);
        var unitId = await new Valrorio.App.Konten.SimpananUnit(_store).UnitIdAsync().ConfigureAwait(true);
        var kunci = await new Valrorio.App.Konten.SimpananKunciDevice(_store).MuatAsync().ConfigureAwait(true);
        // Callers test only unitId, so a non-null id always comes with a non-null, complete key,
        // which is why they use kunci!.
        return (string.IsNullOrEmpty(unitId) || kunci is null || !kunci.Lengkap) ? (null, null) : (unitId, kunci);
    }

    // ── Status: berpasangan tidaknya unit ini + nama HP terakhir dari server ────────────────
    async Task MuatStatusAsync()
    {
        // Disabled for the whole request and re-enabled in finally, so refresh clicks cannot
        // overlap.
        _segarkan.IsEnabled = false;
        try
        {
            var (unitId, kunci) = await MuatKunciAsync().ConfigureAwait(true);
            // Every failure path below also disables unpair, since there is no confirmed paired
            // phone to remove.
            if (unitId is null) { _namaHp.Text = Bahasa.Translate("Tidak diketahui."); _lepasBtn.IsEnabled = false; return; }

            var klien = new Valrorio.App.Konten.KlienKonten(Services.LicenseServer.Url);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            var challenge = await klien.ChallengeAsync(unitId, "pairing_status", cts.Token).ConfigureAwait(true);
            if (!challenge.Ok) { _namaHp.Text = JelaskanBalasan(challenge); _lepasBtn.IsEnabled = false; return; }

            var hasil = await klien.PairingStatusAsync(unitId, kunci!, challenge.Nonce, cts.Token).ConfigureAwait(true);
            if (!hasil.Ok) { _namaHp.Text = JelaskanBalasan(hasil); _lepasBtn.IsEnabled = false; return; }

            if (!hasil.Terpasang)
            {
                _namaHp.Text         = Bahasa.Translate("Belum ada HP yang terpasang.");
                _lepasBtn.IsEnabled  = false;
                return;
            }

            // A blank device name falls back to a generic label. The date suffix, in local time,
            // is added only when LayakTanggal accepts the timestamp; zero, negative or oversized
            // values show the bare name.
            string nama = string.IsNullOrWhiteSpace(hasil.NamaPerangkat) ? Bahasa.Translate("HP Android") : hasil.NamaPerangkat!;
            _namaHp.Text = LayakTanggal(hasil.Sejak)
                ? nama + "  ·  " + Bahasa.Translate("sejak") + " " + DateTimeOffset.FromUnixTimeSeconds(hasil.Sejak).ToLocalTime().ToString("dd-MM-yyyy HH:mm")
                : nama;
            _lepasBtn.IsEnabled = true;
        }
        catch (OperationCanceledException) { _namaHp.Text = Bahasa.Translate("Tidak ada sambungan ke server."); }
        catch (Exception)                  { _namaHp.Text = Bahasa.Translate("Tidak diketahui."); }
        finally { _segarkan.IsEnabled = true; }
    }

    async Task LepasAsync()
    {
        bool ya;
        try
        {
            // A failure to show the dialog is treated like pressing cancel.
            ya = await DisplayAlert(
                Bahasa.Translate("Lepas HP ini?"),
                Bahasa.Translate("HP itu langsung berhenti bisa dipakai sampai dipasang ulang dari komputer ini."),
                Bahasa.Translate("Ya, lepas"), Bahasa.Translate("Batal")).ConfigureAwait(true);
        }
        catch (Exception) { return; }
        if (!ya) return;

        // Re-enabled only through the MuatStatusAsync call in finally, which runs on every path,
        // including the early returns.
        _lepasBtn.IsEnabled = false;
        try
        {
            var (unitId, kunci) = await MuatKunciAsync().ConfigureAwait(true);
            if (unitId is null) return;

            var klien = new Valrorio.App.Konten.KlienKonten(Services.LicenseServer.Url);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

            var challenge = await klien.ChallengeAsync(unitId, "pairing_lepas", cts.Token).ConfigureAwait(true);
            if (!challenge.Ok) { Pesan(JelaskanBalasan(challenge), Theme.Current.WarnAccent); return; }

            var hasil = await klien.PairingLepasAsync(unitId, kunci!, challenge.Nonce, cts.Token).ConfigureAwait(true);
            if (!hasil.Ok) { Pesan(JelaskanBalasan(hasil), Theme.Current.WarnAccent); return; }

            // Dilepas being false means the server had no paired phone to remove.
            Pesan(hasil.Dilepas ? Bahasa.Translate("HP sudah dilepas.") : Bahasa.Translate("Belum ada HP yang terpasang."), Theme.Current.TextSecondary);
        }
        catch (OperationCanceledException) { Pesan(Bahasa.Translate("Tidak ada sambungan ke server."), Theme.Current.WarnAccent); }
        catch (Exception ex)               { Pesan(Bahasa.Translate("HP tidak dapat dilepas: ") + ex.Message, Theme.Current.WarnAccent); }
        finally { await MuatStatusAsync().ConfigureAwait(true); }
    }

    // ── QR → PNG via QRCoder ───────────────────────────────────────────────────────────────
    static byte[] BuatPng(string teks)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        using var data      = generator.CreateQrCode(teks, QRCoder.QRCodeGenerator.ECCLevel.M);
        // Uses error-correction level M and 10 pixels per module; the true argument draws the
        // quiet-zone border around the code.
        var bytes = new QRCoder.PngByteQRCode(data).GetGraphic(10, true);
        return bytes;
    }

    void Hitung(int gen, int sisa)
    {
        TampilkanSisa(sisa);
        // Each tick first checks the active flag and the generation, so a newer QR or leaving the
        // page ends this timer by returning false.
        Dispatcher.StartTimer(TimeSpan.FromSeconds(1), () =>
        {
            if (!_aktif || gen != _gen) return false;
            // For example, sisa 3 shows 0:03 at once, then 0:02 and 0:01 on the next ticks; the
            // third tick reaches 0 and hides the QR.
            if (--sisa > 0) { TampilkanSisa(sisa); return true; }
            _qr.Source    = null;
            _qr.IsVisible = false;
            _sisa.Text    = Bahasa.Translate("QR sudah kedaluwarsa. Tekan BUAT ULANG.");
            // The status is reloaded on expiry so the label shows whether a phone paired during
            // the countdown.
            SegarkanStatus();
            return false;
        });
    }

    /// <summary>
    /// Formats minutes and zero-padded seconds; for example, 65 seconds becomes 1:05.
    /// </summary>
    void TampilkanSisa(int detik) => _sisa.Text = Bahasa.Translate("Berlaku") + " " + (detik / 60) + ":" + (detik % 60).ToString("00");

    async Task TutupAsync()
    {
        // Pops only when a modal stack is present; any navigation error is swallowed, so the
        // button then does nothing.
        try { if (Navigation is not null && Navigation.ModalStack.Count > 0) await Navigation.PopModalAsync().ConfigureAwait(true); } catch { }
    }

    static string JelaskanBalasan(Valrorio.App.Konten.KontenReply balasan)
    {
        // Status 0 or the network code counts as no connection before the error code is matched;
        // unknown codes fall back to the reply's own Describe text.
        if (balasan.Status == 0 || balasan.Error == "network") return Bahasa.Translate("Tidak ada sambungan ke server.");
        return balasan.Error switch
        {
            "belum_registrasi"               => Bahasa.Translate("Komputer ini belum terdaftar. Masuk akun di ONION FIXIT dulu, lalu coba lagi."),
            "expired" or "dicabut" or "denied" => Bahasa.Translate("Lisensi komputer ini bermasalah. Buka AKUN → LISENSI untuk melihat sebabnya."),
            "rate_limited"                   => Bahasa.Translate("Terlalu sering. Tunggu beberapa menit, lalu coba lagi."),
            _                                => balasan.Describe()
        };
    }

    void Pesan(string teks, Microsoft.Maui.Graphics.Color warna)
    {
        if (_pesan is null) return;
        _pesan.Text      = teks;
        _pesan.TextColor = warna;
        // Empty text hides the label entirely, so no blank message line is left in the card.
        _pesan.IsVisible = teks.Length > 0;
    }

    // `ts` rusak/absurd → jangan pernah membuat istilah "sejak" meledak; pakai nama tanpa tanggal saja.
    static bool LayakTanggal(long ts) => ts > 0 && ts < 253402300799L;
}
