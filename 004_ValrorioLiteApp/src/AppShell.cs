/*
 * Builds the application's main Shell and, after each navigation, sizes the window and adds pages
 * to it. The constructor attaches selection and navigation handlers, reads the start route from
 * the static LayarSaatLahir, and falls back to "pohonrail" when that route is not registered.
 * Pages are registered at most once each, guarded by boolean flags or by the addedRoutes set.
 * AddPageToShell wraps each ContentPage's content in a two-column grid with a 100-unit section
 * rail. Static fields such as RailRows, currentGrid and currentView keep references to the wrapped
 * layouts after the builder returns.
 */
namespace Valrorio.Lite.App
{
    public partial class AppShell
    {
        private string lastRoute = "";
        private System.Collections.Generic.List<Valrorio.Core.Ports.ProbePortInfo> availablePorts = new System.Collections.Generic.List<Valrorio.Core.Ports.ProbePortInfo>();
        private int lastActivationState = -1;
        private int lastConnectionState = -1;
        private readonly Valrorio.Lite.App.Services.GerbangJeda gate = new Valrorio.Lite.App.Services.GerbangJeda();
        private readonly System.Collections.Generic.List<Valrorio.Lite.App.Controls.CincinJeda> indicators = new System.Collections.Generic.List<Valrorio.Lite.App.Controls.CincinJeda>();
        private readonly System.Collections.Generic.List<Microsoft.Maui.Controls.View> pageViews = new System.Collections.Generic.List<Microsoft.Maui.Controls.View>();
        private readonly System.Collections.Generic.List<Microsoft.Maui.Controls.BoxView> boxViews = new System.Collections.Generic.List<Microsoft.Maui.Controls.BoxView>();
        private readonly System.Collections.Generic.List<object[]> workModeTiles = new System.Collections.Generic.List<object[]>();
        private readonly System.Collections.Generic.List<object[]> itemBindings = new System.Collections.Generic.List<object[]>();
        /// <summary>
        /// Routes already added by RouteToPage, compared ordinally. RouteToPage stores the
        /// lowercase candidate it matched rather than the raw location segment, so "Inspector" and
        /// "inspector" map to the same entry.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> addedRoutes = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        private readonly System.Collections.Generic.HashSet<Microsoft.Maui.Controls.Page> navigatedPages = new System.Collections.Generic.HashSet<Microsoft.Maui.Controls.Page>();
        /// <summary>
        /// Pages whose content AddPageToShell has already replaced with its rail grid. Without this
        /// check, a second call would wrap the existing grid inside another grid with a second
        /// rail.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Microsoft.Maui.Controls.Page> addedPages = new System.Collections.Generic.HashSet<Microsoft.Maui.Controls.Page>();
        private readonly System.Collections.Generic.List<object[]> usbIndicatorRows = new System.Collections.Generic.List<object[]>();
        private string accountLine = "";
        private double radialSize = 1d;
        private readonly System.Collections.Generic.List<object[]> faultMappingTiles = new System.Collections.Generic.List<object[]>();
        private readonly System.Collections.Generic.List<object[]> instrumentTiles = new System.Collections.Generic.List<object[]>();
        private string lastNavigatedLocation = "(none)";
        /// <summary>
        /// Loaded in the constructor from Preferences under ShowRailKey. It defaults to true both
        /// when the key is absent and when the read throws.
        /// </summary>
        private bool railPinned = true;
        private readonly System.Collections.Generic.List<Microsoft.Maui.Controls.Button> buttons = new System.Collections.Generic.List<Microsoft.Maui.Controls.Button>();
        private readonly System.Collections.Generic.List<Microsoft.Maui.Controls.View> menuViews = new System.Collections.Generic.List<Microsoft.Maui.Controls.View>();
        private readonly System.Collections.Generic.List<Microsoft.Maui.Controls.Label> hintLabels = new System.Collections.Generic.List<Microsoft.Maui.Controls.Label>();
        private readonly System.Collections.Generic.List<Microsoft.Maui.Controls.Label> secondaryLabels = new System.Collections.Generic.List<Microsoft.Maui.Controls.Label>();
        private readonly System.Collections.Generic.List<object[]> brandRows = new System.Collections.Generic.List<object[]>();
        /// <summary>
        /// The static instance is assigned right after InitializeComponent, before the services
        /// check and before any handler is attached.
        /// </summary>
        public AppShell(System.IServiceProvider services) {
            InitializeComponent();
            AppShell.instance = this;
            if (services == null) {
                throw new System.ArgumentNullException("services");
            }
            this.services = services;
            this.FlyoutBehavior = Microsoft.Maui.FlyoutBehavior.Disabled;
            this.FlyoutWidth = UiMode.RailWidth;
            this.FlyoutHeader = this.BuildFlyoutHeader();
            // The null-conditional call means a board-selection change does nothing here while
            // PhoneInspectorView.Kini is null. This anonymous handler is subscribed before
            // OnSelectionChanged, so it runs first when the event fires.
            Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Berubah += (System.EventHandler)delegate {
                Valrorio.Lite.App.Views.PhoneInspectorView.Kini?.PasangKeluhan(null);
            };
            Valrorio.Lite.App.Analysis.PilihanKeluhan.Fault.Pasang(1);
            Valrorio.Lite.App.Analysis.PilihanPapan.Kini.Berubah += this.OnSelectionChanged;
            Valrorio.Lite.App.Analysis.PilihanSolusi.Berubah += this.OnSelectionChanged;
            // Called once here so the selector labels match the current selection before any
            // Berubah event has fired.
            this.RefreshSelectorLabels();
            // Navigated handlers run in subscription order. The order is OnDemoBannerNavigated,
            // then the static OnShellNavigated that resizes the window, then OnNavigated,
            // OnTabChangedTone, SendTabOnNavigated, ShowNavigationInDemoLabel and
            // RefreshFlyoutOnNavigated.
            this.Navigated += this.OnDemoBannerNavigated;
            this.FlyoutFooter = this.BuildRailHeader();
            this.Navigated += AppShell.OnShellNavigated;
            // GetService, unlike GetRequiredService, returns null when ProbeService is not
            // registered. The UiTabChanged subscription below is therefore guarded.
            this.sessionProbe = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetService<Valrorio.App.Services.ProbeService>(services);
            this.Navigated += this.OnNavigated;
            this.Navigated += this.OnTabChangedTone;
            this.Navigated += this.SendTabOnNavigated;
            this.Navigated += this.ShowNavigationInDemoLabel;
            this.Navigated += this.RefreshFlyoutOnNavigated;
            if (this.sessionProbe != null) {
                this.sessionProbe.UiTabChanged += this.SyncUiTabFromProbe;
            }
            // The 250 ms delay queues NavigateToHome to run after the constructor has finished, on
            // the UI dispatcher.
            if (App.PintasKeDiagram) {
                base.Dispatcher.DispatchDelayed(System.TimeSpan.FromMilliseconds(250.0), new System.Action(this.NavigateToHome));
            }
            try {
                this.railPinned = Microsoft.Maui.Storage.Preferences.Default.Get(ShowRailKey, true);
            }
            catch {
                this.railPinned = true;
            }
            this.ReservedHook();
            // The requested start route is consumed once. It is read and then cleared, so a later
            // shell starts from the default unless LayarSaatLahir is set again. A null or empty
            // value becomes "troubleshoot".
            string requested = AppShell.LayarSaatLahir ?? "";
            AppShell.LayarSaatLahir = "";
            bool isDefault = requested.Length == 0;
            if (isDefault) {
                requested = "troubleshoot";
            }
            string route = requested;
            // Exceptions from NavigateTo are swallowed, and success is judged afterwards with
            // HasRoute. For example, with "foo" unregistered, HasRoute fails, EnsureRailPage runs
            // and the route becomes "pohonrail".
            try {
                this.NavigateTo(route);
            }
            catch (System.Exception) {
            }
            if (!this.HasRoute(route)) {
                try {
                    this.EnsureRailPage();
                    route = "pohonrail";
                }
                catch (System.Exception) {
                }
            }
            // This is a second HasRoute check, for the case where EnsureRailPage threw and route
            // still holds the unregistered name. "pohonrail" is selected even if it is not
            // registered either.
            this.SelectRoute(this.HasRoute(route) ? route : "pohonrail");
            this.UpdateRail();
            this.RefreshPlaceholder();
            // Theme application is queued rather than run inline, so it happens after the
            // constructor returns. The null checks on Window and Window.Page let it pass quietly
            // if the shell is not yet attached to a window.
            base.Dispatcher.Dispatch(new System.Action(delegate () {
                Microsoft.Maui.Controls.Window? window = this.Window;
                if (((window != null) ? window.Page : null) is Microsoft.Maui.Controls.ContentPage contentPage) {
                    Theme.Current.Biarkan(contentPage, null);
                }
                foreach (Microsoft.Maui.Controls.ShellItem shellItem in this.Items) {
                    Theme.Current.Biarkan(null, shellItem);
                }
            }));
            // The 300 ms delay places this after the 250 ms NavigateToHome dispatch when both are
            // scheduled.
            base.Dispatcher.DispatchDelayed(System.TimeSpan.FromMilliseconds(300.0), delegate {
                Valrorio.Lite.App.Pages.BetaNotesPage.TampilkanJikaBaru();
            });
        }
        /// <summary>
        /// A static handler: it reads the location from the event arguments. A null event, null
        /// Current or null Location yields an empty string, and the window is then left unchanged.
        /// </summary>
        private static void OnShellNavigated(object? sender, Microsoft.Maui.Controls.ShellNavigatedEventArgs? e) {
            string location = (e == null || e.Current == null ? string.Empty : (e.Current.Location == (System.Uri)null ? string.Empty : e.Current.Location.ToString()));
            if (location.Length != 0) {
                AppShell.ApplyWindowSize(location);
            }
        }
        /// <summary>
        /// Window size is chosen by case-insensitive substring tests on the whole location.
        /// "//troubleshoot" gets the scope size, a matching minimum size, and then maximize.
        /// "//inspector" matches both lists: it gets the scope size and returns after
        /// SetContentSize(…, true), with no minimum size and no maximize. "//psu" matches only the
        /// second list, so it keeps WindowWidth/WindowHeight.
        /// </summary>
        private static void ApplyWindowSize(string route) {
            if (string.IsNullOrEmpty(route)) {
                return;
            }
            int width = UiMode.WindowWidth;
            int height = UiMode.WindowHeight;
            // Substring matching means any location containing one of these words, at any depth,
            // also gets the scope size. For example, a location containing "papan" matches.
            if (AppShell.ContainsIgnoreCase(route, "scope") || AppShell.ContainsIgnoreCase(route, "inspector")
                || AppShell.ContainsIgnoreCase(route, "bootstage") || AppShell.ContainsIgnoreCase(route, "picotool")
                || AppShell.ContainsIgnoreCase(route, "blokdiagram") || AppShell.ContainsIgnoreCase(route, "boardview")
                || AppShell.ContainsIgnoreCase(route, "pohonrail") || AppShell.ContainsIgnoreCase(route, "papan")
                || AppShell.ContainsIgnoreCase(route, LayarSkema) || AppShell.ContainsIgnoreCase(route, "officialbook")
                || AppShell.ContainsIgnoreCase(route, LayarDetail) || AppShell.ContainsIgnoreCase(route, "pinic")
                || AppShell.ContainsIgnoreCase(route, "syaratboot") || AppShell.ContainsIgnoreCase(route, "troubleshoot")) {
                width = UiMode.ScopeWindowWidth;
                height = UiMode.ScopeWindowHeight;
            }
            // These routes return early and skip SetMinimumSize and MaximizeWindow. They pass true
            // as the third argument where the default path passes false.
            if (AppShell.ContainsIgnoreCase(route, "pasive") || AppShell.ContainsIgnoreCase(route, "active")
                || AppShell.ContainsIgnoreCase(route, "psu") || AppShell.ContainsIgnoreCase(route, "inspector")
                || AppShell.ContainsIgnoreCase(route, "bootstage")) {
                App.SetContentSize(width, height, true);
                return;
            }
            App.SetMinimumSize(width, height);
            App.SetContentSize(width, height, false);
            global::PmicDiagram.WindowChrome.MaximizeWindow();
        }
        private static bool ContainsIgnoreCase(string value, string part) {
            // A null value returns false. The comparison is ordinal and ignores case, without
            // culture rules.
            return value != null && value.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// The header stack currently holds only the demo banner, so the flyout header's height is
        /// the banner's height.
        /// </summary>
        private Microsoft.Maui.Controls.View BuildFlyoutHeader() {
            Microsoft.Maui.Controls.VerticalStackLayout header = new Microsoft.Maui.Controls.VerticalStackLayout();
            header.Spacing = 0d;
            header.Add(this.BuildDemoBanner());
            return header;
        }
        /// <summary>
        /// Builds a scrollable card. In order it holds the brand, series and type selector rows,
        /// the fault-mapping view, then a panel stack with the board panel, the block-diagram panel
        /// and a hidden detail section. The out parameters fill the label and check fields for each
        /// row, and seriesRow is kept in a field of its own. The outer grid gives the scroll view
        /// the star row and the menu button an auto row, so the button stays below the scrolling
        /// content.
        /// </summary>
        private Microsoft.Maui.Controls.View BuildSidebar() {
            Microsoft.Maui.Controls.VerticalStackLayout verticalStackLayout = new Microsoft.Maui.Controls.VerticalStackLayout();
            verticalStackLayout.Spacing = 0d;
            verticalStackLayout.Padding = new Microsoft.Maui.Thickness(0d, 0d, 0d, 10d);
            Microsoft.Maui.Controls.VerticalStackLayout selectors = new Microsoft.Maui.Controls.VerticalStackLayout();
            selectors.Spacing = 0d;
            selectors.Add(this.BuildSelectorRow("BRAND", out this.brandLabel, out this.brandCheck, this.PickBrandAsync));
            Microsoft.Maui.Controls.BoxView firstDivider = new Microsoft.Maui.Controls.BoxView();
            firstDivider.HeightRequest = 1d;
            firstDivider.Color = Theme.Current.Divider;
            selectors.Add(firstDivider);
            this.seriesRow = this.BuildSelectorRow("SERIES", out this.seriesLabel, out this.seriesCheck, this.PickSeriesAsync);
            selectors.Add(this.seriesRow);
            selectors.Add(this.BuildSelectorRow("TYPE", out this.typeLabel, out this.typeCheck, this.PickTypeAsync));
            Microsoft.Maui.Controls.BoxView secondDivider = new Microsoft.Maui.Controls.BoxView();
            secondDivider.HeightRequest = 1d;
            secondDivider.Color = Theme.Current.Divider;
            selectors.Add(secondDivider);
            Microsoft.Maui.Controls.BoxView thirdDivider = new Microsoft.Maui.Controls.BoxView();
            thirdDivider.HeightRequest = 1d;
            thirdDivider.Color = Theme.Current.Divider;
            selectors.Add(thirdDivider);
            selectors.Add(this.BuildFaultMappingView());
            this.boardPanel = this.BuildWorkModePage();
            this.blockDiagramPanel = this.BuildInstrumentPage();
            Microsoft.Maui.Controls.VerticalStackLayout panels = new Microsoft.Maui.Controls.VerticalStackLayout();
            panels.Spacing = 0d;
            panels.BackgroundColor = Theme.Current.Control;
            panels.Margin = new Microsoft.Maui.Thickness(10d, 0d, 10d, 8d);
            panels.Add(this.boardPanel);
            panels.Add(this.blockDiagramPanel);
            // Called only after boardPanel and blockDiagramPanel have both been assigned to their
            // fields.
            this.UpdateDiagramVisibility();
            Microsoft.Maui.Controls.ContentView detail = new Microsoft.Maui.Controls.ContentView();
            detail.IsVisible = false;
            detail.BackgroundColor = Theme.Current.Selected;
            detail.Padding = new Microsoft.Maui.Thickness(0d, 6d, 0d, 8d);
            // The detail section is created hidden and stored statically, so members outside this
            // method can fill and reveal it.
            AppShell.detailSection = detail;
            panels.Add(detail);
            selectors.Add(panels);
            Microsoft.Maui.Controls.Border card = new Microsoft.Maui.Controls.Border();
            card.Stroke = Theme.Current.SurfaceStroke;
            card.StrokeThickness = 1d;
            card.BackgroundColor = Theme.Current.Surface;
            card.Padding = new Microsoft.Maui.Thickness(0d);
            card.Margin = new Microsoft.Maui.Thickness(6d, 10d, 6d, 0d);
            card.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = new Microsoft.Maui.CornerRadius(6.0)
            };
            card.Content = selectors;
            verticalStackLayout.Add(card);
            Microsoft.Maui.Controls.ScrollView scrollView = new Microsoft.Maui.Controls.ScrollView();
            scrollView.Content = verticalStackLayout;
            Microsoft.Maui.Controls.Grid grid = new Microsoft.Maui.Controls.Grid();
            grid.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition
            {
                Height = Microsoft.Maui.GridLength.Star
            });
            grid.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition
            {
                Height = Microsoft.Maui.GridLength.Auto
            });
            grid.Add(scrollView, 0, 0);
            grid.Add(this.CreateMenuButton(), 0, 1);
            return grid;
        }
        /// <summary>
        /// Both fault pages are registered under a single flag. The flag is set only after both
        /// RegisterPage calls return, and GetRequiredService throws if a page type is not
        /// registered.
        /// </summary>
        private void RegisterFaultPages() {
            if (this.faultPagesRegistered) {
                return;
            }
            System.IServiceProvider provider = this.services;
            this.RegisterPage(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Valrorio.Lite.App.Pages.BlockDiagramWebPage>(provider), "Fault Mapping", "Fault\nMapping", "Fault", "blokdiagram", CreateIcon("\uE639"), "Fault Mapping — board block map, its layout and power paths, and where the test points sit");
            this.RegisterPage(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Valrorio.Lite.App.Pages.BoardViewPage>(provider), "Board Diagnostics", "Board\nDiagnostics", "Board", "boardview", CreateIcon("\uE4B0"), "Board Diagnostics — tap a pad to see its net, search components & nets, and call the meters over the board");
            this.faultPagesRegistered = true;
        }
        private void RegisterSchematicsPage() {
            if (this.schematicsPageRegistered) {
                return;
            }
            this.RegisterPage(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Valrorio.Lite.App.Pages.PustakaSkemaPage>(this.services), "Schematics", "Schem\natics", "SCH", LayarSkema, CreateIcon("\uF3AD"), "Schematics — every board that has a schematic, including those without a boardview");
            this.schematicsPageRegistered = true;
        }
        private void RegisterOfficialBookPage() {
            if (this.officialBookPageRegistered) {
                return;
            }
            // Unlike the other registrations, this page is created with new rather than resolved
            // from the service provider.
            this.RegisterPage(new Valrorio.Lite.App.Pages.PustakaBukuPage(), "Official Book", "Official\nBook", "BOOK", "officialbook", CreateIcon("\uF8FE"), "Official Book — service manual & block diagram PDFs");
            this.officialBookPageRegistered = true;
        }
        private void RegisterDetailHpPage() {
            if (this.detailHpPageRegistered) {
                return;
            }
            // Every visible string for this page goes through Bahasa.Translate before it is
            // registered.
            this.RegisterPage(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Valrorio.Lite.App.Pages.DetailHpPage>(this.services), Bahasa.Translate("Detail HP"), Bahasa.Translate("Detail\nHP"), Bahasa.Translate("HP"), LayarDetail, CreateIcon("\uF5E1"), Bahasa.Translate("Detail HP — peta pin PMIC dan rel daya satu papan, dari .pmic.json-nya"));
            this.detailHpPageRegistered = true;
        }
        /// <summary>
        /// Order per route change: reset the solution mode first, make sure the scope page exists,
        /// then lazily add the page for the new location.
        /// </summary>
        private void OnRouteChanged(string location) {
            AppShell.ResetSolutionMode();
            this.RegisterCurrentScopePage();
            this.RouteToPage(location);
        }
        /// <summary>
        /// If SetNetPapan.Ada is true, the mode is left as is. Otherwise a mode of 2 or 3 is set
        /// back to 0, and any other value is unchanged. Exceptions are ignored, so a route change
        /// never fails here.
        /// </summary>
        private static void ResetSolutionMode() {
            try {
                if (Valrorio.Lite.App.Analysis.SetNetPapan.Ada) {
                    return;
                }
                int mode = Valrorio.Lite.App.Analysis.PilihanSolusi.Mode;
                if (mode == 3 || mode == 2) {
                    Valrorio.Lite.App.Analysis.PilihanSolusi.PasangMode(0);
                }
            }
            catch (System.Exception) {
            }
        }
        /// <summary>
        /// The page's content is wrapped by AddPageToShell before RegisterPage and
        /// AddProgressOverlay run. The flag is set last, so a throw part-way leaves the page
        /// unregistered for the next call.
        /// </summary>
        private void RegisterCurrentScopePage() {
            if (this.currentScopePageRegistered) {
                return;
            }
            Microsoft.Maui.Controls.Page page = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Valrorio.Lite.App.Pages.CurrentScopePage>(this.services);
            this.AddPageToShell(page, "scope");
            this.RegisterPage(page, "Current Scope", "Current\nScope", "Scope", "scope", CreateIcon("\uE9DD"), Bahasa.Translate("Current Scope — sapuan arus dan tegangan saat papan dinyalakan"));
            this.AddProgressOverlay(page);
            this.currentScopePageRegistered = true;
        }
        private void RouteToPage(string location) {
            if (string.IsNullOrEmpty(location)) {
                return;
            }
            // Only the last path segment is used. For example, "//main/inspector/" trims to
            // "main/inspector" and then becomes "inspector".
            string lastSegment = location.Trim('/');
            int slash = lastSegment.LastIndexOf('/');
            if (slash >= 0) {
                lastSegment = lastSegment.Substring(slash + 1);
            }
            string? route = null;
            // Only these six segments add a page. Any other location returns at the next check
            // without side effects.
            foreach (string candidate in new string[] { "picotool", "inspector", "bootstage", "pasive", "active", "psu" }) {
                if (string.Equals(lastSegment, candidate, System.StringComparison.OrdinalIgnoreCase)) {
                    route = candidate;
                    break;
                }
            }
            if (route == null || this.addedRoutes.Contains(route)) {
                return;
            }
            System.IServiceProvider provider = this.services;
            Microsoft.Maui.Controls.Page page;
            string title;
            string shortTitle;
            string tag;
            if (string.Equals(route, "pasive", System.StringComparison.Ordinal)) {
                page = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Valrorio.Lite.App.Pages.PasiveMethodPage>(provider);
                title = "Pasive Methode";
                shortTitle = "Pasive\nMethode";
                tag = "Pasive";
            }
            else if (string.Equals(route, "active", System.StringComparison.Ordinal)) {
                page = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Valrorio.Lite.App.Pages.ActiveMethodPage>(provider);
                title = "Active Methode";
                shortTitle = "Active\nMethode";
                tag = "Active";
            }
            else if (string.Equals(route, "psu", System.StringComparison.Ordinal)) {
                page = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Valrorio.Lite.App.Pages.PowerSupplyPage>(provider);
                title = "Power Supply";
                shortTitle = "Power\nSupply";
                tag = "PSU";
            }
            else if (string.Equals(route, "inspector", System.StringComparison.Ordinal)) {
                page = this.CreateRoutePage(typeof(Valrorio.Lite.App.Views.PhoneInspectorView));
                title = "Phone Inspector";
                shortTitle = "Phone\nInspector";
                tag = "Inspector";
            }
            else if (string.Equals(route, "picotool", System.StringComparison.Ordinal)) {
                page = new Valrorio.Lite.App.Pages.PicoToolPage();
                title = "iPhone Service Tool";
                shortTitle = "iPhone\nTool";
                tag = "iPhone";
            }
            else {
                page = this.CreateRoutePage(typeof(Valrorio.Lite.App.Views.ServiceModeLiveView));
                title = "Boot Stage Monitoring";
                shortTitle = "Boot\nStage";
                tag = "Boot";
            }
            this.AddPageToShell(page, route);
            this.RegisterPage(page, title, shortTitle, tag, route, GetIconForKind(route), GetDescriptionForKind(route));
            this.AddProgressOverlay(page);
            // The route is recorded only after all three steps succeed, so an exception leaves it
            // free to be added again.
            this.addedRoutes.Add(route);
        }
        private void AddPageToShell(Microsoft.Maui.Controls.Page page, string route) {
            // Pages that are not ContentPage are ignored, since only ContentPage exposes a Content
            // to wrap.
            Microsoft.Maui.Controls.ContentPage contentPage = page as Microsoft.Maui.Controls.ContentPage;
            if (contentPage == null) {
                return;
            }
            if (this.addedPages.Contains(page)) {
                return;
            }
            Microsoft.Maui.Controls.View view = contentPage.Content;
            // A page without content gets the unavailable view instead. For "scope" that view is
            // also kept in the static currentView.
            if (view == null) {
                view = CreateUnavailableView(route);
                if (string.Equals(route, "scope", System.StringComparison.Ordinal)) {
                    AppShell.currentView = view;
                }
            }
            Microsoft.Maui.Controls.VerticalStackLayout verticalStackLayout = new Microsoft.Maui.Controls.VerticalStackLayout();
            verticalStackLayout.Spacing = 6d;
            verticalStackLayout.Padding = new Microsoft.Maui.Thickness(5d, 8d);
            verticalStackLayout.BackgroundColor = Theme.Current.Surface;
            verticalStackLayout.WidthRequest = 100d;
            // SectionKeys and SectionLabels are read with the same index, so SectionLabels must be
            // at least as long as SectionKeys. The entry whose key equals route is highlighted
            // with accent colours and gets no tap gesture. Every other entry opens its own route
            // through MenuItemState.OpenRoute, and its label is stored in Argument.
            for (int i = 0; i < AppShell.SectionKeys.Length; i++) {
                AppShell.MenuItemState menuItem = new AppShell.MenuItemState();
                menuItem.Route = AppShell.SectionKeys[i];
                bool isCurrent = string.Equals(menuItem.Route, route, System.StringComparison.Ordinal);
                Microsoft.Maui.Controls.Border sectionBorder = new Microsoft.Maui.Controls.Border();
                sectionBorder.HeightRequest = 34d;
                sectionBorder.Padding = new Microsoft.Maui.Thickness(0d);
                sectionBorder.StrokeThickness = 1d;
                sectionBorder.Stroke = isCurrent ? Theme.Current.AccentStroke : Theme.Current.SurfaceStroke;
                sectionBorder.BackgroundColor = isCurrent ? Theme.Current.Selected : Theme.Current.ControlQuiet;
                sectionBorder.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                {
                    CornerRadius = new Microsoft.Maui.CornerRadius(4.0)
                };
                sectionBorder.Content = new Microsoft.Maui.Controls.Label
                {
                    Text = AppShell.SectionLabels[i],
                    FontSize = 9d,
                    FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold,
                    CharacterSpacing = 0.5,
                    LineBreakMode = Microsoft.Maui.LineBreakMode.NoWrap,
                    HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
                    VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center,
                    TextColor = (isCurrent ? Theme.Current.Accent : Theme.Current.TextGhost)
                };
                if (!isCurrent) {
                    menuItem.Argument = AppShell.SectionLabels[i];
                    Microsoft.Maui.Controls.TapGestureRecognizer sectionTap = new Microsoft.Maui.Controls.TapGestureRecognizer();
                    sectionTap.Tapped += menuItem.OpenRoute;
                    sectionBorder.GestureRecognizers.Add(sectionTap);
                }
                verticalStackLayout.Add(sectionBorder);
            }
            verticalStackLayout.Add(CreateDivider());
            // The three toggles are built with false and null arguments for every page.
            verticalStackLayout.Add(BuildToggle("SHORT\nKILLER", false, null));
            verticalStackLayout.Add(BuildToggle("RFFE", false, null));
            verticalStackLayout.Add(BuildToggle("I2C", false, null));
            verticalStackLayout.Add(CreateDivider());
            verticalStackLayout.Add(this.CreateUsbIndicator());
            Microsoft.Maui.Controls.Label menuLabel = new Microsoft.Maui.Controls.Label();
            menuLabel.Text = "◀\nMENU";
            menuLabel.FontSize = 9d;
            menuLabel.FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold;
            menuLabel.LineBreakMode = Microsoft.Maui.LineBreakMode.NoWrap;
            menuLabel.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
            menuLabel.VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center;
            menuLabel.TextColor = Theme.Current.TextSecondary;
            Microsoft.Maui.Controls.Border menuBorder = new Microsoft.Maui.Controls.Border();
            menuBorder.HeightRequest = 38d;
            menuBorder.Padding = new Microsoft.Maui.Thickness(0d);
            menuBorder.StrokeThickness = 1d;
            menuBorder.Stroke = Theme.Current.SurfaceStroke;
            menuBorder.BackgroundColor = Theme.Current.ControlQuiet;
            menuBorder.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = new Microsoft.Maui.CornerRadius(4.0)
            };
            menuBorder.Content = menuLabel;
            Microsoft.Maui.Controls.TapGestureRecognizer menuTap = new Microsoft.Maui.Controls.TapGestureRecognizer();
            // The handlers come from the shared ClickHandlerCache.Instance, so every wrapped page
            // uses the same handler objects instead of new closures.
            menuTap.Tapped += AppShell.ClickHandlerCache.Instance.GoBackToChoices;
            menuBorder.GestureRecognizers.Add(menuTap);
            verticalStackLayout.Add(menuBorder);
            Microsoft.Maui.Controls.Grid layoutGrid = new Microsoft.Maui.Controls.Grid();
            // The grid's SurfaceStroke background shows through the 1-unit column gap as a divider
            // line between the rail and the page content.
            layoutGrid.ColumnSpacing = 1d;
            layoutGrid.BackgroundColor = Theme.Current.SurfaceStroke;
            // The fixed 100-unit column matches the rail stack's WidthRequest of 100. railColumn
            // is kept in RailRows so its width can be changed later.
            Microsoft.Maui.Controls.ColumnDefinition railColumn = new Microsoft.Maui.Controls.ColumnDefinition(new Microsoft.Maui.GridLength(100d));
            layoutGrid.ColumnDefinitions.Add(railColumn);
            layoutGrid.ColumnDefinitions.Add(new Microsoft.Maui.Controls.ColumnDefinition(Microsoft.Maui.GridLength.Star));
            Microsoft.Maui.Controls.ScrollView railScroll = new Microsoft.Maui.Controls.ScrollView();
            railScroll.Content = verticalStackLayout;
            railScroll.Orientation = Microsoft.Maui.ScrollOrientation.Vertical;
            railScroll.VerticalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill;
            railScroll.HorizontalOptions = Microsoft.Maui.Controls.LayoutOptions.Fill;
            railScroll.BackgroundColor = Theme.Current.Surface;
            Microsoft.Maui.Controls.Label label = new Microsoft.Maui.Controls.Label();
            // The arrow shows the rail state at build time, from the static isRailCollapsed flag.
            label.Text = (AppShell.isRailCollapsed ? "▶" : "◀");
            label.FontSize = 11d;
            label.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
            label.VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center;
            label.TextColor = Theme.Current.TextFaint;
            Microsoft.Maui.Controls.Border toggleBorder = new Microsoft.Maui.Controls.Border();
            toggleBorder.HeightRequest = 20d;
            toggleBorder.Padding = new Microsoft.Maui.Thickness(0d);
            toggleBorder.StrokeThickness = 0d;
            toggleBorder.BackgroundColor = Theme.Current.Surface;
            toggleBorder.Content = label;
            Microsoft.Maui.Controls.TapGestureRecognizer toggleTap = new Microsoft.Maui.Controls.TapGestureRecognizer();
            toggleTap.Tapped += AppShell.ClickHandlerCache.Instance.ToggleRelVisibility;
            toggleBorder.GestureRecognizers.Add(toggleTap);
            Microsoft.Maui.Controls.Grid railGrid = new Microsoft.Maui.Controls.Grid();
            railGrid.BackgroundColor = Theme.Current.Surface;
            railGrid.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition
            {
                Height = Microsoft.Maui.GridLength.Auto
            });
            railGrid.RowDefinitions.Add(new Microsoft.Maui.Controls.RowDefinition
            {
                Height = Microsoft.Maui.GridLength.Star
            });
            railGrid.Add(toggleBorder, 0, 0);
            railGrid.Add(railScroll, 0, 1);
            layoutGrid.Add(railGrid, 0, 0);
            layoutGrid.Add(view, 1, 0);
            // Each entry holds, in this fixed order, the rail grid, its column definition, the
            // page grid, the rail scroll view and the arrow label. Code that reads RailRows
            // depends on these positions.
            AppShell.RailRows.Add(new object[]
            {
                railGrid,
                railColumn,
                layoutGrid,
                railScroll,
                label
            });
            if (string.Equals(route, "scope", System.StringComparison.Ordinal)) {
                AppShell.currentGrid = layoutGrid;
            }
            // ApplySidebarLayout runs after this page's entry has been appended to RailRows and
            // before the new grid replaces the page content.
            ApplySidebarLayout();
            contentPage.Content = layoutGrid;
            // The page is marked only after its Content has been swapped, so the early return
            // above keeps the grid from being wrapped twice.
            this.addedPages.Add(page);
        }
    }
}
