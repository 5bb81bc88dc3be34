/*
 * Core part of the rail page: its state, nested row types, constructors and three factories, the
 * board tree, the Current Wave side pane and small panel helpers. The public constructor (Rail
 * Check), Boardview() and Eksplorasi() all go through one private constructor whose flags decide
 * titles, which tree rows appear and the starting view mode. The constructor registers the page in
 * a static weak list, builds every view into the root grid, then builds the tree. Tree rows are
 * kept flat in BoardRowList, with depth in Tingkat. Baris objects are reused per key through
 * rowCache, and open state is kept in expandedKeys. RebuildVisibleRows shows a row only when all
 * its ancestors are open. The Current Wave content is borrowed from AppShell or the scope page and
 * handed back, so only one place holds it.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Multilayer;
using Valrorio.Lite.App.Services;
using Pad = Valrorio.Lite.App.BoardViewer.Pad;
using BoardData = Valrorio.Lite.App.BoardViewer.BoardData;
using GuideCache = global::App.Analysis.Pmic.GuideCache;
using IImage = Microsoft.Maui.Graphics.IImage;

namespace Valrorio.Lite.App.Pages;

// Bagian inti: keadaan halaman, konstruktor, tiga pabrik mode dan tipe bersarangnya.
public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    #region Keadaan
    // Mode modul: boardview (papan), eksplorasi (troubleshoot) atau pohon rail biasa.
    private readonly bool allowBoardview, allowExplore, allowBasicTs;
    /// <summary>
    /// Root grid set as the page Content by the constructor; BangunTampilan gives it seven columns,
    /// and only the centre one has star width.
    /// </summary>
    private readonly Grid akar = new();
    public Grid GridAkar => akar;

    /// <summary>
    /// Paints the two-layer board into kanvas. The current pad, component and net selection also
    /// live on this drawable, as HasSelection reads them.
    /// </summary>
    private readonly BoardDrawable gambar = new();
    private readonly GraphicsView kanvas = new();
    private BoardData boardData;
    /// <summary>
    /// pendingNet holds the rail file name that ApplyRowState highlights in the tree, compared
    /// ordinally.
    /// </summary>
    private string boardKey = "", pendingNet = "", lastNet = "", lastQuery = "", pickedOption = "", lastSelectionKey = "";
    private BoardInfo selectedBoard;
    private readonly List<BoardInfo> pinnedModels = new();
    /// <summary>
    /// Bound to componentList in BangunTampilan, so clearing and refilling it updates the
    /// measurement table in place.
    /// </summary>
    private readonly ObservableCollection<BarisUkur> netRows = new();
    private BarisUkur netRef;
    /// <summary>
    /// Flat, ordered tree: each row's children follow it directly and have a larger Tingkat.
    /// RebuildVisibleRows depends on that order.
    /// </summary>
    private readonly List<Baris> BoardRowList = new();
    private readonly List<NetInfo> NetInfoList = new();
    private readonly List<LoadEntry> groups = new();
    private LoadEntry activePage;
    /// <summary>
    /// petaBootCount is the index of the highlighted rail in the stage panel, and blinkCount is the
    /// countdown OnBlinkTick uses to stop blinking.
    /// </summary>
    private int viewMode, activeMode, activeSource, activeIndex, savedMode, loadCount, loadGeneration, pageLoadGeneration, petaBootCount, pinVersion, blinkCount, previewIndexX = -1, previewIndexY = -1, guideIndex;
    private double sidebarWidth, offsetX, offsetY, guideOffsetX, guideOffsetY, detailScale = 0.4;
    private bool isLeftPanelOpen, isPowerBootSelected, isNetTableOpen, isCompactMode, isPreparingRails, cachedHasMultipleNets, isGuideActive, isGuideBusy, isGuideDragging, isGuideLineMode,
        isGuideVisible, isHandlingNavigation, isManifestReady, isOptionsLoaded, isPinBusy, isPinPanelToggling, isPmicLoaded, isSyncingSourceTab, isPointerHooked,
        isRefreshing, isSearchVisible, isSelecting, isSplitterDragging, isTextDirty, isWindowReady, groupOpen, guideVisible, detailOpen, detailsOpen,
        hasFitted, catalogLoading, viewPlaced;
    private string currentFilter = "", currentSort = "", currentPath, hasMultipleNetsKey, lastBoardKey, ellipsisText = "", filterNet = "", diagramNet = "", diagramComponent = "",
        pmicFilter = "", guideFilter = "", guideSearch = "", guideSort = "", guideQuery = "", guideTitle = "", guideCaption = "", guideName = "", guideAlign = "", padRequestKey, pendingSelection;
    private DateTime lastUpdated;
    private static readonly TimeSpan refreshInterval = TimeSpan.FromSeconds(30);
    private object selectedItem, lastCatalog;
    private ComponentInfo currentComponent;
    private Action highlightReset;
    private PetaBoot.Hasil lastPetaBoot;
    private Manifest appManifest;
    private List<string> brandCache, brands = new(), filterOptions = new();
    private readonly Dictionary<string, List<string>> manifestGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Locked in the clear helpers, as it can be written from the background analysis that fills
    /// the page cache.
    /// </summary>
    private readonly Dictionary<string, PetaBoot.Hasil> analysisCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BoardData> boardCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> railCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> expandedRows = new(StringComparer.OrdinalIgnoreCase), loadFlags = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IList<BarisNet>> netRowCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NetLineIndex> guideEntries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BoardGroup> panelEntries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Static, so decoded board images are shared by every open page instance.
    /// </summary>
    private static readonly Dictionary<string, IImage> imageCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<object, ItemEntry> guideItemMap = new();
    /// <summary>
    /// Maps row keys such as "M|brand" or "T|cat|brand|type" to reusable Baris objects, so
    /// rebuilding the tree updates existing rows instead of making new ones.
    /// </summary>
    private readonly Dictionary<string, Baris> rowCache = new(StringComparer.Ordinal);
    /// <summary>
    /// expandedKeys remembers rows the user opened and survives every tree rebuild. expandedStages
    /// is read by RebuildStages to decide which stage headers are folded.
    /// </summary>
    private readonly HashSet<string> expandedKeys = new(StringComparer.Ordinal), closedKeys = new(StringComparer.OrdinalIgnoreCase), openKeys = new(StringComparer.OrdinalIgnoreCase),
        flagKeys = new(StringComparer.OrdinalIgnoreCase), guideKeys = new(StringComparer.OrdinalIgnoreCase), dimmedNets = new(StringComparer.OrdinalIgnoreCase), expandedStages = new(StringComparer.Ordinal);
    private readonly List<string> filterHistory = new(), guideHistory = new();
    private readonly ObservableCollection<ItemEntry> guideItems = new();
    private readonly List<ItemEntry> guideItemList = new();
    private readonly ObservableCollection<PinKonektivitasItem> pinRows = new();
    private readonly List<PinKonektivitasItem> allPins = new();
    private readonly List<NetInfo> netSearchResults = new();
    /// <summary>
    /// Counts 1 with a maximum of 1, so at most one holder passes at a time.
    /// </summary>
    private readonly SemaphoreSlim loadGate = new(1, 1);
    /// <summary>
    /// Case-insensitive. It matches "konektor" or "connector" anywhere, but "btb" and "fpc" only as
    /// whole words; for example, "FPC LCD" matches.
    /// </summary>
    private static readonly Regex connectorPattern = new("(?i)(konektor|connector|\\bbtb\\b|\\bfpc\\b)");
    /// <summary>
    /// Strips a trailing count in parentheses, such as " (3)" in "VDD_MAIN (3)", including the
    /// spaces before it.
    /// </summary>
    private static readonly Regex rowSuffixPattern = new("\\s*\\(\\d+\\)$");
    private static readonly HashSet<string> connectorNames = new(StringComparer.OrdinalIgnoreCase) { "Connector", "Konektor" };
    /// <summary>
    /// Compared ordinally, so only upper-case part words match.
    /// </summary>
    private static readonly HashSet<string> partKeywords = new(StringComparer.Ordinal) { "IC", "PMIC", "PMU", "CPU", "SOC", "EMMC", "UFS", "RAM", "CHARGER", "CONNECTOR", "KONEKTOR" };
    private BerkasPmic.Isi pmicData;
    private BerkasPmic.BoardDocument parsedPmic;
    private BerkasGuide.Halaman selectedGuidePage;
    private BerkasGuide.Jalur selectedGuidePath;
    private BerkasGuide.Titik selectedGuidePoint;
    private BerkasGuide.Isi selectedGuideSheet;
    private GuideCache.GuideBundle guideBundle;
    // Nothing in this build assigns the analyzer host; every use is guarded by a null check.
    private dynamic analyzerHost;
    private ContentPage meterPage;
    private PasiveMethodPage diodeMeterPage;
    private ActiveMethodPage voltMeterPage;
    private Window detachedWindow;
    private IDispatcherTimer animationTimer, blinkTimer, flowTimer, diagramTimer, previewTimer;
    private global::PmicDiagram.PmicPanel pmicPanel, rfPmicPanel, uiPmicPanel;
    private global::PmicDiagram.PmicDiagramPage moduleDiagram;
    private RfBlockView rfBlockView;
    #endregion

    #region Tampilan
    private readonly Label statusLabel = new(), netnameLabel = new(), messageLabel = new(), titleLabel = new(), progressLabel = new(), imageHintLabel = new(),
        guideLabel = new(), guideTitleLabel = new(), guideSubtitleLabel = new();
    private Label selectionKindLabel, selectionNameLabel, pinMessageLabel, previewLabel, componentLabel, statusHint, loadingLabel, loadingMessageLabel;
    private readonly Picker brandPicker = new(), filterPicker = new();
    private Picker categoryPicker;
    private readonly Image boardImage = new();
    private readonly Border imageBorder = new();
    private Border infoCard, blockCard, schematicCard, netCategoryCard, powerFlowCard, borderLeft, borderRight, componentBorder, infoPanel, diagnosisView, pmicContentView, panelView;
    private readonly Button actionButton = new(), backButton = new();
    private Button allNetsButton, powerTabButton, transceiverTabButton, uiTabButton;
    private Button[] chipButtons;
    private readonly CollectionView componentList = new(), guideList = new();
    private CollectionView pinList, netSearchList;
    private readonly ProgressBar loadProgress = new(), guideProgress = new();
    private ProgressBar loadingProgress, loadingBar;
    private ActivityIndicator loadingIndicator;
    private readonly Grid boardHost = new(), boardContainer = new(), busyOverlay = new(), contentGrid = new(), plotHeaderGrid = new(), guideGrid = new(), guideHeaderGrid = new(), sidePanel = new();
    private Grid mainGrid, boardSchematicGrid, footerHostGrid, guideRootGrid, guideLeftGrid, guideRightGrid, guideView, pinMessageOverlay, leftPanel, previewGrid, pmicView, contentPanelGrid, diagramHostGrid, stagePanelGrid,
        blockMapGrid, loadingGrid, panelGridC;
    private readonly GraphicsView guideCanvas = new();
    private readonly GuideDrawable guideDrawable = new();
    private readonly HorizontalStackLayout guideTopStack = new(), guideTabStack = new(), guideChipStack = new();
    private HorizontalStackLayout componentStack, scrollStack, detailStack;
    private VerticalStackLayout contentStack, currentView;
    private readonly Entry guideSearchEntry = new();
    private Entry netSearchEntry;
    private ColumnDefinition leftColumn, gripColumn, measureColumn, footerLeftColumn, footerRightColumn, guideSideColumn, guideColumn, detailColumn, stageColumn, contentColumn, schematicColumn;
    private RowDefinition detailRow, manifestRow;
    private ContentView previewContent, detailContentView, detailHost;
    private Button schematicToggle;
    private View previewView, powerSectionView, rfSectionView, uiSectionView, sourceTabBar, boardCanvas, boardContent, boardLayout, contentHost, measurePanel, sideSplitter, statusPanel,
        handlePanelView, boardDivider;
    private ScrollView pinnedScroller, chipScroll;
    private WebView infoWebView;
    private KnowledgeTab railTab, netTableTab, infoTab, blockCardTab, schematicTab, netCategoryTab, powerFlowTab, guideKnowledgeTab, pmicKnowledgeTab;
    /// <summary>
    /// Debounce counter: each StartRefreshDebounce call takes the next number and hands it to its
    /// delayed refresher.
    /// </summary>
    private int generation;
    /// <summary>
    /// Remembers whether SuspendScope handed the wave back, so ResumeScope borrows it again only in
    /// that case.
    /// </summary>
    private bool waveDijeda;
    /// <summary>
    /// Non-null exactly while this page holds the borrowed scope view; waveHost shows it.
    /// </summary>
    private View waveContent;
    private readonly ContentView waveHost = new();
    private KnowledgeTab waveTab;
    private readonly VerticalStackLayout treeStack = new() { Spacing = 0 };
    // Halaman hidup yang bisa sedang memegang isi Current Wave.
    private static readonly List<WeakReference<PohonRailPage>> semuaHalaman = new();
    #endregion

    #region Tipe bersarang
    /// <summary>Satu papan yang dibuka (tab riwayat): identitas, versi tampilan dan keadaan pandangnya.</summary>
    public sealed class BoardInfo
    {
        /// <summary>
        /// Identity and display fields of one opened board tab; the view objects below stay
        /// attached to the tab so switching back reuses them.
        /// </summary>
        public string Brand = "", Series = "", Subtype = "", Variant = "", Package = "", Layer = "", Footprint = "", Stackup = "", Connector = "",
            Title = "", Region = "", Technology = "", Notes = "";
        // Identitas entri riwayat: PushHistoryEntry mencocokkan entri baru dengan yang sudah ada lewat kunci ini.
        public string Kunci => Brand + "|" + Series + "|" + Version + "|" + Technology;
        // Version 1 = boardview 2 layer, 2 = guide (foto), 3 = multilayer.
        public int Version = 1, Index, Mode;
        public float Scale, OffsetX, OffsetY;
        public bool WasOpened, IsPowerBoot, IsMirrored, HasSavedView;
        /// <summary>
        /// The per-tab canvas and painters: BoardPainter is for version 1, GuidePainter for version
        /// 2, and LayerView for version 3, which MlAktif checks.
        /// </summary>
        public GraphicsView Canvas;
        public BoardDrawable BoardPainter;
        public GuideDrawable GuidePainter;
        public MultilayerView LayerView;
    }

    /// <summary>Baris pengukuran satu net: acuan, hasil ukur dan vonisnya.</summary>
    public sealed class BarisUkur : BindableObject
    {
        string hasil = "", status = "", acuan = "";
        bool aktif;
        Color latar = Colors.Transparent, warna = Colors.Gray, warnaStatus = Colors.Gray;
        double pekat = 1;
        /// <summary>
        /// These are plain fields with no notification; they must be set before the row is shown,
        /// or the view will not see later changes.
        /// </summary>
        public string Net = "", Komponen = "", Berkas = "", AcuanVolt = "", AcuanDioda = "";
        public int Nomor = -1;
        public NetInfo Info;
        public string Nama => Net;
        public string Acuan { get => acuan; set { acuan = value ?? ""; OnPropertyChanged(); } }
        public string Hasil { get => hasil; set { hasil = value ?? ""; OnPropertyChanged(); } }
        public string Status { get => status; set { status = value ?? ""; OnPropertyChanged(); } }
        /// <summary>
        /// Aktif also notifies TidakAktif, because that property is computed from the same field
        /// and has no setter of its own.
        /// </summary>
        public bool Aktif { get => aktif; set { aktif = value; OnPropertyChanged(); OnPropertyChanged(nameof(TidakAktif)); } }
        public bool TidakAktif => !aktif;
        public Color Latar { get => latar; set { latar = value; OnPropertyChanged(); } }
        public Color Warna { get => warna; set { warna = value; OnPropertyChanged(); } }
        public Color WarnaStatus { get => warnaStatus; set { warnaStatus = value; OnPropertyChanged(); } }
        public double Pekat { get => pekat; set { pekat = value; OnPropertyChanged(); } }
    }

    /// <summary>Baris pohon (merek, tipe, tahap, item, pilihan papan).</summary>
    public sealed class Baris
    {
        /// <summary>
        /// A plain class with no change notification. BuatBarisPohon copies its values into labels,
        /// so edits show only after RebuildVisibleRows runs.
        /// </summary>
        public JenisBaris Jenis;
        public int Tingkat, Tahap, Lencana;
        public string Teks = "", Ket = "", Merek = "", Tipe = "", Model = "", Kunci = "", Glif = "", PersenNet = "", SubBoard = "", Berkas = "";
        public bool Terbuka, PunyaAnak, Pilihan, Ada;
        public Color Warna = Colors.Gray, Latar = Colors.Transparent;
    }

    /// <summary>Butir daftar guide (jalur atau titik) yang diikat ke baris CollectionView.</summary>
    public sealed class ItemEntry : BindableObject
    {
        string teks = "", ket = "";
        bool terbuka, tersorot, adaWarna;
        Color warnaKotak = Colors.Transparent;
        public string Name = "", SubBoard = "";
        public JenisBaris Jenis = JenisBaris.Item;
        public bool HasChildren;
        public BerkasGuide.Titik Anchor;
        public BerkasGuide.Jalur Route;
        public string Teks { get => teks; set { teks = value ?? ""; OnPropertyChanged(); } }
        public string Ket { get => ket; set { ket = value ?? ""; OnPropertyChanged(); } }
        /// <summary>
        /// Terbuka also notifies Tanda, whose arrow changes between ▾ and ▸.
        /// </summary>
        public bool Terbuka { get => terbuka; set { terbuka = value; OnPropertyChanged(); OnPropertyChanged(nameof(Tanda)); } }
        /// <summary>
        /// Tersorot also notifies Latar, which switches between the Selected colour and
        /// transparent.
        /// </summary>
        public bool Tersorot { get => tersorot; set { tersorot = value; OnPropertyChanged(); OnPropertyChanged(nameof(Latar)); } }
        public bool AdaWarna { get => adaWarna; set { adaWarna = value; OnPropertyChanged(); } }
        public Color WarnaKotak { get => warnaKotak; set { warnaKotak = value; OnPropertyChanged(); } }
        // Kepala golongan ditulis tebal dan tanpa indentasi; butir biasa menjorok.
        public Color Warna => Jenis == JenisBaris.Golongan ? Theme.Current.TextDim : Theme.Current.TextPrimary;
        public Color WarnaKet => Theme.Current.TextDim;
        public double Ukuran => Jenis == JenisBaris.Golongan ? 11 : 12;
        public FontAttributes Tebal => Jenis == JenisBaris.Golongan ? FontAttributes.Bold : FontAttributes.None;
        /// <summary>
        /// Returns an empty string for rows without children, so leaves get no arrow.
        /// </summary>
        public string Tanda => HasChildren ? (Terbuka ? "▾" : "▸") : "";
        /// <summary>
        /// Group headers get a left inset of 6, and plain entries an inset of 14.
        /// </summary>
        public Thickness Sela => new(Jenis == JenisBaris.Golongan ? 6 : 14, 0, 6, 0);
        public Color Latar => Tersorot ? Theme.Current.Selected : Colors.Transparent;
    }

    /// <summary>Kelompok sub-board satu tipe: papan induk per kunci dan sub-board miliknya.</summary>
    private sealed class BoardGroup
    {
        /// <summary>
        /// Keys are parent types, compared case-insensitively. RebuildBoardTree looks a type up
        /// here to find the sub-boards listed under it.
        /// </summary>
        public readonly Dictionary<string, List<string>> IndexByKey = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Entries = new();
    }

    /// <summary>Satu pin konektivitas komponen terpilih: label "pin  net" dan warna kategorinya.</summary>
    public sealed class PinKonektivitasItem
    {
        public string Label { get; set; } = "";
        public Color Warna { get; set; } = Colors.Gray;
    }

    private sealed partial class NetLineIndex
    {
        public IList<KatalogSolusi.ItemRail> Rails;
    }
    #endregion

    #region Konstruktor dan pabrik
    // Rail Check ("pohonrail"): merek → tipe → TROUBLESHOOTING (rail per tahap) dan GUIDELINE.
    public PohonRailPage() : this(false, false, false) { }

    /// <summary>
    /// Three of the shown entry points: the public constructor passes all false, Boardview passes
    /// (true, true), and Eksplorasi passes (true, false).
    /// </summary>
    private PohonRailPage(bool boardview, bool eksplorasi, bool dasar)
    {
        allowBoardview = boardview; allowExplore = eksplorasi; allowBasicTs = dasar;
        // Registered so SerahkanKalauMemegangWave can reach every live page.
        lock (semuaHalaman) semuaHalaman.Add(new WeakReference<PohonRailPage>(this));
        // With boardview set, eksplorasi true (from Boardview()) gives "Board Analysis" and false
        // (from Eksplorasi()) gives "Board Exploration".
        Title = boardview ? (eksplorasi ? "Board Analysis" : "Board Exploration") : "Rail Check";
        BackgroundColor = Theme.Current.PageBg;
        // Fills the root grid before it becomes Content, and sets the starting mode.
        BangunTampilan();
        Content = akar;
        // Marshals the selection change onto this page's dispatcher, because the tree and views
        // must be touched on the UI thread.
        PilihanPapan.Kini.Berubah += (_, _) => Dispatcher?.Dispatch(OnPilihanBerubah);
        RebuildBoardTree();
    }

    /// <summary>Boardview ("papan"): pilih tipe, ketuk pad untuk mengukur; uraian pin, blok, skema.</summary>
    public static PohonRailPage Boardview() => new(true, true, false);

    /// <summary>Board Exploration ("troubleshoot"): Current Analyzer, diagnosa, Power Sequence Flow.</summary>
    public static PohonRailPage Eksplorasi() => new(true, false, false);

    /// <summary>Halaman yang sedang meminjam isi Current Wave mengembalikannya ke scope.</summary>
    public static void SerahkanKalauMemegangWave()
    {
        // Live pages are copied out under the lock and handled after it is released, so
        // SetSidePaneVisible never runs while the list is locked.
        List<PohonRailPage> hidup = new();
        lock (semuaHalaman)
        {
            // Drops entries whose page has been collected, keeping the list from growing.
            semuaHalaman.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in semuaHalaman) if (w.TryGetTarget(out var p)) hidup.Add(p);
        }
        foreach (var p in hidup) if (p.waveContent != null) p.SetSidePaneVisible(false);
    }

    private void OnPilihanBerubah()
    {
        // Pilihan papan dari halaman lain: pohon disusun ulang; boardview memuat papannya bila tampil.
        RebuildBoardTree();
        // Only boardview in board mode (viewMode 1) reloads the board; in other modes, the tree
        // rebuild is enough.
        if (allowBoardview && viewMode == 1) LoadSelectedBoard();
    }

    private void BangunTampilan()
    {
        kanvas.BackgroundColor = Theme.Current.PlotBg;
        // Hooks the board drawable to the canvas before any board is loaded.
        AttachDrawable(gambar, kanvas);
        statusLabel.FontSize = 12; statusLabel.TextColor = Theme.Current.TextDim; statusLabel.Margin = new Thickness(10, 4);
        netnameLabel.FontSize = 12; netnameLabel.TextColor = Theme.Current.TextSecondary; netnameLabel.Margin = new Thickness(8, 4);
        netnameLabel.Text = BuildSelectionHint();
        messageLabel.FontSize = 12; messageLabel.TextColor = Theme.Current.TextDim; messageLabel.Margin = new Thickness(10, 6); messageLabel.IsVisible = false;
        titleLabel.Text = allowBoardview ? "BOARD LIST" : "RAIL CHECK"; titleLabel.TextColor = Theme.Current.TextDim; titleLabel.FontAttributes = FontAttributes.Bold; titleLabel.Margin = new Thickness(10, 6, 10, 0);
        progressLabel.FontSize = 12; progressLabel.TextColor = Theme.Current.TextPrimary; progressLabel.HorizontalTextAlignment = TextAlignment.Center;
        loadProgress.ProgressColor = Theme.Current.Accent; loadProgress.WidthRequest = 260;
        var tunggu = new VerticalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center, Children = { progressLabel, loadProgress } };
        // Dark overlay at 60% opacity. Tapping it retries the automatic board load.
        busyOverlay.BackgroundColor = Color.FromArgb("#99000000"); busyOverlay.IsVisible = false; busyOverlay.Add(tunggu);
        var ketuk = new TapGestureRecognizer(); ketuk.Tapped += (_, _) => TryAutoLoadBoard(); busyOverlay.GestureRecognizers.Add(ketuk);
        componentList.ItemsSource = netRows;
        componentList.ItemTemplate = new DataTemplate(CreateMeasurementRow);
        componentList.SelectionMode = SelectionMode.None;
        // "«" toggles the net table and "»" toggles the left panel.
        actionButton.Clicked += (_, _) => SetNetTableOpen(!isNetTableOpen);
        backButton.Clicked += (_, _) => SetLeftPanelOpen(!isLeftPanelOpen);
        actionButton.Text = "«"; backButton.Text = "»";

        // Panel kiri: judul, tab papan, pemilih (mode dasar), pohon; tabel ukur di bawah pembagi.
        var pohon = new VerticalStackLayout { Spacing = 2 };
        pohon.Add(titleLabel);
        pohon.Add(tabStrip);
        // The picker panel exists only in basic mode, where RebuildBoardTree hands off to
        // RefreshTree.
        if (allowBasicTs) pohon.Add(BuildPickerPanel());
        pohon.Add(messageLabel);
        pohon.Add(treeStack);
        var tabel = new VerticalStackLayout { Spacing = 2, Children = { netnameLabel, componentList } };
        var kiri = new Grid { BackgroundColor = Theme.Current.Surface };
        BuildSplitLayout(kiri, new ScrollView { Content = pohon }, new ScrollView { Content = tabel }, BuildHeader());
        contentHost = kiri;
        // Tabel net papan (kolom kanan), dibuka lewat pegangan "Net Table".
        measurePanel = new CollectionView { ItemsSource = NetInfoList, ItemTemplate = new DataTemplate(ClickHandlerCache.Instance.BuildNetRow), IsVisible = false, BackgroundColor = Theme.Current.Surface };

        // Pusat: papan (mode 1), guide (mode 2), multilayer (mode 3) dengan keterangan di bawah.
        boardHost.Add(kanvas);
        boardHost.Add(guideGrid);
        boardCanvas = kanvas;
        detailContentView = new ContentView { IsVisible = true };
        contentGrid.Add(boardHost);
        // The board area stays hidden until a board is loaded.
        contentGrid.IsVisible = false;
        var guide = BuildGuidePanel();
        // Grid children added later are drawn on top, so the busy overlay, toolbar and status
        // panel sit above the board and guide.
        boardContainer.Add(contentGrid);
        boardContainer.Add(guide);
        boardContainer.Add(detailContentView);
        boardContainer.Add(busyOverlay);
        boardContainer.Add(BuildToolbar());
        statusPanel = new Border { Content = statusLabel, BackgroundColor = Theme.Current.Surface, StrokeThickness = 0, VerticalOptions = LayoutOptions.End, HorizontalOptions = LayoutOptions.Start, Margin = new Thickness(8) };
        boardContainer.Add(statusPanel);
        BuildRailRow(boardContainer);
        boardContent = contentGrid; boardLayout = boardContainer;
        // Basic mode skips the extra board layout and uses the picker panel instead.
        if (!allowBasicTs) BuildLayout(boardContainer);
        // Info pilihan di kiri: kelompok SELECTION ikut panel kiri di bawah tab papan.
        if (InfoDiKiri && footerHostGrid != null) pohon.Insert(2, footerHostGrid);
        boardContainer.Add(BuildRailPanel());
        var papanDanSkema = new Grid();
        // The stage and schematic columns start at zero width, so only the board column is visible
        // at first.
        stageColumn = new ColumnDefinition(new GridLength(0)); contentColumn = new ColumnDefinition(GridLength.Star); schematicColumn = new ColumnDefinition(new GridLength(0));
        papanDanSkema.ColumnDefinitions.Add(stageColumn); papanDanSkema.ColumnDefinitions.Add(contentColumn); papanDanSkema.ColumnDefinitions.Add(schematicColumn);
        stagePanelGrid = new Grid { IsVisible = false, BackgroundColor = Theme.Current.Surface };
        stagePanelGrid.Add(new ScrollView { Content = stageStack });
        boardDivider = new BoxView { Color = Theme.Current.SurfaceStroke, WidthRequest = 1, HorizontalOptions = LayoutOptions.End, IsVisible = false };
        infoWebView = new WebView { IsVisible = true };
        blockMapGrid = new Grid { IsVisible = false, Children = { infoWebView } };
        papanDanSkema.Add(stagePanelGrid, 0, 0);
        papanDanSkema.Add(boardContainer, 1, 0);
        // Shares the board column but aligns to its right edge, drawing a one-pixel rule against
        // the schematic column.
        papanDanSkema.Add(boardDivider, 1, 0);
        // The content panel and the block map share the schematic column; their visibility decides
        // which one shows.
        papanDanSkema.Add(BuildContentPanel(), 2, 0);
        papanDanSkema.Add(blockMapGrid, 2, 0);
        boardSchematicGrid = papanDanSkema;

        // Kolom: panel kiri | pegangan | isi | uraian pin | diagnosa | wave | tabel net.
        mainGrid = akar;
        // Every side column starts at zero width and is widened only when its panel opens.
        leftColumn = new ColumnDefinition(new GridLength(0)); gripColumn = new ColumnDefinition(new GridLength(0));
        detailColumn = new ColumnDefinition(new GridLength(0)); guideColumn = new ColumnDefinition(new GridLength(0));
        footerRightColumn = null; measureColumn = new ColumnDefinition(new GridLength(0));
        var waveColumn = new ColumnDefinition(new GridLength(0));
        // Column order is left panel, grip, centre, pin detail, side panel, wave, then net table;
        // the Add calls below use these indexes.
        foreach (var c in new[] { leftColumn, gripColumn, new ColumnDefinition(GridLength.Star), detailColumn, guideColumn, waveColumn, measureColumn }) akar.ColumnDefinitions.Add(c);
        akar.Add(kiri, 0, 0);
        akar.Add(BuildResizeHandle(), 1, 0);
        akar.Add(boardSchematicGrid, 2, 0);
        akar.Add(BuildDetailPanel(), 3, 0);
        akar.Add(BuildSidePanel(), 4, 0);
        waveHost.IsVisible = false;
        akar.Add(waveHost, 5, 0);
        // The wave column width follows waveHost visibility: 420 when shown, 0 when hidden.
        waveHost.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsVisible)) waveColumn.Width = new GridLength(waveHost.IsVisible ? 420 : 0); };
        akar.Add(new Grid { Children = { measurePanel, sidePanel } }, 6, 0);
        // The net table is placed over the centre column, on top of the board view.
        akar.Add(BuildNetTable(), 2, 0);
        sideSplitter = new BoxView { IsVisible = false };
        plotHeaderGrid.IsVisible = false;
        isLeftPanelOpen = true; SetLeftPanelOpen(true);
        // Boardview pages start in board mode 1, and Rail Check starts in tree mode 0.
        SetMode(allowBoardview ? 1 : 0);
    }

    /// <summary>
    /// Field initializers run before the constructor body whatever their position, so this stack
    /// already exists when BangunTampilan adds it to the stage panel.
    /// </summary>
    private readonly VerticalStackLayout stageStack = new() { Spacing = 2, Padding = new Thickness(6) };

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Only an empty tree is rebuilt on return; otherwise, selection changes already reached
        // the page through the Berubah handler.
        UpdateConnectionState();
        if (BoardRowList.Count == 0) RebuildBoardTree();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        HidePopup();
        InfoNet.TutupSemua();
        // Hands the wave view back when leaving, so the scope page gets it back instead of leaving
        // it inside a hidden page.
        if (waveContent != null) SetSidePaneVisible(false);
    }
    #endregion

    #region Keadaan turunan
    // Multilayer aktif bila tab terpilih adalah papan versi 3.
    private bool MlAktif => selectedBoard != null && selectedBoard.Version == 3;
    // Kartu informasi di kiri hanya pada boardview.
    private bool InfoDiKiri => allowBoardview;
    private bool HasSelection() => gambar.SelectedPad != null || gambar.SelectedComponent != null || gambar.SelectedNet != null;
    // Sub-board: papan anak (flex, sub) yang katalognya bertanda kategori SubBoard.
    private bool IsSubBoardMode() => selectedBoard != null && selectedBoard.Series.Length > 0 && KategoriPapan.Sama(KatalogPapan.Kategori(selectedBoard.Brand, selectedBoard.Series), "SubBoard");
    /// <summary>
    /// Sub-board mode counts as having points only once a board with at least one pad is loaded.
    /// </summary>
    private bool HasSubBoardPoints() => IsSubBoardMode() && boardData != null && boardData.Pads.Count > 0;
    private Grid GetBoardHost() => boardHost;
    private Grid GetBoardContainer() => boardContainer;
    private Grid GetBoardLayout() => contentGrid;
    private Grid GetBoardPanel() => boardSchematicGrid;
    #endregion

    #region Pohon papan
    private Baris GetOrCreateRow(string kunci)
    {
        // Reuses the row stored under the key, so open state and colours carry over between
        // rebuilds.
        if (!rowCache.TryGetValue(kunci, out var b)) { b = new Baris(); rowCache[kunci] = b; }
        b.Kunci = kunci;
        return b;
    }

    // Kunci baris tipe: "T|kategori|merek|tipe"; kategori power_boot menandai papan Power & Boot.
    private static string TypeRowKey(string kategori, string merek, string tipe) => "T|" + (kategori ?? "") + "|" + merek + "|" + tipe;

    private static List<string> UnionSorted(IList<string> a, IList<string> b)
    {
        // Case-insensitive set: a later entry that differs only in case is dropped. For
        // {"X2","x1"} and {"X1"}, the result is ["x1","X2"].
        var set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var x in a) set.Add(x);
        foreach (var x in b) set.Add(x);
        return new List<string>(set);
    }

    /// <summary>
    /// Menyusun ulang daftar baris: Rail Check memakai pohon tahap papan terpilih; mode lain
    /// memakai merek → tipe → pilihan papan dari katalog.
    /// </summary>
    private void RebuildBoardTree()
    {
        // Rows stay in rowCache while the list is rebuilt, and PruneRowCache later drops the ones
        // that were not added again.
        BoardRowList.Clear();
        // Basic mode builds its tree from the current selection and skips the catalog walk and the
        // pruning below.
        if (allowBasicTs) { RefreshTree(PilihanPapan.Kini.Merek, PilihanPapan.Kini.Tipe); return; }
        var syarat = allowBoardview ? SyaratPapan.Boardview : SyaratPapan.RailCheck;
        var merekList = KatalogPapan.MerekPmic();
        if (merekList.Count == 0)
        {
            // Shows the catalog's own problem text when it has one, otherwise a generic "no
            // catalog" message.
            messageLabel.Text = KatalogPapan.Masalah.Length > 0 ? KatalogPapan.Masalah : Bahasa.Translate("Katalog papan belum ada.");
            messageLabel.IsVisible = true;
        }
        else messageLabel.IsVisible = false;
        foreach (var m in merekList)
        {
            var bm = GetOrCreateRow("M|" + m);
            bm.Jenis = JenisBaris.Merek; bm.Tingkat = 0; bm.Merek = m; bm.Tipe = ""; bm.Teks = m.ToUpperInvariant(); bm.Glif = "\uE179";
            bm.Ada = true; bm.PunyaAnak = true; bm.Ket = ""; bm.Berkas = "";
            // A brand is open when the user opened it or when it is the currently selected brand.
            bm.Terbuka = expandedKeys.Contains(bm.Kunci) || string.Equals(m, PilihanPapan.Kini.Merek, StringComparison.OrdinalIgnoreCase);
            bm.Warna = Theme.Current.TextPrimary; bm.Latar = Colors.Transparent;
            BoardRowList.Add(bm);
            // Boardview also lists types that exist only as multilayer boards. The
            // case-insensitive union keeps each type once, in sorted order.
            var tipeList = allowBoardview ? UnionSorted(KatalogPapan.TipeMemenuhi(m, syarat, ""), KatalogPapan.TipeHanyaMultilayer(m)) : new List<string>(KatalogPapan.TipeMemenuhi(m, syarat, ""));
            // When no type meets the requirements, all types known for the brand's PMIC are listed
            // instead, so the brand row is not left empty.
            if (tipeList.Count == 0) tipeList = new List<string>(KatalogPapan.TipeMilikPmic(m));
            foreach (var t in tipeList)
            {
                var ml = allowBoardview ? KatalogPapan.Multilayer(m, t) : new List<string>();
                // Sub-boards are looked up only in boardview; a type with no group entry gets an
                // empty list.
                IList<string> subs = allowBoardview && GetSubBoardGroups(m).IndexByKey.TryGetValue(t, out var sb) ? sb : new List<string>();
                var bt = GetOrCreateRow(TypeRowKey(KatalogPapan.Kategori(m, t), m, t));
                bool kini = string.Equals(m, PilihanPapan.Kini.Merek, StringComparison.OrdinalIgnoreCase) && string.Equals(t, PilihanPapan.Kini.Tipe, StringComparison.OrdinalIgnoreCase);
                bt.Jenis = JenisBaris.Tipe; bt.Tingkat = 1; bt.Merek = m; bt.Tipe = t; bt.Teks = t; bt.Glif = "\uE15E"; bt.Ada = true; bt.Berkas = "";
                // A type gets selectable child rows only when multilayer boards or sub-boards
                // exist for it.
                bt.Pilihan = allowBoardview && (ml.Count > 0 || subs.Count > 0);
                // Eksplorasi: papan terpilih membuka pohon tahap Power Sequence di bawahnya.
                bool tahap = allowBoardview && !allowExplore && kini;
                bt.PunyaAnak = bt.Pilihan || !allowBoardview || tahap;
                // && binds tighter than ||, so the row opens when the user opened it, or when it
                // is the current type and either Rail Check or the stage view applies.
                bt.Terbuka = expandedKeys.Contains(bt.Kunci) || (!allowBoardview || tahap) && kini;
                // Shows the net match percentage only when TryMatchAllNets succeeds; otherwise the
                // note is blank.
                bt.Ket = TryMatchAllNets(m, t, ml, subs, out int persen) ? FormatPercent(persen) : "";
                bt.Warna = kini ? Theme.Current.AccentText : Theme.Current.TextSecondary;
                bt.Latar = kini ? Theme.Current.Selected : Colors.Transparent;
                BoardRowList.Add(bt);
                // Children are appended right after their type row, which keeps the
                // parent-before-child order that RebuildVisibleRows needs.
                if (bt.Pilihan) AddBoardRows(bt, ml, subs);
                if (tahap) BuildTreeRows(m, t);
                else if (!allowBoardview) AddTroubleshootingRow(m, t);
            }
        }
        RebuildVisibleRows();
        PruneRowCache();
    }

    /// <summary>Tahap rail (Stage) dan butir railnya di bawah baris TROUBLESHOOTING.</summary>
    private void BuildSolutionStageRows(string brand, string type)
    {
        // A header is added whenever Stage differs from the previous item's, so rails must arrive
        // grouped by Stage for each stage to appear once.
        string stageKini = null;
        foreach (var item in KatalogSolusi.DaftarRail(brand, type))
        {
            if (!string.Equals(item.Stage, stageKini, StringComparison.Ordinal))
            {
                stageKini = item.Stage;
                var bs = GetOrCreateRow("S|" + brand + "|" + type + "|" + item.Stage);
                // Stage rows sit one level above their rails, both shifted by GeserTingkat.
                bs.Jenis = JenisBaris.Stage; bs.Tingkat = 3 - GeserTingkat; bs.Merek = brand; bs.Tipe = type; bs.Teks = item.Stage; bs.Glif = "\uF35C";
                bs.Ada = true; bs.PunyaAnak = true; bs.Berkas = ""; bs.Ket = "";
                bs.Terbuka = expandedKeys.Contains(bs.Kunci);
                bs.Warna = Theme.Current.TextPrimary; bs.Latar = Colors.Transparent;
                BoardRowList.Add(bs);
            }
            var bi = GetOrCreateRow("I|" + brand + "|" + type + "|" + item.Nama);
            bi.Jenis = JenisBaris.Item; bi.Tingkat = 4 - GeserTingkat; bi.Merek = brand; bi.Tipe = type; bi.Berkas = item.Nama;
            // Shows the catalog number and the name without its own number, for example "3. "
            // followed by the bare rail name.
            bi.Teks = item.Nomor + ". " + KatalogSolusi.TanpaNomor(item.Nama); bi.Glif = "\uE9F3"; bi.Ada = item.Ada; bi.PunyaAnak = false; bi.Terbuka = false;
            ApplyRowState(bi);
            BoardRowList.Add(bi);
        }
    }

    /// <summary>Warna baris butir: terpilih, ada berkasnya, atau tidak tersedia.</summary>
    private void ApplyRowState(Baris b)
    {
        // A row counts as selected only when it has a file and that file equals pendingNet
        // exactly.
        bool pilih = b.Berkas.Length > 0 && string.Equals(b.Berkas, pendingNet, StringComparison.Ordinal);
        b.Warna = pilih ? Theme.Current.AccentText : b.Ada ? Theme.Current.TextSecondary : Theme.Current.TextGhost;
        b.Latar = pilih ? Theme.Current.Selected : Colors.Transparent;
        // Baris tahap tanpa hasil PetaBoot memakai keterangan susunannya (…, menyusun…, kosong).
        string tiada = IsTaggedKey(b.Berkas) ? ellipsisText : Localize("tidak ada", "none");
        if (!b.Ada) b.Ket = tiada;
        else if (b.Ket == tiada) b.Ket = "";
    }

    /// <summary>Merek dan kategori hanya dilipat/dibuka.</summary>
    private bool ToggleRow(Baris b)
    {
        // Only brand, category and group rows fold here; for any other row, false tells the caller
        // to handle the tap itself.
        if (b.Jenis != JenisBaris.Merek && b.Jenis != JenisBaris.Kategori && b.Jenis != JenisBaris.Golongan) return false;
        b.Terbuka = !b.Terbuka;
        // Storing the key makes the fold survive the next RebuildBoardTree.
        if (b.Terbuka) expandedKeys.Add(b.Kunci); else expandedKeys.Remove(b.Kunci);
        RebuildVisibleRows();
        return true;
    }

    /// <summary>Hanya baris yang semua induknya terbuka yang ditampilkan.</summary>
    private void RebuildVisibleRows()
    {
        // All tree views are recreated from the row list each time, so Baris changes show up here.
        treeStack.Clear();
        var induk = new List<Baris>();
        foreach (var b in BoardRowList)
        {
            while (induk.Count > 0 && induk[^1].Tingkat >= b.Tingkat) induk.RemoveAt(induk.Count - 1);
            // An empty ancestor list counts as all open, so top-level rows always show.
            if (induk.TrueForAll(x => x.Terbuka)) treeStack.Add(BuatBarisPohon(b));
            // A row is pushed after it is shown, so a closed row itself stays visible while its
            // descendants are hidden.
            induk.Add(b);
        }
    }

    private View BuatBarisPohon(Baris b)
    {
        // Indent is 8 plus 14 per level, so level 2 gets 36. Negative levels from GeserTingkat are
        // clamped to 0.
        var g = new Grid { ColumnSpacing = 6, Padding = new Thickness(8 + 14 * Math.Max(0, b.Tingkat), 4, 8, 4), BackgroundColor = b.Latar, BindingContext = b };
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        string tanda = b.PunyaAnak || b.Pilihan ? (b.Terbuka ? "▾ " : "▸ ") : "";
        g.Add(new Label { Text = b.Glif, FontFamily = "FluentUI", FontSize = 14, TextColor = b.Warna, VerticalOptions = LayoutOptions.Center }, 0, 0);
        g.Add(new Label { Text = tanda + b.Teks, FontSize = 13, TextColor = b.Warna, LineBreakMode = LineBreakMode.TailTruncation, VerticalOptions = LayoutOptions.Center }, 1, 0);
        // A badge count replaces the note with the net percentage followed by " !".
        g.Add(new Label { Text = b.Lencana > 0 ? b.PersenNet + " !" : b.Ket, FontSize = 11, TextColor = Theme.Current.TextDim, VerticalOptions = LayoutOptions.Center }, 2, 0);
        var tap = new TapGestureRecognizer();
        // The second argument is true for leaf rows, so HandleRowClick can tell items from
        // folders.
        tap.Tapped += (s, _) => HandleRowClick(s, !b.PunyaAnak);
        g.GestureRecognizers.Add(tap);
        return g;
    }

    private void PruneRowCache()
    {
        // Any cached row not in the new list is removed, so rowCache does not keep rows for boards
        // that have left the catalog.
        var pakai = new HashSet<Baris>(BoardRowList);
        var buang = new List<string>();
        foreach (var kv in rowCache) if (!pakai.Contains(kv.Value)) buang.Add(kv.Key);
        foreach (var k in buang) rowCache.Remove(k);
    }

    private void AddBoardKeys(string merek, string tipe)
    {
        // Must build keys exactly as RebuildBoardTree does, or the pre-opened brand and type rows
        // stay closed.
        expandedKeys.Add("M|" + merek);
        expandedKeys.Add(TypeRowKey(KatalogPapan.Kategori(merek, tipe), merek, tipe));
    }

    private void UpdateHint() => netnameLabel.Text = BuildSelectionHint();

    private void OnToggleTapped(object sender, TappedEventArgs e) => SetLeftPanelOpen(!isLeftPanelOpen);
    private void ToggleLeftPanel() => SetLeftPanelOpen(!isLeftPanelOpen);
    private void ToggleNetTable()
    {
        SetNetTableOpen(!isNetTableOpen);
        // NetInfoList diisi ulang tiap berkas rail dibuka, jadi tabel diikat ulang saat dibuka.
        if (isNetTableOpen && measurePanel is CollectionView tabel) { tabel.ItemsSource = null; tabel.ItemsSource = NetInfoList; }
    }
    private void ToggleGroupOpen() => SetGroupPanelOpen(!groupOpen);
    private void ToggleLegend() => SetGuidePanelOpen(!isGuideVisible);
    private void TogglePinPanel() => SetPinPanelOpen(!detailOpen);
    private void ToggleSidePane() => SetSidePaneVisible(!guideVisible);
    private void ShowBlockMode() => ShowBlockAsync(0);
    private void ShowSchematicMode() => ShowBlockAsync(1);
    private void ShowNetCategoryMode() => ShowBlockAsync(2);
    private void ShowPowerFlowMode() => ShowBlockAsync(3);
    private void SelectFirstTab(object sender, EventArgs e) => OnTabSelected(0);
    private void SelectSecondTab(object sender, EventArgs e) => OnTabSelected(1);
    private void SelectThirdTab(object sender, EventArgs e) => OnTabSelected(2);
    /// <summary>
    /// The same flag drives both the rail highlight and the serial path display.
    /// </summary>
    private void ToggleDetails(object sender, TappedEventArgs e) { detailsOpen = !detailsOpen; SetRailHighlight(detailsOpen); ApplySerialPath(detailsOpen); }
    private void SetVisibleAsync(bool dioda) => OpenMeterPopup(dioda);
    private void OnReloadRequested(object sender, EventArgs e) => HidePopup();
    private void OnInfoTapped(object sender, TappedEventArgs e)
    {
        // "Hanya pad": papan hanya menampilkan pad net terpilih.
        componentLabel.IsVisible = !componentLabel.IsVisible;
        // Board components are drawn only while the label is hidden, so the pads-only mode and the
        // label switch together.
        gambar.ShowKomponen = !componentLabel.IsVisible;
        kanvas.Invalidate();
    }
    private void OnAllNetsClicked(object sender, EventArgs e)
    {
        // "Semua jalur": semua pad net komponen terpilih disorot.
        if (currentComponent == null) return;
        var nets = new List<string>();
        // Collects each net name once, in pad order, ignoring pads without a net.
        foreach (var p in currentComponent.Pads) if (p.Net != null && !nets.Contains(p.Net.Name)) nets.Add(p.Net.Name);
        ShowHighlightedNets(currentComponent.Name, nets, currentComponent.Name);
    }
    private void SetActionsEnabled(bool on) { if (allNetsButton != null) allNetsButton.IsEnabled = on; if (componentStack != null) componentStack.IsVisible = on; }
    private void StopHintAndRefresh(object sender, EventArgs e) { animationTimer?.Stop(); RebuildBoardTree(); }
    private void OnGuideSearchTextChanged(object sender, TextChangedEventArgs e) => RebuildItemList();
    private void OnCategoryChanged(object sender, EventArgs e)
    {
        // isPinBusy blocks this handler while ShowComponent resets the picker, and an unselected
        // picker is ignored.
        if (isPinBusy || categoryPicker.SelectedIndex < 0) return;
        string kat = categoryPicker.SelectedItem as string ?? "";
        isPinBusy = true;
        // Labels end with the category, so EndsWith filters on it. "*" or an empty choice shows
        // every pin.
        try { pinRows.Clear(); foreach (var p in allPins) if (kat.Length == 0 || kat == "*" || p.Label.EndsWith(kat, StringComparison.Ordinal)) pinRows.Add(p); }
        finally { isPinBusy = false; }
    }
    private void OnPinSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isPinBusy || e.CurrentSelection.Count == 0 || e.CurrentSelection[0] is not PinKonektivitasItem item) return;
        // Labels are "pin  net  category"; splitting on spaces makes the second token the net, so
        // "P3  VDD_MAIN  PWR" gives VDD_MAIN.
        var net = item.Label.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (net.Length > 1) UpdateNetPanel(net[1]);
    }
    private void SelectNetFromList(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.Count > 0 && e.CurrentSelection[0] is NetInfo n) SelectSearchedNet(n);
    }
    #endregion

    #region Panel, kemajuan dan wave
    private readonly VerticalStackLayout tabStrip = new() { Spacing = 4, Padding = new Thickness(6, 2) };

    /// <summary>Tab papan terbuka (riwayat), satu baris per papan.</summary>
    private void RebuildTabStrip()
    {
        tabStrip.Clear();
        foreach (var b in pinnedModels) tabStrip.Add(BuildRowView(b));
        // The tab strip is hidden when no board has been opened.
        tabStrip.IsVisible = pinnedModels.Count > 0;
    }

    private void SetProgress(bool on, string pesan)
    {
        // guideGrid doubles as the progress overlay, and the bar restarts at 0 whenever it is
        // shown.
        guideGrid.IsVisible = on;
        guideLabel.Text = pesan;
        if (on) guideProgress.Progress = 0;
    }

    /// <summary>
    /// Runs on the main thread so loaders can report from background work. Values outside 0..1,
    /// such as -1, and empty messages leave the current display unchanged.
    /// </summary>
    private void ReportProgress(double kemajuan, string pesan) => MainThread.BeginInvokeOnMainThread(() =>
    {
        if (kemajuan >= 0 && kemajuan <= 1) guideProgress.Progress = kemajuan;
        if (!string.IsNullOrEmpty(pesan)) guideLabel.Text = pesan;
    });

    private View BuildHandlePanel()
    {
        // Creates the "Current Wave" handle and returns its tab through waveTab, which
        // SetSidePaneVisible later lights up.
        handlePanelView = HandlePanel.Buat("Current Wave", guideVisible, true, ToggleSidePane, out waveTab, "power", 134);
        handlePanelView.IsVisible = false;
        return handlePanelView;
    }

    /// <summary>
    /// Panel samping Current Wave: isi scope dipinjam dari AppShell (atau halaman scope) saat
    /// dibuka dan dikembalikan saat ditutup, jadi hanya satu halaman yang memegangnya.
    /// </summary>
    private void SetSidePaneVisible(bool on)
    {
        // Borrows only when not already holding the view, so repeated opens do not take it twice.
        if (on && waveContent == null)
        {
            var scope = App.Services?.GetService(typeof(CurrentScopePage)) as CurrentScopePage;
            (App.Services?.GetService(typeof(BlockDiagramWebPage)) as BlockDiagramWebPage)?.SerahkanWaveKeScope();
            View isi = AppShell.PinjamIsiScope();
            // Fallback: the view is taken from the scope page, and its Content is cleared so the
            // view has one parent.
            if (isi == null && scope != null && scope.Content != null) { isi = scope.Content; scope.Content = null; }
            // Without a view, the pane stays closed and the flag is reset, so the code below hides
            // everything.
            if (isi == null) { statusLabel.Text = Bahasa.Translate("Current Wave belum siap."); on = false; }
            else { waveContent = isi; waveHost.Content = isi; }
        }
        else if (!on && waveContent != null)
        {
            View isi = waveContent;
            // The field is cleared before handing back, so a second close does nothing.
            waveContent = null;
            waveHost.Content = null;
            // When AppShell does not take the view back, it is restored into the scope page
            // instead.
            if (!AppShell.PulangkanIsiScope(isi) && App.Services?.GetService(typeof(CurrentScopePage)) is CurrentScopePage scope) scope.Content = isi;
        }
        guideVisible = on;
        waveHost.IsVisible = on;
        if (waveTab != null) waveTab.On = on;
        // The multilayer view gets the same on or off state so it can adjust to the wave pane.
        layerWaveSync();
        RequestLayoutRefresh();
        void layerWaveSync() { if (selectedBoard?.LayerView != null) selectedBoard.LayerView.SetWaveOn(on); }
    }

    // Alat ukur menutupi papan: wave dijeda (dikembalikan) lalu dipasang lagi saat popup ditutup.
    private void SuspendScope()
    {
        // Records whether the wave was held before handing it back for the meter popup.
        waveDijeda = waveContent != null;
        if (waveDijeda) SetSidePaneVisible(false);
    }

    private void ResumeScope()
    {
        if (!waveDijeda) return;
        waveDijeda = false;
        SetSidePaneVisible(true);
    }

    private void PanInfoPanel(object sender, PanUpdatedEventArgs e)
    {
        if (infoPanel == null) return;
        // The start position is captured when the gesture begins, and the result is clamped at
        // zero so the panel cannot move past the top or left edge.
        if (e.StatusType == GestureStatus.Started) { offsetX = infoPanel.TranslationX; offsetY = infoPanel.TranslationY; }
        else if (e.StatusType == GestureStatus.Running) { infoPanel.TranslationX = Math.Max(0, offsetX + e.TotalX); infoPanel.TranslationY = Math.Max(0, offsetY + e.TotalY); }
    }

    private void OnLegendTick(object sender, EventArgs e) => SyncHighlight();

    private void OnBlinkTick(object sender, EventArgs e)
    {
        // Kedip berhenti sendiri setelah hitungan habis; pad tetap menyala.
        gambar.KedipNyala = !gambar.KedipNyala;
        // With blinkCount 6, the state flips for six ticks, then the timer stops and the pad stays
        // lit.
        if (--blinkCount <= 0) { blinkTimer?.Stop(); gambar.KedipNyala = true; }
        kanvas.Invalidate();
    }

    private void OnFlowTick(object sender, EventArgs e)
    {
        // Advances 0.04 per tick and wraps at 1, so one flow cycle takes 25 ticks.
        gambar.FaseAliran = (gambar.FaseAliran + 0.04f) % 1f;
        kanvas.Invalidate();
    }

    private void OnGuideFlowTick(object sender, EventArgs e)
    {
        // Advances 0.05 per tick, a 20-tick cycle, then lets UpdateAnimationTimer decide whether
        // to keep ticking.
        gambarGuide.Fase = (gambarGuide.Fase + 0.05f) % 1f;
        kanvasGuide.Invalidate();
        UpdateAnimationTimer();
    }

    /// <summary>
    /// Uses the loaded guide bundle first. Otherwise it looks one up for the selected board, or
    /// passes null when no board is selected.
    /// </summary>
    private IImage ResolveBoardImage(string berkas) => LoadCachedImage(guideBundle ?? (selectedBoard == null ? null : GuideCache.FindBundle(selectedBoard.Brand, selectedBoard.Series)), berkas);

    private void InvalidatePanelMeasure() { mainGrid?.InvalidateMeasure(); boardSchematicGrid?.InvalidateMeasure(); }

    /// <summary>
    /// Clamps to 0..1, scales to 0..255 and rounds half to even, so 0.5 gives 128.
    /// </summary>
    private static int ToByteValue(float v) => (int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);
    /// <summary>
    /// JSON string encoding adds quotes and escapes, giving a literal that can be inserted into
    /// script text. Null becomes "".
    /// </summary>
    private static string QuoteForScript(string s) => System.Text.Json.JsonSerializer.Serialize(s ?? "");

    private static Grid CreateColumnGrid()
    {
        var g = new Grid { ColumnSpacing = 0 };
        // Columns are a 16-wide marker, a flexible name, and two 70-wide value columns.
        g.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(16)));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        g.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(70)));
        g.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(70)));
        return g;
    }

    private void ApplyHandleState(bool tampil)
    {
        if (selectedBoard?.LayerView == null) return;
        selectedBoard.LayerView.TampilkanHandleInfo(tampil);
    }

    private void RefreshResultText()
    {
        // The board summary is written only in board mode with data loaded; the hint visibility is
        // refreshed in every case.
        if (viewMode == 1 && boardData != null) statusLabel.Text = DescribeBoard(boardData);
        UpdateHintVisibility();
    }

    private void RefreshTabStyles()
    {
        if (activePage == null) return;
        foreach (var s in activePage.Sections)
        {
            if (s.SectionBorder == null) continue;
            // Only the active section's border gets the accent surface; the others use the plain
            // control colour.
            bool aktif = s == activePage.ActiveSection;
            s.SectionBorder.BackgroundColor = aktif ? Theme.Current.AccentSurface : Theme.Current.Control;
        }
        UpdateTabHighlight();
    }

    /// <summary>
    /// Stored as "net|component", with null parts as empty strings; RestorePendingSelection splits
    /// at the first bar.
    /// </summary>
    private void RememberPendingSelection(string net, string komp) => pendingSelection = (net ?? "") + "|" + (komp ?? "");

    private void RestorePendingSelection()
    {
        if (string.IsNullOrEmpty(pendingSelection)) return;
        // Splits at the first bar, so "VBAT|U1" gives net "VBAT" and component "U1". A net name
        // containing a bar would split early.
        int bar = pendingSelection.IndexOf('|');
        string net = pendingSelection.Substring(0, bar), komp = pendingSelection.Substring(bar + 1);
        // Cleared before the call, so a restore started by that call does not repeat the same
        // selection.
        pendingSelection = null;
        ShowNetInDiagramAsync(net, komp);
    }

    private LoadEntry FindGroupOf(MapItem item)
    {
        foreach (var g in groups) if (g.Sections.Contains(item)) return g;
        return null;
    }

    /// <summary>Tab skema hanya dibuka bila WebView-nya siap.</summary>
    private Task<bool> CloseTabAsync(MapItem item) => EnsureViewerReadyAsync(item);

    /// <summary>Laporan peta blok satu seksi (0 Power &amp; SoC, 1 Transceiver, 2 UI &amp; Camera).</summary>
    private string BuildTabReport(LoadEntry entry, int index)
    {
        var hasil = LoadPetaBoot();
        if (entry == null || hasil == null) return "";
        string[] judul = { "Power & SoC", "Transceiver", "UI & Camera" };
        // The section index is clamped to 0..2, so 5 gives "UI & Camera". The title combines the
        // group key, its note and the section name.
        return global::PmicDiagram.BoardviewPage.BuildPage(hasil, entry.GroupKey + " " + entry.GroupNote + " · " + judul[Math.Clamp(index, 0, 2)], null);
    }

    private PetaBoot.Hasil LoadPetaBoot()
    {
        var b = selectedBoard;
        if (b == null || b.Series.Length == 0) return null;
        string key = b.Brand + "/" + b.Series;
        // Returns the cached result while the brand/series key matches, compared
        // case-insensitively.
        if (lastPetaBoot != null && string.Equals(lastBoardKey, key, StringComparison.OrdinalIgnoreCase)) return lastPetaBoot;
        var pmic = LoadPmicData();
        if (pmic == null) return null;
        // On failure, the result is cleared while lastBoardKey keeps its old value, so the next
        // call builds again instead of returning a cached null.
        try { lastPetaBoot = PetaBoot.Susun(pmic); lastBoardKey = key; }
        catch (Exception) { lastPetaBoot = null; }
        return lastPetaBoot;
    }

    private void ClearRailSelection() { lock (analysisCache) analysisCache.Clear(); }
    private void ClearRailFilter() { lock (analysisCache) analysisCache.Clear(); lastPetaBoot = null; }
    private void ClearRailHighlight() => lastPetaBoot = null;
    /// <summary>
    /// Clearing both fields forces the next LoadPetaBoot to rebuild.
    /// </summary>
    private void ClearRailStates() { lastPetaBoot = null; lastBoardKey = null; }

    private void ShowSummary() { currentPath = null; UpdatePowerBootView(); }
    private void RefreshAll() { ApplyPanelLayout(); UpdateTabColors(); UpdateWindowTitle(); }
    private async void RefreshAsync()
    {
        var b = selectedBoard;
        ApplyPanelLayout();
        // Loads rail data only when the selected board does not have it yet.
        if (b != null && !HasRailData(b.Brand, b.Series))
        {
            try { await LoadPageAsync(b.Brand, b.Series, ReportPageLoadProgress).ConfigureAwait(true); } catch (Exception) { }
            // If the selection changed during the load, this run stops so it does not redraw the
            // view for the old board.
            if (b != selectedBoard) return;
        }
        UpdatePowerBootView();
    }

    /// <summary>Susun PetaBoot papan di latar, simpan ke analysisCache, lalu segarkan pohon.</summary>
    private void BuildResultAsync(string brand, string type) => FillPageCache(brand, type);

    private async Task PrepareRailsAsync(string brand, string type, Action<double, string> progres)
    {
        // A null progress callback falls back to the page's own load progress reporter.
        if (!HasRailData(brand, type)) await LoadPageAsync(brand, type, progres ?? ReportPageLoadProgress).ConfigureAwait(true);
    }

    private void RefreshFilters() => ShowComplaintList();
    private void RefreshFiltersOnChange() => ShowComplaintList();

    private void StartRefreshDebounce()
    {
        // Each call takes a new version number and schedules its refresher 120 ms later.
        int versi = ++generation;
        var d = new DelayedRefresher { ExpectedVersion = versi, OwnerPage = this };
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(120), d.RefreshIfCurrent);
    }

    private void RefreshIndexPickers() { lastSelectionKey = ""; if (allowBasicTs) ReloadBrands(); }

    private void OpenFirstBoard(string merek, string tipe)
    {
        var bundel = GuideCache.FindBundle(merek, tipe);
        // Only boardview opens a guide entry, and only when the bundle has at least one.
        if (bundel?.Entries == null || bundel.Entries.Count == 0 || !allowBoardview) return;
        var e = bundel.Entries[0];
        OpenPageRow(merek, tipe, e.Id, e.Title);
    }

    private void SelectBoardTarget(string key, string title) => AddBoardHistory(PilihanPapan.Kini.Merek, PilihanPapan.Kini.Tipe, key, title);

    private void BuildRowsFromStations(List<BarisUkur> bars)
    {
        netRows.Clear();
        // Each row is evaluated before it is added, so its verdict colours are set when it first
        // shows.
        foreach (var b in bars) { EvaluateMeasurement(b); netRows.Add(b); }
        UpdateNetDimming();
    }
    #endregion

    #region Jendela panel lepas
    private void LayoutTree() { ApplyPanelLayout(); RebuildStages(); }
    private void UpdateWindowTitle()
    {
        // Only a detached window has a title to update.
        if (detachedWindow == null) return;
        string[] nama = { "Schematic", "Schematic", "Net Category", "Power Sequence Flow" };
        // Modes 0 and 1 are both titled "Schematic". The index is clamped to 0..3, and the board
        // prefix is empty when nothing is selected.
        detachedWindow.Title = (selectedBoard == null ? "" : selectedBoard.Brand + " " + selectedBoard.Series + " · ") + nama[Math.Clamp(activeMode, 0, 3)];
    }
    private void UpdateTabColors()
    {
        KnowledgeTab[] tab = { blockCardTab, schematicTab, netCategoryTab, powerFlowTab };
        // Tab i is lit when activeMode equals i, so at most one of the four is on.
        for (int i = 0; i < tab.Length; i++) if (tab[i] != null) tab[i].On = activeMode == i;
    }
    /// <summary>Seret pembagi pohon/tabel: tinggi baris pohon mengikuti posisi penunjuk di grid.</summary>
    private void HookPointerEvents(Grid pegangan, Grid sasaran)
    {
        // Works only once the Windows handler exists; before that, PlatformView is not a UIElement
        // and nothing is hooked.
        if (pegangan.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement el) return;
        var st = new PointerDragState { Owner = this, Surface = el, Target = sasaran };
        el.PointerPressed += st.OnPointerPressed;
        el.PointerMoved += st.OnPointerMoved;
        el.PointerReleased += st.OnPointerReleased;
        // A lost pointer capture ends the drag the same way a cancel does.
        el.PointerCaptureLost += st.OnPointerCanceled;
    }

    private void ToggleTree() { isCompactMode = !isCompactMode; RefreshLayoutState(); }
    private void RestorePanel(bool tutup)
    {
        detachedWindow = null;
        // Closing returns the layout from compact mode to the normal panel layout.
        if (tutup) { isCompactMode = false; RefreshLayoutState(); UpdateVisibility(); }
    }
    private static void ConfigureWindow(Window w)
    {
        if (w == null) return;
        // Uses the last saved size, or 900 by 700 when none has been saved.
        w.Width = Preferences.Default.Get("pohon_panel_lebar", 900.0);
        w.Height = Preferences.Default.Get("pohon_panel_tinggi", 700.0);
    }
    private static void SaveWindowSize(Window w)
    {
        // Non-positive sizes are not saved, so a window that never laid out does not overwrite the
        // stored size.
        if (w == null || w.Width <= 0 || w.Height <= 0) return;
        Preferences.Default.Set("pohon_panel_lebar", w.Width);
        Preferences.Default.Set("pohon_panel_tinggi", w.Height);
    }
    private static void ApplyTitleBarTheme(Microsoft.UI.Xaml.Window window, Microsoft.UI.Windowing.AppWindow appWindow)
    {
        var tb = appWindow?.TitleBar;
        if (tb == null) return;
        var c = Theme.Current.Surface;
        // The title bar always uses full alpha; only the red, green and blue of the surface colour
        // carry over.
        tb.BackgroundColor = Windows.UI.Color.FromArgb(255, (byte)ToByteValue(c.Red), (byte)ToByteValue(c.Green), (byte)ToByteValue(c.Blue));
    }
    private static void ApplyComboBoxTheme(Picker picker)
    {
        // Matches the native combo box theme to the app's dark or light theme.
        if (picker.Handler?.PlatformView is Microsoft.UI.Xaml.Controls.ComboBox cb) cb.RequestedTheme = Theme.Kind == ThemeKind.Gelap ? Microsoft.UI.Xaml.ElementTheme.Dark : Microsoft.UI.Xaml.ElementTheme.Light;
    }
    private static void OnPickerEvent(object sender, EventArgs e) { if (sender is Picker p) ApplyComboBoxTheme(p); }
    #endregion

    #region Net dan komponen
    private void SelectNetByName(string nama)
    {
        if (boardData == null || string.IsNullOrEmpty(nama)) return;
        // Case-insensitive linear search over the board's nets; the first match is selected.
        foreach (NetInfo n in boardData.Nets.Values)
            if (n != null && string.Equals(n.Name, nama, StringComparison.OrdinalIgnoreCase)) { SelectSearchedNet(n); return; }
        // A net not on the board still gets its description in the info panel.
        UpdateNetPanel(nama);
    }

    /// <summary>Net atau komponen dari panel luar: ke multilayer bila aktif, selain itu ke papan 2 layer.</summary>
    private void SelectNetOrComponent(bool keLayer, string net, string komponen)
    {
        // In multilayer, a component name takes precedence over the net.
        if (keLayer && selectedBoard?.LayerView != null)
        {
            if (!string.IsNullOrEmpty(komponen)) selectedBoard.LayerView.PilihKomponenDariLuar(komponen);
            else selectedBoard.LayerView.PilihNetDariLuar(net);
            return;
        }
        if (!string.IsNullOrEmpty(komponen) && boardData != null && boardData.Components.TryGetValue(komponen, out var k) && k.Pads.Count > 0)
        {
            // On the two-layer board, a component is selected through its first pad and then
            // zoomed into view.
            SelectPad(k.Pads[0], null, true);
            FitComponentToView(k);
            return;
        }
        SelectNetByName(net);
    }

    private void SelectRow(BarisUkur row)
    {
        SelectMeasurementRow(row, true);
        if (!string.IsNullOrEmpty(row.Net)) ShowNetInDiagramAsync(row.Net, row.Komponen);
    }

    private void ShowComponent(Pad pad)
    {
        var k = pad?.Component;
        currentComponent = k;
        // Without a component, the component actions are disabled and the pin list is left as it
        // was.
        if (k == null) { SetActionsEnabled(false); return; }
        selectionKindLabel.Text = "COMPONENT";
        selectionNameLabel.Text = k.Name;
        isPinBusy = true;
        try
        {
            pinRows.Clear(); allPins.Clear();
            var kat = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var p in k.Pads)
            {
                string net = p.Net == null ? "" : p.Net.Name;
                // Pads without a net are grouped under "NC"; others get the category derived from
                // the net name.
                string kategori = net.Length == 0 ? "NC" : KategoriNet.Dari(net);
                kat.Add(kategori);
                var item = new PinKonektivitasItem { Label = p.Pin + "  " + net + "  " + kategori, Warna = p.Net == null || p.Net.IsGround ? Theme.Current.TextDim : Theme.Current.TextPrimary };
                allPins.Add(item); pinRows.Add(item);
            }
            // "*" comes first, followed by the sorted categories. The picker shows only when there
            // are more than two entries, meaning at least two categories.
            var pilihan = new List<string> { "*" }; pilihan.AddRange(kat);
            categoryPicker.ItemsSource = pilihan;
            categoryPicker.IsVisible = pilihan.Count > 2;
        }
        finally { isPinBusy = false; }
        SetActionsEnabled(true);
    }

    private void ShowNetInfo(string net)
    {
        if (string.IsNullOrEmpty(net)) return;
        selectionKindLabel.Text = "NET";
        selectionNameLabel.Text = net;
        UpdateNetPanel(net);
        SetGroupPanelOpen(true);
    }

    /// <summary>Keterangan net di panel info: arti dari kamus netname, acuan rail, dan jumlah pad.</summary>
    private void UpdateNetPanel(string net)
    {
        if (detailHost == null) return;
        // An empty net clears and hides the panel instead of showing a blank card.
        if (string.IsNullOrEmpty(net)) { detailHost.Content = null; detailHost.IsVisible = false; return; }
        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Add(new Label { Text = net, FontFamily = "Consolas", FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.Accent });
        string acuan = AcuanRail.Keterangan(net);
        if (!string.IsNullOrEmpty(acuan)) stack.Add(new Label { Text = acuan, FontSize = 12, TextColor = Theme.Current.TextSecondary });
        NetInfo info = null;
        // The pad count comes from a case-insensitive match against the loaded board's nets.
        if (boardData != null) foreach (NetInfo n in boardData.Nets.Values) if (n != null && string.Equals(n.Name, net, StringComparison.OrdinalIgnoreCase)) { info = n; break; }
        stack.Add(new Label { Text = info == null ? Bahasa.Translate("Tidak ada di papan ini.") : info.Pads.Count + " pad", FontSize = 11, TextColor = Theme.Current.TextDim });
        detailHost.Content = stack;
        detailHost.IsVisible = true;
    }

    private void OnKataNavigating(object sender, WebNavigatingEventArgs e) => ArahkanTautan(e);
    private void OnValrorioLinkNavigating(object sender, WebNavigatingEventArgs e) => ArahkanTautan(e);

    /// <summary>Tautan "valrorio:net/NAMA" dari skema atau peta blok memilih net itu di papan.</summary>
    private void ArahkanTautan(WebNavigatingEventArgs e)
    {
        // Only the app's own scheme is handled; other links navigate normally.
        if (e.Url == null || !e.Url.StartsWith("valrorio:", StringComparison.OrdinalIgnoreCase)) return;
        // Cancelling stops the WebView from leaving the current page.
        e.Cancel = true;
        string sisa = Uri.UnescapeDataString(e.Url.Substring("valrorio:".Length)).TrimStart('/');
        // The flag is set only while the link is handled and is reset in finally, even if
        // selection throws.
        isHandlingNavigation = true;
        try
        {
            if (sisa.StartsWith("net/", StringComparison.OrdinalIgnoreCase)) SelectNetOrComponent(IsBoardSelectionActive(), sisa.Substring(4), null);
            else if (sisa.StartsWith("komp/", StringComparison.OrdinalIgnoreCase)) SelectNetOrComponent(IsBoardSelectionActive(), "", sisa.Substring(5));
        }
        finally { isHandlingNavigation = false; }
    }

    /// <summary>
    /// Susun ulang tahap setelah data rail berubah: baris pohon (status Ada tiap rail) dan panel
    /// tahap (kategori net) yang mengelompokkan rail papan terpilih per Stage; ketuk Stage
    /// melipat, ketuk rail menampilkan titik ukurnya.
    /// </summary>
    private void RebuildStages()
    {
        // The tree is rebuilt first, so row availability matches the new rail data before the
        // stage panel is redrawn.
        RebuildBoardTree();
        stageStack.Clear();
        var b = selectedBoard;
        // Without a selected board series, the stage panel stays empty.
        if (b == null || b.Series.Length == 0) return;
        stageStack.Add(new Label { Text = (b.Brand + " " + b.Series).Trim(), FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.TextPrimary });
        string stage = null;
        int indeks = 0;
        foreach (var item in GetRailItems(b.Brand, b.Series))
        {
            // The name filter drops rails before stage grouping, so stages with no matching rail
            // get no header.
            if (filterNet.Length > 0 && item.Nama.IndexOf(filterNet, StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (!string.Equals(stage, item.Stage, StringComparison.Ordinal))
            {
                stage = item.Stage;
                // A stage listed in expandedStages is drawn folded with ▸, and its rails are
                // skipped below.
                var kepala = new Label { Text = (expandedStages.Contains(stage) ? "▸ " : "▾ ") + stage, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.TextDim, Margin = new Thickness(0, 6, 0, 0) };
                var lipat = new ItemToggleHandler { Owner = this, Stage = stage };
                var t = new TapGestureRecognizer(); t.Tapped += lipat.OnTapped; kepala.GestureRecognizers.Add(t);
                stageStack.Add(kepala);
            }
            // The index counts every filtered rail, including folded ones, so it stays aligned
            // with petaBootCount across folds.
            int i = indeks++;
            if (expandedStages.Contains(stage)) continue;
            string nama = item.Nama;
            var baris = new Label { Text = item.Nomor + ". " + KatalogSolusi.TanpaNomor(nama), FontSize = 12, Padding = new Thickness(12, 3),
                TextColor = i == petaBootCount ? Theme.Current.AccentText : item.Ada ? Theme.Current.TextSecondary : Theme.Current.TextGhost,
                BackgroundColor = i == petaBootCount ? Theme.Current.Selected : Colors.Transparent };
            var ketuk = new TapGestureRecognizer();
            // The tap captures this rail's index and name, marks it as the current rail, and opens
            // its file.
            ketuk.Tapped += (_, _) => { petaBootCount = i; ShowBoardFile(nama); ResolvePanelView(); };
            baris.GestureRecognizers.Add(ketuk);
            stageStack.Add(baris);
        }
    }
    #endregion
}
