/*
 * Runs the page's board canvas and its pin-detail side panel. ApplyBoard installs a board into the
 * main drawable (gambar on kanvas), clears every earlier selection and highlight and refits the
 * view; ClearBoard empties it. Taps hit-test a pad and go through SelectPad, which highlights the
 * pad's net, writes the net, component and next series net into the status label, and offers net
 * info. Pan moves the drawable directly, while pinch and step zoom go through ZoomAt, which clamps
 * the scale. The side panel holds PMIC, RF and UI section views under a tab bar and a message
 * overlay. Its callbacks select or highlight nets on the board, and busy flags stop panel toggling
 * and tab sync from re-entering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using PmicDiagram;

namespace Valrorio.Lite.App.Pages;

public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    private void RunStatusOnMainThread(double progress, string status)
    {
        // The closure carries the page, progress and status into ApplyProgress.
        // BeginInvokeOnMainThread only queues that call, so this method returns before anything is
        // shown and can be called from a background thread.
        DelayedUpdateClosure closure = new DelayedUpdateClosure();
        closure.ProgressValue = progress;
        closure.OwnerPage = this;
        closure.StatusText = status;
        MainThread.BeginInvokeOnMainThread(new Action(closure.ApplyProgress));
    }

    /// <summary>
    /// Pasang papan baru, kosongkan pilihan sebelumnya.
    /// </summary>
    private void ApplyBoard(BoardData board, string key)
    {
        // Info popups for the old board are closed first, so none stays open that points at nets
        // of the board being replaced.
        InfoNet.TutupSemua();
        boardData = board;
        boardKey = key;
        // If the active filter equals the key of the board being applied, it is cleared. The new
        // board then starts unfiltered instead of filtered by its own key.
        if (string.Equals(key, currentFilter, StringComparison.Ordinal))
        {
            currentFilter = "";
        }
        gambar.Board = board;
        // Clearing the stored key here makes RefreshSelectedBoard load the new board into the
        // comparison painter.
        if (selectedBoard != null && selectedBoard.Version == 1)
        {
            selectedBoard.Notes = "";
            RefreshSelectedBoard();
        }
        RefreshLayoutState();
        // The analyzer host is optional, so every use of it here is null-checked.
        if (analyzerHost != null)
        {
            analyzerHost.jsp = board;
        }
        // Pad, component and net selection, the pinned card, the highlight, the cursor, net
        // colours and solo mode are all cleared, because they refer to objects of the previous
        // board. NetSolo = -1 turns solo mode off.
        gambar.SelectedNet = null;
        gambar.SelectedComponent = null;
        gambar.SelectedPad = null;
        gambar.KartuTerpaku = null;
        gambar.KomponenSorot = null;
        gambar.PosisiKursor = null;
        ResetSelection();
        NetInfoList.Clear();
        gambar.PilihNet(new List<NetInfo>());
        gambar.PatokNomorWarna(null);
        gambar.PatokDalamSeri(null);
        gambar.NetSolo = -1;
        SelectNet(null);
        // With hasFitted false, the next OnCanvasSizeChanged calls FitWholeBoardToView again, even
        // if a fit was already done for an earlier board.
        hasFitted = false;
        RestoreViewState();
        kanvas.Invalidate();
        // For example, a board with 120 pads and 40 nets shows "120 pad  ·  40 net".
        statusLabel.Text = DescribeBoard(board);
        MarkHintDismissed();
        StartRefreshDebounce();
        RefreshPinDescription();
        // Stages are rebuilt only in sub-board mode, and only for a wide layout in mode 2 that is
        // not compact. Visibility is updated in sub-board mode whatever the layout.
        if (allowBoardview && IsSubBoardMode())
        {
            UpdateVisibility();
            if (HasWideLayout() && activeMode == 2 && !isCompactMode)
            {
                RebuildStages();
            }
        }
    }

    private static string DescribeBoard(BoardData board)
    {
        return board.Pads.Count.ToString() + " pad  ·  " + board.Nets.Count.ToString() + " net";
    }

    private void ClearBoard()
    {
        // After this, boardData is null, so the tap, pan and pinch handlers return at once, and
        // RefreshSelectedBoard and ComputeFitScale do nothing.
        boardData = null;
        boardKey = "";
        pendingNet = "";
        hasFitted = false;
        // Clearing Notes on the selected board marks its painter as out of date, so
        // RefreshSelectedBoard reloads it once a new board and key are set.
        if (selectedBoard != null)
        {
            selectedBoard.Notes = "";
        }
        gambar.Board = null;
        gambar.Keterangan = "";
        if (analyzerHost != null)
        {
            analyzerHost.jsp = null;
        }
        if (analyzerHost != null)
        {
            analyzerHost.d();
        }
        netRows.Clear();
        // With no board, the label falls back to the hint that tells the user to tap a pad, or
        // that nothing is selected.
        netnameLabel.Text = BuildSelectionHint();
        kanvas.Invalidate();
    }

    /// <summary>
    /// Teks status saat belum ada pad yang diukur.
    /// </summary>
    private string BuildSelectionHint()
    {
        // Without boardview there are no pads to tap, so the generic "nothing selected" text is
        // used instead of the tap hint.
        if (!allowBoardview)
        {
            return Bahasa.Translate("Belum ada item terpilih");
        }
        return Bahasa.Translate("Ketuk pad di papan untuk mengukurnya");
    }

    /// <summary>
    /// Sesuaikan zoom supaya seluruh papan pas di kanvas.
    /// </summary>
    private void FitWholeBoardToView()
    {
        // Before the first layout the canvas size is 0 or less. In that case nothing is fitted and
        // hasFitted stays false, so OnCanvasSizeChanged tries again once a real size arrives.
        if (kanvas.Width <= 0.0 || kanvas.Height <= 0.0)
        {
            return;
        }
        // The fit always targets the main drawable and canvas. The 40 is passed through to
        // FitToView as is.
        gambar.FitToView((float)kanvas.Width, (float)kanvas.Height, 40f);
        hasFitted = true;
    }

    private static void ResetDrawableDefaults(BoardDrawable drawable)
    {
        // A newly created comparison painter starts with components, labels and net lines shown,
        // no card or highlight pinned, the 3D view reset and Xray at 0.
        drawable.ShowKomponen = true;
        drawable.ShowLabels = true;
        drawable.ShowNetLines = true;
        drawable.TampilSemuaKartu = false;
        drawable.KartuTerpaku = null;
        drawable.KomponenSorot = null;
        drawable.PosisiKursor = null;
        drawable.Reset3D();
        drawable.Xray = 0.0;
    }

    /// <summary>
    /// Pasang drawable, ukuran, dan gestur papan interaktif.
    /// </summary>
    private void AttachDrawable(BoardDrawable drawable, GraphicsView view)
    {
        // The closure keeps the view, so the drawable's MintaGambarUlang callback redraws the
        // canvas it is attached to, not the main canvas.
        BoardViewClosure closure = new BoardViewClosure();
        closure.Canvas = view;
        drawable.MintaGambarUlang = new Action(closure.Redraw);
        closure.Canvas.Drawable = drawable;
        // Size changes and all three gestures use the same handlers as the main canvas. Those
        // handlers work on gambar and kanvas, so input on a comparison canvas moves and selects on
        // the main drawable.
        closure.Canvas.SizeChanged += OnCanvasSizeChanged;
        SubscribeHandlerChanged(closure.Canvas);
        TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
        tapGestureRecognizer.Tapped += OnCanvasTapped;
        closure.Canvas.GestureRecognizers.Add(tapGestureRecognizer);
        PanGestureRecognizer panGestureRecognizer = new PanGestureRecognizer();
        panGestureRecognizer.PanUpdated += OnCanvasPanned;
        closure.Canvas.GestureRecognizers.Add(panGestureRecognizer);
        PinchGestureRecognizer pinchGestureRecognizer = new PinchGestureRecognizer();
        pinchGestureRecognizer.PinchUpdated += OnCanvasPinched;
        closure.Canvas.GestureRecognizers.Add(pinchGestureRecognizer);
    }

    /// <summary>
    /// Pasang papan & gestur di kanvas komparasi.
    /// </summary>
    private void EnsureViewerCreated(BoardInfo board)
    {
        // Returns if the canvas already exists, which makes the method safe to call again. Each
        // BoardInfo gets at most one painter and canvas.
        if (board == null || board.Canvas != null)
        {
            return;
        }
        board.BoardPainter = new BoardDrawable();
        board.Canvas = new GraphicsView();
        ResetDrawableDefaults(board.BoardPainter);
        board.BoardPainter.GayaMultilayer = allowBoardview;
        AttachDrawable(board.BoardPainter, board.Canvas);
        // The new canvas starts hidden. UpdateViewerVisibility shows it only while its board is
        // the selected Version 1 board.
        board.Canvas.IsVisible = false;
        boardHost.Add(board.Canvas);
        if (analyzerHost != null)
        {
            analyzerHost.A(board.Canvas);
        }
    }

    /// <summary>
    /// Segarkan papan komparasi kalau aktif dan papannya belum sama dengan papan utama.
    /// </summary>
    private void RefreshSelectedBoard()
    {
        BoardInfo board = selectedBoard;
        // Only a selected Version 1 board with a painter is refreshed, and only while the page has
        // a board and a non-empty key.
        if (board == null || board.Version != 1 || board.BoardPainter == null)
        {
            return;
        }
        if (boardData == null || boardKey.Length == 0)
        {
            return;
        }
        // Notes holds the key of the board last loaded into this painter. A match means the
        // painter is already current, which saves reloading and refitting. ApplyBoard and
        // ClearBoard set Notes to "" to force a reload.
        if (string.Equals(board.Notes, boardKey, StringComparison.Ordinal))
        {
            return;
        }
        board.Notes = boardKey;
        board.BoardPainter.Board = boardData;
        board.BoardPainter.NetSolo = -1;
        // This resets and refits the main drawable, not the comparison painter, and then
        // invalidates the comparison canvas.
        hasFitted = false;
        FitWholeBoardToView();
        board.Canvas.Invalidate();
    }

    /// <summary>
    /// Tampilkan kanvas yang aktif (utama atau komparasi) dan gambar ulang.
    /// </summary>
    private void UpdateViewerVisibility()
    {
        // The main canvas is hidden only while the selected board is Version 1 and has its own
        // canvas. In every other case the main canvas stays visible.
        boardCanvas.IsVisible = selectedBoard == null || selectedBoard.Version != 1 || selectedBoard.Canvas == null;
        int index = 0;
        while (index < pinnedModels.Count)
        {
            BoardInfo board = pinnedModels[index];
            // Among pinned Version 1 boards with a canvas, only the selected one is shown, so at
            // most one comparison canvas is visible at a time.
            if (board.Version == 1 && board.Canvas != null)
            {
                board.Canvas.IsVisible = board == selectedBoard;
            }
            index++;
        }
        if (analyzerHost != null)
        {
            analyzerHost.A(gambar, kanvas);
        }
    }

    private void OnCanvasSizeChanged(object sender, EventArgs e)
    {
        // Fits only the first time a usable size arrives after a board is set. Later resizes keep
        // the user's zoom and pan.
        if (boardData != null && !hasFitted)
        {
            FitWholeBoardToView();
            kanvas.Invalidate();
        }
    }

    private void OnCanvasTapped(object sender, TappedEventArgs e)
    {
        if (boardData == null)
        {
            return;
        }
        // In basic mode a tap only closes the pending info offer and never selects a pad.
        if (allowBasicTs)
        {
            InfoNet.TutupTawaran();
            return;
        }
        Point? position = e.GetPosition(kanvas);
        if (!position.HasValue)
        {
            return;
        }
        // The 22 is the hit tolerance passed to HitTest, measured in canvas coordinates around the
        // tap point.
        Pad pad = gambar.HitTest(
            (float)position.Value.X, (float)position.Value.Y, 22f);
        // A tap on empty board closes the offer and, in boardview mode, clears the net picks,
        // pinned colour numbers, series pins and net colour highlight.
        if (pad == null)
        {
            InfoNet.TutupTawaran();
            if (allowBoardview && gambar != null)
            {
                gambar.PilihNet(new List<NetInfo>());
                gambar.PatokNomorWarna(null);
                gambar.PatokDalamSeri(null);
                gambar.SorotWarnaNet = false;
                kanvas?.Invalidate();
            }
            return;
        }
        // Pads on a ground net are ignored, so tapping one leaves the current selection unchanged.
        if (pad.Net != null && pad.Net.IsGround)
        {
            return;
        }
        SelectPad(pad, e, true);
    }

    /// <summary>
    /// Ukur pad: sorot net-nya, tampilkan jalur seri berikutnya di status,
    /// dan tawarkan info net di dekat titik ketuk.
    /// </summary>
    private void SelectPad(Pad pad, TappedEventArgs tapArgs, bool showComponent)
    {
        gambar.SelectedPad = pad;
        NetInfo net = pad.Net;
        // A pad with no net or an empty net name is still stored as SelectedPad. It shows only a
        // short status and, if asked, its component, and skips all net highlighting.
        if (net == null || net.Name.Length == 0)
        {
            statusLabel.Text = Bahasa.Translate("pad tanpa nama net");
            MarkHintDismissed();
            if (showComponent)
            {
                ShowComponent(pad);
            }
            kanvas.Invalidate();
            return;
        }
        BarisUkur row = null;
        int index = 0;
        // Looks up an existing measurement row by exact, case-sensitive net name. If there is
        // none, a new row with number 0 and net colour 0 is built, but it is not added to netRows
        // here.
        while (index < netRows.Count)
        {
            if (string.Equals(netRows[index].Net, net.Name, StringComparison.Ordinal))
            {
                row = netRows[index];
                break;
            }
            index++;
        }
        if (row == null)
        {
            row = new BarisUkur
            {
                Net = net.Name,
                Info = net,
                Nomor = 0,
                Warna = BoardDrawable.WarnaNet(0)
            };
        }
        netRef = row;
        // Only the matching row is marked active and gets the Selected background. When the row is
        // new, every listed row ends up inactive.
        for (int i = 0; i < netRows.Count; i++)
        {
            bool isActive = netRows[i] == row;
            netRows[i].Latar = isActive ? Theme.Current.Selected : Colors.Transparent;
            netRows[i].Aktif = isActive;
        }
        HighlightSeriesNets(row);
        SelectNet(net);
        OnPopupRefreshRequested();
        // The first continuation found through resistor, inductor, filter or capacitor parts is
        // appended to the status as "→ name". The 24 and false are passed through to
        // JalurSeri.Lanjutan.
        List<JalurSeri.Sambungan> seri = JalurSeri.Lanjutan(
            boardData, net, "resistor,induktor,filter,kapasitor", 24, false);
        // Status is the net label, then "  ·  " and the row's component text when it is non-empty,
        // then "  ·  → " and the first series net when one exists.
        statusLabel.Text = BoardLabels.NetLabel(net, pad) + ((row.Komponen.Length > 0) ? "  ·  " + row.Komponen : "") + ((seri.Count > 0) ? "  ·  → " + seri[0].Net.Name : "");
        MarkHintDismissed();
        // The floating net info is offered only for a real tap, because it needs the tap position,
        // and only when no footer host grid is present.
        if (tapArgs != null && footerHostGrid == null)
        {
            InfoNet.TawarkanDi(boardContainer, tapArgs, null, net.Name, BuildNetContext(), new Action<string>(SelectNetByName));
        }
        ShowNetInDiagramAsync(net.Name, pad.Component == null ? "" : pad.Component.Name);
        if (showComponent)
        {
            ShowComponent(pad);
        }
        if (allowBoardview)
        {
            ApplyNetSelection(pad.Component == null ? "" : pad.Component.Name, net.Name);
        }
        kanvas.Invalidate();
    }

    private void OnCanvasPanned(object sender, PanUpdatedEventArgs e)
    {
        if (boardData == null)
        {
            return;
        }
        // TotalX and TotalY are cumulative from the start of the gesture, so the last totals are
        // reset here. Each Running update adds only the change: for example, totals of 10 and then
        // 25 move OffsetX by 10 and then by 15.
        if (e.StatusType == GestureStatus.Started)
        {
            offsetX = 0.0;
            offsetY = 0.0;
            return;
        }
        if (e.StatusType != GestureStatus.Running)
        {
            return;
        }
        gambar.OffsetX += (float)(e.TotalX - offsetX);
        gambar.OffsetY += (float)(e.TotalY - offsetY);
        offsetX = e.TotalX;
        offsetY = e.TotalY;
        kanvas.Invalidate();
    }

    private void OnCanvasPinched(object sender, PinchGestureUpdatedEventArgs e)
    {
        if (boardData == null)
        {
            return;
        }
        if (e.Status != GestureStatus.Running)
        {
            return;
        }
        // ScaleOrigin is relative (0 to 1), so it is multiplied by the canvas size to get the
        // pivot in pixels. e.Scale is the change since the last update, so it multiplies the
        // current scale.
        ZoomAt((float)(e.ScaleOrigin.X * kanvas.Width), (float)(e.ScaleOrigin.Y * kanvas.Height), gambar.Scale * (float)e.Scale);
    }

    private void SubscribeHandlerChanged(GraphicsView view)
    {
        // The closure holds the view and the page for OnCanvasHandlerAttached, with IsHooked
        // starting false. Each canvas gets its own closure.
        HandlerChangedClosure closure = new HandlerChangedClosure();
        closure.Canvas = view;
        closure.OwnerPage = this;
        closure.IsHooked = false;
        closure.Canvas.HandlerChanged += closure.OnCanvasHandlerAttached;
    }

    /// <summary>
    /// Skala terkecil yang diizinkan: 80% dari skala di mana papan pas di kanvas.
    /// 0 bila belum ada papan atau ukuran kanvas belum siap.
    /// </summary>
    private float ComputeFitScale()
    {
        if (boardData == null)
        {
            return 0f;
        }
        double width = kanvas.Width;
        double height = kanvas.Height;
        if (width <= 0.0 || height <= 0.0)
        {
            return 0f;
        }
        double boardWidth = gambar.LebarPutar;
        double boardHeight = gambar.TinggiPutar;
        if (boardWidth <= 0.0 || boardHeight <= 0.0)
        {
            return 0f;
        }
        // 80 is taken off each canvas dimension before dividing by the rotated board size. For
        // example, an 800×600 canvas and a 100×50 board give min(720/100, 520/50) = 7.2, and the
        // method returns 7.2 × 0.8 = 5.76.
        double fitScale = Math.Min((width - 80.0) / boardWidth, (height - 80.0) / boardHeight);
        bool isPositive = fitScale > 0.0;
        if (isPositive)
        {
            // A canvas of 80 or less in either dimension makes fitScale 0 or negative, and the
            // method then returns 0.
            return (float)(fitScale * 0.8);
        }
        return 0f;
    }

    /// <summary>
    /// Zoom masuk atau keluar satu langkah di tengah kanvas.
    /// </summary>
    private void ZoomByStep(bool zoomIn)
    {
        if (kanvas == null || kanvas.Width <= 0.0 || kanvas.Height <= 0.0)
        {
            return;
        }
        // One step in and one step out multiply to about 1 (1.3924 × 0.7181844 ≈ 1.0), so the zoom
        // returns to roughly the same scale. Zooming pivots on the canvas centre.
        float factor = zoomIn ? 1.3924f : 0.7181844f;
        ZoomAt((float)kanvas.Width / 2f, (float)kanvas.Height / 2f, gambar.Scale * factor);
    }

    /// <summary>
    /// Terapkan skala baru bersama panning supaya titik (px, py) di kanvas
    /// tetap di posisinya; skala dibatasi antara skala pas dan 3200.
    /// </summary>
    private void ZoomAt(float px, float py, float newScale)
    {
        float scale = gambar.Scale;
        // A current or requested scale of 0 or less would break the ratio below, so the call is
        // ignored.
        if (scale <= 0f || newScale <= 0f)
        {
            return;
        }
        float minScale = ComputeFitScale();
        // When no fit scale can be worked out (no board or no size yet), the lower bound falls
        // back to 1.
        if (minScale <= 0f)
        {
            minScale = 1f;
        }
        if (newScale < minScale)
        {
            newScale = minScale;
        }
        if (newScale > 3200f)
        {
            newScale = 3200f;
        }
        // The offset is chosen so the board point under (px, py) stays under it. For example, with
        // scale 2, OffsetX 100 and px 400, the board x is (400 − 100) / 2 = 150. At scale 4 the
        // ratio is 2 and the new OffsetX is 400 − 300 × 2 = −200, and −200 + 150 × 4 = 400.
        float ratio = newScale / scale;
        gambar.OffsetX = px - (px - gambar.OffsetX) * ratio;
        gambar.OffsetY = py - (py - gambar.OffsetY) * ratio;
        gambar.Scale = newScale;
        kanvas.Invalidate();
    }

    /// <summary>
    /// Bangun panel uraian pin: tombol seksi, tampilan PMIC / RF / UI,
    /// dan lapisan pesan saat belum ada uraian.
    /// </summary>
    private View BuildDetailPanel()
    {
        // The three PMIC, RF and UI views are created and wired to the same page callbacks. They
        // differ only in the grid factory they get (GetBoardHost, GetBoardContainer,
        // GetBoardPanel).
        pmicPanel = new PmicPanel();
        rfBlockView = new RfBlockView();
        moduleDiagram = new PmicDiagramPage();
        pmicPanel.SelectionChanged = new Action<string, string>(OnSelectionRequested);
        pmicPanel.ContextProvider = new Func<KamusNet.Konteks>(BuildNetContext);
        pmicPanel.MessageRaised = new Action<string>(OnNetRequested);
        pmicPanel.GridFactory = new Func<Grid>(GetBoardHost);
        pmicPanel.GroupSelected = new Action<string, IList<string>>(HighlightNets);
        powerSectionView = pmicPanel.BuildLayout();
        rfBlockView.NetSelected = new Action<string, string>(OnSelectionRequested);
        rfBlockView.ContextProvider = new Func<KamusNet.Konteks>(BuildNetContext);
        rfBlockView.MessageRaised = new Action<string>(OnNetRequested);
        rfBlockView.ContentFactory = new Func<Grid>(GetBoardContainer);
        rfBlockView.GroupNetsSelected = new Action<string, IList<string>>(HighlightNets);
        // The RF and UI sections each stack a compact, category-filtered PMIC panel above their
        // own block or diagram view.
        rfPmicPanel = CreateSectionBuilder("rf");
        rfSectionView = StackSectionViews(rfPmicPanel.BuildLayout(), rfBlockView.BuildContent());
        moduleDiagram.SelectionChanged = new Action<string, string>(OnSelectionRequested);
        moduleDiagram.ContextProvider = new Func<KamusNet.Konteks>(BuildNetContext);
        moduleDiagram.ItemRequested = new Action<string>(OnNetRequested);
        moduleDiagram.ContentFactory = new Func<Grid>(GetBoardPanel);
        moduleDiagram.GroupSelected = new Action<string, IList<string>>(HighlightNets);
        uiPmicPanel = CreateSectionBuilder("ui");
        uiSectionView = StackSectionViews(uiPmicPanel.BuildLayout(), moduleDiagram.BuildPage());
        sourceTabBar = BuildTabBar();
        pinMessageLabel = new Label
        {
            Text = Bahasa.Translate("Pilih tipe di pohon untuk membuka uraian pin."),
            FontSize = 12.0,
            TextColor = Theme.Current.TextDim,
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(12.0)
        };
        // ZIndex 2 and a row span of 2 let the overlay cover both the tab bar and the section
        // content while a message is shown.
        pinMessageOverlay = new Grid
        {
            BackgroundColor = Theme.Current.PageBg,
            ZIndex = 2
        };
        pinMessageOverlay.Add(pinMessageLabel);
        Grid grid = new Grid
        {
            BackgroundColor = Theme.Current.PageBg,
            IsClippedToBounds = true
        };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        GridExtensions.Add(grid, sourceTabBar, 0, 0);
        // All three sections share row 1. Their order matters: RF and UI are added after power, so
        // they sit on top of it when opaque.
        GridExtensions.Add(grid, powerSectionView, 0, 1);
        GridExtensions.Add(grid, rfSectionView, 0, 1);
        GridExtensions.Add(grid, uiSectionView, 0, 1);
        GridExtensions.Add(grid, pinMessageOverlay, 0, 0);
        Grid.SetRowSpan(pinMessageOverlay, 2);
        // The overlay starts visible, so this first call hides the tab bar and makes RF and UI
        // transparent until content is built.
        UpdateSourceTabs();
        pmicView = grid;
        // The grid starts visible only if the panel is already open. SetPinPanelOpen toggles it
        // later through pmicView.
        grid.IsVisible = detailOpen;
        return grid;
    }

    /// <summary>
    /// Bangun satu panel PMIC ringkas untuk satu seksi.
    /// </summary>
    private PmicPanel CreateSectionBuilder(string category)
    {
        PmicPanel panel = new PmicPanel();
        panel.Category = category;
        panel.IsCompact = true;
        panel.SelectionChanged = new Action<string, string>(OnSelectionRequested);
        panel.ContextProvider = new Func<KamusNet.Konteks>(BuildNetContext);
        panel.MessageRaised = new Action<string>(OnNetRequested);
        panel.GridFactory = new Func<Grid>(GetBoardLayout);
        panel.GroupSelected = new Action<string, IList<string>>(HighlightNets);
        return panel;
    }

    /// <summary>
    /// Susun dua view sebagai tumpukan vertikal pada kolom yang sama.
    /// </summary>
    private static View StackSectionViews(View top, View bottom)
    {
        Grid grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        GridExtensions.Add(grid, top, 0, 0);
        GridExtensions.Add(grid, bottom, 0, 1);
        return grid;
    }

    /// <summary>
    /// Gagang untuk membuka/menutup panel uraian pin.
    /// </summary>
    private View BuildPinPanelHandle()
    {
        // The out parameter fills pmicKnowledgeTab, whose On state SetPinPanelOpen keeps in sync.
        // The handle starts hidden.
        pmicContentView = HandlePanel.Buat("Architecture", detailOpen, true, new Action(TogglePinPanel), out pmicKnowledgeTab, "list", 134.0);
        pmicContentView.IsVisible = false;
        return pmicContentView;
    }

    /// <summary>
    /// Buka/tutup panel uraian pin. Saat dibuka, panel panduan ditutup dan mode kembali ke awal.
    /// </summary>
    private void SetPinPanelOpen(bool open)
    {
        // Only opening does the extra work, and only when no toggle is in progress. It closes the
        // guide pane and, when compact or not in mode 0, switches back to block 0. The flag stops
        // those calls from reopening or closing this panel along the way.
        if (open && !isPinPanelToggling)
        {
            isPinPanelToggling = true;
            try
            {
                if (guideVisible)
                {
                    SetSidePaneVisible(false);
                }
                if (isCompactMode || activeMode != 0)
                {
                    ShowBlockAsync(0);
                }
            }
            finally
            {
                isPinPanelToggling = false;
            }
        }
        detailOpen = open;
        if (detailColumn != null)
        {
            // Opening gives the detail column a fixed 340 width, and closing collapses it to 0, so
            // the panel takes no space.
            detailColumn.Width = new GridLength(open ? 340.0 : 0.0);
        }
        if (pmicView != null)
        {
            pmicView.IsVisible = open;
        }
        if (pmicKnowledgeTab != null)
        {
            pmicKnowledgeTab.On = open;
        }
        RequestLayoutRefresh();
        if (open)
        {
            // Content is loaded only on open, because RefreshPinDescription returns early while
            // the panel is closed.
            RefreshPinDescription();
        }
    }

    /// <summary>
    /// Tutup panel uraian pin dan panel panduan tanpa memicu penutupan berulang.
    /// </summary>
    private void ClosePanelSafely()
    {
        // This shares the busy flag with SetPinPanelOpen, so a close that comes back in while
        // closing returns early.
        if (isPinPanelToggling)
        {
            return;
        }
        isPinPanelToggling = true;
        try
        {
            // Calling SetPinPanelOpen(false) with the flag set is harmless, because the guarded
            // block in SetPinPanelOpen runs only when opening.
            if (detailOpen)
            {
                SetPinPanelOpen(false);
            }
            if (guideVisible)
            {
                SetSidePaneVisible(false);
            }
        }
        finally
        {
            isPinPanelToggling = false;
        }
    }

    /// <summary>
    /// Tombol seksi analisis di kepala panel uraian pin.
    /// </summary>
    private View BuildTabBar()
    {
        powerTabButton = CreateTabButton("Power & SoC");
        transceiverTabButton = CreateTabButton("Transceiver");
        uiTabButton = CreateTabButton("UI & Camera");
        // The button order matches the indices 0, 1 and 2 that UpdateSourceTabs checks against
        // activeSource.
        powerTabButton.Clicked += new EventHandler(SelectFirstTab);
        transceiverTabButton.Clicked += new EventHandler(SelectSecondTab);
        uiTabButton.Clicked += new EventHandler(SelectThirdTab);
        HorizontalStackLayout horizontalStackLayout = new HorizontalStackLayout();
        horizontalStackLayout.Spacing = 6.0;
        horizontalStackLayout.Padding = new Thickness(10.0, 8.0, 10.0, 0.0);
        horizontalStackLayout.Add(powerTabButton);
        horizontalStackLayout.Add(transceiverTabButton);
        horizontalStackLayout.Add(uiTabButton);
        return horizontalStackLayout;
    }

    private static Button CreateTabButton(string text)
    {
        Button button = new Button
        {
            Text = text,
            FontSize = 12.0,
            Padding = new Thickness(12.0, 4.0)
        };
        button.MinimumHeightRequest = 30.0;
        button.CornerRadius = 6;
        button.BorderWidth = 1.0;
        button.HorizontalOptions = LayoutOptions.Start;
        return button;
    }

    /// <summary>
    /// Pilih seksi, atur tampilan tombol, & kabari navigasi luar.
    /// </summary>
    private void OnTabSelected(int index)
    {
        // Reselecting the current section does nothing and does not notify outward.
        if (activeSource == index)
        {
            return;
        }
        activeSource = index;
        UpdateSourceTabs();
        NotifyTabSelected(index);
    }

    /// <summary>
    /// Teruskan perubahan seksi keluar tanpa memicu sinkronisasi balik.
    /// </summary>
    private void NotifyTabSelected(int index)
    {
        // While this flag is set, SyncTabSelection returns early. A sync that SelectSourceTab
        // triggers back into this page therefore does not reapply the tab.
        if (isSyncingSourceTab)
        {
            return;
        }
        isSyncingSourceTab = true;
        try
        {
            SelectSourceTab(index);
        }
        finally
        {
            isSyncingSourceTab = false;
        }
    }

    private void SyncTabSelection(int index)
    {
        // An inbound sync is ignored during an outward notification, before the panel is built, or
        // when the index is already active.
        if (isSyncingSourceTab || pmicPanel == null || activeSource == index)
        {
            return;
        }
        isSyncingSourceTab = true;
        try
        {
            activeSource = index;
            UpdateSourceTabs();
        }
        finally
        {
            isSyncingSourceTab = false;
        }
    }

    private void UpdateSourceTabs()
    {
        // Tabs and sections are treated as ready only when the overlay exists and is hidden. While
        // a message shows, the tab bar is hidden and RF and UI are transparent.
        bool ready = pinMessageOverlay != null && !pinMessageOverlay.IsVisible;
        if (sourceTabBar != null)
        {
            sourceTabBar.IsVisible = ready;
        }
        // The power view (powerSectionView) is never toggled here. It stays in the shared row, and the
        // later-added RF and UI views cover it when they are made opaque.
        SetViewVisibleState(rfSectionView, ready && activeSource == 1);
        SetViewVisibleState(uiSectionView, ready && activeSource == 2);
        if (powerTabButton != null)
        {
            SetTabButtonState(powerTabButton, activeSource == 0);
        }
        if (transceiverTabButton != null)
        {
            SetTabButtonState(transceiverTabButton, activeSource == 1);
        }
        if (uiTabButton != null)
        {
            SetTabButtonState(uiTabButton, activeSource == 2);
        }
    }

    private static void SetViewVisibleState(View view, bool visible)
    {
        if (view == null)
        {
            return;
        }
        // Opacity and InputTransparent are used instead of IsVisible, so a hidden section keeps
        // its place in the layout but cannot be seen and does not take input.
        view.Opacity = visible ? 1.0 : 0.0;
        view.InputTransparent = !visible;
    }

    private static void SetTabButtonState(Button button, bool selected)
    {
        // Text colour is the same in both states. Only the background and border show which tab is
        // selected.
        button.BackgroundColor = selected ? Theme.Current.Selected : Theme.Current.Control;
        button.BorderColor = selected ? Theme.Current.Accent : Theme.Current.SurfaceStroke;
        button.TextColor = Theme.Current.TextPrimary;
    }

    /// <summary>
    /// Muat uraian pin untuk tipe yang dipilih di pohon ke panel uraian pin.
    /// </summary>
    private void RefreshPinDescription()
    {
        // Does nothing without boardview, before the panel is built, or while it is closed.
        // SetPinPanelOpen(true) calls this again after opening.
        if (!allowBoardview || pmicPanel == null)
        {
            return;
        }
        if (!detailOpen)
        {
            return;
        }
        BoardInfo board = selectedBoard;
        // The key is "Brand/Series" only in view modes 1 or 3 with a non-empty series; otherwise
        // it is "". It is compared with pmicFilter without regard to case, so the same type in a
        // different case is not reloaded.
        string key = (board != null && board.Series.Length > 0 && (viewMode == 1 || viewMode == 3)) ? (board.Brand + "/" + board.Series) : "";
        if (string.Equals(key, pmicFilter, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // pinVersion changes on every new key, and the value taken here is handed to the async
        // loader and builder.
        pinVersion++;
        int version = pinVersion;
        if (key.Length == 0)
        {
            ShowPinMessage(Bahasa.Translate("Pilih tipe di pohon untuk membuka uraian pin."));
            pmicFilter = "";
            return;
        }
        string pmicText;
        string editText;
        string rfText;
        if (!TryGetPinContent(board.Brand, board.Series, out pmicText, out editText, out rfText))
        {
            // pmicFilter is set before the async load starts, so repeated refreshes for the same
            // key return early while it is loading.
            pmicFilter = key;
            ShowPinMessage(Bahasa.Translate("Menyiapkan uraian pin…"));
            LoadPinPageAsync(version, board.Brand, board.Series);
            return;
        }
        // A found but empty PMIC text still records the key, so the "no pin file" message is not
        // rebuilt on every refresh.
        pmicFilter = key;
        if (string.IsNullOrEmpty(pmicText))
        {
            ShowPinMessage(Bahasa.Translate("Tipe ini belum punya berkas uraian pin."));
            return;
        }
        pinMessageLabel.Text = Bahasa.Translate("Menyusun halaman…");
        pinMessageOverlay.IsVisible = true;
        UpdateSourceTabs();
        BuildPinPageAsync(version, pmicText, editText, rfText);
    }

    /// <summary>
    /// Cari bahan pin: berkas PMIC lokal dulu, lalu paket papan yang terbuka,
    /// lalu cache; hasilnya teks pmic / sunting / rf.
    /// </summary>
    private bool TryGetPinContent(string brand, string series, out string pmicText, out string editText, out string rfText)
    {
        pmicText = "";
        editText = "";
        rfText = "";
        // Sources are tried in order: local PMIC files first, then the board package opened for
        // this brand and series, then the cached rail. The first one that succeeds wins.
        if (TryLoadPmicFiles(series, out pmicText, out editText, out rfText))
        {
            return true;
        }
        NetLineIndex cached;
        if (TryOpenCachedBoard(brand, series))
        {
            Valrorio.App.Konten.PaketPapan package = SumberKonten.Paket;
            // If opening the cached board succeeds but no package is present, the result is false,
            // and the cached rail is not tried.
            if (package == null)
            {
                return false;
            }
            pmicText = SumberKonten.TeksPmic(package);
            editText = SumberKonten.TeksPmicSunting(package);
            rfText = SumberKonten.TeksRf(package);
            return true;
        }
        cached = GetCachedRail(brand, series);
        if (cached == null)
        {
            return false;
        }
        // The cached index's KeyFilter, SourceText and SelectedLabel fields are returned as the
        // PMIC, edit and RF texts, in that order.
        pmicText = cached.KeyFilter;
        editText = cached.SourceText;
        rfText = cached.SelectedLabel;
        return true;
    }

    /// <summary>
    /// Ambil teks pmic, sunting, dan rf dari folder berkas PMIC lokal.
    /// </summary>
    private static bool TryLoadPmicFiles(string series, out string pmicText, out string editText, out string rfText)
    {
        pmicText = "";
        editText = "";
        rfText = "";
        if (string.IsNullOrEmpty(series))
        {
            return false;
        }
        try
        {
            if (!Directory.Exists("D:\\1. Melvotro_Diag\\CALNETIA\\VALRORIOFiles\\PmicFiles"))
            {
                return false;
            }
            string name = null;
            // The series plus ".pmic.json" is used as a file-name pattern across all subfolders.
            // Only the first match is used, in whatever order the file system enumerates.
            foreach (string p in Directory.EnumerateFiles("D:\\1. Melvotro_Diag\\CALNETIA\\VALRORIOFiles\\PmicFiles", series + ".pmic.json", SearchOption.AllDirectories))
            {
                name = p;
                break;
            }
            if (name == null)
            {
                return false;
            }
            pmicText = File.ReadAllText(name);
            // Companion files share the stem. For example, "X1.pmic.json" gives
            // "X1.pmic.edit.json" and "X1.rf.json". Either companion may be missing and then stays
            // "".
            string stem = name.Substring(0, name.Length - ".pmic.json".Length);
            if (File.Exists(stem + ".pmic.edit.json"))
            {
                editText = File.ReadAllText(stem + ".pmic.edit.json");
            }
            if (File.Exists(stem + ".rf.json"))
            {
                rfText = File.ReadAllText(stem + ".rf.json");
            }
            return true;
        }
        catch
        {
            // Any read or enumeration error resets all three texts and returns false, so the
            // caller falls through to the next source.
            pmicText = "";
            editText = "";
            rfText = "";
            return false;
        }
    }

    private void ScheduleNameUpdate(double delay, string hint)
    {
        // The closure carries the page and hint text to ApplyHint, which runs later on the main
        // thread.
        DelayedNameClosure closure = new DelayedNameClosure();
        closure.OwnerPage = this;
        closure.HintText = hint;
        MainThread.BeginInvokeOnMainThread(new Action(closure.ApplyHint));
    }

    /// <summary>
    /// Kosongkan semua tampilan uraian pin dan tampilkan pesan.
    /// </summary>
    private void ShowPinMessage(string message)
    {
        // All five views are cleared, so no earlier content shows through when the overlay is
        // hidden again. This needs BuildDetailPanel to have created every panel.
        parsedPmic = null;
        pmicPanel.LoadBoard((BerkasPmic.BoardDocument)null);
        rfBlockView.LoadBlock((BerkasRf.Isi)null, "");
        moduleDiagram.LoadDiagram((BerkasPmic.BoardDocument)null);
        rfPmicPanel.LoadBoard((BerkasPmic.BoardDocument)null);
        uiPmicPanel.LoadBoard((BerkasPmic.BoardDocument)null);
        pinMessageLabel.Text = message;
        pinMessageOverlay.IsVisible = true;
        UpdateSourceTabs();
    }

    /// <summary>
    /// Apakah pilihan diteruskan ke tampilan multilayer papan komparasi.
    /// </summary>
    private bool IsBoardSelectionActive()
    {
        // Selections are routed to the comparison board's multilayer view only when a schematic
        // can be shown and that view exists. Otherwise they go to the main board.
        return CanShowSchematic() && selectedBoard != null && selectedBoard.LayerView != null;
    }

    /// <summary>
    /// Pilihan dari panel uraian pin: pilih net, atau komponen/net berdasarkan nama, di papan.
    /// </summary>
    private void OnSelectionRequested(string netName, string reference)
    {
        // Requests are ignored while isPmicLoaded is set.
        if (isPmicLoaded)
        {
            return;
        }
        bool toLayerView = IsBoardSelectionActive();
        try
        {
            if (!string.IsNullOrEmpty(netName))
            {
                // A net name takes priority. The reference, if any, goes along as the component,
                // and the diagram is told both.
                SelectNetOrComponent(toLayerView, netName, reference);
                ShowNetInDiagramAsync(netName, reference ?? "");
                return;
            }
            if (string.IsNullOrEmpty(reference))
            {
                return;
            }
            if (toLayerView)
            {
                // With only a reference, the multilayer view first tries it as a component name
                // and, if that fails, as a net name. The main board tries it as a net name only.
                if (!selectedBoard.LayerView.PilihKomponenDariLuar(reference))
                {
                    selectedBoard.LayerView.PilihNetDariLuar(reference);
                }
            }
            else
            {
                SelectNetByName(reference);
            }
            ShowNetInDiagramAsync("", reference);
        }
        catch (Exception)
        {
        }
    }

    private void OnNetRequested(string netName)
    {
        if (string.IsNullOrEmpty(netName))
        {
            return;
        }
        SelectNetOrComponent(IsBoardSelectionActive(), netName, null);
    }

    /// <summary>
    /// Sorot sekelompok net dari panel uraian pin di papan.
    /// </summary>
    private void HighlightNets(string title, IList<string> nets)
    {
        if (nets == null || nets.Count == 0)
        {
            return;
        }
        string selected = GetSelectedItem();
        if (IsBoardSelectionActive())
        {
            // With a component selected, the layer view first tries to highlight all of that
            // component's nets in the group. It builds the per-net list only when that returns
            // false.
            if (!string.IsNullOrEmpty(selected) && selectedBoard.LayerView.SorotSemuaNetKomponen(selected, nets))
            {
                return;
            }
            List<ValueTuple<string, Color>> list = new List<ValueTuple<string, Color>>();
            for (int i = 0; i < nets.Count; i++)
            {
                // Colours follow each net's position in the original list, and empty names are
                // skipped without renumbering. For example, ["A", "", "B"] gives A colour 0 and B
                // colour 2.
                if (!string.IsNullOrEmpty(nets[i]))
                {
                    list.Add(new ValueTuple<string, Color>(nets[i], BoardDrawable.WarnaNet(i)));
                }
            }
            selectedBoard.LayerView.PilihNetBanyak(list);
            return;
        }
        // Without an active layer view, the group is shown on the main board with the title and
        // the currently selected item.
        ShowHighlightedNets(title, nets, selected);
    }
}
