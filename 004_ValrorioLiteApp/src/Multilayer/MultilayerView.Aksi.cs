/*
 * Drives the multilayer board browser's panel and toolbar. Selection handlers turn a net, via or
 * search hit into state on boardView, text in the info labels and rows in the result list. Each
 * row carries its source object in Tag, so picking a row routes back into SelectPad,
 * SelectComponent or SelectNet. Toolbar handlers flip a flag on boardView, call SyncControls to
 * restyle the controls from the view's flags, and usually redraw. The _syncing flags are raised
 * around programmatic updates so the matching change handlers ignore them.
 */
using System.Collections;
using System.Diagnostics;

namespace Valrorio.Lite.App.Multilayer;

/// <summary>Multilayer browser: board view with per-net selection, layer filter and search.</summary>
public partial class MultilayerView : ContentView
{
    // ----- selection -----

    /// <summary>Select a whole net: highlight it, list its pads, zoom to it.</summary>
    void SelectNet(string name, bool zoom)
    {
        // An unknown net name, or no board loaded, leaves the current selection untouched instead
        // of clearing it.
        if (_board is null || !_board.Nets.TryGetValue(name, out var pads)) return;
        boardView.NetSorot.Clear();
        UpdateInfoNetPanel(name);
        // The net becomes the only selection, so the component, pad and via selections are cleared
        // here.
        boardView.SelectedNet = name;
        boardView.SelectedComponent = null;
        boardView.SelectedPad = null;
        boardView.SelectedVia = null;
        // Zooming is optional so SelectVia can reuse this panel setup without moving the camera
        // away from the via.
        if (zoom) boardView.ZoomTo(pads, 3f);
        boardView.InvalidateSurface();

        _typeLabel.Text = "NET";
        _titleLabel.Text = name;
        if (_board.NetDesc.TryGetValue(name, out var desc))
        {
            _subLabel.Text = desc;
            _subLabel.IsVisible = true;
        }
        else _subLabel.IsVisible = false;

        // A net with no entry in NetTraces reports zero traces rather than failing.
        int traceCount = _board.NetTraces.TryGetValue(name, out var tr) ? tr.Count : 0;
        // Components are counted as distinct pad owners, so a part with three pins on this net
        // counts once.
        _detailLabel.Text = $"Pins        {pads.Count}\n"
                          + $"Components  {pads.Select(p => p.Owner).Distinct().Count()}\n"
                          + $"Traces      {traceCount}";

        _arahBtn.IsVisible = false;
        _tilikBtn.IsEnabled = false;
        _tilikBtn.Text = "Trace net";
        _unggulBtn.IsEnabled = false;

        _commandPalette.IsVisible = false;
        boardView.SorotPadSaja = false;
        // The fifth column holds the pad owner's side text, which is the value the category filter
        // groups on.
        SetInfoRows("Pin", "Component", "X", "Y", "");
        // At most 1500 pad rows are listed; the Pins count above still reports the full number.
        SetResults(pads.Take(1500).Select(p => new RowItem { Column1 = p.Number, Column2 = $"{p.Owner.RefDes}.{p.Number}", Column3 = $"{p.X:0.00}", Column4 = $"{p.Y:0.00}", Column5 = LayerText(p.Owner.Side), Tag = p }));
    }

    /// <summary>
    /// Shows a via's layer span, size and position above the panel text of its net.
    /// </summary>
    void SelectVia(Via v)
    {
        if (_board is null) return;
        // A via whose net is in Nets gets the full net panel (without zoom); otherwise everything
        // is cleared and only the net name is shown.
        if (_board.Nets.ContainsKey(v.Net)) SelectNet(v.Net, false);
        else
        {
            ClearSelection();
            boardView.SelectedNet = v.Net;
            _titleLabel.Text = v.Net;
            _detailLabel.Text = "";
        }
        // Set after SelectNet or ClearSelection, because both of those reset SelectedVia to null.
        boardView.SelectedVia = v;
        boardView.InvalidateSurface();
        RefreshNetLayerStyles();

        _typeLabel.Text = "VIA";
        // A From value of zero or less means no layer span is known, so a dash is shown. With From
        // 1 and To 4 the text is the names of those two layers joined by an arrow.
        string layers = v.From > 0 ? _board.LayerName(v.From) + " → " + _board.LayerName(v.To) : "—";
        // The via lines are prepended to whatever the net panel already wrote, so the pin,
        // component and trace counts stay below them.
        _detailLabel.Text = $"Layers      {layers}\n" +
                            $"Size        {v.Size:0.000} mm\n" +
                            $"Position    {v.X:0.00}, {v.Y:0.00} mm\n" +
                            _detailLabel.Text;
    }

