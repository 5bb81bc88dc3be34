/*
 * Shows a block diagram rendered as HTML in a web view, under a toolbar for the layered 3D view,
 * the role info card and a reset of the analysis marks. It also docks one of three instrument
 * views through AppShell: current wave, phone inspector or service mode. The constructor builds
 * the layout and subscribes to analysis events, and OnAppearing consumes any pending tool request
 * and builds the diagram once. Role clicks inside the diagram arrive as navigations, which are
 * cancelled and routed to the board view tab. The wave content is borrowed from CurrentScopePage
 * and later handed back. Static fields hold which tools are open, so every instance of the page
 * shares that state.
 */
using System.Globalization;
using Valrorio.Lite.App.ViewModels;
using Valrorio.Lite.App.Views;
using Valrorio.Lite.App.Controls;
using WebView = Microsoft.Maui.Controls.WebView;
using ContentPage = Microsoft.Maui.Controls.ContentPage;
using WebNavigatedEventArgs = Microsoft.Maui.Controls.WebNavigatedEventArgs;
using WebNavigatingEventArgs = Microsoft.Maui.Controls.WebNavigatingEventArgs;
using HtmlWebViewSource = Microsoft.Maui.Controls.HtmlWebViewSource;
using Button = Microsoft.Maui.Controls.Button;
using Color = Microsoft.Maui.Graphics.Color;
using IServiceProvider = System.IServiceProvider;
using ColumnDefinition = Microsoft.Maui.Controls.ColumnDefinition;
using Grid = Microsoft.Maui.Controls.Grid;
using GridLength = Microsoft.Maui.GridLength;
using HorizontalStackLayout = Microsoft.Maui.Controls.HorizontalStackLayout;
using Label = Microsoft.Maui.Controls.Label;
using RowDefinition = Microsoft.Maui.Controls.RowDefinition;
using Thickness = Microsoft.Maui.Thickness;

namespace Valrorio.Lite.App.Pages;

/// <summary>The block diagram drawn in a web view, with its toolbar and the instrument windows it hosts.</summary>
public sealed class BlockDiagramWebPage : ContentPage, ITuanRumahJendela
{
    // ---- window state --------------------------------------------------------------
    private const string DefaultViewMode = "";

    /// <summary>
    /// Preference key for the info-card toggle. It is read at field initialisation and by HtmlBlok,
    /// and written by SetInfoCard.
    /// </summary>
    private const string InfoCardPrefKey = "valrorio.blokdiagram.infoperan";

    /// <summary>
    /// The theme colours are read once, when the type is first used. Code that reads Theme.Current
    /// directly, such as ToHex callers and the buttons, sees the theme at the time of the call
    /// instead.
    /// </summary>
    private static readonly Color PageBackground = Theme.Current.PageBg;
    private static readonly Color StrokeColor = Theme.Current.SurfaceStroke;
    private static readonly Color GhostText = Theme.Current.TextGhost;
    private static readonly Color SecondaryText = Theme.Current.TextSecondary;
    private static readonly Color AccentColor = Theme.Current.Accent;
    private static readonly Color SurfaceColor = Theme.Current.Surface;

    /// <summary>
    /// Maps a 0..1 colour channel to 0..255 by rounding, then clamps. For example, 0.5 gives
    /// Math.Round(127.5) = 128, 1.2 gives 306 and is clamped to 255, and -0.1 gives 0.
    /// </summary>
    internal static int ToByteChannel(float value) => Math.Clamp((int)Math.Round(value * 255f), 0, 255);

    private readonly WebView webView = new();

    /// <summary>
    /// Zoom percentage. It is passed to the HTML builder and replayed into the page by
    /// ApplyViewState.
    /// </summary>
    private int zoom = 100;
    /// <summary>
    /// Starts from the stored preference, so the checkbox and the first build agree with the last
    /// choice.
    /// </summary>
    private bool infoCardOn = ReadInfoCardPreference();
    /// <summary>
    /// Set once, just before the first BuildDiagram. Until then OnResultChanged ignores result
    /// changes.
    /// </summary>
    private bool diagramBuilt;
    /// <summary>
    /// True while DataAssets.SiapkanAsync is awaited. This stops a second OnAppearing from starting
    /// a parallel preparation and build before the first build.
    /// </summary>
    private bool preparingAssets;
    private Grid rootGrid;
    // -------------------------------------------------------------------------------

    public Grid GridAkar => rootGrid;

    /// <summary>
    /// Created lazily by TampilkanJendelaWave and reused afterwards. Its Ditutup event routes to
    /// CloseOpenTool.
    /// </summary>
    private Controls.JendelaInspeksi? waveWindow;
    private Button? button3D;
    private bool is3D;
    /// <summary>
    /// The wave view borrowed from the scope page or the shell. Non-null means this page currently
    /// holds it, and ReturnWaveContent clears it.
    /// </summary>
    private View? waveContent;
    /// <summary>
    /// This field and the other static tool fields are shared by every instance of this page, so
    /// tool views and open flags survive a new page instance.
    /// </summary>
    private static View? scopeSidePanel;
    private static View? phoneInspectorView;
    private static bool phoneInspectorOpen;
    private static View? serviceModeView;
    private static bool serviceModeOpen;
    /// <summary>
    /// The tool last selected: 0 wave, 1 phone inspector, 2 service mode, -1 none. ShowActiveTool
    /// falls back to another open tool when this one is closed.
    /// </summary>
    private static int activeTool = -1;
    private static bool waveOpen;
    /// <summary>
    /// True only inside SerahkanWaveKeScope. It blocks re-entry and keeps CloseOpenTool from
    /// stopping the scope display during a hand-back.
    /// </summary>
    private bool handingBack;
    private Button? resetButton;
    /// <summary>
    /// The tool this instance reports through AlatFault.Umumkan. It is reset to -1 by
    /// CloseOpenTool.
    /// </summary>
    private int openTool = -1;
    /// <summary>
    /// Static, so the cleanup of old files runs at most once per process.
    /// </summary>
    private static bool oldFilesSwept;

