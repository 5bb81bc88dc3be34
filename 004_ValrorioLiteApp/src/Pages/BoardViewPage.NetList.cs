/*
 * Handles the board view's net list, search box, pan and pinch gestures, and pad, part and net
 * selection. A tap on a net list row or a search result goes through SelectNetFromRow,
 * ShowSoloNet, FocusComponent or FocusNet, which set the selection on boardDrawable, adjust its
 * Scale and offset, update the status text and invalidate boardCanvas. When the list drives the
 * selection it sets isNetSelectionLocked and isLockedByNetList, and ClearSelection clears them;
 * while the lock is on, SelectPad, FocusComponent and FocusNet only recentre the view. Blinking
 * goes through ApplySeriesPartIndices or StartComponentBlink into StartBlinkTimer, which creates
 * one dispatcher timer on first use and reuses it. RefreshResultTexts and
 * SyncSelectionFromSchematic compare a counter from SetNetPapan with a stored copy and return
 * early when it has not changed.
 */
namespace Valrorio.Lite.App.Pages;

using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Services;
using Label = Microsoft.Maui.Controls.Label;
using Layout = Microsoft.Maui.Controls.Layout;
using Math = System.Math;
using MathF = System.MathF;
using View = Microsoft.Maui.Controls.View;

public partial class BoardViewPage : ITuanRumahJendela, IJedaSiap
{
    void OnNetListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only HistoryEntry selections are handled, and anything else returns early, including an
        // empty selection.
        if (!(e.CurrentSelection.FirstOrDefault() is HistoryEntry set)) return;

        // Clearing SelectedItem lets the same row be tapped again, and the check above drops the
        // empty CurrentSelection that results.
        netList.SelectedItem = null;
        // Nets with an empty name skip InfoNet.TawarkanDiElemen.
        if (set.Net is { } netSet && netSet.Name.Length > 0)
            InfoNet.TawarkanDiElemen(netList, netSet.Name, new KamusNet.Konteks { Papan = boardData }, null, false);

        // When SemuaNetTampil is true, every listed net stays selected on the board, so the row
        // only becomes active, its pads blink and the view recentres. Otherwise ShowSoloNet
        // replaces the selection with this row's net.
        if (SemuaNetTampil)
        {
            SelectNetFromRow(set);
            BlinkNetPads(set.Net);

            // The centre is the middle of the pads' bounding box, not their average: pads at X 10,
            // 12 and 40 centre on X 25. The zoom is left unchanged.
            if (set.Net.Pads.Count > 0)
                CenterViewOn(
                    (set.Net.Pads.Min(p => p.X) + set.Net.Pads.Max(p => p.X)) / 2,
                    (set.Net.Pads.Min(p => p.Y) + set.Net.Pads.Max(p => p.Y)) / 2);

            return;
        }