    /// <summary>
    /// Resets the view, the labels, the buttons and the result list to the empty state.
    /// </summary>
    void ClearSelection()
    {
        UpdateInfoNetPanel(null);
        boardView.SelectedComponent = null;
        boardView.SelectedNet = null;
        boardView.SelectedPad = null;
        boardView.SelectedVia = null;
        boardView.InvalidateSurface();

        _typeLabel.Text = "SELECTION";
        _titleLabel.Text = "Nothing selected";
        _subLabel.IsVisible = false;
        _detailLabel.Text = "Click a pad on the board, or search a refdes or net. Drag to pan, wheel to zoom.";

        _arahBtn.IsVisible = false;
        _tilikBtn.IsEnabled = false;
        _tilikBtn.Text = "Trace net";
        _unggulBtn.IsEnabled = false;
        _commandPalette.IsVisible = false;
        boardView.SorotPadSaja = false;
        // SetResults also hides the category picker, so an empty selection shows no categories.
        SetResults(Enumerable.Empty<RowItem>());
    }

    void SetInfoRows(string a, string b, string c, string d, string e)
    {
        _hdrA.Text = a; _hdrB.Text = b; _hdrC.Text = c; _hdrD.Text = d; _hdrE.Text = e;
    }

    /// <summary>
    /// Used for lists that need no category picker; RebuildCategoryFilter is the path that shows
    /// one.
    /// </summary>
    void SetResults(IEnumerable<RowItem> items)
    {
        _catBar.IsVisible = false;
        FillResultList(items);
    }

    /// <summary>
    /// Replaces the list contents while _syncingList is set, so clearing the old selection does not
    /// reach OnResultSelected as a user pick.
    /// </summary>
    void FillResultList(IEnumerable<RowItem> items)
    {
        _syncingList = true;
        _lstResult.SelectedItem = null;
        // The rows are copied into a list, so a lazy query is run once, here.
        _lstResult.ItemsSource = items.ToList();
        _syncingList = false;
    }

    /// <summary>Category picker over a list; each entry shows its count, and the current
    /// category stays listed even when it has no rows.</summary>
    void RebuildCategoryFilter(List<RowItem> all)
    {
        // The full list is kept so ApplyFilters can filter it again each time the category
        // changes.
        _fullList = all;
        // Rows are grouped on Column5, so the categories are whatever text the caller put in that
        // column.
        var counts = all.GroupBy(r => r.Column5).ToDictionary(g => g.Key, g => g.Count());
        // Categories are ordered by row count, largest first, with ties broken by name.
        var tags = counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Select(kv => kv.Key).ToList();
        // A filter with no rows in the new list is appended at the end, so the picker can still
        // show it as selected. Example: counts Top 5 and Bottom 3 with filter Inner gives the tags
        // Top, Bottom, Inner.
        if (_catFilter is not null && !counts.ContainsKey(_catFilter)) tags.Add(_catFilter);

        _catTags.Clear();
        // Index 0 of _catTags is always null, so picker index and tag index line up, one to one.
        _catTags.Add(null); // the "All" entry
        var labels = new List<string> { $"Semua kategori ({all.Count})" };
        foreach (var tag in tags)
        {
            _catTags.Add(tag);
            // Continuing the example, the labels read Top (5), Bottom (3) and Inner (0), after the
            // first label showing the total of 8.
            labels.Add($"{tag} ({(counts.TryGetValue(tag, out var c) ? c : 0)})");
        }
        // Setting the source and index fires OnCategoryChanged; the flag makes it return early
        // while this method applies the filter itself.
        _syncingTabs = true;
        _catBar.ItemsSource = labels;
        _catBar.SelectedIndex = _catFilter is null ? 0 : _catTags.IndexOf(_catFilter);
        _syncingTabs = false;

        // With no rows at all the picker is hidden, even though its items were rebuilt.
        _catBar.IsVisible = all.Count > 0;
        ApplyFilters();
    }

