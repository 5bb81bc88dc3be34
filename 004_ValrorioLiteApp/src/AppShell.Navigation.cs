/*
 * Builds the shell's route pages and navigation extras: pages that host a service-provided view,
 * lazily registered secondary pages, the rail column layout, and USB status tiles. It also runs a
 * shared progress overlay for screen openings. Static lists (ProgressOverlays, usbIndicatorRows,
 * RailRows, pageGrids) let one call restyle every copy of a control at once. An opening runs as
 * BeginOpening, then MarkOpeningLoaded when the matching route reports in, then timer ticks that
 * fill the bar and call ResetOpening. PinjamIsiScope takes the column-1 panel out of currentGrid
 * and puts a notice there, and PulangkanIsiScope clears that column and puts a panel back.
 */
using System;
using System.Collections.Generic;
using Valrorio.Lite.App.Pages;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using ICContentPage = Microsoft.Maui.Controls.ContentPage;

namespace Valrorio.Lite.App
{
    public partial class AppShell : Shell
    {
        /// <summary>
        /// Wraps a service-resolved view in a ContentView host on a new page. The view is filled in
        /// once now and again on every Appearing. If resolution fails at first, or the provider
        /// returns an instance that is now shown somewhere else, the page picks it up when it next
        /// appears.
        /// </summary>
        private ContentPage CreateRoutePage(Type viewType)
        {
            var host = new ContentView();
            host.BackgroundColor = Theme.Current.PageBg;
            var page = new ContentPage();
            page.BackgroundColor = Theme.Current.PageBg;
            page.Content = host;
            FillContentFromServices(host, viewType);
            page.Appearing += delegate
            {
                FillContentFromServices(host, viewType);
            };
            return page;
        }