    public BlockDiagramWebPage()
    {
        Title = "Fault Mapping";
        BackgroundColor = PageBackground;
        Padding = new Thickness(0);

        var hasil = new Grid { ColumnSpacing = 0 };
        hasil.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        // Every navigation is vetted by OnNavigating. Each completed navigation clears the busy
        // notice started by BuildDiagram.
        webView.Navigating += OnNavigating;
        webView.Navigated += OnNavigated;
        // One handler rebuilds the diagram after a result change. The other re-enables or disables
        // the reset button.
        Valrorio.Lite.App.Analysis.HasilAnalisa.Berubah += OnResultChanged;
        Valrorio.Lite.App.Analysis.HasilAnalisa.Berubah += OnResetStateChanged;

        // A single cell holds the toolbar view, which already contains the divider and the web
        // view.
        hasil.Add(BuildToolbar(), 0, 0);
        Content = hasil;
        // rootGrid is also the host for the wave window and is handed to the scope page in
        // BorrowWaveContent.
        rootGrid = hasil;
    }

    /// <summary>
    /// Formats only red, green and blue, with no alpha. For example, a colour of (1, 0.5, 0)
    /// becomes "#FF8000".
    /// </summary>
    private static string ToHex(Color color) =>
        string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", ToByteChannel(color.Red), ToByteChannel(color.Green), ToByteChannel(color.Blue));

    private static bool ReadInfoCardPreference()
    {
        // Any exception from the preference store falls back to showing the card.
        try { return Microsoft.Maui.Storage.Preferences.Get(InfoCardPrefKey, true); }
        catch { return true; }
    }

    // ---- bar ---------------------------------------------------------------------

    private View BuildToolbar()
    {
        // The large left padding keeps the toolbar contents clear of whatever sits at the page's
        // left edge.
        var bar = new Grid { BackgroundColor = SurfaceColor, Padding = new Thickness(52, 6, 8, 6) };

        var kiri = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
        // Subscribing here, during construction, also announces the current tool state before the
        // page is shown.
        SubscribeToolRequests();
        kiri.Add(CreateSectionLabel("TAMPILAN"));
        kiri.Add(Build3DButton());
        kiri.Add(new BoxView { WidthRequest = 1, HeightRequest = 22, Color = StrokeColor, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(6, 0) });
        kiri.Add(CreateSectionLabel("KARTU"));
        kiri.Add(BuildInfoCardToggle());
        kiri.Add(new BoxView { WidthRequest = 1, HeightRequest = 22, Color = StrokeColor, VerticalOptions = LayoutOptions.Center, Margin = new Thickness(6, 0) });
        kiri.Add(BuildResetButton());

        bar.Add(kiri);

        // Three rows: the toolbar sized to its content, a 1-unit divider line, and the web view
        // filling the rest.
        var garis = new Grid();
        garis.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        garis.RowDefinitions.Add(new RowDefinition(new GridLength(1)));
        garis.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        garis.Add(bar, 0, 0);
        garis.Add(new BoxView { HeightRequest = 1, Color = StrokeColor }, 0, 1);
        garis.Add(webView, 0, 2);
        return garis;
    }

    private View Build3DButton()
    {
        button3D = CreateIconButton("Layered 3D — paths, housings and roles are lifted to three different heights. Press again to go flat.", "\uF336", On3DClicked);
        // The button starts enabled and inactive, matching is3D = false.
        StyleToggle(button3D, true, false);
        return button3D;
    }

    /// <summary>A small icon button with a tooltip.</summary>
    private Button CreateIconButton(string tip, string glyph, EventHandler onClick)
    {
        var b = new Button { WidthRequest = 38, HeightRequest = 30, Padding = new Thickness(0), CornerRadius = 4, BackgroundColor = Theme.Current.AccentDeep, ImageSource = new FontImageSource { FontFamily = "FluentUI", Glyph = glyph, Size = 18, Color = Theme.Current.TextPrimary } };
        ToolTipProperties.SetText(b, tip);
        b.Clicked += onClick;
        return b;
    }

    // ---- the buttons -------------------------------------------------------------

    /// <summary>Flips the canvas between the flat and the layered 3D picture. The current state is read
    /// from the page itself; the button's own state is the fallback.</summary>
    private async void On3DClicked(object? sender, EventArgs e)
    {
        // The page's own answer wins when it can be read. Otherwise the local is3D is used.
        bool current = is3D;

        try
        {
            // The script result may come back wrapped in quotes, so it is trimmed before
            // comparing. For example, "\"true\"" reads as true. Any other text, a null result or
            // an exception leaves the local state in place.
            string result = await webView.EvaluateJavaScriptAsync("valrorio3DKeadaan()");
            if (result != null)
            {
                result = result.Trim().Trim('"');
                if (result == "1" || result == "true") current = true;
                else if (result == "0" || result == "false") current = false;
            }
        }
        catch (Exception) { }

        // The state is flipped from whichever reading was taken, then pushed to the page and the
        // button. ApplyViewState replays is3D after each rebuild.
        is3D = !current;
        RunScript("valrorio3D(" + (is3D ? "true" : "false") + ")");
        StyleToggle(button3D!, true, is3D);
    }

    private void SubscribeToolRequests()
    {
        Analysis.AlatFault.Diminta += OnToolRequested;
        RefreshToolState();
    }

    private void OnToolRequested(object? sender, EventArgs e)
    {
        try
        {
            // Handling is marshalled onto the page's dispatcher. A failure to dispatch is
            // swallowed and the request stays pending in AlatFault.
            Dispatcher.Dispatch(HandleToolRequest);
        }
        catch (Exception) { }
    }

