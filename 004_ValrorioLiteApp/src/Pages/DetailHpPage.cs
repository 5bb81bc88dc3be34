/*
 * Builds the phone-detail page's layout and handles its column splitter and collapsible tree. The
 * constructor calls BuildMainLayout, which puts a root grid with four columns inside detailGrid:
 * the type tree, a center area, a draggable splitter and the board panel. It also adds a tab-strip
 * row over the last three columns. The center area stacks three analysis views in one cell, and
 * RefreshVisibility decides which of them shows. All three views are wired to the same selection,
 * context and focus callbacks, and each gets its own sidebar factory. The splitter's pan handler
 * and ToggleTreePanel change the column widths that BuildMainLayout keeps in fields.
 */
using PmicDiagram;
using Valrorio.App.Konten;
using Valrorio.Core.Model;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Multilayer;
using BoardData = Valrorio.Lite.App.BoardViewer.BoardData;
using Pad = Valrorio.Lite.App.BoardViewer.Pad;
using Valrorio.Lite.App.Services;
using System.Collections.ObjectModel;

namespace Valrorio.Lite.App.Pages;

public sealed partial class DetailHpPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    private const int ListPageSize = 10;
    private const string PassiveComponentKinds = "resistor,induktor";
    private const int MinSearchLength = 2;
    private const int RowHeight = 33;
    private const double MaxPanelWidth = 400d;
    private const int ChipHeight = 48;
    /// <summary>
    /// Among the constants, only TreeWidth, PaneWidth, SplitterWidth and MinPaneWidth are read by
    /// the layout and splitter code below.
    /// </summary>
    private const double ArrowWidth = 18d;
    private const double SplitterWidth = 7d;
    private const double MinPaneWidth = 220d;
    private const double TreeWidth = 260d;
    private const double PaneWidth = 340d;
    private const double CardScale = 0.72;
    private const double CardContentWidth = 480d;
    private const double CardContentHeight = 350d;
    private const float CardBackgroundAlpha = 0.85f;
    /// <summary>
    /// Equals CardContentWidth times CardScale, written as a double: 480 × 0.72 = 345.6.
    /// </summary>
    private const double CardWidth = 345.59999999999997;
    private const double CardHeight = 284d;
    private const double ScaleFactor = 1.3924;
    private const float MaxFrequencyHz = 3200f;
    private const int PinLabelSize = 10;
    private const int MaxRetries = 3;
    private const double HeaderHeight = 42d;
    private const int SpacingUnits = 2;

    // ---- Data ----
    private bool isFillingPicker;
    private object? pendingState;
    private bool isRefreshing;
    private View? contentRoot;
    private View? analysisPanel;
    private View? kamusPanelHost;
    private View? footerBar;
    private Button? powerSocTabButton;
    private Button? transceiverTabButton;
    private Button? uiCameraTabButton;
    private int activeMode;
    private BoardToolbar? boardController;
    private Border? blockDiagramTab;
    private Border? boardViewTab;
    private Border? schematicTab;
    private Grid? contentGrid;
    private HorizontalStackLayout? chipRow;
    private Grid? leftGrid;
    private Grid? loadingOverlay;
    private ProgressBar? loadingBar;
    private Label? progressLabel;
    private NetEntry? pendingChip;
    private int loadGeneration;
    private View? boardHost;
    private int viewMode;
    private bool isHandlingLink;
    private bool isApplyingHighlight;
    private bool isRoutingSelection;
    private BerkasPmic.BoardDocument? currentPmicFile;
    private bool renderedInfoNetFlag;
    private ThemeKind renderedTheme;
    private Grid? boardModePanel;
    private int detailLevel;
    private BerkasRf.Isi? currentRfFile;
    private string? currentTypeName;
    private BoardData? boardData;
    private bool boardDirty;
    private int layoutStep;
    private double panLastX;
    private double panLastY;
    private View? rightPanel;
    private IDispatcherTimer? searchDebounceTimer;
    private BerkasPmic.BoardDocument? pendingPmicFile;
    private IDispatcherTimer? flowAnimationTimer;
    private ComponentInfo? defaultComponent;
    private ColumnDefinition? leftColumn;
    private ColumnDefinition? rightColumn;
    private View? centerPanel;
    private View? infoPanel;
    private double leftStartWidth, rightStartWidth, dragOffset;
    private View? splitterHandle;
    private ColumnDefinition? treeColumn;
    private View? treeSideBar;
    private View? treeToggle;
    private KnowledgeTab? knowledgeTab;
    private int loadVersion;
    private Grid detailGrid;
    private View? emptyStateView;
    private ContentPage? diodeModePage;
    private ContentPage? voltMeterPage;
    private ContentPage? hostedMeterPage;
    private Border? bannerBorder;
    private ContentView? bannerContent;
    private Grid? bannerGrid;
    private Label? bannerLabel;
    private View? bannerView;
    private double zoomLevel;
    private double panOffsetY;
    private bool pointerDragAttached;
    private NetInfo? selectedNet;
    private bool isCatalogLoading;
    private object? wheelHandlerElement;
    private ContentView? multilayerHost;
    private int multilayerRevision;
    private int itemLoadVersion;
    private BoardEntry? activeTab;
    private int tabActivationGeneration;
    private int modeSwitchGeneration;
    private int viewerPageToken;
    private int highlightKind;
    private List<string>? highlightItems;
    private ScrollView? pinScroll;
    private View? selectedTabView;
    private View? closeAllControl;
    private Grid? summaryGrid;
    private RowDefinition? tabRow;

    /// <summary>
    /// Returns the grid the constructor creates and sets as Content, so it is not null once the
    /// page is constructed.
    /// </summary>
    public Grid GridAkar => detailGrid;

    /// <summary>
    /// Used as the ItemsSource of typeCollection, so adding or removing rows here updates the
    /// visible list.
    /// </summary>
    private readonly ObservableCollection<Baris> visibleRows = new();
    private readonly List<Baris> allRows = new();
    /// <summary>
    /// Keys are compared ordinally and case-sensitively, while detailCache and typesWithoutDetail
    /// ignore case, so two type names that differ only in case share one entry there but not here.
    /// </summary>
    private readonly Dictionary<string, Baris> rowCache = new(StringComparer.Ordinal);
    private readonly HashSet<string> knownTypeNames = new(StringComparer.Ordinal);
    private readonly Dictionary<string, BerkasPmic.BoardDocument?> detailCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> recentBoards = new();
    private readonly HashSet<string> typesWithoutDetail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Picker vendorPicker = new();
    private readonly Picker familyPicker = new();
    private readonly Picker chipsetPicker = new();
    private readonly Label titleLabel = new();
    private readonly Label warningLabel = new();
    private readonly Entry searchEntry = new();
    private readonly CollectionView typeCollection = new();
    private readonly Label hintLabel = new();
    private readonly ProgressBar busyBar = new();
    private readonly VerticalStackLayout emptyStatePanel = new();
    private readonly PmicPanel icPanel = new();
    private readonly RfBlockView rfSelector = new();
    private readonly PmicDiagramPage kamusView = new();
    private readonly Dictionary<string, BerkasRf.Isi?> recentRf = new(StringComparer.OrdinalIgnoreCase);
    private readonly GraphicsView boardView = new();
    private readonly BoardDrawable boardDrawable = new();
    private readonly WebView datasheetWeb = new();
    private readonly List<NetEntry> groupChips = new();
    private string schematicListType = "";
    private string schematicListGroup = "";
    private string schematicListItem = "";
    private readonly Dictionary<string, bool> schematicAvailability = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A value of -1 means nothing has been rendered yet; reloadStep holds -1 when no reload runs.
    /// </summary>
    private int renderedDetailLevel = -1;
    private readonly Label diagramStatusLabel = new();
    private string focusKey = "";
    private string reloadBoardKey = "";
    private int reloadStep = -1;
    private bool isTreeOpen = true;
    private string highlightedPath = "";
    private string highlightedGroup = "";
    private string highlightedItem = "";
    private string lastKey = "";
    /// <summary>
    /// Holds one slot, so only one holder can be inside at a time; a second WaitAsync caller waits
    /// until Release.
    /// </summary>
    private readonly SemaphoreSlim loadGate = new(1, 1);
    private string loadGateHolder = "-";
    private readonly Image connectionIcon = new();
    private readonly Label connectionLabel = new();
    private readonly Border connectionChip = new();
    private string pendingTitle = "";
    private readonly List<BoardEntry> openTabs = new();
    private readonly List<BoardEntry> boardCacheOrder = new();
    private readonly Dictionary<string, Task<PaketPapan?>> packageTasks = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<BoardEntry> parkedTabs = new();
    private string highlightText = "";
    private readonly HorizontalStackLayout chipStack = new();
    private readonly Label chipLabel = new();

    /// <summary>
    /// Builds the whole layout before it assigns Content, so the page is shown only once all its
    /// parts exist.
    /// </summary>
    public DetailHpPage()
    {
        Title = Bahasa.Translate("Detail HP");
        BackgroundColor = Theme.Current.PageBg;
        this.detailGrid = new Grid();
        detailGrid.Add(BuildMainLayout());
        Content = detailGrid;
    }

    /// <summary>Isi bagian kiri: ikat kontrol → ViewModel (pengawatan eksplisit).</summary>
    private View BuildMainLayout()
    {
        titleLabel.FontSize = 15;
        titleLabel.FontAttributes = FontAttributes.Bold;
        titleLabel.TextColor = Theme.Current.TextPrimary;
        titleLabel.Margin = new Thickness(10, 8, 10, 2);
        titleLabel.Text = Bahasa.Translate("DETAIL HP");
        warningLabel.FontSize = 12.5;
        warningLabel.TextColor = Theme.Current.WarnBody;
        warningLabel.LineHeight = 1.3;
        warningLabel.IsVisible = false;
        searchEntry.Placeholder = Bahasa.Translate("Cari tipe…");
        searchEntry.FontSize = 13;
        searchEntry.HeightRequest = 38;
        searchEntry.Margin = new Thickness(8, 4);
        searchEntry.TextColor = Theme.Current.TextPrimary;
        searchEntry.BackgroundColor = Theme.Current.Control;
        searchEntry.TextChanged += OnSearchTextChanged;
        typeCollection.ItemsSource = visibleRows;
        typeCollection.ItemTemplate = new DataTemplate(BuildNetRow);
        typeCollection.SelectionMode = SelectionMode.None;
        // MeasureFirstItem sizes every row from the first one, so rows made by BuildNetRow need to
        // share one height, or taller rows get clipped.
        typeCollection.ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem;
        // KeepScrollOffset keeps the list where the user scrolled when visibleRows changes under
        // it.
        typeCollection.ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepScrollOffset;
        View filterPanel = BuildFilterPanel();
        Grid sidebar = new Grid();
        sidebar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        sidebar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        sidebar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        sidebar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // Only the fourth row, the type list, is star-sized, so it takes whatever height the
        // title, search, filter, warning and bottom panel leave.
        sidebar.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        sidebar.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        sidebar.BackgroundColor = Theme.Current.Surface;
        sidebar.WidthRequest = 260;
        // rightPanel is built here and placed in the sidebar's last row; despite its name, it sits
        // under the type list, not in a right column.
        this.rightPanel = BuildMenuPanel();
        sidebar.Add(BuildTitleCell(), 0, 0);
        sidebar.Add(searchEntry, 0, 1);
        sidebar.Add(filterPanel, 0, 2);
        sidebar.Add(BuildWarningBox(), 0, 3);
        sidebar.Add(typeCollection, 0, 4);
        sidebar.Add(this.rightPanel, 0, 5);
        hintLabel.FontSize = 12;
        hintLabel.TextColor = Theme.Current.TextPrimary;
        hintLabel.HorizontalTextAlignment = TextAlignment.Center;
        hintLabel.Margin = new Thickness(0, 0, 0, 8);
        hintLabel.Text = Bahasa.Translate("Pilih TYPE di pohon untuk membuka uraian pinnya.");
        busyBar.ProgressColor = Theme.Current.Accent;
        busyBar.HeightRequest = 3;
        busyBar.WidthRequest = 260;
        busyBar.IsVisible = false;
        emptyStatePanel.IsVisible = true;
        emptyStatePanel.Spacing = 0;
        emptyStatePanel.HorizontalOptions = LayoutOptions.Center;
        emptyStatePanel.VerticalOptions = LayoutOptions.Center;
        emptyStatePanel.ZIndex = 2;
        emptyStatePanel.Add(hintLabel);
        emptyStatePanel.Add(busyBar);
        // The three views get the same SelectTarget, CreateContext, FocusNet and FocusNets
        // callbacks, so a selection or focus request from any of them goes through one path; only
        // the sidebar factory differs per view.
        icPanel.SelectionChanged = SelectTarget;
        icPanel.ContextProvider = CreateContext;
        icPanel.MessageRaised = FocusNet;
        icPanel.GridFactory = GetSidebarRoot;
        icPanel.GroupSelected = FocusNets;
        View icView = icPanel.BuildLayout();
        // Starts hidden; it shares the center cell with the other two views, and RefreshVisibility
        // decides which one shows.
        icView.IsVisible = false;
        this.contentRoot = icView;
        rfSelector.NetSelected = SelectTarget;
        rfSelector.ContextProvider = CreateContext;
        rfSelector.MessageRaised = FocusNet;
        rfSelector.ContentFactory = GetSidebarHost;
        rfSelector.GroupNetsSelected = FocusNets;
        this.analysisPanel = rfSelector.BuildContent();
        kamusView.SelectionChanged = SelectTarget;
        kamusView.ContextProvider = CreateContext;
        kamusView.ItemRequested = FocusNet;
        kamusView.ContentFactory = GetSidebarContainer;
        kamusView.GroupSelected = FocusNets;
        this.kamusPanelHost = kamusView.BuildPage();
        this.footerBar = BuildTabButtons();
        Grid center = new Grid();
        center.BackgroundColor = Theme.Current.PageBg;
        center.IsClippedToBounds = true;
        center.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        center.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        center.Add(this.footerBar, 0, 0);
        // All three views share row 1, so at most one should be visible at a time or they draw
        // over each other.
        center.Add(icView, 0, 1); center.Add(this.analysisPanel, 0, 1); center.Add(this.kamusPanelHost, 0, 1);
        // The empty-state panel and the type-list panel span both rows and cover the header too;
        // ZIndex 2 keeps the empty state above children with the default ZIndex.
        center.Add(emptyStatePanel, 0, 0);
        Grid.SetRowSpan(emptyStatePanel, 2);
        View typeListPanel = this.BuildTypeListPanel();
        center.Add(typeListPanel, 0, 0); Grid.SetRowSpan(typeListPanel, 2);
        // Called only after all three views and the empty state are in the grid, so it can set
        // their visibility.
        RefreshVisibility();
        Grid root = new Grid();
        // With ColumnSpacing 1, the root's SurfaceStroke background shows through as a 1-pixel
        // line between columns.
        root.ColumnSpacing = 1;
        root.BackgroundColor = Theme.Current.SurfaceStroke;
        // Columns are tree (260), center (340, resized by the splitter), splitter (7) and board
        // (star, taking the rest); these are held in fields so their widths can be changed later.
        this.treeColumn = new ColumnDefinition(new GridLength(TreeWidth));
        this.leftColumn = new ColumnDefinition(new GridLength(PaneWidth));
        this.rightColumn = new ColumnDefinition(GridLength.Star);
        root.ColumnDefinitions.Add(this.treeColumn);
        root.ColumnDefinitions.Add(this.leftColumn);
        root.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(SplitterWidth)));
        root.ColumnDefinitions.Add(this.rightColumn);
        this.treeSideBar = sidebar;
        this.treeToggle = BuildTreeToggle();
        this.centerPanel = center;
        View boardPanel = this.BuildBoardView();
        this.infoPanel = boardPanel;
        // The tab row starts at height 0, so the tab strip takes no space until this row's height
        // is changed.
        this.tabRow = new RowDefinition(new GridLength(0));
        root.RowDefinitions.Add(this.tabRow);
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        View tabStrip = BuildTabStrip();
        // The sidebar and the toggle share column 0 and span both rows; the toggle starts hidden.
        root.Add(this.treeSideBar, 0, 0); root.Add(this.treeToggle, 0, 0);
        Grid.SetRowSpan(this.treeSideBar, 2); Grid.SetRowSpan(this.treeToggle, 2);
        // The tab strip spans the center, splitter and board columns, but not the tree.
        root.Add(tabStrip, 1, 0); Grid.SetColumnSpan(tabStrip, 3);
        root.Add(center, 1, 1);
        root.Add(this.BuildDivider(), 2, 1);
        root.Add(boardPanel, 3, 1);
        return root;
    }

    /// <summary>Pembatas yang bisa diseret: geser mengubah lebar panel kiri; panel kanan mengisi sisa.</summary>
    private View BuildDivider()
    {
        Grid divider = new Grid();
        divider.BackgroundColor = Theme.Current.Surface;
        divider.WidthRequest = SplitterWidth;
        BoxView line = new BoxView();
        line.WidthRequest = 1;
        line.Color = Theme.Current.SurfaceStroke;
        line.HorizontalOptions = LayoutOptions.Center;
        line.VerticalOptions = LayoutOptions.Fill;
        // The line and the glyph ignore input, so a drag that starts on them still reaches the
        // divider's pan recognizer.
        line.InputTransparent = true;
        divider.Add(line);
        divider.Add(new Label { Text = "⋮", FontSize = 12, TextColor = Theme.Current.TextGhost,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            InputTransparent = true });
        PanGestureRecognizer pan = new PanGestureRecognizer();
        pan.PanUpdated += OnSplitterPanUpdated;
        divider.GestureRecognizers.Add(pan);
        // Kept so the pan handler can move the divider with TranslationX while a drag is running.
        this.splitterHandle = divider;
        return divider;
    }

    /// <summary>
    /// Resizes the center column from a drag on the divider. Started records the center and board
    /// panels' rendered widths. Running only moves the handle, clamped so both sides keep
    /// MinPaneWidth. Completed sets the new width, and the star-sized board column takes the rest.
    /// Example: center 400, board 600, TotalX −250 gives want 150, clamped to 220, so dragOffset is
    /// −180 and the column becomes 220.
    /// </summary>
    private void OnSplitterPanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        if (leftColumn == null || rightColumn == null) return;
        if (e.StatusType == GestureStatus.Started)
        {
            // Uses the panels' measured widths, not the column definitions, because the star
            // column has no fixed width to read.
            this.leftStartWidth = centerPanel == null ? 0 : centerPanel.Width;
            this.rightStartWidth = infoPanel == null ? 0 : infoPanel.Width;
            this.dragOffset = 0;
            return;
        }
        // A width of 0 means the panels were not measured when the drag began, so no resizing is
        // done for that gesture.
        if (leftStartWidth <= 0 || rightStartWidth <= 0) return;
        double total = leftStartWidth + rightStartWidth;
        if (e.StatusType == GestureStatus.Running)
        {
            double want = leftStartWidth + e.TotalX;
            if (want < MinPaneWidth) want = MinPaneWidth;
            // The upper clamp leaves MinPaneWidth for the board side; if total is under 440, this
            // pushes want below the minimum.
            if (want > total - MinPaneWidth) want = total - MinPaneWidth;
            this.dragOffset = want - leftStartWidth;
            if (this.splitterHandle != null) this.splitterHandle.TranslationX = dragOffset;
            return;
        }
        if (e.StatusType != GestureStatus.Completed && e.StatusType != GestureStatus.Canceled) return;
        // The handle's translation is always reset on Completed or Canceled, so it snaps back
        // before or without a column change.
        if (this.splitterHandle != null) this.splitterHandle.TranslationX = 0;
        if (e.StatusType == GestureStatus.Canceled) return;
        double width = leftStartWidth + dragOffset;
        if (width < MinPaneWidth) width = MinPaneWidth;
        if (width > total - MinPaneWidth) width = total - MinPaneWidth;
        // Reached when total is under 2 × MinPaneWidth: for example, total 400 clamps width to
        // 180, so the column is left unchanged instead of squeezing either side below 220.
        if (width < MinPaneWidth) return;
        leftColumn.Width = new GridLength(width);
    }

    private View BuildTitleCell()
    {
        Grid cell = new Grid();
        cell.Add(titleLabel);
        return cell;
    }

    private View BuildTypeListPanel()
    {
        // knowledgeTab is filled through the out parameter, and ToggleTreePanel later keeps its On
        // state in step with isTreeOpen; the panel starts from the current isTreeOpen.
        return HandlePanel.Buat("Type List", this.isTreeOpen, true, ToggleTreeRequested, out this.knowledgeTab, "list", 126d);
    }

    private View BuildTreeToggle()
    {
        Grid toggle = new Grid();
        toggle.BackgroundColor = Theme.Current.Surface;
        toggle.WidthRequest = 18;
        // Starts hidden, an 18-wide strip whose tap goes to OnTreeToggleTapped.
        toggle.IsVisible = false;
        toggle.Add(new Label { Text = "▸", FontSize = 11, TextColor = Theme.Current.TextSecondary,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center });
        TapGestureRecognizer tap = new TapGestureRecognizer();
        tap.Tapped += OnTreeToggleTapped;
        toggle.GestureRecognizers.Add(tap);
        return toggle;
    }

    /// <summary>
    /// Flips the tree's open state and applies it to the column width, the sidebar's visibility and
    /// the knowledge tab. Each part is null-checked, so parts that have not been built are skipped.
    /// </summary>
    private void ToggleTreePanel()
    {
        this.isTreeOpen = !isTreeOpen;   // kolom 260 / 0
        if (treeColumn != null) treeColumn.Width = isTreeOpen ? new GridLength(TreeWidth) : new GridLength(0);
        if (treeSideBar != null) treeSideBar.IsVisible = isTreeOpen;
        if (knowledgeTab != null) knowledgeTab.On = isTreeOpen;
    }
}
