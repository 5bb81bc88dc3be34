/*
 * Drives the side panels around the board view. It decides which grid columns and panels appear
 * from the layout flags, the selected board and the compact toggle. It also builds the content
 * panel, which holds a chip strip, three block-map source buttons and a diagram host with a
 * loading overlay. It keeps a short list of open pages, each of whose sections owns a chip and may
 * own a WebView. UpdatePanelState is the main decision path: it calls HideAllPanels,
 * ApplyPanelLayout and SetSchematicVisible before starting any load. Those layout methods return
 * early while the grids are null, so the builders must run first.
 */
using System;
using System.Runtime.InteropServices;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;

namespace Valrorio.Lite.App.Pages;

public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    /// <summary>
    /// Win32 entry point for changing a window's long-pointer attribute; SetLastError = true lets a
    /// caller read the failure code through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    /// <summary>
    /// Renders the Power &amp; Boot diagram into infoWebView as generated HTML. It loads the boot
    /// map, builds a "Brand Series" title and translates the current analysis state into a
    /// highlight. It then renders either BuildPage or a translated error page. currentPath becomes
    /// "Brand/Series" only when both the map and a board exist; otherwise it is empty.
    /// </summary>
    private void UpdatePowerBootView()
    {
        if (this.infoWebView == null)
        {
            return;
        }
        PetaBoot.Hasil result = this.LoadPetaBoot();
        BoardInfo board = this.selectedBoard;
        // Trim removes the joining space when one part is empty, e.g. Brand "X" with Series ""
        // gives "X".
        string title = board != null ? (board.Brand + " " + board.Series).Trim() : "";
        PetaBoot.Sorotan highlight = null;
        // A failure while computing the highlight is swallowed, so the diagram still renders, just
        // without a highlight.
        try
        {
            if (result != null)
            {
                highlight = PetaBoot.Terjemahkan(result, HasilAnalisa.Keadaan);
            }
        }
        catch (Exception)
        {
            highlight = null;
        }
        string html = result != null
            ? global::PmicDiagram.BoardviewPage.BuildPage(result, title, highlight)
            : global::PmicDiagram.BoardviewPage.ErrorPage(Bahasa.Translate("Tipe ini belum punya data Power & Boot (.pmic.json)."));
        this.currentPath = result != null && board != null ? board.Brand + "/" + board.Series : "";
        this.infoWebView.Source = new HtmlWebViewSource { Html = html };
    }

    /// <summary>
    /// Queues ShowSummary on the UI thread, so the event may be raised from any thread.
    /// </summary>
    private void OnRefreshRequested(object sender, EventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(this.ShowSummary);
    }

    /// <summary>
    /// Sizes the three grid columns and switches panels for the current mode. In wide layout with
    /// activeMode 2 the stage column is a fixed 260 and the schematic column collapses. Otherwise
    /// content and schematic split the star width as 1 - detailScale and detailScale, e.g. 0.4
    /// gives 0.6* and 0.4*. The rail margin follows the stage width.
    /// </summary>
    private void ApplyPanelLayout()
    {
        if (this.boardSchematicGrid == null)
        {
            return;
        }
        bool showDetail = this.HasWideLayout() && this.activeMode == 2;
        bool showBlockMap = this.HasWideLayout() && this.activeMode == 3;
        // A detached panel skips all column sizing: only content versus block map visibility is
        // switched, and then the tree and window title are refreshed.
        if (this.PanelDilepas)
        {
            this.contentPanelGrid.IsVisible = !showBlockMap;
            if (this.blockMapGrid != null)
            {
                this.blockMapGrid.IsVisible = showBlockMap;
            }
            this.LayoutTree();
            this.UpdateWindowTitle();
            return;
        }
        if (showDetail)
        {
            this.stageColumn.Width = new GridLength(260);
            this.contentColumn.Width = new GridLength(1, GridUnitType.Star);
            this.schematicColumn.Width = new GridLength(0);
        }
        else
        {
            this.stageColumn.Width = new GridLength(0);
            this.contentColumn.Width = new GridLength(1 - this.detailScale, GridUnitType.Star);
            this.schematicColumn.Width = new GridLength(this.detailScale, GridUnitType.Star);
        }
        this.UpdateRailMargin(showDetail ? 260 : 0);
        this.boardDivider.IsVisible = !showDetail;
        this.contentPanelGrid.IsVisible = !showDetail && !showBlockMap;
        if (this.stagePanelGrid != null)
        {
            this.stagePanelGrid.IsVisible = showDetail;
        }
        if (this.blockMapGrid != null)
        {
            this.blockMapGrid.IsVisible = showBlockMap;
        }
    }

    /// <summary>
    /// Collapses the stage and schematic columns and hides every side panel, but leaves the content
    /// column width unchanged. The final SetSchematicVisible(false) also clears isSearchVisible and
    /// reruns the visibility refreshes.
    /// </summary>
    private void HideAllPanels()
    {
        if (this.boardSchematicGrid == null)
        {
            return;
        }
        this.stageColumn.Width = new GridLength(0);
        this.schematicColumn.Width = new GridLength(0);
        this.UpdateRailMargin(0);
        this.boardDivider.IsVisible = false;
        this.contentPanelGrid.IsVisible = false;
        if (this.stagePanelGrid != null)
        {
            this.stagePanelGrid.IsVisible = false;
        }
        if (this.blockMapGrid != null)
        {
            this.blockMapGrid.IsVisible = false;
        }
        this.UpdateWindowTitle();
        this.SetSchematicVisible(false);
    }

    /// <summary>
    /// True only in viewMode 3 with MlAktif, the same condition SetSchematicVisible and
    /// UpdateSchematicToggle treat as layer mode.
    /// </summary>
    private bool CanShowSchematic()
    {
        return this.viewMode == 3 && this.MlAktif;
    }

    /// <summary>
    /// Wide layout depends on allowBoardview alone, so every HasWideLayout check below follows that
    /// flag.
    /// </summary>
    private bool HasWideLayout()
    {
        return this.allowBoardview;
    }

    /// <summary>
    /// The block map needs boardview, a non-compact state and activeMode 2 together.
    /// </summary>
    private bool CanShowBlockMap()
    {
        return this.allowBoardview && !this.isCompactMode && this.activeMode == 2;
    }

    /// <summary>
    /// Filters which sections get a chip in the pinned strip. Outside wide layout every section
    /// shows. In wide layout busy sections, such as those from AddBlockMapItem, are always hidden,
    /// and the others show only when activeMode is 1.
    /// </summary>
    private bool IsItemVisible(MapItem item)
    {
        if (!this.HasWideLayout())
        {
            return true;
        }
        if (item.IsBusy)
        {
            return false;
        }
        return this.activeMode == 1;
    }

    /// <summary>
    /// Chooses the section to activate. A null or empty entry gives null, and outside wide layout
    /// the first section is returned. In wide layout mode 0 wants the first busy section and any
    /// other mode the first non-busy one. For example, sections [file, block] in mode 0 give block.
    /// If nothing matches, the first section is the fallback.
    /// </summary>
    private MapItem PickDefaultItem(LoadEntry entry)
    {
        if (entry == null || entry.Sections.Count == 0)
        {
            return null;
        }
        if (!this.HasWideLayout())
        {
            return entry.Sections[0];
        }
        for (int i = 0; i < entry.Sections.Count; i++)
        {
            if (this.activeMode == 0 ? entry.Sections[i].IsBusy : !entry.Sections[i].IsBusy)
            {
                return entry.Sections[i];
            }
        }
        return entry.Sections[0];
    }

    /// <summary>
    /// Refills the chip strip from activePage with only the sections that pass IsItemVisible. The
    /// scroller is hidden when none qualify, so no empty bar is left.
    /// </summary>
    private void RebuildPinnedItems()
    {
        if (this.detailStack == null || this.activePage == null)
        {
            return;
        }
        this.detailStack.Clear();
        int shown = 0;
        for (int i = 0; i < this.activePage.Sections.Count; i++)
        {
            if (this.IsItemVisible(this.activePage.Sections[i]))
            {
                this.detailStack.Add(this.activePage.Sections[i].SectionBorder);
                shown++;
            }
        }
        if (this.pinnedScroller != null)
        {
            this.pinnedScroller.IsVisible = shown > 0;
        }
    }

    /// <summary>
    /// Builds the toolbar holding the schematic toggle: a star row with the bar above a 1-unit row
    /// holding a divider line. The button starts hidden, and SetSchematicVisible decides later
    /// whether it appears. UpdateSchematicToggle runs here once so the text and colors match
    /// isCompactMode from the start.
    /// </summary>
    private View BuildSchematicToggle()
    {
        this.schematicToggle = new Button
        {
            HeightRequest = 32,
            MinimumWidthRequest = 38,
            Padding = new Thickness(10, 0),
            CornerRadius = 6,
            BorderColor = Theme.Current.SurfaceStroke,
            BorderWidth = 1,
            Margin = new Thickness(0, 2, 0, 2),
            VerticalOptions = LayoutOptions.Start,
            FontSize = 12,
            ImageSource = new FontImageSource { FontFamily = "FluentUI", Glyph = "\uF3AD", Size = 16 },
            ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 6),
            IsVisible = false,
        };
        ToolTipProperties.SetText(this.schematicToggle, Bahasa.Translate("Tampilkan atau sembunyikan skema di sebelah papan"));
        this.schematicToggle.Clicked += this.OnSchematicToggleClicked;
        this.UpdateSchematicToggle();
        var bar = new Grid
        {
            BackgroundColor = Theme.Current.Surface,
            Padding = new Thickness(0, 5, 8, 5),
        };
        bar.Add(this.schematicToggle);
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.RowDefinitions.Add(new RowDefinition(new GridLength(1)));
        root.Add(bar, 0, 0);
        root.Add(new BoxView { Color = Theme.Current.SurfaceStroke }, 0, 1);
        return root;
    }

    /// <summary>
    /// Records the requested visibility in isSearchVisible, which UpdateSchematicToggle reuses
    /// later. The toggle appears only when visible is true, layer mode is off and allowBoardview is
    /// false. In layer mode with a board that has a LayerView, the handle state follows visible
    /// instead.
    /// </summary>
    private void SetSchematicVisible(bool visible)
    {
        this.isSearchVisible = visible;
        bool layerMode = this.viewMode == 3 && this.MlAktif;
        if (this.schematicToggle != null)
        {
            this.schematicToggle.IsVisible = visible && !layerMode && !this.allowBoardview;
        }
        if (layerMode && this.selectedBoard != null && this.selectedBoard.LayerView != null)
        {
            this.ApplyHandleState(visible);
        }
        this.UpdateVisibility();
        this.RefreshPanelVisibility();
    }

    /// <summary>
    /// Styles the toggle from isCompactMode. When not compact, the button reads "Hide Schematic" in
    /// accent and selected colors; when compact, it reads "Show Schematic" in secondary colors. In
    /// layer mode it reapplies the handle state from the last isSearchVisible.
    /// </summary>
    private void UpdateSchematicToggle()
    {
        if (this.schematicToggle == null)
        {
            return;
        }
        bool shown = !this.isCompactMode;
        Color color = shown ? Theme.Current.Accent : Theme.Current.TextSecondary;
        this.schematicToggle.Text = shown ? "Hide Schematic" : "Show Schematic";
        this.schematicToggle.BackgroundColor = shown ? Theme.Current.Selected : Theme.Current.Control;
        this.schematicToggle.TextColor = color;
        // Only a FontImageSource carries a color, so the pattern match skips tinting for any other
        // image source.
        if (this.schematicToggle.ImageSource is FontImageSource icon)
        {
            icon.Color = color;
        }
        if (this.viewMode == 3 && this.MlAktif && this.selectedBoard != null && this.selectedBoard.LayerView != null)
        {
            this.ApplyHandleState(this.isSearchVisible);
        }
        this.UpdateVisibility();
    }

    /// <summary>
    /// Flips compact mode, restyles the toggle and recomputes the panels. When leaving compact mode
    /// with a remembered net, it shows that net in the diagram again without awaiting the call.
    /// </summary>
    private void OnSchematicToggleClicked(object sender, EventArgs e)
    {
        this.isCompactMode = !this.isCompactMode;
        this.UpdateSchematicToggle();
        this.RefreshLayoutState();
        if (!this.isCompactMode && this.netRef != null && !string.IsNullOrEmpty(this.netRef.Net))
        {
            this.ShowNetInDiagramAsync(this.netRef.Net, this.netRef.Komponen);
        }
    }

    /// <summary>
    /// Attaches pointer handlers to the WinUI element behind view, at most once per page.
    /// isPointerHooked is set only after the native surface is found. A call made before the
    /// handler exists therefore does nothing and can be repeated later.
    /// </summary>
    private void HookPointerEvents(View view)
    {
        var state = new PointerHookState { Owner = this };
        if (this.isPointerHooked)
        {
            return;
        }
        state.Surface = view.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
        if (state.Surface == null)
        {
            return;
        }
        this.isPointerHooked = true;
        state.dragging = false;
        state.Surface.PointerPressed += state.OnPointerPressed;
        state.Surface.PointerMoved += state.OnPointerMoved;
        state.Surface.PointerReleased += state.OnPointerReleased;
        state.Surface.PointerCaptureLost += state.OnPointerCanceled;
    }

    /// <summary>
    /// Recomputes the panels; for a detached panel it also refreshes all content, since
    /// ApplyPanelLayout only toggles visibility in that case.
    /// </summary>
    private void RefreshLayoutState()
    {
        this.UpdatePanelState();
        if (this.PanelDilepas)
        {
            this.RefreshAll();
        }
    }

    /// <summary>
    /// Decides what the side panels show, checking in this order: wide layout in mode 2, wide
    /// layout in mode 3, wide layout in mode 0 for a version 1 board without a schematic file, then
    /// the general case. A missing board or empty series hides everything. Compact mode hides the
    /// panels but still calls SetSchematicVisible(true). Otherwise the branch lays out, shows and
    /// starts its load: a tree rebuild, an unawaited RefreshAsync, or a schematic load.
    /// </summary>
    private void UpdatePanelState()
    {
        if (this.boardSchematicGrid == null)
        {
            return;
        }
        BoardInfo board = this.selectedBoard;
        if (this.HasWideLayout() && this.activeMode == 2)
        {
            if (board == null || board.Series.Length == 0)
            {
                this.HideAllPanels();
                return;
            }
            if (this.isCompactMode)
            {
                this.HideAllPanels();
                this.SetSchematicVisible(true);
                return;
            }
            this.SetSchematicVisible(true);
            this.RebuildTree();
            return;
        }
        if (this.HasWideLayout() && this.activeMode == 3)
        {
            if (board == null || board.Series.Length == 0)
            {
                this.HideAllPanels();
                return;
            }
            if (this.isCompactMode)
            {
                this.HideAllPanels();
                this.SetSchematicVisible(true);
                return;
            }
            this.SetSchematicVisible(true);
            this.RefreshAsync();
            return;
        }
        if (this.HasWideLayout() && this.activeMode == 0 && board != null && board.Version == 1 && board.Series.Length > 0 && !this.HasSchematicFile())
        {
            if (this.isCompactMode)
            {
                this.HideAllPanels();
                this.SetSchematicVisible(true);
                return;
            }
            this.ApplyPanelLayout();
            this.SetSchematicVisible(true);
            this.LoadSelectedSchematics();
            return;
        }
        // The general path accepts version 1 boards, and version 3 boards whose brand and series
        // match a catalog type; every other board hides the panels.
        bool matchedType = board != null && board.Version == 3 && KatalogPapan.SamakanTipe(board.Brand, board.Series).Length > 0;
        if (board == null || (board.Version != 1 && !matchedType) || board.Series.Length == 0)
        {
            this.HideAllPanels();
            return;
        }
        // Cache key for loadFlags, e.g. Brand "A" and Series "B" give "A/B".
        string key = board.Brand + "/" + board.Series;
        bool hasSchematics;
        // For an open board the live schematic list is counted and the result is cached. For a
        // closed board a cached answer is reused, and only on a cache miss is the catalog asked
        // for a "SchematicsFiles" tree; that answer is not stored.
        if (this.IsBoardOpen(board.Brand, board.Series))
        {
            hasSchematics = SumberKonten.DaftarSkema().Count > 0;
            this.loadFlags[key] = hasSchematics;
        }
        else if (!this.loadFlags.TryGetValue(key, out hasSchematics))
        {
            hasSchematics = KatalogPapan.PunyaPohon(board.Brand, board.Series, "SchematicsFiles");
        }
        if (!hasSchematics)
        {
            this.HideAllPanels();
            return;
        }
        if (this.isCompactMode)
        {
            this.HideAllPanels();
            this.SetSchematicVisible(true);
            return;
        }
        this.ApplyPanelLayout();
        this.SetSchematicVisible(true);
        if (this.HasWideLayout() && this.activeMode == 2)
        {
            this.RebuildStages();
            return;
        }
        this.LoadSelectedSchematics();
    }

    /// <summary>
    /// Builds the content panel in three rows: row 0 holds the chip strip, row 1 the source
    /// buttons, and row 2 the diagram host. The loading overlay goes into the same cell after the
    /// host, so it draws on top of it. The fields assigned here are the ones other methods
    /// null-check.
    /// </summary>
    private View BuildContentPanel()
    {
        this.detailStack = new HorizontalStackLayout
        {
            Spacing = 3,
            Padding = new Thickness(6, 4),
        };
        this.pinnedScroller = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = this.detailStack,
            BackgroundColor = Theme.Current.ControlQuiet,
        };
        this.diagramHostGrid = new Grid
        {
            BackgroundColor = Theme.Current.PageBg,
            IsClippedToBounds = true,
        };
        this.loadingProgress = new ProgressBar
        {
            ProgressColor = Theme.Current.Accent,
            HeightRequest = 3,
            WidthRequest = 260,
        };
        this.loadingMessageLabel = new Label
        {
            FontSize = 11,
            TextColor = Theme.Current.TextMuted,
            HorizontalTextAlignment = TextAlignment.Center,
        };
        this.loadingIndicator = new ActivityIndicator
        {
            IsRunning = true,
            Color = Theme.Current.Accent,
            HeightRequest = 28,
            WidthRequest = 28,
            HorizontalOptions = LayoutOptions.Center,
        };
        var loadingStack = new VerticalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        loadingStack.Add(this.loadingIndicator);
        loadingStack.Add(this.loadingMessageLabel);
        loadingStack.Add(this.loadingProgress);
        this.loadingGrid = new Grid
        {
            BackgroundColor = Theme.Current.PageBg,
            IsVisible = false,
        };
        this.loadingGrid.Add(loadingStack);
        this.scrollStack = new HorizontalStackLayout
        {
            Spacing = 4,
            Padding = new Thickness(6, 4),
            BackgroundColor = Theme.Current.ControlQuiet,
            IsVisible = false,
        };
        // Each button gets its own handler object holding its index, so a click uses the value
        // copied at creation rather than the loop variable.
        string[] captions = { "Power & SoC", "Transceiver", "UI & Camera" };
        this.chipButtons = new Button[3];
        for (int i = 0; i < 3; i++)
        {
            var handler = new ItemSelectionHandler { Owner = this, Index = i };
            var button = new Button
            {
                Text = captions[i],
                FontSize = 11,
                Padding = new Thickness(10, 3),
                MinimumHeightRequest = 28,
                CornerRadius = 6,
                BorderWidth = 1,
            };
            button.Clicked += handler.OnClicked;
            this.chipButtons[i] = button;
            this.scrollStack.Add(button);
        }
        this.contentPanelGrid = new Grid
        {
            IsClippedToBounds = true,
            IsVisible = false,
        };
        this.contentPanelGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        this.contentPanelGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        this.contentPanelGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        this.contentPanelGrid.Add(this.pinnedScroller, 0, 0);
        this.contentPanelGrid.Add(this.scrollStack, 0, 1);
        this.contentPanelGrid.Add(this.diagramHostGrid, 0, 2);
        this.contentPanelGrid.Add(this.loadingGrid, 0, 2);
        return this.contentPanelGrid;
    }

    /// <summary>
    /// Source buttons appear only while the active section is busy, and only then is their
    /// highlight refreshed.
    /// </summary>
    private void UpdateTabVisibility()
    {
        bool blockTab = this.activePage != null && this.activePage.ActiveSection != null && this.activePage.ActiveSection.IsBusy;
        if (this.scrollStack != null)
        {
            this.scrollStack.IsVisible = blockTab;
        }
        if (blockTab)
        {
            this.UpdateTabHighlight();
        }
    }

    /// <summary>
    /// selected is the RowIndex of a busy active section, or -1 otherwise. With -1, or any index
    /// outside 0..2, no button matches and all three get inactive colors.
    /// </summary>
    private void UpdateTabHighlight()
    {
        if (this.chipButtons == null)
        {
            return;
        }
        int selected = this.activePage != null && this.activePage.ActiveSection != null && this.activePage.ActiveSection.IsBusy
            ? this.activePage.ActiveSection.RowIndex
            : -1;
        for (int i = 0; i < this.chipButtons.Length; i++)
        {
            bool active = i == selected;
            this.chipButtons[i].BackgroundColor = active ? Theme.Current.AccentSurface : Theme.Current.Control;
            this.chipButtons[i].TextColor = active ? Theme.Current.AccentText : Theme.Current.TextMuted;
            this.chipButtons[i].BorderColor = active ? Theme.Current.Accent : Theme.Current.SurfaceStroke;
        }
    }

    /// <summary>
    /// Switches the block map to source index after syncing the tab selection; non-busy sections
    /// are ignored. Choosing the current index of an expanded section only restyles the buttons.
    /// Otherwise it stores the index, shows the overlay and loads the report HTML, or the
    /// placeholder page when the report is empty. An exception hides the overlay.
    /// </summary>
    private void SelectSourceTab(int index)
    {
        this.SyncTabSelection(index);
        if (this.activePage == null || this.activePage.ActiveSection == null || !this.activePage.ActiveSection.IsBusy)
        {
            return;
        }
        MapItem item = this.activePage.ActiveSection;
        if (item.RowIndex == index && item.IsExpanded)
        {
            this.UpdateTabHighlight();
            return;
        }
        item.RowIndex = index;
        try
        {
            this.SetLoadingState(true, Bahasa.Translate("Menyiapkan peta blok…"));
            string html = this.BuildTabReport(this.activePage, index);
            item.DiagramView.Source = new HtmlWebViewSource { Html = string.IsNullOrEmpty(html) ? this.BuildBlockMapHtml() : html };
            // Clearing IsVisible means ActivatePage skips RestorePendingSelection for this section
            // until the flag is set again.
            item.IsVisible = false;
        }
        catch (Exception)
        {
            this.SetLoadingState(false, "");
        }
        this.UpdateTabHighlight();
    }

    /// <summary>
    /// Placeholder page styled with the theme's page background and secondary text color, each
    /// converted through ToHexColor.
    /// </summary>
    private string BuildBlockMapHtml()
    {
        return "<html><body style='background:" + ToHexColor(Theme.Current.PageBg)
            + ";color:" + ToHexColor(Theme.Current.TextSecondary)
            + ";font-family:Consolas,monospace;padding:18px;font-size:13px'>"
            + Bahasa.Translate("Tipe ini belum punya data peta blok (.pmic.json).")
            + "</body></html>";
    }

    /// <summary>
    /// Packs the progress values into a ProgressState and applies them on the main thread, so this
    /// method can be called from a worker.
    /// </summary>
    private void ReportPageLoadProgress(double progress, string message)
    {
        var state = new ProgressState { Owner = this, Progress = progress, Message = message };
        MainThread.BeginInvokeOnMainThread(state.Run);
    }

    /// <summary>
    /// Showing the overlay makes the indicator and bar visible, resets the bar to 0 and sets the
    /// message. Hiding it only toggles the grid, so the old message and progress stay until the
    /// next show.
    /// </summary>
    private void SetLoadingState(bool loading, string message)
    {
        if (this.loadingGrid == null)
        {
            return;
        }
        this.loadingGrid.IsVisible = loading;
        if (!loading)
        {
            return;
        }
        if (this.loadingIndicator != null)
        {
            this.loadingIndicator.IsVisible = true;
        }
        if (this.loadingProgress != null)
        {
            this.loadingProgress.IsVisible = true;
            this.loadingProgress.Progress = 0;
        }
        if (this.loadingMessageLabel != null)
        {
            this.loadingMessageLabel.Text = message;
        }
    }

    /// <summary>
    /// False when no content service exists; otherwise the service reports whether the board is
    /// open for the schematic package group.
    /// </summary>
    private bool IsBoardOpen(string brand, string series)
    {
        LayananKonten service = SumberKonten.Layanan;
        return service != null && service.PapanTerbuka(brand, series, KelompokPaket.Skema);
    }

    /// <summary>
    /// Makes entry the active page. In wide layout the current active section is kept unless it is
    /// missing or the wrong kind for the mode: mode 0 needs a busy section, other modes a non-busy
    /// one. In that case PickDefaultItem replaces it, and the new section is loaded if not yet
    /// expanded. The chips and tab styles are then rebuilt.
    /// </summary>
    private void ActivatePage(LoadEntry entry)
    {
        this.activePage = entry;
        if (this.HasWideLayout() && entry.Sections.Count > 0)
        {
            MapItem item = this.PickDefaultItem(entry);
            if (item != null)
            {
                if (entry.ActiveSection == null || (this.activeMode == 0 ? !entry.ActiveSection.IsBusy : entry.ActiveSection.IsBusy))
                {
                    entry.ActiveSection = item;
                    if (!item.IsExpanded)
                    {
                        this.LoadTabAsync(item);
                    }
                }
            }
        }
        this.RebuildPinnedItems();
        // All pages place their WebViews in one host grid, so every view except the active section
        // of this page is hidden.
        for (int g = 0; g < this.groups.Count; g++)
        {
            for (int s = 0; s < this.groups[g].Sections.Count; s++)
            {
                if (this.groups[g].Sections[s].DiagramView != null)
                {
                    this.groups[g].Sections[s].DiagramView.IsVisible = this.groups[g] == entry && this.groups[g].Sections[s] == entry.ActiveSection;
                }
            }
        }
        this.RefreshTabStyles();
        // The overlay is cleared only once the page has sections; an empty page keeps the current
        // loading state.
        if (entry.Sections.Count > 0)
        {
            this.SetLoadingState(false, "");
        }
        if (entry.ActiveSection != null && entry.ActiveSection.IsVisible)
        {
            this.RestorePendingSelection();
        }
    }

    /// <summary>
    /// Keeps at most three pages open, evicting the oldest first but never the active page. When
    /// groups[0] is active, groups[1] is evicted instead. For example, four pages with the first
    /// one active lose the second, leaving three. Each evicted page has its views cleared.
    /// </summary>
    private void TrimOpenPages()
    {
        while (this.groups.Count > 3)
        {
            LoadEntry oldest = this.groups[0];
            if (oldest == this.activePage)
            {
                if (this.groups.Count < 2)
                {
                    break;
                }
                oldest = this.groups[1];
                this.groups.RemoveAt(1);
            }
            else
            {
                this.groups.RemoveAt(0);
            }
            this.ClearPageContent(oldest);
        }
    }

    /// <summary>
    /// Tears down one page's sections. Each WebView's navigation handler is removed before the
    /// source is blanked, so the blanking does not reach OnKataNavigating. A failure while blanking
    /// is ignored so cleanup continues. The view is then removed from the host and the chip from
    /// the strip. Finally the section list and the active section are emptied.
    /// </summary>
    private void ClearPageContent(LoadEntry entry)
    {
        for (int i = 0; i < entry.Sections.Count; i++)
        {
            WebView view = entry.Sections[i].DiagramView;
            if (view != null)
            {
                view.Navigating -= this.OnKataNavigating;
                try
                {
                    view.Source = new HtmlWebViewSource { Html = "" };
                }
                catch (Exception)
                {
                }
                if (this.diagramHostGrid != null)
                {
                    this.diagramHostGrid.Remove(view);
                }
            }
            if (this.detailStack != null && entry.Sections[i].SectionBorder != null)
            {
                this.detailStack.Remove(entry.Sections[i].SectionBorder);
            }
        }
        entry.Sections.Clear();
        entry.ActiveSection = null;
    }

    /// <summary>
    /// Increments pageLoadGeneration, then clears the pages from last to first. The group list and
    /// active page are reset, and both containers are emptied wholesale, including children not
    /// tied to any page.
    /// </summary>
    private void CloseAllPages()
    {
        this.pageLoadGeneration++;
        for (int i = this.groups.Count - 1; i >= 0; i--)
        {
            this.ClearPageContent(this.groups[i]);
        }
        this.groups.Clear();
        this.activePage = null;
        if (this.detailStack != null)
        {
            this.detailStack.Clear();
        }
        if (this.diagramHostGrid != null)
        {
            this.diagramHostGrid.Clear();
        }
    }

    /// <summary>
    /// Adds a section for a file path. Its chip shows the name without folder or ".pdf", and a tap
    /// runs an AsyncItemAction bound to the section. The section is always appended. The chip goes
    /// into the strip at once only for the active page when IsItemVisible allows it; otherwise
    /// RebuildPinnedItems adds it later.
    /// </summary>
    private MapItem AddTextItem(LoadEntry entry, string header)
    {
        var action = new AsyncItemAction { Owner = this, Section = new MapItem() };
        action.Section.HeaderText = header;
        var label = new Label
        {
            Text = GetFileName(header),
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        var border = new Border
        {
            Content = label,
            Padding = new Thickness(11, 5),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += action.OnTapped;
        border.GestureRecognizers.Add(tap);
        action.Section.SectionBorder = border;
        entry.Sections.Add(action.Section);
        if (entry == this.activePage && this.detailStack != null && this.IsItemVisible(action.Section))
        {
            this.detailStack.Add(border);
        }
        return action.Section;
    }

    /// <summary>
    /// Adds the busy block-map section, whose RowIndex starts at activeSource under boardview and
    /// at 0 otherwise. Chip placement follows the same rule as AddTextItem. As a busy section, its
    /// chip is hidden in wide layout.
    /// </summary>
    private MapItem AddBlockMapItem(LoadEntry entry)
    {
        var action = new AsyncPageAction { Owner = this, Section = new MapItem() };
        action.Section.IsBusy = true;
        action.Section.RowIndex = this.allowBoardview ? this.activeSource : 0;
        // A fixed marker header rather than a file path, unlike the headers AddTextItem receives.
        action.Section.HeaderText = "\0blok";
        var label = new Label
        {
            Text = "Phone Architecture",
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        var border = new Border
        {
            Content = label,
            Padding = new Thickness(11, 5),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
        };
        var tap = new TapGestureRecognizer();
        tap.Tapped += action.OnTapped;
        border.GestureRecognizers.Add(tap);
        action.Section.SectionBorder = border;
        entry.Sections.Add(action.Section);
        if (entry == this.activePage && this.detailStack != null && this.IsItemVisible(action.Section))
        {
            this.detailStack.Add(border);
        }
        return action.Section;
    }

    /// <summary>
    /// Strips the folder and a case-insensitive ".pdf", e.g. "a/b/Main.PDF" gives "Main". A path
    /// ending in "/" is kept whole because nothing follows the slash. Null or empty input returns
    /// "".
    /// </summary>
    private static string GetFileName(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }
        int slash = path.LastIndexOf('/');
        string name = slash >= 0 && slash + 1 < path.Length ? path.Substring(slash + 1) : path;
        if (name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(0, name.Length - 4);
        }
        return name;
    }
}