    private void RefreshToolState()
    {
        // RefreshToolState announces openTool and shuts the wave down when the current fault no
        // longer allows it. It then re-attaches whichever tool should be shown.
        bool waveAllowed = Analysis.PilihanKeluhan.Fault.CurrentWaveBerlaku;
        Analysis.AlatFault.Umumkan(openTool);
        if (!waveAllowed && openTool == 0 && waveWindow != null && waveWindow.IsVisible)
        {
            waveWindow.Tutup();
        }
        // This also covers a wave opened through BukaAlat(0) without a window: the flag is cleared
        // and the scope page's display is stopped.
        if (!waveAllowed && waveOpen)
        {
            waveOpen = false;
            StopWaveDisplay();
        }
        ShowActiveTool();
    }

    private void ShowActiveTool()
    {
        // Priority: the selected tool if it is still open, otherwise the first open one of phone
        // inspector, service mode, then wave. For example, activeTool = 0 with waveOpen false and
        // phoneInspectorOpen true resolves to tool 1.
        int tool = -1;
        if (activeTool == 1 && phoneInspectorOpen) tool = 1;
        else if (activeTool == 2 && serviceModeOpen) tool = 2;
        else if (activeTool == 0 && waveOpen) tool = 0;
        else if (phoneInspectorOpen) tool = 1;
        else if (serviceModeOpen) tool = 2;
        else if (waveOpen) tool = 0;
        activeTool = tool;

        // Every view that is not chosen is detached before the chosen one is attached, so at most
        // one is handed to the shell.
        if (tool != 0) AppShell.LepasIsiRel(scopeSidePanel);
        if (tool != 1) AppShell.LepasIsiRel(phoneInspectorView);
        if (tool != 2)
        {
            AppShell.LepasIsiRel(serviceModeView);
            // Hiding service mode also ends its session. Switching to another tool therefore stops
            // a running service mode.
            if (serviceModeOpen)
            {
                serviceModeOpen = false;
                StopServiceMode();
            }
        }

        // Only one view is attached, and a tool whose view was never resolved attaches nothing.
        if (tool == 0 && scopeSidePanel != null)
        {
            AppShell.SetelIsiRel(scopeSidePanel);
            return;
        }
        if (tool == 1 && phoneInspectorView != null)
        {
            AppShell.SetelIsiRel(phoneInspectorView);
            return;
        }
        if (tool == 2 && serviceModeView != null)
        {
            AppShell.SetelIsiRel(serviceModeView);
        }
    }

    /// <summary>
    /// A disabled toggle gets quiet colours. An enabled toggle shows the selected colours when
    /// active and the accent colours when not.
    /// </summary>
    private static void StyleToggle(Button button, bool enabled, bool active)
    {
        if (!enabled)
        {
            button.BackgroundColor = Theme.Current.ControlQuiet;
            button.TextColor = Theme.Current.TextGhost;
            return;
        }
        button.BackgroundColor = active ? Theme.Current.Selected : Theme.Current.AccentDeep;
        button.TextColor = active ? Theme.Current.Accent : Theme.Current.TextPrimary;
    }

    // ---- instruments -------------------------------------------------------------

    /// <summary>0 = Current Wave, 1 = Phone Inspector, 2 = Service Mode. Anything else does nothing.</summary>
    public void BukaAlat(int nomor) => BukaAlat(nomor, false);

    /// <summary>
    /// paksa bypasses the CurrentWaveBerlaku check for tool 0 only. Tools 1 and 2 ignore it, and
    /// any other number returns with no change.
    /// </summary>
    public void BukaAlat(int nomor, bool paksa)
    {
        try
        {
            if (nomor == 0 && !paksa && !Valrorio.Lite.App.Analysis.PilihanKeluhan.Fault.CurrentWaveBerlaku) return;
            var services = App.Services;
            if (services == null || rootGrid == null) return;

            if (nomor == 0)
            {
                // Unlike TampilkanJendelaWave, this path borrows the content and starts the
                // display but does not create or fill the wave window.
                if (!BorrowWaveContent(services)) return;
                waveOpen = true;
                activeTool = 0;
                openTool = nomor;
                StartWaveDisplay();
                RefreshToolState();
                return;
            }

            if (nomor == 1)
            {
                // Resolved from the service provider on first use and cached in the static field,
                // so later page instances reuse the same view. A null service leaves the tool
                // closed.
                phoneInspectorView ??= (View)services.GetService(typeof(PhoneInspectorView));
                if (phoneInspectorView == null) return;
                phoneInspectorOpen = true;
                activeTool = 1;
                openTool = nomor;
            }
            else if (nomor == 2)
            {
                serviceModeView ??= (View)services.GetService(typeof(ServiceModeLiveView));
                if (serviceModeView == null) return;
                serviceModeOpen = true;
                activeTool = 2;
                openTool = nomor;
            }
            else return;
            // The flags are set before this call, so ShowActiveTool attaches the newly opened
            // view. Any exception in the method is swallowed and the request is dropped.
            RefreshToolState();
        }
        catch (Exception) { }
    }

    /// <summary>Takes the current wave content from the scope page (or from whoever holds it) so it
    /// can be shown here.</summary>
    private bool BorrowWaveContent(IServiceProvider services)
    {
        // Already holding the content: nothing is taken twice.
        if (waveContent != null) return true;

        CurrentScopePage scope = (CurrentScopePage)services.GetService(typeof(CurrentScopePage));
        if (scope == null) return false;

        // Other pages that may hold the wave are asked to give it up first, so the shell can lend
        // it here.
        PetaBootPage.SerahkanKalauMemegang();
        PohonRailPage.SerahkanKalauMemegangWave();
        View isi = AppShell.PinjamIsiScope();
        // Neither the shell nor the scope page has content to lend, so the borrow fails and no
        // state changes.
        if (isi == null && scope.Content == null) return false;
        // A side panel detached from the scope is kept in the static field. A null result leaves
        // any earlier panel in place.
        View lm = scope.LepasPanelKanan();
        if (lm != null) scopeSidePanel = lm;
        scope.SetelTuanRumahHasil(rootGrid);

        // The shell's copy is preferred. Otherwise the scope's Content is taken and the scope is
        // emptied, so the view has only one parent.
        if (isi != null)
        {
            waveContent = isi;
        }
        else
        {
            waveContent = scope.Content;
            scope.Content = null;
        }
        return true;
    }

