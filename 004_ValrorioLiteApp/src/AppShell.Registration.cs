/*
 * Registers the connected board with the license server and opens the app's modal pages and
 * navigation targets. RegisterBoardAsync checks the probe connection, the board id and the entered
 * code, then collects a stored app key, a unit id and a machine fingerprint. It sends them to the
 * license server and writes any returned token to the board through the probe. On success it opens
 * the measurement page. The isRegistering field blocks a second run while one is in progress, and
 * the finally block clears it on every exit path. The remaining methods push pages or update
 * account text, and most of them drop their own exceptions.
 */
using Valrorio.App.Akun;
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Pages;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Extensions.DependencyInjection;
using PmicDiagram;

namespace Valrorio.Lite.App;

public partial class AppShell : Shell
{
    /// Registers the connected board: asks the license server for a token
    /// for the entered code and writes that token to the board.
    private async Task RegisterBoardAsync()
    {
        // A second call returns at once while a registration is running, because the flag is only
        // set once every input check has passed.
        if (isRegistering) return;
        // The field is read once, so the connection check and the later token write use the same
        // probe instance.
        var probe = probeService;
        if (probe is null || !probe.IsConnected)
        {
            SetHintText("Connect the board first.", Theme.Current.WarnAccent);
            return;
        }
        string boardId = ReadBoardId();
        if (string.IsNullOrEmpty(boardId))
        {
            SetHintText("The board id could not be read. Press Connect again.", Theme.Current.WarnAccent);
            return;
        }
        // A missing entry, null text or whitespace-only text all become an empty code and stop
        // here.
        string code = licenseEntry?.Text?.Trim() ?? string.Empty;
        if (code.Length == 0)
        {
            SetHintText("Enter the board license code first.", Theme.Current.WarnAccent);
            return;
        }
        isRegistering = true;
        UpdateActivationPanel();
        try
        {
            try
            {
                string? warning = LicenseClient.Warn(LicenseServer.Url);
                if (warning != null)
                {
                    SetHintText(warning, Theme.Current.WarnAccent);
                }
                SetHintText("Asking the license server…", Theme.Current.TextMuted);
                // The app key stays null when no ActivationService is registered or no stored
                // record has a key, and null is still sent to the server.
                byte[]? appKey = null;
                var activation = App.Services?.GetService<ActivationService>();
                if (activation != null)
                {
                    var record = await activation.LoadAsync(boardId).ConfigureAwait(true);
                    if (record != null && record.HasKey)
                    {
                        appKey = record.AppKey;
                    }
                }
                // If the secret store is missing or the lookup throws, an empty unit id is sent
                // and the request goes ahead.
                string? unitId = string.Empty;
                try
                {
                    var store = App.Services?.GetService<ISecretStore>();
                    if (store != null)
                    {
                        unitId = await new SimpananUnit(store).UnitIdAsync().ConfigureAwait(true) ?? string.Empty;
                    }
                }
                catch (Exception)
                {
                }
                // A failure reading the fingerprint is ignored in the same way, and an empty
                // string is sent.
                string fingerprint = string.Empty;
                try
                {
                    fingerprint = SidikMesin.Nilai ?? string.Empty;
                }
                catch (Exception)
                {
                }
                // CancellationToken.None means this request cannot be cancelled from here.
                var reply = await new LicenseClient(LicenseServer.Url, null)
                    .ActivateAsync(boardId, code, appKey, unitId, fingerprint, CancellationToken.None)
                    .ConfigureAwait(true);
                // A null reply means there was no answer, while a reply that is not Ok shows the
                // server's own description.
                if (reply is null || !reply.Ok)
                {
                    SetHintText(reply is null ? "The license server did not answer." : reply.Describe(), Theme.Current.DangerSoft);
                    return;
                }
                // The board is only written to when the token has at least one byte.
                if (reply.Token == null || reply.Token.Length == 0)
                {
                    SetHintText("The server accepted the code but sent no token. Nothing was written to the board.", Theme.Current.DangerSoft);
                    return;
                }
                SetHintText("Writing the token to the board…", Theme.Current.TextMuted);
                // 4000 is passed as the second argument of the probe's activation call.
                var outcome = await probe.ActivateAsync(reply.Token, 4000).ConfigureAwait(true);
                // Success needs all three conditions. For example, an accepted token with a status
                // other than Registered falls to the final else branch.
                if (outcome != null && outcome.TokenAccepted && outcome.Status == ProbeService.ActivationStatus.Registered)
                {
                    if (licenseEntry != null)
                    {
                        licenseEntry.Text = string.Empty;
                    }
                    SetHintText("This board is registered. The instruments are ready.", Theme.Current.AccentText);
                    // When no port is selected, the previous deviceName is kept.
                    deviceName = GetSelectedPort() is null ? deviceName : GetSelectedPort().DisplayName;
                    SetStatusText("Connected.");
                    OpenMeasurementPage();
                }
                else if (outcome != null && !outcome.TokenAccepted)
                {
                    SetHintText("The board refused this token" + (string.IsNullOrEmpty(outcome.Message) ? "." : " — " + outcome.Message), Theme.Current.DangerSoft);
                }
                else
                {
                    SetHintText(outcome is null || string.IsNullOrEmpty(outcome.Message)
                        ? "The board did not report itself registered after the write."
                        : outcome.Message, Theme.Current.DangerSoft);
                }
                appKey = null;
                unitId = null;
            }
            catch (Exception ex)
            {
                // Any exception from the server call or the board write ends up here as a hint,
                // and the finally block still runs.
                SetHintText("Registration failed: " + ex.Message, Theme.Current.DangerSoft);
            }
        }
        finally
        {
            // The early returns after a refused or empty reply also pass through here, so the flag
            // and panels are always reset.
            isRegistering = false;
            UpdateActivationPanel();
            UpdateConnectionState();
        }
    }