    void OnCategoryChanged(object sender, EventArgs e)
    {
        if (_syncingTabs) return;
        int idx = _catBar.SelectedIndex;
        // Index 0, or any index outside _catTags, maps to a null filter, which means all rows.
        _catFilter = (idx > 0 && idx < _catTags.Count) ? _catTags[idx] : null;
        ApplyFilters();
    }

    /// <summary>Show the picked category's rows, and select the selected pad within it.</summary>
    void ApplyFilters()
    {
        // With a null filter the stored full list is shown as it is, without copying it.
        var rows = _catFilter is null ? _fullList : _fullList.Where(r => r.Column5 == _catFilter).ToList();
        FillResultList(rows);
        // The selected pad's row is found by reference, not by value, so a row only matches if its
        // Tag is that same pad object.
        if (boardView.SelectedPad is { } pad)
        {
            _syncingList = true;
            // FirstOrDefault leaves nothing selected when the pad's row was filtered out.
            _lstResult.SelectedItem = rows.FirstOrDefault(r => ReferenceEquals(r.Tag, pad));
            _syncingList = false;
        }
    }

    void OnResultSelected(object sender, SelectionChangedEventArgs e)
    {
        // Changes made by FillResultList or ApplyFilters are ignored here, so they cannot select a
        // pad or component again.
        if (_syncingList) return;
        if (e.CurrentSelection.FirstOrDefault() is not RowItem row) return;
        // Pad is tested before Component, and a row whose Tag is neither does nothing.
        if (row.Tag is Pad p) { SelectPad(p); return; }
        if (row.Tag is Component c) SelectComponent(c, true);
    }

