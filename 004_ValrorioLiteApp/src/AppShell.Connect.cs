/*
 * Runs the shell's flows for connecting a probe, loading the catalogue and opening sections, and
 * reports each step through SetStatusText. Connecting opens the port, prepares a session and
 * checks the outcome status before it opens the measurement page. The isBusy flag and
 * UpdateConnectionState bracket the whole attempt. The catalogue refresh creates and installs the
 * content service once, then reloads it unless told to reuse data already loaded. Opening a
 * section is guarded by isSectionOpening, which stays set after return only when navigation is
 * handed to the dispatcher.
 */
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Core.Ports;
using Valrorio.Lite.App.Analysis;
using Microsoft.Extensions.DependencyInjection;
using ProbeService = Valrorio.App.Services.ProbeService;

namespace Valrorio.Lite.App;

public partial class AppShell : Shell
{
    private enum CalloutShape
    {
        Ready,
        Running,
        Finished,
    }

    /// <summary>
    /// Returns quietly when an attempt is already running, no port is selected or there is no probe
    /// service. After isBusy is set, every return passes through the finally block, which clears
    /// the flag and refreshes the connection controls.
    /// </summary>
    private async Task ConnectSelectedPortAsync()
    {
        var port = GetSelectedPort();
        if (isBusy || port == null || probeService == null)
        {
            return;
        }

        isBusy = true;
        UpdateConnectionState();
        SetStatusText("Connecting to " + port + "…");

        try
        {
            ProbeService.SessionOutcome outcome;
            try
            {
                await probeService.ConnectAsync(port).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                SetStatusText("Could not connect: " + ex.Message);
                return;
            }

            SetStatusText("Checking probe license…");

            try
            {
                outcome = await probeService.PrepareSessionAsync(4000).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A failed check becomes a null outcome, so the shared null test below ends the
                // attempt and leaves the failure message showing.
                outcome = null;
                SetStatusText("License check failed: " + ex.Message);
            }

            if (outcome == null)
            {
                return;
            }

            // Specific statuses are tested before the generic Ready check, so a NotRegistered
            // outcome shows its own message and never reaches the "refused to start" text.
            if (outcome.Status == ProbeService.ActivationStatus.NoResponse)
            {
                SetStatusText("The port opened, but the board did not answer. Check the cable, or close any other program holding that port.");
                return;
            }

            if (outcome.Status == ProbeService.ActivationStatus.NotRegistered)
            {
                SetStatusText(outcome.Message ?? "This board is not registered for VALRORIO yet.");
                return;
            }

            if (!outcome.Ready)
            {
                SetStatusText("The board refused to start: " + (outcome.Message ?? "no reason given"));
                return;
            }

            // deviceName is recorded only once the outcome reports Ready.
            deviceName = port.DisplayName;
            SetStatusText("Connected.");
            OpenMeasurementPage();
            RefreshCurrentRoute();
        }
        finally
        {
            isBusy = false;
            UpdateConnectionState();
        }
    }

    /// <summary>
    /// With reuseLoaded set, the refresh is skipped only when both Katalog and Bersama are already
    /// present. Otherwise SegarkanKatalogAsync decides readiness under a 120-second cancellation. A
    /// missing service provider or ISecretStore returns silently, and any exception becomes a
    /// status message.
    /// </summary>
    private async Task RefreshCatalogueAsync(bool reuseLoaded)
    {
        var services = App.Services;
        if (services == null)
        {
            return;
        }

        try
        {
            var secrets = services.GetService<ISecretStore>();
            if (secrets == null)
            {
                return;
            }

            // The content service is built once from the secret store and the license server URL,
            // then installed with Pasang so later calls reuse it.
            var content = SumberKonten.Layanan;
            if (content == null)
            {
                content = new LayananKonten(secrets, Valrorio.Lite.App.Services.LicenseServer.Url);
                SumberKonten.Pasang(content);
            }

            var ready = reuseLoaded && content.Katalog != null && content.Bersama != null;
            if (!ready)
            {
                using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(120)))
                {
                    ready = await content.SegarkanKatalogAsync(cancel.Token).ConfigureAwait(true);
                }
            }

            // Account status is refreshed whether or not the catalogue loaded.
            RefreshAccountStatus();

            if (!ready || content.Katalog == null)
            {
                SetStatusText("No catalogue yet: " + content.Masalah);
                return;
            }

            if (content.Kamus == null)
            {
                content.AmbilKamusAsync();
            }

            RefreshSelectorLabels();
            SumberKonten.UmumkanKatalog();
            // For a catalogue whose Jumlah is 12, this shows "Catalogue: 12 boards."
            SetStatusText("Catalogue: " + content.Katalog.Jumlah + " boards.");
        }
        catch (Exception ex)
        {
            SetStatusText("Catalogue failed: " + ex.Message);
        }
    }

    /// <summary>
    /// A request with Children is shown in place as a menu section and the modal stays open.
    /// Otherwise the route is prepared between PlayIntroAsync calls, the modal is popped and the
    /// view references are dropped. The real navigation then runs later through the dispatcher.
    /// </summary>
    private async void OpenSectionAsync(BannerTile request)
    {
        var navigation = new DeferredNavigation { Shell = this };
        // isSectionOpening acts as a reentrancy guard; a second tap while one is open is ignored.
        if (isSectionOpening)
        {
            return;
        }

        isSectionOpening = true;
        // locked decides whether finally releases the guard. It is cleared only after the route is
        // set for deferred navigation, so the guard stays set past this method's return.
        var locked = true;

        try
        {
            try
            {
                if (request != null && request.Children != null)
                {
                    if (ContentHost != null)
                    {
                        ContentHost.Content = BuildMenuSection(request);
                    }

                    return;
                }

                if (request != null)
                {
                    ResetStatus(request.Title);
                    await PlayIntroAsync(0.12);

                    try
                    {
                        NavigateTo(request.Route);
                        await PlayIntroAsync(0.94);
                    }
                    catch (Exception ex)
                    {
                        ShowError(Bahasa.Translate("Tidak dapat menyiapkan layar itu: ") + ex.Message);
                        return;
                    }
                }

                try
                {
                    await Navigation.PopModalAsync(false).ConfigureAwait(true);
                }
                catch (Exception)
                {
                    ShowError(Bahasa.Translate("Layar pemilih tidak dapat ditutup. Coba sekali lagi."));
                    return;
                }

                toolWindow?.Tutup();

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

                // A null request only reapplies the window size for currentRoute, and finally
                // releases the guard.
                if (request == null)
                {
                    ApplyWindowSize(currentRoute);
                    return;
                }

                locked = false;
                navigation.Route = request.Route;
                if (!Dispatcher.Dispatch(navigation.Run))
                {
                    // If Dispatch returns false, the deferred navigation will not run, so the
                    // guard is released here instead.
                    isSectionOpening = false;
                }
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            if (locked)
            {
                isSectionOpening = false;
            }
        }
    }
}
