/*
 * Drives the page's diagram area: rebuilding the rail tree for the selected board, opening a
 * section in its own WebView as either a block map or a registered schematic, highlighting a net
 * or component in the open diagram, and switching display modes. The methods share state through
 * fields such as selectedBoard, activePage, activeMode, isCompactMode, diagramNet,
 * diagramComponent and pendingSelection. After each await, the code checks whether the board, page
 * or section it started with is still current, and returns if not, so a slow load cannot overwrite
 * a newer choice. Mode changes pick a default section, load it through LoadTabAsync, then replay
 * the remembered net through ShowNetInDiagramAsync.
 */
using System;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Valrorio.Lite.App.Pages
{
    public sealed partial class PohonRailPage
    {
        // Menyusun ulang pohon rail untuk papan yang dipilih; data guide dimuat bila belum ada.
        async void RebuildTree()
        {
            // Captured locally so that, after each await, comparing against selectedBoard shows
            // whether the user picked another board meanwhile.
            BoardInfo board = selectedBoard;
            if (board == null || board.Series.Length == 0)
            {
                HideAllPanels();
                return;
            }
            ApplyPanelLayout();
            if (IsSubBoardMode())
            {
                RebuildStages();
                return;
            }
            // Cache key; Brand "A" and Series "B12" give "A/B12", and the case-insensitive compare
            // below also matches "a/b12".
            string key = board.Brand + "/" + board.Series;
            if (lastPetaBoot != null && string.Equals(lastBoardKey, key, StringComparison.OrdinalIgnoreCase))
            {
                RebuildStages();
                return;
            }
            if (HasRailData(board.Brand, board.Series))
            {
                SetProgress(true, Bahasa.Translate("Menyusun guide…"));
                // ConfigureAwait(true) resumes on the captured context, so the progress and stage
                // calls that follow run where they started.
                await Task.Run(() => ClearRailSelection()).ConfigureAwait(true);
                SetProgress(false, "");
                if (board != selectedBoard)
                    return;
                RebuildStages();
                return;
            }
            // Stages are built once before the load and again afterwards, so the board shows
            // something while guide data arrives.
            RebuildStages();
            try
            {
                SetProgress(true, "Loading guide data…");
                await LoadPageAsync(board.Brand, board.Series, ReportProgress).ConfigureAwait(true);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs whether the load finished or threw; the empty catch lets the method carry
                // on to the checks below in both cases.
                SetProgress(false, "");
            }
            // Past this point only in wide layout with mode 2 and the same board; otherwise the
            // stages built before the load stay as they are.
            if (board != selectedBoard || !HasWideLayout() || activeMode != 2)
                return;
            // Clearing both fields stops the next call for this key from taking the cached
            // shortcut above.
            lastPetaBoot = null;
            lastBoardKey = null;
            SetProgress(true, Bahasa.Translate("Menyusun guide…"));
            await Task.Run(() => ClearRailFilter()).ConfigureAwait(true);
            SetProgress(false, "");
            if (board != selectedBoard)
                return;
            RebuildStages();
        }

        // Peta blok: dibuka dalam WebView milik bagian, dibuat sekali per bagian.
        async Task OpenGroupTabAsync(LoadEntry block, MapItem item)
        {
            // The context's OnNavigated is attached only when the WebView is first created, so the
            // context from that first call stays bound to the view.
            var context = new MapLoadContext();
            context.Page = item;
            context.Owner = this;
            context.Session = block;
            if (item.DiagramView == null)
            {
                item.DiagramView = new WebView();
                item.DiagramView.Navigated += context.OnNavigated;
                item.DiagramView.Navigating += OnValrorioLinkNavigating;
                diagramHostGrid.Add(item.DiagramView);
            }
            // Only the requested section's view is shown; sections that never got a view are
            // skipped.
            for (int i = 0; i < block.Sections.Count; i++)
            {
                if (block.Sections[i].DiagramView != null)
                    block.Sections[i].DiagramView.IsVisible = block.Sections[i] == item;
            }
            // An already loaded map is not reloaded; a stored net or component, if any, is
            // replayed on it instead.
            if (item.IsExpanded)
            {
                SetLoadingState(false, "");
                if (!string.IsNullOrEmpty(diagramNet) || !string.IsNullOrEmpty(diagramComponent))
                    OpenNetTabAsync(item, diagramNet, diagramComponent);
                return;
            }
            try
            {
                SetLoadingState(true, Bahasa.Translate("Menyiapkan peta blok…"));
                if (!HasRailData(block.GroupKey, block.GroupNote))
                {
                    await LoadPageAsync(block.GroupKey, block.GroupNote, ReportPageLoadProgress).ConfigureAwait(true);
                    // Drops the result if the user switched page or section during the load.
                    if (block != activePage || block.ActiveSection != item)
                        return;
                }
                string html = await Task.Run(() => context.ResolveUrl()).ConfigureAwait(true);
                if (block != activePage || block.ActiveSection != item)
                    return;
                // A null or empty string from ResolveUrl falls back to the built-in block map
                // HTML.
                item.DiagramView.Source = new HtmlWebViewSource { Html = string.IsNullOrEmpty(html) ? BuildBlockMapHtml() : html };
                item.IsExpanded = true;
            }
            catch (Exception ex)
            {
                // IsExpanded stays false here, so opening the same section again retries the load.
                SetLoadingState(false, "");
                statusLabel.Text = Bahasa.Translate("Peta blok tidak dapat dibuka: ") + ex.Message;
            }
        }

        // Membuka bagian: peta blok atau berkas skema lewat penampil skema.
        async Task LoadTabAsync(MapItem item)
        {
            var context = new SchemaLoadContext();
            context.Page = item;
            context.Owner = this;
            if (item == null)
                return;
            // A section that belongs to no group is ignored.
            LoadEntry block = FindGroupOf(item);
            if (block == null)
                return;
            // Set before any await; the checks after each await compare against it to abandon
            // stale loads when another tab is chosen.
            block.ActiveSection = item;
            RefreshTabStyles();
            // Busy sections are shown as block maps instead of schematic files.
            if (item.IsBusy)
            {
                await OpenGroupTabAsync(block, item);
                return;
            }
            if (item.DiagramView == null)
            {
                item.DiagramView = new WebView();
                item.DiagramView.Navigated += context.OnNavigated;
                item.DiagramView.Navigating += OnKataNavigating;
                diagramHostGrid.Add(item.DiagramView);
            }
            for (int i = 0; i < block.Sections.Count; i++)
            {
                if (block.Sections[i].DiagramView != null)
                    block.Sections[i].DiagramView.IsVisible = block.Sections[i] == item;
            }
            if (item.IsExpanded)
            {
                SetLoadingState(false, "");
                // A pending net or component is restored only when the section is visible.
                if (item.IsVisible)
                    RestorePendingSelection();
                return;
            }
            try
            {
                SetLoadingState(true, Bahasa.Translate("Menyiapkan skema…"));
                if (!IsBoardOpen(block.GroupKey, block.GroupNote))
                {
                    await LoadPageAsync(block.GroupKey, block.GroupNote, ReportPageLoadProgress).ConfigureAwait(true);
                    if (block != activePage || block.ActiveSection != item)
                        return;
                    // A second check after loading; if the board is still not open, the load is
                    // treated as failed.
                    if (!IsBoardOpen(block.GroupKey, block.GroupNote))
                    {
                        SetLoadingState(false, "");
                        statusLabel.Text = Bahasa.Translate("Berkas skema ini tidak dapat dibuka.");
                        return;
                    }
                }
                string url = "";
                byte[] data = SumberKonten.IsiSkema(item.HeaderText);
                // Content is registered under "GroupTitle|HeaderText", e.g. "G|S"; an empty
                // returned key means registration failed.
                string registeredKey = PenampilSkema.Daftarkan(block.GroupTitle + "|" + item.HeaderText, data);
                // Each && step runs only if the one before succeeded, so any failure leaves url
                // empty and reaches the error below.
                bool ready = registeredKey.Length > 0 && await PenampilSkema.SiapkanAsync().ConfigureAwait(true);
                ready = ready && await CloseTabAsync(item).ConfigureAwait(true);
                if (ready)
                {
                    // Any file name containing "schem" in any case, such as "Board_SCHEM", is
                    // opened as a schematic.
                    bool isSchematic = GetFileName(item.HeaderText).IndexOf("schem", StringComparison.OrdinalIgnoreCase) >= 0;
                    url = PenampilSkema.Alamat(registeredKey, isSchematic, false);
                }
                if (url.Length == 0)
                {
                    SetLoadingState(false, "");
                    statusLabel.Text = Bahasa.Translate("Berkas skema ini tidak dapat dibuka.");
                    return;
                }
                item.DiagramView.Source = new UrlWebViewSource { Url = url };
                item.IsExpanded = true;
            }
            catch (Exception ex)
            {
                SetLoadingState(false, "");
                statusLabel.Text = Bahasa.Translate("Skema tidak dapat dibuka: ") + ex.Message;
            }
        }

        // Menyorot net (dan komponen) di diagram yang sedang terbuka.
        async void ShowNetInDiagramAsync(string net, string komp)
        {
            // Nothing is stored while navigation is being handled or while the content panel is
            // hidden.
            if (isHandlingNavigation)
                return;
            if (contentPanelGrid == null || !contentPanelGrid.IsVisible)
                return;
            // Kept in fields so OpenGroupTabAsync can replay them on a block map that is already
            // loaded.
            diagramNet = net ?? "";
            diagramComponent = komp ?? "";
            if (activePage != null && activePage.ActiveSection != null && activePage.ActiveSection.IsBusy)
            {
                OpenNetTabAsync(activePage.ActiveSection, diagramNet, diagramComponent);
                return;
            }
            if (activePage == null || activePage.ActiveSection == null || activePage.ActiveSection.DiagramView == null || !activePage.ActiveSection.IsVisible)
            {
                // With no visible diagram, the pair is remembered; LoadTabAsync restores it once
                // the section is shown.
                RememberPendingSelection(net, komp);
                return;
            }
            pendingSelection = null;
            // For non-schematic files the component is the search target and no component is
            // passed; net "VCC" with komp "U1" gives target "U1" and "" on "Layout", but target
            // "VCC" with "U1" on "Board_schem".
            bool notSchematic = GetFileName(activePage.ActiveSection.HeaderText).IndexOf("schem", StringComparison.OrdinalIgnoreCase) < 0;
            string target = notSchematic && !string.IsNullOrEmpty(komp) ? komp : net;
            string component = notSchematic ? "" : komp ?? "";
            // Falls back to the component when there is no net; with neither, nothing is sent.
            if (string.IsNullOrEmpty(target))
                target = komp ?? "";
            if (string.IsNullOrEmpty(target))
                return;
            try
            {
                // Calls cariNet when the page defines it, otherwise parks the pair on
                // globalThis.__netTertunda; both values go through QuoteForScript, and script
                // errors are ignored.
                await activePage.ActiveSection.DiagramView.EvaluateJavaScriptAsync(
                    "(function(n,k){if(typeof cariNet==='function')cariNet(n,k);else globalThis.__netTertunda={net:n,komp:k};})("
                    + QuoteForScript(target) + "," + QuoteForScript(component) + ")");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Choosing the mode that is already active while not compact switches to compact; choosing
        /// it again while compact switches back, e.g. activeMode 1: mode 1 gives compact true, then
        /// mode 1 again gives false.
        /// </summary>
        async void ShowBlockAsync(int mode)
        {
            bool compact = !isCompactMode && activeMode == mode;
            if (mode == 2 && !compact)
                ClosePanelSafely();
            // When the panel is detached, only mode 2 has an effect here, toggling the tree; no
            // mode state changes.
            if (PanelDilepas)
            {
                if (mode == 2)
                    ToggleTree();
                return;
            }
            // savedMode keeps the last mode other than 2.
            if (mode != 2)
                savedMode = mode;
            activeMode = mode;
            isCompactMode = compact;
            UpdateSchematicToggle();
            RefreshLayoutState();
            // Modes 2 and 3 only change layout; no diagram is loaded.
            if (mode == 2 || mode == 3)
                return;
            if (compact || activePage == null)
                return;
            MapItem item = PickDefaultItem(activePage);
            // Loads the default section only when it differs from the active one; otherwise pinned
            // items are rebuilt.
            if (item != null && activePage.ActiveSection != item)
                await LoadTabAsync(item);
            else
                RebuildPinnedItems();
            // Replays the current net reference on whatever diagram is now open.
            if (netRef != null && !string.IsNullOrEmpty(netRef.Net))
                ShowNetInDiagramAsync(netRef.Net, netRef.Komponen);
        }

        // Ganti mode pada panel yang dilepas.
        async void SelectModeAsync(int mode)
        {
            // Applies only to a detached panel, and only when the mode actually changes.
            if (!PanelDilepas || activeMode == mode)
                return;
            try
            {
                activeMode = mode;
                savedMode = mode;
                isCompactMode = false;
                UpdateTabColors();
                UpdatePanelState();
                LayoutTree();
                UpdateWindowTitle();
                // Unlike ShowBlockAsync, mode 2 here goes on to load the default section; only
                // mode 3 stops.
                if (mode == 3 || activePage == null)
                    return;
                MapItem item = PickDefaultItem(activePage);
                if (item != null && activePage.ActiveSection != item)
                    await LoadTabAsync(item);
                else
                    RebuildPinnedItems();
                if (netRef != null && !string.IsNullOrEmpty(netRef.Net))
                    ShowNetInDiagramAsync(netRef.Net, netRef.Komponen);
            }
            catch (Exception)
            {
            }
        }
    }
}