    /// <summary>
    /// TampilkanJendelaWave borrows the wave content, creates the window once, starts the display
    /// unless the wave is already open, and puts the content into the window.
    /// </summary>
    public void TampilkanJendelaWave()
    {
        try
        {
            var services = App.Services;
            if (services == null || rootGrid == null) return;
            if (!BorrowWaveContent(services)) return;

            if (waveWindow == null)
            {
                // Created with an empty title and no tabs. Ganti fills in the title and the
                // content below.
                waveWindow = new Controls.JendelaInspeksi(rootGrid, "", System.Array.Empty<(string, Microsoft.Maui.Controls.View)>());
                waveWindow.Pasang(0, 0);
                Grid.SetColumnSpan(waveWindow, 1);

                // The window's own X and its Escape both lead here.
                waveWindow.Ditutup += OnWaveWindowClosed;
            }

            // An already open wave is not restarted, so repeated calls only re-show the window.
            if (!waveOpen)
            {
                waveOpen = true;
                activeTool = 0;
                StartWaveDisplay();
            }
            openTool = 0;
            waveWindow.Ganti("CURRENT WAVE ANALYSIS", waveContent);
            RefreshToolState();
        }
        catch (Exception) { }
    }

    /// <summary>Old name, still called from a couple of places.</summary>
    public void BukaCurrentWave() => TampilkanJendelaWave();