        ShowSoloNet(set);
    }

    /// <summary>
    /// True in PilihanSolusi.Mode 3 or when showLabelsCheck is ticked; if the checkbox is null, it
    /// counts as unticked.
    /// </summary>
    bool SemuaNetTampil => PilihanSolusi.Mode == 3 || showLabelsCheck?.IsChecked == true;

    /// <summary>
    /// Puts the net of each netHistory row into the selection through SelectNetsWithSeries, clears
    /// the pad and part selection, locks the selection to the list and zooms to fit all those nets.
    /// </summary>
    void ShowAllNetsOnBoard()
    {
        if (boardData is null || netHistory.Count == 0) return;

        var net = new List<NetInfo>(netHistory.Count);
        for (var i = 0; i < netHistory.Count; i++)
            net.Add(netHistory[i].Net);

        SelectNetsWithSeries(net);

        boardDrawable.SelectedPad = null;
        boardDrawable.SelectedComponent = null;

        isNetSelectionLocked = true;
        isLockedByNetList = true;
        UpdateButtonStyle();

        FitSelectedNetsInView();
        RefreshSelectionStatus();
        boardCanvas.Invalidate();
    }

    void OnShowAllCheckedChanged(object sender, EventArgs e)
    {
        if (boardData is null || netHistory.Count == 0) return;

        if (showLabelsCheck.IsChecked)
        {
            ShowAllNetsOnBoard();

            return;
        }

        // On untick, if PilihanSolusi.Mode is 3 and hoverIndex points at a valid row, that row is
        // shown alone. In every other case the selection is cleared and the row results are kept.
        if (PilihanSolusi.Mode == 3 && hoverIndex >= 0 && hoverIndex < netHistory.Count)
            ShowSoloNet(netHistory[hoverIndex]);
        else
            ClearSelection(false);
    }

    void OnBoardRefresh(object sender, EventArgs e)
    {
        ApplyViewerState();
        boardCanvas.Invalidate();
    }

    void OnPanelTapped(object sender, TappedEventArgs e)
    {
        SetPanelVisible(false);
    }

    static void RemoveFromParent(View view)
    {
        // A null view does nothing, and a view whose Parent is not a Layout stays attached.
        if (view is null) return;

        if (view.Parent is Layout parent)
            parent.Remove(view);
    }

    void SetPanelVisible(bool show)
    {
        // isLayoutDirty doubles as the flag that UpdateViewVisibility reads to decide whether
        // pathBorder is shown.
        isLayoutDirty = show;
        UpdateViewVisibility();
    }

    void UpdateViewVisibility()
    {
        if (pathBorder is null) return;

        // pathBorder and netPanelBorder never show together: the panel shows only when pathBorder
        // is hidden and PilihanSolusi.Mode is 0.
        var showModal = isLayoutDirty;
        var showPanel = !showModal && PilihanSolusi.Mode == 0;

        pathBorder.IsVisible = showModal;
        if (netPanelBorder is not null)
            netPanelBorder.IsVisible = showPanel;

        // The IsVisible flags are always set, but AppShell is only updated while isOnScreen is
        // true.
        if (!isOnScreen) return;

        // Only the visible border goes to AppShell.SetelIsiRel; when neither is visible, both go
        // to AppShell.LepasIsiRel.
        if (showModal)
            AppShell.SetelIsiRel(pathBorder);
        else if (showPanel)
            AppShell.SetelIsiRel(netPanelBorder);
        else
        {
            AppShell.LepasIsiRel(pathBorder);
            AppShell.LepasIsiRel(netPanelBorder);
        }
    }

    void SelectNetFromRow(HistoryEntry entry)
    {
        // hoverIndex tracks the active row and hoverText holds that row's result at the time it
        // was picked; AdvanceToNextResult compares against this text to detect a new result.
        hoverIndex = entry.Nomor;
        hoverText = entry.Hasil;

        MarkActiveRow(entry);
        RefreshNetSummary();

        // In Mode 3 no target is sent to SetNetPapan.
        if (PilihanSolusi.Mode == 3)
            return;

        var nets = boardDrawable.NetTerpilih;
        for (var i = 0; i < nets.Count; i++)
        {
            // The match is by reference, so another NetInfo instance with the same name is not
            // found, and when the net is absent from NetTerpilih nothing is requested.
            if (!ReferenceEquals(nets[i], entry.Net)) continue;

            // The position in NetTerpilih becomes a group number before it is sent, because a
            // paired net shares its partner's number.
            SetNetPapan.MintaSasaran(GetNetGroupIndex(i));

            return;
        }
    }

    void ShowSoloNet(HistoryEntry entry)
    {
        if (boardData is null) return;

        hoverIndex = entry.Nomor;
        hoverText = entry.Hasil;

        MarkActiveRow(entry);

        var nets = new List<NetInfo> { entry.Net };
        SelectNetsWithSeries(nets);

        boardDrawable.NetSolo = -1;
        boardDrawable.SelectedPad = null;
        boardDrawable.SelectedComponent = null;

        // With the lock on, later pad, part and net taps only recentre until ClearSelection runs.
        isNetSelectionLocked = true;
        isLockedByNetList = true;

        UpdateButtonStyle();
        BlinkNetPads(entry.Net);

        FitSelectedNetsInView();
        RefreshSelectionStatus();
        boardCanvas.Invalidate();
    }

    void OnClearClicked(object sender, EventArgs e)
    {
        ClearSelection(true);
    }

    void ClearSelection(bool resetResults)
    {
        // isNetSelectionLocked off lets pad, part and net taps change the selection again instead of
        // only recentring.
        isNetSelectionLocked = false;
        isLockedByNetList = false;
        UpdateButtonStyle();

        // BlinkPad(null) clears both blink targets, so StartBlinkTimer stops the timer and any pad
        // or part blink ends.
        BlinkPad(null);
        SetNetPapan.Kosongkan();

        componentByName.Clear();
        netPairs.Clear();
        boardDrawable.NetSolo = -1;

        // With resetResults false, the row results, the active row and hoverIndex survive and only
        // the selection state is dropped.
        if (resetResults)
        {
            // NaN marks a missing result, and RefreshResultTexts turns it into empty row text.
            foreach (var row in lineByName.Values)
            {
                if (row is not null)
                    row.Hasil = double.NaN;
            }

            for (var i = 0; i < netHistory.Count; i++)
                netHistory[i].Hasil = "";

            MarkActiveRow(null);
            hoverIndex = -1;
            hoverText = "";
        }

        UpdateResultsLabelVisibility();
        UpdateInfoLabel();
    }

    void UpdateButtonStyle()
    {
        if (closeNetButton is null) return;

        // The button colours show the lock state, and the net list border shows only while the
        // lock is on and TambahNetBoleh is true.
        closeNetButton.BackgroundColor = isNetSelectionLocked ? dangerColor : Theme.Current.AccentDeep;
        closeNetButton.TextColor = isNetSelectionLocked ? dangerTextColor : Theme.Current.TextPrimary;
        if (netListBorder is not null)
            netListBorder.IsVisible = isNetSelectionLocked && TambahNetBoleh;
    }

    void FitSelectedNetsInView()
    {
        var netDiproses = boardDrawable.NetTerpilih;
        // Nothing happens until the canvas has a size, so the scale is never computed from a zero
        // width or height.
        if (netDiproses.Count == 0 || boardCanvas.Width <= 0 || boardCanvas.Height <= 0) return;

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;

        foreach (var net in netDiproses)
        {
            foreach (var pad in net.Pads)
            {
                if (pad.X < minX) minX = pad.X;
                if (pad.X > maxX) maxX = pad.X;
                if (pad.Y < minY) minY = pad.Y;
                if (pad.Y > maxY) maxY = pad.Y;
            }
        }

        // If minX is still above maxX, none of the selected nets had a pad.
        if (minX > maxX) return;

        var w = (float)boardCanvas.Width;
        var h = (float)boardCanvas.Height;
        // Each extent is floored at 1 board unit, so a single pad or a straight row of pads does
        // not divide by zero.
        var pw = Math.Max(maxX - minX, 1);
        var ph = Math.Max(maxY - minY, 1);
        // Fits the box into 80% of the canvas on the tighter axis, then clamps to GetMinScale and
        // GetMaxScale. For example, a 1000×600 canvas and a 200×50 box give min(4, 9.6) = 4 before
        // clamping.
        boardDrawable.Scale = Math.Clamp(MathF.Min((float)(w * 0.8 / pw), (float)(h * 0.8 / ph)), GetMinScale(), GetMaxScale());
        boardDrawable.CenterOn((minX + maxX) / 2, (minY + maxY) / 2, w, h);
    }

    void OnBoardPanUpdated(object sender, PanUpdatedEventArgs e)
    {
        // Panning is ignored while isComponentHighlighted is set.
        if (isComponentHighlighted) return;

        switch (e.StatusType)
        {
            case GestureStatus.Started:
                lastPanTotalX = 0;
                lastPanTotalY = 0;
                // isPanStartPending marks the first Running event, which only records the start totals so
                // the first move does not jump by the whole accumulated offset.
                isPanStartPending = true;

                break;

            case GestureStatus.Running:
                if (isPanStartPending)
                {
                    isPanStartPending = false;
                    lastPanTotalX = e.TotalX;
                    lastPanTotalY = e.TotalY;

                    break;
                }

                // Applies only the change since the previous event because TotalX/TotalY are
                // cumulative over the gesture.
                boardDrawable.OffsetX += (float)(e.TotalX - lastPanTotalX);
                boardDrawable.OffsetY += (float)(e.TotalY - lastPanTotalY);
                lastPanTotalX = e.TotalX;
                lastPanTotalY = e.TotalY;
                QueueRedraw();

                break;

            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                isPanStartPending = false;

                break;
        }
    }

    void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
    {
        if (e.Status != GestureStatus.Running) return;

        // ScaleOrigin is relative to the canvas, so it is multiplied by the canvas size to get the
        // pivot in pixels. e.Scale is the change since the previous event, so it multiplies the
        // current Scale.
        var cx = (float)(e.ScaleOrigin.X * boardCanvas.Width);
        var cy = (float)(e.ScaleOrigin.Y * boardCanvas.Height);
        ZoomAtPoint(cx, cy, boardDrawable.Scale * (float)e.Scale);
        QueueRedraw();
    }

    void UpdateInfoLabel()
    {
        // Clears the pad, part and net selection before the status line goes back to the board
        // summary.
        boardDrawable.SelectedNet = null;
        boardDrawable.SelectedComponent = null;
        boardDrawable.SelectedPad = null;
        if (boardData is not null)
        {
            var fiturCari = "   |   SHIFT+click: select several nets at once — on the board and on the net names in the schematic.";

            SetStatusText($"{boardData.Name}: {boardData.Components.Count} components, {boardData.Nets.Count} nets, {boardData.Pads.Count} pads.{fiturCari}");
        }

        HighlightSelectedNets();
        boardCanvas.Invalidate();
    }

    void SelectPad(Pad pad, bool pusatkanKamera = false)
    {
        // While the lock is on, a pad tap only recentres on it, and the selection, status text and
        // highlight stay as they are.
        if (isNetSelectionLocked)
        {
            CenterViewOn(pad.X, pad.Y);

            return;
        }

        boardDrawable.SelectedPad = pad;
        boardDrawable.SelectedComponent = pad.Component;
        boardDrawable.SelectedNet = pad.Net;

        var net = pad.Net;
        // A pad with no net clears netPairs, so no pairing from an earlier selection is left
        // behind.
        if (net is not null)
            SelectNetsWithSeries(new List<NetInfo> { net });
        else
            netPairs.Clear();

        var ukur = pad.NilaiUkur;
        // The measured value is appended after a separator only when it is not empty.
        var nilai = ukur.Length > 0 ? "   |   " + ukur : "";
        // PinName is shown in brackets only when it is set and differs from Pin.
        var namaSpesifik = pad.PinName.Length > 0 && pad.PinName != pad.Pin ? " (" + pad.PinName + ")" : "";
        if (net is not null)
            SetStatusText($"⦿ {pad.Label}{namaSpesifik}  →  NET: {net.Name}  ({net.Pads.Count} pads connected){nilai}");
        else
            SetStatusText($"⦿ {pad.Label}{namaSpesifik} — not connected to any net.{nilai}");

        // Recentring happens only when the caller asks for it, and the zoom is not changed.
        if (pusatkanKamera)
            boardDrawable.CenterOn(pad.X, pad.Y, (float)boardCanvas.Width, (float)boardCanvas.Height);

        HighlightPadNet(pad);

        boardCanvas.Invalidate();
    }

    /// <summary>
    /// Null clears the pad and part blink; otherwise that one pad blinks.
    /// </summary>
    void BlinkPad(Pad pad) =>
        ApplySeriesPartIndices(pad is null ? null : new List<Pad> { pad });

    void SelectPadNetRow(Pad pad)
    {
        var net = pad?.Net;
        if (net is null) return;

        // Only a net already in NetTerpilih reacts; otherwise nothing blinks and no target is
        // requested.
        var setNet = boardDrawable.NetTerpilih;
        for (var i = 0; i < setNet.Count; i++)
        {
            if (setNet[i] != net) continue;

            BlinkNetPads(net);
            FindTextInWeb(net.Name);
            SetNetPapan.MintaSasaran(GetNetGroupIndex(i));

            return;
        }
    }

    /// <summary>
    /// Converts a position in NetTerpilih into a group number that counts only nets that are not
    /// keys in netPairs, after first swapping a paired net for its Item1 partner. For example, with
    /// [A, B, C] and B paired to A, A and B give 0 and C gives 1. An out-of-range index or a net
    /// that is never found gives 0.
    /// </summary>
    int GetNetGroupIndex(int indexNet)
    {
        var nets = boardDrawable.NetTerpilih;
        if (indexNet < 0 || indexNet >= nets.Count) return 0;

        var netTetap = nets[indexNet];
        if (netPairs.TryGetValue(netTetap, out var aslinya))
            netTetap = aslinya.Item1;

        var noUrut = 0;
        for (var i = 0; i < nets.Count; i++)
        {
            if (nets[i] == netTetap) return noUrut;
            if (!netPairs.ContainsKey(nets[i])) noUrut++;
        }

        return 0;
    }

    /// <summary>
    /// Fills componentByName for each lineByName row whose Komponen names a board part with pads.
    /// Rows with an empty Komponen are skipped, and rows whose part is absent or has no pads are
    /// counted and reported on detailLabel.
    /// </summary>
    void MapComponentsToRows()
    {
        if (boardData is null) return;

        var hilang = 0;
        foreach (var baris in lineByName.Values)
        {
            if (baris.Komponen.Length == 0) continue;

            if (boardData.Components.TryGetValue(baris.Komponen, out var komponen) && komponen.Pads.Count > 0)
                componentByName[baris.Nama] = komponen;
            else
                hilang++;
        }

        if (hilang > 0 && detailLabel is not null)
            detailLabel.Text += "  ·  " + hilang + " parts missing";
    }

    void BlinkNetPads(NetInfo net) =>
        ApplySeriesPartIndices(net is null || net.Pads.Count == 0 ? null : GetNetPads(net));

    IReadOnlyList<Pad> GetNetPads(NetInfo net) => net.Pads;

    void ApplySeriesPartIndices(IReadOnlyList<Pad> pad)
    {
        // Pad blinking and part blinking are exclusive, so setting one clears the other.
        boardDrawable.PadKedip = pad;
        boardDrawable.KomponenKedip = null;
        StartBlinkTimer();
    }

    void StartComponentBlink(ComponentInfo komponen)
    {
        boardDrawable.KomponenKedip = komponen is not null && komponen.Pads.Count > 0 ? komponen : null;
        boardDrawable.PadKedip = null;
        StartBlinkTimer();
    }

    void StartBlinkTimer()
    {
        // KedipNyala is set true on every start, so each blink begins in its on phase.
        boardDrawable.KedipNyala = true;

        // With nothing to blink, the timer is stopped but kept, and one redraw removes the old
        // blink.
        if (!(boardDrawable.PadKedip is { Count: > 0 } || boardDrawable.KomponenKedip is not null))
        {
            blinkTimer?.Stop();
            boardCanvas.Invalidate();
            return;
        }

        // The timer is created once with a 450 ms interval, and OnBlinkTick is attached only here,
        // so the handler is never added twice.
        if (blinkTimer is null)
        {
            blinkTimer = Dispatcher.CreateTimer();
            blinkTimer.Interval = TimeSpan.FromMilliseconds(450);
            blinkTimer.Tick += OnBlinkTick;
        }

        if (!blinkTimer.IsRunning) blinkTimer.Start();
        boardCanvas.Invalidate();
    }

    void RefreshResultTexts()
    {
        var cap = SetNetPapan.CapHasil;
        // SetNetPapan.CapHasil works as a change counter: the texts are rebuilt only when it
        // differs from the copy kept in pendingIndex.
        if (cap == pendingIndex) return;
        pendingIndex = cap;

        if (netHistory.Count == 0) return;

        for (var i = 0; i < netHistory.Count; i++)
        {
            var s = "";
            // Row text comes from the lineByName entry keyed by the net's name, and a missing
            // entry or a NaN result gives an empty string. For example, HasilJenis 2 with Hasil
            // 1.5 gives "V 1.500", and other HasilJenis values get no prefix.
            if (lineByName.TryGetValue(netHistory[i].Net.Name, out var b) && b is not null && !double.IsNaN(b.Hasil))
                s = (b.HasilJenis == 1 ? "D " : b.HasilJenis == 2 ? "V " : "") + b.Hasil.ToString("0.000");

            netHistory[i].Hasil = s;
        }

        UpdateResultsLabelVisibility();
        AdvanceToNextResult();
    }

    void UpdateResultsLabelVisibility()
    {
        if (closeNetButton is null) return;

        var adaHasil = false;
        for (var i = 0; i < netHistory.Count; i++)
        {
            if (netHistory[i].Hasil.Length == 0) continue;

            adaHasil = true;
            break;
        }

        // closeNetButton shows only when at least one row has a result.
        closeNetButton.IsVisible = adaHasil;
    }

    void MarkActiveRow(HistoryEntry choice)
    {
        for (var i = 0; i < netHistory.Count; i++)
            netHistory[i].Aktif = choice is not null && ReferenceEquals(netHistory[i], choice);
    }

    /// <summary>
    /// In Mode 3, moves to the next row once the current row has a result that differs from
    /// hoverText.
    /// </summary>
    void AdvanceToNextResult()
    {
        if (PilihanSolusi.Mode != 3) return;
        if (hoverIndex is < 0 || hoverIndex >= netHistory.Count) return;

        var hasil = netHistory[hoverIndex].Hasil;
        if (hasil.Length == 0) return;

        // If the text matches what it was when the row was picked, no new result has arrived yet.
        if (string.Equals(hasil, hoverText, StringComparison.Ordinal)) return;

        var lanjut = hoverIndex + 1;
        // After the last row, hoverIndex becomes -1, so later calls return early.
        if (lanjut >= netHistory.Count)
        {
            hoverIndex = -1;
            return;
        }

        if (SemuaNetTampil)
        {
            SelectNetFromRow(netHistory[lanjut]);
            BlinkNetPads(netHistory[lanjut].Net);
        }
        else
            ShowSoloNet(netHistory[lanjut]);

        try { netList.ScrollTo(netHistory[lanjut], null, ScrollToPosition.MakeVisible, false); }
        catch (Exception) { /* pelompatan kecil daftar tak pernah boleh membatalkan pemajuan */ }
    }

    void SyncSelectionFromSchematic()
    {
        var sorot = SetNetPapan.CapSorot;
        // Uses the same change-counter check as RefreshResultTexts, with CapSorot and retryCount.
        if (sorot == retryCount) return;
        retryCount = sorot;

        if (boardData is null) return;

        var set = SetNetPapan.Di(SetNetPapan.Sorot);
        if (set is null)
        {
            BlinkPad(null);

            return;
        }

        // Linear scan by exact, case-sensitive name. No SetNetPapan entry or no match clears the
        // blink.
        foreach (var net in boardData.Nets.Values)
        {
            if (!string.Equals(net.Name, set.Nama, StringComparison.Ordinal)) continue;

            BlinkNetPads(net);
            FindTextInWeb(net.Name);

            return;
        }

        BlinkPad(null);
    }

    void CenterViewOn(double cx, double cy)
    {
        if (boardCanvas.Width <= 0 || boardCanvas.Height <= 0) return;

        boardDrawable.CenterOn(cx, cy, (float)boardCanvas.Width, (float)boardCanvas.Height);
        boardCanvas.Invalidate();
    }

    void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // Null or whitespace-only input hides the results.
        var cari = e.NewTextValue?.Trim() ?? "";
        if (boardData is null || cari.Length < 1)
        {
            searchResultsBorder.IsVisible = false;

            return;
        }

        var hasil = new List<SearchItem>();

        // Lists up to 12 parts and then up to 12 nets, matched case-insensitively, shortest names
        // first with ties in alphabetical order, so "R1" ranks above "R10".
        foreach (var comp in boardData.Components.Values
            .Where(c => c.Name.Contains(cari, StringComparison.OrdinalIgnoreCase))
            .OrderBy(c => c.Name.Length)
            .ThenBy(c => c.Name)
            .Take(12))
        {
            hasil.Add(new SearchItem($"🔲 {comp.Name}   (part, {comp.Pads.Count} pins)", comp, null));
        }

        foreach (var net in boardData.Nets.Values
            .Where(n => n.Name.Contains(cari, StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n.Name.Length)
            .ThenBy(n => n.Name)
            .Take(12))
        {
            hasil.Add(new SearchItem($"⚡ {net.Name}   (net, {net.Pads.Count} pads)", null, net));
        }

        componentList.ItemsSource = hasil;
        searchResultsBorder.IsVisible = hasil.Count > 0;
    }

    void OnSearchSubmitted(object sender, EventArgs e)
    {
        // Submitting activates the top result, which is a part whenever any part matched.
        var daftar = componentList.ItemsSource as List<SearchItem>;
        if (daftar is { Count: > 0 })
            ActivateSearchResult(daftar[0]);
    }

    void OnSearchResultSelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not SearchItem pilih) return;

        componentList.SelectedItem = null;
        ActivateSearchResult(pilih);
    }

    void ActivateSearchResult(SearchItem pilih)
    {
        // Shift on a net result, with TambahNetBoleh true, toggles that net in the selection and
        // leaves the result list open.
        if (IsShiftHeld() && TambahNetBoleh && pilih.Net is { } netPencarian)
        {
            ToggleNetSelection(netPencarian);

            return;
        }

        searchResultsBorder.IsVisible = false;
        searchEntry.Unfocus();

        if (pilih.Component is not null)
            FocusComponent(pilih.Component);
        else if (pilih.Net is not null)
            FocusNet(pilih.Net);
    }

    void FocusComponent(ComponentInfo choice)
    {
        // Parts without pads are ignored.
        if (choice.Pads.Count == 0) return;

        if (isNetSelectionLocked)
        {
            CenterViewOn(choice.CenterX, choice.CenterY);

            return;
        }

        var w = (float)boardCanvas.Width;
        var h = (float)boardCanvas.Height;

        boardDrawable.SelectedComponent = choice;
        boardDrawable.SelectedNet = null;
        boardDrawable.SelectedPad = null;
        // The current zoom is kept but held within 150 to 600 rather than fitted to the part, and
        // GetMinScale and GetMaxScale are not used here.
        boardDrawable.Scale = Math.Clamp(boardDrawable.Scale, 150f, 600f);
        boardDrawable.CenterOn(choice.CenterX, choice.CenterY, w, h);

        StartComponentBlink(choice);
        SetStatusText($"🔲 {choice.Name}: {choice.Pads.Count} pins. Tap one of its pads to see the net.");
        boardCanvas.Invalidate();
    }

    void FocusNet(NetInfo net)
    {
        if (net.Pads.Count == 0) return;

        if (isNetSelectionLocked)
        {
            CenterViewOn((net.Pads.Min(p => p.X) + net.Pads.Max(p => p.X)) / 2, (net.Pads.Min(p => p.Y) + net.Pads.Max(p => p.Y)) / 2);

            return;
        }

        var w = (float)boardCanvas.Width;
        var h = (float)boardCanvas.Height;

        boardDrawable.SelectedNet = net;
        boardDrawable.SelectedComponent = null;
        boardDrawable.SelectedPad = null;
        // Fits one net the same way FitSelectedNetsInView fits every selected net: 80% of the
        // canvas on the tighter axis, with extents floored at 1.
        var minX = net.Pads.Min(p => p.X);
        var maxX = net.Pads.Max(p => p.X);
        var minY = net.Pads.Min(p => p.Y);
        var maxY = net.Pads.Max(p => p.Y);
        var pw = Math.Max(maxX - minX, 1);
        var ph = Math.Max(maxY - minY, 1);
        boardDrawable.Scale = Math.Clamp(MathF.Min((float)(w * 0.8 / pw), (float)(h * 0.8 / ph)), GetMinScale(), GetMaxScale());
        boardDrawable.CenterOn((minX + maxX) / 2, (minY + maxY) / 2, w, h);

        SetStatusText($"⚡ NET {net.Name}: {net.Pads.Count} pads connected.");
        boardCanvas.Invalidate();
    }
}
