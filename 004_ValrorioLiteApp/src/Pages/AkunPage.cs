/*
 * Runs the account gate page that decides whether the user may enter the app, and drives sign-in,
 * sign-up, email verification and unit registration until the gate reports Boleh.
 * CheckAccountAsync asks GerbangAkun for a KeadaanGerbang and stores it in keadaan. Refresh then
 * shows or hides every entry and relabels the three buttons from that state. The click handlers
 * dispatch on the same state to the async flows, and each flow usually ends by calling
 * CheckAccountAsync again, so the page loops until it leaves for AppShell, LisensiPage or
 * AktivasiPage, or pops itself when shown modally. The busy flag blocks re-entry, and most flows
 * run through RunGuarded, which resets the UI if anything throws.
 */
using Valrorio.App.Akun;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls.Shapes;
using Valrorio.App.Konten;
using Valrorio.App.Services;

namespace Valrorio.Lite.App.Pages;

public sealed class AkunPage : ContentPage
{
    /// <summary>
    /// Every store and the device-key store built during registration share this one secret store.
    /// </summary>
    private readonly ISecretStore secretStore;
    private readonly AkunClient akunClient;
    private readonly SimpananSesi sesiStore;
    private readonly SimpananResi resiStore;
    private readonly SimpananUnit unitStore;
    private readonly GerbangAkun gerbang;
    private readonly AlurRegistrasi alurRegistrasi;

    private Controls.KepalaMerek brandHead;
    private Border card;
    private View helpView, formScroll;
    private bool helpOpen;
    /// <summary>
    /// Token from the last gate check. ResendVerificationAsync and both registration calls use it;
    /// LogoutAsync clears it.
    /// </summary>
    private string idToken;
    /// <summary>
    /// Flow flags. busy blocks clicks and OnAppearing rechecks; formShown reveals the card;
    /// resiPending switches the primary action to SubmitPendingAsync; autoRegisterTried limits the
    /// automatic registration after a check to once; ownedElsewhere shows the warning and hides the
    /// sign-up toggle.
    /// </summary>
    private bool canRelogin, busy, formShown, resiPending, autoRegisterTried, signUpMode, ownedElsewhere;
    /// <summary>
    /// Profile values loaded from the saved session. Pilih falls back to them when the matching
    /// entry is blank.
    /// </summary>
    private string savedNama, savedWa, savedReferral;
    /// <summary>
    /// Set only by OpenAsNewUnit. It makes a Boleh result turn into ticket activation before the
    /// app opens.
    /// </summary>
    private bool newUnitTicket;
    private bool ticketActivated;
    /// <summary>
    /// Makes sure CheckAccountAsync starts ticket activation by itself only once. Later Boleh
    /// results just ask the user to press the button again.
    /// </summary>
    private bool ticketAutoTried;
    /// <summary>
    /// Set after a successful ticket activation, so the next Boleh result checks the server license
    /// status before the app opens.
    /// </summary>
    private bool licenseCheckPending;

    private readonly Label titleLabel = new Label(), messageLabel = new Label();
    private readonly Entry emailEntry = new Entry(), passwordEntry = new Entry(), namaEntry = new Entry(), waEntry = new Entry(), referralEntry = new Entry();
    private readonly Button primaryButton = new Button(), secondaryButton = new Button(), tertiaryButton = new Button();
    private readonly ActivityIndicator busyIndicator = new ActivityIndicator();
    private readonly Label spamHintLabel = new Label(), ownedElsewhereLabel = new Label();
    private readonly Button helpButton = new Button();
    /// <summary>
    /// The page starts in the sign-in state until the first CheckAccountAsync replaces keadaan.
    /// </summary>
    private KeadaanGerbang keadaan = KeadaanGerbang.ButuhMasuk;

    /// <summary>
    /// Main constructor. It rejects any null service with ArgumentNullException and then builds the
    /// whole control tree once. The card stays hidden until a check sets formShown.
    /// </summary>
    public AkunPage(ISecretStore store, AkunClient akun, GerbangAkun gerbang, AlurRegistrasi alur, SimpananSesi sesi, SimpananResi resi, SimpananUnit unit)
    {
        if (store is null) throw new ArgumentNullException(nameof(store));
        if (akun is null) throw new ArgumentNullException(nameof(akun));
        if (gerbang is null) throw new ArgumentNullException(nameof(gerbang));
        if (alur is null) throw new ArgumentNullException(nameof(alur));
        if (sesi is null) throw new ArgumentNullException(nameof(sesi));
        if (resi is null) throw new ArgumentNullException(nameof(resi));
        if (unit is null) throw new ArgumentNullException(nameof(unit));
        secretStore = store;
        akunClient = akun;
        this.gerbang = gerbang;
        alurRegistrasi = alur;
        sesiStore = sesi;
        resiStore = resi;
        unitStore = unit;

        Title = "Account";
        BackgroundColor = Theme.Current.PageBg;
        Padding = new Thickness(24, 20);
        Content = Bangun();
    }

    /// <summary>
    /// Convenience constructor. It builds the full service graph from the secret store through
    /// Rakit.
    /// </summary>
    public AkunPage(ISecretStore store)
        : this(store, Rakit(store))
    {
    }

    private AkunPage(ISecretStore store, ServiceBundle bundle)
        : this(store, bundle.client, bundle.gateway, bundle.registration, bundle.sessionStore, bundle.receiptStore, bundle.unitStore)
    {
    }

    /// <summary>
    /// Opens without the automatic registration that CheckAccountAsync would otherwise start when
    /// the gate reports ButuhDaftar with a complete profile.
    /// </summary>
    internal static AkunPage OpenResumed(ISecretStore store) => new AkunPage(store) { autoRegisterTried = true };

    /// <summary>
    /// Shows the warning that the unit belongs to another account and hides the sign-up toggle. It
    /// also skips the automatic registration.
    /// </summary>
    internal static AkunPage OpenWithNotice(ISecretStore store) => new AkunPage(store) { ownedElsewhere = true, autoRegisterTried = true };