    /// <summary>
    /// Starts the scope page's display and sends UI tab 1 to the probe service through the shell. A
    /// missing scope or probe service skips that part.
    /// </summary>
    private void StartWaveDisplay()
    {
        var services = App.Services;
        if (services == null) return;

        CurrentScopePage scope = (CurrentScopePage)services.GetService(typeof(CurrentScopePage));
        if (scope != null) scope.MulaiTampil();

        try
        {
            var probe = (Valrorio.App.Services.ProbeService)services.GetService(typeof(Valrorio.App.Services.ProbeService));
            if (probe != null) AppShell.KirimUiTab(probe, 1);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Counterpart of StartWaveDisplay. It only tells the scope page to finish showing, and
    /// swallows any failure.
    /// </summary>
    private void StopWaveDisplay()
    {
        try
        {
            var services = App.Services;
            if (services == null) return;
            CurrentScopePage scope = (CurrentScopePage)services.GetService(typeof(CurrentScopePage));
            if (scope != null) scope.SelesaiTampil();
        }
        catch (Exception) { }
    }

    /// <summary>Stops a running Service Mode session from outside the view.</summary>
    private void StopServiceMode()
    {
        try
        {
            if (serviceModeView == null) return;
            // The session is reached through the view's binding context. If that context is not a
            // ServiceModeLiveViewModel, nothing is stopped.
            var vmL = ((BindableObject)serviceModeView).BindingContext as ServiceModeLiveViewModel;
            vmL?.HentikanDariLuar();
        }
        catch (Exception) { }
    }

    private void CloseOpenTool()
    {
        // Only the wave tool holds borrowed content to return. The other tools are just announced
        // as closed.
        if (openTool == 0)
        {
            bool wasOpen = waveOpen;
            ReturnWaveContent();
            // The display is stopped only if this call actually returned the content, and not
            // while a hand-back is running.
            if (wasOpen && !waveOpen && !handingBack) StopWaveDisplay();
        }
        openTool = -1;
        RefreshToolState();
    }

    /// <summary>Gives the borrowed wave content back to its scope page. Idempotent.</summary>
    public void SerahkanWaveKeScope()
    {
        // Returns at once when nothing is held or a hand-back is already running, which makes
        // repeated calls harmless.
        if (waveContent == null || handingBack) return;
        handingBack = true;
        try
        {
            // With the wave window open, its Tutup is called; otherwise the content is returned
            // directly. handingBack stays set throughout either path and is cleared even if a call
            // throws.
            if (openTool == 0 && waveWindow != null) waveWindow.Tutup();
            else ReturnWaveContent();
        }
        finally { handingBack = false; }
    }

    private void ReturnWaveContent()
    {
        // ReturnWaveContent gives the borrowed view and side panel back to the scope page and the
        // shell.
        if (waveContent == null) return;
        var services = App.Services;
        CurrentScopePage scope = services == null ? null : (CurrentScopePage)services.GetService(typeof(CurrentScopePage));
        // Without a scope page the content is kept, and waveOpen and the fields stay as they were.
        if (scope == null) return;

        // The fields are cleared before any view is moved, so a re-entrant call finds nothing to
        // return.
        var m = waveContent;
        waveContent = null;
        var r = scopeSidePanel;
        scopeSidePanel = null;
        waveOpen = false;
        // The view is taken out of the window before it gets a new parent.
        if (waveWindow != null) waveWindow.Keluarkan(m);
        AppShell.LepasIsiRel(r);
        // The shell gets the content first. If it does not take it, the view goes back as the
        // scope page's Content.
        if (!AppShell.PulangkanIsiScope(m)) scope.Content = m;
        scope.PasangPanelKanan();
    }

    /// <summary>The analysis result changed: refresh the reset button. Hops to the UI thread.</summary>
    private void OnResetStateChanged(object? sender, EventArgs e) => MainThread.BeginInvokeOnMainThread(RefreshResetButton);

    /// <summary>Clears every mark from the block map.</summary>
    private View BuildResetButton()
    {
        var b = new Button { WidthRequest = 38, HeightRequest = 30, Padding = new Thickness(0), CornerRadius = 4, ImageSource = new FontImageSource { FontFamily = "FluentUI", Glyph = "\uF1A0", Size = 18, Color = Theme.Current.AccentText } };
        ToolTipProperties.SetText(b, "RESET — clear every mark from the block map");
        b.BackgroundColor = Theme.Current.Control; b.TextColor = Theme.Current.TextPrimary;
        // Enabled only while an analysis state exists. RefreshResetButton keeps this in step after
        // each result change.
        b.IsEnabled = Analysis.HasilAnalisa.Keadaan != null;
        b.Clicked += OnResetClicked;
        resetButton = b;
        return b;
    }

    private void OnResetClicked(object? sender, EventArgs e)
    {
        try
        {
            // Clears the shared analysis result. Any exception is ignored, and the button is left
            // as it was.
            Analysis.HasilAnalisa.Kosongkan();
        }
        catch (Exception) { }
    }

    private static Label CreateSectionLabel(string text) => new()
    {
        Text = text,
        FontSize = 10,
        FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
        CharacterSpacing = 1,
        TextColor = GhostText,
        VerticalOptions = LayoutOptions.Center,
        Margin = new Thickness(2, 0, 4, 0)
    };

    private View BuildInfoCardToggle()
    {
        var cb = new CheckBox { Color = AccentColor, WidthRequest = 36, HeightRequest = 30, MinimumWidthRequest = 36, MinimumHeightRequest = 30, VerticalOptions = LayoutOptions.Center };
        cb.IsChecked = infoCardOn;
        // Each change is persisted and pushed into the page by SetInfoCard.
        cb.CheckedChanged += OnInfoCardChanged;
        var lbl = new Label { Text = Bahasa.Translate("Kartu"), FontSize = 10, TextColor = SecondaryText, LineBreakMode = LineBreakMode.NoWrap, VerticalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center };
        var row = new HorizontalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center, Children = { cb, lbl } };
        ToolTipProperties.SetText(row, "Role info card — appears when the cursor is over a box, with a leader line back to it. The choice is remembered.");
        return row;
    }

    private void SetInfoCard(bool on)
    {
        // The field is updated first, so a later rebuild and ApplyViewState use the new choice
        // even if saving the preference fails.
        infoCardOn = on;
        try { Microsoft.Maui.Storage.Preferences.Set(InfoCardPrefKey, on); } catch { }
        RunScript("valrorioInfo(" + (on ? "true" : "false") + ")");
    }

    // ---- navigation --------------------------------------------------------------

    private void OnNavigated(object? sender, WebNavigatedEventArgs e) =>
        Sibuk.PadamPaksa();

    /// <summary>A click on a role arrives as a navigation to the role address; it is cancelled and handled here.
    /// Every other outside navigation is cancelled too.</summary>
    private void OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        // A null event or URL becomes the empty string, which matches no prefix and is cancelled
        // below.
        string url = e == null || e.Url == null ? string.Empty : e.Url;
        // Local content schemes, such as the HTML source set in BuildDiagram, load normally.
        if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return;
        if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return;
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return;
        // For a role link, everything after the prefix is passed on as the role id. For example, a
        // trailing "abc/" becomes "abc" in TapRoleAsync.
        if (url.StartsWith("https://valrorio.local/peran/", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            OnRoleTapped(url.Substring("https://valrorio.local/peran/".Length));
            return;
        }
        // Any other address is blocked, so the web view never leaves the diagram.
        e.Cancel = true;
    }

    // ---- HTML --------------------------------------------------------------------

    public static string HtmlBlok()
    {
        // Builds the same diagram for other pages, using the stored info-card preference and zoom
        // 100. Any failure returns an error page showing the exception type and message.
        try
        {
            var model = Analysis.BlockDiagram.Build();
            return Analysis.BlockDiagramHtml.Bangun(model, null, DefaultViewMode, ReadInfoCardPreference(), 100);
        }
        catch (Exception ex)
        {
            return "<html><body style='background:" + ToHex(Theme.Current.PageBg) + ";color:" + ToHex(Theme.Current.WarnBody) + ";font-family:Consolas,monospace;padding:18px;font-size:13px'>"
                 + "<b>THE DRAWING COULD NOT BE BUILT</b><br><br>" + (ex.GetType().Name + ": " + ex.Message).Replace("&", "&amp;").Replace("<", "&lt;") + "</body></html>";
        }
    }

    /// <summary>
    /// Tells another page's navigating handler whether to cancel. Null, empty and local-scheme URLs
    /// return false, and every other URL, role links included, returns true.
    /// </summary>
    public static bool BatalkanNavigasiBlok(string? url)
    {
        if (string.IsNullOrEmpty(url)) return false;
        if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return false;
        if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)) return false;
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    /// <summary>Handles a role click from a diagram shown on another page.</summary>
    public static async void KetukPeranDiLuar(Microsoft.Maui.Controls.Page? host, string? url)
    {
        // Ignores anything that is not a role link. The id is URL-unescaped before it is handled.
        if (host == null || string.IsNullOrEmpty(url)) return;
        if (!url.StartsWith("https://valrorio.local/peran/", StringComparison.OrdinalIgnoreCase)) return;
        string idW = Uri.UnescapeDataString(url.Substring("https://valrorio.local/peran/".Length));
        try { await TapRoleOnPageAsync(host, idW); } catch (Exception) { }
    }

