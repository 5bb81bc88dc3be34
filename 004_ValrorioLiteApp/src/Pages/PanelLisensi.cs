/*
 * Shows the licence state in a bordered card: the server's refusal reason, one status line, a note
 * and a renew button. Mulai first calls Berhenti to cancel any earlier run, starts a one-minute
 * timer that redraws the status line, and reads the stored code tail. It then draws once, asks the
 * content service to refresh the status and draws again. The renew button opens the payment page
 * as a modal and calls Mulai again after it closes. The static helpers turn expiry seconds into
 * rounded-up day counts, the status line and the warning flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls.Shapes;
using Valrorio.App.Konten;
using Valrorio.App.Services;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Panel lisensi: kode akhir, masa berlaku dan sisa hari, sebab penolakan dari server, dan
/// tombol PERPANJANG LISENSI. Status dibaca ulang dari server saat Mulai.
/// </summary>
public sealed class PanelLisensi : ContentView
{
    /// <summary>
    /// A null store disables the renew button and skips reading the code tail, so the status line
    /// then carries no code suffix.
    /// </summary>
    private readonly ISecretStore? store;
    private readonly string kodeTolak;
    private readonly bool bisaKembali;
    private readonly Label lblSebab;
    private readonly Label lblBaris;
    private readonly Label lblCatatan;
    private readonly Button btnPerpanjang;
    private CancellationTokenSource? batal;
    private IDispatcherTimer? detak;
    private string ekorKode = "";

    public PanelLisensi(ISecretStore? store, string kodeTolak, bool bisaKembali)
    {
        this.store = store;
        // A null refusal code is stored as an empty string so the Length check further down can
        // run without a null test.
        this.kodeTolak = kodeTolak ?? "";
        this.bisaKembali = bisaKembali;
        lblSebab = new Label { FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Center, TextColor = Theme.Current.Danger, IsVisible = false };
        lblBaris = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, HorizontalTextAlignment = TextAlignment.Center, TextColor = Theme.Current.TextPrimary };
        lblCatatan = new Label { FontSize = 11, LineBreakMode = LineBreakMode.WordWrap, HorizontalTextAlignment = TextAlignment.Center, TextColor = Theme.Current.TextMuted };
        // The button is enabled only when a store exists, which matches the early return in
        // PerpanjangAsync.
        btnPerpanjang = new Button
        {
            Text = Bahasa.Translate("PERPANJANG LISENSI"), FontSize = 12, HeightRequest = 34, MinimumWidthRequest = 200, CornerRadius = 4,
            BackgroundColor = Theme.Current.Accent, TextColor = Theme.Current.PageBg, HorizontalOptions = LayoutOptions.Center,
            IsEnabled = store != null,
        };
        btnPerpanjang.Clicked += async (_, _) => await PerpanjangAsync();
        // A refusal the server gave at start is shown at once, in the wording KontenReply has for it.
        if (this.kodeTolak.Length > 0)
        {
            lblSebab.Text = new KontenReply { Error = this.kodeTolak }.Describe();
            lblSebab.IsVisible = true;
        }
        var tumpuk = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(16, 14) };
        tumpuk.Add(new Label { Text = Bahasa.Translate("LISENSI"), FontSize = 11, FontAttributes = FontAttributes.Bold, CharacterSpacing = 1.4, HorizontalTextAlignment = TextAlignment.Center, TextColor = Theme.Current.TextMuted });
        tumpuk.Add(lblSebab);
        tumpuk.Add(lblBaris);
        tumpuk.Add(lblCatatan);
        tumpuk.Add(btnPerpanjang);
        Content = new Border
        {
            Content = tumpuk, StrokeThickness = 1, Stroke = Theme.Current.SurfaceStroke, BackgroundColor = Theme.Current.Surface,
            StrokeShape = new RoundRectangle { CornerRadius = 8 }, MaximumWidthRequest = 520, HorizontalOptions = LayoutOptions.Center,
        };
    }

    /// <summary>Baca kode akhir dan status lisensi, lalu perbarui sisa hari tiap menit.</summary>
    public async void Mulai()
    {
        // Cancels the token and stops the timer of any earlier call. An earlier run then stops
        // after its server call returns, and only one timer keeps ticking.
        Berhenti();
        batal = new CancellationTokenSource();
        var token = batal.Token;
        detak = Dispatcher.CreateTimer();
        detak.Interval = TimeSpan.FromMinutes(1);
        // Each tick redraws the line, so the remaining day count and the warning colour stay
        // current while the panel is open.
        detak.Tick += (_, _) => Tampilkan();
        detak.Start();
        try
        {
            // Without a store, ekorKode keeps its current value, which is empty at first.
            if (store != null) ekorKode = SimpananUnit.EkorKode(await new SimpananUnit(store).KodeAkhirAsync());
            // The first draw uses whatever status the service already holds, before the network
            // round trip finishes.
            Tampilkan();
            var konten = Valrorio.Lite.App.Analysis.SumberKonten.Layanan;
            if (konten == null) return;
            lblCatatan.Text = Bahasa.Translate("Menghubungi server…");
            var balasan = await konten.SegarkanStatusAsync(token);
            // A cancelled token means Berhenti or a newer Mulai has taken over, so this run leaves
            // the labels alone.
            if (token.IsCancellationRequested) return;
            if (!balasan.Ok)
            {
                lblSebab.Text = balasan.Describe();
                lblSebab.IsVisible = true;
            }
            // The second draw also replaces the "contacting server" note with the note Tampilkan
            // chooses.
            Tampilkan();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure is shown in the note label and does not affect the status line
            // already drawn.
            lblCatatan.Text = ex.Message;
        }
    }

    public void Berhenti()
    {
        batal?.Cancel();
        batal = null;
        detak?.Stop();
        detak = null;
    }

    private void Tampilkan()
    {
        var konten = Valrorio.Lite.App.Analysis.SumberKonten.Layanan;
        string baris = BarisAkun(ekorKode, konten);
        lblBaris.Text = baris.Length > 0 ? baris : Bahasa.Translate("Belum diketahui");
        lblBaris.TextColor = PerluPeringatan(konten) ? Theme.Current.WarnAccent : Theme.Current.TextPrimary;
        // A pending order takes priority. Otherwise the note is empty when the user can go back,
        // and a "reopens once licensed" message when they cannot.
        lblCatatan.Text = konten?.Status?.OrderPending == true
            ? Bahasa.Translate("Pembayaran sedang diproses. Masa lisensi diperbarui sesudah pembayaran diterima.")
            : (bisaKembali ? "" : Bahasa.Translate("Aplikasi terbuka lagi sesudah lisensinya berlaku."));
    }

    private async Task PerpanjangAsync()
    {
        if (store == null) return;
        try
        {
            var bayar = new BayarPage(store, "");
            await Navigation.PushModalAsync(bayar);
            // Waits until the payment page completes its Selesai task, not just until the push
            // animation ends.
            await bayar.Selesai;
        }
        catch (Exception ex)
        {
            lblCatatan.Text = ex.Message;
            // After a navigation or payment failure, the status is not re-read; the error message
            // stays in the note.
            return;
        }
        // Masa lisensi diperiksa ulang sesudah halaman bayar ditutup.
        Mulai();
    }

    /// <summary>Hari sisa, dibulatkan ke atas; tanpa batas atau tanpa tanggal = long.MaxValue, negatif = sudah lewat.</summary>
    public static long SisaHari(long sampai, bool tanpaBatas)
    {
        // A zero or negative timestamp means no expiry date is known and is treated the same as an
        // unlimited licence.
        if (tanpaBatas || sampai <= 0) return long.MaxValue;
        long detik = sampai - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Rounds away from zero in both directions. With 90000 seconds left, (90000+86399)/86400
        // gives 2. One second past expiry gives -1, and zero seconds left gives 0.
        return detik >= 0 ? (detik + 86399) / 86400 : -((-detik + 86399) / 86400);
    }

    /// <summary>Satu baris status: "Lisensi …ekor · berlaku sampai 12 Jan 2027 (5 hari lagi)".</summary>
    public static string Baris(string ekorKode, long sampai, bool tanpaBatas)
    {
        string kepala = Bahasa.Translate("Lisensi") + (string.IsNullOrEmpty(ekorKode) ? "" : " …" + ekorKode);
        if (tanpaBatas) return kepala + " · " + Bahasa.Translate("tanpa batas");
        // With no date, the line is just the "Lisensi …tail" prefix, or empty when there is no
        // tail either. BarisAkun and Tampilkan then fall back to other text.
        if (sampai <= 0) return string.IsNullOrEmpty(ekorKode) ? "" : kepala;
        long sisa = SisaHari(sampai, false);
        // The date is shown in the device's local time zone, while the day count is computed in
        // UTC seconds.
        string tanggal = DateTimeOffset.FromUnixTimeSeconds(sampai).ToLocalTime().ToString("dd MMM yyyy");
        if (sisa < 0) return kepala + " · " + Bahasa.Translate("berakhir") + " " + tanggal;
        return kepala + " · " + Bahasa.Translate("berlaku sampai") + " " + tanggal + " (" + sisa + " " + Bahasa.Translate("hari lagi") + ")";
    }

    /// <summary>Baris lisensi dari status server terakhir (atau katalog), dengan masa coba bila sedang trial.</summary>
    public static string BarisAkun(string ekorKode, LayananKonten? konten)
    {
        if (konten == null) return "";
        var st = konten.Status;
        // The last server status wins; the catalog's licence fields are used only before any
        // status has arrived.
        string baris = st != null ? Baris(ekorKode, st.LisensiSampai, st.TanpaBatas) : Baris(ekorKode, konten.LisensiSampai, konten.LisensiTanpaBatas);
        if (st != null && st.Trial && st.TrialSampai > 0)
        {
            long sisa = SisaHari(st.TrialSampai, false);
            // A trial that has passed its end shows an "ended" message instead of a negative day
            // count.
            string coba = sisa < 0 ? Bahasa.Translate("Masa coba sudah berakhir") : Bahasa.Translate("Masa coba") + " · " + sisa + " " + Bahasa.Translate("hari lagi");
            baris = baris.Length > 0 ? baris + " · " + coba : coba;
        }
        return baris;
    }

    /// <summary>Perlu peringatan kalau lisensi ATAU masa coba akun tinggal HariPeringatan hari atau sudah lewat.</summary>
    public static bool PerluPeringatan(LayananKonten? konten)
    {
        if (konten == null) return false;
        var st = konten.Status;
        long sisa = st != null ? SisaHari(st.LisensiSampai, st.TanpaBatas) : SisaHari(konten.LisensiSampai, konten.LisensiTanpaBatas);
        // An unlimited or undated licence yields long.MaxValue here, so it is treated as far from
        // expiry. Such a licence can still warn through the trial check below.
        if (sisa <= LisensiPage.HariPeringatan) return true;
        return st != null && st.Trial && st.TrialSampai > 0 && SisaHari(st.TrialSampai, false) <= LisensiPage.HariPeringatan;
    }
}