    internal static AkunPage OpenAsNewUnit(ISecretStore store) => new AkunPage(store) { newUnitTicket = true };

    /// <summary>
    /// Wires the services so they share one SimpananSesi, SimpananResi and SimpananUnit instance.
    /// The gateway and the registration flow therefore see the same session and receipt data.
    /// </summary>
    private static ServiceBundle Rakit(ISecretStore store)
    {
        var bundle = new ServiceBundle();
        bundle.client = new AkunClient("YOUR_FIREBASE_WEB_API_KEY");
        bundle.sessionStore = new SimpananSesi(store);
        bundle.receiptStore = new SimpananResi(store);
        bundle.unitStore = new SimpananUnit(store);
        SimpananSesi sesi = bundle.sessionStore;
        // The delegate loads the session synchronously each time it is called. It gives the
        // current Uid, or an empty string when there is no session or no Uid.
        var keadaanResi = new KeadaanResiUnit(bundle.receiptStore, bundle.unitStore, () => sesi.MuatAsync().GetAwaiter().GetResult()?.Uid ?? "");
        bundle.gateway = new GerbangAkun(bundle.client, bundle.sessionStore, keadaanResi);
        bundle.registration = new AlurRegistrasi(new KlienKonten(Services.LicenseServer.Url), new DaftarClient(LayananAkun.UrlDaftar), bundle.receiptStore);
        return bundle;
    }