    /// <summary>
    /// Does the same as TapRoleAsync, but shows its dialogs on the given host page. A boot-ladder
    /// id opens the board view tab instead of Service Mode.
    /// </summary>
    private static async Task TapRoleOnPageAsync(Microsoft.Maui.Controls.Page host, string? idMentah)
    {
        string id = idMentah == null ? "" : idMentah.Trim().TrimEnd('/');
        if (id.Length == 0) return;

        // Ladder ids skip the role lookup entirely.
        if (Analysis.RantaiBoot.AdalahTangga(id)) { AppShell.MintaBukaTab("boardview"); return; }

        Valrorio.Lite.App.Analysis.BlockDiagramModel? diag = null;
        Valrorio.Lite.App.Analysis.PeranBlok? peran = null;
        try
        {
            // The model is rebuilt to find the role by an exact, case-sensitive id. A build
            // failure or an unknown id ends the tap silently.
            diag = Valrorio.Lite.App.Analysis.BlockDiagram.Build();
            if (diag != null && diag.Peran != null)
            {
                for (int i = 0; i < diag.Peran.Count; i++)
                {
                    if (string.Equals(diag.Peran[i].Id, id, StringComparison.Ordinal))
                    {
                        peran = diag.Peran[i];
                        break;
                    }
                }
            }
        }
        catch (Exception) { return; }
        if (peran == null) return;

        // Rails keep their full label. For other roles, the text in brackets is stripped before
        // the label is used as a file name.
        bool aCetak = Analysis.RailPeta.AdalahRail(peran.Id);
        string label = aCetak ? peran.Label : StripParentheses(peran.Label);
        if (label.Length == 0) return;

        if (!aCetak && diag != null && diag.Peran != null)
        {
            int sama = 0;
            for (int i = 0; i < diag.Peran.Count; i++)
            {
                // Counts how many roles share the stripped label, ignoring case. For example,
                // "PMIC (main)" and "PMIC (aux)" both strip to "PMIC", so sama is 2 and the label
                // becomes "PMIC (main)".
                if (string.Equals(StripParentheses(diag.Peran[i].Label), label, StringComparison.OrdinalIgnoreCase)) sama++;
            }
            if (sama > 1) label = NormalizeLabel(peran.Label);
        }

        // Without a board picked from the catalogue there is no test-point file to open. The
        // message depends on whether a board was typed in by hand.
        if (!Analysis.PilihanPapan.Kini.AdaPapanKatalog)
        {
            bool tanpakatalog = Analysis.PilihanPapan.Kini.AdaPapan;
            await host.DisplayAlert(
                "No board picked yet",
                tanpakatalog
                    ? "This board was typed in by hand, so it has no test-point file. Pick BRAND and TYPE from the list."
                    : "Fill in BRAND and TYPE in the left panel first, then tap the role again.",
                "OK");
            return;
        }

        int mode = Analysis.PilihanSolusi.Mode == 0 ? 3 : Analysis.PilihanSolusi.Mode;
        // The category is always entry 2 of the catalogue's category list.
        string katNow = Analysis.KatalogSolusi.Kategori[2];

        if (aCetak)
        {
            // A rail can map to several modules. A cancelled choice ends the tap, and a chosen
            // module replaces the label.
            string? dipilih = await ChooseModuleOnPageAsync(host, label);
            if (dipilih == null) return;
            label = dipilih;
        }

        // The file path is built from brand, type, category and label, and it is checked before
        // any selection changes.
        string fCetak = Analysis.KatalogSolusi.Jalur(
            Analysis.PilihanPapan.Kini.Merek,
            Analysis.PilihanPapan.Kini.Tipe,
            katNow,
            label);

        bool ada;
        // A failing existence check counts as a missing file.
        try { ada = Analysis.KatalogSolusi.Ada(fCetak); }
        catch { ada = false; }
        if (!ada)
        {
            await host.DisplayAlert(
                "Role file not available",
                label + ".txt is not in the " + katNow + " folder of this board.\n\n"
                + "Looked for:\n" + Analysis.KatalogSolusi.FolderDiharapkan(Analysis.PilihanPapan.Kini.Merek, Analysis.PilihanPapan.Kini.Tipe, katNow),
                "OK");
            return;
        }

        // The mode and file are set before the tab is opened, so the board view opens on this
        // role.
        Analysis.PilihanSolusi.PasangMode(mode);
        Analysis.PilihanSolusi.PasangBerkas(label);

        AppShell.MintaBukaTab("boardview");
    }

    private static async Task<string?> ChooseModuleOnPageAsync(Microsoft.Maui.Controls.Page host, string label)
    {
        // No module list, or an empty one, falls back to the label itself. A single module is
        // returned without asking.
        var modules = Analysis.KatalogSolusi.ModulDari(Analysis.PilihanPapan.Kini.Merek, Analysis.PilihanPapan.Kini.Tipe, label);
        if (modules == null || modules.Count == 0) return label;
        if (modules.Count == 1) return modules[0];

        // A cancel, an empty answer or any text outside the list yields null. For example, with
        // modules A and B, picking "Cancel" returns null.
        string choice = await host.DisplayActionSheet("Which module?", "Cancel", null, modules.ToArray());
        if (string.IsNullOrEmpty(choice)) return null;
        return modules.Contains(choice) ? choice : null;
    }

    private async void OnRoleTapped(string roleId)
    {
        // Any exception from the tap is swallowed here.
        try { await TapRoleAsync(roleId); }
        catch (Exception) { }
    }

