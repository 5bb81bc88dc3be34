/*
 * Builds the whole MultilayerView control tree in code. That tree is a board canvas with an
 * overlay of layer and tool buttons, a 3D tool bar, panel handles on the right edge, and a side
 * panel for search, selection details, results and the net list. The constructor creates controls
 * held in readonly fields and wires their events to handlers declared elsewhere in the class. It
 * places everything in a two-column host grid, subscribes to canvas events, and finally calls
 * ClearSelection and SyncControls so the controls match the no-board state. ApplyBoard installs a
 * loaded board: it resets highlights, hands the board to the canvas, rebuilds one colored solo
 * button per copper layer, then refreshes lists and styles. Kabar and Gagal drive a single
 * centered status label, which BukaBundle uses while a bundle loads.
 */
using SkiaSharp;
using Color = Microsoft.Maui.Graphics.Color;
using Valrorio.Lite.App.Controls;

namespace Valrorio.Lite.App.Multilayer;

/// <summary>
/// Susunan tampilan MultilayerView (pengganti XAML-nya): kanvas papan, baris lapisan, bilah alat 2D/3D,
/// panel samping (cari, uraian pilihan, daftar hasil, daftar net), handle panel, serta papan yang terpasang.
/// </summary>
public partial class MultilayerView : ContentView
{
    // ----- papan -----

    BoardData? _board;
    /// <summary>Nama lama papan yang sama.</summary>
    BoardData? board => _board;
    /// <summary>
    /// A third read-only name for the same _board instance; ApplyBoard is what assigns it.
    /// </summary>
    BoardData? boardData => _board;
    /// <summary>
    /// PapanTerpasang only reports this key while a board is installed; with no board it returns an
    /// empty string whatever this holds.
    /// </summary>
    string? currentBoardPath;

    /// <summary>Kunci papan yang sedang terpasang (jalur berkas atau nama bundel); kosong bila belum ada.</summary>
    public string PapanTerpasang => _board is null ? "" : currentBoardPath ?? "";

    /// <summary>Sudah ada papan yang terpasang.</summary>
    public bool AdaPapan => _board is not null;

    // ----- kanvas dan alat -----

