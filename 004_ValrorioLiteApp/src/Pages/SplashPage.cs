/*
 * Runs a fixed sequence of startup checks behind a branded progress header, then routes to the
 * next page. SiapkanAsync runs the steps from Tahap in order, showing each label and advancing the
 * progress bar. The unit and licence steps can set the shared flags diblokir, dilisensikan and
 * aktivasi, plus the reject codes. Any set flag ends the run early as a success, and Lanjut then
 * reads those fields to choose the page. A step failure instead shows the message and a retry
 * button, which reruns the whole sequence.
 */
using Kemas = Valrorio.Lite.App.Bahasa;

namespace Valrorio.Lite.App.Pages;

public partial class SplashPage : ContentPage
{
    /// <summary>
    /// Set on the first OnAppearing so startup runs once per page instance, and cleared again only
    /// when navigation throws.
    /// </summary>
    private bool sudah;
    /// <summary>
    /// Keeps Lanjut from navigating twice; it is reset only when opening the next page throws.
    /// </summary>
    private bool melanjutkan;
    /// <summary>
    /// diblokir, dilisensikan and aktivasi are set by step actions and reset at the start of every
    /// run.
    /// </summary>
    private bool diblokir;
    private bool dilisensikan;
    private bool aktivasi;
    /// <summary>
    /// True while a startup run is in progress, so retry clicks during a run are ignored.
    /// </summary>
    private bool sibuk;

    private readonly Valrorio.Lite.App.Controls.KepalaMerek kepala = new(320) { };
    /// <summary>
    /// Reject code and reason copied from the content service by SegarkanAsync, then matched by
    /// Lanjut to pick a page.
    /// </summary>
    private string kodeTolak = "";
    private string kodeTolakSebab = "";

    /// <summary>
    /// Returns null when services are not built yet or resolution throws.
    /// </summary>
    private static Valrorio.App.Services.ISecretStore? Simpanan()
    {
        try { return App.Services?.GetService(typeof(Valrorio.App.Services.ISecretStore)) as Valrorio.App.Services.ISecretStore; }
        catch (System.Exception) { return null; }
    }

    /// <summary>
    /// Failures are swallowed so navigation still goes ahead.
    /// </summary>
    private static async Task KosongkanTiketLamaAsync()
    {
        try { var s = Simpanan(); if (s != null) await new Valrorio.App.Konten.SimpananResi(s).LupakanBAsync(); } catch (System.Exception) { }
    }

    /// <summary>
    /// Reuses the instance held by SumberKonten; otherwise builds one and registers it there so
    /// later steps share it. Returns null without a secret store.
    /// </summary>
    private static Valrorio.App.Konten.LayananKonten? Layanan()
    {
        var dibuat = Valrorio.Lite.App.Analysis.SumberKonten.Layanan; if (dibuat != null) return dibuat;
        var sandi = App.Services?.GetService(typeof(Valrorio.App.Services.ISecretStore)) as Valrorio.App.Services.ISecretStore;
        if (sandi == null) return null;
        var baru = new Valrorio.App.Konten.LayananKonten(sandi, Valrorio.Lite.App.Services.LicenseServer.Url);
        Valrorio.Lite.App.Analysis.SumberKonten.Pasang(baru);
        return baru;
    }

    /// <summary>
    /// A missing store or a throwing check both count as not ready.
    /// </summary>
    private static async Task<bool> UnitSiapAsync()
    {
        try
        {
            var s = App.Services?.GetService(typeof(Valrorio.App.Services.ISecretStore)) as Valrorio.App.Services.ISecretStore;
            if (s == null) return false;
            return await new Valrorio.App.Konten.SimpananUnit(s).AktifAsync();
        }
        catch (System.Exception) { return false; }
    }

    public SplashPage()
    {
        InitializeComponent();
        kotakKepala.Content = kepala;
        btnUlang.Clicked += async (sender, e) => await SiapkanDanLanjutAsync();
    }

    private void Kemajuan(double bagian) { kepala.Bagian = bagian; }

    /// <summary>
    /// A new array is built on each run. Every action returns an empty string on success or a
    /// message to show, and the service check runs before the two steps that need the store.
    /// </summary>
    private StartupStep[] Tahap() => new[]
    {
        new StartupStep
        {
            Label = Kemas.Translate("Layanan aplikasi"),
            StepAction = () =>
            {
                var layanan = App.Services;
                if (layanan == null) return Task.FromResult("Application services are not up yet.");
                return Task.FromResult(layanan.GetService(typeof(Valrorio.App.Services.ISecretStore)) is Valrorio.App.Services.ISecretStore ? "" : "Secure storage is not available on this machine.");
            }
        },
        new StartupStep { Label = Kemas.Translate("Aktivasi unit"), StepAction = SiapkanUnitAsync },
        new StartupStep { Label = Kemas.Translate("Server lisensi"), StepAction = SegarkanAsync }
    };

    /// <summary>
    /// An empty message is replaced by a generic text so the error label is never blank.
    /// </summary>
    private void Gagal(string pesan) { lblMasalah.Text = string.IsNullOrEmpty(pesan) ? "Unknown failure." : pesan; lblMasalah.IsVisible = true; btnUlang.IsVisible = true; }

