/*
 * Collects a license code, ensures a device key exists, sends the code with the machine id and key
 * to the license server, and on success stores the unit id, token and code, replaces any stored
 * receipt, then shows the account page. A flag fixed at construction switches the explanatory text
 * and the exit button. Without the flag, the exit button quits the app. With it, the button checks
 * whether a stored unit is active and routes to the license page or a resumed account page. A busy
 * flag plus a disabled button keep a second activation from starting while one is in progress.
 */
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Layar aktivasi lisensi. Tombol di bawah kartu menutup aplikasi, atau—pada
/// alur lisensi lama—kembali ke halaman akun.
/// </summary>
public sealed class AktivasiPage : ContentPage
{
    private readonly ISecretStore secretStore;
    private Entry? kodeEntry;
    private Button? aktifkanButton;
    /// <summary>
    /// Set for the whole activation attempt, because both pressing Enter in the entry and clicking
    /// the button call ActivateLicense, and neither may start an overlapping request.
    /// </summary>
    private bool sedangProses;
    private Label? statusLabel;
    /// <summary>
    /// Fixed in the constructor; it picks the explanatory text, the exit button label and the
    /// branch taken in CloseRoute.
    /// </summary>
    private readonly bool lisensiLama;

    /// <summary>
    /// The public constructor always uses the ordinary flow, where the exit button quits the
    /// application.
    /// </summary>
    public AktivasiPage(ISecretStore store) : this(store, false) { }

    internal AktivasiPage(ISecretStore store, bool lisensiLama)
    {
        secretStore = store;
        this.lisensiLama = lisensiLama;
        // Judul tetap "Aktivasi"; perbedaan alur hidup di subjudul.
        Title = Bahasa.Translate("Aktivasi");
        BackgroundColor = Theme.Current.PageBg;
        Padding = new Thickness(24, 20);
        // Built after lisensiLama is assigned, because BuildContent reads the flag to choose
        // texts.
        Content = BuildContent();
    }

    private View BuildContent()
    {
        Label judul = new Label
        {
            Text = Bahasa.Translate("AKTIVASI ONION FIXIT"),
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Current.TextPrimary,
            HorizontalTextAlignment = TextAlignment.Center,
        };

        Label keterangan = new Label
        {
            Text = lisensiLama
                ? Bahasa.Translate("Akun ini memakai lisensi dari kode. Ketik lagi kode lisensi yang dulu Anda pakai. Kalau kodenya hilang, hubungi admin dan sebutkan email akun Anda.")
                : Bahasa.Translate("Masukkan kode lisensi yang Anda terima saat membeli. Alat tidak perlu dicolok untuk langkah ini."),
            FontSize = 12,
            TextColor = Theme.Current.TextMuted,
            LineBreakMode = LineBreakMode.WordWrap,
            HorizontalTextAlignment = TextAlignment.Center,
        };

        kodeEntry = new Entry
        {
            Placeholder = Bahasa.Translate("kode lisensi"),
            FontSize = 14,
            TextColor = Theme.Current.TextPrimary,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        kodeEntry.Completed += ActivateLicense;

        aktifkanButton = new Button
        {
            Text = Bahasa.Translate("Aktifkan"),
            FontSize = 13,
            HeightRequest = 40,
            CornerRadius = 4,
            BackgroundColor = Theme.Current.Accent,
            TextColor = Theme.Current.PageBg,
        };
        aktifkanButton.Clicked += ActivateLicense;

        statusLabel = new Label
        {
            FontSize = 11,
            TextColor = Theme.Current.TextMuted,
            LineBreakMode = LineBreakMode.WordWrap,
            HorizontalTextAlignment = TextAlignment.Center,
            MinimumHeightRequest = 44,
        };

        // Shows the same machine id that ActivateLicense sends to the server, with an extra marker
        // appended when SidikMesin.Kuat is false.
        Label idMesin = new Label
        {
            Text = Bahasa.Translate("id mesin  ") + SidikMesin.Nilai + (SidikMesin.Kuat ? "" : Bahasa.Translate("  (lemah)")),
            FontSize = 10,
            TextColor = Theme.Current.TextMuted,
            HorizontalTextAlignment = TextAlignment.Center,
        };

        Button tombolKeluar = new Button { Text = lisensiLama ? Bahasa.Translate("KEMBALI") : Bahasa.Translate("Tutup"), FontSize = 12, HeightRequest = 34, MinimumWidthRequest = 160, CornerRadius = 4, BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextSecondary, HorizontalOptions = LayoutOptions.Center };
        tombolKeluar.Clicked += CloseRoute;

        VerticalStackLayout kartu = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(20, 18), BackgroundColor = Theme.Current.Control, MaximumWidthRequest = 460, HorizontalOptions = LayoutOptions.Center };
        kartu.Add(judul);
        kartu.Add(keterangan);
        kartu.Add(kodeEntry);
        kartu.Add(aktifkanButton);
        kartu.Add(statusLabel);
        kartu.Add(idMesin);
        Border bingkai = new Border { Stroke = Theme.Current.SurfaceStroke, StrokeThickness = 1, Padding = new Thickness(0), Content = kartu, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };

        // Logo dulu, baru kartu, baru tombol keluar.
        VerticalStackLayout isi = new VerticalStackLayout { Spacing = 16, VerticalOptions = LayoutOptions.Center };
        isi.Add(new KepalaMerek(230));
        isi.Add(bingkai);
        isi.Add(tombolKeluar);

        return new ScrollView { Content = isi };
    }