    readonly BoardView boardView = new();
    /// <summary>
    /// The 84×84 view cube is attached to boardView in the constructor and sits in _viewPresets.
    /// Its face and iso picks go straight to ApplyView3D and ResetToIsometric.
    /// </summary>
    readonly ViewCube _board3DStage = new() { WidthRequest = 84, HeightRequest = 84 };
    /// <summary>
    /// Hidden until Kabar receives non-empty text or Gagal is called.
    /// </summary>
    readonly Label statusLabel = new() { HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, IsVisible = false, FontSize = 14 };
    /// <summary>
    /// Top-left overlay row. The panel toggle comes first, then the per-layer buttons ApplyBoard
    /// inserts, then the fixed tools. GeserDokKiri shifts its left margin, and its SizeChanged
    /// event runs PositionTagDock.
    /// </summary>
    readonly HorizontalStackLayout layerStack = new() { Spacing = 4, Margin = new Thickness(8, 8, 0, 0), HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start };
    /// <summary>
    /// The "☰ View" toggle; ApplyBoard finds its index to know where layer buttons go.
    /// </summary>
    readonly Border handleSideBtn = new() { Padding = new Thickness(8, 4), StrokeThickness = 1 };
    readonly HorizontalStackLayout sourceButtons = new() { Spacing = 4 };
    /// <summary>
    /// Maps each copper layer number to its solo button and the color used for that button's text
    /// and border. ApplyBoard rebuilds it from scratch for every board.
    /// </summary>
    readonly Dictionary<int, (Button, Color)> layerButtons = new();
    /// <summary>
    /// Holds the vertical list of View3D preset labels built in the constructor; starts hidden.
    /// </summary>
    readonly Border detailBorder = new() { IsVisible = false, Padding = 6, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start };
    readonly Label customLabel = new() { Text = "Custom", FontSize = 11, VerticalOptions = LayoutOptions.Center };
    /// <summary>
    /// Both meter buttons share OnMeterButtonClicked, so that handler has to tell them apart by
    /// sender.
    /// </summary>
    readonly Button flipXButton = new() { Text = "⇋" }, meterButton = new() { Text = "METER", IsVisible = false }, meterAltButton = new() { Text = "METER 2", IsVisible = false };
    readonly BoxView meterDivider = new() { WidthRequest = 1, IsVisible = false };
    readonly Button waveButton = new() { Text = "WAVE", IsVisible = false }, serialPathButton = new() { Text = "Jalur seri" };
    readonly Label serialPathLegend = new() { Text = "↔ seri", FontSize = 11, IsVisible = false, VerticalOptions = LayoutOptions.Center };
    /// <summary>
    /// The first eleven of these (_togPads through _togXray) all share OnLayerToggleChanged. _side,
    /// the two 3D side buttons, the three axis buttons and _secFlip each get their own handlers.
    /// </summary>
    readonly Button _togPads = new() { Text = "Pads" }, _togTraces = new() { Text = "Traces" }, _togVias = new() { Text = "Vias" },
        _togOutline = new() { Text = "Outline" }, _togLabels = new() { Text = "Labels" }, _togView3D = new() { Text = "3D" },
        _togBodies = new() { Text = "Bodies" }, _togMove = new() { Text = "Flow" }, _togGpu = new() { Text = "GPU" },
        _togClick = new() { Text = "Via click" }, _togXray = new() { Text = "Mirror" }, _side = new() { Text = "Top / Bottom" },
        _side3DLeft = new() { Text = "Front" }, _side3DRight = new() { Text = "Back" },
        _saX = new() { Text = "X" }, _saY = new() { Text = "Y" }, _saZ = new() { Text = "Z" }, _secFlip = new() { Text = "⇅" };
    /// <summary>
    /// _bodiesBox wraps _togBodies, and it is the box, not the button, that goes into the 2D tool
    /// bar.
    /// </summary>
    readonly HorizontalStackLayout _bodiesBox = new(), _boardFlipBar = new() { Spacing = 4 }, _side3DBar = new() { Spacing = 4 };
    readonly HorizontalStackLayout _viewBar = new() { Spacing = 6, IsVisible = false }, _viewPresets = new() { Spacing = 4 };
    readonly Border _sectionBtn = new(), _demoBtn = new(), _explodeBtn = new(), _rotateOrbitBtn = new(), _rotateOpenBtn = new(), _styleBtn = new();
    readonly HorizontalStackLayout _secOverlay = new() { Spacing = 4, IsVisible = false }, _stylePrimer = new() { Spacing = 4 };
    /// <summary>
    /// Both sliders run from 0 to 1; the section slider starts at the midpoint 0.5 and the opacity
    /// slider at 0.
    /// </summary>
    readonly Slider _secT = new(0, 1, 0.5) { WidthRequest = 140 }, _opacitySlider = new(0, 1, 0) { WidthRequest = 120 };
    readonly XrayIcon _xrayOverlay = new() { WidthRequest = 22, HeightRequest = 22 };
    readonly PanIcon _paletteOverlay = new() { WidthRequest = 22, HeightRequest = 22 };
    bool _syncingSlider, _syncingSection, _syncingList, _syncingTabs, _viaSebelum3D, _hadBoardOpacity, boardOpacitySaved, guardNetList;
    float _opacitySebelum, _boardOpacityBefore, savedBoardOpacity;
    /// <summary>
    /// Cleared on every ApplyBoard, together with the canvas NetSorot set, so net highlights from
    /// one board never carry over to the next.
    /// </summary>
    readonly Dictionary<string, SKColor> savedNetHighlights = new();
    Action<bool>? openMeter;
    Action? openWave;

    // ----- handle panel -----

    readonly VerticalStackLayout handleColumn = new() { Spacing = 4, HorizontalOptions = LayoutOptions.End };
    /// <summary>
    /// Assigned in the constructor by HandlePanel.Buat, which also hands back each handle's toggle
    /// through an out parameter.
    /// </summary>
    Border infoHandle, archHandle, schematicHandle, guideHandle, powerBootHandle;
    KnowledgeTab infoToggle, archToggle, schematicToggle, guideToggle, powerBootToggle, _burgerBtn;
    bool showArchHandle = true, showGuideHandle = true;