    private async Task TapRoleAsync(string? idMentah)
    {
        string id = idMentah == null ? "" : idMentah.Trim().TrimEnd('/');
        if (id.Length == 0) return;

        // On this page, a boot-ladder id opens the Service Mode tool instead of the board view.
        if (Analysis.RantaiBoot.AdalahTangga(id)) { BukaAlat(2); return; }

        Valrorio.Lite.App.Analysis.BlockDiagramModel? diag = null;
        Valrorio.Lite.App.Analysis.PeranBlok? peran = null;
        try
        {
            // Same lookup as TapRoleOnPageAsync: the diagram is rebuilt and the role found by
            // exact ordinal id.
            diag = Valrorio.Lite.App.Analysis.BlockDiagram.Build();
            if (diag != null && diag.Peran != null)
            {
                for (int i = 0; i < diag.Peran.Count; i++)
                {
                    if (string.Equals(diag.Peran[i].Id, id, StringComparison.Ordinal))
                    {
                        peran = diag.Peran[i];
                        break;
                    }
                }
            }
        }
        catch (Exception) { return; }
        if (peran == null) return;

        // Rails keep their full label; other roles are matched without the part in brackets.
        bool aCetak = Analysis.RailPeta.AdalahRail(peran.Id);
        string label = aCetak ? peran.Label : StripParentheses(peran.Label);
        if (label.Length == 0) return;

        // When the short label is shared by several roles, the full label is used instead.
        if (!aCetak && diag != null && diag.Peran != null)
        {
            int sama = 0;
            for (int i = 0; i < diag.Peran.Count; i++)
            {
                if (string.Equals(StripParentheses(diag.Peran[i].Label), label, StringComparison.OrdinalIgnoreCase)) sama++;
            }
            if (sama > 1) label = NormalizeLabel(peran.Label);
        }

        if (!Analysis.PilihanPapan.Kini.AdaPapanKatalog)
        {
            bool tanpakatalog = Analysis.PilihanPapan.Kini.AdaPapan; // a board was typed in by hand
            // Alerts are shown on this page itself.
            await DisplayAlert(
                "No board picked yet",
                tanpakatalog
                    ? "This board was typed in by hand, so it has no test-point file. Pick BRAND and TYPE from the list."
                    : "Fill in BRAND and TYPE in the left panel first, then tap the role again.",
                "OK");
            return;
        }

        // The mode last used on the solution page, or 3 if none was chosen.
        int mode = Analysis.PilihanSolusi.Mode == 0 ? 3 : Analysis.PilihanSolusi.Mode;
        string katNow = Analysis.KatalogSolusi.Kategori[2];

        if (aCetak)
        {
            // The category is passed in but the module lookup uses brand, type and label, so the
            // result matches ChooseModuleOnPageAsync.
            string? dipilih = await ChooseModuleAsync(label, katNow);
            if (dipilih == null) return;
            label = dipilih;
        }

        string fCetak = Analysis.KatalogSolusi.Jalur(
            Analysis.PilihanPapan.Kini.Merek,
            Analysis.PilihanPapan.Kini.Tipe,
            katNow,
            label);

        bool ada;
        try { ada = Analysis.KatalogSolusi.Ada(fCetak); }
        catch { ada = false; }
        if (!ada)
        {
            await DisplayAlert(
                "Role file not available",
                label + ".txt is not in the " + katNow + " folder of this board.\n\n"
                + "Looked for:\n" + Analysis.KatalogSolusi.FolderDiharapkan(Analysis.PilihanPapan.Kini.Merek, Analysis.PilihanPapan.Kini.Tipe, katNow),
                "OK");
            return;
        }

        Analysis.PilihanSolusi.PasangMode(mode);
        Analysis.PilihanSolusi.PasangBerkas(label);

        // Only reached when the role file exists, with mode and file already stored in
        // PilihanSolusi.
        AppShell.MintaBukaTab("boardview");
    }

    private async Task<string?> ChooseModuleAsync(string label, string category)
    {
        // Same rules as ChooseModuleOnPageAsync, but the action sheet is shown on this page.
        var modules = Analysis.KatalogSolusi.ModulDari(Analysis.PilihanPapan.Kini.Merek, Analysis.PilihanPapan.Kini.Tipe, label);
        if (modules == null || modules.Count == 0) return label;
        if (modules.Count == 1) return modules[0];

        string choice = await DisplayActionSheet("Which module?", "Cancel", null, modules.ToArray());
        if (string.IsNullOrEmpty(choice)) return null;
        return modules.Contains(choice) ? choice : null;
    }

