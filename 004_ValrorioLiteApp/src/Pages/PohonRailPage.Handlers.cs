/*
 * Opens the meter popup, reloads rail data for the selected board, and defines small closure
 * classes that carry captured state into tap, load, navigation and pointer events. Each closure
 * keeps an Owner reference to the page plus captured values; its method writes those values into
 * the page's fields and then calls a page method such as ResolvePanelView. Two pointer-state
 * classes follow a left-button drag on the Windows view of a grid: press captures the pointer, and
 * release, cancel, or a move without the left button ends the drag. ReloadSelectedBoard awaits
 * background work and, after each await, checks the board it captured against selectedBoard, so an
 * older run stops once a newer board has been selected.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using Valrorio.App.Services;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;
using Valrorio.Lite.App.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;

namespace Valrorio.Lite.App.Pages;

public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    /// <summary>
    /// Sets activeIndex to 1 for diode mode and 2 for volt mode, then refreshes rows and popup data
    /// before any page is built. This way the row state already reflects the new mode even if setup
    /// returns early or throws.
    /// </summary>
    private async void OpenMeterPopup(bool isDiodeMode)
    {
        HidePopup();
        SuspendScope();
        activeIndex = isDiodeMode ? 1 : 2;
        RefreshAllRows();
        RefreshPopupData();
        try
        {
            IServiceProvider services = App.Services;
            // When App.Services is null the method returns here, after the earlier HidePopup, so
            // no popup is shown.
            if (services == null)
            {
                return;
            }
            if (infoPanel == null)
            {
                BuildPopup();
            }
            if (isDiodeMode && diodeMeterPage == null)
            {
                // Each meter page is created once and kept in its field. SubscribeContentHeight
                // runs only at creation, so one page instance is never subscribed twice.
                diodeMeterPage = new PasiveMethodPage(services.GetRequiredService<ProbeService>(), services.GetRequiredService<ProbeReferenceCatalog>());
                SubscribeContentHeight(diodeMeterPage);
            }
            if (!isDiodeMode && voltMeterPage == null)
            {
                voltMeterPage = new ActiveMethodPage(services.GetRequiredService<ProbeService>(), services.GetRequiredService<ProbeReferenceCatalog>());
                SubscribeContentHeight(voltMeterPage);
            }
            ContentPage page = isDiodeMode ? diodeMeterPage : voltMeterPage;
            meterPage = page;
            // Takes the page's view and clears page.Content before placing the view in
            // previewContent, so the view is detached from the page before it gets a new parent.
            previewView = page.Content;
            page.Content = null;
            previewContent.Content = previewView;
            previewLabel.Text = isDiodeMode ? "DIODE MODE" : "VOLT METER";
            // Sizes the popup from the page's content height before showing it. NotifyAppearing is
            // then called by hand, because the page is hosted inside the popup rather than
            // navigated to.
            OnContentHeightChanged(page);
            infoPanel.IsVisible = true;
            NotifyAppearing(meterPage);
            StartHoverTimer();
        }
        catch (Exception ex)
        {
            // Any exception from the setup, such as a service that GetRequiredService cannot
            // resolve, is shown in an alert. This keeps it from escaping the async void method.
            await DisplayAlert(Bahasa.Translate("Alat ukur tidak terbuka"), ex.Message, "OK");
        }
    }

    /// <summary>
    /// A null board or an empty Series hides every panel. Otherwise the path is "Brand/Series" and
    /// is compared without regard to case, so "A/X1" and "a/x1" count as already loaded and only
    /// the sidebar is closed.
    /// </summary>
    private async void ReloadSelectedBoard()
    {
        BoardInfo board = selectedBoard;
        if (board == null || board.Series.Length == 0)
        {
            HideAllPanels();
            return;
        }
        ApplyPanelLayout();
        string path = board.Brand + "/" + board.Series;
        if (string.Equals(currentPath, path, StringComparison.OrdinalIgnoreCase))
        {
            ToggleSidebarAsync(false);
            return;
        }
        // ClearRailHighlight runs on the thread pool. ConfigureAwait(true) brings execution back
        // to the captured context for the UI updates that follow.
        await Task.Run(ClearRailHighlight).ConfigureAwait(true);
        if (board != selectedBoard)
        {
            return;
        }
        UpdatePowerBootView();
        // Rail data is loaded only when it is missing, and load exceptions are swallowed. After a
        // load, the reset below runs only if the board is still selected, the layout is wide and
        // activeMode is 3.
        if (!HasRailData(board.Brand, board.Series))
        {
            try
            {
                await LoadPageAsync(board.Brand, board.Series, ReportPageLoadProgress).ConfigureAwait(true);
            }
            catch (Exception)
            {
            }
            if (board != selectedBoard || !HasWideLayout() || activeMode != 3)
            {
                return;
            }
        }
        // Clears currentPath before the states are cleared, so a later call for this same path
        // does not take the already-loaded branch.
        currentPath = null;
        await Task.Run(ClearRailStates).ConfigureAwait(true);
        if (board != selectedBoard)
        {
            return;
        }
        UpdatePowerBootView();
    }

    private sealed partial class CategoryCounter
    {
        /// <summary>
        /// Sorts keys by count from highest to lowest and breaks ties with an ordinal string
        /// compare. With counts a=3 and b=5, Compare("a","b") is 5.CompareTo(3), which is positive,
        /// so b sorts before a.
        /// </summary>
        internal int Compare(string first, string second)
        {
            if (this.Counts[second] == this.Counts[first])
            {
                return string.CompareOrdinal(first, second);
            }
            return this.Counts[second].CompareTo(this.Counts[first]);
        }
    }

    private sealed class SocIndexer
    {
        public object Target;

        internal void Run()
        {
            // Keeps the target in a field so this indexing call can be passed along as a
            // parameterless Run.
            IndeksSoc.Susun(this.Target, SumberKonten.TeksDaftarSoc(), KatalogPapan.JalurPapan());
        }
    }

    private sealed class SelectionResetHandler
    {
        public int Index;
        public PohonRailPage Owner;

        /// <summary>
        /// Sets petaBootCount to the captured index and clears filterNet before the panel is
        /// rebuilt. SelectionClearer does the same work without event arguments.
        /// </summary>
        internal void OnTapped(object sender, TappedEventArgs e)
        {
            this.Owner.petaBootCount = this.Index;
            this.Owner.filterNet = "";
            this.Owner.ResolvePanelView();
        }
    }

    private sealed class ItemToggleHandler
    {
        public PohonRailPage Owner;
        public string Stage;

        internal void OnTapped(object sender, TappedEventArgs e)
        {
            // Remove returns false when the stage is absent, so Add runs only in that case. Each
            // tap therefore flips the stage in or out of expandedStages.
            if (!this.Owner.expandedStages.Remove(this.Stage))
            {
                this.Owner.expandedStages.Add(this.Stage);
            }
            this.Owner.ResolvePanelView();
        }
    }

    private sealed class FilterSelector
    {
        public PohonRailPage Owner;
        public string Filter;

        internal void OnTapped(object sender, TappedEventArgs e)
        {
            // Choosing a filter resets petaBootCount to 0, the mirror of the reset handlers, which
            // keep the index and clear the filter.
            this.Owner.filterNet = this.Filter;
            this.Owner.petaBootCount = 0;
            this.Owner.ResolvePanelView();
        }
    }

    private sealed class SelectionClearer
    {
        public int Index;
        public PohonRailPage Owner;

        internal void Run()
        {
            this.Owner.petaBootCount = this.Index;
            this.Owner.filterNet = "";
            this.Owner.ResolvePanelView();
        }
    }

    private sealed class ActionInvoker
    {
        public Action Callback;

        internal void OnTapped(object sender, TappedEventArgs e)
        {
            this.Callback();
        }
    }

    private sealed class BarsApplier
    {
        public PohonRailPage Owner;
        public List<BarisUkur> Bars;

        internal void Run()
        {
            this.Owner.BuildRowsFromStations(this.Bars);
        }
    }

    private sealed class DividerContext
    {
        public PohonRailPage Owner;
        public Grid Grid;

        internal void OnLoaded(object sender, EventArgs e)
        {
            this.Owner.HookPointerEvents(this.Grid);
        }
    }

    private sealed class ProgressContext
    {
        public PohonRailPage Owner;
        public double Progress;
        public string Message;

        internal void Run()
        {
            // A progress outside 0 to 1, for example -1, leaves the bar unchanged while the
            // message still updates. A null or empty message leaves the label unchanged.
            if (this.Owner.loadingBar != null && this.Progress >= 0d && this.Progress <= 1d)
            {
                this.Owner.loadingBar.Progress = this.Progress;
            }
            if (this.Owner.loadingLabel != null && !string.IsNullOrEmpty(this.Message))
            {
                this.Owner.loadingLabel.Text = this.Message;
            }
        }
    }

    private sealed class PointerHookState
    {
        public bool dragging;
        public Microsoft.UI.Xaml.UIElement Surface;
        public PohonRailPage Owner;

        internal void OnPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Only the left button starts a drag. Capturing the pointer keeps move events coming
            // to the surface even when the cursor leaves it.
            if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            {
                return;
            }
            this.dragging = true;
            this.Surface.CapturePointer(e.Pointer);
        }

        internal void OnPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (!this.dragging || this.Owner.boardSchematicGrid == null)
            {
                return;
            }
            // In wide layout with activeMode 2 each move is ignored, but dragging stays true until
            // release or cancel.
            if (this.Owner.HasWideLayout() && this.Owner.activeMode == 2)
            {
                return;
            }
            if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            {
                this.dragging = false;
                return;
            }
            double gridWidth = this.Owner.boardSchematicGrid.Width;
            // Skips widths of 18 or less, including a negative width from a grid with no width
            // set. This also keeps the division below away from zero.
            if (gridWidth <= 18d)
            {
                return;
            }
            Microsoft.UI.Xaml.UIElement gridElement = this.Owner.boardSchematicGrid.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
            if (gridElement == null)
            {
                return;
            }
            Windows.Foundation.Point point = e.GetCurrentPoint(gridElement).Position;
            // Converts the pointer X into the schematic's share of the width, clamped to
            // 0.15–0.85. At width 1000, X=300 gives 0.7 and X=50 gives 0.95, which is clamped to
            // 0.85. The two star columns get 1−share and share.
            double schematicShare = 1d - point.X / gridWidth;
            if (schematicShare < 0.15)
            {
                schematicShare = 0.15;
            }
            if (schematicShare > 0.85)
            {
                schematicShare = 0.85;
            }
            this.Owner.detailScale = schematicShare;
            this.Owner.contentColumn.Width = new GridLength(1d - this.Owner.detailScale, GridUnitType.Star);
            this.Owner.schematicColumn.Width = new GridLength(this.Owner.detailScale, GridUnitType.Star);
        }

        internal void OnPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            this.dragging = false;
        }

        internal void OnPointerCanceled(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            this.dragging = false;
        }
    }

    private sealed class ItemSelectionHandler
    {
        public int Index;
        public PohonRailPage Owner;

        internal void OnClicked(object sender, EventArgs e)
        {
            this.Owner.SelectSourceTab(this.Index);
        }
    }

    private sealed class ProgressState
    {
        public PohonRailPage Owner;
        public double Progress;
        public string Message;

        internal void Run()
        {
            // Same guard as ProgressContext, but it applies to loadingProgress and
            // loadingMessageLabel.
            if (this.Owner.loadingProgress != null && this.Progress >= 0d && this.Progress <= 1d)
            {
                this.Owner.loadingProgress.Progress = this.Progress;
            }
            if (this.Owner.loadingMessageLabel != null && !string.IsNullOrEmpty(this.Message))
            {
                this.Owner.loadingMessageLabel.Text = this.Message;
            }
        }
    }

    private sealed class AsyncItemAction
    {
        public PohonRailPage Owner;
        public MapItem Section;

        internal async void OnTapped(object sender, TappedEventArgs e)
        {
            // Awaits the tab load inside an async void tap handler, so the tap event does not wait
            // for it to finish.
            await this.Owner.LoadTabAsync(this.Section);
        }
    }

    private sealed class AsyncPageAction
    {
        public PohonRailPage Owner;
        public MapItem Section;

        internal async void OnTapped(object sender, TappedEventArgs e)
        {
            await this.Owner.LoadTabAsync(this.Section);
        }
    }

    private sealed class SchemaLoadContext
    {
        public MapItem Page;
        public PohonRailPage Owner;

        internal void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            // The page becomes visible only if it is expanded. Loading state is cleared and the
            // pending selection restored only when this page is still the active section, so a
            // late navigation from an older tab leaves the current tab's loading state alone.
            if (this.Page.IsExpanded)
            {
                this.Page.IsVisible = true;
            }
            if (this.Owner.activePage != null && this.Owner.activePage.ActiveSection == this.Page)
            {
                this.Owner.SetLoadingState(false, "");
                this.Owner.RestorePendingSelection();
            }
        }
    }

    private sealed class MapLoadContext
    {
        public MapItem Page;
        public PohonRailPage Owner;
        public LoadEntry Session;

        internal void OnNavigated(object sender, WebNavigatedEventArgs e)
        {
            // Unlike SchemaLoadContext, this always makes the page visible. It opens the net tab
            // only when a diagram net or component is waiting.
            this.Page.IsVisible = true;
            if (this.Owner.activePage != null && this.Owner.activePage.ActiveSection == this.Page)
            {
                this.Owner.SetLoadingState(false, "");
                if (!string.IsNullOrEmpty(this.Owner.diagramNet) || !string.IsNullOrEmpty(this.Owner.diagramComponent))
                {
                    this.Owner.OpenNetTabAsync(this.Page, this.Owner.diagramNet, this.Owner.diagramComponent);
                }
            }
        }

        internal string ResolveUrl()
        {
            // Builds the address from the captured session and the page's RowIndex.
            return this.Owner.BuildTabReport(this.Session, this.Page.RowIndex);
        }
    }

    private sealed class KeyTitleOpener
    {
        public PohonRailPage Owner;
        public string Key;
        public string Title;

        internal void Run()
        {
            this.Owner.SelectBoardTarget(this.Key, this.Title);
        }
    }

    private sealed class ItemsApplier
    {
        public PohonRailPage Owner;
        public string Name;
        public IEnumerable<string> Items;

        internal void Run()
        {
            this.Owner.HighlightNets(this.Name, new List<string>(this.Items));
        }
    }

    private sealed class ScrollClosure
    {
        public View Target;
        public PohonRailPage Owner;

        internal void Run()
        {
            try
            {
                // Skips scrolling when the target has been removed from the tree. ScrollToAsync is
                // started but not awaited, and exceptions thrown while starting it are swallowed.
                if (this.Target.Parent == null)
                {
                    return;
                }
                _ = this.Owner.chipScroll.ScrollToAsync(this.Target, ScrollToPosition.MakeVisible, false);
            }
            catch (Exception)
            {
            }
        }
    }

    private sealed class RouteTapHandler
    {
        public PohonRailPage Owner;
        public BoardInfo Route;

        internal void OnTapped(object sender, TappedEventArgs e)
        {
            this.Owner.RemoveHistoryEntry(this.Route);
        }

        internal void OnReselected(object sender, TappedEventArgs e)
        {
            // Tapping an entry other than the current board activates it. Tapping the current
            // board instead tries to load it.
            if (this.Route != this.Owner.selectedBoard)
            {
                this.Owner.ActivateHistoryEntry(this.Route);
                return;
            }
            this.Owner.TryAutoLoadBoard();
        }
    }

    private sealed class BootLoader
    {
        public string Path;
        public string EditPath;

        internal PetaBoot.Hasil Load()
        {
            // A parse that returns null yields null. Otherwise the edits from EditPath are applied
            // and KamusNet.Siap runs before PetaBoot.Susun, so the built result includes the
            // edits.
            BerkasPmic.BoardDocument boc = BerkasPmic.Urai(this.Path);
            if (boc == null)
            {
                return null;
            }
            BerkasPmic.Terap(boc, BerkasPmic.UraiSunting(this.EditPath));
            KamusNet.Siap();
            return PetaBoot.Susun(boc);
        }
    }

    private sealed class GridHeightFitter
    {
        public PohonRailPage Owner;
        public Grid Grid;

        internal void OnLoaded(object sender, EventArgs e)
        {
            // isManifestReady makes the resize happen once. A height of 0 or less is skipped
            // without setting the flag, so a later Loaded event can still try. A grid 500 high
            // gives a manifest row of 200.
            if (this.Owner.isManifestReady || this.Grid.Height <= 0d)
            {
                return;
            }
            this.Owner.isManifestReady = true;
            this.Owner.manifestRow.Height = new GridLength(Math.Round(this.Grid.Height * 0.4));
        }
    }

    private sealed class GridLayoutBinder
    {
        public PohonRailPage Owner;
        public Grid Grid;
        public Grid Content;

        internal void OnLoaded(object sender, EventArgs e)
        {
            this.Owner.HookPointerEvents(this.Grid, this.Content);
        }
    }

    private sealed class PointerDragState
    {
        public bool dragging;
        public Microsoft.UI.Xaml.UIElement Surface;
        public Grid Target;
        public PohonRailPage Owner;

        internal void OnPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            {
                return;
            }
            this.dragging = true;
            this.Surface.CapturePointer(e.Pointer);
        }

        internal void OnPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (!this.dragging)
            {
                return;
            }
            if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
            {
                this.dragging = false;
                return;
            }
            // The vertical counterpart of PointerHookState: it passes the pointer's Y, taken
            // relative to Target, to ResizeSplitter, and skips the width and mode checks.
            Microsoft.UI.Xaml.UIElement targetElement = this.Target.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
            if (targetElement == null)
            {
                return;
            }
            this.Owner.ResizeSplitter(this.Target, e.GetCurrentPoint(targetElement).Position.Y);
        }

        internal void OnPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            this.dragging = false;
        }

        internal void OnPointerCanceled(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            this.dragging = false;
        }
    }
}
