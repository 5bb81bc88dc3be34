/*
 * Builds the shell's static screen catalogue and menu tiles and the modal choices page with its
 * radial menu and sections. Handles route navigation, gated on the board choice and retried until
 * the shell lands. Provides the BRAND, SERIES and TYPE selectors over PilihanPapan.Kini and the
 * device window for ports, connection and firmware install. Requests to open a route, from any
 * page or thread, are dispatched through the static instance onto the shell's dispatcher. The last
 * picked port is kept in Preferences under PortKey so that ConnectAsync can reconnect to it. The
 * firmware buttons are re-enabled from the connection, busy and download flags each time
 * UpdateConnectionState runs.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Maui.Controls.Shapes;
using Valrorio.App.Security;
using Valrorio.App.Services;
using Valrorio.Core.Ports;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Pages;

namespace Valrorio.Lite.App;

/// <summary>
/// The rest of the shell: the screen catalogue, the choices menu, the board selectors, the port
/// picker and the firmware panel.
/// </summary>
public partial class AppShell
{
    /// <summary>
    /// Id of the chosen port. GetSelectedPort looks it up in availablePorts case-insensitively, so
    /// an id that is no longer listed counts as no selection.
    /// </summary>
    private string? selectedPortId;
    /// <summary>
    /// Set by BuildPage; LapisPemilihBerdiri uses it to test whether the choices page is still on
    /// the modal stack.
    /// </summary>
    private ContentPage? pilihanPage;
    /// <summary>
    /// Preferences key for the last picked port. SelectPort writes it; RefreshPorts and
    /// ConnectAsync read it.
    /// </summary>
    private const string PortKey = "alat.port";

    /// <summary>
    /// Every screen the shell can open, rebuilt from the route constants and the titles their
    /// Ensure/Register methods give. FindForm takes the first match, so "scope" comes before the
    /// instrument routes it also owns.
    /// </summary>
    static AppShell()
    {
        // Shared state for the whole app is created here once, before any shell instance exists,
        // so every instance sees the same caches, lists and HTTP client.
        currentRoute = "";
        pageGrids = new Dictionary<Page, Grid>();
        RailRows = new List<object[]>();
        ProgressOverlays = new List<object[]>();
        LocalizedText = new Dictionary<string, string>(StringComparer.Ordinal);
        IconCache = new Dictionary<string, ImageSource>(StringComparer.Ordinal);
        GlyphCache = new Dictionary<string, string>(StringComparer.Ordinal);
        // One HTTP client for all uses, built with the update timeout in seconds.
        SecureHttpClient = PinnedHttpClientFactory.Create(TimeSpan.FromSeconds(UpdateTimeoutSeconds));
        // Instrument strip of the section rail: route and its tile label, in tab order (1-4).
        SectionKeys = new[] { ScopeScreen, "pasive", "active", "psu" };
        SectionLabels = new[] { "CURRENT", "DIODE", "VOLT", "PSU" };
        // PakaiRel marks the screens that IsAllowed gates behind a board choice; here these are
        // Rail Check and Fault Mapping. RuteLain lists extra routes that resolve to the same form.
        Screens = new[]
        {
            new Form { Rute = TreeRailScreen, Nama = "Rail Check", Ket = "Rail Check — the 34 rail items by stage, and what has been measured", Glif = "\ue639", PakaiRel = true },
            new Form { Rute = BlockDiagramScreen, RuteLain = new[] { "boardview" }, Nama = "Fault Mapping", Ket = "Fault Mapping — board block map, its layout and power paths, and where the test points sit", Glif = "\uE639", PakaiRel = true },
            new Form { Rute = SchemaLibraryScreen, Nama = "Schematics", Ket = "Schematics — every board that has a schematic, including those without a boardview", Glif = "\uF3AD" },
            new Form { Rute = OfficialBookScreen, Nama = "Official Book", Ket = "Official Book — service manual & block diagram PDFs", Glif = "\uF8FE" },
            new Form { Rute = PhoneDetailScreen, Nama = "Detail HP", Ket = "Detail HP — peta pin PMIC dan rel daya satu papan, dari .pmic.json-nya", Glif = "\uF5E1" },
            new Form { Rute = ScopeScreen, RuteLain = new[] { "pasive", "active", "psu", "inspector", "picotool", "bootstage" }, Nama = "Current Scope", Ket = "Current Scope — sapuan arus dan tegangan saat papan dinyalakan", Glif = "\uE9DD" },
            new Form { Rute = EducationScreen, Nama = "Education & Tutorial", Ket = "Education & Tutorial — materi belajar", Glif = "\ue6e7" },
            new Form { Rute = BoardScreen, Nama = "Board Analysis", Ket = "Boardview — pilih tipe, lalu ketuk pad di papan untuk mengukurnya", Glif = "\ue15e" },
            new Form { Rute = CellularScreen, Nama = "Cellular Analysis", Ket = "Cellular Analysis — sedang disiapkan", Glif = "\uf272" },
            new Form { Rute = PinoutScreen, Nama = "IC Pin", Ket = "IC Pin — pin dan nilai dioda per tipe IC", Glif = "\uf35c" },
            new Form { Rute = BootRequirementsScreen, Nama = "Boot Sequence Map", Ket = "Power & Boot Sequence Map — syarat kerja SoC sampai boot, dari kamus netname", Glif = "\ue639" },
            new Form { Rute = TroubleshootScreen, Nama = "Board Exploration", Ket = "Board Exploration — Current Analyzer, Diagnosis, Power Sequence Flow", Glif = "\uf2ca" },
            new Form { Rute = ElearningScreen, Nama = "E-LEARNING", Ket = "Materi belajar teknisi", Glif = "\ue6e7" },
            new Form { Rute = NetNameGlossaryScreen, Nama = "Kamus Netname", Ket = "Kamus Netname — arti netname, gejala, dan langkah ukurnya", Glif = "\ue18a" },
        };
        // The six tiles of the choices menu; a tile with children opens them as a section.
        AllItems = new[]
        {
            Tile("BOARD EXPLORATION", "Current Analyzer, Diagnosis, Power Sequence Flow", "\uf2ca", TroubleshootScreen, true),
            Section("FAULT MAPPING", "Block map, board diagnostics and rail check", "\uE458",
                Tile("FAULT MAPPING", "Block map: roles, complaint, and the three USB tools.", "\uE458", BlockDiagramScreen),
                Tile("BOARD DIAGNOSTIC", "Board: pads, nets, schematic, and its meters.", "\uF462", "boardview"),
                Tile("RAIL CHECK", "The 34 rail items by stage, and what has been measured", "\ue639", TreeRailScreen),
                Tile("BOARD ANALYSIS", "Pick a type, then tap a pad on the board to measure it", "\ue15e", BoardScreen)),
            Section("INSTRUMENTS", "Current scope, diode, voltage and power supply", "\uE9DD",
                Tile("CURRENT SCOPE", "Current and voltage sweep while the board powers up", "\uE9DD", ScopeScreen),
                Tile("PASIVE METHODE", "Diode readings with the board unpowered", "\uE945", "pasive"),
                Tile("ACTIVE METHODE", "Voltage readings with the board powered", "\uE945", "active"),
                Tile("POWER SUPPLY", "The probe's supply output", "\uE945", "psu")),
            Section("PHONE TOOLS", "Inspector, service mode and iPhone tool", "\uF5E1",
                Tile("PHONE INSPECTOR", "What the phone reports over USB", "\uF5E1", "inspector"),
                Tile("BOOT STAGE", "Boot stage monitoring", "\uE5F3", "bootstage"),
                Tile("IPHONE TOOL", "iPhone service tool", "\uF5E1", "picotool"),
                Tile("CELLULAR", "Cellular analysis", "\uf272", CellularScreen)),
            Section("REFERENCE", "Schematics, books, PMIC pin map, IC pins, boot map", "\uF3AD",
                Tile("SCHEMATICS", "Every board that has a schematic", "\uF3AD", SchemaLibraryScreen),
                Tile("OFFICIAL BOOK", "Service manual & block diagram PDFs", "\uF8FE", OfficialBookScreen),
                Tile("DETAIL HP", "PMIC pin map and power rails of one board", "\uF5E1", PhoneDetailScreen),
                Tile("IC PIN", "Pins and diode values per IC type", "\uf35c", PinoutScreen),
                Tile("BOOT MAP", "Power & boot sequence map", "\ue639", BootRequirementsScreen),
                Tile("KAMUS NETNAME", "Netname meanings, symptoms and how to measure", "\ue18a", NetNameGlossaryScreen)),
            Section("EDUCATION", "Tutorials and e-learning", "\ue6e7",
                Tile("EDUCATION & TUTORIAL", "Learning material", "\ue6e7", EducationScreen),
                Tile("E-LEARNING", "Technician learning material", "\ue6e7", ElearningScreen)),
        };
        // FeaturedItems keeps the pinned tiles in AllItems order. Only top-level entries are
        // scanned, so a child inside a Section is never featured. As listed, only BOARD
        // EXPLORATION is pinned.
        var pinned = new List<BannerTile>();
        foreach (var t in AllItems) if (t.IsPinned) pinned.Add(t);
        FeaturedItems = pinned.ToArray();
        FeatureCards = new[]
        {
            new[] { "ONION FIXIT", "Board repair from the current it draws." },
            new[] { "FAULT MAPPING", "The block map of the board, with the test points of each role." },
            new[] { "CURRENT SCOPE", "Watch the power-up current and compare it with a healthy board." },
        };
    }

    /// <summary>
    /// A leaf tile: it has a route and no children.
    /// </summary>
    private static BannerTile Tile(string title, string description, string glyph, string route, bool pinned = false)
        => new BannerTile { Title = title, Description = description, Glyph = glyph, Route = route, IsPinned = pinned };

    /// <summary>
    /// A section tile: it has no route, and BuildMenuSection shows its children.
    /// </summary>
    private static BannerTile Section(string title, string description, string glyph, params BannerTile[] children)
        => new BannerTile { Title = title, Description = description, Glyph = glyph, Children = children };

    // ===== Choices menu =====

    /// <summary>The choices page pushed as a modal: radial menu, banner, account box and status bar.</summary>
    private Page BuildPage()
    {
        var page = new ContentPage { BackgroundColor = Theme.Current.PageBg };
        Shell.SetNavBarIsVisible(page, false);
        // ContentHost starts with the radial view, and contentHost is given the same ContentView,
        // so both fields refer to one view.
        ContentHost = new ContentView { Content = BuildRadialView(), HorizontalOptions = LayoutOptions.Center };
        contentHost = ContentHost;
        // The progress bar, info line and error panel start hidden; ResetStatus and ShowError
        // switch them.
        leftProgress = new ProgressBar { IsVisible = false, WidthRequest = 320, HorizontalOptions = LayoutOptions.Center, ProgressColor = Theme.Current.Accent };
        infoBlock = new Label { IsVisible = false, FontSize = 11, HorizontalTextAlignment = TextAlignment.Center, TextColor = Theme.Current.TextMuted };
        errorLabel = new Label { FontSize = 12, LineBreakMode = LineBreakMode.WordWrap, TextColor = Theme.Current.Danger, HorizontalTextAlignment = TextAlignment.Center };
        errorPanel = new Border { IsVisible = false, Padding = new Thickness(10, 6), StrokeThickness = 1, Stroke = Theme.Current.DangerStroke, BackgroundColor = Theme.Current.DangerBg, Content = errorLabel };
        var akun = BuildAccountView();
        // The status line is wired only when BuildAccountView produced one. It is placed in the
        // account box only if that box is a Border holding a VerticalStackLayout; otherwise it
        // gets the tap but is not added to the page.
        if (accountStatusLabel != null)
        {
            // The licence line opens the licence page, where the refusal or expiry is explained.
            var tap = new TapGestureRecognizer();
            // ISecretStore is resolved from services on every tap; with no services or no store
            // registered, the tap does nothing.
            tap.Tapped += (_, _) => { var s = services?.GetService(typeof(ISecretStore)) as ISecretStore; if (s != null) StartLoadAccount(s); };
            accountStatusLabel.GestureRecognizers.Add(tap);
            if (akun is Border b && b.Content is VerticalStackLayout v) v.Add(accountStatusLabel);
        }
        // Stack order from top to bottom: banner, menu host, info line, progress bar, error panel,
        // account box.
        var stack = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(16, 12) };
        stack.Add(BuildBannerView());
        stack.Add(ContentHost);
        stack.Add(infoBlock);
        stack.Add(leftProgress);
        stack.Add(errorPanel);
        stack.Add(akun);
        bottomView = BuildStatusBar(true);
        // Two rows: the scrolling stack takes the remaining height, and the status bar keeps its
        // natural height at the bottom.
        rootGrid = new Grid { RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) } };
        rootGrid.Add(new ScrollView { Content = stack }, 0, 0);
        rootGrid.Add(bottomView, 0, 1);
        page.Content = rootGrid;
        // The page refreshes every time it appears, not only the first time.
        page.Appearing += OnAppearingRefresh;
        // Kept so LapisPemilihBerdiri can find this page on the modal stack.
        pilihanPage = page;
        return page;
    }

    /// <summary>The choices page is on top of the shell (pushed and not yet closed).</summary>
    private bool LapisPemilihBerdiri => pilihanPage != null && Navigation.ModalStack.Contains(pilihanPage);

    private View BuildMenuSection(BannerTile section)
    {
        var back = new Label { Text = "◀  MENU", FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.TextSecondary, VerticalTextAlignment = TextAlignment.Center };
        var tap = new TapGestureRecognizer();
        // The MENU label swaps the content back through SwapContentView.
        tap.Tapped += SwapContentView;
        back.GestureRecognizers.Add(tap);
        var title = new Label { Text = section.Title, FontSize = 16, FontAttributes = FontAttributes.Bold, CharacterSpacing = 1, TextColor = Theme.Current.TextPrimary };
        var head = new HorizontalStackLayout { Spacing = 24 };
        head.Add(back);
        head.Add(title);
        var grid = new Grid { ColumnSpacing = Gutter, RowSpacing = Gutter };
        // MaxTiles auto-width columns, filled row by row from the child index. If MaxTiles were 3,
        // child 4 would go to column 1 of row 1.
        for (int c = 0; c < MaxTiles; c++) grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var children = section.Children ?? Array.Empty<BannerTile>();
        for (int i = 0; i < children.Length; i++)
        {
            // A hidden child is skipped, but its index i still counts toward the positions of the
            // children after it.
            if (children[i].IsHidden) continue;
            // A row is added the first time an index reaches it.
            if (grid.RowDefinitions.Count <= i / MaxTiles) grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(BuildMenuItemScaled(children[i], CalloutShape.Ready, radialSize), i % MaxTiles, i / MaxTiles);
        }
        var stack = new VerticalStackLayout { Spacing = 12 };
        stack.Add(head);
        stack.Add(grid);
        return stack;
    }

    private View BuildMenuItemScaled(BannerTile item, CalloutShape shape, double scale)
    {
        // Every size is multiplied by scale, so the same tile layout works at any menu size.
        var tile = new Grid { WidthRequest = CardWidth * scale, HeightRequest = TileHeight * scale };
        tile.Add(new GraphicsView { Drawable = new CalloutDrawable(shape, scale), InputTransparent = true });
        var icon = new Image
        {
            Source = new FontImageSource { FontFamily = "FluentUI", Glyph = item.Glyph ?? "", Size = 28 * scale, Color = Theme.Current.Accent },
            WidthRequest = 36 * scale, HeightRequest = 36 * scale, VerticalOptions = LayoutOptions.Center,
        };
        var iconTap = new TapGestureRecognizer();
        // The icon has its own tap, carrying the same item in an IconTapState; the text stack is
        // input-transparent, so taps on it reach the tile's handler.
        iconTap.Tapped += new IconTapState { Shell = this, Item = item }.HandleTap;
        icon.GestureRecognizers.Add(iconTap);
        var text = new VerticalStackLayout { Spacing = 4 * scale, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
        text.Add(new Label { Text = item.Title, FontSize = 14 * scale, FontAttributes = FontAttributes.Bold, CharacterSpacing = 0.8, TextColor = Theme.Current.TextPrimary });
        text.Add(new Label { Text = item.Description, FontSize = 11 * scale, LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2, TextColor = Theme.Current.TextDim });
        var row = new Grid { ColumnSpacing = 12 * scale, Padding = new Thickness(IconMargin * scale, 0, IconMargin * scale, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.Add(icon, 0, 0);
        row.Add(text, 1, 0);
        tile.Add(row);
        var tap = new TapGestureRecognizer();
        tap.Tapped += new MenuItemTapState { Shell = this, Item = item }.HandleTap;
        tile.GestureRecognizers.Add(tap);
        // The description doubles as the tooltip, because the tile shows at most two lines of it.
        ToolTipProperties.SetText(tile, item.Description);
        return tile;
    }

    /// <summary>The hub of the radial menu; tapping it opens the device window.</summary>
    private View BuildLogoView(double scale)
    {
        var hub = new Grid { WidthRequest = HeaderHeight * scale, HeightRequest = HeaderHeight * scale, VerticalOptions = LayoutOptions.Center };
        hub.Add(new GraphicsView { Drawable = new DialDrawable(), InputTransparent = true });
        hub.Add(new KepalaMerek(180 * scale) { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, InputTransparent = true });
        hub.Add(new Label { Text = "VALRORIO DEVICE", FontSize = 10 * scale, FontAttributes = FontAttributes.Bold, CharacterSpacing = 1, TextColor = Theme.Current.TextDim, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.End, Margin = new Thickness(0, 0, 0, 16 * scale), InputTransparent = true });
        var tap = new TapGestureRecognizer();
        // Tapping the hub relays to OnPanelLoaded with the shell as sender.
        tap.Tapped += new EventRelay { Handler = OnPanelLoaded, Sender = this }.Relay;
        hub.GestureRecognizers.Add(tap);
        ToolTipProperties.SetText(hub, "VALRORIO DEVICE");
        return hub;
    }

    /// <summary>
    /// The chip shows as selected when its kind is the current theme. The tap starts
    /// ApplyThemeAsync without awaiting it.
    /// </summary>
    private View BuildThemeChip(string text, ThemeKind kind)
        => BuildChip(text, Theme.Kind == kind, () => ApplyThemeAsync(kind));

    /// <summary>
    /// The same pattern for the language, compared with Bahasa.Kini.
    /// </summary>
    private View BuildLanguageChip(string text, BahasaKind kind)
        => BuildChip(text, Bahasa.Kini == kind, () => ApplyLanguageAsync(kind));

    /// <summary>
    /// Selection only changes the stroke, background and text colours; the tap runs onTap with no
    /// arguments.
    /// </summary>
    private static View BuildChip(string text, bool selected, Action onTap)
    {
        var chip = new Border
        {
            Padding = new Thickness(8, 2), StrokeThickness = 1,
            Stroke = selected ? Theme.Current.AccentStroke : Theme.Current.SurfaceStroke,
            BackgroundColor = selected ? Theme.Current.Selected : Colors.Transparent,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Content = new Label { Text = text, FontSize = 10, FontAttributes = FontAttributes.Bold, TextColor = selected ? Theme.Current.Accent : Theme.Current.TextDim, VerticalTextAlignment = TextAlignment.Center },
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => onTap();
        chip.GestureRecognizers.Add(tap);
        return chip;
    }

    /// <summary>
    /// Moves the bar from its current value to target in eight equal, awaited steps; from 0 to 0.8
    /// gives 0.1, 0.2 … 0.8. It does nothing if the bar was never built.
    /// </summary>
    private async Task PlayIntroAsync(double target)
    {
        if (leftProgress == null) return;
        double from = leftProgress.Progress;
        for (int i = 1; i <= 8; i++)
            await SetLeftProgressAsync(from + (target - from) * i / 8.0);
    }

    /// <summary>
    /// Prepares the opening state: the error is hidden, the bar is shown at 0, and an "Opening …"
    /// line is shown with the title.
    /// </summary>
    private void ResetStatus(string title)
    {
        if (errorPanel != null) errorPanel.IsVisible = false;
        if (leftProgress != null) { leftProgress.Progress = 0; leftProgress.IsVisible = true; }
        if (infoBlock is Label info) { info.Text = "Opening " + title + "…"; info.IsVisible = true; }
    }

    /// <summary>
    /// The reverse of ResetStatus: the error panel is shown, and the progress bar and info line are
    /// hidden.
    /// </summary>
    private void ShowError(string message)
    {
        if (errorLabel != null) errorLabel.Text = message;
        if (errorPanel != null) errorPanel.IsVisible = true;
        if (leftProgress != null) leftProgress.IsVisible = false;
        if (infoBlock != null) infoBlock.IsVisible = false;
    }

    // ===== Navigation =====

    /// <summary>Back to the choices menu from any page.</summary>
    public static void KembaliKePilihan()
    {
        // instance is read once into a local, so the check and the dispatch use the same shell.
        // Before any shell exists, the call does nothing.
        var shell = instance;
        if (shell == null) return;
        shell.Dispatcher.Dispatch(shell.OpenMeasurementPage);
    }

    /// <summary>Ask the shell to open a route, from any page or thread.</summary>
    public static void MintaBukaTab(string route)
    {
        var shell = instance;
        if (shell == null || string.IsNullOrEmpty(route)) return;
        // The open request is dispatched on the shell's dispatcher, so it runs on the UI thread
        // whichever thread asked.
        shell.Dispatcher.Dispatch(new RouteOpenRequest { Shell = shell, Route = route }.Run);
    }

    public void MintaBukaFormAlat() => ShowDevicePanel(null);

    private async void NavigateIfAllowed(string route)
    {
        // A non-empty message means the route is gated. An alert replaces the navigation, and a
        // failure to show the alert is ignored.
        string pesan = PesanSyaratRute(route);
        if (pesan.Length > 0)
        {
            try { await DisplayAlert(route.ToUpperInvariant(), pesan, "CLOSE"); } catch (Exception) { }
            return;
        }
        // Allowed routes get up to three retries after the first attempt.
        NavigateWithRetry(route, 3);
    }

    /// <summary>Registers the route's page, shows the opening overlay and goes there, retrying
    /// a few times when the shell did not land on it.</summary>
    private async void NavigateWithRetry(string route, int attempts)
    {
        try
        {
            // NavigateTo registers the route's page first; if the shell is already on that route,
            // nothing more is done.
            NavigateTo(route);
            if (IsCurrentRoute(route)) return;
            // The opening overlay uses the form's name, or the raw route when no form matches.
            BeginOpening(route, FindForm(route)?.Nama ?? route);
            await GoToAsync("//" + route);
            // Each retry waits 180 ms, registers again and navigates again, stopping once the
            // route is current. With 3 attempts there are at most four GoToAsync calls and about
            // 540 ms of delay.
            for (int i = 0; i < attempts && !IsCurrentRoute(route); i++)
            {
                await Task.Delay(180);
                NavigateTo(route);
                await GoToAsync("//" + route);
            }
        }
        catch (Exception)
        {
            // Any failure clears the opening overlay so that it does not stay on screen.
            ResetOpening();
        }
    }

    private bool IsCurrentRoute(string route)
    {
        // The route counts as current if it appears anywhere in the location, ignoring case, so a
        // route that is part of a longer path also matches.
        string lokasi = CurrentState?.Location?.ToString() ?? "";
        return !string.IsNullOrEmpty(route) && lokasi.IndexOf(route, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>A rail screen opens only with a board picked; FAULT MAPPING takes a typed board,
    /// the others need one from the catalogue.</summary>
    private static bool IsAllowed(string route)
    {
        // Routes without a form, or whose form has no PakaiRel, are always open.
        var form = FindForm(route);
        if (form == null || !form.PakaiRel) return true;
        // Any route containing BlockDiagramScreen needs only a brand and a type, so a hand-typed
        // board passes; the other rail screens also need the board to come from the catalogue.
        if (route.IndexOf(BlockDiagramScreen, StringComparison.OrdinalIgnoreCase) >= 0) return PilihanPapan.Kini.AdaPapan;
        return PilihanPapan.Kini.AdaPapanKatalog;
    }

    /// <summary>
    /// Evaluated against the route shown now; null is treated as empty.
    /// </summary>
    private bool BolehMasuk => IsAllowed(currentRoute ?? "");

    private static string PesanSyaratRute(string route)
    {
        if (IsAllowed(route)) return "";
        // The message states the reason: either no board is picked at all, or a typed board is on
        // a screen that needs a catalogue board.
        if (!PilihanPapan.Kini.AdaPapan) return "Pick BRAND and TYPE in the left panel first.";
        return "A board typed in by hand has no board file, so this screen cannot draw it — FAULT MAPPING is the one that works for it.";
    }

    /// <summary>
    /// The rail counts as wide once the flyout is at least UiMode.RailWidth.
    /// </summary>
    private bool WideRail => FlyoutWidth >= UiMode.RailWidth;

    private void RequestPanelUpdate(string route)
    {
        // currentRoute and lastRoute both take the new route, with null becoming empty. The
        // refreshes then run in this order: opening mark, sidebar, tiles, placeholder.
        currentRoute = route ?? "";
        lastRoute = currentRoute;
        MarkOpeningLoaded(currentRoute);
        ApplySidebarLayout();
        RefreshFaultMappingTiles();
        RefreshWorkModeTiles();
        RefreshInstrumentTiles();
        UpdatePlaceholder(currentRoute);
    }

    private void ShowNavigationInDemoLabel(object? sender, ShellNavigatedEventArgs e)
    {
        // Records the location, or "(none)", and counts navigations for the demo label.
        lastNavigatedLocation = e?.Current?.Location?.ToString() ?? "(none)";
        manualIndex++;
        UpdateDemoLabel(sender, EventArgs.Empty);
    }

    /// <summary>Once a tab was sent to the probe, wait briefly for it to report the same tab,
    /// then let the probe drive the tabs again. The page that asked for the tab stays.</summary>
    private async void ApplyUiTabAsync(ProbeService probe, int tab)
    {
        try
        {
            // Polls every 50 ms up to 20 times, about one second, until the probe reports the tab.
            // Errors end the wait without a message.
            for (int i = 0; i < 20 && probe.CurrentUiTab != tab; i++) await Task.Delay(50);
        }
        catch (Exception) { }
        finally
        {
            // currentStep is cleared only if it still holds this tab, so a newer tab request made
            // during the wait is kept.
            if (currentStep == tab) currentStep = 0;
        }
    }

    /// <summary>
    /// Instrument routes share glyphs by kind; any other route gets the glyph that Current Scope
    /// uses.
    /// </summary>
    private static ImageSource GetIconForKind(string route) => CreateIcon(route switch
    {
        "pasive" or "active" or "psu" => "\uE945",
        "inspector" or "picotool" => "\uF5E1",
        "bootstage" => "\uE5F3",
        _ => "\uE9DD",
    });

    /// <summary>
    /// An unknown route is described by its own route text.
    /// </summary>
    private static string GetDescriptionForKind(string route) => route switch
    {
        "pasive" => "Pasive Methode — diode readings with the board unpowered",
        "active" => "Active Methode — voltage readings with the board powered",
        "psu" => "Power Supply — the probe's supply output",
        "inspector" => "Phone Inspector — what the phone reports over USB",
        "picotool" => "iPhone Service Tool",
        "bootstage" => "Boot Stage Monitoring — the phone's boot stages, live",
        _ => route,
    };

    // ===== Board selectors (rail) =====

    private View BuildSelectorRow(string title, out Label valueLabel, out Label statusLabel, EventHandler onTap)
    {
        // valueLabel and statusLabel go back to the caller through out parameters so it can update
        // them later.
        valueLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation, VerticalTextAlignment = TextAlignment.Center };
        statusLabel = new Label { FontSize = 10, TextColor = Theme.Current.TextDim, VerticalTextAlignment = TextAlignment.Center };
        var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(10, 0), HeightRequest = HeaderRowHeight };
        // Three columns: a fixed 58-wide title, the value taking the rest with tail truncation,
        // and the status at natural width.
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(58)));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.Add(new Label { Text = title, FontSize = 10, CharacterSpacing = 1.2, TextColor = Theme.Current.TextDim, VerticalTextAlignment = TextAlignment.Center }, 0, 0);
        row.Add(valueLabel, 1, 0);
        row.Add(statusLabel, 2, 0);
        var tap = new TapGestureRecognizer();
        // A tap anywhere on the row relays to onTap with the shell as sender.
        tap.Tapped += new EventRelay { Handler = onTap, Sender = this }.Relay;
        row.GestureRecognizers.Add(tap);
        return row;
    }

    private void RefreshSelectorLabels()
    {
        var p = PilihanPapan.Kini;
        if (brandLabel != null) brandLabel.Text = p.Merek.Length > 0 ? p.Merek : NotSelectedText;
        // The brand tick follows whether a brand is set.
        if (brandCheck != null) brandCheck.Text = p.Merek.Length > 0 ? "✓" : "";
        if (seriesLabel != null) seriesLabel.Text = string.IsNullOrEmpty(SeriesFilter) ? AllSeriesLabel : SeriesFilter;
        if (seriesCheck != null) seriesCheck.Text = "";
        if (typeLabel != null) typeLabel.Text = p.Tipe.Length > 0 ? p.Tipe : NotSelectedText;
        // typeCheck shows "manual" for a typed board, a tick for a catalogue board, and nothing
        // when no type is set; seriesCheck is always cleared.
        if (typeCheck != null) typeCheck.Text = p.LuarKatalog && p.AdaPapan ? "manual" : (p.AdaPapanKatalog ? "✓" : "");
    }

    private void UpdateDiagramVisibility()
    {
        // Both panels follow AdaPapan, so a typed board also shows them.
        bool ada = PilihanPapan.Kini.AdaPapan;
        if (boardPanel != null) boardPanel.IsVisible = ada;
        if (blockDiagramPanel != null) blockDiagramPanel.IsVisible = ada;
    }

    private void OnSelectionChanged(object? sender, EventArgs e)
    {
        // The refresh is dispatched, so labels and tiles are updated on the UI thread whichever
        // thread raised the change.
        Dispatcher.Dispatch(() =>
        {
            RefreshSelectorLabels();
            UpdateDiagramVisibility();
            RefreshWorkModeTiles();
            UpdatePlaceholder(currentRoute ?? "");
        });
    }

    /// <summary>BRAND: pick from the catalogue's brands.</summary>
    private async void PickBrandAsync(object? sender, EventArgs e)
    {
        try
        {
            // Brands come from the catalogue; with none, an alert is shown instead of the picker.
            IList<string> merek = KatalogPapan.MerekPmic();
            if (merek.Count == 0) { await ShowNoBoardListAlert(); return; }
            string? pilih = await PilihDaftarPage.MintaAsync("BRAND", merek, PilihanPapan.Kini.Merek, InitialsOf, false);
            // Cancelling, or picking the brand already set, leaves everything unchanged.
            if (string.IsNullOrEmpty(pilih) || pilih == PilihanPapan.Kini.Merek) return;
            // A new brand clears the series filter and the type, and is marked as a catalogue
            // board.
            SeriesFilter = null;
            PilihanPapan.Kini.Pasang(pilih, "", false);
            RefreshSelectorLabels();
        }
        catch (Exception) { }
    }

    private IList<string> TipeTersaring(string merek)
    {
        // Keeps the brand's types whose category matches the series filter, ignoring case; with no
        // filter, every type is kept.
        var hasil = new List<string>();
        foreach (var t in KatalogPapan.TipeMilikPmic(merek))
            if (string.IsNullOrEmpty(SeriesFilter) || string.Equals(KatalogPapan.Kategori(merek, t), SeriesFilter, StringComparison.OrdinalIgnoreCase))
                hasil.Add(t);
        return hasil;
    }

    /// <summary>SERIES: narrows the TYPE list to one series of the brand.</summary>
    private async void PickSeriesAsync(object? sender, EventArgs e)
    {
        try
        {
            string merek = PilihanPapan.Kini.Merek;
            if (merek.Length == 0) { await DisplayAlert("SERIES", "Pick BRAND first.", "CLOSE"); return; }
            // The list starts with the all-series entry, followed by each distinct non-empty
            // category in type order.
            var seri = new List<string> { AllSeriesLabel };
            foreach (var t in KatalogPapan.TipeMilikPmic(merek))
            {
                string k = KatalogPapan.Kategori(merek, t);
                if (!string.IsNullOrEmpty(k) && !seri.Contains(k)) seri.Add(k);
            }
            string? pilih = await PilihDaftarPage.MintaAsync("SERIES", seri, string.IsNullOrEmpty(SeriesFilter) ? AllSeriesLabel : SeriesFilter);
            // null means the picker was cancelled; choosing the all-series entry clears the
            // filter.
            if (pilih == null) return;
            SeriesFilter = pilih == AllSeriesLabel ? null : pilih;
            RefreshSelectorLabels();
        }
        catch (Exception) { }
    }

    /// <summary>TYPE: pick a board of the brand (and series), with its quality marks.</summary>
    private async void PickTypeAsync(object? sender, EventArgs e)
    {
        try
        {
            string merek = PilihanPapan.Kini.Merek;
            if (merek.Length == 0) { await DisplayAlert("TYPE", "Pick BRAND first.", "CLOSE"); return; }
            var tipe = TipeTersaring(merek);
            // When manual entry is allowed, a hint item is appended. Picking it opens a text
            // prompt filled with the current type.
            if (AllowManual) tipe.Add(ManualEntryHint);
            // The provider supplies per-item options to the picker for this brand.
            var kondisi = new ConditionOptionsProvider { BoardName = merek };
            string? pilih = await PilihDaftarPage.MintaAsync("TYPE", tipe, PilihanPapan.Kini.Tipe, null, false, null, kondisi.GetOptions!);
            if (pilih == ManualEntryHint) pilih = await FetchTextAsync("TYPE", "Type the board model.", PilihanPapan.Kini.Tipe);
            // An empty or cancelled entry leaves the selection unchanged.
            if (string.IsNullOrEmpty(pilih)) return;
            PasangPapan(merek, pilih);
        }
        catch (Exception) { }
    }

    // ===== Card tiles =====

    private Grid BuildCardFrame(View content, double height, out BoxView mintu)
    {
        var frame = new Grid { HeightRequest = height, BackgroundColor = Colors.Transparent };
        frame.Add(content);
        // A 2-high transparent strip along the bottom of the card. ApplyRowStyle paints it with
        // the accent colour when the row is selected.
        mintu = new BoxView { HeightRequest = 2, VerticalOptions = LayoutOptions.End, Color = Colors.Transparent, InputTransparent = true };
        frame.Add(mintu);
        return frame;
    }

    private void ApplyRowStyle(Grid frame, BoxView mintu, Label label, Image icon, string glyph, bool selected, Color text, Color iconColor, Color selectedBg)
    {
        frame.BackgroundColor = selected ? selectedBg : Colors.Transparent;
        mintu.Color = selected ? Theme.Current.Accent : Colors.Transparent;
        label.TextColor = text;
        // A new FontImageSource is built on every call, so the glyph takes the colour passed in.
        icon.Source = new FontImageSource { FontFamily = "FluentUI", Glyph = glyph, Size = 15, Color = iconColor };
    }

    private static View BuildHistoryRow(HistoryEntry entry, bool alternate)
    {
        // Alternate rows get the control colour to stripe the list, and null fields show as empty
        // text.
        var row = new Grid { ColumnSpacing = 8, Padding = new Thickness(8, 4), BackgroundColor = alternate ? Theme.Current.Control : Colors.Transparent };
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(86)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(90)));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.Add(new Label { Text = entry.Tanggal ?? "", FontSize = 10, TextColor = Theme.Current.TextDim }, 0, 0);
        row.Add(new Label { Text = entry.Kategori ?? "", FontSize = 10, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.TextSecondary }, 1, 0);
        row.Add(new Label { Text = entry.Keterangan ?? "", FontSize = 10, LineBreakMode = LineBreakMode.WordWrap, TextColor = Theme.Current.TextSecondary }, 2, 0);
        return row;
    }

    // ===== Device window: ports, connection, firmware =====

    private ProbePortInfo? GetSelectedPort()
    {
        if (string.IsNullOrEmpty(selectedPortId)) return null;
        // Returns null when nothing is selected or the id is no longer in availablePorts.
        return availablePorts.Find(p => string.Equals(p.Id, selectedPortId, StringComparison.OrdinalIgnoreCase));
    }

    private void SelectPort(string id)
    {
        selectedPortId = id;
        // The choice is saved even when empty. A failing Preferences store is ignored, so the
        // selection still holds in memory.
        try { Preferences.Default.Set(PortKey, id ?? ""); } catch (Exception) { }
        // The port list collapses after a pick.
        if (detailsStack != null) detailsStack.IsVisible = false;
        UpdatePortLabels();
        UpdateConnectionState();
    }

    /// <summary>Lists the ports the transport finds, plus the demo port, which no scan returns.</summary>
    private void RefreshPorts()
    {
        availablePorts.Clear();
        // A discovery failure is reported in the status line, and the list then holds only the
        // demo port.
        try { if (probeTransport != null) availablePorts.AddRange(probeTransport.Discover()); }
        catch (Exception ex) { SetStatusText("Port scan failed: " + ex.Message); }
        // The demo port is added only when discovery did not return one. The list therefore always
        // has at least one entry, which keeps availablePorts[0] below valid.
        if (!availablePorts.Exists(DemoMode.IsDemo)) availablePorts.Add(DemoMode.Port());
        if (GetSelectedPort() == null)
        {
            string simpan = "";
            try { simpan = Preferences.Default.Get(PortKey, ""); } catch (Exception) { }
            // When the earlier selection is gone, the saved port is chosen first, then the first
            // port that looks like a probe, then the first port in the list.
            var p = availablePorts.Find(x => string.Equals(x.Id, simpan, StringComparison.OrdinalIgnoreCase))
                    ?? availablePorts.Find(x => x.LooksLikeProbe) ?? availablePorts[0];
            selectedPortId = p.Id;
        }
        if (detailsStack != null)
        {
            // Rows are rebuilt from scratch each time, and each row's tap carries its own port id.
            detailsStack.Children.Clear();
            foreach (var port in availablePorts)
            {
                var row = new Label { Text = port.ToString(), FontSize = 11, Padding = new Thickness(4, 6), TextColor = Theme.Current.TextSecondary };
                var tap = new TapGestureRecognizer();
                tap.Tapped += new PortRowContext { Owner = this, Route = port.Id }.OnTapped;
                row.GestureRecognizers.Add(tap);
                detailsStack.Children.Add(row);
            }
        }
        UpdatePortLabels();
    }

    private void UpdatePortLabels()
    {
        var port = GetSelectedPort();
        if (portLabel != null) portLabel.Text = port?.ToString() ?? NotSelectedText;
        // The count includes the demo port.
        if (portStatusLabel != null) portStatusLabel.Text = availablePorts.Count + " found ▾";
    }

    private void OnPortButtonClicked(object? sender, EventArgs e)
    {
        // The port button only shows or hides the list.
        if (detailsStack != null) detailsStack.IsVisible = !detailsStack.IsVisible;
    }

    private void OnRefreshClicked(object? sender, EventArgs e)
    {
        RefreshPorts();
        UpdateConnectionState();
    }

    private async void OnForgetKeyClicked(object? sender, EventArgs e) => await ForgetBoardKeyAsync();

    private void OnConnectRequestedAsync(object? sender, EventArgs e) => OnConnectClicked(sender, e);

    private void OnDisconnectClicked(object? sender, EventArgs e)
    {
        if (probeService == null) return;
        // Failures go to the status line instead of being thrown, and the connection state
        // refreshes either way.
        try { probeService.Disconnect(); SetStatusText("Disconnected."); }
        catch (Exception ex) { SetStatusText("Could not disconnect: " + ex.Message); }
        UpdateConnectionState();
    }

    private async Task ProbeBoardAsync()
    {
        // Without a selected port, only a status hint is shown.
        if (GetSelectedPort() == null) { SetStatusText("Pick a port first."); return; }
        // ConfigureAwait(true) resumes on the UI context, so UpdateActivationPanel runs there.
        await ConnectSelectedPortAsync().ConfigureAwait(true);
        UpdateActivationPanel();
    }

    /// <summary>At start (and on demand) connects again to the port last picked in the list, if
    /// it is still there; an already connected probe is left alone unless forced.</summary>
    private async Task ConnectAsync(bool force)
    {
        // Ports are refreshed on every call, even when nothing is connected afterwards.
        RefreshPorts();
        if (AlatTersambung && !force) return;
        string simpan = "";
        try { simpan = Preferences.Default.Get(PortKey, ""); } catch (Exception) { }
        // A reconnect happens only to the saved port and only if it is listed; otherwise nothing
        // is connected automatically.
        if (simpan.Length == 0 || availablePorts.Find(p => string.Equals(p.Id, simpan, StringComparison.OrdinalIgnoreCase)) == null) return;
        selectedPortId = simpan;
        await ConnectSelectedPortAsync().ConfigureAwait(true);
    }

    private void SetStatusText(string text)
    {
        if (statusLabel != null) statusLabel.Text = text;
    }

    private void SetLicenseWarning(string text, Color color)
    {
        if (footerLabel == null) return;
        footerLabel.Text = text;
        footerLabel.TextColor = color;
    }

    private void UpdateConnectionState()
    {
        bool tersambung = AlatTersambung;
        if (connectButton != null)
        {
            connectButton.Text = tersambung ? "Disconnect" : "Connect";
            // Connect is enabled when not busy and the probe is either connected, so the button
            // can disconnect, or a port is picked.
            connectButton.IsEnabled = !isBusy && (tersambung || GetSelectedPort() != null);
        }
        if (portButton != null) portButton.IsEnabled = !isBusy;
        if (firmwareVersionLabel != null)
            firmwareVersionLabel.Text = "Board: " + (tersambung && VersiPapan.Length > 0 ? VersiPapan + (HardwarePapan.Length > 0 ? " · HW " + HardwarePapan : "") : "—");
        // Checking needs a connected, ready session; installing needs a connected board and a
        // checked package. Both are disabled during a download or install.
        if (checkUpdatesButton != null) checkUpdatesButton.IsEnabled = tersambung && SesiAlatSiap && !isDownloading;
        if (installButton != null) installButton.IsEnabled = tersambung && firmwarePackage != null && !isDownloading;
        UpdateStatusBanner();
        UpdateActivationPanel();
    }

    /// <summary>
    /// Empty when there is no probe or no device info.
    /// </summary>
    private string HardwarePapan => probeService?.DeviceInfo?.HardwareRevision ?? "";

    private string VersiPapan => probeService?.DeviceInfo?.FirmwareVersion ?? "";

    private View BuildFirmwarePanel()
    {
        firmwareVersionLabel = new Label { Text = "Board: —", FontSize = 11, TextColor = Theme.Current.TextSecondary };
        hardwareRevisionLabel = new Label { Text = "Server: —", FontSize = 11, TextColor = Theme.Current.TextSecondary };
        footerLabel = new Label { FontSize = 10, LineBreakMode = LineBreakMode.WordWrap, TextColor = Theme.Current.TextMuted };
        checkUpdatesButton = CreateActionButton("Check for Updates", Theme.Current.Control, Theme.Current.TextSecondary, OnCheckUpdatesClicked);
        installButton = CreateActionButton("Install", Theme.Current.Accent, Theme.Current.PageBg, OnInstallClicked);
        // Install starts disabled until a package has been checked.
        installButton.IsEnabled = false;
        installProgressBar = new ProgressBar { Progress = 0, ProgressColor = Theme.Current.Accent };
        var stack = new VerticalStackLayout { Spacing = 6, Padding = new Thickness(10, 8), BackgroundColor = Theme.Current.Surface };
        stack.Add(new Label { Text = "FIRMWARE", FontSize = 13, FontAttributes = FontAttributes.Bold, CharacterSpacing = 0.5, TextColor = Theme.Current.TextPrimary, HorizontalTextAlignment = TextAlignment.Center });
        stack.Add(CreateTwoColumnRow(firmwareVersionLabel, hardwareRevisionLabel));
        stack.Add(CreateTwoColumnRow(checkUpdatesButton, installButton));
        stack.Add(installProgressBar);
        stack.Add(footerLabel);
        return new Border { Stroke = Theme.Current.SurfaceStroke, StrokeThickness = 1, Padding = new Thickness(0), Content = stack, StrokeShape = new RoundRectangle { CornerRadius = 4 } };
    }

    /// <summary>Sends the checked package to the board off the UI thread.</summary>
    private async void OnInstallClicked(object? sender, EventArgs e)
    {
        // Returns without action while an install runs, or when the package or the connection is
        // missing.
        if (isDownloading || firmwarePackage == null || probeService == null || !probeService.IsConnected) return;
        // isDownloading is set before the first await, so the refresh right after it disables
        // Install and Check at once.
        isDownloading = true;
        UpdateConnectionState();
        try
        {
            SetLicenseWarning("Installing — keep the board connected…", Theme.Current.TextMuted);
            var job = new FirmwareImageJob { Owner = this, Package = firmwarePackage };
            // The update runs on a worker thread; ConfigureAwait(true) brings the result back to
            // the UI context for the footer text.
            var hasil = await Task.Run(job.RunUpdate).ConfigureAwait(true);
            // The footer reports success, with a reconnect hint if the board restarts, or the
            // failing stage and its message.
            SetLicenseWarning(hasil.Success
                ? "Installed." + (hasil.Rebooting ? " The board restarts; press Connect again." : "")
                : "Install failed (" + hasil.Stage + "): " + hasil.Message,
                hasil.Success ? Theme.Current.VerdictWithin : Theme.Current.WarnAccent);
            // A successful install clears the package, so Install stays disabled until another
            // check.
            if (hasil.Success) firmwarePackage = null;
        }
        catch (Exception ex)
        {
            SetLicenseWarning("Install failed: " + ex.Message, Theme.Current.WarnAccent);
        }
        finally
        {
            // The flag is cleared and the buttons refreshed however the install ended.
            isDownloading = false;
            UpdateConnectionState();
        }
    }

    private void ReportProgress(int done, int total)
    {
        // The fraction is clamped to 0..1 and is 0 when total is 0 or less, so 30 of 120 gives
        // 0.25. It is applied on the main thread whichever thread reports.
        var ctx = new ProgressContext { Owner = this, Progress = total > 0 ? Math.Clamp(done / (double)total, 0, 1) : 0 };
        MainThread.BeginInvokeOnMainThread(ctx.ApplyProgress);
    }

    // ===== Nested helpers =====

    /// <summary>One section tile of an instrument page's rail.</summary>
    private sealed class MenuItemState
    {
        public string Route = "";
        public string Argument = "";

        /// <summary>
        /// The tap goes through MintaBukaTab, so the route opens through the shell's dispatcher.
        /// </summary>
        internal void OpenRoute(object? sender, TappedEventArgs e) => MintaBukaTab(Route);
    }

    /// <summary>Shared handlers of the rail's MENU and arrow tiles.</summary>
    private sealed class ClickHandlerCache
    {
        /// <summary>
        /// One shared instance serves every rail, because the handlers hold no state of their own.
        /// </summary>
        public static readonly ClickHandlerCache Instance = new();

        internal void GoBackToChoices(object? sender, TappedEventArgs e) => KembaliKePilihan();

        internal void ToggleRelVisibility(object? sender, TappedEventArgs e)
        {
            // Flips the shared collapsed flag, then reapplies the sidebar layout.
            isRailCollapsed = !isRailCollapsed;
            ApplySidebarLayout();
        }
    }

    private sealed partial class BannerContext
    {
        public AppShell Shell = null!;
        public View FirstView = null!;
        public View SecondView = null!;
        public Border Border = null!;
        public IDispatcherTimer Timer = null!;
        public bool IsPulsing;

        internal async void OpenLinkAsync(object? sender, TappedEventArgs e)
        {
            // The link follows the shell's current tile index. A value that is not an absolute URI
            // does nothing, and launcher failures are ignored.
            string link = BannerLink(Shell.tileIndex);
            if (!Uri.TryCreate(link, UriKind.Absolute, out var uri)) return;
            try { await Launcher.Default.OpenAsync(uri); } catch (Exception) { }
        }

        internal void StopTimer(object? sender, EventArgs e) => Timer.Stop();

        internal void StartTimerIfCurrent(object? sender, EventArgs e)
        {
            // Restarts only if this context's timer is still the shell's current banner timer, so
            // the timer of a replaced banner is not restarted.
            if (Shell.bannerTimer == Timer && !Timer.IsRunning) Timer.Start();
        }
    }

    /// <summary>After the account page closes: the sign-out button and the account lines again.</summary>
    private sealed class SecretStatusUpdater
    {
        public Button ActionButton = null!;
        public AppShell Shell = null!;
        public Label StatusLabel = null!;
        public ISecretStore SecretStore = null!;

        internal void RefreshSecretStatus(object? sender, EventArgs e)
        {
            // Re-enables the action button and hides the hint, then refreshes the status line and
            // reloads the account from the same store.
            if (ActionButton != null) ActionButton.IsEnabled = true;
            if (Shell.accountHintLabel != null) Shell.accountHintLabel.IsVisible = false;
            if (StatusLabel != null) ApplyAccountLabel(SecretStore, StatusLabel);
            Shell.ReloadAccount(SecretStore);
        }
    }
}