        /// <summary>
        /// Resolves viewType from App.Services and shows it only if the result is a View. A null
        /// host or type, a null provider, or a non-View service returns without touching the host.
        /// Any exception is caught here, so it does not escape into page creation or the Appearing
        /// handler.
        /// </summary>
        private static void FillContentFromServices(ContentView host, Type viewType)
        {
            if (host == null || viewType == null)
            {
                return;
            }
            try
            {
                var provider = App.Services;
                var view = provider == null ? null : provider.GetService(viewType) as View;
                if (view == null)
                {
                    return;
                }
                // The host is made visible before the same-instance check, so a host hidden
                // elsewhere is shown again even when its content is already right.
                host.IsVisible = true;
                // Re-assigning the view the host already holds would only detach and re-add it, so
                // this case stops here.
                if (host.Content == view)
                {
                    return;
                }
                LepasIsiRel(view);
                DetachFromParent(view);
                // The view reaches the host only after the two calls above have run on it.
                host.Content = view;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A one-unit line with 6 units of margin above and below, so each divider takes 1 + 6 + 6
        /// = 13 units of height.
        /// </summary>
        private static View CreateDivider()
        {
            var divider = new BoxView();
            divider.HeightRequest = 1.0;
            divider.Color = Theme.Current.SurfaceStroke;
            divider.Margin = new Thickness(0.0, 6.0);
            return divider;
        }

        /// <summary>
        /// Returns a 30-high rounded tile with a bold 9-point label. Only a tile that is enabled
        /// and has an action gets a tap recognizer. Any other tile is made input-transparent, so
        /// taps go to whatever lies beneath it.
        /// </summary>
        private static View BuildToggle(string text, bool enabled, Action onTap)
        {
            var label = new Label();
            label.Text = text;
            label.FontSize = 9.0;
            label.FontAttributes = FontAttributes.Bold;
            label.CharacterSpacing = 0.5;
            label.LineBreakMode = LineBreakMode.NoWrap;
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.VerticalTextAlignment = TextAlignment.Center;
            // Colour follows enabled alone. A tile that is enabled but has a null onTap still
            // shows normal text yet ignores taps.
            label.TextColor = enabled ? Theme.Current.TextSecondary : Theme.Current.TextDim.WithAlpha(0.35f);
            var frame = new Border();
            frame.HeightRequest = 30.0;
            frame.Padding = new Thickness(0.0);
            frame.StrokeThickness = 1.0;
            frame.Stroke = Theme.Current.SurfaceStroke;
            frame.BackgroundColor = Theme.Current.ControlQuiet;
            frame.StrokeShape = new RoundRectangle
            {
                CornerRadius = new CornerRadius(4.0)
            };
            frame.Content = label;
            if (!enabled || onTap == null)
            {
                frame.InputTransparent = true;
                return frame;
            }
            var tap = new TapGestureRecognizer();
            tap.Tapped += delegate
            {
                onTap();
            };
            frame.GestureRecognizers.Add(tap);
            return frame;
        }

        /// <summary>
        /// The route check is ordinal and case-sensitive, so only the exact "scope" gets the
        /// moved-panel wording, and "Scope" or any other route gets the generic not-ready text. The
        /// result is a PageBg grid with one centred stack in cell 0,0.
        /// </summary>
        private static View CreateUnavailableView(string route)
        {
            var isScope = string.Equals(route, "scope", StringComparison.Ordinal);
            var title = new Label();
            title.Text = (isScope ? "CURRENT WAVE IS OPEN IN ANOTHER CARD" : "THIS TOOL IS NOT READY YET");
            title.FontSize = 15.0;
            title.FontAttributes = FontAttributes.Bold;
            title.CharacterSpacing = 0.6;
            title.HorizontalTextAlignment = TextAlignment.Center;
            title.TextColor = Theme.Current.TextSecondary;
            var body = new Label();
            body.Text = (isScope ? "The current-sweep view moved to the POWER & BOOT card when its CURRENT WAVE ANALYSIS window was opened, and it stays there for the rest of this session. Read the sweep in POWER & BOOT; restart ONION FIXIT to have it back on this tab.\n\nThe other three instruments in the strip on the left are unaffected — DIODE, VOLT and PSU can be used right now." : "This page has not built its layout yet. Pick another instrument from the strip on the left, or press MENU to go back.");
            body.FontSize = 12.0;
            body.LineHeight = 1.45;
            // Caps the body at 460 units wide so the long scope message wraps into a readable
            // column.
            body.MaximumWidthRequest = 460.0;
            body.HorizontalTextAlignment = TextAlignment.Center;
            body.TextColor = Theme.Current.TextGhost;
            var stack = new VerticalStackLayout();
            stack.Spacing = 12.0;
            stack.Padding = new Thickness(24.0);
            stack.HorizontalOptions = LayoutOptions.Center;
            stack.VerticalOptions = LayoutOptions.Center;
            stack.Children.Add(title);
            stack.Children.Add(body);
            var grid = new Grid();
            grid.BackgroundColor = Theme.Current.PageBg;
            grid.Add(stack, 0, 0);
            return grid;
        }

        /// <summary>
        /// Works only on pages whose Content is a Grid; other pages get no overlay and no pageGrids
        /// entry. The page-to-grid mapping is updated on every call, but navigatedPages makes sure
        /// each page gets one overlay.
        /// </summary>
        private void AddProgressOverlay(Page page)
        {
            if (!(page is ICContentPage iCContentPage) || !(iCContentPage.Content is Grid grid))
            {
                return;
            }
            pageGrids[page] = grid;
            if (navigatedPages.Contains(page))
            {
                return;
            }
            var view = CreateProgressOverlay();
            grid.Add(view);
            // The overlay is the grid's last child, so it draws above earlier ones. Max(1, ...)
            // keeps the span valid for grids with no definitions: 3 rows and no columns give
            // RowSpan 3 and ColumnSpan 1.
            Grid.SetRowSpan(view, Math.Max(1, grid.RowDefinitions.Count));
            Grid.SetColumnSpan(view, Math.Max(1, grid.ColumnDefinitions.Count));
            navigatedPages.Add(page);
        }

        /// <summary>
        /// Returns null for a null page or for one never recorded by AddProgressOverlay.
        /// </summary>
        internal static Grid GetPageGrid(Page page)
        {
            if (page == null)
            {
                return null;
            }
            if (!pageGrids.TryGetValue(page, out var grid))
            {
                return null;
            }
            return grid;
        }

        /// <summary>
        /// Detach the current-sweep panel from the shell's waveform box and hand it to the caller, leaving a notice in its place. Null if nothing was showing, or it is already away.
        /// </summary>
        public static View PinjamIsiScope()
        {
            if (currentGrid == null)
            {
                return null;
            }
            View panel = null;
            // Scans from the last child down, so when several children sit in column 1 the most
            // recently added one is taken.
            for (var i = currentGrid.Children.Count - 1; i >= 0; i--)
            {
                if (!(currentGrid.Children[i] is View view) || Grid.GetColumn(view) != 1)
                {
                    continue;
                }
                panel = view;
                break;
            }
            // Once the notice is in column 1 it is the child found, and matching currentView makes
            // a second call return null instead of lending the notice.
            if (panel == null || panel == currentView)
            {
                return null;
            }
            // Only the found panel is removed; the notice then goes to column 1, row 0 and is kept
            // in currentView for the check above.
            currentGrid.Children.Remove(panel);
            currentView = CreateUnavailableView("scope");
            currentGrid.Add(currentView, 1, 0);
            return panel;
        }

        /// <summary>
        /// Put the panel back in the waveform box. False if the shell's box or the panel is missing.
        /// </summary>
        public static bool PulangkanIsiScope(View isi)
        {
            if (currentGrid == null || isi == null)
            {
                return false;
            }
            // Every column-1 child is removed, the notice included. The backward loop keeps
            // RemoveAt from shifting unvisited indices. With children [A col 0, N col 1, B col 1],
            // i = 2 removes B, i = 1 removes N, and i = 0 keeps A.
            for (var i = currentGrid.Children.Count - 1; i >= 0; i--)
            {
                if (currentGrid.Children[i] is View view && Grid.GetColumn(view) == 1)
                {
                    currentGrid.Children.RemoveAt(i);
                }
            }
            // Clearing currentView lets a later PinjamIsiScope lend the panel again. The method
            // returns true for any non-null view, whether or not it is the panel that was taken
            // out.
            currentView = null;
            DetachFromParent(isi);
            currentGrid.Add(isi, 1, 0);
            return true;
        }

        private static void ApplySidebarLayout()
        {
            // The rail shows on every page the shell wraps in it: the scope and the routes its Form
            // also owns (the instruments, inspector, picotool and bootstage).
            var visible = FindForm(currentRoute)?.Rute == ScopeScreen;
            // Column width is 0 when the route's page has no rail, 18 when the rail is collapsed, and
            // 100 otherwise.
            var width = ((!visible) ? 0.0 : (isRailCollapsed ? 18.0 : 100.0));
            // Each RailRows entry is an object array: [0] is the rail view, [1] its
            // ColumnDefinition, and [2] the Grid whose column spacing is set. The casts fail if an
            // entry has a different shape. With the rail visible and collapsed: width 18, entry
            // [3] hidden, arrow "▶", spacing 1.
            for (var i = 0; i < RailRows.Count; i++)
            {
                var row = RailRows[i];
                ((View)row[0]).IsVisible = visible;
                ((ColumnDefinition)row[1]).Width = new GridLength(width);
                // Rows may be shorter than 5 entries. Index 3 is an optional view that shows only
                // while the rail is not collapsed, and index 4 is an optional arrow label.
                if (row.Length > 3 && row[3] is View view && view != null)
                {
                    view.IsVisible = visible && !isRailCollapsed;
                }
                if (row.Length > 4 && row[4] is Label label && label != null)
                {
                    label.Text = (isRailCollapsed ? "▶" : "◀");
                }
                ((Grid)row[2]).ColumnSpacing = ((!visible) ? 0 : 1);
            }
        }

        /// <summary>The blocking overlay shown while a screen is opening: a label and a progress bar on a dark scrim that swallows every tap until it's hidden again.</summary>
        private static View CreateProgressOverlay()
        {
            var label = new Label();
            label.FontSize = 12.0;
            label.FontAttributes = FontAttributes.Bold;
            label.CharacterSpacing = 0.5;
            label.LineBreakMode = LineBreakMode.TailTruncation;
            label.HorizontalTextAlignment = TextAlignment.Center;
            label.HorizontalOptions = LayoutOptions.Center;
            // A new overlay takes the current opening message, so one built during an opening
            // matches those already showing.
            label.Text = (openingMessage ?? "");
            label.TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#F2FFFFFF");
            var progress = new ProgressBar();
            // 0.06 is the floor value the bar is reset to each time, here and in SetProgressState,
            // StartProgressTimer and OnProgressTick.
            progress.Progress = (isOpening ? 0.06 : 0.0);
            progress.WidthRequest = 220.0;
            progress.HorizontalOptions = LayoutOptions.Center;
            progress.ProgressColor = Theme.Current.Accent;
            progress.BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#33FFFFFF");
            var stack = new VerticalStackLayout();
            stack.Spacing = 12.0;
            stack.HorizontalOptions = LayoutOptions.Center;
            stack.VerticalOptions = LayoutOptions.Center;
            stack.Children.Add(label);
            stack.Children.Add(progress);
            var overlay = new Grid();
            // A new overlay is visible only if an opening is already under way.
            overlay.IsVisible = isOpening;
            overlay.BackgroundColor = Microsoft.Maui.Graphics.Color.FromRgba(0.0, 0.0, 0.0, 0.45);
            overlay.Children.Add(stack);
            overlay.GestureRecognizers.Add(new TapGestureRecognizer());
            // The entry order [overlay, label, progress] is what SetProgressState and
            // SetProgressValue rely on when they cast by index. Entries are only ever added to the
            // list.
            ProgressOverlays.Add(new object[]
            {
                overlay,
                label,
                progress
            });
            return overlay;
        }

        /// <summary>
        /// Applies to every registered overlay. When showing, a null message keeps each label's
        /// current text and each bar restarts at 0.06. When hiding, text and bar values are left as
        /// they are.
        /// </summary>
        private static void SetProgressState(bool visible, string message)
        {
            for (var i = 0; i < ProgressOverlays.Count; i++)
            {
                var row = ProgressOverlays[i];
                var overlay = (Grid)row[0];
                var label = (Label)row[1];
                var progress = (ProgressBar)row[2];
                if (visible)
                {
                    if (message != null)
                    {
                        label.Text = message;
                    }
                    progress.Progress = 0.06;
                }
                overlay.IsVisible = visible;
            }
        }

        /// <summary>
        /// Writes the same value to every registered bar, so all overlays move together.
        /// </summary>
        private static void SetProgressValue(double value)
        {
            for (var i = 0; i < ProgressOverlays.Count; i++)
            {
                ((ProgressBar)ProgressOverlays[i][2]).Progress = value;
            }
        }

        /// <summary>
        /// Does nothing without a shell instance or a route, or while another opening is in
        /// progress, so repeated taps cannot restart it. A title of "Rail Check" gives "Opening
        /// Rail Check…". An empty title with route "papan" gives "Opening papan…".
        /// </summary>
        private static void BeginOpening(string route, string title)
        {
            var shell = instance;
            if (shell == null || string.IsNullOrEmpty(route))
            {
                return;
            }
            if (isOpening)
            {
                return;
            }
            isOpening = true;
            isOpeningLoaded = false;
            openingRoute = route;
            openingMessage = "Opening " + (string.IsNullOrEmpty(title) ? route : title) + "…";
            try
            {
                SetProgressState(true, openingMessage);
                // The dispatched second call zeroes timeoutTicks and the bar again, so the
                // 2-second timeout counts from when the dispatcher runs it rather than from this
                // call.
                StartProgressTimer(shell);
                shell.Dispatcher.Dispatch(delegate
                {
                    StartProgressTimer(shell);
                });
            }
            catch (Exception)
            {
                // Resetting on failure keeps isOpening from staying true, which would block every
                // later BeginOpening.
                ResetOpening();
            }
        }

        /// <summary>
        /// Takes effect once per opening. The reported route must contain openingRoute, ignoring
        /// case. With openingRoute "papan", "//main/papan" matches and "//scope" does not. loadedAt
        /// marks the start of the one-second fill.
        /// </summary>
        private static void MarkOpeningLoaded(string route)
        {
            if (!isOpening || isOpeningLoaded)
            {
                return;
            }
            if (!string.IsNullOrEmpty(openingRoute) && (string.IsNullOrEmpty(route) || route.IndexOf(openingRoute, StringComparison.OrdinalIgnoreCase) < 0))
            {
                return;
            }
            isOpeningLoaded = true;
            loadedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// One timer is shared by all openings. It is created on the shell's dispatcher with a 40
        /// ms interval, and its Tick handler is attached only at creation, so it never fires twice
        /// per tick. Each call restarts the timeout count and the bar.
        /// </summary>
        private static void StartProgressTimer(AppShell shell)
        {
            timeoutTicks = 0;
            SetProgressValue(0.06);
            if (progressTimer == null)
            {
                progressTimer = shell.Dispatcher.CreateTimer();
                progressTimer.Interval = TimeSpan.FromMilliseconds(40.0);
                progressTimer.Tick += OnProgressTick;
            }
            if (!progressTimer.IsRunning)
            {
                progressTimer.Start();
            }
        }

        /// <summary>
        /// Runs in two phases. Before loading, it counts ticks: at 50 ticks × 40 ms = 2000 ms it
        /// gives up and hides the overlay. After loading, progress equals the seconds since
        /// loadedAt, floored at 0.06. At 0.5 s the bar shows 0.5, and at 1.0 s it fills and resets.
        /// </summary>
        private static void OnProgressTick(object sender, EventArgs e)
        {
            if (!isOpeningLoaded)
            {
                timeoutTicks++;
                if (timeoutTicks * 40 >= 2000)
                {
                    ResetOpening();
                }
                return;
            }
            var elapsed = (DateTime.UtcNow - loadedAt).TotalMilliseconds / 1000.0;
            if (elapsed >= 1.0)
            {
                SetProgressValue(1.0);
                ResetOpening();
                return;
            }
            SetProgressValue((elapsed < 0.06) ? 0.06 : elapsed);
        }

        /// <summary>
        /// Stops the timer without discarding it, so StartProgressTimer can restart it. Clearing
        /// every field lets the next BeginOpening pass its isOpening check.
        /// </summary>
        private static void ResetOpening()
        {
            if (progressTimer != null && progressTimer.IsRunning)
            {
                progressTimer.Stop();
            }
            SetProgressState(visible: false, (string)null);
            isOpening = false;
            isOpeningLoaded = false;
            openingMessage = null;
            openingRoute = null;
        }

        /// <summary>
        /// Each indicator is recorded in usbIndicatorRows so every copy can be recoloured together. It is
        /// refreshed immediately, so it starts out showing the current link state.
        /// </summary>
        private View CreateUsbIndicator()
        {
            EnsureInitialized();
            var image = new Image();
            image.Aspect = Aspect.Center;
            image.WidthRequest = 20.0;
            image.HeightRequest = 20.0;
            image.InputTransparent = true;
            image.HorizontalOptions = LayoutOptions.Center;
            var label = new Label();
            label.Text = "USB";
            label.FontSize = 8.0;
            label.FontAttributes = FontAttributes.Bold;
            label.CharacterSpacing = 0.5;
            label.LineBreakMode = LineBreakMode.NoWrap;
            label.InputTransparent = true;
            label.HorizontalTextAlignment = TextAlignment.Center;
            var verticalStackLayout = new VerticalStackLayout();
            verticalStackLayout.Spacing = 1.0;
            verticalStackLayout.Padding = new Thickness(0.0, 4.0);
            verticalStackLayout.HorizontalOptions = LayoutOptions.Center;
            verticalStackLayout.VerticalOptions = LayoutOptions.Center;
            verticalStackLayout.Children.Add(image);
            verticalStackLayout.Children.Add(label);
            var border = new Border();
            border.HeightRequest = 40.0;
            border.Padding = new Thickness(0.0);
            border.StrokeThickness = 1.0;
            border.StrokeShape = new RoundRectangle
            {
                CornerRadius = new CornerRadius(4.0)
            };
            border.Content = verticalStackLayout;
            var tapGestureRecognizer = new TapGestureRecognizer();
            // A tap on the indicator goes to the CloseHelpOverlay handler.
            tapGestureRecognizer.Tapped += this.CloseHelpOverlay;
            border.GestureRecognizers.Add(tapGestureRecognizer);
            // The entry order [border, image, label] matches the casts in RefreshUsbIndicators.
            usbIndicatorRows.Add(new object[]
            {
                border,
                image,
                label
            });
            RefreshUsbIndicators();
            return border;
        }

        /// <summary>
        /// Colours are worked out once and applied to every indicator. Not connected: ControlQuiet
        /// fill, SurfaceStroke border, TextSecondary text, "USB". Connected with SesiAlatSiap:
        /// Accent fill, AccentStroke border, PageBg text, "LINK". Connected without it: WarnAccent
        /// fill and border, PageBg text, "AUTH".
        /// </summary>
        private void RefreshUsbIndicators()
        {
            if (usbIndicatorRows.Count == 0)
            {
                return;
            }
            var connected = AlatTersambung;
            var sesiAlatSiap = SesiAlatSiap;
            var fillColor = ((!connected) ? Theme.Current.ControlQuiet : (sesiAlatSiap ? Theme.Current.Accent : Theme.Current.WarnAccent));
            var textColor = (connected ? Theme.Current.PageBg : Theme.Current.TextSecondary);
            var strokeColor = ((!connected) ? Theme.Current.SurfaceStroke : (sesiAlatSiap ? Theme.Current.AccentStroke : Theme.Current.WarnAccent));
            for (var i = 0; i < usbIndicatorRows.Count; i++)
            {
                var row = usbIndicatorRows[i];
                var border = (Border)row[0];
                var image = (Image)row[1];
                var label = (Label)row[2];
                border.BackgroundColor = fillColor;
                border.Stroke = strokeColor;
                label.TextColor = textColor;
                label.Text = (connected ? (sesiAlatSiap ? "LINK" : "AUTH") : "USB");
                // A new icon source is built each time because its colour has to follow textColor.
                image.Source = new FontImageSource
                {
                    FontFamily = "FluentUI",
                    Glyph = "\uEDD0",
                    Size = 20.0,
                    Color = textColor
                };
            }
        }

        /// <summary>
        /// Each Ensure method registers its page the first time only. The flag is set after
        /// RegisterPage returns, so a throwing registration leaves it false and a later call tries
        /// again.
        /// </summary>
        private void EnsureEducationPage()
        {
            if (!educationPageAdded)
            {
                RegisterPage(new Valrorio.Lite.App.Pages.EdukasiPage(), "Education & Tutorial", "Education", "Edu", "edukasi", CreateIcon("\ue6e7"), Bahasa.Translate("Education & Tutorial — materi belajar"));
                educationPageAdded = true;
            }
        }

        private void EnsureKamusPage()
        {
            if (!kamusPageAdded)
            {
                RegisterPage(new Valrorio.Lite.App.Pages.KamusNetnamePage(), "Kamus Netname", "Kamus\nNetname", "KAMUS", "kamusnetname", CreateIcon("\ue18a"), Bahasa.Translate("Kamus Netname — arti netname, gejala, dan langkah ukurnya"));
                kamusPageAdded = true;
            }
        }

        private void EnsureBoardPage()
        {
            if (!boardPageAdded)
            {
                RegisterPage(Pages.PohonRailPage.Boardview(), "Board Analysis", "Board\nAnalysis", "Board", "papan", CreateIcon("\ue15e"), Bahasa.Translate("Boardview — pilih tipe, lalu ketuk pad di papan untuk mengukurnya"));
                boardPageAdded = true;
            }
        }

        private void EnsureCellularPage()
        {
            if (!cellularPageAdded)
            {
                RegisterPage(new Valrorio.Lite.App.Pages.CellularAnalysisPage(), "Cellular Analysis", "Cellular", "Cell", "cellular", CreateIcon("\uf272"), Bahasa.Translate("Cellular Analysis — sedang disiapkan"));
                cellularPageAdded = true;
            }
        }

        private void EnsurePinPage()
        {
            if (!pinPageAdded)
            {
                RegisterPage(new Valrorio.Lite.App.Pages.PinIcPage(), "IC Pin", "IC\nPin", "Pin", "pinic", CreateIcon("\uf35c"), Bahasa.Translate("IC Pin — pin dan nilai dioda per tipe IC"));
                pinPageAdded = true;
            }
        }

        private void EnsureBootPage()
        {
            if (!bootPageAdded)
            {
                // GetRequiredService throws if the page type is not registered; the exception
                // passes out of this method and leaves the flag unset.
                RegisterPage(services.GetRequiredService<Valrorio.Lite.App.Pages.PetaBootPage>(), "Boot Sequence Map", "Boot\nMap", "Boot", "syaratboot", CreateIcon("\ue639"), Bahasa.Translate("Power & Boot Sequence Map — syarat kerja SoC sampai boot, dari kamus netname"));
                bootPageAdded = true;
            }
        }

        private void EnsureExplorationPage()
        {
            if (!explorationPageAdded)
            {
                RegisterPage(Pages.PohonRailPage.Eksplorasi(), "Board Exploration", "Board\nExplore", "Explore", "troubleshoot", CreateIcon("\uf2ca"), Bahasa.Translate("Board Exploration — Current Analyzer, Diagnosis, Power Sequence Flow"));
                explorationPageAdded = true;
            }
        }

        private void EnsureElearningPage()
        {
            if (!elearningPageAdded)
            {
                // The E-Learning page is built right here: a short message and a MENU button that
                // reopens the flyout.
                var verticalStackLayout = new VerticalStackLayout();
                verticalStackLayout.Spacing = 10.0;
                verticalStackLayout.HorizontalOptions = LayoutOptions.Center;
                verticalStackLayout.VerticalOptions = LayoutOptions.Center;
                verticalStackLayout.Children.Add(new Label
                {
                    Text = Bahasa.Translate("E-Learning segera hadir."),
                    TextColor = Theme.Current.TextSecondary,
                    FontSize = 16.0,
                    HorizontalTextAlignment = TextAlignment.Center
                });
                verticalStackLayout.Children.Add(CreateMenuButton());
                var contentPage = new ContentPage();
                contentPage.BackgroundColor = Theme.Current.PageBg;
                contentPage.Content = verticalStackLayout;
                RegisterPage(contentPage, "E-LEARNING", "E-LEARNING", "E-LEARNING", "elearning", CreateIcon("\ue6e7"), Bahasa.Translate("Materi belajar teknisi"));
                elearningPageAdded = true;
            }
        }

        private void EnsureRailPage()
        {
            if (!railPageAdded)
            {
                // The rail page comes from the service container rather than being constructed
                // here, unlike most of the other pages.
                var required = services.GetRequiredService<Valrorio.Lite.App.Pages.PohonRailPage>();
                RegisterPage(required, "Rail Check", "Rail\nCheck", "Rail", "pohonrail", CreateIcon("\ue639"), "Rail Check — the 34 rail items by stage, and what has been measured");
                railPageAdded = true;
            }
        }

        /// <summary>
        /// Exposes the same Screens array that FindForm searches, in the same order.
        /// </summary>
        public static IReadOnlyList<Form> DaftarForm => Screens;

        /// <summary>
        /// Returns the first form, in Screens order, whose Rute or any non-empty RuteLain entry
        /// appears anywhere in route, ignoring case. Matching by containment means an earlier form
        /// with a short route wins over a later one whose route also appears in the string.
        /// </summary>
        private static Form FindForm(string route)
        {
            if (string.IsNullOrEmpty(route))
            {
                return null;
            }
            for (var i = 0; i < Screens.Length; i++)
            {
                if (route.IndexOf(Screens[i].Rute, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return Screens[i];
                }
                var otherRoutes = Screens[i].RuteLain;
                if (otherRoutes != null)
                {
                    for (var j = 0; j < otherRoutes.Length; j++)
                    {
                        if (!string.IsNullOrEmpty(otherRoutes[j]) && route.IndexOf(otherRoutes[j], StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return Screens[i];
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns early when no form matches. Otherwise it registers the form's page on first use,
        /// by exact ordinal comparison of Rute, then builds the flyout for PakaiRel forms, reorders
        /// the items and updates the placeholder for the original route.
        /// </summary>
        private void NavigateTo(string route)
        {
            var form = FindForm(route);
            if (form == null)
            {
                return;
            }
            // "pohonrail" is tested before PakaiRel, so the rail form goes to EnsureRailPage even
            // if PakaiRel is set.
            if (string.Equals(form.Rute, "pohonrail", StringComparison.Ordinal))
            {
                EnsureRailPage();
            }
            else if (form.PakaiRel)
            {
                RegisterFaultPages();
            }
            else if (string.Equals(form.Rute, "pustakaskema", StringComparison.Ordinal))
            {
                RegisterSchematicsPage();
            }
            else if (string.Equals(form.Rute, "officialbook", StringComparison.Ordinal))
            {
                RegisterOfficialBookPage();
            }
            else if (string.Equals(form.Rute, "scope", StringComparison.Ordinal))
            {
                // The scope route registers no page here; it goes to OnRouteChanged.
                OnRouteChanged(route);
            }
            else if (string.Equals(form.Rute, "edukasi", StringComparison.Ordinal))
            {
                EnsureEducationPage();
            }
            else if (string.Equals(form.Rute, "detailhp", StringComparison.Ordinal))
            {
                this.RegisterDetailHpPage();
            }
            else if (string.Equals(form.Rute, "papan", StringComparison.Ordinal))
            {
                EnsureBoardPage();
            }
            else if (string.Equals(form.Rute, "cellular", StringComparison.Ordinal))
            {
                EnsureCellularPage();
            }
            else if (string.Equals(form.Rute, "pinic", StringComparison.Ordinal))
            {
                EnsurePinPage();
            }
            else if (string.Equals(form.Rute, "syaratboot", StringComparison.Ordinal))
            {
                EnsureBootPage();
            }
            else if (string.Equals(form.Rute, "troubleshoot", StringComparison.Ordinal))
            {
                EnsureExplorationPage();
            }
            else if (string.Equals(form.Rute, "elearning", StringComparison.Ordinal))
            {
                EnsureElearningPage();
            }
            else
            {
                // A Rute that matches none of the above and is not "kamusnetname" leaves without
                // reordering or updating the placeholder.
                if (!string.Equals(form.Rute, "kamusnetname", StringComparison.Ordinal))
                {
                    return;
                }
                EnsureKamusPage();
            }
            if (form.PakaiRel)
            {
                EnsureFlyout();
            }
            // PakaiRel forms move only the two fixed items; other forms move their own route to
            // the front of them.
            if (form.PakaiRel)
            {
                ReorderItems(new string[] { "blokdiagram", "boardview" });
            }
            else
            {
                ReorderItems(new string[] { form.Rute, "blokdiagram", "boardview" });
            }
            UpdatePlaceholder(route);
        }

        /// <summary>
        /// The sidebar is built only while FlyoutContent is null. The three refresh calls then run
        /// once, after it exists, so they fill a sidebar that is already in place.
        /// </summary>
        private void EnsureFlyout()
        {
            if (base.FlyoutContent == null)
            {
                base.FlyoutContent = BuildSidebar();
                RefreshSelectorLabels();
                UpdateRail();
                RefreshFaultMappingTiles();
            }
        }

        /// <summary>
        /// The click sets flyout behaviour to Flyout before presenting it, so the menu can open on
        /// pages that had another behaviour. Exceptions from presenting or from
        /// UpdateActivationPanel are caught and the click ends quietly.
        /// </summary>
        private View CreateMenuButton()
        {
            var button = new Button();
            button.Text = "◀  MENU";
            button.FontSize = 11.0;
            button.FontAttributes = FontAttributes.Bold;
            button.CharacterSpacing = 0.5;
            button.HeightRequest = 34.0;
            button.Margin = new Thickness(6.0, 10.0, 6.0, 10.0);
            button.CornerRadius = 4;
            button.BackgroundColor = Theme.Current.ControlQuiet;
            button.TextColor = Theme.Current.TextSecondary;
            button.Clicked += delegate
            {
                Shell.SetFlyoutBehavior(this, FlyoutBehavior.Flyout);
                try
                {
                    FlyoutIsPresented = true;
                    UpdateActivationPanel();
                }
                catch (Exception)
                {
                }
            };
            return button;
        }
    }
}