    /// <summary>A row that names a net selects that net.</summary>
    void OnNetSelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is RowItem row && row.Tag is string name)
            SelectNet(name, true);
    }

    /// <summary>Select the net of the selected pad.</summary>
    void OnPadNetClicked(object sender, EventArgs e)
    {
        var pad = boardView.SelectedPad;
        // A pad with a null or empty net name does nothing.
        if (pad?.Net is { Length: > 0 } net) SelectNet(pad.Net, true);
    }

    /// <summary>Highlight every net the selected component's pads land on.</summary>
    void OnHighlightComponentNetsClicked(object sender, EventArgs e)
    {
        var c = boardView.SelectedComponent;
        if (c is null) return;
        // Pads with a null or empty net are skipped; the same net may appear once for each pad
        // that lands on it.
        var nets = c.Pads.Select(p => p.Net).Where(n => n is { Length: > 0 });
        SorotSemuaNetKomponen(c.RefDes, nets);
    }

    void OnHighlightToggled(object sender, EventArgs e)
    {
        // The mark and the view follow the flag, but the view is only updated while some net is
        // highlighted in NetSorot.
        _bolehJalur = !_bolehJalur;
        _padsOnlyMark.IsVisible = _bolehJalur;
        if (boardView.NetSorot.Count > 0) { boardView.SorotPadSaja = _bolehJalur; boardView.InvalidateSurface(); }
    }

    void OnClearResultsSelection(object sender, EventArgs e)
    {
        // The layer list selection is cleared as well as the board selection.
        layerList.SelectedItem = null;
        ClearSelection();
    }

    // ----- toolbar -----

    void OnLayerToggleChanged(object sender, EventArgs e)
    {
        if (sender == _togPads) boardView.ShowPads = !boardView.ShowPads;
        else if (sender == _togTraces) boardView.ShowTraces = !boardView.ShowTraces;
        else if (sender == _togVias) boardView.ShowVias = !boardView.ShowVias;
        else if (sender == _togOutline) boardView.ShowOutlines = !boardView.ShowOutlines;
        else if (sender == _togLabels) boardView.ShowLabels = !boardView.ShowLabels;
        else if (sender == _togView3D)
        {
            // Any stored board opacity is put back before the mode changes.
            RestoreBoardOpacity();
            boardView.Mode3D = !boardView.Mode3D;
            if (boardView.Mode3D)
            {
                // The via setting from 2D is saved on entry and put back on exit, so 3D can change
                // ShowVias freely.
                _viaSebelum3D = boardView.ShowVias;
                boardView.ShowVias = !boardView.Exploded; // exploded view owns the vias in 3D
                // The 3D view starts flipped when the 2D side filter was Bottom.
                boardView.Flipped3D = boardView.Side == SideFilter.Bottom;
                // A previous left or right angle is re-applied to match the new flip; any other
                // previous angle only updates the label, and no previous angle shows Custom.
                if (boardView.LastView is View3D.Left or View3D.Right)
                    ApplyView3D(boardView.Flipped3D ? View3D.Right : View3D.Left);
                else if (boardView.LastView is { } kemarin) UpdateViewLabel(kemarin);
                else customLabel.Text = "Custom";
            }
            else
            {
                boardView.ShowVias = _viaSebelum3D;
                // Leaving 3D resets the side filter to both sides.
                boardView.Side = SideFilter.All;
                if (boardView.SoloLayer is not null) boardView.ShowTraces = true;
            }
        }
        else if (sender == _togBodies) boardView.ShowBodies = !boardView.ShowBodies;
        else if (sender == _togMove) boardView.AnimateNet = !boardView.AnimateNet;
        else if (sender == _togGpu) { if (!BoardView.GpuFailed) boardView.PreferCpu = boardView.UsingGpu; }
        else if (sender == _togClick)
        {
            boardView.ViaClickable = !boardView.ViaClickable;
            // Turning via clicks off drops a selected via, since it could no longer be reselected
            // by clicking.
            if (!boardView.ViaClickable && boardView.SelectedVia is not null) ClearSelection();
        }
        SyncControls();
        boardView.InvalidateSurface();
    }

    void OnIsometricTapped(object sender, TappedEventArgs e) { ApplyView3D(View3D.Isometric); SyncControls(); }

    void OnSectionToggleTapped(object sender, TappedEventArgs e)
    {
        boardView.SectionOn = !boardView.SectionOn;
        SyncControls(); boardView.InvalidateSurface();
    }

    void OnDemoTapped(object sender, TappedEventArgs e)
    {
        if (boardView.DemoRunning) boardView.StopDemo(); else boardView.StartDemo();
        SyncControls(); boardView.InvalidateSurface();
    }

    /// <summary>Layers spread apart in 3D.</summary>
    void OnExplodeTapped(object sender, TappedEventArgs e)
    {
        boardView.Exploded = !boardView.Exploded;
        SyncControls(); boardView.InvalidateSurface();
    }

    void OnRotateDragOff(object sender, TappedEventArgs e) { boardView.RotateDrag = false; SyncControls(); }
    void OnRotateDragOn(object sender, TappedEventArgs e) { boardView.RotateDrag = true; SyncControls(); }

    /// <summary>Make the board see-through, or hand back the opacity the user had.</summary>
    void OnBoardOpacityTapped(object sender, TappedEventArgs e)
    {
        // When the board is partly see-through, its see-through amount is saved and the board is
        // made fully opaque. Example: BoardOpacity 0.4 saves 0.6.
        if (boardView.BoardOpacity < 0.999f)
        {
            _opacitySebelum = 1f - boardView.BoardOpacity; // what the user had, to hand back later
            SetBoardOpacity(0f);
        }
        else SetBoardOpacity(_opacitySebelum <= 0.05f ? 0.6f : _opacitySebelum);
        SyncControls();
    }

    void SetBoardOpacity(float op)
    {
        // The guard stops OnOpacitySliderChanged from running for this programmatic change.
        _syncingSlider = true;
        _opacitySlider.Value = op;
        _syncingSlider = false;
        boardView.BoardOpacity = 1f - op;
        boardView.InvalidateSurface();
    }

    void OnSideCycleClicked(object sender, EventArgs e)
    {
        // The side filter cycles All, then Top, then Bottom, then All again.
        boardView.Side = boardView.Side switch
        {
            SideFilter.All => SideFilter.Top,
            SideFilter.Top => SideFilter.Bottom,
            _ => SideFilter.All,
        };
        // A component on one side is deselected when only the other side is shown. Example: a Top
        // component with the filter now Bottom compares true with false and is cleared; parts on
        // both sides stay selected.
        if (boardView.SelectedComponent is { } c && c.Side != BoardSide.Both && boardView.Side != SideFilter.All
            && (c.Side == BoardSide.Top) != (boardView.Side == SideFilter.Top))
            ClearSelection();
        SyncControls();
        boardView.InvalidateSurface();
    }

    void OnFlipped3DChanged(object sender, EventArgs e)
    {
        bool right = sender == _side3DRight;
        // Tapping the side that is already active does nothing.
        if (right == boardView.Flipped3D) return;
        // In a left or right angle the flip is made by switching to the other side angle; in any
        // other angle the flag is set directly.
        if (boardView.LastView is View3D.Left or View3D.Right) ApplyView3D(right ? View3D.Right : View3D.Left);
        else { boardView.Flipped3D = right; EnforceSideForFlip(); }
        SyncControls();
    }

    /// <summary>Change the angle and put its name in the label.</summary>
    void ApplyView3D(View3D v)
    {
        // The second argument is passed through to SetView3D as it stands.
        boardView.SetView3D(v, 280f);
        UpdateViewLabel(v);
    }

    /// <summary>Show a named angle in the label and redraw the stage.</summary>
    void UpdateViewLabel(View3D v)
    {
        customLabel.Text = v.ToString();
        _board3DStage.InvalidateSurface();
        // Each named angle also brings the side filter in line with the flip state.
        EnforceSideForFlip();
    }

    /// <summary>Viewed from the back, only the bottom side is shown.</summary>
    void EnforceSideForFlip()
    {
        // When not flipped, only a Bottom filter is reset to All; a Top filter is kept.
        if (boardView.Flipped3D) boardView.Side = SideFilter.Bottom;
        else if (boardView.Side == SideFilter.Bottom) boardView.Side = SideFilter.All;
    }

    void RestoreBoardOpacity()
    {
        // Does nothing unless an earlier opacity was stored, and the stored value is used only
        // once.
        if (!_hadBoardOpacity) return;
        boardView.BoardOpacity = _boardOpacityBefore;
        _hadBoardOpacity = false;
    }

    void OnOpacitySliderChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_syncingSlider) return;
        // Example: a slider value of 0.4 gives a BoardOpacity of 0.6.
        boardView.BoardOpacity = 1f - (float)e.NewValue;
        SyncControls();
    }

    void OnSectionAxisClicked(object sender, EventArgs e)
    {
        // The X button maps to 0, Y to 1, and any other sender to 2.
        boardView.SectionAxis = sender == _saX ? 0 : (sender == _saY ? 1 : 2);
        SyncControls(); boardView.InvalidateSurface();
    }

    void OnSectionSliderChanged(object? sender, ValueChangedEventArgs e)
    {
        // The guard lets SyncControls write the slider without its change coming back here.
        if (_syncingSection) return;
        boardView.SectionT = (float)e.NewValue;
    }

    void OnSectionFlipClicked(object sender, EventArgs e)
    {
        boardView.SectionFlip = !boardView.SectionFlip;
        SyncControls(); boardView.InvalidateSurface();
    }

    /// <summary>Reflect the view's flags on the toolbar toggles.</summary>
    void SyncControls()
    {
        // The slider is written under the guard and shows the inverse of BoardOpacity, as
        // everywhere else in this class.
        _syncingSlider = true;
        _opacitySlider.Value = 1f - boardView.BoardOpacity;
        _syncingSlider = false;

        SetToggleStyle(_togPads, boardView.ShowPads);
        SetToggleStyle(_togTraces, boardView.ShowTraces);
        SetToggleStyle(_togVias, boardView.ShowVias);
        SetToggleStyle(_togOutline, boardView.ShowOutlines);
        SetToggleStyle(_togLabels, boardView.ShowLabels);
        SetToggleStyle(_togXray, boardView.FlipX);
        SetToggleStyle(_togClick, boardView.ViaClickable);
        // The via click toggle is disabled while vias are hidden.
        _togClick.IsEnabled = boardView.ShowVias; // a hidden via is gone anyway
        _side.IsVisible = false;
        _side.Text = boardView.Side switch { SideFilter.Top => "Top", SideFilter.Bottom => "Bottom", _ => "Top / Bottom" };
        SetToggleStyle(_side, boardView.Side != SideFilter.All);
        _viewBar.IsVisible = boardView.Mode3D;
        SetToggleStyle(_side3DLeft, !boardView.Flipped3D);
        SetToggleStyle(_side3DRight, boardView.Flipped3D);
        // The board flip bar shows only in 2D, for a loaded board that has copper.
        _boardFlipBar.IsVisible = _board is not null && _board.HasCopper && !boardView.Mode3D;
        // The 3D toggle shows only for boards with more than one copper layer.
        _togView3D.IsVisible = _board is not null && _board.CopperLayers.Count > 1;
        SetToggleStyle(_togView3D, boardView.Mode3D);
        SetToggleStyle(_togGpu, boardView.UsingGpu);
        SetToggleStyle(_togMove, boardView.AnimateNet);
        _togGpu.IsEnabled = !BoardView.GpuFailed;
        // The tooltip explains the disabled GPU toggle and is only set after a GPU failure.
        if (BoardView.GpuFailed)
            ToolTipProperties.SetText(_togGpu, "GPU tidak bisa dipakai di PC ini, papan digambar dengan CPU");
        bool v3 = boardView.Mode3D;
        // The board counts as see-through below 0.999 opacity, the same test OnBoardOpacityTapped
        // uses.
        bool xray = boardView.BoardOpacity < 0.999f;
        _stylePrimer.IsVisible = _board is not null && v3;
        _paletteOverlay.IsVisible = _board is not null;
        _sectionBtn.IsVisible = v3;
        _demoBtn.IsVisible = v3;
        _explodeBtn.IsVisible = v3;
        _rotateOrbitBtn.IsVisible = v3;
        _rotateOpenBtn.IsVisible = v3;
        _styleBtn.IsVisible = _board is not null;
        _xrayOverlay.IsVisible = _board is not null && xray;

        // Buttons that are off use the theme surface color at 55 percent alpha instead of the
        // control background.
        var dim = Theme.Current.Surface.WithAlpha(0.55f);
        _sectionBtn.BackgroundColor = boardView.SectionOn ? CtrlBg : dim;
        _demoBtn.BackgroundColor = boardView.DemoRunning ? CtrlBg : dim;
        _explodeBtn.BackgroundColor = boardView.Exploded ? CtrlBg : dim;
        // The two rotate buttons are styled as opposites, so one of them always looks active.
        _rotateOrbitBtn.BackgroundColor = boardView.RotateDrag ? dim : CtrlBg;
        _rotateOpenBtn.BackgroundColor = boardView.RotateDrag ? CtrlBg : dim;
        _styleBtn.BackgroundColor = xray ? CtrlBg : dim;
        _secOverlay.IsVisible = v3 && boardView.SectionOn;
        SetToggleStyle(_saX, boardView.SectionAxis == 0);
        SetToggleStyle(_saY, boardView.SectionAxis == 1);
        SetToggleStyle(_saZ, boardView.SectionAxis == 2);
        SetToggleStyle(_secFlip, boardView.SectionFlip);
        _syncingSection = true;
        _secT.Value = boardView.SectionT;
        _syncingSection = false;

        _viewPresets.IsVisible = boardView.Mode3D;
        _side3DBar.IsVisible = boardView.Mode3D;
        // The detail border is hidden on leaving 3D, but showing it again in 3D is left to other
        // code.
        if (!boardView.Mode3D) detailBorder.IsVisible = false;
        UpdateBackdropColor();
        SetToggleStyle(_togBodies, boardView.ShowBodies);
        _bodiesBox.IsVisible = boardView.Mode3D;
        // Outlines, traces and labels can only be toggled in 2D.
        _togOutline.IsEnabled = !boardView.Mode3D;
        _togTraces.IsEnabled = !boardView.Mode3D;
        _togLabels.IsEnabled = !boardView.Mode3D;
    }

    void OnSidePanelToggled(object sender, EventArgs e)
    {
        bool show = !_sidePanel.IsVisible;
        _sidePanel.IsVisible = show;
        // The side panel's grid column is 260 units wide when shown and collapses to zero when
        // hidden.
        _panelHost.ColumnDefinitions[1].Width = new GridLength(show ? 260d : 0d);
        // Hiding the panel also hides the search hit box that sits in it.
        if (!show) _hitsBox.IsVisible = false;
        _burgerBtn.On = show;
    }

    void SetToggleStyle(Button b, bool on)
    {
        b.BackgroundColor = on ? CtrlBg : CtrlOffBg;
        b.TextColor = on ? CtrlIcon : CtrlIconOff;
    }

    // ----- net search -----

    void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        // A null text counts as empty, and surrounding spaces are ignored.
        string q = (e.NewTextValue ?? "").Trim();
        _lstHint.SelectedItem = null;
        if (_board is null || q.Length == 0)
        {
            // An empty query resets the hit list, so a later submit finds no stale top hit.
            _hasil = new List<SearchHit>();
            _lstHint.IsVisible = false;
            return;
        }
        // Nets whose name contains the query, ignoring case, are ranked by CompareMatch score
        // (lowest first), then by shorter name, and the first 30 are kept.
        _hasil = _board.Nets
            .Where(kv => kv.Key.Contains(q, StringComparison.OrdinalIgnoreCase))
            .Select(kv => new SearchHit { Text = kv.Key, Detail = $"net · {kv.Value.Count} pins", Net = kv.Key, Score = CompareMatch(kv.Key, q) })
            .OrderBy(h => h.Score).ThenBy(h => h.Text.Length).Take(30).ToList();
        _lstHint.ItemsSource = _hasil;
        _lstHint.IsVisible = _hasil.Count > 0;
    }

    void OnSearchSubmitted(object sender, EventArgs e)
    {
        string q = (_txt.Text ?? "").Trim();
        if (q.Length == 0) return;
        // With hits, Enter picks the best ranked net; without hits the raw query goes to the net
        // info panel.
        if (_hasil.Count > 0) { SelectNetAndFocus(_hasil[0].Net!); return; }
        _lstHint.IsVisible = false;
        UpdateInfoNetPanel(q);
    }

    void OnSearchHitSelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is SearchHit hit && hit.Net is not null)
            SelectNetAndFocus(hit.Net);
    }

    void SelectNetAndFocus(string net)
    {
        _lstHint.IsVisible = false;
        // The search box loses focus before the net is selected and zoomed to.
        _txt.Unfocus();
        SelectNet(net, true);
    }

    // ----- search list: refdes or net -----

    void OnRefDesSearchChanged(object? sender, TextChangedEventArgs e)
    {
        string q = (e.NewTextValue ?? "").Trim();
        if (_board is null || q.Length == 0)
        {
            _hasilRefDes = new List<SearchHit>();
            _hitsBox.IsVisible = false;
            return;
        }

        // Components with a non-empty refdes and matching nets go into one list and are ranked
        // together.
        var hits = new List<SearchHit>();
        foreach (var c in _board.Components)
            if (c.RefDes.Length > 0 && c.RefDes.Contains(q, StringComparison.OrdinalIgnoreCase))
                hits.Add(new() { Text = c.RefDes, Detail = $"component · {c.Pads.Count} pins", Component = c, Score = CompareMatch(c.RefDes, q) });
        foreach (var (net, pads) in _board.Nets)
            if (net.Contains(q, StringComparison.OrdinalIgnoreCase))
                hits.Add(new() { Text = net, Detail = $"net · {pads.Count} pins", Net = net, Score = CompareMatch(net, q) });

        // The ranking matches the net search, but keeps up to 40 hits.
        _hasilRefDes = hits.OrderBy(h => h.Score).ThenBy(h => h.Text.Length).Take(40).ToList();
        // The old selection is cleared before the new source is set, so a stale pick does not
        // carry over.
        _suggestHits.SelectedItem = null;
        _suggestHits.ItemsSource = _hasilRefDes;
        _hitsBox.IsVisible = _hasilRefDes.Count > 0;
    }

    /// <summary>Enter takes the top result of the live list.</summary>
    void OnRefDesSubmitted(object? sender, EventArgs e)
    {
        // An empty hit list makes Enter do nothing.
        if (_hasilRefDes.Count > 0) ActivateSearchHit(_hasilRefDes[0]);
    }

    void OnRefDesHitSelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is SearchHit hit) ActivateSearchHit(hit);
    }

    /// <summary>A search result becomes the selection: a component, or else a net.</summary>
    void ActivateSearchHit(SearchHit hit)
    {
        _hitsBox.IsVisible = false;
        // A hit that has a component is treated as a component, even if it also carries a net.
        if (hit.Component is not null) { SelectComponent(hit.Component, true); return; }
        if (hit.Net is not null) SelectNet(hit.Net, true);
    }
}