    /// <summary>The label without anything in brackets, then normalised.</summary>
    private static string StripParentheses(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new System.Text.StringBuilder(text.Length);
        // depth tracks nested brackets, and a stray ')' is ignored. For example, "LDO (a (b)) OUT"
        // keeps "LDO  OUT", which normalises to "LDO OUT". An unclosed "(" drops the rest of the
        // text.
        int depth = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '(') depth++;
            else if (c == ')') { if (depth > 0) depth--; }
            else if (depth <= 0) sb.Append(c);
        }
        return NormalizeLabel(sb.ToString());
    }

    /// <summary>Slashes become dashes, runs of spaces collapse to one, and the ends are trimmed.</summary>
    private static string NormalizeLabel(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new System.Text.StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '/' || c == '\\') c = '-';
            // Only spaces collapse; tabs and other whitespace are kept. For example, "A / B\C"
            // becomes "A - B-C".
            if (c != ' ' || sb.Length <= 0 || sb[sb.Length - 1] != ' ') sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    /// <summary>A live run changed the inspection: rebuild the drawing once it has been built.</summary>
    private void OnResultChanged(object? sender, EventArgs e)
    {
        // Changes before the first build are ignored, because that build already reads the current
        // result.
        if (!diagramBuilt) return;
        Dispatcher.Dispatch(RebuildSafely);
    }

    private void RunScript(string script)
    {
        // The returned task is discarded, so callers do not wait for the page. Only exceptions
        // thrown while starting the call are caught.
        try { _ = webView.EvaluateJavaScriptAsync(script); } catch { }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // A pending request is consumed first. On a first visit with no request, no open wave and
        // AlatFault.Terbuka at -1, the wave tool is opened by default, still subject to
        // CurrentWaveBerlaku.
        int tool = Analysis.AlatFault.AmbilPermintaan();
        if (tool < 0 && !diagramBuilt && !waveOpen && Analysis.AlatFault.Terbuka == -1) tool = 0;
        // Dispatched, so the tool opens after the appearing pass has finished.
        if (tool >= 0) Dispatcher.Dispatch(() => BukaAlat(tool));
        // OnDisappearing stopped the display but left waveOpen set, so it is restarted here.
        if (waveOpen) StartWaveDisplay();
        ShowActiveTool();

        // Only an unbuilt page skips while preparation runs. After the first build, each
        // appearance still awaits SiapkanAsync and then returns at the built check.
        if (!diagramBuilt && preparingAssets) return;
        preparingAssets = true;
        try
        {
            // A failed asset preparation does not stop the diagram from being built.
            try { await Valrorio.Lite.App.Services.DataAssets.SiapkanAsync(); } catch { }
        }
        finally { preparingAssets = false; }
        if (diagramBuilt) return;
        // Set before building, so result changes that arrive during or after the build trigger
        // rebuilds.
        diagramBuilt = true;
        BuildDiagram();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // The tool views are detached from the shell while this tab is hidden, and ShowActiveTool
        // re-attaches them on return.
        AppShell.LepasIsiRel(scopeSidePanel);
        AppShell.LepasIsiRel(phoneInspectorView);
        AppShell.LepasIsiRel(serviceModeView);

        // Leaving this tab stops a running Service Mode session.
        if (serviceModeOpen)
        {
            serviceModeOpen = false;
            StopServiceMode();
        }

        // Only the display stops; waveOpen and the borrowed content are kept for the next
        // appearance.
        if (waveOpen) StopWaveDisplay();
    }

    private void BuildDiagram()
    {
        // If the page never reports back, the busy notice still clears.
        Sibuk.Mulai("Building diagram…");
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(10), () => Sibuk.PadamPaksa());

        // Each build uses the current info-card choice and zoom. Any exception becomes an error
        // page instead of a blank view.
        string htmlBlok;
        try
        {
            htmlBlok = Analysis.BlockDiagramHtml.Bangun(
                Analysis.BlockDiagram.Build(),
                null,
                DefaultViewMode,
                infoCardOn,
                zoom);
        }
        catch (Exception ex)
        {
            // The exception text has "&" escaped before "<", so the inserted "&lt;" is not escaped
            // a second time.
            htmlBlok = "<html><body style='background:" + ToHex(Theme.Current.PageBg) + ";color:" + ToHex(Theme.Current.WarnBody) + ";font-family:Consolas,monospace;padding:18px;font-size:13px'>"
                     + "<b>THE DRAWING COULD NOT BE BUILT</b><br><br>" + (ex.GetType().Name + ": " + ex.Message).Replace("&", "&amp;").Replace("<", "&lt;") + "</body></html>";
        }

        // Old copies are removed before the new HTML is loaded; SweepOldFiles does nothing after
        // the first call.
        SweepOldFiles();
        webView.Source = new HtmlWebViewSource { Html = htmlBlok };

        // After a short delay the page receives the current zoom, info-card and 3D state,
        // including a 3D view chosen before the rebuild.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(400), ApplyViewState);
    }

    /// <summary>Where an older version wrote a copy of the diagram in the documents folder.</summary>
    private static string LegacyDocumentsCopyPath()
    {
        // Returns an empty string when there is no documents folder or the path cannot be
        // combined; the caller treats that as nothing to delete.
        var dahulu = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrEmpty(dahulu)) return "";
        try { return Path.Combine(dahulu, "CalneTia", "blok-diagram.html"); }
        catch { return ""; }
    }

    /// <summary>Removes diagram copies written by older versions, once per run.</summary>
    private static void SweepOldFiles()
    {
        // The flag is set before trying, so failed deletions are not retried in this run.
        if (oldFilesSwept) return;
        oldFilesSwept = true;
        // Each location is tried separately, so a failure on one does not skip the other.
        try { var lama = Path.Combine(FileSystem.AppDataDirectory, "diagram", "blok.html"); if (File.Exists(lama)) File.Delete(lama); } catch { }
        try { var lama2 = LegacyDocumentsCopyPath(); if (lama2.Length > 0 && File.Exists(lama2)) File.Delete(lama2); } catch { }
    }

    private void HandleToolRequest()
    {
        // A window request also consumes the pending tool number and shows the wave window.
        // Otherwise the pending tool, if any, is opened without a window.
        if (Analysis.AlatFault.AmbilPermintaanLayar())
        {
            Analysis.AlatFault.AmbilPermintaan();
            TampilkanJendelaWave();
        }
        else
        {
            int alat = Analysis.AlatFault.AmbilPermintaan();
            if (alat >= 0) BukaAlat(alat);
        }
    }

    /// <summary>
    /// Every close of the wave window goes through CloseOpenTool.
    /// </summary>
    private void OnWaveWindowClosed(object? sender, EventArgs e) => CloseOpenTool();

    private void RefreshResetButton()
    {
        // Runs on the main thread through OnResetStateChanged; before the button exists it does
        // nothing.
        if (resetButton != null) resetButton.IsEnabled = Analysis.HasilAnalisa.Keadaan != null;
    }

    private void OnInfoCardChanged(object? sender, CheckedChangedEventArgs e) => SetInfoCard(e.Value);

    /// <summary>
    /// A failing rebuild is swallowed, so the dispatcher callback never throws.
    /// </summary>
    private void RebuildSafely() { try { BuildDiagram(); } catch { } }

    /// <summary>
    /// Three scripts, each sent without waiting; they restore zoom, info card and 3D in that order.
    /// </summary>
    private void ApplyViewState()
    {
        RunScript("valrorioZoom(" + zoom.ToString(CultureInfo.InvariantCulture) + ")");
        RunScript("valrorioInfo(" + (infoCardOn ? "true" : "false") + ")");
        RunScript("valrorio3D(" + (is3D ? "true" : "false") + ")");
    }
}