    // ----- panel samping -----

    readonly Grid _panelHost = new();
    /// <summary>
    /// Both names end up pointing at the same Grid instance, created in the constructor.
    /// </summary>
    Grid _sidePanel, infoGrid;
    readonly Entry _txt = new() { Placeholder = "Cari net…" }, refDesEntry = new() { Placeholder = "Cari refdes / net…" };
    readonly CollectionView _lstHint = new() { IsVisible = false, MaximumHeightRequest = 180, SelectionMode = SelectionMode.Single };
    readonly CollectionView _suggestHits = new() { MaximumHeightRequest = 180, SelectionMode = SelectionMode.Single };
    readonly Border _hitsBox = new() { IsVisible = false };
    readonly Label _typeLabel = new() { FontSize = 11 }, _titleLabel = new() { FontSize = 16, FontAttributes = FontAttributes.Bold },
        _subLabel = new() { FontSize = 12, IsVisible = false }, _detailLabel = new() { FontSize = 12, FontFamily = "monospace" };
    /// <summary>
    /// Aliases for the four detail labels, bound to _typeLabel, _titleLabel, _detailLabel and
    /// _subLabel in the constructor.
    /// </summary>
    Label tlInfo, tlBody, tlNet, tlNetInfo;
    string infoText = "";
    readonly Button _arahBtn = new() { Text = "Pads saja", IsVisible = false }, _tilikBtn = new() { Text = "Trace net" },
        _unggulBtn = new() { Text = "Sorot net komponen" }, copyNameButton = new() { Text = "Salin nama" };
    Button traceButton;
    readonly Label _padsOnlyMark = new() { Text = "●", IsVisible = false, VerticalOptions = LayoutOptions.Center };
    readonly HorizontalStackLayout _commandPalette = new() { Spacing = 4, IsVisible = false };
    readonly Grid detailGrid = new() { ColumnSpacing = 4 };
    View infoPanel;
    readonly Label _hdrA = new(), _hdrB = new(), _hdrC = new(), _hdrD = new(), _hdrE = new();
    readonly Picker _catBar = new() { IsVisible = false };
    string? _catFilter;
    readonly List<string?> _catTags = new();
    List<RowItem> _fullList = new();
    readonly CollectionView _lstResult = new() { SelectionMode = SelectionMode.Single };
    readonly CollectionView layerList = new() { SelectionMode = SelectionMode.Single };
    /// <summary>
    /// Set to layerList in the constructor, so netListView and layerList are the same
    /// CollectionView.
    /// </summary>
    CollectionView netListView;
    readonly ContentView netPanelKiri = new() { IsVisible = false };
    string? _netPanelKiriLast;
    List<SearchHit> _hasil = new(), _hasilRefDes = new();
    bool _bolehJalur;

    // ----- warna -----

    static Color CtrlBg => Theme.Current.AccentSurface;
    static Color CtrlOffBg => Theme.Current.Control;
    static Color CtrlIcon => Theme.Current.Accent;
    static Color CtrlIconOff => Theme.Current.TextSecondary;
    static Color WarnaHover => Theme.Current.Control;
    Color buttonBackground => Theme.Current.Control;

