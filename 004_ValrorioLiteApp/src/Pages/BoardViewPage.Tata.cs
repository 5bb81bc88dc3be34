/*
 * Builds the board view page in code. InitializeComponent creates each control, styles it through
 * the four static helpers at the end, and wires its events to handlers in the rest of the partial
 * class. The board grid stacks the canvas and its floating boxes in row 2, so later children draw
 * on top. The schematic column and its drag handle start hidden, which leaves the board the full
 * width.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics.Platform;
using Valrorio.App.Services;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Tata letak halaman dibangun dalam kode, seperti halaman lain aplikasi ini: bilah alat, papan
/// (kanvas dan kotak-kotak mengambang di atasnya), panel skema di kiri, dan dua panel yang
/// dipasang ke rel shell (daftar net solusi dan kondisi papan).
/// </summary>
public partial class BoardViewPage
{
    // ---- papan ----
    private readonly Grid boardGrid = new();
    /// <summary>
    /// A tap picks a pad, a pan drags and a pinch zooms; a size change goes to
    /// OnCanvasLayoutChanged.
    /// </summary>
    private readonly GraphicsView boardCanvas = new();
    private readonly ContentView boardHost = new();
    private readonly Grid infoGrid = new();
    private readonly Label titleLabel = new();
    private readonly Label percentLabel = new();

    // ---- bilah alat ----
    private readonly Button searchButton = new();        // kotak cari
    /// <summary>
    /// Starts hidden; typing and Enter go to separate handlers.
    /// </summary>
    private readonly Entry searchEntry = new();
    private readonly Button view3DButton = new();      // 2D / 3D
    private readonly Button swingButton = new();       // ayunan putar
    private readonly Button xrayButton = new();       // x-ray
    private readonly Button menuButton = new();        // menu mengambang
    /// <summary>
    /// Both tool tabs share OnToolTabClicked, and their texts are the first two ToolNames.
    /// </summary>
    private readonly Button passiveTabButton = new();
    private readonly Button activeTabButton = new();
    private readonly Border infoBorder = new();
    private readonly Label infoLabel = new();
    private readonly Border legendBorder = new();
    private readonly Label legendLabel = new();

    // ---- menu mengambang dan hasil cari ----
    private readonly BoxView menuDismissOverlay = new();
    /// <summary>
    /// This is added to the grid after the transparent overlay that spans all three rows, so the
    /// menu sits above it and a tap anywhere else reaches OnToolbarDismissTapped.
    /// </summary>
    private readonly Border menuBorder = new();
    private readonly Border searchResultsBorder = new();
    /// <summary>
    /// Allows one selection, with the height capped at 360; each row shows SearchItem.Display.
    /// </summary>
    private readonly CollectionView componentList = new();
    /// <summary>
    /// Holds the LOCKED badge and the CLEAR button at the board's bottom-right, and starts hidden.
    /// </summary>
    private readonly Border netListBorder = new();

    // ---- panel skema ----
    private readonly Border schematicBorder = new();
    private readonly BoxView schematicResizeHandle = new();      // pegangan seret lebar panel
    private readonly Button schematicTabButton = new();
    private readonly Button helpTabButton = new();
    /// <summary>
    /// Shares one grid cell with helpWebView, and both tab buttons go to OnSchematicTabClicked.
    /// </summary>
    private readonly WebView schematicWebView = new();
    private readonly WebView helpWebView = new();

    // ---- panel rel: net solusi ----
    private readonly Border pathBorder = new();
    private readonly Label pathLabel = new();
    private readonly Border detailBorder = new();
    private readonly Label detailLabel = new();
    private readonly CheckBox showLabelsCheck = new();
    private readonly CheckBox showNetLinesCheck = new();
    /// <summary>
    /// Each row view comes from a new PartViewBuilder that is given this page.
    /// </summary>
    private readonly CollectionView netList = new();
    private readonly Button closeNetButton = new();

    // ---- panel rel: kondisi papan ----
    private readonly Border netPanelBorder = new();
    private readonly Label noteLabel = new();
    private readonly VerticalStackLayout controlStack = new() { Spacing = 6 };

    /// <summary>
    /// The root grid has three columns: the schematic, the handle, and then the board, which takes
    /// the remaining width.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Board View";
        BackgroundColor = Theme.Current.PageBg;

        // ---- bilah alat ----
        searchEntry.Placeholder = "Part or net…";
        searchEntry.WidthRequest = 200;
        searchEntry.IsVisible = false;
        searchEntry.TextChanged += OnSearchTextChanged;
        searchEntry.Completed += OnSearchSubmitted;
        Tombol(searchButton, "SEARCH", OnSearchToggled);
        Tombol(view3DButton, "3D VIEW", OnToggle3DClicked);
        Tombol(swingButton, "SWING", OnRotateClicked);
        swingButton.ImageSource = new FontImageSource { FontFamily = "FluentUI", Glyph = "\uF606", Size = 15 };
        Tombol(xrayButton, "X-RAY", OnXrayClicked);
        Tombol(passiveTabButton, ToolNames[0], OnToolTabClicked);
        Tombol(activeTabButton, ToolNames[1], OnToolTabClicked);
        Tombol(menuButton, "☰", ShowFloatingToolbar);
        Saklar(infoBorder, infoLabel, "PART INFO", OnComponentLabelsTapped);
        Saklar(legendBorder, legendLabel, "ALL CARDS", OnAllCardsTapped);

        var bilah = new HorizontalStackLayout { Spacing = 6, Padding = new Thickness(8, 6) };
        bilah.Add(searchButton);
        bilah.Add(searchEntry);
        bilah.Add(Tombol(new Button(), "−", OnZoomOutClicked));
        bilah.Add(Tombol(new Button(), "+", OnZoomInClicked));
        bilah.Add(Tombol(new Button(), "FIT", OnCanvasSizeChanged));
        bilah.Add(Tombol(new Button(), "⟳ 90°", OnRotate90Clicked));
        bilah.Add(view3DButton);
        bilah.Add(swingButton);
        bilah.Add(xrayButton);
        bilah.Add(infoBorder);
        bilah.Add(legendBorder);
        bilah.Add(passiveTabButton);
        bilah.Add(activeTabButton);
        bilah.Add(Tombol(new Button(), "SNAPSHOT", OnSnapshotClicked));
        bilah.Add(menuButton);

        titleLabel.FontSize = 12;
        titleLabel.TextColor = Theme.Current.TextGhost;
        percentLabel.FontSize = 12;
        percentLabel.TextColor = Theme.Current.TextPrimary;
        percentLabel.LineBreakMode = LineBreakMode.TailTruncation;
        var status = new VerticalStackLayout { Padding = new Thickness(10, 0, 10, 4) };
        status.Add(titleLabel);
        status.Add(percentLabel);

        // ---- kanvas papan: ketuk pad, geser, cubit ----
        boardCanvas.BackgroundColor = Theme.Current.PlotBg;
        boardCanvas.SizeChanged += OnCanvasLayoutChanged;
        var ketuk = new TapGestureRecognizer();
        ketuk.Tapped += OnBoardTapped;
        boardCanvas.GestureRecognizers.Add(ketuk);
        var geser = new PanGestureRecognizer();
        geser.PanUpdated += OnBoardPanUpdated;
        boardCanvas.GestureRecognizers.Add(geser);
        var cubit = new PinchGestureRecognizer();
        cubit.PinchUpdated += OnPinchUpdated;
        boardCanvas.GestureRecognizers.Add(cubit);

        boardHost.HorizontalOptions = LayoutOptions.Start;
        boardHost.VerticalOptions = LayoutOptions.Center;

        // Kotak petunjuk di pojok kanan atas papan; ditutup dengan silang.
        var tutupInfo = new TapGestureRecognizer();
        tutupInfo.Tapped += HideInfoPanel;
        var silang = new Label { Text = "✕", FontSize = 12, TextColor = Theme.Current.TextGhost, Padding = new Thickness(6, 0) };
        silang.GestureRecognizers.Add(tutupInfo);
        infoGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        infoGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        infoGrid.Padding = new Thickness(10, 6);
        infoGrid.MaximumWidthRequest = 320;
        infoGrid.HorizontalOptions = LayoutOptions.End;
        infoGrid.VerticalOptions = LayoutOptions.Start;
        infoGrid.Margin = new Thickness(0, 8, 8, 0);
        infoGrid.BackgroundColor = BorderBackground;
        infoGrid.Add(new Label
        {
            Text = "Tap a pad: its net lights up. SHIFT+tap: several nets. Wheel: zoom. Middle drag: tilt.",
            FontSize = 11, TextColor = Theme.Current.TextGhost, LineBreakMode = LineBreakMode.WordWrap
        }, 0, 0);
        infoGrid.Add(silang, 1, 0);

        // Lencana kunci: net terpilih terkunci, Clear melepas semuanya.
        var lepas = Tombol(new Button(), "CLEAR", OnClearClicked);
        var kunci = new HorizontalStackLayout { Spacing = 8 };
        kunci.Add(new Label { Text = "🔒 LOCKED", FontSize = 12, TextColor = Theme.Current.WarnAccent, VerticalTextAlignment = TextAlignment.Center });
        kunci.Add(lepas);
        Kotak(netListBorder, kunci);
        netListBorder.HorizontalOptions = LayoutOptions.End;
        netListBorder.VerticalOptions = LayoutOptions.End;
        netListBorder.Margin = new Thickness(0, 0, 8, 8);
        netListBorder.IsVisible = false;

        // Hasil pencarian: komponen lalu net.
        componentList.SelectionMode = SelectionMode.Single;
        componentList.MaximumHeightRequest = 360;
        componentList.ItemTemplate = new DataTemplate(() =>
        {
            var l = new Label { FontSize = 12, Padding = new Thickness(10, 6), TextColor = Theme.Current.TextPrimary };
            l.SetBinding(Label.TextProperty, nameof(SearchItem.Display));
            return l;
        });
        componentList.SelectionChanged += OnSearchResultSelected;
        Kotak(searchResultsBorder, componentList);
        searchResultsBorder.WidthRequest = 340;
        searchResultsBorder.HorizontalOptions = LayoutOptions.Start;
        searchResultsBorder.VerticalOptions = LayoutOptions.Start;
        searchResultsBorder.Margin = new Thickness(8, 8, 0, 0);
        searchResultsBorder.IsVisible = false;

        // Menu mengambang di bawah tombol ☰; ketuk di luar menutupnya.
        menuDismissOverlay.Color = Colors.Transparent;
        menuDismissOverlay.IsVisible = false;
        var luar = new TapGestureRecognizer();
        luar.Tapped += OnToolbarDismissTapped;
        menuDismissOverlay.GestureRecognizers.Add(luar);
        var menu = new VerticalStackLayout { Spacing = 2 };
        menu.Add(ItemMenu("Board background picture…", OnMenuBackgroundTapped));
        menu.Add(ItemMenu("Export selected nets (CSV)", OnMenuExportNetsTapped));
        menu.Add(ItemMenu("Snapshot to image editor", OnMenuSnapshotTapped));
        Kotak(menuBorder, menu);
        menuBorder.HorizontalOptions = LayoutOptions.Start;
        menuBorder.VerticalOptions = LayoutOptions.Start;
        menuBorder.IsVisible = false;

        // Baris 0 bilah alat, 1 status, 2 papan (kotak alat mengambang juga di baris 2).
        boardGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        boardGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        boardGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        boardGrid.Add(new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = bilah }, 0, 0);
        boardGrid.Add(status, 0, 1);
        boardGrid.Add(boardCanvas, 0, 2);
        boardGrid.Add(boardHost, 0, 2);
        boardGrid.Add(infoGrid, 0, 2);
        boardGrid.Add(netListBorder, 0, 2);
        boardGrid.Add(searchResultsBorder, 0, 2);
        boardGrid.Add(menuDismissOverlay, 0, 0);
        Grid.SetRowSpan(menuDismissOverlay, 3);
        boardGrid.Add(menuBorder, 0, 2);

        // ---- panel skema (kiri), lebarnya diseret lewat pegangan ----
        Tombol(schematicTabButton, "SCHEMATIC", OnSchematicTabClicked);
        Tombol(helpTabButton, "HELP", OnSchematicTabClicked);
        schematicTabButton.BackgroundColor = helpTabButton.BackgroundColor = Colors.Transparent;
        schematicWebView.Navigating += OnWebNavigating;
        schematicWebView.Navigated += OnWebNavigated;
        helpWebView.Source = new HtmlWebViewSource
        {
            Html = "<body style=\"font-family:Segoe UI,sans-serif;font-size:14px;background:" + ToHexColor(Theme.Current.PageBg) +
                   ";color:" + ToHexColor(Theme.Current.TextMuted) + "\"><h3>Board View</h3><ul>" +
                   "<li>Tap a pad to see its net; every pad on it lights up.</li>" +
                   "<li>SHIFT+tap or SHIFT+pick a search result adds or drops a net.</li>" +
                   "<li>SEARCH (Ctrl+F) finds parts and nets; Esc closes it.</li>" +
                   "<li>3D VIEW tilts the board, SWING turns it, X-RAY shows both sides.</li>" +
                   "<li>DIODE MODE / VOLT METER open the meter in a box over the board.</li></ul></body>"
        };
        var tab = new HorizontalStackLayout { Spacing = 4 };
        tab.Add(schematicTabButton);
        tab.Add(helpTabButton);
        var isiSkema = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
        isiSkema.Add(tab, 0, 0);
        isiSkema.Add(schematicWebView, 0, 1);
        isiSkema.Add(helpWebView, 0, 1);
        Kotak(schematicBorder, isiSkema);
        schematicBorder.WidthRequest = 420;
        schematicBorder.IsVisible = false;

        schematicResizeHandle.WidthRequest = 6;
        schematicResizeHandle.Color = Theme.Current.SurfaceStroke;
        schematicResizeHandle.IsVisible = false;
        var pegangan = new PanGestureRecognizer();
        pegangan.PanUpdated += OnSchematicHandleDragged;
        schematicResizeHandle.GestureRecognizers.Add(pegangan);

        // ---- panel rel: daftar net solusi ----
        var tutupJalur = new TapGestureRecognizer();
        tutupJalur.Tapped += OnPanelTapped;
        var silangJalur = new Label { Text = "✕", FontSize = 14, TextColor = Theme.Current.TextGhost, Padding = new Thickness(6, 0) };
        silangJalur.GestureRecognizers.Add(tutupJalur);
        pathLabel.FontSize = 13;
        pathLabel.FontAttributes = FontAttributes.Bold;
        pathLabel.TextColor = Theme.Current.Accent;
        var kepala = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) } };
        kepala.Add(pathLabel, 0, 0);
        kepala.Add(silangJalur, 1, 0);
        detailLabel.FontSize = 11;
        detailLabel.LineBreakMode = LineBreakMode.WordWrap;
        detailBorder.Content = detailLabel;
        detailBorder.StrokeThickness = 0;
        detailBorder.IsVisible = false;
        showLabelsCheck.CheckedChanged += OnShowAllCheckedChanged;
        showNetLinesCheck.CheckedChanged += OnBoardRefresh;
        var centang = new HorizontalStackLayout { Spacing = 4 };
        centang.Add(showLabelsCheck);
        centang.Add(new Label { Text = "All nets", FontSize = 12, TextColor = Theme.Current.TextMuted, VerticalTextAlignment = TextAlignment.Center });
        centang.Add(showNetLinesCheck);
        centang.Add(new Label { Text = "Net lines", FontSize = 12, TextColor = Theme.Current.TextMuted, VerticalTextAlignment = TextAlignment.Center });
        netList.SelectionMode = SelectionMode.Single;
        netList.ItemTemplate = new DataTemplate(() => new PartViewBuilder { Page = this }.BuildView());
        netList.SelectionChanged += OnNetListSelectionChanged;
        Tombol(closeNetButton, "CLEAR RESULTS", OnClearClicked);
        closeNetButton.IsVisible = false;
        var isiJalur = new Grid
        {
            RowSpacing = 6,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto)
            }
        };
        isiJalur.Add(kepala, 0, 0);
        isiJalur.Add(detailBorder, 0, 1);
        isiJalur.Add(centang, 0, 2);
        isiJalur.Add(netList, 0, 3);
        isiJalur.Add(closeNetButton, 0, 4);
        Kotak(pathBorder, isiJalur);

        // ---- panel rel: kondisi papan ----
        noteLabel.FontSize = 13;
        noteLabel.FontAttributes = FontAttributes.Bold;
        noteLabel.TextColor = Theme.Current.TextPrimary;
        var isiKondisi = new VerticalStackLayout { Spacing = 8 };
        isiKondisi.Add(noteLabel);
        isiKondisi.Add(controlStack);
        Kotak(netPanelBorder, isiKondisi);

        var akar = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star)
            }
        };
        akar.Add(schematicBorder, 0, 0);
        akar.Add(schematicResizeHandle, 1, 0);
        akar.Add(boardGrid, 2, 0);
        Content = akar;
    }

    /// <summary>
    /// Returns the button it styled so it can be added inline; each call adds another Clicked
    /// handler, so call it only once per button.
    /// </summary>
    static Button Tombol(Button b, string teks, EventHandler klik)
    {
        b.Text = teks;
        b.FontSize = 12;
        b.Padding = new Thickness(10, 4);
        b.HeightRequest = 32;
        b.BackgroundColor = Theme.Current.AccentDeep;
        b.TextColor = Theme.Current.TextPrimary;
        b.Clicked += klik;
        return b;
    }

    /// <summary>
    /// Makes a tappable bordered label that works as a toggle in place of a Button.
    /// </summary>
    static void Saklar(Border b, Label l, string teks, EventHandler<TappedEventArgs> ketuk)
    {
        l.Text = teks;
        l.FontSize = 12;
        l.VerticalTextAlignment = TextAlignment.Center;
        b.Content = l;
        b.Padding = new Thickness(10, 4);
        b.HeightRequest = 32;
        b.StrokeShape = new RoundRectangle { CornerRadius = 4 };
        var t = new TapGestureRecognizer();
        t.Tapped += ketuk;
        b.GestureRecognizers.Add(t);
    }

    /// <summary>
    /// Replaces the border's content and gives it the shared surface fill, a 1-unit stroke and
    /// 6-unit corners.
    /// </summary>
    static void Kotak(Border b, View isi)
    {
        b.Content = isi;
        b.Padding = new Thickness(10, 8);
        b.BackgroundColor = Theme.Current.Surface;
        b.Stroke = Theme.Current.SurfaceStroke;
        b.StrokeThickness = 1;
        b.StrokeShape = new RoundRectangle { CornerRadius = 6 };
    }

    static View ItemMenu(string teks, EventHandler<TappedEventArgs> ketuk)
    {
        var l = new Label { Text = teks, FontSize = 13, Padding = new Thickness(8, 6), TextColor = Theme.Current.TextPrimary };
        var t = new TapGestureRecognizer();
        t.Tapped += ketuk;
        l.GestureRecognizers.Add(t);
        return l;
    }
}