    /// <summary>
    /// Rechecks the account every time the page appears, unless a flow is already running. async
    /// void is used because this is a lifecycle override, so RunGuarded must catch all failures.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!busy) await RunGuarded(CheckAccountAsync()).ConfigureAwait(true);
    }

    /// <summary>
    /// Returns false when Navigation is null. It is true only when this page is on the modal stack.
    /// </summary>
    private bool IsModal() => Navigation?.ModalStack.Contains(this) == true;

    /// <summary>
    /// Returning true while modal swallows the hardware back press, so the gate cannot be dismissed
    /// without passing the check.
    /// </summary>
    protected override bool OnBackButtonPressed()
        => IsModal() || base.OnBackButtonPressed();

    /// <summary>
    /// Catches any exception from a flow, clears busy and shows a generic retry message. keadaan is
    /// left as it was, so the buttons still offer the same actions.
    /// </summary>
    private async Task RunGuarded(Task task)
    {
        try
        {
            await task.ConfigureAwait(true);
        }
        catch (Exception)
        {
            busy = false;
            Refresh();
            ShowMessage(Bahasa.TranslateAlways("Terjadi gangguan. Coba lagi."));
        }
    }

    /// <summary>
    /// Styles every control and lays them out. Sunting and Picu leave every entry and action button
    /// hidden, so nothing shows until Refresh runs for a state. The root Grid stacks the help view
    /// over the scrolling form in the same cell.
    /// </summary>
    private View Bangun()
    {
        titleLabel.FontSize = 18;
        titleLabel.FontAttributes = FontAttributes.Bold;
        titleLabel.TextColor = Theme.Current.TextPrimary;
        titleLabel.HorizontalTextAlignment = TextAlignment.Center;
        messageLabel.FontSize = 12;
        messageLabel.TextColor = Theme.Current.TextMuted;
        messageLabel.LineBreakMode = LineBreakMode.WordWrap;
        messageLabel.HorizontalTextAlignment = TextAlignment.Center;
        messageLabel.MinimumHeightRequest = 48;

        Sunting(emailEntry, "email");
        emailEntry.Keyboard = Keyboard.Email;
        Sunting(passwordEntry, "password");
        passwordEntry.IsPassword = true;
        Sunting(namaEntry, Bahasa.TranslateAlways("nama lengkap"));
        Sunting(waEntry, Bahasa.TranslateAlways("nomor WhatsApp"));
        waEntry.Keyboard = Keyboard.Telephone;
        Sunting(referralEntry, Bahasa.TranslateAlways("kode referral (kalau ada)"));

        Picu(primaryButton, Theme.Current.Accent, Theme.Current.PageBg);
        Picu(secondaryButton, Theme.Current.Control, Theme.Current.TextSecondary);
        Picu(tertiaryButton, Theme.Current.Control, Theme.Current.TextMuted);

        helpButton.Text = Bahasa.TranslateAlways("Ada masalah?");
        helpButton.FontSize = 11;
        helpButton.HeightRequest = 32;
        helpButton.CornerRadius = 4;
        helpButton.BackgroundColor = Theme.Current.PageBg;
        helpButton.TextColor = Theme.Current.TextMuted;
        helpButton.Clicked += OnHelpClicked;

        primaryButton.Clicked += OnPrimaryClicked;
        secondaryButton.Clicked += OnSecondaryClicked;
        tertiaryButton.Clicked += OnTertiaryClicked;

        busyIndicator.Color = Theme.Current.Accent;
        busyIndicator.IsVisible = false;

        spamHintLabel.Text = Bahasa.TranslateAlways("Kalau tidak ada di kotak masuk, periksa folder Spam dan tab Promosi.");
        spamHintLabel.FontSize = 11;
        spamHintLabel.TextColor = Theme.Current.TextMuted;
        spamHintLabel.LineBreakMode = LineBreakMode.WordWrap;
        spamHintLabel.HorizontalTextAlignment = TextAlignment.Center;
        spamHintLabel.IsVisible = false;

        ownedElsewhereLabel.FontSize = 12;
        ownedElsewhereLabel.TextColor = Theme.Current.WarnAccent;
        ownedElsewhereLabel.LineBreakMode = LineBreakMode.WordWrap;
        ownedElsewhereLabel.HorizontalTextAlignment = TextAlignment.Center;
        ownedElsewhereLabel.IsVisible = false;
        ownedElsewhereLabel.Text = Bahasa.TranslateAlways("Unit ini terdaftar pada akun lain. Masuk dengan email lama pemilik unit ini — jangan buat akun baru. Kalau sedang masuk dengan akun lain, keluar dulu. Kalau ini bukan unit Anda, hubungi admin.");

        var kartu = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(20, 18),
            BackgroundColor = Theme.Current.Control,
            MaximumWidthRequest = 460,
            HorizontalOptions = LayoutOptions.Center,
            Children = { titleLabel, ownedElsewhereLabel, messageLabel, spamHintLabel, namaEntry, waEntry, referralEntry, emailEntry, passwordEntry, busyIndicator, primaryButton, secondaryButton, tertiaryButton, helpButton },
        };
        // The card is wrapped in a Border with the same maximum width as its stack, so the stroke
        // hugs the 460-wide form.
        card = new Border { Stroke = Theme.Current.SurfaceStroke, StrokeThickness = 1, Padding = new Thickness(0), BackgroundColor = Theme.Current.Control, Content = kartu, VerticalOptions = LayoutOptions.Center, MaximumWidthRequest = 460, HorizontalOptions = LayoutOptions.Center };

        var sv = new ScrollView { Content = card };
        helpView = BantuanAkun.Bangun(CloseHelp);
        helpView.IsVisible = false;
        formScroll = sv;
        var susun = new VerticalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };
        brandHead = new KepalaMerek(260);
        susun.Add(brandHead);
        susun.Add(card);
        // The scroll view's content becomes a stack of the brand header above the card, replacing
        // the card set earlier. The header therefore scrolls with the form.
        sv.Content = susun;
        // Kept hidden until CheckAccountAsync sets formShown. This avoids a flash of the sign-in
        // form while the first check runs.
        card.IsVisible = false;
        var root = new Grid();
        root.Add(sv);
        root.Add(helpView);
        return root;
    }

    /// <summary>
    /// Toggles the help overlay. Refresh also disables the form underneath while help is open.
    /// </summary>
    private void OnHelpClicked(object sender, EventArgs e)
    {
        helpOpen = !helpOpen;
        Refresh();
    }

    private void CloseHelp()
    {
        helpOpen = false;
        Refresh();
    }

    /// <summary>
    /// Applies the shared entry style. It starts the entry hidden, so visibility is decided only by
    /// Refresh.
    /// </summary>
    private static void Sunting(Entry entry, string placeholder)
    {
        entry.Placeholder = placeholder;
        entry.FontSize = 14;
        entry.BackgroundColor = Theme.Current.PageBg;
        entry.TextColor = Theme.Current.TextPrimary;
        entry.PlaceholderColor = Theme.Current.TextDim;
        entry.HeightRequest = 40;
        entry.IsVisible = false;
    }

    private static void Picu(Button button, Color background, Color text)
    {
        button.FontSize = 13;
        button.HeightRequest = 40;
        button.CornerRadius = 4;
        button.BackgroundColor = background;
        button.TextColor = text;
        button.IsVisible = false;
    }

    /// <summary>
    /// Rebuilds every visible part from busy, keadaan, signUpMode, resiPending, canRelogin,
    /// ownedElsewhere and helpOpen. It must run after any change to them. For example, ButuhMasuk
    /// in sign-up mode while idle shows the name, WhatsApp, referral, email and password entries;
    /// the tertiary button gets empty text and so is hidden.
    /// </summary>
    private void Refresh()
    {
        bool sibuk = busy;
        if (card != null) card.IsVisible = formShown;
        if (brandHead != null) brandHead.Sibuk = sibuk;
        busyIndicator.IsVisible = sibuk;
        busyIndicator.IsRunning = sibuk;
        spamHintLabel.IsVisible = keadaan == KeadaanGerbang.ButuhVerifikasi;
        ownedElsewhereLabel.IsVisible = ownedElsewhere;
        helpView.IsVisible = helpOpen;
        formScroll.IsEnabled = !helpOpen;
        // Entries show only when idle, so every field disappears while a request is in flight.
        bool masuk = keadaan == KeadaanGerbang.ButuhMasuk && !sibuk;
        bool daftarkan = keadaan == KeadaanGerbang.ButuhDaftar && !sibuk;
        emailEntry.IsVisible = masuk;
        passwordEntry.IsVisible = masuk;
        // Name and WhatsApp also show in ButuhDaftar, so a missing profile can be completed before
        // registering. The referral field shows only during sign-up.
        namaEntry.IsVisible = daftarkan || (masuk && signUpMode);
        waEntry.IsVisible = daftarkan || (masuk && signUpMode);
        referralEntry.IsVisible = masuk && signUpMode;
        primaryButton.IsEnabled = !sibuk;
        secondaryButton.IsEnabled = !sibuk;
        tertiaryButton.IsEnabled = !sibuk;

        switch (keadaan)
        {
            case KeadaanGerbang.ButuhMasuk:
                titleLabel.Text = signUpMode ? Bahasa.TranslateAlways("DAFTAR AKUN BARU") : Bahasa.TranslateAlways("MASUK");
                Picu(primaryButton, signUpMode ? Bahasa.TranslateAlways("Buat akun") : Bahasa.TranslateAlways("Masuk"), !sibuk);
                // When the unit belongs to another account, the empty text hides the toggle, so
                // only sign-in is possible.
                Picu(secondaryButton, ownedElsewhere ? "" : (signUpMode ? Bahasa.TranslateAlways("Sudah punya akun") : Bahasa.TranslateAlways("Daftar akun baru")), !sibuk);
                Picu(tertiaryButton, signUpMode ? "" : Bahasa.TranslateAlways("Lupa sandi"), !sibuk);
                break;
            case KeadaanGerbang.ButuhVerifikasi:
                titleLabel.Text = Bahasa.TranslateAlways("VERIFIKASI EMAIL");
                Picu(primaryButton, Bahasa.TranslateAlways("Sudah saya buka"), !sibuk);
                Picu(secondaryButton, Bahasa.TranslateAlways("Kirim ulang email"), !sibuk);
                Picu(tertiaryButton, Bahasa.TranslateAlways("Keluar"), !sibuk);
                break;
            case KeadaanGerbang.ButuhDaftar:
                titleLabel.Text = Bahasa.TranslateAlways("DAFTARKAN UNIT");
                Picu(primaryButton, resiPending ? Bahasa.TranslateAlways("Coba lagi") : Bahasa.TranslateAlways("Daftarkan"), !sibuk);
                Picu(secondaryButton, "", false);
                Picu(tertiaryButton, Bahasa.TranslateAlways("Keluar"), !sibuk);
                break;
            // Covers TerkunciLuring and every other state, including Boleh while the page is
            // navigating away. "Masuk lagi" appears only when the last gate result allowed
            // re-login.
            default:
                titleLabel.Text = Bahasa.TranslateAlways("TERKUNCI");
                Picu(primaryButton, Bahasa.TranslateAlways("Coba lagi"), !sibuk);
                Picu(secondaryButton, Bahasa.TranslateAlways("Masuk lagi"), canRelogin && !sibuk);
                Picu(tertiaryButton, "", false);
                break;
        }
    }

    /// <summary>
    /// Sets a button's label and hides it when it is not wanted or the label is empty. Passing an
    /// empty string is how the state switch removes a button.
    /// </summary>
    private static void Picu(Button button, string text, bool visible)
    {
        button.Text = text;
        button.IsVisible = visible && text.Length > 0;
    }

    /// <summary>
    /// A null message becomes empty, so the label is cleared rather than left with old text.
    /// </summary>
    private void ShowMessage(string message) => messageLabel.Text = message ?? "";

    /// <summary>
    /// Passing null keeps the current message, while an empty string clears it. Refresh always runs
    /// so the busy indicator and buttons follow the new flag.
    /// </summary>
    private void SetBusy(bool sibuk, string message)
    {
        busy = sibuk;
        if (message != null) ShowMessage(message);
        Refresh();
    }

    /// <summary>
    /// Prefers the trimmed input, then the saved value, then an empty string. For example, "  Ana "
    /// gives "Ana", and "   " with a saved value of "Budi" gives "Budi".
    /// </summary>
    private static string Pilih(string input, string saved)
    {
        string trimmed = (input ?? "").Trim();
        if (trimmed.Length > 0) return trimmed;
        return saved ?? "";
    }

    /// <summary>
    /// Relies on PeriksaProfil returning null when it finds no problem. The empty final code is
    /// enough for this completeness test.
    /// </summary>
    private bool ProfilLengkap() => AlurRegistrasi.PeriksaProfil(BuildProfile("")) == null;

    /// <summary>
    /// Primary action by state: register or retry a pending receipt in ButuhDaftar, create an
    /// account or sign in in ButuhMasuk, and otherwise recheck the account.
    /// </summary>
    private async void OnPrimaryClicked(object sender, EventArgs e)
    {
        if (busy) return;
        switch (keadaan)
        {
            case KeadaanGerbang.ButuhDaftar:
                await RunGuarded(resiPending ? SubmitPendingAsync() : RegisterUnitAsync()).ConfigureAwait(true);
                break;
            case KeadaanGerbang.ButuhMasuk:
                await RunGuarded(signUpMode ? CreateAccountAsync() : LoginAsync()).ConfigureAwait(true);
                break;
            default:
                await RunGuarded(CheckAccountAsync()).ConfigureAwait(true);
                break;
        }
    }

    /// <summary>
    /// In ButuhMasuk this only toggles between sign-in and sign-up, without any network call. In
    /// ButuhVerifikasi it resends the email, and in TerkunciLuring it logs out so the user can sign
    /// in again.
    /// </summary>
    private async void OnSecondaryClicked(object sender, EventArgs e)
    {
        if (busy) return;
        if (keadaan == KeadaanGerbang.ButuhMasuk)
        {
            signUpMode = !signUpMode;
            ShowMessage(signUpMode
                ? (Valrorio.App.Konten.KontrakTiket.Aktif
                    ? Bahasa.TranslateAlways("Isi nama, nomor WhatsApp, email, dan sandi minimal 10 huruf. Masa coba 3 hari, sekali per akun dan per komputer.")
                    : Bahasa.TranslateAlways("Isi nama, nomor WhatsApp, email, dan sandi minimal 10 huruf."))
                : Bahasa.TranslateAlways("Masuk dengan akun yang sudah ada."));
            Refresh();
            return;
        }
        if (keadaan == KeadaanGerbang.ButuhVerifikasi)
            await RunGuarded(ResendVerificationAsync()).ConfigureAwait(true);
        else if (keadaan == KeadaanGerbang.TerkunciLuring)
            await RunGuarded(LogoutAsync()).ConfigureAwait(true);
    }

    /// <summary>
    /// In the sign-in state this is the forgot-password action; in sign-up mode it does nothing. In
    /// every other state it logs out.
    /// </summary>
    private async void OnTertiaryClicked(object sender, EventArgs e)
    {
        if (busy) return;
        if (keadaan == KeadaanGerbang.ButuhMasuk)
        {
            if (!signUpMode) await RunGuarded(ForgotPasswordAsync()).ConfigureAwait(true);
            return;
        }
        await RunGuarded(LogoutAsync()).ConfigureAwait(true);
    }

    /// <summary>
    /// Central state refresh. It asks the gate for the state, restores the saved profile and
    /// referral, and then either leaves the page on Boleh or shows the form with the gate's
    /// message. A thrown gate check locks the page with re-login disabled. Many flows end by
    /// calling this, which gives the page its loop.
    /// </summary>
    private async Task CheckAccountAsync()
    {
        SetBusy(true, Bahasa.TranslateAlways("Memeriksa akun…"));
        HasilGerbang hasil;
        try
        {
            hasil = await gerbang.PeriksaAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception)
        {
            keadaan = KeadaanGerbang.TerkunciLuring;
            canRelogin = false;
            formShown = true;
            SetBusy(false, Bahasa.TranslateAlways("Pemeriksaan akun gagal. Coba lagi."));
            return;
        }
        keadaan = hasil.Keadaan; idToken = hasil.IdToken; canRelogin = hasil.BisaMasukUlang;
        Sesi sesi = await sesiStore.MuatAsync().ConfigureAwait(true);
        savedNama = sesi?.Nama; savedWa = sesi?.Wa; savedReferral = sesi?.Referral;
        // The registration flow takes its referral from the session, so a referral typed at
        // sign-up is used later in ButuhDaftar.
        alurRegistrasi.Referral = savedReferral;
        if (keadaan == KeadaanGerbang.Boleh)
        {
            // A new-unit ticket turns a Boleh result back into ButuhDaftar until activation
            // succeeds. This is skipped when the page is modal.
            if (newUnitTicket && !ticketActivated && Valrorio.App.Konten.KontrakTiket.Aktif && !IsModal())
            {
                keadaan = KeadaanGerbang.ButuhDaftar;
                formShown = true;
                // On a second pass, for example after ReportTicketResultAsync refreshed the
                // session, it stops and asks for a manual press instead of activating again.
                if (ticketAutoTried)
                {
                    SetBusy(false, Bahasa.TranslateAlways("Sesi sudah disegarkan. Tekan Daftarkan lagi."));
                    return;
                }
                ticketAutoTried = true;
                await RegisterUnitAsync().ConfigureAwait(true);
                return;
            }
            // busy and the message are set directly, without Refresh, because the page is about to
            // leave.
            busy = false;
            ShowMessage("");
            try
            {
                // Runs once after a ticket activation. A non-empty server status sends the user to
                // LisensiPage instead of the app.
                if (licenseCheckPending && !IsModal())
                {
                    licenseCheckPending = false;
                    busy = true;
                    ShowMessage(Bahasa.TranslateAlways("Menyiapkan lisensi…"));
                    string status = await ServerStatusAsync().ConfigureAwait(true);
                    busy = false;
                    ShowMessage("");
                    if (status.Length > 0)
                    {
                        App.ShowPage(new LisensiPage(secretStore, status, false));
                        return;
                    }
                }
                if (IsModal())
                {
                    // A modal gate just closes and reveals the page beneath. Otherwise the app
                    // root is replaced with AppShell.
                    await ((NavigableElement)this).Navigation.PopModalAsync().ConfigureAwait(true);
                }
                else
                {
                    App.ShowPage<AppShell>();
                }
            }
            catch (Exception)
            {
                // A failure while leaving locks the page with re-login disabled, instead of
                // passing the exception to RunGuarded.
                keadaan = KeadaanGerbang.TerkunciLuring;
                canRelogin = false;
                formShown = true;
                SetBusy(false, Bahasa.TranslateAlways("Aplikasi tidak bisa dibuka. Hubungi dukungan."));
            }
            return;
        }
        formShown = true;
        SetBusy(false, hasil.Pesan);
        // Tries registration once on its own when the gate needs it and the saved or typed profile
        // is already complete. autoRegisterTried stops this from repeating when registration
        // itself calls back here.
        if (keadaan == KeadaanGerbang.ButuhDaftar && !autoRegisterTried && ProfilLengkap())
        {
            autoRegisterTried = true;
            await RegisterUnitAsync().ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Validates in this order: profile, referral format, email, then a password of at least 10
    /// characters. It shows only the first problem and makes no request until all pass.
    /// </summary>
    private async Task CreateAccountAsync()
    {
        string email = (emailEntry.Text ?? "").Trim();
        string sandi = passwordEntry.Text ?? "";
        string masalah = AlurRegistrasi.PeriksaProfil(BuildProfile(""));
        if (masalah != null) { ShowMessage(masalah); }
        else if (AlurRegistrasi.BakuReferral(referralEntry.Text) == null) { ShowMessage(Bahasa.TranslateAlways("Kode referral terdiri dari R dan 8 huruf/angka, misalnya R7B58CA73. Kosongkan kalau tidak punya.")); }
        else if (email.Length == 0) { ShowMessage(Bahasa.TranslateAlways("Isi alamat emailnya.")); }
        else if (sandi.Length < 10) { ShowMessage(Bahasa.TranslateAlways("Sandi minimal 10 huruf.")); }
        else
        {
            SetBusy(true, Bahasa.TranslateAlways("Membuat akun…"));
            var reply = await akunClient.BuatAkunAsync(email, sandi, CancellationToken.None).ConfigureAwait(true);
            string verr = null;
            // Sends the verification email only when creation succeeded with a token. A failed
            // send is kept to be shown after the session step.
            if (reply.Ok && !string.IsNullOrEmpty(reply.IdToken))
            {
                var vr = await akunClient.KirimVerifikasiAsync(reply.IdToken, CancellationToken.None).ConfigureAwait(true);
                if (!vr.Ok) verr = vr.Describe();
            }
            await SaveSessionAsync(reply).ConfigureAwait(true);
            // Shown after SaveSessionAsync because the CheckAccountAsync it runs replaces the
            // message.
            if (verr != null)
                ShowMessage(string.Format(Bahasa.TranslateAlways("Akun dibuat, tapi email verifikasi gagal dikirim: {0} Tekan \"Kirim ulang email\"."), verr));
        }
    }

    /// <summary>
    /// Sign-in checks only that both fields are non-empty. The length rule applies to sign-up
    /// alone.
    /// </summary>
    private async Task LoginAsync()
    {
        string email = (emailEntry.Text ?? "").Trim();
        string sandi = passwordEntry.Text ?? "";
        if (email.Length == 0 || sandi.Length == 0) { ShowMessage(Bahasa.TranslateAlways("Isi email dan sandi dulu.")); }
        else
        {
            SetBusy(true, Bahasa.TranslateAlways("Masuk…"));
            var reply = await akunClient.MasukAsync(email, sandi, CancellationToken.None).ConfigureAwait(true);
            await SaveSessionAsync(reply).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Stores the session only when the reply succeeded and carried a refresh token, and reports
    /// the failure otherwise. The name, WhatsApp and referral fall back to saved values. The email
    /// falls back to the typed address when the reply has none.
    /// </summary>
    private async Task SaveSessionAsync(AkunReply reply)
    {
        if (!reply.Ok) { SetBusy(false, reply.Describe()); return; }
        if (string.IsNullOrEmpty(reply.RefreshToken)) { SetBusy(false, Bahasa.TranslateAlways("Server tidak mengirim token sesi. Coba lagi.")); return; }
        var sesi = new Sesi
        {
            RefreshToken = reply.RefreshToken, Uid = reply.Uid,
            Nama = Pilih(namaEntry.Text, savedNama), Wa = Pilih(waEntry.Text, savedWa), Email = string.IsNullOrEmpty(reply.Email) ? (emailEntry.Text ?? "").Trim() : reply.Email,
            Referral = Pilih(AlurRegistrasi.BakuReferral(referralEntry.Text), savedReferral)
        };
        if (!await sesiStore.SimpanAsync(sesi).ConfigureAwait(true)) { SetBusy(false, Bahasa.TranslateAlways("Sesi tidak bisa disimpan di komputer ini. Hubungi dukungan.")); return; }
        // Clears the password and leaves sign-up mode before the recheck, so the next sign-in form
        // starts empty.
        passwordEntry.Text = "";
        signUpMode = false;
        await CheckAccountAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Builds the registration profile from the entries or saved values. It adds a SHA-256 hex of
    /// the machine fingerprint and flags a fingerprint that is not marked Kuat.
    /// </summary>
    private ProfilDaftar BuildProfile(string kodeAkhir)
    {
        return new ProfilDaftar
        {
            Nama = Pilih(namaEntry.Text, savedNama), Wa = Pilih(waEntry.Text, savedWa), KodeAkhir = kodeAkhir,
            SidikMesinHash = Valrorio.App.Konten.KontenKripto.Sha256Hex(Valrorio.App.Konten.SidikMesin.Nilai),
            BentukAneh = !Valrorio.App.Konten.SidikMesin.Kuat,
            AppVersi = VersiAplikasi(), Platform = NamaPlatform()
        };
    }

    /// <summary>
    /// Needs the token from the last gate check. Without it the user is told to sign in again.
    /// </summary>
    private async Task ResendVerificationAsync()
    {
        if (string.IsNullOrEmpty(idToken)) { ShowMessage(Bahasa.TranslateAlways("Sesi sudah kedaluwarsa. Masuk lagi.")); }
        else
        {
            SetBusy(true, Bahasa.TranslateAlways("Mengirim email verifikasi…"));
            var reply = await akunClient.KirimVerifikasiAsync(idToken, CancellationToken.None).ConfigureAwait(true);
            SetBusy(false, reply.Ok ? Bahasa.TranslateAlways("Email terkirim. Cek juga folder Spam dan tab Promosi. Buka tautannya, lalu tekan \"Sudah saya buka\".") : reply.Describe());
        }
    }

    private async Task ForgotPasswordAsync()
    {
        string email = (emailEntry.Text ?? "").Trim();
        if (email.Length == 0)
        {
            ShowMessage(Bahasa.TranslateAlways("Isi emailnya dulu, baru tekan Lupa sandi."));
            return;
        }
        SetBusy(true, Bahasa.TranslateAlways("Mengirim tautan reset…"));
        AkunReply reply = await akunClient.KirimResetSandiAsync(email, CancellationToken.None).ConfigureAwait(true);
        // Only a network failure shows the reply's error. Any other reply, successful or not,
        // shows the same neutral message.
        SetBusy(false, reply.Jaringan ? reply.Describe() : Bahasa.TranslateAlways("Kalau email itu terdaftar, tautan resetnya sudah dikirim."));
    }

    /// <summary>
    /// Registers the unit. It marks auto-registration as tried, checks the profile, ensures a
    /// complete device key, and activates a ticket when needed. It then runs the registration with
    /// the current Unix time and passes the outcome to ReportRegisterResultAsync.
    /// </summary>
    private async Task RegisterUnitAsync()
    {
        SetBusy(true, Bahasa.TranslateAlways("Menyiapkan…"));
        autoRegisterTried = true;
        string unitId = await unitStore.UnitIdAsync().ConfigureAwait(true);
        string kodeAkhir = await unitStore.KodeAkhirAsync().ConfigureAwait(true);
        ProfilDaftar profil = BuildProfile(kodeAkhir);
        string masalah = AlurRegistrasi.PeriksaProfil(profil);
        if (masalah != null)
        {
            SetBusy(false, masalah);
            return;
        }
        KunciDevice kunci = await new SimpananKunciDevice(secretStore).PastikanAsync().ConfigureAwait(true);
        if (kunci == null || !kunci.Lengkap)
        {
            SetBusy(false, Bahasa.TranslateAlways("Kunci device tidak bisa dibuat. Hubungi dukungan."));
            return;
        }
        // A ticket is needed when ticket contracts are active and either no unit id is stored yet
        // or this is a new-unit page that has not activated.
        if (Valrorio.App.Konten.KontrakTiket.Aktif && (string.IsNullOrEmpty(unitId) || (newUnitTicket && !ticketActivated)))
        {
            SetBusy(true, Bahasa.TranslateAlways("Menyiapkan lisensi…"));
            LaporDaftar tiket = await alurRegistrasi.AktivasiTiketAsync(unitStore, kunci, idToken, await UidHashAsync().ConfigureAwait(true), Valrorio.App.Konten.SidikMesin.Nilai, CancellationToken.None).ConfigureAwait(true);
            // Any result other than Selesai stops here. ReportTicketResultAsync decides between a
            // message, a session refresh and the activation page.
            if (tiket.Hasil != HasilDaftar.Selesai)
            {
                await ReportTicketResultAsync(tiket).ConfigureAwait(true);
                return;
            }
            ticketActivated = true;
            // After activation, the next Boleh result must check the server license status before
            // the app opens.
            licenseCheckPending = true;
            // unitStore was passed to the activation, so the unit id and final code are read again
            // for the registration that follows.
            unitId = await unitStore.UnitIdAsync().ConfigureAwait(true);
            profil = BuildProfile(await unitStore.KodeAkhirAsync().ConfigureAwait(true));
        }
        SetBusy(true, Bahasa.TranslateAlways("Mendaftarkan unit…"));
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        LaporDaftar lapor = await alurRegistrasi.JalankanAsync(unitId, kunci, idToken, profil, await UidHashAsync().ConfigureAwait(true), now, CancellationToken.None).ConfigureAwait(true);
        await ReportRegisterResultAsync(lapor).ConfigureAwait(true);
    }

    /// <summary>
    /// Retries only the pending receipt submission, using the stored unit id and device key.
    /// </summary>
    private async Task SubmitPendingAsync()
    {
        SetBusy(true, Bahasa.TranslateAlways("Menyiapkan…"));
        string unitId = await unitStore.UnitIdAsync().ConfigureAwait(true);
        string uidHash = await UidHashAsync().ConfigureAwait(true);
        KunciDevice kunci = await new SimpananKunciDevice(secretStore).PastikanAsync().ConfigureAwait(true);
        if (kunci == null || !kunci.Lengkap)
        {
            SetBusy(false, Bahasa.TranslateAlways("Kunci device tidak bisa dibuat. Hubungi dukungan."));
            return;
        }
        SetBusy(true, Bahasa.TranslateAlways("Mengaktifkan konten…"));
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        LaporDaftar lapor = await alurRegistrasi.SetorTertundaAsync(unitId, kunci, uidHash, now, CancellationToken.None).ConfigureAwait(true);
        // A null report is treated as nothing pending, so the flag is cleared and a full
        // registration runs instead.
        if (lapor == null)
        {
            resiPending = false;
            await RegisterUnitAsync().ConfigureAwait(true);
        }
        else
        {
            await ReportRegisterResultAsync(lapor).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Handles the registration outcome. Selesai rechecks, which normally ends in Boleh and leaves
    /// the page. ButuhMasuk rechecks and, if sign-in is still needed, shows the flow's message,
    /// since the recheck replaced the text.
    /// </summary>
    private async Task ReportRegisterResultAsync(LaporDaftar lapor)
    {
        switch (lapor.Hasil)
        {
            case HasilDaftar.Selesai:
                resiPending = false;
                SetBusy(false, "");
                await CheckAccountAsync().ConfigureAwait(true);
                break;
            case HasilDaftar.ButuhMasuk:
                SetBusy(false, Bahasa.TranslateAlways("Menyegarkan sesi…"));
                await CheckAccountAsync().ConfigureAwait(true);
                if (keadaan == KeadaanGerbang.ButuhMasuk)
                {
                    ShowMessage(lapor.Pesan);
                }
                break;
            case HasilDaftar.Jaringan:
            case HasilDaftar.Gagal:
            case HasilDaftar.BelumTersetor:
                // A receipt that was not submitted, or any failure while a receipt was already
                // pending, keeps the pending state. The primary button then reads "Coba lagi" and
                // routes to SubmitPendingAsync. Other failures only show the message.
                if (lapor.Hasil == HasilDaftar.BelumTersetor || resiPending)
                {
                    resiPending = true;
                    keadaan = KeadaanGerbang.ButuhDaftar;
                    SetBusy(false, string.Format(Bahasa.TranslateAlways("{0} Resinya sudah ada — tekan Coba lagi."), lapor.Pesan));
                }
                else
                {
                    SetBusy(false, lapor.Pesan);
                }
                break;
            default:
                SetBusy(false, lapor.Pesan);
                break;
        }
    }

    /// <summary>
    /// Refreshes the content service status with a 15-second limit and maps it to a code for
    /// LisensiPage. "suspended" becomes "denied", and any other status, a missing service, a failed
    /// reply or an exception gives an empty string, meaning the app may open.
    /// </summary>
    private static async Task<string> ServerStatusAsync()
    {
        try
        {
            LayananKonten layanan = SumberKonten.Layanan;
            if (layanan == null)
            {
                return "";
            }
            using CancellationTokenSource batas = new CancellationTokenSource(TimeSpan.FromSeconds(15.0));
            KontenReply reply = await layanan.SegarkanStatusAsync(batas.Token).ConfigureAwait(continueOnCapturedContext: true);
            if (reply != null && reply.Ok && layanan.Status != null)
            {
                switch (layanan.Status.Status)
                {
                    case "expired":
                        return "expired";
                    case "dicabut":
                        return "dicabut";
                    case "suspended":
                        return "denied";
                }
            }
            return "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Hashes the stored Uid, or returns an empty string when there is no session or Uid.
    /// </summary>
    private async Task<string> UidHashAsync()
    {
        Sesi sesi = await sesiStore.MuatAsync().ConfigureAwait(true);
        return sesi == null || string.IsNullOrEmpty(sesi.Uid) ? "" : Valrorio.App.Konten.KontenKripto.UidHash(sesi.Uid);
    }

    /// <summary>
    /// Handles a failed ticket activation. LisensiKode opens the activation page, while ButuhMasuk
    /// and the "tiket_prasyarat" cause refresh the session. Because ticketAutoTried is already set,
    /// the recheck does not activate again, and the user is asked to press Daftarkan.
    /// </summary>
    private async Task ReportTicketResultAsync(LaporDaftar lapor)
    {
        switch (lapor.Hasil)
        {
            case HasilDaftar.Jaringan:
                SetBusy(false, Bahasa.TranslateAlways("Tidak ada sambungan ke server. Periksa koneksi internet, lalu tekan Daftarkan lagi."));
                break;
            case HasilDaftar.LisensiKode:
                SetBusy(false, "");
                App.ShowPage(new AktivasiPage(secretStore, true));
                break;
            case HasilDaftar.ButuhMasuk:
                SetBusy(false, Bahasa.TranslateAlways("Menyegarkan sesi…"));
                await CheckAccountAsync().ConfigureAwait(true);
                if (keadaan == KeadaanGerbang.ButuhDaftar)
                {
                    ShowMessage(Bahasa.TranslateAlways("Sesi sudah disegarkan. Tekan Daftarkan lagi."));
                }
                break;
            default:
                if (lapor.Sebab == "tiket_prasyarat")
                {
                    SetBusy(false, Bahasa.TranslateAlways("Menyegarkan sesi…"));
                    await CheckAccountAsync().ConfigureAwait(true);
                    if (keadaan == KeadaanGerbang.ButuhDaftar)
                    {
                        ShowMessage(Bahasa.TranslateAlways("Sesi sudah disegarkan. Tekan Daftarkan lagi."));
                    }
                    break;
                }
                SetBusy(false, TicketMessage(lapor));
                break;
        }
    }

    /// <summary>
    /// Maps activation cause codes to user messages, with several codes sharing one message.
    /// Unknown codes use the report's own message when there is one. Otherwise a generic text gets
    /// the code appended; for example, cause "x" with no message gives the generic text followed by
    /// " (x)".
    /// </summary>
    private static string TicketMessage(LaporDaftar lapor)
    {
        switch (lapor.Sebab)
        {
            case "tiket_laju":
                return Bahasa.TranslateAlways("Terlalu sering. Coba lagi nanti.");
            case "tiket_belum_siap":
            case "ticket_unavailable":
                return Bahasa.TranslateAlways("Server lisensi belum siap. Coba lagi nanti, atau hubungi admin.");
            case "ticket_tolak":
            case "tiket_akun_lain":
                return Bahasa.TranslateAlways("Tiket lisensi ditolak. Keluar, masuk lagi, lalu coba sekali lagi.");
            case "terikat_mesin_lain":
                return Bahasa.TranslateAlways("Lisensi akun ini sudah terikat di komputer lain. Minta admin melepaskannya, sebutkan email akun Anda.");
            case "account_mismatch":
            case "bad_sig":
            case "denied":
                return Bahasa.TranslateAlways("Server lisensi menolak komputer ini. Hubungi admin, sebutkan email akun Anda.");
            case "simpan_gagal":
                return Bahasa.TranslateAlways("Aktivasi tidak dapat disimpan di komputer ini. Tutup aplikasinya, buka lagi, lalu ulangi.");
            default:
                if (!string.IsNullOrEmpty(lapor.Pesan))
                {
                    return lapor.Pesan;
                }
                return Bahasa.TranslateAlways("Aktivasi belum berhasil. Coba lagi, atau hubungi admin.") + " (" + lapor.Sebab + ")";
        }
    }

    /// <summary>
    /// Deletes the session and forgets receipts. It resets the token, the listed flags, the saved
    /// profile and all entries, and returns to the sign-in state. Flags not reset here, such as
    /// ticketActivated, ticketAutoTried and signUpMode, keep their values.
    /// </summary>
    private async Task LogoutAsync()
    {
        SetBusy(true, Bahasa.TranslateAlways("Keluar…"));
        await sesiStore.HapusAsync().ConfigureAwait(true);
        await resiStore.LupakanAsync().ConfigureAwait(true);
        idToken = null;
        resiPending = autoRegisterTried = licenseCheckPending = newUnitTicket = false;
        keadaan = KeadaanGerbang.ButuhMasuk;
        savedNama = savedWa = savedReferral = null;
        alurRegistrasi.Referral = null;
        emailEntry.Text = "";
        namaEntry.Text = "";
        waEntry.Text = "";
        referralEntry.Text = "";
        passwordEntry.Text = "";
        SetBusy(false, Bahasa.TranslateAlways("Masuk dulu untuk memakai ONION FIXIT."));
    }

    /// <summary>
    /// Falls back to "1.0" when the platform version cannot be read.
    /// </summary>
    private static string VersiAplikasi()
    {
        string versi;
        try
        {
            versi = AppInfo.Current.VersionString;
        }
        catch (Exception)
        {
            return "1.0";
        }
        return RapikanVersi(versi);
    }

    private static string RapikanVersi(string versi)
    {
        if (string.IsNullOrEmpty(versi)) return "1.0";
        var bagian = versi.Split('.');
        var hasil = new System.Collections.Generic.List<string>();
        int j = 0;
        while (j < bagian.Length && hasil.Count < 4)
        {
            var angka = "";
            for (int p = 0; p < bagian[j].Length; p++)
                if (bagian[j][p] >= '0' && bagian[j][p] <= '9') angka += bagian[j][p];
            if (angka.Length == 0) break;
            if (angka.Length > 3) angka = angka.Substring(angka.Length - 3);
            hasil.Add(angka);
            j++;
        }
        while (hasil.Count < 2) hasil.Add("0");
        return string.Join(".", hasil);
    }

    private static string NamaPlatform() => "windows";

    /// <summary>
    /// Carries the services that Rakit builds into the private constructor, which passes them to
    /// the main one.
    /// </summary>
    private sealed class ServiceBundle
    {
        public AkunClient client;
        public GerbangAkun gateway;
        public AlurRegistrasi registration;
        public SimpananSesi sessionStore;
        public SimpananResi receiptStore;
        public SimpananUnit unitStore;
    }
}