    /// <summary>
    /// Construction order matters: controls are built and wired first, then laid out, then canvas
    /// events are subscribed, and last the selection is cleared and controls synced.
    /// </summary>
    public MultilayerView()
    {
        // The alias fields are given the same label, button and list instances, so handlers can
        // use either name.
        tlInfo = _typeLabel; tlBody = _titleLabel; tlNet = _detailLabel; tlNetInfo = _subLabel;
        netListView = layerList;
        traceButton = _tilikBtn;

        // Kanvas dan lapisan di atasnya.
        handleSideBtn.Content = new Label { Text = "☰ View", FontSize = 12 };
        Ketuk(handleSideBtn, ToggleOverlayTapped);
        layerStack.Children.Add(handleSideBtn);
        // GayaTombol restyles each button in place and returns it, which is why later lines can
        // chain .Clicked onto it.
        foreach (var b in new[] { flipXButton, meterButton, meterAltButton, waveButton, serialPathButton }) GayaTombol(b);
        var rotate = GayaTombol(new Button { Text = "⟳" });
        var zoomIn = GayaTombol(new Button { Text = "+" });
        var zoomOut = GayaTombol(new Button { Text = "−" });
        rotate.Clicked += OnRotateClicked;
        flipXButton.Clicked += OnFlipXClicked;
        zoomIn.Clicked += OnZoomInClicked;
        zoomOut.Clicked += OnZoomOutClicked;
        meterButton.Clicked += OnMeterButtonClicked;
        meterAltButton.Clicked += OnMeterButtonClicked;
        waveButton.Clicked += OnWaveButtonClicked;
        // The button's click is forwarded to the tap handler with a TappedEventArgs whose
        // parameter is null, so clicking the button and tapping share one code path.
        serialPathButton.Clicked += (s, _) => ToggleSerialPathTapped(s!, new TappedEventArgs(null));
        // Adding order is the left-to-right order. ApplyBoard later inserts layer buttons starting
        // at index 1, right after handleSideBtn, which pushes these tools further right.
        foreach (var v in new View[] { flipXButton, rotate, zoomIn, zoomOut, meterDivider, meterButton, meterAltButton, waveButton, serialPathButton, serialPathLegend, sourceButtons })
            layerStack.Children.Add(v);

        var presets = new VerticalStackLayout { Spacing = 2 };
        // One tappable label per View3D value. The tap carries the value's name as a string in
        // CommandParameter to SelectView3DTapped.
        foreach (View3D v in Enum.GetValues<View3D>())
        {
            var baris = new Label { Text = v.ToString(), FontSize = 12, Padding = new Thickness(6, 2) };
            var ketuk = new TapGestureRecognizer { CommandParameter = v.ToString() };
            ketuk.Tapped += SelectView3DTapped;
            baris.GestureRecognizers.Add(ketuk);
            presets.Children.Add(baris);
        }
        detailBorder.Content = presets;

        // These eleven toggles are all styled alike and share one click handler.
        foreach (var b in new[] { _togPads, _togTraces, _togVias, _togOutline, _togLabels, _togView3D, _togBodies, _togMove, _togGpu, _togClick, _togXray })
        {
            GayaTombol(b);
            b.Clicked += OnLayerToggleChanged;
        }
        _bodiesBox.Children.Add(_togBodies);
        GayaTombol(_side).Clicked += OnSideCycleClicked;
        _boardFlipBar.Children.Add(_side);
        // The Front and Back buttons share OnFlipped3DChanged; the axis buttons X, Y and Z
        // likewise share OnSectionAxisClicked.
        foreach (var b in new[] { _side3DLeft, _side3DRight }) { GayaTombol(b).Clicked += OnFlipped3DChanged; _side3DBar.Children.Add(b); }
        foreach (var b in new[] { _saX, _saY, _saZ }) { GayaTombol(b).Clicked += OnSectionAxisClicked; _secOverlay.Children.Add(b); }
        GayaTombol(_secFlip).Clicked += OnSectionFlipClicked;
        _secT.ValueChanged += OnSectionSliderChanged;
        _secOverlay.Children.Add(_secT);
        _secOverlay.Children.Add(_secFlip);
        _opacitySlider.ValueChanged += OnOpacitySliderChanged;
        _stylePrimer.Children.Add(new Label { Text = "Tembus", FontSize = 11, VerticalOptions = LayoutOptions.Center });
        _stylePrimer.Children.Add(_opacitySlider);
        // TombolBingkai turns each Border into a button-like control with a label, a hover
        // highlight and a tap handler.
        TombolBingkai(_sectionBtn, "Section", OnSectionToggleTapped);
        TombolBingkai(_demoBtn, "Demo", OnDemoTapped);
        TombolBingkai(_explodeBtn, "Explode", OnExplodeTapped);
        TombolBingkai(_rotateOrbitBtn, "Orbit", OnRotateDragOff);
        TombolBingkai(_rotateOpenBtn, "Putar", OnRotateDragOn);
        TombolBingkai(_styleBtn, "X-ray", OnBoardOpacityTapped);
        var iso = new Border();
        TombolBingkai(iso, "Iso", OnIsometricTapped);
        // Attaching gives the view cube the canvas it controls before its pick events are wired.
        _board3DStage.Attach(boardView);
        _board3DStage.FacePicked += ApplyView3D;
        _board3DStage.IsoPicked += ResetToIsometric;
        _viewPresets.Children.Add(_board3DStage);
        _viewPresets.Children.Add(iso);
        foreach (var v in new View[] { customLabel, _side3DBar, _viewPresets, _sectionBtn, _demoBtn, _explodeBtn, _rotateOrbitBtn, _rotateOpenBtn })
            _viewBar.Children.Add(v);

        // bilah is declared below the constructor, but field initializers run before any
        // constructor body in C#, so it already exists here.
        foreach (var v in new View[] { _togPads, _togTraces, _togVias, _togOutline, _togLabels, _togView3D, _bodiesBox, _togMove, _togGpu, _togClick, _togXray, _boardFlipBar, _styleBtn, _xrayOverlay, _stylePrimer, _paletteOverlay })
            bilah.Children.Add(v);
        // The section overlay is stacked above the view bar at the bottom-left. Both start hidden,
        // so this column is empty until they are shown.
        var bilah3D = new VerticalStackLayout { Spacing = 4, Margin = new Thickness(8, 0, 8, 52), HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.End, Children = { _secOverlay, _viewBar } };

        // Handle panel di tepi kanan.
        infoHandle = HandlePanel.Buat("Info", false, false, () => OnSidePanelToggled(null!, EventArgs.Empty), out infoToggle, "info");
        infoHandle.Margin = new Thickness(0, 8, 0, 0);
        infoHandle.VerticalOptions = LayoutOptions.Start;
        _burgerBtn = infoToggle;
        archHandle = HandlePanel.Buat("Arsitektur", false, false, () => OnKnowledgeClicked(null, EventArgs.Empty), out archToggle, "block");
        schematicHandle = HandlePanel.Buat("Skema", false, false, () => OnSchematicClicked(null, EventArgs.Empty), out schematicToggle, "schematic");
        guideHandle = HandlePanel.Buat("Guide", false, false, () => OnGuideClicked(null, EventArgs.Empty), out guideToggle, "guide");
        powerBootHandle = HandlePanel.Buat("Power", false, false, () => OnPowerBootClicked(null, EventArgs.Empty), out powerBootToggle, "power");
        // The other four handles start hidden and are stacked in the right-edge column.
        foreach (var h in new[] { archHandle, schematicHandle, guideHandle, powerBootHandle }) { h.IsVisible = false; handleColumn.Children.Add(h); }

        // All stage children share one grid cell, and later children draw above earlier ones. The
        // canvas goes first so every toolbar, the status label and the handles overlay it.
        var panggung = new Grid();
        foreach (var v in new View[] { boardView, layerStack, detailBorder, bilah3D, bilah, statusLabel, infoHandle, handleColumn })
            panggung.Children.Add(v);

        // Panel samping: cari, uraian pilihan, hasil, panel net, daftar net.
        var pembangun = new LayerViewBuilder { Owner = this };
        _lstHint.ItemTemplate = new DataTemplate(pembangun.BuildDetailRow);
        _suggestHits.ItemTemplate = new DataTemplate(pembangun.BuildDetailLayout);
        _lstResult.ItemTemplate = new DataTemplate(pembangun.BuildItemLayout);
        layerList.ItemTemplate = new DataTemplate(pembangun.BuildPinRow);
        _txt.TextChanged += OnSearchTextChanged;
        _txt.Completed += OnSearchSubmitted;
        _lstHint.SelectionChanged += OnSearchHitSelected;
        refDesEntry.TextChanged += OnRefDesSearchChanged;
        refDesEntry.Completed += OnRefDesSubmitted;
        _suggestHits.SelectionChanged += OnRefDesHitSelected;
        _hitsBox.Content = _suggestHits;
        _lstResult.SelectionChanged += OnResultSelected;
        layerList.SelectionChanged += OnNetSelected;
        _catBar.SelectedIndexChanged += OnCategoryChanged;
        _tilikBtn.Clicked += OnPadNetClicked;
        _unggulBtn.Clicked += OnHighlightComponentNetsClicked;
        _arahBtn.Clicked += OnHighlightToggled;
        // Copies the current title text, using an empty string when the title is null.
        copyNameButton.Clicked += async (_, _) => await Clipboard.Default.SetTextAsync(_titleLabel.Text ?? "");
        foreach (var b in new[] { _arahBtn, _tilikBtn, _unggulBtn, copyNameButton }) _commandPalette.Children.Add(GayaTombol(b));
        _commandPalette.Children.Add(_padsOnlyMark);
        // Column header row: a fixed 44-unit first column, a star column, and three auto columns,
        // with one header label per column.
        var kepala = new Grid { ColumnSpacing = 4, ColumnDefinitions = { new(new GridLength(44)), new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto) } };
        var hdr = new[] { _hdrA, _hdrB, _hdrC, _hdrD, _hdrE };
        for (int i = 0; i < hdr.Length; i++) { hdr[i].FontSize = 10; kepala.Add(hdr[i], i, 0); }
        detailGrid.Add(kepala, 0, 0);
        detailGrid.Add(_catBar, 0, 1);
        var uraian = new VerticalStackLayout { Spacing = 2, Children = { _typeLabel, _titleLabel, _subLabel, _detailLabel, _commandPalette } };
        infoPanel = uraian;
        // Rows 5 and 7 are star-sized, so the results list and the net list split the height that
        // remains after the auto rows.
        _sidePanel = infoGrid = new Grid
        {
            IsVisible = false,
            Padding = new Thickness(8),
            RowSpacing = 4,
            RowDefinitions = { new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Auto), new(GridLength.Star), new(GridLength.Auto), new(GridLength.Star) },
        };
        infoGrid.Add(new VerticalStackLayout { Spacing = 2, Children = { _txt, _lstHint } }, 0, 0);
        infoGrid.Add(new VerticalStackLayout { Spacing = 2, Children = { refDesEntry, _hitsBox } }, 0, 1);
        infoGrid.Add(uraian, 0, 2);
        infoGrid.Add(detailGrid, 0, 4);
        infoGrid.Add(_lstResult, 0, 5);
        infoGrid.Add(netPanelKiri, 0, 6);
        infoGrid.Add(layerList, 0, 7);

        // Column 1 starts at zero width, so the side panel, which is also hidden, takes no space
        // until that column is widened.
        _panelHost.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _panelHost.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(0)));
        _panelHost.Add(panggung, 0, 0);
        _panelHost.Add(_sidePanel, 1, 0);
        Content = _panelHost;

        // Kabar dari kanvas.
        boardView.PadClicked += OnPadPicked;
        boardView.ViaSelected += SelectVia;
        boardView.ComponentTapped += SelectComponent;
        boardView.EmptyAreaClicked += ClearSelectionAndHighlights;
        boardView.SoloChanged += ApplyBodyVisibility;
        boardView.ViewPresetCleared += ShowCustomLabel;
        boardView.ViewSnap += RestoreLastView;
        boardView.DemoChanged += SyncControls;
        boardView.RendererChanged += SyncControls;
        layerStack.SizeChanged += PositionTagDock;
        Loaded += OnPageAppearing;
        PropertyChanged += OnPropertyChanged;
        // Clears the selection and then syncs the controls, so the first render matches the empty
        // state.
        ClearSelection();
        SyncControls();
    }

    /// <summary>Bilah alat 2D; bisa dipindah ke panel halaman (lihat <see cref="AmbilToolbar"/>).</summary>
    readonly FlexLayout bilah = new() { Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap, Margin = new Thickness(8), HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.End };

    /// <summary>Lepas bilah alat dari kanvas supaya halaman bisa memasangnya di panelnya sendiri.</summary>
    public View AmbilToolbar()
    {
        // Detaches the bar only when its parent is a Layout. A later call after the page has put
        // it in its own Layout removes it from there as well.
        if (bilah.Parent is Layout induk) induk.Children.Remove(bilah);
        return bilah;
    }

    /// <summary>
    /// Applies the shared small-button look (font 11, height 30, radius 4) and returns the same
    /// button.
    /// </summary>
    static Button GayaTombol(Button b)
    {
        b.FontSize = 11;
        b.Padding = new Thickness(8, 2);
        b.HeightRequest = 30;
        b.CornerRadius = 4;
        return b;
    }

    static void Ketuk(View v, EventHandler<TappedEventArgs> aksi)
    {
        var g = new TapGestureRecognizer();
        g.Tapped += aksi;
        v.GestureRecognizers.Add(g);
    }

    /// <summary>
    /// Gives a Border the padding, stroke and label of a button, plus a pointer recognizer for
    /// hover and a tap recognizer for the action.
    /// </summary>
    void TombolBingkai(Border b, string teks, EventHandler<TappedEventArgs> aksi)
    {
        b.Padding = new Thickness(8, 4);
        b.StrokeThickness = 1;
        b.Content = new Label { Text = teks, FontSize = 11 };
        b.GestureRecognizers.Add(Arahkan(b));
        Ketuk(b, aksi);
    }

    /// <summary>
    /// Entering the pointer highlights the border. Leaving calls SyncControls, which restores
    /// styles from the current state instead of from a saved color.
    /// </summary>
    PointerGestureRecognizer Arahkan(Border b)
    {
        var p = new PointerGestureRecognizer();
        p.PointerEntered += HighlightBorderOnPointer;
        p.PointerExited += (s, e) => SyncControls();
        return p;
    }

    /// <summary>Geser dok kiri (baris lapisan dan pratampil) ke kanan selebar <paramref name="jarak"/>.</summary>
    public void GeserDokKiri(double jarak)
    {
        // Only the left margin moves; the top is kept and right and bottom are set to 0. For
        // example, jarak 40 gives a left margin of 48 to both the layer row and the preset list.
        layerStack.Margin = new Thickness(8 + jarak, layerStack.Margin.Top, 0, 0);
        detailBorder.Margin = new Thickness(8 + jarak, detailBorder.Margin.Top, 0, 0);
    }

    // ----- kabar -----

    /// <summary>Pesan keadaan di tengah kanvas; kosong = sembunyikan.</summary>
    public void Kabar(string pesan)
    {
        // Null becomes an empty string, and visibility follows the text length, so an empty
        // message hides the label.
        statusLabel.Text = pesan ?? "";
        statusLabel.TextColor = Theme.Current.TextSecondary;
        statusLabel.IsVisible = statusLabel.Text.Length > 0;
    }

    /// <summary>Pesan gagal (merah) di tengah kanvas.</summary>
    public void Gagal(string pesan)
    {
        // Unlike Kabar, the label is shown even when the message is empty.
        statusLabel.Text = pesan ?? "";
        statusLabel.TextColor = Theme.Current.Danger;
        statusLabel.IsVisible = true;
    }

    /// <summary>Buka papan dari berkas-berkas sebuah bundel (mis. isi paket) bernama <paramref name="nama"/>.</summary>
    public async Task BukaBundle(string nama, string model, Func<string, byte[]?> ambil)
    {
        // The model name is shown as the status first. Loading then reads each bundle file through
        // ambil, which returns the bytes or null.
        Kabar(model);
        await OpenBoardAsync(nama, () => BoardData.Load(ambil));
    }

    /// <summary>Pasang papan: kanvas, tombol lapisan, tombol sumber, daftar net dan alat.</summary>
    void ApplyBoard(BoardData papan)
    {
        // Highlights are cleared before SetBoard so the canvas never draws the old board's net
        // highlights over the new one.
        _board = papan;
        savedNetHighlights.Clear();
        boardView.NetSorot.Clear();
        boardView.SetBoard(papan);
        // Old layer buttons are pulled out of the row before the dictionary is cleared; otherwise
        // they would stay on screen with nothing tracking them.
        foreach (var (tombol, _) in layerButtons.Values) layerStack.Children.Remove(tombol);
        layerButtons.Clear();
        // New buttons go right after the panel toggle in CopperLayers order. For example, with the
        // toggle at index 0 and two layers, they land at 1 and 2, and flipXButton moves from 1 to
        // 3.
        int letak = layerStack.Children.IndexOf(handleSideBtn) + 1;
        foreach (int layer in papan.CopperLayers)
        {
            var sk = boardView.LayerColor(layer);
            // The SkiaSharp layer color is converted to an opaque MAUI color from its red, green
            // and blue channels.
            var warna = Color.FromRgb(sk.Red, sk.Green, sk.Blue);
            var tombol = GayaTombol(new Button { Text = papan.LayerName(layer), TextColor = warna, BorderColor = warna, BorderWidth = 1, BackgroundColor = buttonBackground });
            // Each button gets its own handler object that holds its layer number, so every button
            // solos the right layer.
            tombol.Clicked += new SoloLayerHandler { Layer = layer, Owner = this }.OnSoloLayerClicked;
            layerButtons[layer] = (tombol, warna);
            layerStack.Children.Insert(letak++, tombol);
        }
        // With the layer buttons in place, the source buttons, selection, net list and control
        // styles are rebuilt for the new board, with SyncControls last.
        RebuildSourceButtons();
        ClearSelection();
        RefreshNetList();
        RefreshNetLayerStyles();
        SyncControls();
    }

    /// <summary>
    /// Makes a one-off HiddenSourceHandler for the source and runs its toggle at once, with the
    /// button as sender.
    /// </summary>
    void OnSourceHiddenToggled(string sumber, Button tombol) =>
        new HiddenSourceHandler { SourceName = sumber, ToggleButton = tombol, Owner = this }.OnHiddenToggled(tombol, EventArgs.Empty);

    /// <summary>Daftar net (dibangun hanya selagi terlihat) dan gaya tombol lapisan mengikuti keadaan kanvas.</summary>
    void RefreshSelectionInfo()
    {
        // Does nothing until a board is installed.
        if (_board is null) return;
        RefreshNetList();
        RefreshNetLayerStyles();
    }

    /// <summary>Tampilan tak terlihat: gerak kanvas dihentikan; terlihat lagi: digambar ulang.</summary>
    void RefreshHoverState()
    {
        // When the view is hidden, canvas motion stops; when it is visible, the surface is marked
        // for redraw.
        if (!IsVisible) boardView.StopMotion();
        else boardView.InvalidateSurface();
    }

    /// <summary>
    /// Any side other than Top, Bottom or Both yields an empty string.
    /// </summary>
    static string LayerText(BoardSide sisi) => sisi switch { BoardSide.Top => "TOP", BoardSide.Bottom => "BOT", BoardSide.Both => "TOP+BOT", _ => "" };

    /// <summary>Nama net dipendekkan untuk kolom sempit (maks. 18 huruf).</summary>
    static string ShortNet(string net) => net.Length <= 18 ? net : net[..17] + "…";

    // ----- ikatan baris daftar -----

    static BindingBase Ikat(BindingExtension b) => new Binding(b.Path, b.Mode, b.Converter, b.ConverterParameter, b.StringFormat, b.Source);
    /// <summary>
    /// Every Bind… helper just calls Ikat, which copies path, mode, converter, converter parameter,
    /// string format and source into a new Binding.
    /// </summary>
    static BindingBase BindC1Text(BindingExtension b) => Ikat(b);
    static BindingBase BindC2Text(BindingExtension b) => Ikat(b);
    static BindingBase BindC3Text(BindingExtension b) => Ikat(b);
    static BindingBase BindC4Text(BindingExtension b) => Ikat(b);
    static BindingBase BindC5Text(BindingExtension b) => Ikat(b);
    static BindingBase BindHasC5(BindingExtension b) => Ikat(b);
    static BindingBase BindC5Color(BindingExtension b) => Ikat(b);
    static BindingBase BindC5ColorSwatch(BindingExtension b) => Ikat(b);
    static BindingBase BindHitText(BindingExtension b) => Ikat(b);
    static BindingBase BindHitDetail(BindingExtension b) => Ikat(b);
    static BindingBase BindC1Label(BindingExtension b) => Ikat(b);
    static BindingBase BindC2Label(BindingExtension b) => Ikat(b);
    static BindingBase BindHitTextView(BindingExtension b) => Ikat(b);
    static BindingBase BindHitDetailView(BindingExtension b) => Ikat(b);

    private sealed partial class LayerViewBuilder
    {
        /// <summary>
        /// Set by the MultilayerView constructor before any row template is used.
        /// </summary>
        public MultilayerView Owner = null!;
    }
}