    private async void ActivateLicense(object? sender, EventArgs e)
    {
        if (sedangProses) return;

        // A missing entry or null text becomes an empty string, and surrounding whitespace is
        // trimmed, so a code of only spaces counts as empty.
        string kode = kodeEntry?.Text?.Trim() ?? "";
        if (kode.Length == 0)
        {
            ShowStatus(Bahasa.Translate("Kode lisensi masih kosong."), Theme.Current.WarnAccent);
            return;
        }
        if (secretStore is null)
        {
            ShowStatus(Bahasa.Translate("Penyimpanan aman tidak tersedia di perangkat ini."), Theme.Current.WarnAccent);
            return;
        }

        // The busy flag and disabled button are set before the first await, so a second click
        // arriving during the network call returns at the guard above.
        sedangProses = true;
        aktifkanButton!.IsEnabled = false;
        ShowStatus(Bahasa.Translate("Menghubungi server…"), Theme.Current.TextMuted);

        try
        {
            // A null key stops the attempt before anything is sent to the server.
            KunciDevice? kunci = await new SimpananKunciDevice(secretStore).PastikanAsync();
            if (kunci is null)
            {
                ShowStatus(Bahasa.Translate("Kunci perangkat tidak dapat dibuat."), Theme.Current.WarnAccent);
                return;
            }

            KontenReply balasan = await new KlienKonten(LicenseServer.Url).AktivasiAsync(kode, SidikMesin.Nilai, kunci, CancellationToken.None);
            // Success needs both Ok and a non-empty UnitId; otherwise the reply's own description
            // is shown as the status.
            if (!balasan.Ok || string.IsNullOrEmpty(balasan.UnitId))
            {
                ShowStatus(balasan.Describe(), Theme.Current.WarnAccent);
                return;
            }

            // The code is stored together with the unit id and token; a false result stops before
            // the receipt and navigation steps.
            if (!await new SimpananUnit(secretStore).SimpanAsync(balasan.UnitId, balasan.TokenHex, kode))
            {
                ShowStatus(Bahasa.Translate("Aktivasi tidak dapat disimpan di perangkat ini. Tutup aplikasinya, buka lagi, lalu ulangi."), Theme.Current.WarnAccent);
                return;
            }

            // Resi lama dibuang sebelum menyimpan yang baru.
            SimpananResi resi = new SimpananResi(secretStore);
            await resi.LupakanAsync();
            // The old receipt was forgotten unconditionally, so a reply without a complete ResiA
            // leaves no receipt stored at all.
            if (balasan.ResiA is { Lengkap: true })
            {
                await resi.SimpanAAsync(balasan.ResiA);
            }

            ShowStatus(Bahasa.Translate("Aktivasi selesai."), Theme.Current.TextSecondary);
            App.ShowPage<Pages.AkunPage>();
        }
        catch (Exception ex)
        {
            // Network or storage exceptions end up here with their message appended to the status
            // text.
            ShowStatus(Bahasa.Translate("Aktivasi gagal: ") + ex.Message, Theme.Current.WarnAccent);
        }
        finally
        {
            // Runs on every exit path, including the early returns above, so the button is always
            // re-enabled.
            sedangProses = false;
            aktifkanButton!.IsEnabled = true;
        }
    }

    private async void CloseRoute(object? sender, EventArgs e)
    {
        // Outside the legacy-license flow there is no page to return to, so the exit button quits
        // the app.
        if (!lisensiLama)
        {
            Application.Current?.Quit();
            return;
        }

        try
        {
            bool aktif = false;
            try
            {
                // A missing store or an exception leaves aktif false; ConfigureAwait(true) resumes
                // on the captured context, where the page navigation below runs.
                aktif = secretStore is not null && await new SimpananUnit(secretStore).AktifAsync().ConfigureAwait(true);
            }
            catch (Exception)
            {
                // Status unit yang tak terbaca dianggap tidak aktif.
            }

            if (aktif)
            {
                // An active stored unit goes to the license page with the arguments shown; any
                // other case reopens the account page through OpenResumed.
                App.ShowPage(new LisensiPage(secretStore, "bad_sig", false));
            }
            else
            {
                App.ShowPage(AkunPage.OpenResumed(secretStore));
            }
        }
        catch (Exception ex)
        {
            // Navigation failures are surfaced in the status label as exception type name and
            // message.
            ShowStatus(ex.GetType().Name + ": " + ex.Message, Theme.Current.WarnAccent);
        }
    }

    private void ShowStatus(string pesan, Color warna)
    {
        // Guards calls made before BuildContent has created the label.
        if (statusLabel is null) return;
        statusLabel.Text = pesan;
        statusLabel.TextColor = warna;
    }
}