    private async Task<bool> SiapkanAsync()
    {
        var tahap = Tahap();
        // Clears flags and codes from an earlier run so a retry starts clean.
        diblokir = false; dilisensikan = false; aktivasi = false; kodeTolak = ""; kodeTolakSebab = "";
        lblMasalah.IsVisible = false; btnUlang.IsVisible = false;
        Kemajuan(0);
        for (var i = 0; i < tahap.Length; i++)
        {
            lblLangkah.Text = string.Concat(tahap[i].Label, " …");
            string hasil;
            // A throwing step is handled like a failed one, using the exception message.
            try { hasil = await tahap[i].StepAction(); } catch (System.Exception ex) { hasil = ex.Message; }
            // Flags are checked before the result, and diblokir takes priority over the licence
            // and activation flags.
            if (diblokir) { lblLangkah.Text = Kemas.Translate("Unit belum diaktifkan"); Kemajuan(1); return true; }
            if (dilisensikan || aktivasi) { lblLangkah.Text = dilisensikan ? Kemas.Translate("Lisensi bermasalah") : Kemas.Translate("Perlu masuk akun"); Kemajuan(1); return true; }
            if (hasil.Length > 0) { lblLangkah.Text = string.Concat(tahap[i].Label, Kemas.Translate(" — gagal")); Gagal(hasil); return false; }
            // With three steps, finishing step two sets progress to 2/3.
            Kemajuan((i + 1d) / tahap.Length);
        }
        lblLangkah.Text = Kemas.Translate("Siap");
        return true;
    }

    private async Task SiapkanDanLanjutAsync()
    {
        if (sibuk) return;
        sibuk = true;
        try
        {
            // Navigation happens only when the run reports success.
            if (await SiapkanAsync()) Lanjut();
        }
        catch (System.Exception ex) { Gagal(ex.Message); }
        finally { sibuk = false; }
    }

    /// <summary>
    /// Licence problems are routed first, then the specific activation reject codes, then any other
    /// activation case, then an active unit or an active ticket contract. Everything else goes to
    /// the activation page.
    /// </summary>
    private async void Lanjut()
    {
        if (melanjutkan) return;
        melanjutkan = true;
        try
        {
            if (dilisensikan)
                App.ShowPage(new LisensiPage(Simpanan(), kodeTolak, false));
            else if (aktivasi && kodeTolak == "belum_registrasi" && kodeTolakSebab == "butuh_aktivasi")
                App.ShowPage(new AktivasiPage(Simpanan(), true));
            else if (aktivasi && kodeTolak == "uid_unit_lain")
            {
                await KosongkanTiketLamaAsync();
                App.ShowPage(AkunPage.OpenWithNotice(Simpanan()));
            }
            else if (aktivasi)
            {
                await KosongkanTiketLamaAsync();
                App.ShowPage<AkunPage>();
            }
            else if (await UnitSiapAsync())
                App.ShowPage<AkunPage>();
            else if (Valrorio.App.Konten.KontrakTiket.Aktif)
                App.ShowPage<AkunPage>();
            else
                App.ShowPage<AktivasiPage>();
        }
        catch (System.Exception ex)
        {
            // Resetting both flags lets the next appearance rerun startup and navigate again.
            melanjutkan = false; sudah = false;
            try { await DisplayAlert("Cannot open the main screen", ex.Message + System.Environment.NewLine + System.Environment.NewLine + "Close the app and open it again. If it keeps happening, report this message.", "OK"); } catch (System.Exception) { }
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (sudah) return;
        // sibuk is set here too, so the retry button cannot start a second run during the first
        // one.
        sudah = true; sibuk = true;
        try
        {
            if (await SiapkanAsync()) Lanjut();
        }
        catch (System.Exception ex) { Gagal(ex.Message); }
        finally { sibuk = false; }
    }

    private async Task<string> SiapkanUnitAsync()
    {
        var layanan = Layanan(); if (layanan == null) return "Secure storage is not available on this machine.";
        if (await layanan.SiapkanAsync()) return "";
        // When preparation fails and the unit is not active, the step marks the unit blocked and
        // reports success, so the loop ends on the blocked label.
        if (!await UnitSiapAsync()) { diblokir = true; return ""; }
        return layanan.Masalah.Length > 0 ? layanan.Masalah : "This unit could not be prepared.";
    }

    private async Task<string> SegarkanAsync()
    {
        var layanan = Layanan();
        if (layanan == null) return "Secure storage is not available on this machine.";
        bool siap;
        // The catalog refresh is limited to 20 seconds; a timeout returns the connection message.
        using (var batas = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(20)))
        {
            try { siap = await layanan.SegarkanKatalogAsync(batas.Token); }
            catch (System.OperationCanceledException) { return Kemas.Translate("Tidak ada sambungan ke server ONION FIXIT. Periksa koneksi internet, lalu tekan COBA LAGI."); }
        }
        // Success needs a true result, a catalog and no recorded problem.
        if (siap && layanan.Katalog != null && layanan.Masalah.Length == 0) return "";
        // A non-network reject code that has its own screen sets a licence or activation flag
        // instead of failing.
        if (!layanan.MasalahJaringan && Valrorio.App.Konten.SebabTolak.AdaLayarnya(layanan.KodeTolak))
        {
            kodeTolak = layanan.KodeTolak; kodeTolakSebab = layanan.KodeTolakSebab;
            if (Valrorio.App.Konten.SebabTolak.Lisensi(kodeTolak)) dilisensikan = true;
            else aktivasi = true;
            return "";
        }
        if (!layanan.MasalahJaringan && layanan.Masalah.Length > 0) return layanan.Masalah;
        // Any other case is shown as a connection failure, with the service's problem text
        // appended in parentheses when there is one.
        return Kemas.Translate("Tidak ada sambungan ke server ONION FIXIT. Periksa koneksi internet, lalu tekan COBA LAGI.") + (layanan.Masalah.Length > 0 ? " (" + layanan.Masalah + ")" : "");
    }

    private sealed class StartupStep
    {
        public Func<Task<string>> StepAction = null!;
        public string Label = "";
    }
}
