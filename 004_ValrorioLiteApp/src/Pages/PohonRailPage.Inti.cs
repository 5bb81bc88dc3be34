using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Multilayer;
using Valrorio.Lite.App.Services;
using Pad = Valrorio.Lite.App.BoardViewer.Pad;

namespace Valrorio.Lite.App.Pages;

// Bagian inti: keadaan halaman, konstruktor, tiga pabrik mode dan tipe bersarangnya.
public sealed partial class PohonRailPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    #region Keadaan
    // Mode modul: boardview (papan), eksplorasi (troubleshoot) atau pohon rail biasa.
    private readonly bool allowBoardview, allowExplore, allowBasicTs;
    private readonly Grid akar = new();
    public Grid GridAkar => akar;

    private readonly BoardDrawable gambar = new();
    private readonly GraphicsView kanvas = new();
    private BoardData boardData;
    private string boardKey = "", pendingNet = "", lastNet = "", lastQuery = "", pickedOption = "", lastSelectionKey = "";
    private BoardInfo selectedBoard;
    private readonly List<BoardInfo> pinnedModels = new();
    private readonly ObservableCollection<BarisUkur> netRows = new();
    private BarisUkur netRef;
    private readonly List<Baris> BoardRowList = new();
    private readonly List<NetInfo> NetInfoList = new();
    private readonly List<LoadEntry> groups = new();
    private LoadEntry activePage;
    private int viewMode, activeMode, activeSource, activeIndex, savedMode, loadCount, loadGeneration, loadGeneration2, petaBootCount, pinVersion, blinkCount, previewIndexX = -1, previewIndexY = -1, guideIndex;
    private double sidebarWidth, offsetX, offsetY, guideOffsetX, guideOffsetY, detailScale = 0.4;
    private bool isReady, isBusy, isCollapsed, isCompactMode, isDirty, isFlagged, isGuideActive, isGuideBusy, isGuideDragging, isGuideLineMode,
        isGuideVisible, isHandlingNavigation, isManifestReady, isOptionsLoaded, isPinBusy, isPmicBusy, isPmicLoaded, isPmicReady, isPointerHooked,
        isRefreshing, isSearchVisible, isSelecting, isSplitterDragging, isTextDirty, isWindowReady, groupOpen, guideVisible, detailOpen, detailsOpen,
        hasFitted, catalogLoading, viewPlaced;
    private string currentFilter = "", currentSort = "", currentPath, flagQuery, lastBoardKey, ellipsisText = "", filterNet = "", chipFilter = "", chipSort = "",
        pmicFilter = "", guideFilter = "", guideSearch = "", guideSort = "", guideQuery = "", guideTitle = "", guideCaption = "", guideName = "", guideAlign = "", padRequestKey, pendingNet2;
    private DateTime lastUpdated;
    private static readonly TimeSpan refreshInterval = TimeSpan.FromSeconds(30);
    private object selectedItem, lastCatalog;
    private ComponentInfo currentComponent;
    private Action highlightReset;
    private PetaBoot.Hasil lastPetaBoot;
    private Manifest appManifest;
    private List<string> brandCache, brands = new(), filterOptions = new();
    private readonly Dictionary<string, List<string>> manifestGroups = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PetaBoot.Hasil> analysisCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BoardData> boardCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> railCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> expandedRows = new(StringComparer.OrdinalIgnoreCase), loadFlags = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IList<BarisNet>> netRowCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, NetLineIndex> guideEntries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BoardGroup> panelEntries = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IImage> imageCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, ItemEntry> guideItemMap = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Baris> rowCache = new(StringComparer.Ordinal);
    private readonly HashSet<string> expandedKeys = new(StringComparer.Ordinal), closedKeys = new(StringComparer.OrdinalIgnoreCase), openKeys = new(StringComparer.OrdinalIgnoreCase),
        flagKeys = new(StringComparer.OrdinalIgnoreCase), guideKeys = new(StringComparer.OrdinalIgnoreCase), dimmedNets = new(StringComparer.OrdinalIgnoreCase), expandedStages = new(StringComparer.Ordinal);
    private readonly List<string> filterHistory = new(), guideHistory = new();
    private readonly ObservableCollection<ItemEntry> guideItems = new();
    private readonly List<ItemEntry> guideItemList = new();
    private readonly ObservableCollection<PinKonektivitasItem> pinRows = new();
    private readonly List<PinKonektivitasItem> allPins = new();
    private readonly List<NetInfo> flagNetInfos = new();
    private readonly SemaphoreSlim loadGate = new(1, 1);
    private static readonly Regex connectorPattern = new("(?i)(konektor|connector|\\bbtb\\b|\\bfpc\\b)");
    private static readonly Regex rowSuffixPattern = new("\\s*\\(\\d+\\)$");
    private static readonly HashSet<string> connectorNames = new(StringComparer.OrdinalIgnoreCase) { "Connector", "Konektor" };
    private static readonly HashSet<string> partKeywords = new(StringComparer.Ordinal) { "IC", "PMIC", "PMU", "CPU", "SOC", "EMMC", "UFS", "RAM", "CHARGER", "CONNECTOR", "KONEKTOR" };
    private BerkasPmic.Isi pmicData;
    private BerkasPmic.BoardDocument parsedPmic;
    private BerkasGuide.Halaman selectedGuidePage;
    private BerkasGuide.Jalur selectedGuidePath;
    private BerkasGuide.Titik selectedGuidePoint;
    private BerkasGuide.Isi selectedGuideSheet;
    private GuideCache.GuideBundle boardImage2;
    // Nothing in this build assigns the analyzer host; every use is guarded by a null check.
    private dynamic analyzerHost;
    private ContentPage thirdPage;
    private PasiveMethodPage firstPage;
    private ActiveMethodPage secondPage;
    private Window detachedWindow;
    private IDispatcherTimer animationTimer, blinkTimer, blinkTimer2, diagramTimer, previewTimer;
    private global::PmicDiagram.PmicPanel icSelector, pmicPanelB, pmicPanelC;
    private global::PmicDiagram.PmicDiagramPage modulSelector;
    private RfBlockView blokSelector;
    #endregion

    #region Tampilan
    private readonly Label statusLabel = new(), netnameLabel = new(), messageLabel = new(), titleLabel = new(), progressLabel = new(), imageHintLabel = new(),
        guideLabel = new(), guideTitleLabel = new(), guideSubtitleLabel = new();
    private Label footerLabelA, footerLabelB, toolbarLabel, previewLabel, componentLabel, statusHint, loadingLabel, loadingLabel2;
    private readonly Picker brandPicker = new(), filterPicker = new();
    private Picker categoryPicker;
    private readonly Image boardImage = new();
    private readonly Border imageBorder = new();
    private Border tabBorderA, tabBorderB, tabBorderC, tabBorderD, tabBorderE, borderLeft, borderRight, componentBorder, infoPanel, diagnosisView, pmicContentView, panelView;
    private readonly Button actionButton = new(), backButton = new();
    private Button actionButton2, buttonA, buttonB, buttonC;
    private Button[] chipButtons;
    private readonly CollectionView componentList = new(), guideList = new();
    private CollectionView pinList, flagList;
    private readonly ProgressBar loadProgress = new(), guideProgress = new();
    private ProgressBar loadingProgress, loadingBar;
    private ActivityIndicator loadingIndicator;
    private readonly Grid boardHost = new(), boardHost2 = new(), busyOverlay = new(), contentGrid = new(), plotHeaderGrid = new(), guideGrid = new(), guideHeaderGrid = new(), sidePanel = new();
    private Grid mainGrid, mainGrid2, footerHostGrid, guideRootGrid, guideLeftGrid, guideRightGrid, guideView, toolbarGrid, leftPanel, previewGrid, pmicView, detailGridC, detailGridD, detailGridE,
        blockMapGrid, loadingGrid, panelGridC;
    private readonly GraphicsView guideCanvas = new();
    private readonly GuideDrawable guideDrawable = new();
    private readonly HorizontalStackLayout guideTopStack = new(), guideTabStack = new(), guideChipStack = new();
    private HorizontalStackLayout componentStack, scrollStack, detailStack;
    private VerticalStackLayout contentStack, currentView;
    private readonly Entry guideSearchEntry = new();
    private Entry flagEntry;
    private ColumnDefinition leftColumn, rightColumn, measureColumn, footerLeftColumn, footerRightColumn, guideSideColumn, guideColumn, detailColumn, detailColumnA, contentColumn, rightColumn2;
    private RowDefinition detailRow, manifestRow;
    private ContentView previewContent, detailContentView, detailHost;
    private View previewView, viewE, viewF, viewG, viewH, boardCanvas, boardContent, boardLayout, contentHost, measurePanel, schematicToggle, sideSplitter, statusPanel,
        handlePanelView, collapsedPanel;
    private ScrollView pinnedScroller, chipScroll;
    private WebView infoWebView;
    private KnowledgeTab currentKnowledgeTab, activeKnowledgeTab, knowledgeTabA, knowledgeTabB, knowledgeTabC, knowledgeTabD, knowledgeTabE, guideKnowledgeTab, pmicKnowledgeTab;
    #endregion

    #region Tipe bersarang
    public sealed class BoardInfo { }
    public sealed class BarisUkur { }
    public sealed class Baris { }
    public sealed class ItemEntry { }
    private sealed class BoardGroup { }
    #endregion
}