    /// Opens the reward page for the signed-in account.
    private async void BindRewardAccount(ISecretStore secretStore)
    {
        try
        {
            await Navigation.PushModalAsync(new HadiahPage(secretStore));
        }
        catch (Exception)
        {
        }
    }

    /// Moves to the block diagram (when not already there) and opens the current wave in it.
    private static async Task OpenCurrentWaveAsync()
    {
        var services = App.Services;
        if (services == null) return;
        var shell = Shell.Current;
        // An ordinal substring test on the current location skips navigation when the route
        // already contains "blokdiagram".
        if (shell != null
            && (shell.CurrentState?.Location?.ToString() ?? string.Empty).IndexOf("blokdiagram", StringComparison.Ordinal) < 0)
        {
            await shell.GoToAsync("//blokdiagram");
        }
        // The page is resolved from the service container after navigation. If it is not
        // registered, the wave is not opened.
        var page = (BlockDiagramWebPage?)services.GetService(typeof(BlockDiagramWebPage));
        page?.BukaCurrentWave();
    }

    /// Shows the instrument page modally in a maximised window; when that fails
    /// the window size is restored and the page's views are dropped.
    private async void OpenMeasurementPage()
    {
        // Nothing opens while LapisPemilihBerdiri is true.
        if (LapisPemilihBerdiri) return;
        PetaBootPage.MenuNaik();
        WindowChrome.MaximizeWindow();
        try
        {
            await Navigation.PushModalAsync(BuildPage(), false).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // If the modal push fails, the window size for currentRoute is restored and each view
            // field is set to null.
            ApplyWindowSize(currentRoute);
            contentHost = null;
            ContentHost = null;
            errorLabel = null;
            leftProgress = null;
            infoBlock = null;
            accountHintLabel = null;
            accountStatusLabel = null;
            rootGrid = null;
            errorPanel = null;
            bottomView = null;
        }
    }

    /// Opens the license page, passing on the refusal code when it is a license refusal.
    private async void StartLoadAccount(ISecretStore secretStore)
    {
        try
        {
            var content = SumberKonten.Layanan;
            string refusal = content?.KodeTolak ?? "";
            // The refusal code is passed on only when SebabTolak.Lisensi accepts it; otherwise the
            // page gets an empty reason.
            string reason = SebabTolak.Lisensi(refusal) ? refusal : "";
            var page = new LisensiPage(secretStore, reason, true);
            // The refresh handler is attached to Disappearing only while KontrakTiket.Aktif is
            // true.
            if (KontrakTiket.Aktif)
            {
                page.Disappearing += OnAppearingRefresh;
            }
            await Navigation.PushModalAsync(page);
        }
        catch (Exception)
        {
        }
    }

    /// Opens the pairing QR page.
    private async void OnPrizeClicked(ISecretStore secretStore)
    {
        try
        {
            await Navigation.PushModalAsync(new PairingQrPage(secretStore));
        }
        catch (Exception)
        {
        }
    }

    /// Opens board diagnostics for the selected board; boards outside the
    /// catalogue go to the block diagram instead.
    private async void OpenBoardDiagnostics()
    {
        try
        {
            // With no board selected, nothing happens.
            if (!PilihanPapan.Kini.AdaPapan) return;
            if (PilihanPapan.Kini.LuarKatalog)
            {
                NavigateIfAllowed("blokdiagram");
                return;
            }
            // The busy indicator's scope ends when the using block exits, right after the
            // navigation call.
            using (await Sibuk.MulaiAsync("Opening Board Diagnostics…"))
            {
                NavigateIfAllowed("boardview");
            }
        }
        catch (Exception)
        {
        }
    }

    /// Reloads the stored final code and refreshes the account status.
    private async void ReloadAccount(ISecretStore secretStore)
    {
        try
        {
            if (secretStore != null)
            {
                accountLine = await new SimpananUnit(secretStore).KodeAkhirAsync();
            }
        }
        catch (Exception)
        {
        }
        // The status is refreshed even when the store is null or loading threw, and in that case
        // accountLine keeps its previous value.
        RefreshAccountStatus();
    }

    /// Shows who is signed in on the given label.
    private static async void ApplyAccountLabel(ISecretStore secretStore, Label label)
    {
        try
        {
            var session = await new SimpananSesi(secretStore).MuatAsync();
            string email = session?.Email ?? "";
            string name = session?.Nama ?? "";
            // Email is preferred over name. With an empty email and a name of "Ana", the label
            // shows the name.
            string who = email.Length > 0 ? email : name;
            label.Text = who.Length > 0
                ? Bahasa.Translate("Masuk sebagai") + " " + who
                : Bahasa.Translate("Sudah masuk.");
        }
        catch (Exception)
        {
            // Any failure loading the session falls back to the generic signed-in text.
            label.Text = Bahasa.Translate("Sudah masuk.");
        }
    }
}
