/*
 * Routes a picked component and net to one of three panels chosen by activeMode: 0 for the IC
 * detail panel, 1 for the RF block selector, 2 for the kamus diagram. Also handles pan and pinch
 * on the board view, and uses the loaded PMIC document to find a source pad for each power net.
 * From those start nets it extends the selection through series resistors and inductors. It also
 * builds and refreshes the mode buttons, the multilayer host and the tab strip. LoadPmicFile must
 * set pendingPmicFile before FindStartPad and FindOutputPad can return a pad; until then they
 * return null.
 */
using System;
using System.Collections.Generic;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Multilayer;
using BoardData = Valrorio.Lite.App.BoardViewer.BoardData;
using Pad = Valrorio.Lite.App.BoardViewer.Pad;
using Valrorio.Lite.App.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace Valrorio.Lite.App.Pages;

public sealed partial class DetailHpPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    private void RouteSelection(string component, string net)
    {
        // Selection is ignored while the content root is hidden or not yet built.
        if (contentRoot == null || !contentRoot.IsVisible) { return; }
        // isRoutingSelection stays true only for the length of this routing. The finally block clears it
        // even when a panel throws, and that exception is swallowed.
        isRoutingSelection = true;
        try
        {
            // If a panel can take the component itself, routing ends here. Otherwise only the net
            // is passed, with an empty component, to the diagram or IC panel. Mode 1 has no
            // net-only fallback.
            if (TrySelectNet(component, net, true)) { return; }
            if (activeMode == 2)
            {
                if (kamusView.ContainsNet(net)) { kamusView.SelectNet("", net); }
            }
            else if (activeMode == 0)
            {
                icPanel.SelectNet("", net);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            isRoutingSelection = false;
        }
    }

    /// <summary>
    /// The current mode is kept when its panel can show the component. Otherwise the order is RF
    /// block, connector diagram, IC details, then module diagram. For example, in mode 0 with no IC
    /// details but an RF block, mode becomes 1. Returns false, changing nothing, when the component
    /// is empty or no panel knows it.
    /// </summary>
    private bool TrySelectNet(string component, string net, bool animate)
    {
        if (string.IsNullOrEmpty(component)) { return false; }
        bool hasNet = !string.IsNullOrEmpty(net);
        bool usesConnector = kamusView.UsesConnector(component);
        bool hasDetails = icPanel.HasDetails(component);
        bool hasBlock = rfSelector.HasBlock(component);
        // A module counts as in the diagram only if no net was given or the diagram holds that
        // net; a connector always counts.
        bool inDiagram = usesConnector || (kamusView.HasModule(component) && (!hasNet || kamusView.ContainsNet(net)));

        int mode;
        if (activeMode == 2 && inDiagram) { mode = 2; }
        else if (activeMode == 1 && hasBlock) { mode = 1; }
        else if (activeMode == 0 && hasDetails) { mode = 0; }
        else if (hasBlock) { mode = 1; }
        else if (usesConnector) { mode = 2; }
        else if (hasDetails) { mode = 0; }
        else if (inDiagram) { mode = 2; }
        else { return false; }

        // The animated path goes through SetMode, which also calls SetModeAsync. The other path
        // only sets the field and restyles.
        if (activeMode != mode)
        {
            if (animate) { SetMode(mode); }
            else { activeMode = mode; RefreshVisibility(); }
        }

        // With no net, mode 2 gets an empty net, mode 1 selects the whole block, and mode 0 asks
        // for the IC itself.
        if (mode == 2)
        {
            kamusView.SelectNet(component, hasNet ? net : "");
        }
        else if (mode == 1)
        {
            if (hasNet) { rfSelector.FocusNet(component, net); }
            else { rfSelector.SelectBlock(component); }
        }
        else if (hasNet)
        {
            icPanel.SelectNet(component, net);
        }
        else
        {
            icPanel.RequestIcSelection(component);
        }
        return true;
    }

    /// <summary>
    /// TotalX and TotalY are cumulative since the gesture started, so the last totals are
    /// subtracted to get a per-update delta. For example, totals 10 then 25 move the offset by 10
    /// then 15. Started resets the baseline to zero.
    /// </summary>
    private void OnPanUpdated(object sender, PanUpdatedEventArgs e)
    {
        if (boardData == null) { return; }
        if (e.StatusType == GestureStatus.Started)
        {
            panLastX = 0d;
            panLastY = 0d;
            return;
        }
        if (e.StatusType != GestureStatus.Running) { return; }
        boardDrawable.OffsetX += (float)(e.TotalX - panLastX);
        boardDrawable.OffsetY += (float)(e.TotalY - panLastY);
        panLastX = e.TotalX;
        panLastY = e.TotalY;
        boardView.Invalidate();
    }

    /// <summary>
    /// ScaleOrigin is a fraction of the view, so it is multiplied by the view size to get a pixel
    /// point. e.Scale is the change since the last update, so it multiplies the current scale.
    /// </summary>
    private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
    {
        if (boardData == null) { return; }
        if (e.Status != GestureStatus.Running) { return; }
        ZoomAt((float)(e.ScaleOrigin.X * boardView.Width), (float)(e.ScaleOrigin.Y * boardView.Height), boardDrawable.Scale * (float)e.Scale);
    }

    /// <summary>
    /// The wheel hook is attached once the view's platform handler exists.
    /// </summary>
    private void WireHandlers()
    {
        boardView.HandlerChanged += AttachWheelHandler;
    }

    /// <summary>
    /// Returns 0 when the view or board size is unknown, which callers treat as "no fit scale".
    /// Example: view 1000×600, rotated board 200×100 gives min(920/200, 520/100) = 4.6, times 0.8 =
    /// 3.68.
    /// </summary>
    private float ComputeFitScale()
    {
        if (boardData == null) { return 0f; }
        double viewWidth = boardView.Width;
        double viewHeight = boardView.Height;
        if (viewWidth <= 0d || viewHeight <= 0d) { return 0f; }
        double boardWidth = boardDrawable.LebarPutar;
        double boardHeight = boardDrawable.TinggiPutar;
        if (boardWidth <= 0d || boardHeight <= 0d) { return 0f; }
        double fit = Math.Min((viewWidth - 80d) / boardWidth, (viewHeight - 80d) / boardHeight);
        // The negated test also rejects NaN, not only zero or negative values.
        if (!(fit > 0d)) { return 0f; }
        return (float)(fit * 0.8);
    }

    /// <summary>
    /// Zooms about (x, y). If screen = offset + point × scale, the board point under (x, y) stays
    /// under it. Example: offset 0, x 100, scale 2 to 4 gives factor 2 and a new offset of 100 −
    /// 100×2 = −100. Board point 50 then lands at −100 + 50×4 = 100. The scale is clamped between
    /// the fit scale (or 1 when unknown) and 3200.
    /// </summary>
    private void ZoomAt(float x, float y, float scale)
    {
        float current = boardDrawable.Scale;
        if (current <= 0f || scale <= 0f) { return; }
        float minimum = ComputeFitScale();
        if (minimum <= 0f) { minimum = 1f; }
        if (scale < minimum) { scale = minimum; }
        if (scale > 3200f) { scale = 3200f; }
        float factor = scale / current;
        boardDrawable.OffsetX = x - (x - boardDrawable.OffsetX) * factor;
        boardDrawable.OffsetY = y - (y - boardDrawable.OffsetY) * factor;
        boardDrawable.Scale = scale;
        boardView.Invalidate();
    }

    /// <summary>
    /// Scans PMIC rows for this net whose normalized direction is "out". It then looks for a pad on
    /// the net whose component matches the row's IC and whose pin number or name matches any listed
    /// pin. The first hit wins. With no hit it falls back to the external USB and battery sources.
    /// </summary>
    private Pad FindStartPad(NetInfo net)
    {
        if (net == null || pendingPmicFile == null || pendingPmicFile.Baris == null) { return null; }
        for (int i = 0; i < pendingPmicFile.Baris.Count; i++)
        {
            BerkasPmic.Baris row = pendingPmicFile.Baris[i];
            if (row == null || row.Kaki == null || row.Kaki.Count == 0) { continue; }
            if (!string.Equals(row.Netname ?? "", net.Name, StringComparison.OrdinalIgnoreCase)) { continue; }
            // Arah is trimmed and passed through BerkasPmic.Baru before the case-insensitive
            // compare with "out".
            if (!string.Equals(BerkasPmic.Baru((row.Arah ?? "").Trim()), "out", StringComparison.OrdinalIgnoreCase)) { continue; }
            for (int p = 0; p < net.Pads.Count; p++)
            {
                Pad pad = net.Pads[p];
                if (pad.Component == null) { continue; }
                if (!string.Equals(pad.Component.Name ?? "", row.Ic ?? "", StringComparison.OrdinalIgnoreCase)) { continue; }
                for (int k = 0; k < row.Kaki.Count; k++)
                {
                    string pin = row.Kaki[k];
                    if (SameValue(pad.Pin, pin) || SameValue(pad.PinName, pin)) { return pad; }
                }
            }
        }
        return FindOutputPad(net);
    }

    /// <summary>
    /// USB sources are searched before battery sources. A source pad counts only if its net matches
    /// and its role is exactly "VBUS" or "Battery +", compared case-sensitively. The result is the
    /// first pad on the net whose component name matches the source's Ref.
    /// </summary>
    private Pad FindOutputPad(NetInfo net)
    {
        if (net == null || pendingPmicFile == null || pendingPmicFile.Luar == null) { return null; }
        List<BerkasPmic.Luar> sources = new List<BerkasPmic.Luar>();
        if (pendingPmicFile.Luar.Usb != null) { sources.AddRange(pendingPmicFile.Luar.Usb); }
        if (pendingPmicFile.Luar.Baterai != null) { sources.AddRange(pendingPmicFile.Luar.Baterai); }
        foreach (BerkasPmic.Luar source in sources)
        {
            if (source == null || source.Pad == null) { continue; }
            foreach (BerkasPmic.PadLuar sourcePad in source.Pad)
            {
                if (sourcePad == null) { continue; }
                if (!string.Equals(sourcePad.Net ?? "", net.Name, StringComparison.OrdinalIgnoreCase)) { continue; }
                if (sourcePad.Peran != "VBUS" && sourcePad.Peran != "Battery +") { continue; }
                for (int i = 0; i < net.Pads.Count; i++)
                {
                    if (net.Pads[i].Component == null) { continue; }
                    if (string.Equals(net.Pads[i].Component.Name ?? "", source.Ref ?? "", StringComparison.OrdinalIgnoreCase))
                    {
                        return net.Pads[i];
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Looks for a pad on this net whose component is classed as 3 and whose far side, from
    /// JalurSeri.Seberang, lies on a different, smaller net that holds the start component. That
    /// series part's pad replaces the start pad as the source. Otherwise the given pad, possibly
    /// null, is returned.
    /// </summary>
    private static Pad ResolveSeriesPad(NetInfo net, Pad pad)
    {
        if (net == null || pad == null || pad.Component == null) { return pad; }
        for (int i = 0; i < net.Pads.Count; i++)
        {
            Pad candidate = net.Pads[i];
            if (candidate.Component == null || BoardDrawable.ClassifyComponent(candidate.Component.Name) != 3) { continue; }
            Pad opposite = JalurSeri.Seberang(candidate.Component, candidate);
            if (opposite != null && opposite.Net != null && !ReferenceEquals(opposite.Net, net)
                && opposite.Net.Pads.Count < net.Pads.Count && FindPadByComponent(opposite.Net, pad.Component) != null)
            {
                return candidate;
            }
        }
        return pad;
    }

    /// <summary>
    /// Applies to a class-3 entry pad on a reached net. If this net also holds the start component
    /// and is smaller than the net on the pad's far side, the start component's pad becomes the
    /// source instead. Any failed check keeps the entry pad.
    /// </summary>
    private static Pad ResolveBridgePad(Pad pad, NetInfo net, ComponentInfo component)
    {
        if (pad == null || pad.Component == null || net == null) { return pad; }
        if (BoardDrawable.ClassifyComponent(pad.Component.Name) != 3) { return pad; }
        Pad match = FindPadByComponent(net, component);
        if (match == null) { return pad; }
        Pad opposite = JalurSeri.Seberang(pad.Component, pad);
        if (opposite == null || opposite.Net == null) { return pad; }
        if (net.Pads.Count >= opposite.Net.Pads.Count) { return pad; }
        return match;
    }

    /// <summary>
    /// Matches by reference, not by name, and returns the first pad found.
    /// </summary>
    private static Pad FindPadByComponent(NetInfo net, ComponentInfo component)
    {
        if (net == null || component == null) { return null; }
        for (int i = 0; i < net.Pads.Count; i++)
        {
            if (ReferenceEquals(net.Pads[i].Component, component)) { return net.Pads[i]; }
        }
        return null;
    }

    /// <summary>
    /// Trimmed values match case-insensitively or as equal integers, so "07" matches "7". An empty
    /// or null side never matches.
    /// </summary>
    private static bool SameValue(string left, string right)
    {
        string a = (left ?? "").Trim();
        string b = (right ?? "").Trim();
        if (a.Length == 0 || b.Length == 0) { return false; }
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) { return true; }
        return long.TryParse(a, out long first) && long.TryParse(b, out long second) && first == second;
    }

    /// <summary>
    /// Flags are cleared first, so stale flags disappear even on the early return. Each component
    /// name gets at most one flag, compared case-insensitively. A net with no matching entry in
    /// pads gets no flag.
    /// </summary>
    private void ShowSourceFlags(IList<NetInfo> nets, IList<Pad> pads)
    {
        boardDrawable.KosongkanBenderaJalur();
        if (boardData == null || nets == null) { return; }
        HashSet<string> flagged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < nets.Count; i++)
        {
            Pad pad = i < pads.Count ? pads[i] : null;
            if (pad != null && pad.Component != null && flagged.Add(pad.Component.Name))
            {
                boardDrawable.TambahBenderaJalur(pad.Component, Bahasa.Translate("SUMBER") + "  " + pad.Component.Name, nets[i] == null ? "" : nets[i].Name);
            }
        }
    }

    /// <summary>
    /// selected, colors, depths and sourcePads are parallel lists, one entry per highlighted net,
    /// handed to the drawable together. startNets and startPads hold only the first-pass nets, so
    /// their indexes equal the first entries of selected.
    /// </summary>
    private void BuildNetSelection(IList<NetInfo> nets)
    {
        List<NetInfo> selected = new List<NetInfo>();
        List<int> colors = new List<int>();
        List<int> depths = new List<int>();
        List<Pad> sourcePads = new List<Pad>();
        List<NetInfo> startNets = new List<NetInfo>();
        List<Pad> startPads = new List<Pad>();
        if (nets != null)
        {
            for (int i = 0; i < nets.Count; i++)
            {
                NetInfo net = nets[i];
                // Duplicate nets, compared by reference, are skipped. The color index still comes
                // from the input position i, so a duplicate at index 1 makes the next net use
                // color 2.
                if (net == null || selected.Exists(n => ReferenceEquals(n, net))) { continue; }
                Pad start = FindStartPad(net);
                selected.Add(net);
                colors.Add(i);
                depths.Add(0);
                sourcePads.Add(ResolveSeriesPad(net, start));
                startNets.Add(net);
                startPads.Add(start);
            }

            int added = 0;
            // The 48-net budget is shared by all start nets, so earlier ones can use it up before
            // later ones are extended.
            for (int s = 0; s < startNets.Count && added < 48; s++)
            {
                // A start net without a found start pad is highlighted but not extended through
                // series parts.
                if (startPads[s] == null) { continue; }
                List<JalurSeri.Sambungan> links = JalurSeri.Lanjutan(boardData, startNets[s], "resistor,induktor", 24, true);
                for (int l = 0; l < links.Count; l++)
                {
                    if (added >= 48) { break; }
                    // Reached nets more than two series steps away are not added, even though
                    // Lanjutan is asked for up to 24.
                    if (links[l].Dalam > 2) { continue; }
                    NetInfo next = links[l].Net;
                    if (next == null || selected.Exists(n => ReferenceEquals(n, next))) { continue; }
                    selected.Add(next);
                    // colors[s] is the start net's color, since index s in startNets matches index
                    // s in the first-pass lists.
                    colors.Add(colors[s]);
                    depths.Add(links[l].Dalam);
                    sourcePads.Add(ResolveBridgePad(links[l].Masuk, next, startPads[s].Component));
                    added++;
                }
            }
        }

        // Only the first start net decides defaultComponent; if its start pad is null, it becomes
        // null.
        defaultComponent = startPads.Count > 0 && startPads[0] != null ? startPads[0].Component : null;
        boardDrawable.PilihNet(selected);
        boardDrawable.PatokNomorWarna(colors);
        boardDrawable.PatokDalamSeri(depths);
        boardDrawable.PatokPadSumber(sourcePads);
        boardDrawable.NetSolo = -1;
        ShowSourceFlags(startNets, startPads);
        // AdaAliran is read after the new nets, colors, depths and source pads are set, so the
        // animation follows the new selection.
        SetFlowAnimation(boardDrawable.AdaAliran);
    }

    /// <summary>
    /// The timer is created once and its Tick handler is subscribed only then, so repeated calls
    /// never add another handler. It ticks every 33 ms, about 30 times per second. Turning it off
    /// also resets the flow phase to 0.
    /// </summary>
    private void SetFlowAnimation(bool on)
    {
        boardDrawable.AliranNyala = on;
        if (!on)
        {
            if (flowAnimationTimer != null && flowAnimationTimer.IsRunning) { flowAnimationTimer.Stop(); }
            boardDrawable.FaseAliran = 0f;
            return;
        }
        if (flowAnimationTimer == null)
        {
            flowAnimationTimer = Dispatcher.CreateTimer();
            flowAnimationTimer.Interval = TimeSpan.FromMilliseconds(33);
            flowAnimationTimer.Tick += OnFlowAnimationTick;
        }
        if (!flowAnimationTimer.IsRunning) { flowAnimationTimer.Start(); }
    }

    /// <summary>
    /// pendingPmicFile is set before the panels load, as the source-pad search depends on it. The
    /// RF content for the highlighted path is null when none is cached. contentRoot is made visible
    /// before RefreshVisibility, which reads that flag.
    /// </summary>
    private void LoadPmicFile(BerkasPmic.BoardDocument document)
    {
        if (document == null) { return; }
        pendingPmicFile = document;
        icPanel.LoadBoard(document);
        BerkasRf.Isi rf;
        recentRf.TryGetValue(highlightedPath ?? "", out rf);
        rfSelector.LoadBlock(rf, "");
        kamusView.LoadDiagram(document);
        if (viewMode == 0) { RenderDiagram(); }
        if (contentRoot != null) { contentRoot.IsVisible = true; }
        RefreshVisibility();
        emptyStatePanel.IsVisible = false;
        hintLabel.IsVisible = false;
    }

    /// <summary>
    /// The grid holding datasheetWeb is shown only in view mode 0.
    /// </summary>
    private View BuildViewerGrid()
    {
        boardModePanel = new Grid
        {
            IsVisible = viewMode == 0
        };
        boardModePanel.Add(datasheetWeb);
        return boardModePanel;
    }

    /// <summary>
    /// Returns null when nothing is cached for the highlighted path; a null path is looked up as
    /// "".
    /// </summary>
    private BerkasRf.Isi GetRfFile()
    {
        recentRf.TryGetValue(highlightedPath ?? "", out var rf);
        return rf;
    }

    /// <summary>
    /// The pending type name is cleared before selecting, so one navigation triggers the selection
    /// only once.
    /// </summary>
    private void OnWebNavigated(object sender, WebNavigatedEventArgs e)
    {
        var name = currentTypeName;
        if (string.IsNullOrEmpty(name)) { return; }
        currentTypeName = null;
        SelectNetsAsync(new List<string> { name }, null);
    }

    /// <summary>
    /// The buttons stand for modes 0, 1 and 2 in that order, matching the styling in
    /// RefreshVisibility.
    /// </summary>
    private View BuildTabButtons()
    {
        powerSocTabButton = CreateTabButton("Power & SoC");
        transceiverTabButton = CreateTabButton("Transceiver");
        uiCameraTabButton = CreateTabButton("UI & Camera");
        powerSocTabButton.Clicked += OnPowerSocTabClicked; transceiverTabButton.Clicked += OnTransceiverTabClicked; uiCameraTabButton.Clicked += OnUiCameraTabClicked;
        return new HorizontalStackLayout { Spacing = 6, Padding = new Thickness(10, 8, 10, 0), Children = { powerSocTabButton, transceiverTabButton, uiCameraTabButton } };
    }

    /// <summary>
    /// Visibility is updated at once, and SetModeAsync runs even when the mode is unchanged.
    /// </summary>
    private void SetMode(int mode)
    {
        if (activeMode != mode) { activeMode = mode; RefreshVisibility(); }
        SetModeAsync(mode);
    }

    private static Microsoft.Maui.Controls.Button CreateTabButton(string text)
    {
        return new Button
        {
            Text = text, FontSize = 12, Padding = new Thickness(12, 4), MinimumHeightRequest = 30, CornerRadius = 6, BorderWidth = 1,
            HorizontalOptions = LayoutOptions.Start
        };
    }

    /// <summary>
    /// Unlike TrySelectNet, the diagram wins first when detailLevel is 2 and it knows the component
    /// or the net. After that come IC details, then RF block, then module. If nothing matches, only
    /// the net is focused. The mode switch is not animated.
    /// </summary>
    private void RouteByKind(string component, string net)
    {
        int mode;
        if (detailLevel == 2 && (kamusView.HasModule(component) || kamusView.ContainsNet(net))) { mode = 2; }
        else if (icPanel.HasDetails(component)) { mode = 0; }
        else if (rfSelector.HasBlock(component)) { mode = 1; }
        else if (kamusView.HasModule(component)) { mode = 2; }
        else { FocusNet(net); return; }
        if (activeMode != mode) { activeMode = mode; RefreshVisibility(); }
        if (mode == 2) { kamusView.SelectNet(component, net); }
        else if (mode == 1) { rfSelector.FocusNet(component, net); }
        else { icPanel.SelectNet(component, net); }
    }

    /// <summary>
    /// Mode 0 toggles no panel here; only the analysis and kamus panels are shown or hidden, and
    /// only while the content root is visible.
    /// </summary>
    private void RefreshVisibility()
    {
        bool visible = contentRoot != null && contentRoot.IsVisible;
        if (footerBar != null) { footerBar.IsVisible = visible; }
        SetViewVisible(analysisPanel, visible && activeMode == 1);
        SetViewVisible(kamusPanelHost, visible && activeMode == 2);
        if (powerSocTabButton != null) { StyleTabButton(powerSocTabButton, activeMode == 0); }
        if (transceiverTabButton != null) { StyleTabButton(transceiverTabButton, activeMode == 1); }
        if (uiCameraTabButton != null) { StyleTabButton(uiCameraTabButton, activeMode == 2); }
    }

    /// <summary>
    /// Hides with opacity and input pass-through instead of IsVisible, so the view keeps its place
    /// in layout while ignoring touches.
    /// </summary>
    private static void SetViewVisible(View view, bool visible)
    {
        if (view == null) { return; }
        view.Opacity = visible ? 1 : 0; view.InputTransparent = !visible;
    }

    private static void StyleTabButton(Button button, bool selected)
    {
        button.BackgroundColor = selected ? Theme.Current.Selected : Theme.Current.Control;
        button.BorderColor = selected ? Theme.Current.Accent : Theme.Current.SurfaceStroke;
        button.TextColor = Theme.Current.TextPrimary;
    }

    /// <summary>
    /// True when an active tab exists and its Detail has at least one element.
    /// </summary>
    private bool ModeMl => activeTab != null && activeTab.Detail.Length > 0;

    private View BuildMultilayerHost()
    {
        multilayerHost = new ContentView { IsVisible = false };
        return multilayerHost;
    }

    /// <summary>
    /// One multilayer view is made per entry and cached on it. Pads picked in it go back through
    /// RouteSelection.
    /// </summary>
    private MultilayerView GetMultilayerView(BoardEntry entry)
    {
        if (entry == null) { return null; }
        if (entry.multilayerView != null) { return entry.multilayerView; }
        var view = new MultilayerView();
        view.SetPanel(false, false, 0, true);
        view.OpenMeter = new Action<bool>(StartProbeAsync);
        view.PadPicked = (component, net) => { this.RouteSelection(component, net); };
        entry.multilayerView = view;
        return view;
    }

    /// <summary>
    /// Only board view mode 1 shows a board. Within it, a multilayer entry shows the multilayer
    /// host, and any other entry shows the flat board view. Content is reassigned only when it is a
    /// different view.
    /// </summary>
    private void UpdateLayout()
    {
        bool boardMode = viewMode == 1;
        bool multilayer = ModeMl;
        if (multilayerHost != null)
        {
            if (multilayer)
            {
                MultilayerView view = GetMultilayerView(activeTab);
                if (!ReferenceEquals(multilayerHost.Content, view)) { multilayerHost.Content = view; }
            }
            multilayerHost.IsVisible = boardMode && multilayer;
        }
        boardView.IsVisible = boardMode && !multilayer;
        if (boardHost != null) { boardHost.IsVisible = boardMode && !multilayer; }
    }

    /// <summary>
    /// The highlight fields are set before the view mode switch and row rebuild, so the rebuilt
    /// rows see the new selection.
    /// </summary>
    private void SelectItem(BoardEntry entry)
    {
        if (entry == null) { return; }
        highlightedPath = entry.Code;
        highlightedGroup = entry.Title;
        highlightedItem = entry.Subtitle;
        if (viewMode != 1) { SetViewMode(1); }
        RebuildRows();
        LoadItemAsync(entry);
    }

    /// <summary>
    /// Returns false when the active tab is not multilayer or its view has not been created yet.
    /// </summary>
    private bool SelectNetFromLayer(string net)
    {
        if (!ModeMl || string.IsNullOrEmpty(net)) { return false; }
        MultilayerView view = activeTab.multilayerView;
        return view != null && view.PilihNetDariLuar(net);
    }

    /// <summary>
    /// The host is emptied only if it currently shows this entry's view, so another tab's view
    /// stays on screen.
    /// </summary>
    private void ReleaseMultilayer(BoardEntry entry)
    {
        if (entry == null || entry.multilayerView == null) { return; }
        if (multilayerHost != null && ReferenceEquals(multilayerHost.Content, entry.multilayerView))
        {
            multilayerHost.Content = null;
        }
        entry.multilayerView = null;
    }

    /// <summary>
    /// The revision counter is bumped even when the host does not exist.
    /// </summary>
    private void ClearMultilayerContent()
    {
        if (multilayerHost != null)
        {
            multilayerHost.Content = null;
            multilayerHost.IsVisible = false;
        }
        multilayerRevision++;
    }

    /// <summary>
    /// Columns hold the scrolling chips, the close-all button and the count label. The divider sits
    /// in the first cell but spans all three columns at the bottom. The strip starts hidden until
    /// RebuildTabs finds open tabs.
    /// </summary>
    private View BuildTabStrip()
    {
        chipStack.Spacing = 3;
        chipStack.Padding = new Thickness(6, 0);
        chipStack.VerticalOptions = LayoutOptions.Center;
        var scroll = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = chipStack
        };
        pinScroll = scroll;
        chipLabel.FontSize = 9.5;
        chipLabel.CharacterSpacing = 0.5;
        chipLabel.TextColor = Theme.Current.TextGhost;
        chipLabel.VerticalTextAlignment = TextAlignment.Center;
        chipLabel.Margin = new Thickness(6, 0, 10, 0);
        var divider = new BoxView
        {
            HeightRequest = 1,
            Color = Theme.Current.SurfaceStroke,
            VerticalOptions = LayoutOptions.End
        };
        var grid = new Grid
        {
            BackgroundColor = Theme.Current.Surface,
            IsClippedToBounds = true,
            IsVisible = false
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.Add(scroll, 0, 0);
        grid.Add(BuildCloseAllButton(), 1, 0);
        grid.Add(chipLabel, 2, 0);
        grid.Add(divider, 0, 0);
        Grid.SetColumnSpan(divider, 3);
        summaryGrid = grid;
        return grid;
    }

    /// <summary>
    /// All chips are rebuilt from openTabs. The active tab's row is remembered for scrolling, and
    /// with no tabs the header row collapses to height 0.
    /// </summary>
    private void RebuildTabs()
    {
        if (summaryGrid == null) { return; }
        chipStack.Clear();
        selectedTabView = null;
        for (int i = 0; i < openTabs.Count; i++)
        {
            View row = BuildTabRow(openTabs[i]);
            if (ReferenceEquals(openTabs[i], activeTab)) { selectedTabView = row; }
            chipStack.Add(row);
        }
        chipLabel.Text = openTabs.Count.ToString() + "/10";
        bool hasTabs = openTabs.Count > 0;
        summaryGrid.IsVisible = hasTabs;
        if (closeAllControl != null) { closeAllControl.IsVisible = hasTabs; }
        if (tabRow != null) { tabRow.Height = new GridLength(hasTabs ? HeaderHeight : 0); }
        ScrollSelectedIntoView();
    }

    /// <summary>
    /// The target row is copied to a local and the scroll is queued on the dispatcher, not run
    /// inline. A later change to selectedTabView therefore does not alter the target.
    /// </summary>
    private void ScrollSelectedIntoView()
    {
        if (pinScroll == null || selectedTabView == null) { return; }
        View view = selectedTabView;
        Dispatcher.Dispatch(() => pinScroll.ScrollToAsync(view, ScrollToPosition.MakeVisible, true));
    }
}
