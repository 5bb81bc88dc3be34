/*
 * Runs the power and boot sequence map page: the left pane picks a catalogue board, the centre web
 * view shows its map, and a docked column or a separate window hosts the boardview, the multilayer
 * view and the schematic. Picking a type goes through OpenBoard, SelectBoard and LoadBoard, which
 * downloads, parses and builds the map off the UI thread, stores it on a BoardItem and shows it
 * with ShowBoard. Counters such as loadToken and boardLoadToken let each async step drop its
 * result once a newer request has begun. The Current Wave, boot stage and instrument views are
 * borrowed from other pages and handed back when this page disappears.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.UI.Windowing;
using PmicDiagram;
using Valrorio.App.Services;
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Multilayer;
using BoardData = Valrorio.Lite.App.BoardViewer.BoardData;
using Pad = Valrorio.Lite.App.BoardViewer.Pad;
using Valrorio.Lite.App.Services;
using Valrorio.Lite.App.ViewModels;
using Valrorio.Lite.App.Views;

namespace Valrorio.Lite.App.Pages;
using WinUI = Microsoft.UI.Xaml;

/// <summary>
/// PETA BOOT — pane kiri memilih papan (merek, tipe) dan menampilkan hasil analisa, tengah peta boot bertahap,
/// kanan boardview dan skema yang bisa ditempel atau dilepas ke jendela sendiri.
/// </summary>
public sealed class PetaBootPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    /// <summary>Lebar pane kiri.</summary>
    private const double LebarPaneSementara = 312;
    /// <summary>
    /// Preference keys for the undocked board window size. SaveSize writes them when the window is
    /// destroyed, and ReadSize clamps what is read back.
    /// </summary>
    private const string KunciLebarPapan = "petaboot.papan.lebar";
    private const string KunciTinggiPapan = "petaboot.papan.tinggi";
    /// <summary>
    /// panelMode value for the boot stage view. Mode 0 is Wave Analyst, and OnDisappearing falls
    /// back to it.
    /// </summary>
    private const int MODE_BOOT_STAGE = 1;
    /// <summary>
    /// Limit on how many board items keep their parsed board.json in memory. CacheBoardData
    /// enforces it.
    /// </summary>
    private const int PAPAN_BERKAS_SERENTAK = 3;
    private const double TINGGI_TAB = 42;
    /// <summary>
    /// Used only in the counter text that RefreshTabs builds.
    /// </summary>
    private const int MAKS_TAB = 1;
    /// <summary>
    /// Win32 index of a window's owner handle. ConfigureBoardWindow uses it so the undocked board
    /// window stays above the main window.
    /// </summary>
    private const int GWLP_HWNDPARENT = -8;
    /// <summary>
    /// Width given to boardColumn while the boardview is docked and not suspended. A width of zero
    /// hides the column.
    /// </summary>
    private const double LEBAR_PANE_PAPAN = 520;

    /// <summary>
    /// Exposes the root grid built in the constructor. The page's Content is set to this same grid.
    /// </summary>
    public Grid GridAkar => rootGrid;

    /// <summary>
    /// Last page constructed. The static entry points below act on it and do nothing while it is
    /// null.
    /// </summary>
    private static PetaBootPage instance;

    /// <summary>Kembalikan Current Wave ke ScopePage kalau halaman ini sedang memegangnya. Aman dipanggil tanpa halaman.</summary>
    public static void SerahkanKalauMemegang()
    {
        PetaBootPage p = instance;
        if (p != null) p.SerahkanWaveKeScope();
    }

    /// <summary>Tutorial tandai sudah mendarat di form ini. Aman dipanggil tanpa halaman.</summary>
    public static void SudahMendarat()
    {
        PetaBootPage p = instance;
        if (p == null)
            return;
        // When a form sits above this page, landing is handled like the menu rising. The page is
        // deactivated and its boardview closed, so nothing opens behind the modal.
        if (AdaModal())
        {
            MenuNaik();
            return;
        }
        // Marks the page visible before AttachWave and AutoOpenBoardView run, because
        // AutoOpenBoardView does nothing while pageActive is false.
        p.pageActive = true;
        p.AttachWave();
        p.AutoOpenBoardView();
    }

    /// <summary>
    /// Deactivates the page, releases any instrument and closes an open boardview. Exceptions are
    /// swallowed so a caller on another screen is never interrupted.
    /// </summary>
    public static void MenuNaik()
    {
        PetaBootPage p = instance;
        if (p == null)
            return;
        p.pageActive = false;
        try
        {
            p.DetachInstrument();
            if (p.IsBoardOpen())
                p.CloseBoardView();
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>Whether a form is above this page.</summary>
    private static bool AdaModal()
    {
        // Any failure reading the shell's navigation stack counts as no modal, and callers carry
        // on as if the page were on top.
        try
        {
            Shell sh = Shell.Current;
            return sh != null && sh.Navigation != null && sh.Navigation.ModalStack != null && sh.Navigation.ModalStack.Count > 0;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// These controls are created once with the page. Later code only changes their content, items,
    /// colours and visibility.
    /// </summary>
    private readonly Grid rootGrid = new();
    private readonly WebView mapWeb = new();
    private readonly Picker brandPicker = new();
    private readonly Picker typePicker = new();
    private readonly Label resultLabel = new();
    private readonly Button resetButton = new();
    private readonly Button showWaveButton = new();
    private readonly ContentView waveHost = new();
    private readonly Button waveAnalystButton = new();
    private readonly Button bootStageButton = new();
    private readonly ContentView bootStageHost = new();
    private readonly ProgressBar progressBar = new();
    private readonly Label statusLabel = new();

    /// <summary>
    /// Item sources for the two pickers. They are replaced with new lists, never edited in place,
    /// whenever the catalogue or the brand changes.
    /// </summary>
    private List<string> brands = new();
    private List<string> types = new();

    // Papan yang terbuka dan papan yang sedang dimuat — kosong kalau tidak ada.
    private string openBoardKey = "";
    /// <summary>
    /// Key, in brand/type form, of the board whose map is being downloaded or built, or empty when
    /// no load runs. LoadBoard and SelectBoard compare it ignoring case so the same load is not
    /// started twice.
    /// </summary>
    private string loadingBoardKey = "";
    private int panelMode;
    private View bootStageView;

    // Diagram & analisa keadaan.
    private BerkasPmic.BoardDocument pmicFile;
    private PetaBoot.Hasil mapResult;
    /// <summary>
    /// Catalogue object the brand list was built from. OnAppearing compares it by reference with
    /// SumberKonten.Katalog to decide whether everything must be reset.
    /// </summary>
    private object loadedCatalog;
    /// <summary>
    /// Bumped by every new, replaced or cancelled map load. Each await in LoadBoard and each
    /// progress report checks it and drops its result when it no longer matches.
    /// </summary>
    private int loadToken;
    private CancellationTokenSource loadCts;
    /// <summary>
    /// Set while the code itself changes picker items or selection, so OnBrandChanged and
    /// OnTypeChanged ignore those events. Every setter clears it again in a finally block.
    /// </summary>
    private bool suppressPickers;
    private Grid bodyGrid;
    private ColumnDefinition leftColumn;
    private View leftPane;

    private readonly Button boardButton = new();
    private bool leftPaneOpen = true;

    /// <summary>
    /// Key of the board that boardData belongs to. LoadBoardData reuses boardData only when this
    /// matches openBoardKey.
    /// </summary>
    private string boardDataKey = "";
    /// <summary>
    /// Component name waiting for a boardview or multilayer view that has a board loaded.
    /// ApplyPendingComponent consumes it.
    /// </summary>
    private string pendingComponent = "";
    /// <summary>
    /// Bumped by ResetBoardView and by each board.json parse, so a slower parse for an earlier
    /// board is discarded.
    /// </summary>
    private int boardLoadToken;
    private PapanLihat boardView;
    private PaketPapan boardPackage;
    private BoardData boardData;

    /// <summary>Stasiun terpilih di peta (berbasis 1).</summary>
    private int selectedStation;
    /// <summary>
    /// True while the board is hidden in favour of the Current Wave popup, or should open once the
    /// popup goes. ResumeBoard acts only when it is set.
    /// </summary>
    private bool boardSuspended;

    /// <summary>Benar kalau halaman ini sedang tampak.</summary>
    private bool pageActive;

    private readonly List<BoardItem> openBoards = new();

    /// <summary>Papan yang board.json-nya disimpan di memori — yang terakhir dibuka di belakang.</summary>
    private readonly List<BoardItem> cachedBoards = new();
    private BoardItem activeBoard;
    /// <summary>
    /// Bumped by every SelectBoard call. A call resuming after SaveViewportAsync gives up if a
    /// newer selection has started in the meantime.
    /// </summary>
    private int selectToken;

    private Grid tabBar;
    private ScrollView tabScroll;
    private RowDefinition tabRow;
    private readonly HorizontalStackLayout tabStrip = new();
    private readonly Label tabCounter = new();
    /// <summary>
    /// Viewport waiting to be restored on the map page being loaded. OnMapNavigated sends it once
    /// the page has loaded, and SaveViewportAsync leaves the board's saved viewport alone while it
    /// is still pending.
    /// </summary>
    private string pendingViewport = "";

    private ContentPage diodePage;
    private ContentPage voltPage;
    /// <summary>
    /// Instrument page whose content is currently hosted in the boardview, or null. When set, it is
    /// always either diodePage or voltPage.
    /// </summary>
    private ContentPage instrumentPage;
    private View instrumentContent;
    /// <summary>
    /// Records whether the scope was running when an instrument was attached. RestoreScope uses it
    /// to restart the scope after the instrument is released.
    /// </summary>
    private bool scopeWasShown;

    /// <summary>Jendela boardview yang dilepas dari grid.</summary>
    private Window boardWindow;

    private SkemaLihat schematicView;
    private Border boardTab, schematicTab;
    /// <summary>
    /// schematicShown is what is on screen. schematicWanted holds the user's last tab choice, so
    /// RefreshSchematicTab can reopen the schematic when a new package has one.
    /// </summary>
    private bool schematicShown, schematicWanted;
    /// <summary>
    /// scopeContent is the Current Wave view borrowed from the scope page, and scopeSidePanel is
    /// its detached right panel. A non-null scopeContent means this page must hand them back.
    /// </summary>
    private View scopeContent, scopeSidePanel;
    private JendelaInspeksi wavePopup;

    private readonly Image deviceIcon = new();
    private readonly Label deviceLabel = new();
    private readonly Border deviceButton = new();

    private KnowledgeTab panelHandleTab;
    /// <summary>
    /// Fifth body grid column. Its width is 0 while hidden and LEBAR_PANE_PAPAN while docked, and
    /// boardHost sits in it.
    /// </summary>
    private ColumnDefinition boardColumn;
    private ContentView boardHost;
    private View boardHandles;

    /// <summary>Boardview ditempel di pane kanan.</summary>
    private bool boardDocked;

    /// <summary>Boardview dikeluarkan ke jendela tersendiri (boleh dipindah ke monitor lain).</summary>
    private bool boardUndocked;

    /// <summary>Dua pegangan di kanan peta — Board View dan Schematic.</summary>
    private Border boardHandle, schematicHandle;

    /// <summary>Tombol yang melepas boardview ke jendela tersendiri.</summary>
    private Border undockButton;

    private KnowledgeTab boardHandleTab, schematicHandleTab;
    private Label undockIcon;
    private MultilayerView multilayerView;
    /// <summary>
    /// brand|variant key of the multilayer board already opened in multilayerView. A match lets
    /// LoadMultilayer skip reopening it.
    /// </summary>
    private string multilayerKey = "";
    private int multilayerToken;
    /// <summary>
    /// Guards AskVariantAsync so a second prompt is not stacked on an open one. The second caller
    /// gets null, which callers treat as cancel.
    /// </summary>
    private bool variantPromptOpen;

    /// <summary>
    /// Multilayer mode is on whenever the active tab has a non-empty variant. An empty variant
    /// means the 2-layer boardview.
    /// </summary>
    private bool ModeMl => activeBoard != null && activeBoard.Variant.Length > 0;

    /// <summary>
    /// Win32 import used only by ConfigureBoardWindow, to set the owner of the undocked board
    /// window.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);

    /// <summary>
    /// Builds the whole layout once. The pickers, map and board stay empty until OnAppearing loads
    /// the catalogue and restores a selection.
    /// </summary>
    public PetaBootPage()
    {
        // Static entry points always reach the most recently built page.
        instance = this;

        Title = "Power & Boot Sequence Map";
        BackgroundColor = Theme.Current.PageBg;
        Padding = new Thickness(0);

        // Body grid columns are 0 for the left pane, 1 for its handle and 2 for the map.
        // BuildBoardColumns later appends column 3 for the board handles and column 4 for the
        // board.
        leftColumn = new ColumnDefinition(new GridLength(LebarPaneSementara));
        bodyGrid = new Grid { ColumnSpacing = 0 };
        bodyGrid.ColumnDefinitions.Add(leftColumn);
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(30)));
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        leftPane = BuildLeftPane();
        bodyGrid.Add(leftPane, 0, 0);
        bodyGrid.Add(BuildPanelHandle(), 1, 0);

        mapWeb.BackgroundColor = BoardviewPage.PageBackground();
        // Navigating intercepts clicks inside the map page. Navigated restores the viewport and
        // pushes the analysis each time a page finishes loading.
        mapWeb.Navigating += OnMapNavigating;
        mapWeb.Navigated += OnMapNavigated;
        mapWeb.Source = new HtmlWebViewSource { Html = BoardviewPage.ErrorPage(Tr("Pilih merek dan tipe di panel kiri.", "Pick a brand and type in the left panel.")) };

        // The tab row starts at zero height. RefreshTabs gives it TINGGI_TAB.
        tabRow = new RowDefinition(new GridLength(0));
        Grid center = new Grid { RowSpacing = 0 };
        center.RowDefinitions.Add(tabRow);
        center.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        center.Add(BuildTabBar(), 0, 0);
        center.Add(mapWeb, 0, 1);
        bodyGrid.Add(center, 2, 0);
        // Must run after the three columns above exist, because it appends columns 3 and 4 and
        // places children in them.
        BuildBoardColumns();

        rootGrid.Add(bodyGrid);

        Content = rootGrid;
    }

    #region Pane kiri

    /// <summary>
    /// Builds the scrolling left pane from top to bottom: board pickers, progress and status,
    /// instrument mode buttons, the wave or boot stage host, then the analysis card. The footer
    /// sits in a fixed row below the scroll.
    /// </summary>
    private View BuildLeftPane()
    {
        var stack = new VerticalStackLayout { Spacing = 8, Padding = new Thickness(12, 12, 12, 8) };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.Add(new Label
        {
            Text = "POWER & BOOT SEQUENCE MAP",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.6,
            TextColor = Theme.Current.TextPrimary,
            VerticalOptions = LayoutOptions.Center,
        }, 0, 0);
        stack.Add(header);

        stack.Add(SectionLabel(Tr("PAPAN", "BOARD")));
        StylePicker(brandPicker, "");
        StylePicker(typePicker, "");
        // The picker handlers are hooked here, but they ignore every change made while
        // suppressPickers is set.
        brandPicker.SelectedIndexChanged += OnBrandChanged;
        typePicker.SelectedIndexChanged += OnTypeChanged;
        stack.Add(brandPicker);
        stack.Add(typePicker);

        progressBar.IsVisible = false;
        progressBar.ProgressColor = Theme.Current.Accent;
        progressBar.HeightRequest = 4;
        stack.Add(progressBar);

        statusLabel.FontSize = 11.5;
        statusLabel.TextColor = Theme.Current.TextDim;
        statusLabel.IsVisible = false;
        stack.Add(statusLabel);

        // boardButton and showWaveButton are styled here but placed in the tab bar by BuildTabBar,
        // since a view can have only one parent.
        StyleButton(boardButton, "BOARDVIEW & SCHEMATIC");
        boardButton.HorizontalOptions = LayoutOptions.Start;
        boardButton.Clicked += OnBoardButtonClicked;

        var instrumentRow = new Grid();
        instrumentRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        instrumentRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var instrumentLabel = SectionLabel("INSTRUMENT");
        instrumentLabel.VerticalOptions = LayoutOptions.Center;
        StyleButton(showWaveButton, "Show Current Wave");
        showWaveButton.Clicked += OnShowWaveClicked;
        // Only the section label goes into this row.
        instrumentRow.Add(instrumentLabel, 0, 0);
        stack.Add(instrumentRow);

        var modeRow = new Grid { ColumnSpacing = 4 };
        modeRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        modeRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        StyleButton(waveAnalystButton, "WAVE ANALYST");
        StyleButton(bootStageButton, "BOOT STAGE");
        waveAnalystButton.Clicked += OnWaveAnalystClicked;
        bootStageButton.Clicked += OnBootStageClicked;
        modeRow.Add(waveAnalystButton, 0, 0);
        modeRow.Add(bootStageButton, 1, 0);
        stack.Add(modeRow);

        // Placeholder shown until AttachWave swaps in the scope side panel. ReturnScopeContent
        // puts this same text back.
        waveHost.Content = HintLabel(Tr("Current Wave dipasang waktu form ini dibuka.", "Current Wave is attached when this form opens."));
        stack.Add(waveHost);
        stack.Add(bootStageHost);
        // Applies the initial host visibility and button colours for panelMode 0.
        RefreshModeButtons();

        stack.Add(SectionLabel(Tr("HASIL ANALISA", "ANALYSIS RESULT")));
        resultLabel.FontSize = 12;
        resultLabel.TextColor = Theme.Current.TextSecondary;
        StyleButton(resetButton, "RESET");
        resetButton.HorizontalOptions = LayoutOptions.Start;
        resetButton.Clicked += OnResetClicked;
        stack.Add(Card(resultLabel, resetButton));
        // Fills the result card with its no-result or pick-a-board text before any board is
        // loaded.
        ShowAnalysis(null);

        ScrollView scroll = new ScrollView { Content = stack };

        Grid pane = new Grid();
        pane.BackgroundColor = Theme.Current.Surface;
        pane.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        pane.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        pane.Add(scroll, 0, 0);
        pane.Add(BuildLeftFooter(), 0, 1);
        return pane;
    }

    /// <summary>Kaki pane kiri — MENU kembali ke layar pilihan, lalu tombol perangkat.</summary>
    private View BuildLeftFooter()
    {
        // Footer kept outside the scroll view, so the menu and device buttons stay visible however
        // long the pane gets.
        VerticalStackLayout footer = new VerticalStackLayout { Spacing = 0, BackgroundColor = Theme.Current.Surface };
        footer.Add(new BoxView { HeightRequest = 1, Color = Theme.Current.SurfaceStroke, Margin = new Thickness(4, 2, 4, 4) });

        Button menu = MenuButton();
        // The shared MenuButton gets its click action here, taking the user back to the choice
        // screen.
        menu.Clicked += (_, _) => AppShell.KembaliKePilihan();
        footer.Add(menu);

        footer.Add(BuildDeviceButton());
        return footer;
    }

    /// <summary>The ◀ MENU button of a left pane's footer; the page hands it its way back to the choices.</summary>
    internal static Button MenuButton() => new Button
    {
        Text = "◀  MENU",
        FontSize = 11,
        FontAttributes = FontAttributes.Bold,
        CharacterSpacing = 0.5,
        HeightRequest = 30,
        Margin = new Thickness(6, 0, 6, 4),
        CornerRadius = 4,
        BackgroundColor = Theme.Current.ControlQuiet,
        TextColor = Theme.Current.TextSecondary,
    };

    /// <summary>Ketuk membuka form alat.</summary>
    private View BuildDeviceButton()
    {
        deviceIcon.Aspect = Aspect.Center;
        deviceIcon.WidthRequest = 18;
        deviceIcon.HeightRequest = 18;
        deviceIcon.InputTransparent = true;
        deviceIcon.VerticalOptions = LayoutOptions.Center;

        deviceLabel.FontSize = 11;
        deviceLabel.FontAttributes = FontAttributes.Bold;
        deviceLabel.CharacterSpacing = 0.5;
        deviceLabel.LineBreakMode = LineBreakMode.TailTruncation;
        deviceLabel.InputTransparent = true;
        deviceLabel.VerticalOptions = LayoutOptions.Center;

        Grid row = new Grid { ColumnSpacing = 8, Padding = new Thickness(10, 0), HeightRequest = 30 };
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        row.Add(deviceIcon, 0, 0);
        row.Add(deviceLabel, 1, 0);

        deviceButton.StrokeThickness = 0;
        deviceButton.Padding = new Thickness(0);
        deviceButton.Margin = new Thickness(6, 0, 6, 6);
        deviceButton.StrokeShape = new RoundRectangle { CornerRadius = 4 };
        deviceButton.Content = row;
        var tap = new TapGestureRecognizer();
        // The tap goes through the current shell. If that shell is not an AppShell, nothing
        // happens.
        tap.Tapped += (_, _) => (Shell.Current as AppShell)?.MintaBukaFormAlat();
        deviceButton.GestureRecognizers.Add(tap);

        RefreshDeviceButton();
        return deviceButton;
    }

    private void RefreshDeviceButton()
    {
        // Perangkat tersambung menyalakan tombolnya dengan warna aksen.
        bool connected = false;
        // Any failure resolving the probe service leaves the button in its disconnected look.
        try
        {
            ProbeService probe = App.Services?.GetService(typeof(ProbeService)) as ProbeService;
            connected = probe != null && probe.IsConnected;
        }
        catch { }

        Color background = connected ? Theme.Current.Accent : Theme.Current.Control;
        Color foreground = connected ? Theme.Current.PageBg : Theme.Current.TextSecondary;
        deviceButton.BackgroundColor = background;
        deviceLabel.TextColor = foreground;
        deviceIcon.Source = new FontImageSource { FontFamily = "FluentUI", Glyph = "\uEDD0", Size = 18, Color = foreground };
        deviceLabel.Text = connected ? "VALRORIO DEVICE CONNECTED" : "CONNECT VALRORIO DEVICE";
    }

    private static Label SectionLabel(string text)
    {
        return new Label
        {
            Text = text,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 0.8,
            TextColor = Theme.Current.Accent,
            Margin = new Thickness(0, 6, 0, 0),
        };
    }

    private static void StyleButton(Button button, string text)
    {
        button.Text = text;
        button.FontSize = 11;
        button.FontAttributes = FontAttributes.Bold;
        button.CharacterSpacing = 0.5;
        button.HeightRequest = 28;
        button.Padding = new Thickness(12, 0);
        button.CornerRadius = 4;
        button.BackgroundColor = Theme.Current.Control;
        button.TextColor = Theme.Current.TextPrimary;
    }

    private static View Card(params View[] anak)
    {
        VerticalStackLayout stack = new VerticalStackLayout { Spacing = 6 };
        foreach (View view in anak)
            stack.Add(view);

        Border card = new Border
        {
            Content = stack,
            Padding = new Thickness(10, 8),
            BackgroundColor = Theme.Current.ControlQuiet,
            Stroke = Theme.Current.SurfaceStroke,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
        };
        return card;
    }

    private static Label HintLabel(string text)
    {
        return new Label { Text = text, FontSize = 11.5, TextColor = Theme.Current.TextDim };
    }

    private static void StylePicker(Picker picker, string title)
    {
        // An empty title is stored as null, so the picker shows no placeholder text.
        picker.Title = string.IsNullOrEmpty(title) ? null : title;
        picker.FontSize = 12.5;
        picker.TextColor = Theme.Current.TextPrimary;
        picker.TitleColor = Theme.Current.TextGhost;
        picker.BackgroundColor = Theme.Current.Control;
        // The handler is removed before it is added, so styling the same picker again never hooks
        // it twice.
        picker.HandlerChanged -= OnPickerHandlerChanged;
        picker.HandlerChanged += OnPickerHandlerChanged;
        ThemePickerDropDown(picker);
    }

    private static void OnPickerHandlerChanged(object sender, EventArgs e)
    {
        ThemePickerDropDown(sender as Picker);
    }

    /// <summary>
    /// Daftar dropdown ikut tema — tanpa ini WinUI tetap menggambar dropdown dengan warna bawaannya.
    /// </summary>
    private static void ThemePickerDropDown(Picker picker)
    {
        // The native ComboBox exists only after a handler is attached, which is why StylePicker
        // reruns this on HandlerChanged. Until then it returns quietly.
        WinUI.Controls.ComboBox combo = picker?.Handler?.PlatformView as WinUI.Controls.ComboBox;
        if (combo == null)
            return;
        try
        {
            WinUI.ResourceDictionary rd = combo.Resources;
            SetBrush(rd, "ComboBoxDropDownBackground", Theme.Current.Surface);
            SetBrush(rd, "ComboBoxDropDownBorderBrush", Theme.Current.SurfaceStroke);

            SetBrush(rd, "ComboBoxItemForeground", Theme.Current.TextPrimary);
            SetBrush(rd, "ComboBoxItemForegroundPointerOver", Theme.Current.TextPrimary);
            SetBrush(rd, "ComboBoxItemForegroundPressed", Theme.Current.TextPrimary);
            SetBrush(rd, "ComboBoxItemForegroundSelected", Theme.Current.AccentText);
            SetBrush(rd, "ComboBoxItemForegroundSelectedPointerOver", Theme.Current.AccentText);
            SetBrush(rd, "ComboBoxItemForegroundSelectedPressed", Theme.Current.AccentText);
            SetBrush(rd, "ComboBoxItemForegroundSelectedUnfocused", Theme.Current.AccentText);

            SetBrush(rd, "ComboBoxItemBackground", Theme.Current.Surface);
            SetBrush(rd, "ComboBoxItemBackgroundPointerOver", Theme.Current.Control);
            SetBrush(rd, "ComboBoxItemBackgroundPressed", Theme.Current.ControlQuiet);
            SetBrush(rd, "ComboBoxItemBackgroundSelected", Theme.Current.AccentSurface);
            SetBrush(rd, "ComboBoxItemBackgroundSelectedPointerOver", Theme.Current.AccentSurface);
            SetBrush(rd, "ComboBoxItemBackgroundSelectedPressed", Theme.Current.AccentSurface);
            SetBrush(rd, "ComboBoxItemBackgroundSelectedUnfocused", Theme.Current.AccentSurface);

            SetBrush(rd, "ComboBoxItemPillFillBrush", Theme.Current.Accent);

            combo.RequestedTheme = Theme.BidangTerang ? WinUI.ElementTheme.Light : WinUI.ElementTheme.Dark;
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Writes a key only if it is not already present, so a second call for the same ComboBox keeps
    /// the colours set first. Any failure is ignored.
    /// </summary>
    private static void SetBrush(WinUI.ResourceDictionary res, string key, Color color) { try { if (!res.ContainsKey(key)) res[key] = ToBrush(color); } catch (System.Exception) { } }

    /// <summary>Teks menurut bahasa aktif.</summary>
    private static string Tr(string indonesia, string english) => !Bahasa.Inggris ? indonesia : english;

    #endregion

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Each event is unsubscribed before it is subscribed, so repeated appearances never leave
        // two handlers on the static events.
        SumberKonten.KatalogBerubah -= OnCatalogChanged;
        SumberKonten.KatalogBerubah += OnCatalogChanged;

        HasilAnalisa.Berubah -= OnAnalysisChanged;
        HasilAnalisa.Berubah += OnAnalysisChanged;

        RefreshDeviceButton();

        // Both calls are queued to the dispatcher so they run after OnAppearing returns.
        // ActivateIfCurrent relies on Shell.Current.CurrentPage being this page by then.
        Dispatcher.Dispatch(AttachWave);
        Dispatcher.Dispatch(ActivateIfCurrent);
        PushAnalysis(false);
        // A catalogue swapped while the page was hidden, detected by reference, resets every tab
        // and reloads the lists. ResetForCatalog also restores the selection, so the rest is
        // skipped.
        if (brands.Count > 0 && loadedCatalog != SumberKonten.Katalog)
        {
            ResetForCatalog();
            return;
        }
        if (brands.Count == 0)
            LoadBrands();

        // The choice made on other forms is reapplied only when no board is shown or loading, so
        // an open tab is not replaced on every return.
        if (openBoardKey.Length == 0 && loadingBoardKey.Length == 0)
            RestoreSelection();
    }

    /// <summary>Tandai halaman aktif dan buka boardview kalau halaman ini memang yang sedang tampak.</summary>
    private void ActivateIfCurrent()
    {
        try
        {
            // Activates only if no earlier path such as SudahMendarat already did, no modal is
            // above, and the shell really shows this page.
            if (!pageActive && !AdaModal() && Shell.Current != null && Shell.Current.CurrentPage == this)
            {
                pageActive = true;
                AutoOpenBoardView();
            }
        }
        catch (System.Exception)
        {
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        InfoNet.TutupSemua();
        // Clearing pageActive first keeps AutoOpenBoardView and RestoreScope from starting
        // anything while the page leaves.
        pageActive = false;
        try { DetachInstrument(); } catch (System.Exception) { }
        try { if (IsBoardOpen()) CloseBoardView(); } catch (System.Exception) { }
        // Leaving the page drops boot stage mode, so that view is stopped and removed from this
        // page's host.
        try { if (panelMode == MODE_BOOT_STAGE) SetMode(0); } catch (System.Exception) { }

        SumberKonten.KatalogBerubah -= OnCatalogChanged;
        HasilAnalisa.Berubah -= OnAnalysisChanged;

        // Captured before ReturnScopeContent clears scopeContent. The scope is therefore stopped
        // only if this page held it, even when handing it back throws.
        bool heldWave = scopeContent != null;
        try
        {
            ReturnScopeContent();
        }
        catch (System.Exception)
        {
        }
        finally
        {
            if (heldWave)
                StopScope();
        }
    }

    #region Muatan papan

    private void OnCatalogChanged(object sender, EventArgs e)
    {
        // The catalogue event may arrive on another thread, and the reset touches UI, so the reset
        // is posted to the main thread.
        MainThread.BeginInvokeOnMainThread(ResetForCatalog);
    }

    private void ResetForCatalog()
    {
        // Bumping the token and cancelling makes any running LoadBoard drop its result. Every
        // cached tab is discarded because it was built from the old catalogue.
        loadToken++;
        try
        {
            loadCts?.Cancel();
        }
        catch (System.Exception)
        {
        }
        InfoNet.TutupSemua();
        pmicFile = null;
        mapResult = null;
        openBoardKey = "";
        loadingBoardKey = "";
        openBoards.Clear();
        cachedBoards.Clear();
        activeBoard = null;
        RefreshTabs();
        if (schematicView != null)
            schematicView.BuangSemua(true);
        ResetBoardView(Tr("Pilih merek dan tipe di panel kiri.", "Pick a brand and type in the left panel."));
        SetBusy(false, "");
        mapWeb.Source = new HtmlWebViewSource { Html = BoardviewPage.ErrorPage(Tr("Pilih merek dan tipe di panel kiri.", "Pick a brand and type in the left panel.")) };
        LoadBrands();
        RestoreSelection();
    }

    private void LoadBrands()
    {
        loadedCatalog = SumberKonten.Katalog;
        IList<string> list = KatalogPapan.MerekPmic();
        // The brands are copied into a new list so the picker never shares the catalogue's own
        // list.
        brands = new List<string>(list);
        types = new List<string>();
        suppressPickers = true;
        try
        {
            brandPicker.ItemsSource = brands;
            brandPicker.SelectedIndex = -1;
            typePicker.ItemsSource = types;
            typePicker.SelectedIndex = -1;
        }
        finally
        {
            suppressPickers = false;
        }

        // When there are no brands, KatalogPapan.Masalah is shown if it has text. Otherwise a
        // generic prompt to connect is shown.
        if (list.Count == 0)
        {
            string problem = KatalogPapan.Masalah;
            SetStatus(problem.Length > 0 ? problem : Tr("Katalog papan belum termuat. Sambungkan alat ke jaringan sekali supaya daftarnya turun dari server.", "The board catalogue is not loaded yet. Connect once so the list can come down from the server."));
        }
    }

    /// <summary>Isi daftar TIPE milik merek terpilih — kosong saat merek belum dipilih.</summary>
    private void LoadTypes(string brand)
    {
        // A null or empty brand yields an empty type list without asking the catalogue.
        IList<string> list = string.IsNullOrEmpty(brand) ? new List<string>() : KatalogPapan.TipeMilikPmic(brand);
        types = new List<string>(list);
        suppressPickers = true;
        try
        {
            typePicker.ItemsSource = types;
            typePicker.SelectedIndex = -1;
        }
        finally
        {
            suppressPickers = false;
        }
    }

    /// <summary>Papan yang dipilih di form lain ikut dibuka di sini.</summary>
    private void RestoreSelection()
    {
        // Both brand and type must be set in the shared selection. If either is missing, nothing
        // is restored.
        string brand = PilihanPapan.Kini.Merek, type = PilihanPapan.Kini.Tipe;
        if (string.IsNullOrEmpty(brand) || string.IsNullOrEmpty(type))
            return;

        int brandIndex = IndexOf(brands, brand);
        if (brandIndex < 0)
            return;

        suppressPickers = true;
        try
        {
            brandPicker.SelectedIndex = brandIndex;
        }
        finally
        {
            suppressPickers = false;
        }

        // Takes the brand as the picker spells it, since IndexOf matched ignoring case.
        brand = brands[brandIndex];
        LoadTypes(brand);
        int typeIndex = IndexOf(types, type);
        if (typeIndex < 0)
            return;

        suppressPickers = true;
        try
        {
            typePicker.SelectedIndex = typeIndex;
        }
        finally
        {
            suppressPickers = false;
        }

        // Passes a null variant. An existing tab keeps its variant, and a new tab starts with the
        // 2-layer boardview.
        OpenBoard(brand, types[typeIndex], null);
    }

    /// <summary>
    /// Case-insensitive linear search that returns -1 when the value is absent. Callers treat -1 as
    /// not in the catalogue.
    /// </summary>
    private static int IndexOf(List<string> list, string value)
    {
        for (int n = 0; n < list.Count; n++)
        {
            if (string.Equals(list[n], value, StringComparison.OrdinalIgnoreCase))
                return n;
        }
        return -1;
    }

    private void OnBrandChanged(object sender, EventArgs e)
    {
        int index = brandPicker.SelectedIndex;
        // Ignores programmatic changes and the -1 index that a cleared picker reports.
        if (suppressPickers || index < 0 || index >= brands.Count)
            return;
        LoadTypes(brands[index]);
    }

    private async void OnTypeChanged(object sender, EventArgs e)
    {
        int brandIndex = brandPicker.SelectedIndex;
        int typeIndex = typePicker.SelectedIndex;
        if (suppressPickers || brandIndex < 0 || brandIndex >= brands.Count || typeIndex < 0 || typeIndex >= types.Count)
            return;
        string merek = brands[brandIndex];
        string tipe = types[typeIndex];
        // Asks for a variant before opening. Null means the prompt was cancelled or another one is
        // already open, so the pickers return to the active tab's board.
        string pilihanAkhir = await AskVariantAsync(merek, tipe);
        if (pilihanAkhir == null)
        {
            if (activeBoard != null)
                SyncPickers(activeBoard.Brand, activeBoard.Type);
            return;
        }
        OpenBoard(merek, tipe, pilihanAkhir);
    }

    #endregion

    #region Tab papan

    /// <summary>Strip tab di atas peta, bersama tombol boardview dan Current Wave.</summary>
    private View BuildTabBar()
    {
        tabStrip.Spacing = 3;
        tabStrip.Padding = new Thickness(6, 0);
        tabStrip.VerticalOptions = LayoutOptions.Center;

        // The strip scrolls horizontally with the scroll bar hidden. RefreshTabs scrolls the
        // active tab into view instead.
        tabScroll = new ScrollView { Orientation = ScrollOrientation.Horizontal, HorizontalScrollBarVisibility = ScrollBarVisibility.Never, Content = tabStrip };

        tabCounter.FontSize = 9.5;
        tabCounter.CharacterSpacing = 0.5;
        tabCounter.TextColor = Theme.Current.TextGhost;
        tabCounter.VerticalTextAlignment = TextAlignment.Center;
        tabCounter.Margin = new Thickness(6, 0, 10, 0);

        // The bar starts hidden. RefreshTabs shows it and gives its row height on the first
        // refresh.
        var bar = new Grid { BackgroundColor = Theme.Current.Surface, IsClippedToBounds = true, IsVisible = false };
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        tabBar = bar;

        var line = new BoxView { HeightRequest = 1, Color = Theme.Current.SurfaceStroke, VerticalOptions = LayoutOptions.End };
        tabBar.Add(tabScroll, 0, 0);

        var buttons = new HorizontalStackLayout { Spacing = 6, Padding = new Thickness(0, 0, 8, 0), VerticalOptions = LayoutOptions.Center };
        buttons.Add(boardButton);
        buttons.Add(showWaveButton);
        tabBar.Add(buttons, 1, 0);

        tabBar.Add(tabCounter, 2, 0);
        // Garis alas selebar tiga kolom.
        tabBar.Add(line, 0, 0);
        Grid.SetColumnSpan(line, 3);
        return tabBar;
    }

    /// <summary>Satu tab: ketuk memilih papan (atau memilih varian kalau sudah aktif), ikon silang menutupnya.</summary>
    private View BuildTab(BoardItem board)
    {
        // The active state drives the icon, text weight, border and background colours, so the
        // selected tab stands out.
        bool active = board == activeBoard;
        var grid = new Grid { ColumnSpacing = 7, Padding = new Thickness(13, 0, 10, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.Add(new Label { Text = "\uF5E1", FontFamily = "FluentUI", FontSize = 16, TextColor = active ? Theme.Current.AccentText : Theme.Current.TextDim, VerticalTextAlignment = TextAlignment.Center }, 0, 0);

        var name = new Label { Text = board.Brand + " " + board.Type, FontSize = 14 };
        name.FontAttributes = active ? FontAttributes.Bold : FontAttributes.None;
        name.TextColor = active ? Theme.Current.AccentText : Theme.Current.TextSecondary;
        name.LineBreakMode = LineBreakMode.TailTruncation;
        name.MaximumWidthRequest = 200;
        name.VerticalTextAlignment = TextAlignment.Center;
        grid.Add(name, 1, 0);

        var close = new Label { Text = "\uF367", FontFamily = "FluentUI", FontSize = 12, TextColor = active ? Theme.Current.AccentText : Theme.Current.TextGhost, VerticalTextAlignment = TextAlignment.Center };
        var closeTap = new TapGestureRecognizer();
        closeTap.Tapped += (_, _) => CloseTab(board);
        close.GestureRecognizers.Add(closeTap);
        grid.Add(close, 2, 0);

        var tab = new Border
        {
            HeightRequest = 34,
            Padding = new Thickness(0),
            StrokeThickness = 1,
            Stroke = active ? Theme.Current.Accent : Theme.Current.SurfaceStroke,
            BackgroundColor = active ? Theme.Current.Selected : Theme.Current.ControlQuiet,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = 6 },
            Content = grid,
        };
        var tap = new TapGestureRecognizer();
        // Tapping the tab that is already active reopens the variant prompt. Tapping any other tab
        // makes that tab active.
        tap.Tapped += (_, _) =>
        {
            if (board == activeBoard)
                ChangeVariant(board);
            else
                SelectBoard(board);
        };
        tab.GestureRecognizers.Add(tap);
        return tab;
    }

    private void RefreshTabs()
    {
        if (tabBar == null)
            return;
        // The strip is rebuilt from openBoards on every refresh rather than patched.
        tabStrip.Clear();
        View activeTab = null;
        foreach (BoardItem board in openBoards)
        {
            View tab = BuildTab(board);
            if (board == activeBoard)
                activeTab = tab;
            tabStrip.Add(tab);
        }
        // The counter reads count/MAKS_TAB, for example 1/1 with one open tab.
        tabCounter.Text = openBoards.Count + "/" + MAKS_TAB;
        tabBar.IsVisible = true;
        tabRow.Height = new GridLength(TINGGI_TAB);
        if (activeTab != null)
        {
            // Scrolling waits for the dispatcher so the new tab has been laid out. The Parent
            // check skips a tab that a later refresh has already removed.
            Dispatcher.Dispatch(() =>
            {
                try
                {
                    if (activeTab.Parent != null)
                        tabScroll.ScrollToAsync(activeTab, ScrollToPosition.MakeVisible, false);
                }
                catch (System.Exception)
                {
                }
            });
        }
    }

    private BoardItem FindBoard(string key)
    {
        if (string.IsNullOrEmpty(key))
            return null;
        foreach (BoardItem board in openBoards)
        {
            if (string.Equals(board.Key, key, StringComparison.OrdinalIgnoreCase))
                return board;
        }
        return null;
    }

    /// <summary>
    /// Opens or reuses the tab for brand/type. A non-null variant that differs from the tab's is
    /// stored, and if that tab is active with the board open, only the board data reloads. A new
    /// key first drops every existing tab, then adds one with the given variant, or "" when none is
    /// given.
    /// </summary>
    private void OpenBoard(string brand, string type, string variant = null)
    {
        if (string.IsNullOrEmpty(brand) || string.IsNullOrEmpty(type))
            return;
        string key = brand + "/" + type;
        BoardItem board = FindBoard(key);
        if (board != null && variant != null && !string.Equals(board.Variant, variant, StringComparison.OrdinalIgnoreCase))
        {
            board.Variant = variant;
            if (board == activeBoard && IsBoardOpen())
            {
                LoadBoardData();
                return;
            }
        }
        if (board == null)
        {
            while (openBoards.Count > 0)
                DropBoard(openBoards[0]);
            activeBoard = null;
            board = new BoardItem { Brand = brand, Type = type, Key = key, Variant = variant ?? "" };
            openBoards.Add(board);
        }
        SelectBoard(board);
    }

    /// <summary>Jadikan papan ini tab aktif. Peta yang sudah tersusun dipakai lagi; yang belum, dimuat.</summary>
    private async void SelectBoard(BoardItem board)
    {
        // Ignores a board that was closed while a tap was still pending.
        if (board == null || !openBoards.Contains(board))
            return;
        try
        {
            // Saving the old tab's viewport awaits the web view, so the token and tab membership
            // are checked again afterwards.
            int token = ++selectToken;
            if (activeBoard != null && activeBoard != board)
                await SaveViewportAsync(activeBoard);
            if (token != selectToken || !openBoards.Contains(board))
                return;

            bool sameBoard = board == activeBoard;
            activeBoard = board;

            RefreshTabs();

            // A board whose page HTML is already built is shown from its cached results.
            // Reselecting the board already on screen does nothing.
            if (board.PageHtml != null)
            {
                if (sameBoard && mapResult != null && string.Equals(openBoardKey, board.Key, StringComparison.OrdinalIgnoreCase))
                    return;
                ShowBoard(board);
                return;
            }
            // A load for this key is already running. Because the board is now active, that load
            // shows it when it completes.
            if (string.Equals(loadingBoardKey, board.Key, StringComparison.OrdinalIgnoreCase))
                return;

            // Clears the shown board state and puts an opening message on the map before LoadBoard
            // starts.
            InfoNet.TutupSemua();
            pmicFile = null;
            mapResult = null;
            openBoardKey = "";
            ResetBoardView("");
            SyncPickers(board.Brand, board.Type);
            ShowAnalysis(null);
            mapWeb.Source = new HtmlWebViewSource { Html = BoardviewPage.ErrorPage(Tr("Membuka ", "Opening ") + board.Brand + " " + board.Type + "…") };
            LoadBoard(board.Brand, board.Type);
        }
        catch (System.Exception)
        {
        }
    }

    private void ShowBoard(BoardItem board)
    {
        // Any load for a different key is cancelled and its token invalidated, so it cannot
        // overwrite the board shown here.
        if (loadingBoardKey.Length > 0 && !string.Equals(loadingBoardKey, board.Key, StringComparison.OrdinalIgnoreCase))
        {
            loadToken++;
            loadingBoardKey = "";
            try { loadCts?.Cancel(); } catch (System.Exception) { }
            SetBusy(false, "");
        }
        InfoNet.TutupSemua();
        // Copies the board's cached results into the page-level fields that every other method
        // reads.
        pmicFile = board.PmicFile;
        mapResult = board.MapResult;
        openBoardKey = board.Key;
        ResetBoardView("");
        boardPackage = board.Bundle;
        boardData = board.Data;
        // boardDataKey is set only when parsed data exists. Otherwise LoadBoardData parses
        // board.json again.
        boardDataKey = board.Data != null ? board.Key : "";
        selectedStation = board.StationNo;
        pendingViewport = board.Viewport ?? "";
        mapWeb.Source = new HtmlWebViewSource { Html = board.PageHtml };
        SyncPickers(board.Brand, board.Type);
        ShowAnalysis(PetaBoot.Terjemahkan(mapResult, HasilAnalisa.Keadaan));
        // An open boardview receives the new data. Otherwise the boardview opens if the page is
        // active.
        if (IsBoardOpen())
            LoadBoardData();
        else
            AutoOpenBoardView();
        // The instrument's net set is refreshed only while an instrument page is attached.
        if (instrumentPage != null)
            SyncNetSet();
        RefreshSchematicTab();
    }

    /// <summary>Tutup satu tab; kalau yang aktif, tab di sebelahnya jadi aktif.</summary>
    private void CloseTab(BoardItem board)
    {
        int n = openBoards.IndexOf(board);
        if (n < 0)
            return;

        bool aktif = board == activeBoard;

        // Closing a board that is still loading cancels that load first.
        if (string.Equals(loadingBoardKey, board.Key, StringComparison.OrdinalIgnoreCase))
        {
            loadToken++;
            loadingBoardKey = "";
            try { loadCts?.Cancel(); } catch (System.Exception) { }
            SetBusy(false, "");
        }

        DropBoard(board);
        if (!aktif)
        {
            RefreshTabs();
            return;
        }

        activeBoard = null;
        if (openBoards.Count == 0)
        {
            ClearBoard();
            RefreshTabs();
            return;
        }
        // Selects the tab now sitting at the closed index, or the last tab. Example: closing index
        // 2 of three tabs leaves two, and Math.Min(2, 1) selects index 1.
        SelectBoard(openBoards[System.Math.Min(n, openBoards.Count - 1)]);
    }

    /// <summary>
    /// Removes the board from both lists, drops its schematic and clears every cached result it
    /// holds.
    /// </summary>
    private void DropBoard(BoardItem board)
    {
        openBoards.Remove(board);
        cachedBoards.Remove(board);
        if (schematicView != null)
            schematicView.Buang(board.Key);
        board.PmicFile = null;
        board.MapResult = null;
        board.PageHtml = null;
        board.Bundle = null;
        board.Data = null;
        board.Package = null;
        board.CachedVariant = "";
    }

    /// <summary>Kosongkan peta, boardview dan pilihan merek–tipe.</summary>
    private void ClearBoard()
    {
        InfoNet.TutupSemua();
        pmicFile = null;
        mapResult = null;
        openBoardKey = "";
        ResetBoardView(Tr("Pilih merek dan tipe di panel kiri.", "Pick a brand and type in the left panel."));
        ShowAnalysis(null);
        CloseBoardPane();
        mapWeb.Source = new HtmlWebViewSource { Html = BoardviewPage.ErrorPage(Tr("Pilih merek dan tipe di panel kiri.", "Pick a brand and type in the left panel.")) };

        // The brand picker is cleared and the type list emptied without triggering the picker
        // handlers.
        suppressPickers = true;
        try
        {
            brandPicker.SelectedIndex = -1;
            types = new List<string>();
            typePicker.ItemsSource = types;
            typePicker.SelectedIndex = -1;
        }
        finally
        {
            suppressPickers = false;
        }
    }

    /// <summary>
    /// Moves the pickers to brand/type without firing their handlers. The type list reloads only
    /// when the brand changes. An unknown type sets the type picker to -1, and an unknown brand
    /// leaves both pickers untouched.
    /// </summary>
    private void SyncPickers(string brand, string type)
    {
        int brandIndex = IndexOf(brands, brand);
        if (brandIndex < 0)
            return;

        suppressPickers = true;
        try
        {
            if (brandPicker.SelectedIndex != brandIndex)
            {
                brandPicker.SelectedIndex = brandIndex;
                types = new List<string>(KatalogPapan.TipeMilikPmic(brands[brandIndex]));
                typePicker.ItemsSource = types;
            }
            typePicker.SelectedIndex = IndexOf(types, type);
        }
        finally
        {
            suppressPickers = false;
        }
    }

    /// <summary>Simpan board.json yang sudah terbaca; paling banyak PAPAN_BERKAS_SERENTAK papan disimpan.</summary>
    private void CacheBoardData(BoardItem board, BoardData data)
    {
        // Stores data on the board and moves it to the end of cachedBoards, so the list runs from
        // oldest to newest. Null data only removes the board from the list. With more than
        // PAPAN_BERKAS_SERENTAK entries, the oldest non-active boards lose their data. Example:
        // with four cached and the active board first, the second entry is dropped.
        if (board == null)
            return;
        board.Data = data;
        cachedBoards.Remove(board);
        if (data == null)
            return;
        cachedBoards.Add(board);
        while (cachedBoards.Count > PAPAN_BERKAS_SERENTAK)
        {
            BoardItem oldest = cachedBoards.Find(b => b != activeBoard);
            if (oldest == null)
                break;
            oldest.Data = null;
            cachedBoards.Remove(oldest);
        }
    }

    /// <summary>Catat stasiun terpilih dan sudut pandang peta papan yang ditinggalkan.</summary>
    private async Task SaveViewportAsync(BoardItem board)
    {
        // The selected station is recorded even when the viewport is not read.
        board.StationNo = selectedStation;
        if (pendingViewport.Length > 0)
            return;
        // Only the board currently displayed with a built map can have its viewport read.
        if (mapResult == null || !string.Equals(openBoardKey, board.Key, StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            // Reads the map's current view so the same viewport can be restored later through
            // valrorioPulih; a map that is still restoring keeps the pending value instead.
            string view = await mapWeb.EvaluateJavaScriptAsync("valrorioPandang()").ConfigureAwait(true);
            board.Viewport = ParseViewport(view);
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>Sudut pandang dari peta: empat angka dipisah koma, selain itu kosong.</summary>
    private static string ParseViewport(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        foreach (char c in text)
        {
            // Keeps only characters that can appear in a number list, so the result can be pasted
            // straight into the valrorioPulih(...) script call without quoting. For example "[1.5,
            // -20, 300, 2e2]" becomes "1.5,-20,300,2e2".
            if (char.IsDigit(c) || c == '.' || c == ',' || c == '-' || c == 'e' || c == 'E')
                sb.Append(c);
        }

        string result = sb.ToString();
        // Anything other than exactly four comma-separated parts gives an empty viewport, which
        // OnMapNavigated treats as nothing to restore.
        if (result.Split(',').Length != 4)
            return "";
        return result;
    }

    #endregion

    #region Muat peta

    private async void OnMapNavigated(object sender, WebNavigatedEventArgs e)
    {
        // Each loaded map page gets the current analysis again, without the includeHidden flag.
        PushAnalysis(false);
        // The pending viewport is consumed once, even when there is no map result, so a later
        // navigation never reapplies it.
        string viewport = pendingViewport;
        pendingViewport = "";
        if (viewport.Length == 0 || mapResult == null)
            return;
        try
        {
            await mapWeb.EvaluateJavaScriptAsync("valrorioPulih(" + viewport + ")").ConfigureAwait(true);
        }
        catch (System.Exception)
        {
        }
    }

    private async void LoadBoard(string brand, string type)
    {
        string key = brand + "/" + type;
        // A load already running for this key is left to finish.
        if (string.Equals(key, loadingBoardKey, StringComparison.OrdinalIgnoreCase))
            return;
        // Requesting the board already shown only cancels any other load in progress.
        if (string.Equals(key, openBoardKey, StringComparison.OrdinalIgnoreCase) && mapResult != null)
        {
            if (loadingBoardKey.Length > 0)
            {
                loadToken++;
                loadingBoardKey = "";
                try { loadCts?.Cancel(); } catch (System.Exception) { }
                SetBusy(false, "");
            }
            return;
        }
        // This load's token. Every check below compares it with loadToken.
        int token = ++loadToken;

        try
        {
            // The new source is installed before the old one is cancelled, so loadCts never points
            // at the cancelled source.
            CancellationTokenSource old = loadCts;
            loadCts = new CancellationTokenSource();
            old?.Cancel();
            CancellationToken cancel = loadCts.Token;
            loadingBoardKey = key;
            InfoNet.TutupSemua();

            SetBusy(true, Tr("Membuka papan…", "Opening board…"));
            LayananKonten lay = SumberKonten.Layanan;
            if (lay == null)
            {
                FailLoad(token, Tr("Layanan konten belum siap.", "The content service is not ready yet."));
                return;
            }

            // Progress reports carry this load's token, so ReportProgress ignores reports from
            // superseded loads. ConfigureAwait(true) keeps the continuation on the UI context.
            PaketPapan paket = await lay.AmbilPaketLepasAsync(brand, type, cancel, (fraction, message) => ReportProgress(token, fraction, message)).ConfigureAwait(true);

            // A mismatch after an await means a newer load, a catalogue reset or a tab close has
            // taken over. This load then returns without touching the UI.
            if (token != loadToken)
                return;
            if (paket == null)
            {
                string problem = KatalogPapan.Masalah;
                FailLoad(token, problem.Length > 0
                    ? Tr("Papan ini tidak dapat diunduh: ", "This board could not be downloaded: ") + problem
                    : Tr("Papan ini tidak dapat diunduh. Periksa sambungan, lalu pilih tipenya sekali lagi.", "This board could not be downloaded. Check the connection, then pick the type again."));
                return;
            }
            string pmicText = SumberKonten.TeksPmic(paket);

            if (string.IsNullOrEmpty(pmicText))
            {
                FailLoad(token, Tr("Tipe ini belum punya uraian pin PMIC (.pmic.json).", "This type has no PMIC pin map (.pmic.json) yet."));
                return;
            }

            string pmicEditText = SumberKonten.TeksPmicSunting(paket);
            string caption = brand + " " + type;

            SetStatus(Tr("Menyusun peta…", "Building the map…"));
            // Download progress fills the bar up to 0.8 through ReportProgress. Building the map
            // is then shown as 0.85.
            progressBar.Progress = 0.85;

            // Parsing, applying the edit file, building the map and rendering its HTML all run off
            // the UI thread. They return an array holding the PMIC document, the map result and
            // the page HTML. A null array means the PMIC text could not be parsed, and a null map
            // result leaves the HTML null.
            object[] parts = await Task.Run(delegate
            {
                BerkasPmic.BoardDocument berkasPmic = BerkasPmic.Urai(pmicText);
                if (berkasPmic == null)
                {
                    return null;
                }
                BerkasPmic.Terap(berkasPmic, BerkasPmic.UraiSunting(pmicEditText));
                KamusNet.Siap();
                PetaBoot.Hasil hasil = PetaBoot.Susun(berkasPmic);
                PetaBoot.Sorotan keadaan = null;
                // A failure translating the current analysis only leaves the map without
                // highlights. The map itself is still built.
                try
                {
                    if (hasil != null)
                        keadaan = PetaBoot.Terjemahkan(hasil, HasilAnalisa.Keadaan);
                }
                catch (System.Exception)
                {
                    keadaan = null;
                }
                return new object[]
                {
                    berkasPmic,
                    hasil,
                    hasil == null ? null : BoardviewPage.BuildPage(hasil, caption, keadaan)
                };
            }).ConfigureAwait(true);

            if (token != loadToken)
                return;
            if (parts == null)
            {
                FailLoad(token, Tr("Berkas .pmic.json papan ini tidak terbaca.", "This board's .pmic.json could not be read."));
                return;
            }
            // A parsed file that yields no map result gets its own message.
            if (parts[1] == null)
            {
                FailLoad(token, Tr("Berkas .pmic.json papan ini tidak mencatat IC kelas SoC, jadi syarat bootnya belum bisa disusun.", "This board's .pmic.json has no SoC-class IC, so its boot requirements cannot be built."));
                return;
            }

            loadingBoardKey = "";
            // The tab may have been closed during the load. Its results are then discarded.
            BoardItem board = FindBoard(key);
            if (board == null)
            {
                SetBusy(false, "");
                return;
            }

            board.PmicFile = (BerkasPmic.BoardDocument)parts[0];
            board.MapResult = (PetaBoot.Hasil)parts[1];
            board.PageHtml = (string)parts[2];
            board.Bundle = paket;
            // Results are stored on the tab even when another tab is active, so selecting the tab
            // later shows them without reloading.
            if (board == activeBoard)
                ShowBoard(board);
            // The final status is empty unless KamusNet reports a problem, which then stays
            // visible.
            SetBusy(false, KamusNet.Siap() ? "" : KamusNet.Masalah);
        }
        catch (System.OperationCanceledException)
        {
            // Cancellation is reported only while this load is still the current one.
            if (token == loadToken)
                FailLoad(token, Tr("Dibatalkan.", "Cancelled."));
        }
        catch (System.Exception ex)
        {
            FailLoad(token, Tr("Peta tidak dapat disusun: ", "The map could not be built: ") + ex.Message);
        }
    }

    /// <summary>
    /// Shows a load failure in the map, the boardview and the status, but only for the current
    /// token. A stale failure therefore never replaces a newer board.
    /// </summary>
    private void FailLoad(int token, string message)
    {
        if (token != loadToken)
            return;
        pmicFile = null;
        mapResult = null;
        openBoardKey = "";
        loadingBoardKey = "";
        ResetBoardView(message);
        mapWeb.Source = new HtmlWebViewSource { Html = BoardviewPage.ErrorPage(message) };
        ShowAnalysis(null);
        SetBusy(false, message);
    }

    private void ReportProgress(int token, double fraction, string message)
    {
        // Progress may arrive from a worker thread, so the update is posted to the main thread and
        // checked against the token there. A fraction outside 0..1 only updates the message.
        // Example: fraction 0.5 sets the bar to 0.4.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (token != loadToken)
                return;
            if (fraction >= 0 && fraction <= 1)
                progressBar.Progress = fraction * 0.8;
            if (!string.IsNullOrEmpty(message))
                SetStatus(message);
        });
    }

    private void SetBusy(bool busy, string message)
    {
        progressBar.IsVisible = busy;
        // A new busy state starts the bar at 0.02 so it is visibly non-empty.
        if (busy)
            progressBar.Progress = 0.02;
        SetStatus(message);
    }

    private void SetStatus(string message)
    {
        statusLabel.Text = message ?? "";
        statusLabel.IsVisible = !string.IsNullOrEmpty(message);
    }

    #endregion

    #region Pane kiri: buka-tutup & info net

    private View BuildPanelHandle()
    {
        return HandlePanel.Buat("Panel", leftPaneOpen, false, () => ToggleLeftPane(), out panelHandleTab, "list", 126);
    }

    private void ToggleLeftPane()
    {
        if (leftPaneOpen)
            InfoNet.TutupSemua();
        leftPaneOpen = !leftPaneOpen;
        // The column width follows the open state: LebarPaneSementara when open, 0 when closed.
        leftColumn.Width = new GridLength(leftPaneOpen ? LebarPaneSementara : 0);
        leftPane.IsVisible = leftPaneOpen;
        if (panelHandleTab != null)
            panelHandleTab.On = leftPaneOpen;
    }

    /// <summary>Buka InfoNet; kalau pane kiri tertutup, buka dulu lalu tunggu peta berubah ukuran.</summary>
    private void ShowNetInfo(string net)
    {
        if (leftPaneOpen)
        {
            OpenNetInfo(net);
            return;
        }
        // When the pane is closed it is opened first, and the info appears once the map's size
        // changes or after 400 ms, whichever comes first. fired lets it open only once, and both
        // paths unhook the size handler.
        bool fired = false;
        EventHandler onSize = null;
        void Open()
        {
            mapWeb.SizeChanged -= onSize;
            if (fired)
                return;
            fired = true;
            OpenNetInfo(net);
        }
        onSize = (_, _) => Open();
        mapWeb.SizeChanged += onSize;
        ToggleLeftPane();
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(400), Open);
    }

    private void OpenNetInfo(string net)
    {
        try
        {
            // HighlightNet is handed to InfoNet as its callback, and the current PMIC document is
            // passed in the context.
            InfoNet.Buka(mapWeb, net, InfoNet.KiriDari(mapWeb), new KamusNet.Konteks { Pmic = pmicFile }, HighlightNet, true);
        }
        catch (System.Exception)
        {
        }
    }

    #endregion

    #region Boardview

    private void OnBoardButtonClicked(object sender, EventArgs e)
    {
        try
        {
            // With the Current Wave popup showing, the button closes it and ensures the board is
            // open. boardSuspended is set first so that ResumeBoard, if the popup's Ditutup
            // handler runs it, does not return early.
            if (IsWavePopupVisible())
            {
                boardSuspended = true;
                wavePopup.Tutup();
                if (!IsBoardOpen())
                    OpenBoardView();
                return;
            }
            if (IsBoardOpen())
                CloseBoardView();
            else
                OpenBoardView();
        }
        catch (System.Exception)
        {
        }
    }

    private bool IsBoardOpen()
    {
        // The board counts as open when it is docked in the right column or shown in its own
        // window.
        return boardWindow != null || boardDocked;
    }

    private string BoardWindowTitle()
    {
        if (openBoardKey.Length == 0)
            return "BOARDVIEW";
        // In multilayer mode the title names the variant instead of brand and type.
        if (ModeMl)
            return "BOARDVIEW  ·  " + activeBoard.Variant;
        return "BOARDVIEW  ·  " + openBoardKey.Replace('/', ' ');
    }

    private void UpdateBoardWindowTitle()
    {
        if (boardWindow != null)
            boardWindow.Title = BoardWindowTitle();
    }

    private void RefreshBoardButton()
    {
        // A board hidden behind the Current Wave popup shows as off.
        bool on = IsBoardOpen() && !boardSuspended;
        boardButton.BackgroundColor = on ? Theme.Current.AccentSurface : Theme.Current.Control;
        boardButton.TextColor = on ? Theme.Current.Accent : Theme.Current.TextPrimary;
    }

    private void OpenBoardView()
    {
        // Docking is the default. The separate window is used only after the user has undocked.
        if (!boardUndocked)
        {
            DockBoardView();
            return;
        }
        OpenBoardWindow();
    }

    /// <summary>Buka boardview sendiri kalau halaman tampak dan ada papan.</summary>
    private void AutoOpenBoardView()
    {
        // Requires an active page, no board already open and no modal above, plus a board that is
        // either shown or loading.
        if (!pageActive || IsBoardOpen() || AdaModal())
            return;
        if (openBoardKey.Length == 0 && loadingBoardKey.Length == 0)
            return;
        // While the popup is up, the board is only marked suspended. ResumeBoard, run when the
        // popup's Ditutup fires or the wave is handed back, then opens it.
        if (IsWavePopupVisible())
        {
            boardSuspended = true;
            return;
        }
        try
        {
            OpenBoardView();
        }
        catch (System.Exception)
        {
        }
    }

    private void CloseBoardView()
    {
        // A docked board is only hidden and keeps its view. An undocked board's window is closed
        // and its views and schematic are disposed.
        if (!boardUndocked)
        {
            HideDockedBoard();
            return;
        }
        DetachInstrument();
        if (boardView != null)
            boardView.Berhenti();
        boardSuspended = false;
        pendingComponent = "";
        DisposeSchematic();
        // boardWindow is cleared before CloseWindow, so the window's Destroying handler sees it is
        // no longer current and skips its own cleanup.
        Window window = boardWindow;
        boardWindow = null;
        boardView = null;
        ResetMultilayer();
        if (window != null && Application.Current != null)
            Application.Current.CloseWindow(window);
        RefreshBoardButton();
    }

    private void ResetBoardView(string message)
    {
        // Invalidates any board.json parse in flight and clears the data of the previous board.
        boardLoadToken++;
        boardPackage = null;
        boardData = null;
        boardDataKey = "";
        selectedStation = 0;
        pendingComponent = "";
        if (boardView != null)
            boardView.Pasang(null, message);
        UpdateBoardWindowTitle();
        if (instrumentPage != null)
            SyncNetSet();
        RefreshSchematicTab();
    }

    /// <summary>Baca board.json papan aktif ke boardview (atau buka papan multilayer).</summary>
    private async void LoadBoardData()
    {
        // Multilayer boards go through LoadMultilayer. The plain boardview loads only when the
        // variant is empty.
        RefreshMultilayerMode();
        if (ModeMl)
        {
            LoadMultilayer();
            return;
        }
        PapanLihat view = boardView;
        if (view == null)
            return;
        PaketPapan package = boardPackage;
        string key = openBoardKey;
        // Without a package the view explains why: the board is still loading, or nothing has been
        // picked.
        if (package == null || key.Length == 0)
        {
            view.Pasang(null, loadingBoardKey.Length > 0 ? Tr("Menunggu papan selesai dimuat…", "Waiting for the board to load…") : Tr("Pilih merek dan tipe di panel kiri.", "Pick a brand and type in the left panel."));
            return;
        }
        // Stays 0 when cached data is applied, so the catch block reports no parse failure on that
        // path.
        int token = 0;
        try
        {
            // Parsed data for the same key is reused without reading board.json again.
            if (boardData != null && string.Equals(boardDataKey, key, StringComparison.OrdinalIgnoreCase))
            {
                ApplyBoardData(view);
                return;
            }
            token = ++boardLoadToken;
            view.Pasang(null, Tr("Membaca board.json…", "Reading board.json…"));
            string name = key.Replace('/', ' ');
            byte[] json = SumberKonten.BoardJson(package);
            // The parse runs off the UI thread. If the board was reset or another parse started
            // meanwhile, the token no longer matches and the result is discarded.
            BoardData data = await Task.Run(() => ParseBoardJson(json, name)).ConfigureAwait(true);
            if (token != boardLoadToken)
                return;
            boardData = data;
            boardDataKey = key;
            CacheBoardData(FindBoard(key), data);
            // boardView is read again because the window may have closed during the parse.
            if (boardView != null)
                ApplyBoardData(boardView);
        }
        catch (System.Exception)
        {
            if (token != 0 && token == boardLoadToken && boardView != null)
                boardView.Pasang(null, Tr("board.json papan ini tidak terbaca.", "This board's board.json could not be read."));
        }
    }

    private void ApplyBoardData(PapanLihat view)
    {
        // The PMIC document is set before Pasang. The selected station and any pending component
        // are then applied to the newly loaded board.
        view.Pmic = pmicFile;
        view.Pasang(boardData, Tr("Papan ini tidak punya board.json.", "This board has no board.json."));
        if (selectedStation > 0)
            HighlightStation(selectedStation);
        ApplyPendingComponent();
    }

    private static BoardData ParseBoardJson(byte[] json, string name)
    {
        // Null or empty bytes and any read failure all give null data. ApplyBoardData passes that
        // null to Pasang together with its no board.json message.
        if (json == null || json.Length == 0)
            return null;
        try
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(json, false))
            {
                return BoardLoader.LoadBoardJson(stream, name);
            }
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>Komponen yang diketuk di peta — disorot di boardview dan dicari di skema.</summary>
    private void FocusComponent(string component)
    {
        // The component is stored first, so it applies once the boardview has a board, whether the
        // view opens now or is already open. The schematic is searched only if it is on screen.
        if (string.IsNullOrEmpty(component))
            return;
        pendingComponent = component;
        if (!IsBoardOpen())
            OpenBoardView();
        else
            ApplyPendingComponent();
        if (schematicView != null && schematicShown)
            schematicView.Cari("", component);
    }

    private void ApplyPendingComponent()
    {
        // The pending name is kept until a view with a board is ready, then cleared before the
        // search so it applies only once. The status shows a not-found message, or is cleared when
        // the component is found.
        string component = pendingComponent;
        if (component.Length == 0)
            return;

        if (ModeMl)
        {
            if (!MultilayerReady())
                return;

            pendingComponent = "";
            SetStatus(multilayerView.PilihKomponenDariLuar(component) ? "" : component + Tr(" tidak ada di papan multilayer ini.", " is not on this multilayer board."));
            return;
        }

        if (boardView == null || !boardView.AdaPapan)
            return;

        pendingComponent = "";
        SetStatus(boardView.SorotKomponen(component) ? "" : component + Tr(" tidak ada di board.json papan ini.", " is not in this board's board.json."));
    }

    private bool IsWavePopupVisible()
    {
        return wavePopup != null && wavePopup.IsVisible;
    }

    /// <summary>Boardview disembunyikan sementara selama Current Wave tampil.</summary>
    private void SuspendBoard()
    {
        if (!IsBoardOpen())
            return;
        // The instrument is released before hiding, so its page receives its disappearing calls.
        DetachInstrument();

        if (boardView != null)
            boardView.Jeda = true;
        // An undocked window is hidden without being closed. A docked board collapses its column
        // instead.
        if (boardUndocked)
        {
            SetBoardWindowVisible(false);
        }
        else
        {
            if (boardColumn != null)
                boardColumn.Width = new GridLength(0);
            if (boardHost != null)
                boardHost.IsVisible = false;
        }
        boardSuspended = true;
        RefreshBoardButton();
        RefreshHandles();
    }

    private void ResumeBoard()
    {
        if (!boardSuspended)
            return;
        boardSuspended = false;
        try
        {
            if (IsBoardOpen())
            {
                if (boardUndocked)
                {
                    SetBoardWindowVisible(true);
                }
                else
                {
                    // The column width is restored only if the board is still docked.
                    if (boardColumn != null && boardDocked)
                        boardColumn.Width = new GridLength(LEBAR_PANE_PAPAN);
                    if (boardHost != null)
                        boardHost.IsVisible = boardDocked;
                }
                if (boardView != null)
                    boardView.Jeda = false;
                RefreshBoardButton();
                RefreshHandles();
                return;
            }
            // A board that was never opened, for example because the popup was up when the board
            // loaded, opens now.
            AutoOpenBoardView();
        }
        catch (System.Exception) { }
    }

    /// <summary>Sorot net stasiun (nomor berbasis 1) dan anggotanya di boardview.</summary>
    private void HighlightStation(int no)
    {
        // Station numbers are 1-based, and 0 or an out-of-range number does nothing. Example:
        // station 3 reads Stasiun[2].
        if (mapResult == null || no < 1 || no > mapResult.Stasiun.Count)
            return;

        PetaBoot.Stasiun station = mapResult.Stasiun[no - 1];
        var nets = new List<string>();
        // The station's own net comes first, followed by its member nets.
        if (!string.IsNullOrEmpty(station.NetAsli))
            nets.Add(station.NetAsli);
        if (station.Anggota != null)
            nets.AddRange(station.Anggota);
        if (ModeMl)
        {
            HighlightMultilayerNets(nets);
            return;
        }

        if (boardView == null || !IsBoardOpen() || !boardView.AdaPapan) return;
        // The source test point and the flag for kind 'v' both come from the station.
        boardView.Sorot(nets, SourceTestPoint(station), station.Jenis == 'v');
    }

    #endregion

    #region Skema

    private void RefreshSchematicTab()
    {
        if (schematicView == null || schematicTab == null)
            return;

        // The schematic tab exists only when the board's package lists at least one schematic.
        schematicTab.IsVisible = boardPackage != null && SumberKonten.DaftarSkema(boardPackage).Count > 0;

        // Without schematics the panel is hidden and emptied, but schematicWanted is kept for the
        // next board.
        if (!schematicTab.IsVisible)
        {
            if (schematicShown)
                ShowSchematic(false);
            schematicView.Lepas("");
            RefreshHandles();
            return;
        }

        // A remembered schematic choice is reapplied. Otherwise a schematic already on screen
        // reloads for the current board.
        if (schematicWanted && !schematicShown)
            ShowSchematic(true);
        else
            LoadSchematic();
        RefreshHandles();
    }

    /// <summary>Cari net stasiun di skema, bersama titik ujinya.</summary>
    private void SearchSchematic(PetaBoot.Stasiun station)
    {
        if (station == null || schematicView == null || !schematicShown)
            return;
        // Uses the source's test point and falls back to the destination's.
        string testPoint = TestPointOf(station.Src);
        if (testPoint.Length == 0)
            testPoint = TestPointOf(station.Dst);
        schematicView.Cari(station.NetAsli, testPoint);
    }

    private string TestPointOf(string entity)
    {
        if (string.IsNullOrEmpty(entity) || mapResult == null)
            return "";
        // A missing entity leaves found null, and BoardviewPage.TestPointOf receives it as is.
        mapResult.Entitas.TryGetValue(entity, out PetaBoot.Entitas found);
        return BoardviewPage.TestPointOf(entity, found);
    }

    private string SourceTestPoint(PetaBoot.Stasiun station)
    {
        // Stations whose direction is 'b' get no source test point.
        return station == null || station.Arah == 'b' ? null : TestPointOf(station.Src);
    }

    /// <summary>
    /// Returns the first station whose own net or one of whose member nets matches ignoring case.
    /// The exact spelling that matched is reported through matched.
    /// </summary>
    private PetaBoot.Stasiun FindStation(string net, out string matched)
    {
        matched = "";
        if (mapResult == null || string.IsNullOrEmpty(net))
            return null;
        foreach (PetaBoot.Stasiun station in mapResult.Stasiun)
        {
            if (string.Equals(station.NetAsli, net, StringComparison.OrdinalIgnoreCase))
            {
                matched = station.NetAsli;
                return station;
            }
            if (station.Anggota != null)
            {
                foreach (string member in station.Anggota)
                {
                    if (string.Equals(member, net, StringComparison.OrdinalIgnoreCase))
                    {
                        matched = member;
                        return station;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>Kata yang dipilih di skema — stasiunnya dipilih di peta, kalau tidak ada disorot langsung di boardview.</summary>
    private async void OnSchematicWordPicked(string word)
    {
        if (string.IsNullOrEmpty(word) || mapResult == null)
            return;

        PetaBoot.Stasiun station = FindStation(word, out string net);
        // A word that is not a station net is highlighted on the boardview alone, without a test
        // point.
        if (station == null)
        {
            if (boardView != null && boardView.AdaPapan)
                boardView.Sorot(new List<string> { word }, null, false);
            return;
        }

        selectedStation = station.No;
        HighlightStation(station.No);
        if (instrumentPage != null)
            SyncNetSet();
        try
        {
            // The net is JSON-serialised so it reaches the script as a quoted, escaped string
            // literal.
            await mapWeb.EvaluateJavaScriptAsync("valrorioCari(" + JsonSerializer.Serialize(net) + ")").ConfigureAwait(true);
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>Tab BOARDVIEW / SCHEMATIC di atas pane papan.</summary>
    private View BuildViewTabs()
    {
        // Builds both tabs. The schematic tab stays hidden until RefreshSchematicTab finds a
        // schematic.
        boardTab = BuildViewTab("BOARDVIEW", false);
        schematicTab = BuildViewTab("SCHEMATIC", true);
        schematicTab.IsVisible = false;
        var stack = new HorizontalStackLayout { Spacing = 3, Padding = new Thickness(9, 6, 9, 0) };
        stack.Add(boardTab);
        stack.Add(schematicTab);
        var grid = new Grid { BackgroundColor = Theme.Current.Surface };
        grid.Add(stack);
        RefreshViewTabs();
        return grid;
    }

    private Border BuildViewTab(string text, bool schematic)
    {
        Border tab = new Border
        {
            Content = new Label
            {
                Text = text,
                FontSize = 11,
                FontAttributes = FontAttributes.Bold,
                CharacterSpacing = 1,
                VerticalOptions = LayoutOptions.Center,
            },
            Padding = new Thickness(16, 7),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(7, 7, 0, 0) },
        };
        TapGestureRecognizer tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            try
            {
                SelectSchematic(schematic);
            }
            catch (System.Exception)
            {
            }
        };
        tab.GestureRecognizers.Add(tap);
        return tab;
    }

    private void RefreshViewTabs()
    {
        Border[] tabs = new Border[] { boardTab, schematicTab };
        // Exactly one of the two tabs is marked selected, following schematicShown.
        bool[] selected = new bool[] { !schematicShown, schematicShown };
        for (int n = 0; n < tabs.Length; n++)
        {
            Border tab = tabs[n];
            if (tab != null)
            {
                tab.BackgroundColor = selected[n] ? Theme.Current.PlotBg : Theme.Current.ControlQuiet;
                tab.Stroke = selected[n] ? Theme.Current.Accent : Theme.Current.SurfaceStroke;
                Label label = tab.Content as Label;
                if (label != null)
                {
                    label.TextColor = selected[n] ? Theme.Current.AccentText : Theme.Current.TextSecondary;
                }
            }
        }
    }

    private void SelectSchematic(bool schematic)
    {
        if (schematicView == null)
            return;
        // A tab tap records the user's choice in schematicWanted. ShowSchematic alone only changes
        // what is on screen.
        schematicWanted = schematic;
        ShowSchematic(schematic);
    }

    private void ShowSchematic(bool schematic)
    {
        if (schematicView == null)
            return;
        schematicShown = schematic;
        RefreshViewTabs();
        RefreshHandles();

        schematicView.IsVisible = schematic;
        // The boardview is marked closed while the schematic or a multilayer board covers it in
        // the same grid cell.
        if (boardView != null)
            boardView.Tertutup = schematic || ModeMl;
        if (schematic)
            LoadSchematic();
    }

    /// <summary>Muat skema papan aktif ke panel skema.</summary>
    private void LoadSchematic()
    {
        // Loads only while the schematic is on screen. Otherwise it shows why the board or package
        // is missing.
        if (schematicView == null || !schematicShown)
            return;

        if (openBoardKey.Length == 0)
        {
            schematicView.Lepas(Tr("Pilih merek dan tipe di panel kiri.", "Pick a brand and type in the left panel."));
            return;
        }
        if (boardPackage == null)
        {
            schematicView.Lepas(Tr("Menunggu papan selesai dimuat…", "Waiting for the board to load…"));
            return;
        }

        schematicView.Pasang(openBoardKey, boardPackage);
    }

    private void DisposeSchematic()
    {
        // Fields are cleared before the old view is unhooked, so nothing reaches it during
        // disposal. The tab references go too, because they belong to the same content grid.
        SkemaLihat old = schematicView;
        schematicView = null;
        schematicShown = false;
        schematicWanted = false;
        boardTab = null;
        schematicTab = null;
        if (old == null)
            return;
        old.KataDipilih -= OnSchematicWordPicked;
        old.BuangSemua(false);
    }

    #endregion

    #region Jendela mengambang

    /// <summary>
    /// Reads a stored size in device-independent units. A value outside 240..8000 or a failed read
    /// gives the fallback. Example: a stored width of 120 yields 760.
    /// </summary>
    private static double ReadSize(string key, double fallback) { try { double n = Preferences.Default.Get(key, fallback); return n >= 240 && n <= 8000 ? n : fallback; } catch (System.Exception) { return fallback; } }
    /// <summary>
    /// Stores width and height separately, skipping NaN and anything under 240, so a collapsed
    /// window does not overwrite a usable size.
    /// </summary>
    private static void SaveSize(Window window) { try { if (!double.IsNaN(window.Width) && window.Width >= 240) Preferences.Default.Set(KunciLebarPapan, window.Width); if (!double.IsNaN(window.Height) && window.Height >= 240) Preferences.Default.Set(KunciTinggiPapan, window.Height); } catch (System.Exception) { } }

    private static void ConfigureBoardWindow(Window window)
    {
        try
        {
            // Needs the native WinUI window, which exists only after the handler is attached.
            // OpenBoardWindow therefore calls this from HandlerChanged.
            WinUI.Window native = window.Handler?.PlatformView as WinUI.Window;
            if (native == null)
                return;
            IntPtr hwnd = WinRT.Interop.WindowNative.GetWindowHandle(native);
            if (hwnd == IntPtr.Zero)
                return;
            Microsoft.UI.WindowId windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
            AppWindow appWindow = AppWindow.GetFromWindowId(windowId);
            ApplyTitleBarTheme(native, appWindow);
            // The title bar colours are reapplied every time the window is activated.
            native.Activated += (_, _) => ApplyTitleBarTheme(native, appWindow);
            // Jendela papan dimiliki jendela utama supaya tetap di atasnya; tanpa jendela utama, pakai selalu-di-depan.
            IntPtr owner = WindowChrome.GetMainWindowHandle();
            if (owner != IntPtr.Zero && owner != hwnd)
            {
                SetWindowLongPtr(hwnd, GWLP_HWNDPARENT, owner);
                return;
            }
            // With no usable owner, the window is kept on top through its overlapped presenter
            // instead.
            if (appWindow?.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsAlwaysOnTop = true;
            }
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>Tampilkan/sembunyikan jendela boardview tanpa menutupnya.</summary>
    private void SetBoardWindowVisible(bool visible)
    {
        try
        {
            WinUI.Window native = boardWindow?.Handler?.PlatformView as WinUI.Window;
            if (native == null)
                return;
            IntPtr hwnd = WinRT.Interop.WindowNative.GetWindowHandle(native);
            if (hwnd == IntPtr.Zero)
                return;
            AppWindow appWindow = AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));
            if (appWindow == null)
                return;
            // Show(false) shows the window without activating it, so focus stays where it is.
            if (visible)
                appWindow.Show(false);
            else
                appWindow.Hide();
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>Warnai title bar (min/max/close) dan bilah judul MAUI supaya ikut tema.</summary>
    private static void ApplyTitleBarTheme(WinUI.Window window, AppWindow appWindow)
    {
        try
        {
            AppWindowTitleBar tb = appWindow?.TitleBar;
            if (tb != null)
            {
                // Active and inactive states share the same background, so the bar keeps its
                // colour when focus moves.
                tb.BackgroundColor = ToWinColor(Theme.Current.Surface);
                tb.InactiveBackgroundColor = ToWinColor(Theme.Current.Surface);
                tb.ForegroundColor = ToWinColor(Theme.Current.TextSecondary);
                tb.InactiveForegroundColor = ToWinColor(Theme.Current.TextFaint);
                tb.ButtonBackgroundColor = ToWinColor(Theme.Current.Surface);
                tb.ButtonInactiveBackgroundColor = ToWinColor(Theme.Current.Surface);
                tb.ButtonForegroundColor = ToWinColor(Theme.Current.TextSecondary);
                tb.ButtonInactiveForegroundColor = ToWinColor(Theme.Current.TextFaint);
                tb.ButtonHoverBackgroundColor = ToWinColor(Theme.Current.Control);
                tb.ButtonHoverForegroundColor = ToWinColor(Theme.Current.TextPrimary);
                tb.ButtonPressedBackgroundColor = ToWinColor(Theme.Current.AccentDeep);
                tb.ButtonPressedForegroundColor = ToWinColor(Theme.Current.AccentText);
            }

            WinUI.FrameworkElement fe = window.Content as WinUI.FrameworkElement;
            if (fe == null)
                return;
            // The root panel gets the page background before the tree walk colours the title bar
            // elements.
            if (fe is WinUI.Controls.Panel root)
                root.Background = ToBrush(Theme.Current.PageBg);
            ThemeTitleBarTree(fe, false);
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>
    /// Walks the whole visual tree depth-first. inTitleBar is passed down, so everything below a
    /// title bar element is treated as inside it.
    /// </summary>
    private static void ThemeTitleBarTree(WinUI.DependencyObject obj, bool inTitleBar)
    {
        if (obj == null)
            return;

        if (obj is WinUI.FrameworkElement fe)
        {
            // Elements named AppTitleBarContainer or AppTitleBar start the title bar region.
            if (fe.Name == "AppTitleBarContainer" || fe.Name == "AppTitleBar")
            {
                inTitleBar = true;
                if (fe is WinUI.Controls.Panel panel)
                    panel.Background = ToBrush(Theme.Current.Surface);
                if (fe is WinUI.Controls.Border bo)
                    bo.Background = ToBrush(Theme.Current.Surface);
            }
        }

        // Text inside the title bar region takes the secondary text colour.
        if (inTitleBar && obj is WinUI.Controls.TextBlock tb)
            tb.Foreground = ToBrush(Theme.Current.TextSecondary);

        int count = WinUI.Media.VisualTreeHelper.GetChildrenCount(obj);
        for (int n = 0; n < count; n++)
        {
            ThemeTitleBarTree(WinUI.Media.VisualTreeHelper.GetChild(obj, n), inTitleBar);
        }
    }

    private static WinUI.Media.SolidColorBrush ToBrush(Color color)
    {
        return new WinUI.Media.SolidColorBrush(ToWinColor(color));
    }

    private static Windows.UI.Color ToWinColor(Color color)
    {
        // A null colour becomes opaque black, and alpha is always 255. Example: red 0.5 gives
        // Math.Round(127.5) = 128.
        if (color == null)
            return Windows.UI.Color.FromArgb(255, 0, 0, 0);
        return Windows.UI.Color.FromArgb(255, (byte)System.Math.Round(color.Red * 255.0), (byte)System.Math.Round(color.Green * 255.0), (byte)System.Math.Round(color.Blue * 255.0));
    }

    #endregion

    #region Navigasi web — stasiun, info net, komponen

    private void OnMapNavigating(object sender, WebNavigatingEventArgs e)
    {
        string url = e.Url ?? "";
        // Only links under the map page's own internal prefix are handled. Every other navigation
        // proceeds.
        if (!url.StartsWith("https://valrorio.local/", StringComparison.OrdinalIgnoreCase))
            return;
        // The navigation is cancelled so the map page stays loaded. The path after the prefix has
        // the form tag/value, such as stasiun/3.
        e.Cancel = true;
        string path = url.Substring("https://valrorio.local/".Length);
        int slash = path.IndexOf('/');
        // A missing tag or an empty value is ignored.
        if (slash <= 0)
            return;
        string etiket = path.Substring(0, slash);
        string isiUri = Uri.UnescapeDataString(path.Substring(slash + 1));
        if (isiUri.Length == 0)
            return;
        try
        {
            string jelaskan = null;
            if (string.Equals(etiket, "stasiun", StringComparison.OrdinalIgnoreCase))
            {
                // A valid station number selects and highlights the station, syncs the instrument
                // net set and searches the schematic. Net info for it is kept only if InfoNet is
                // already active and the left pane is open.
                if (mapResult != null && int.TryParse(isiUri, out int no) && no >= 1 && no <= mapResult.Stasiun.Count)
                {
                    jelaskan = mapResult.Stasiun[no - 1].NetAsli;
                    pendingComponent = "";
                    selectedStation = no;
                    HighlightStation(no);
                    if (instrumentPage != null) SyncNetSet();
                    SearchSchematic(mapResult.Stasiun[no - 1]);
                }
                if (!InfoNet.Aktif || !leftPaneOpen)
                    jelaskan = null;
            }
            else if (string.Equals(etiket, "info", StringComparison.OrdinalIgnoreCase))
            {
                // info shows net info for the given net name.
                jelaskan = isiUri;
            }
            else if (string.Equals(etiket, "ic", StringComparison.OrdinalIgnoreCase))
            {
                // ic focuses the named component on the boardview and skips net info.
                FocusComponent(isiUri);
                return;
            }
            if (string.IsNullOrEmpty(jelaskan))
                return;
            ShowNetInfo(jelaskan);
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>Sorot net di boardview dan di peta.</summary>
    private async void HighlightNet(string net)
    {
        if (string.IsNullOrEmpty(net) || mapResult == null)
            return;
        // Clears the pending component so a later board load does not replace this highlight with
        // an older component choice.
        pendingComponent = "";
        if (ModeMl)
        {
            HighlightMultilayerNets(new List<string> { net });
        }
        else if (boardView != null && IsBoardOpen())
        {
            PetaBoot.Stasiun station = FindStation(net, out _);
            boardView.Sorot(new List<string> { net }, SourceTestPoint(station), station != null && station.Jenis == 'v');
        }
        try
        {
            await mapWeb.EvaluateJavaScriptAsync("valrorioCari(" + JsonSerializer.Serialize(net) + ")").ConfigureAwait(true);
        }
        catch (System.Exception)
        {
        }
    }

    #endregion

    #region Hasil analisa

    private void OnAnalysisChanged(object sender, EventArgs e)
    {
        // Analysis changes may come from another thread. The push runs on the main thread with
        // includeHidden set.
        MainThread.BeginInvokeOnMainThread(() => PushAnalysis(true));
    }

    /// <summary>Terjemahkan hasil analisa ke peta papan aktif dan kirim ke peta.</summary>
    private async void PushAnalysis(bool includeHidden)
    {
        // Works on a local copy of mapResult because the method awaits.
        PetaBoot.Hasil result = mapResult;
        if (result == null)
        {
            ShowAnalysis(null);
            return;
        }
        PetaBoot.Sorotan highlight = PetaBoot.Terjemahkan(result, HasilAnalisa.Keadaan);
        ShowAnalysis(highlight);
        try
        {
            // The map receives the translated highlight as JSON, plus the includeHidden flag as a
            // script literal.
            await mapWeb.EvaluateJavaScriptAsync("valrorioKeadaan(" + BoardviewPage.KeystateJson(highlight) + "," + (includeHidden ? "true" : "false") + ")").ConfigureAwait(true);
        }
        catch (System.Exception)
        {
        }
    }

    private void ShowAnalysis(PetaBoot.Sorotan highlight)
    {
        KeadaanDiagram state = HasilAnalisa.Keadaan;
        // Reset is enabled whenever an analysis state object exists, even one without results.
        resetButton.IsEnabled = state != null;
        if (state == null || !state.Ada)
        {
            resultLabel.Text = Tr("Belum ada hasil. RUN atau OPEN CSV di Current Wave; analisa VALRORIO berjalan sendiri sesudahnya.", "No result yet. RUN or OPEN CSV in Current Wave; the VALRORIO analysis runs by itself afterwards.");
            return;
        }
        string text;
        if (mapResult == null)
        {
            text = Tr("Ada hasil analisa. Pilih papan untuk melihatnya di peta.", "There is an analysis result. Pick a board to see it on the map.");
        }
        else if (highlight == null || !highlight.HasAny)
        {
            text = Tr("Ada hasil analisa, tapi tidak ada yang jatuh ke peta papan ini.", "There is a result, but none of it maps onto this board's map.");
        }
        else
        {
            text = Tr("Tersangka: ", "Suspect: ") + highlight.Tersangka + Tr(" stasiun", " stations") + "\n" + Tr("Imbas: ", "Knock-on: ") + highlight.Imbas + " · " + Tr("Terbukti: ", "Proven: ") + highlight.Terbukti;
            // Pertama is a 1-based station number, and 0 or an out-of-range value omits the start
            // line. Example: Pertama 4 shows Stasiun[3] with its label and stage.
            if (highlight.Pertama > 0 && mapResult != null && highlight.Pertama <= mapResult.Stasiun.Count)
            {
                PetaBoot.Stasiun first = mapResult.Stasiun[highlight.Pertama - 1];
                text = text + "\n" + Tr("Mulai dari ", "Start at ") + "#" + first.No + " " + first.Label + " (" + Tr("tahap ", "stage ") + first.Tahap + ")";
            }
            if (highlight.TanpaKawat.Count > 0)
            {
                text = text + "\n" + Tr("Belum ketemu kawatnya di papan ini: ", "No wire for it on this board yet: ") + string.Join(", ", highlight.TanpaKawat) + Tr(" (tahapnya disorot)", " (its stage is highlighted)");
            }
            string stop = "";
            // The first Suspect entry in the ladder names where the boot ladder stops.
            for (int n = 0; n < highlight.Tangga.Length; n++)
            {
                if (highlight.Tangga[n] == BlockState.Suspect)
                {
                    stop = PetaBoot.LabelTangga(n);
                    break;
                }
            }
            if (stop.Length > 0)
                text = text + "\n" + Tr("Tangga boot berhenti di ", "Boot ladder stops at ") + stop;
        }
        if (!string.IsNullOrEmpty(state.Catatan))
            text = text + "\n" + state.Catatan;
        resultLabel.Text = text;
    }

    private void OnResetClicked(object sender, EventArgs e)
    {
        try
        {
            HasilAnalisa.Kosongkan();
        }
        catch (System.Exception)
        {
        }
    }

    #endregion

    #region Current Wave (ScopePage)

    private static CurrentScopePage GetScopePage()
    {
        // Resolves the scope page from the app's service provider. Returns null while the services
        // are not ready.
        IServiceProvider services = App.Services;
        if (services != null)
            return services.GetService(typeof(CurrentScopePage)) as CurrentScopePage;
        return null;
    }

    /// <summary>Pasang panel samping Current Wave di pane kiri dan mulai scope.</summary>
    private void AttachWave()
    {
        try
        {
            // Without borrowed scope content, the left pane shows a retry hint and the scope is
            // not started.
            if (!TakeScopeContent())
            {
                waveHost.Content = HintLabel(Tr("Current Wave belum siap. Buka form ini sekali lagi.", "Current Wave is not ready. Open this form again."));
                return;
            }
            if (scopeSidePanel != null && waveHost.Content != scopeSidePanel)
                waveHost.Content = scopeSidePanel;
            StartScope();
            RefreshModeButtons();
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>Ambil isi ScopePage (dan panel kanannya) supaya bisa dipasang di halaman ini.</summary>
    private bool TakeScopeContent()
    {
        // Content already held means there is nothing more to do, so repeated calls borrow it only
        // once.
        if (scopeContent != null)
            return true;

        CurrentScopePage scopePage = GetScopePage();
        if (scopePage == null)
            return false;
        IServiceProvider serviceProvider = App.Services;
        // The block diagram and rail pages first get their SerahkanWaveKeScope and
        // SerahkanKalauMemegangWave calls, matching this page's own SerahkanWaveKeScope, because
        // one view cannot sit in two parents.
        BlockDiagramWebPage blockDiagramWebPage = serviceProvider == null ? null : serviceProvider.GetService(typeof(BlockDiagramWebPage)) as BlockDiagramWebPage;
        if (blockDiagramWebPage != null)
        {
            blockDiagramWebPage.SerahkanWaveKeScope();
        }
        PohonRailPage.SerahkanKalauMemegangWave();
        // Content parked by the shell is preferred. Otherwise the scope page's own content is
        // taken and that page is left empty.
        View borrowed = AppShell.PinjamIsiScope();
        if (borrowed == null && scopePage.Content == null)
            return false;
        scopeSidePanel = scopePage.LepasPanelKanan();
        if (borrowed != null)
            scopeContent = borrowed;
        else
        {
            scopeContent = scopePage.Content;
            scopePage.Content = null;
        }

        return true;
    }

    /// <summary>Kembalikan isi ScopePage ke tempatnya.</summary>
    private void ReturnScopeContent()
    {
        if (scopeContent == null)
            return;
        CurrentScopePage scopePage = GetScopePage();
        if (scopePage == null)
            return;
        // Fields are cleared first, so a failure below never leaves this page believing it still
        // holds the wave.
        View panel = scopeContent;
        scopeContent = null;
        scopeSidePanel = null;
        // The popup may be hosting the view, so the view is released from the popup before being
        // handed back.
        if (wavePopup != null)
        {
            wavePopup.Keluarkan(panel);
            wavePopup.IsVisible = false;
        }
        // The map and board come back because the popup no longer covers them.
        mapWeb.IsVisible = true;
        ResumeBoard();
        waveHost.Content = HintLabel(Tr("Current Wave dipasang waktu form ini dibuka.", "Current Wave is attached when this form opens."));
        // The shell takes the view back when it can. Otherwise the view is reattached to the scope
        // page, and the side panel is restored in either case.
        if (!AppShell.PulangkanIsiScope(panel))
            scopePage.Content = panel;

        scopePage.PasangPanelKanan();
    }

    public void SerahkanWaveKeScope()
    {
        try { ReturnScopeContent(); } catch (System.Exception) { }
    }

    private void StartScope()
    {
        CurrentScopePage scopePage = GetScopePage();
        if (scopePage != null)
        {
            scopePage.MulaiTampil();
        }
        try
        {
            IServiceProvider serviceProvider = App.Services;
            ProbeService probe = serviceProvider == null ? null : serviceProvider.GetService(typeof(ProbeService)) as ProbeService;
            if (probe != null)
            {
                AppShell.KirimUiTab(probe, 1);
            }
        }
        catch (System.Exception)
        {
        }
    }

    private static void StopScope()
    {
        try
        {
            CurrentScopePage scopePage = GetScopePage();
            if (scopePage != null)
            {
                scopePage.SelesaiTampil();
            }
        }
        catch (System.Exception)
        {
        }
    }

    private void OnShowWaveClicked(object sender, EventArgs e)
    {
        try
        {
            // A second click on the button closes the popup.
            if (wavePopup != null && wavePopup.IsVisible)
            {
                wavePopup.Tutup();
                return;
            }
            if (!TakeScopeContent())
                return;
            // If the side panel is not hosted yet, it is placed and the scope started here as
            // well.
            if (scopeSidePanel != null && waveHost.Content != scopeSidePanel)
            {
                waveHost.Content = scopeSidePanel;
                StartScope();
            }
            // The popup is created once over bodyGrid at column 2, row 0. Its close handler brings
            // back the map and the board.
            if (wavePopup == null)
            {
                wavePopup = new JendelaInspeksi(bodyGrid, "", Array.Empty<(string, View)>());
                wavePopup.Pasang(2, 0);
                wavePopup.Ditutup += (_, _) =>
                {
                    mapWeb.IsVisible = true;
                    ResumeBoard();
                };
            }
            wavePopup.Ganti("CURRENT WAVE ANALYSIS", scopeContent);
            // The map is hidden and the board suspended while the wave is shown.
            mapWeb.IsVisible = false;
            SuspendBoard();
        }
        catch (System.Exception)
        {
        }
    }

    #endregion

    #region IJedaSiap — diteruskan ke panel alat yang terpasang

    public bool JedaSiap()
    {
        // With no instrument attached, this reports ready.
        var jendela = instrumentPage as IJedaSiap;
        return jendela == null || jendela.JedaSiap();
    }

    public string JedaMenunggu()
    {
        var jendela = instrumentPage as IJedaSiap;
        if (jendela != null) return jendela.JedaMenunggu();
        return "";
    }

    /// <summary>
    /// With no instrument attached, no period is demanded and 0 is returned.
    /// </summary>
    public int PeriodeDituntutUs()
    {
        var jendela = instrumentPage as IJedaSiap;
        if (jendela != null) return jendela.PeriodeDituntutUs();
        return 0;
    }

    public bool TegakkanKonfigurasi()
    {
        var jendela = instrumentPage as IJedaSiap;
        // With no instrument attached, this reports false.
        return jendela != null && jendela.TegakkanKonfigurasi();
    }

    #endregion

    #region Alat ukur di boardview (diode / volt meter)

    /// <summary>Boardview minta alat: alat yang sama menutupnya, alat lain menggantinya.</summary>
    private void RequestInstrument(bool diode)
    {
        try
        {
            // Asking for the tool already attached detaches it. Asking for the other tool swaps it
            // in.
            ContentPage target = diode ? diodePage : voltPage;
            bool same = instrumentPage != null && instrumentPage == target;
            DetachInstrument();
            if (!same)
            {
                AttachInstrument(diode);
            }
        }
        catch (System.Exception) { }
    }

    private void AttachInstrument(bool diode)
    {
        IServiceProvider services = App.Services;
        // Needs the services and a boardview to host the tool.
        if (services == null || boardView == null)
        {
            return;
        }
        PilihanSolusi.Lepas();
        // The selected station's net is published first, so the shared net set already holds it
        // when the tool page appears.
        PublishNetSet();
        // Each tool page is created once through dependency injection and then reused.
        if (diode && diodePage == null)
        {
            diodePage = Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<PasiveMethodPage>(services);
        }
        if (!diode && voltPage == null)
        {
            voltPage = Microsoft.Extensions.DependencyInjection.ActivatorUtilities.CreateInstance<ActiveMethodPage>(services);
        }
        ContentPage target = diode ? diodePage : voltPage;
        // Closes the wave popup, pauses the scope and stops boot stage before the tool takes over.
        PrepareInstrument();
        // The page's content is moved into the boardview and the page is left empty.
        // ReleaseInstrumentPage gives the content back.
        instrumentContent = target.Content;
        instrumentPage = target;
        target.Content = null;
        string title = diode ? "DIODE MODE" : "VOLT METER";
        MemoryMeterPage memoryMeterPage = target as MemoryMeterPage;
        // A MemoryMeterPage reports the content height it wants. Other pages get 350.
        double height = memoryMeterPage != null ? memoryMeterPage.TinggiIsiDiinginkan : 350;
        boardView.PasangAlat(title, instrumentContent, height);
        // The page is hosted without navigation, so its appearing calls are raised by hand.
        SendAppearing(target);
        RefreshInstrumentColors();
    }

    private void DetachInstrument()
    {
        if (instrumentPage == null)
            return;
        if (boardView != null)
            boardView.LepasAlat();
        ReleaseInstrumentPage();
    }

    private void HookBoardView(PapanLihat view)
    {
        view.MintaAlat += RequestInstrument;
        view.TutupAlatDiminta += DetachInstrument;
    }

    private void ReleaseInstrumentPage()
    {
        ContentPage page = instrumentPage;
        if (page == null)
            return;
        // instrumentPage is cleared first, so the colour refresh and any re-entry see no tool
        // attached.
        instrumentPage = null;
        SendDisappearing(page);
        if (instrumentContent != null)
        {
            page.Content = instrumentContent;
            instrumentContent = null;
        }
        RestoreScope();
        RefreshInstrumentColors();
    }

    private void RefreshInstrumentColors()
    {
        bool diode = instrumentPage != null && instrumentPage == diodePage;
        bool volt = instrumentPage != null && instrumentPage == voltPage;
        if (boardView != null)
            boardView.WarnaiAlat(diode, volt);
    }

    /// <summary>Alat dan Current Wave tidak jalan bersamaan: scope dihentikan selama alat terpasang.</summary>
    private void PrepareInstrument()
    {
        if (wavePopup != null && wavePopup.IsVisible)
            wavePopup.Tutup();
        // The scope is paused only when it was really shown on an active page. RestoreScope
        // restarts it under the same condition.
        scopeWasShown = scopeContent != null && pageActive;
        if (scopeWasShown)
            StopScope();
        StopBootStage();
    }

    private void RestoreScope()
    {
        if (scopeWasShown && scopeContent != null && pageActive)
            StartScope();
        scopeWasShown = false;
    }

    private static void SendAppearing(ContentPage page)
    {
        if (page == null)
            return;
        try
        {
            page.SendAppearing();
        }
        catch (System.Exception)
        {
        }
        // After SendAppearing, any OnAppearing method found by reflection, public or not, is also
        // invoked directly.
        InvokeLifecycle(page, "OnAppearing");
    }

    private static void SendDisappearing(ContentPage page)
    {
        if (page == null)
            return;
        try
        {
            page.SendDisappearing();
        }
        catch (System.Exception)
        {
        }
        InvokeLifecycle(page, "OnDisappearing");
    }

    private static void InvokeLifecycle(ContentPage page, string methodName)
    {
        try
        {
            // Looks for a parameterless instance method by name across the type hierarchy. A
            // missing method or a failure inside it is ignored.
            MethodInfo method = page.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy, null, Type.EmptyTypes, null);
            if (method != null)
                method.Invoke(page, null);
        }
        catch (System.Exception)
        {
        }
    }

    private PetaBoot.Stasiun SelectedStation()
    {
        // Null when no station is selected or the number is out of range for the current map.
        if (mapResult == null || selectedStation < 1 || selectedStation > mapResult.Stasiun.Count)
            return null;
        return mapResult.Stasiun[selectedStation - 1];
    }

    /// <summary>Kirim net stasiun terpilih ke set net papan yang dibaca alat ukur.</summary>
    private void PublishNetSet()
    {
        var rows = new List<BarisNet>();
        PetaBoot.Stasiun station = SelectedStation();
        if (station != null && !string.IsNullOrEmpty(station.NetAsli))
        {
            var row = new BarisNet();
            row.Nama = station.NetAsli;
            row.Komponen = station.Tp ?? "";
            row.Dioda = station.Dioda ?? "";
            // A station value of var leaves the voltage empty, and a null value also gives empty
            // text.
            row.Volt = station.Nilai == "var" ? "" : station.Nilai ?? "";
            row.JumlahPad = PadCount(station.NetAsli);
            // The row colour is the first net colour in #RRGGBB form, for example #FF8000 from red
            // 1, green 0.5 and blue 0.
            row.Warna = "#" + ToHex(BoardDrawable.WarnaNet(0));
            rows.Add(row);
        }
        // Brand and type come from the key split at its first slash, and a key without one gives
        // both empty. Example: A/B-1 gives A and B-1.
        int slash = openBoardKey.IndexOf('/');
        string brand = slash > 0 ? openBoardKey.Substring(0, slash) : "";
        string type = slash > 0 ? openBoardKey.Substring(slash + 1) : "";
        SetNetPapan.Pasang(boardData != null ? boardData.Name : "", brand, type, "", rows);
        PilihanSolusi.PasangMode(2);
    }

    private void SyncNetSet()
    {
        // Republishes only when the first published row's net, or the published brand or type,
        // differs from the current selection.
        BarisNet first = SetNetPapan.Di(0);
        PetaBoot.Stasiun station = SelectedStation();
        string selectedNet = station != null ? station.NetAsli ?? "" : "";
        string publishedNet = first == null ? "" : first.Nama;
        int slash = openBoardKey.IndexOf('/');
        string brand = slash > 0 ? openBoardKey.Substring(0, slash) : "";
        string type = slash > 0 ? openBoardKey.Substring(slash + 1) : "";
        if (string.Equals(selectedNet, publishedNet, StringComparison.OrdinalIgnoreCase) && SetNetPapan.Merek == brand && SetNetPapan.Tipe == type)
            return;
        PublishNetSet();
    }

    private int PadCount(string net)
    {
        // Looks the net up by name ignoring case. No board data, an empty name or no match gives
        // 0.
        if (boardData == null || string.IsNullOrEmpty(net))
            return 0;
        foreach (KeyValuePair<int, NetInfo> pair in boardData.Nets)
        {
            if (string.Equals(pair.Value.Name, net, StringComparison.OrdinalIgnoreCase))
                return pair.Value.Pads.Count;
        }
        return 0;
    }

    private static string ToHex(Color color)
    {
        // Uses the same rounding as ToWinColor. A null colour gives white.
        if (color == null)
            return "FFFFFF";
        return ((int)System.Math.Round((double)(color.Red * 255f))).ToString("X2") + ((int)System.Math.Round((double)(color.Green * 255f))).ToString("X2") + ((int)System.Math.Round((double)(color.Blue * 255f))).ToString("X2");
    }

    #endregion

    #region Mode panel: Wave Analyst / Boot Stage

    private void SetMode(int mode)
    {
        // Switching mode swaps the boot stage view in or out. The buttons refresh even when the
        // mode is unchanged.
        if (mode != panelMode)
        {
            panelMode = mode;
            if (mode == MODE_BOOT_STAGE)
            {
                // Boot stage mode closes the wave popup first.
                if (wavePopup != null && wavePopup.IsVisible)
                    wavePopup.Tutup();
                ShowBootStage();
            }
            else
            {
                HideBootStage();
            }
        }
        RefreshModeButtons();
    }

    private void RefreshModeButtons()
    {
        // In boot stage mode the wave host and the Show Current Wave button are hidden.
        bool bootStage = panelMode == MODE_BOOT_STAGE;
        waveHost.IsVisible = !bootStage;
        bootStageHost.IsVisible = bootStage;
        showWaveButton.IsVisible = !bootStage;
        waveAnalystButton.BackgroundColor = bootStage ? Theme.Current.Control : Theme.Current.AccentSurface;
        waveAnalystButton.TextColor = bootStage ? Theme.Current.TextSecondary : Theme.Current.Accent;
        bootStageButton.BackgroundColor = bootStage ? Theme.Current.AccentSurface : Theme.Current.Control;
        bootStageButton.TextColor = bootStage ? Theme.Current.Accent : Theme.Current.TextSecondary;
    }

    private void ShowBootStage()
    {
        try
        {
            // The boot stage view is resolved from the services once and kept.
            if (bootStageView == null)
            {
                IServiceProvider services = App.Services;
                bootStageView = services == null ? null : services.GetService(typeof(ServiceModeLiveView)) as View;
            }
            if (bootStageView == null)
            {
                bootStageHost.Content = HintLabel(Tr("Boot Stage Monitoring belum siap.", "Boot Stage Monitoring is not ready."));
                return;
            }
            if (bootStageHost.Content == bootStageView)
                return;
            // The view may still sit in another page or host, so it is released there before being
            // placed here.
            AppShell.LepasIsiRel(bootStageView);
            Detach(bootStageView);
            bootStageHost.Content = bootStageView;
        }
        catch (System.Exception)
        {
        }
    }

    private void HideBootStage()
    {
        if (bootStageView == null || bootStageHost.Content != bootStageView)
            return;
        // Stopping runs before the view leaves this host, because StopBootStage acts only while
        // the view is hosted here.
        StopBootStage();
        bootStageHost.Content = null;
    }

    private void StopBootStage()
    {
        if (bootStageView == null || bootStageHost.Content != bootStageView)
            return;
        try
        {
            // Only a view model of type ServiceModeLiveViewModel is asked to stop.
            if (bootStageView.BindingContext is ServiceModeLiveViewModel viewModel)
                viewModel.HentikanDariLuar();
        }
        catch (System.Exception)
        {
        }
    }

    /// <summary>Lepas view dari induknya, apa pun jenis induknya.</summary>
    private static void Detach(View view)
    {
        // Single-content parents are tried first, then a general layout. Any other kind of parent
        // leaves the view attached.
        Element parent = view.Parent;
        if (parent == null)
            return;
        if (parent is ContentView contentView && contentView.Content == view)
        {
            contentView.Content = null;
            return;
        }
        if (parent is Border border && border.Content == view)
        {
            border.Content = null;
            return;
        }
        if (parent is ScrollView scrollView && scrollView.Content == view)
        {
            scrollView.Content = null;
            return;
        }
        if (parent is Layout layout)
            layout.Remove(view);
    }

    private void OnWaveAnalystClicked(object sender, EventArgs e)
    {
        SetMode(0);
    }

    private void OnBootStageClicked(object sender, EventArgs e)
    {
        SetMode(MODE_BOOT_STAGE);
    }

    #endregion

    #region Pane kanan: pegangan, boardview tertempel & jendela sendiri

    private void BuildBoardColumns()
    {
        // Column 3 holds the board handles and column 4 the board host, which starts at zero
        // width.
        bodyGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(30)));
        boardColumn = new ColumnDefinition(new GridLength(0));
        bodyGrid.ColumnDefinitions.Add(boardColumn);
        boardHandles = BuildBoardHandles();
        boardHandles.IsVisible = false;
        bodyGrid.Add(boardHandles, 3, 0);
        boardHost = new ContentView { IsVisible = false, BackgroundColor = Theme.Current.PlotBg };
        bodyGrid.Add(boardHost, 4, 0);
        RefreshHandles();
    }

    private View BuildBoardHandles()
    {
        boardHandle = HandlePanel.Buat("Board View", false, true, () => ToggleBoardHandle(), out boardHandleTab, "list", 126);
        schematicHandle = HandlePanel.Buat("Schematic", false, true, () => ToggleSchematicHandle(), out schematicHandleTab, "schematic", 126);
        // The schematic handle is hidden until RefreshHandles finds a schematic.
        schematicHandle.IsVisible = false;
        var stack = new VerticalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center };
        stack.Add(boardHandle);
        stack.Add(schematicHandle);
        var grid = new Grid { BackgroundColor = Theme.Current.Surface };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        grid.Add(BuildUndockButton(), 0, 0);
        grid.Add(stack, 0, 1);
        return grid;
    }

    private View BuildUndockButton()
    {
        undockIcon = new Label { Text = "\uF35A", FontFamily = "FluentUI", FontSize = 18, HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center };
        undockButton = new Border
        {
            WidthRequest = 28,
            HeightRequest = 28,
            Margin = new Thickness(0, 6, 0, 0),
            Padding = new Thickness(0),
            HorizontalOptions = LayoutOptions.Center,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(6) },
            Content = undockIcon,
        };
        ToolTipProperties.SetText(undockButton, Tr("Multi Monitor — lepas boardview ke jendela tersendiri, bisa ke monitor kedua. Klik lagi untuk menempelkannya.", "Multi Monitor — undock the boardview into its own window, ready for a second monitor. Click again to dock it back."));
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) => ToggleUndock();
        undockButton.GestureRecognizers.Add(tap);
        RefreshUndockButton();
        return undockButton;
    }

    private void RefreshUndockButton()
    {
        if (undockButton == null)
            return;
        bool on = boardUndocked;
        undockButton.Stroke = new SolidColorBrush(on ? Theme.Current.Accent : Theme.Current.SurfaceStroke);
        undockButton.BackgroundColor = on ? Theme.Current.Selected : Theme.Current.Control;
        if (undockIcon != null)
            undockIcon.TextColor = on ? Theme.Current.AccentText : Theme.Current.TextSecondary;
    }

    private void RefreshHandles()
    {
        // Handles appear only while a tab is open. With the board in its own window, both handles
        // hide and only the undock button remains.
        bool hasBoard = openBoards.Count > 0;
        if (boardHandles != null)
            boardHandles.IsVisible = hasBoard;
        bool hasSchematic = schematicTab != null && schematicTab.IsVisible;
        if (boardHandle != null)
            boardHandle.IsVisible = !boardUndocked;
        if (schematicHandle != null)
            schematicHandle.IsVisible = hasSchematic && !boardUndocked;
        // The board handle is lit when the docked pane shows the boardview, and the schematic
        // handle when it shows the schematic.
        if (boardHandleTab != null)
            boardHandleTab.On = boardDocked && !schematicShown && !boardUndocked;
        if (schematicHandleTab != null)
            schematicHandleTab.On = boardDocked && schematicShown && !boardUndocked;
        RefreshUndockButton();
    }

    private void ToggleBoardHandle()
    {
        if (boardUndocked)
            return;
        // Clicking the handle of what is already shown hides the docked pane. Otherwise the pane
        // docks and switches to the boardview.
        if (boardDocked && !schematicShown)
        {
            HideDockedBoard();
            return;
        }
        DockBoardView();
        if (schematicShown)
            SelectSchematic(false);
    }

    private void ToggleSchematicHandle()
    {
        if (boardUndocked)
            return;
        // Clicking the schematic handle while the schematic is shown hides the pane. Otherwise the
        // pane docks and switches to the schematic.
        if (boardDocked && schematicShown)
        {
            HideDockedBoard();
            return;
        }
        DockBoardView();
        SelectSchematic(true);
    }

    /// <summary>Isi pane papan: tab, boardview, papan multilayer dan skema di sel yang sama.</summary>
    private Grid BuildBoardContent(out PapanLihat view, bool showTabs)
    {
        // Builds a fresh boardview, multilayer view and schematic view for one host and makes them
        // the page's current views. All three share row 1, and visibility decides which one shows.
        // Schematic state is reset because the schematic view is new.
        view = new PapanLihat();
        HookBoardView(view);
        SkemaLihat schematic = new SkemaLihat { IsVisible = false };
        schematic.KataDipilih += OnSchematicWordPicked;
        schematicView = schematic;
        schematicShown = false;
        schematicWanted = false;
        Grid grid = new Grid { BackgroundColor = Theme.Current.PlotBg };
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        View tabs = BuildViewTabs();
        tabs.IsVisible = showTabs;
        grid.Add(tabs, 0, 0);
        grid.Add(view, 0, 1);
        grid.Add(BuildMultilayerView(), 0, 1);
        grid.Add(schematic, 0, 1);
        return grid;
    }

    private void DockBoardView()
    {
        if (boardHost == null)
            return;
        // Content is built once for the dock host and kept while docked, so reopening only widens
        // the column again.
        if (boardView == null || boardHost.Content == null)
        {
            Grid content = BuildBoardContent(out PapanLihat view, false);
            boardView = view;
            boardHost.Content = content;
        }
        if (boardColumn != null)
            boardColumn.Width = new GridLength(LEBAR_PANE_PAPAN);
        boardHost.IsVisible = true;
        boardDocked = true;
        if (boardView != null)
            boardView.Jeda = false;
        UpdateBoardWindowTitle();
        RefreshBoardButton();
        LoadBoardData();
        RefreshSchematicTab();
        RefreshHandles();
    }

    private void CloseBoardPane()
    {
        // An undocked board loses its window and views, and boardWindow is cleared first, as in
        // CloseBoardView. A docked board is only hidden.
        if (boardUndocked)
        {
            Window window = boardWindow;
            boardWindow = null;
            boardUndocked = false;
            DetachInstrument();
            if (boardView != null)
                boardView.Berhenti();
            DisposeSchematic();
            ResetMultilayer();
            boardView = null;
            if (window != null && Application.Current != null)
                Application.Current.CloseWindow(window);
        }
        else
        {
            HideDockedBoard();
        }
        RefreshHandles();
    }

    private void HideDockedBoard()
    {
        DetachInstrument();
        if (boardColumn != null)
            boardColumn.Width = new GridLength(0);
        if (boardHost != null)
            boardHost.IsVisible = false;
        boardDocked = false;
        boardSuspended = false;
        if (boardView != null)
            boardView.Jeda = true;
        RefreshBoardButton();
        RefreshHandles();
    }

    /// <summary>Pindahkan boardview antara pane kanan dan jendela sendiri.</summary>
    private void ToggleUndock()
    {
        try
        {
            if (boardUndocked)
            {
                // Going back to docked tears down the window's views first. DockBoardView then
                // builds new docked content.
                Window window = boardWindow;
                boardWindow = null;
                boardUndocked = false;
                DetachInstrument();
                if (boardView != null)
                    boardView.Berhenti();
                DisposeSchematic();
                ResetMultilayer();
                boardView = null;
                if (window != null && Application.Current != null)
                    Application.Current.CloseWindow(window);
                DockBoardView();
            }
            else
            {
                // Undocking discards the docked content, since each host gets its own views, and
                // then opens the window.
                DetachInstrument();
                if (boardView != null)
                    boardView.Berhenti();
                DisposeSchematic();
                ResetMultilayer();
                boardView = null;
                if (boardHost != null)
                    boardHost.Content = null;
                if (boardColumn != null)
                    boardColumn.Width = new GridLength(0);
                if (boardHost != null)
                    boardHost.IsVisible = false;
                boardDocked = false;
                boardUndocked = true;
                OpenBoardWindow();
            }
        }
        catch (System.Exception)
        {
        }
        RefreshUndockButton();
        RefreshHandles();
    }

    private void OpenBoardWindow()
    {
        Application app = Application.Current;
        if (app == null)
            return;
        // The window gets its own content with the view tabs shown. In the docked pane they stay
        // hidden.
        Grid content = BuildBoardContent(out PapanLihat view, true);
        var page = new ContentPage { Content = content, Padding = new Thickness(0), BackgroundColor = Theme.Current.PlotBg };
        var window = new Window(page)
        {
            Title = BoardWindowTitle(),
            Width = ReadSize(KunciLebarPapan, 760),
            Height = ReadSize(KunciTinggiPapan, 560),
        };
        window.HandlerChanged += (_, _) => ConfigureBoardWindow(window);
        window.Destroying += (_, _) =>
        {
            SaveSize(window);
            // Only the current board window cleans up. A window already replaced, or closed
            // through CloseBoardView, finds boardWindow changed and only saves its size.
            if (boardWindow != window)
                return;
            DetachInstrument();
            DisposeSchematic();
            if (boardView != null)
                boardView.Berhenti();
            boardSuspended = false;
            pendingComponent = "";
            boardWindow = null;
            boardView = null;
            boardUndocked = false;
            ResetMultilayer();
            RefreshBoardButton();
            RefreshUndockButton();
            RefreshHandles();
        };
        // The window and view become current before the board data and schematic are loaded into
        // them.
        boardWindow = window;
        boardView = view;
        app.OpenWindow(window);
        UpdateBoardWindowTitle();
        RefreshBoardButton();
        LoadBoardData();
        RefreshSchematicTab();
        RefreshUndockButton();
        RefreshHandles();
    }

    #endregion

    #region Multilayer

    /// <summary>Tanya varian boardview: null kalau dibatalkan, "" untuk boardview 2 layer.</summary>
    private async Task<string> AskVariantAsync(string brand, string type)
    {
        // No multilayer variants means the 2-layer boardview, returned as "" without a prompt.
        IList<string> layers = KatalogPapan.Multilayer(brand, type);
        if (layers == null || layers.Count == 0)
            return "";
        string twoLayer = Tr("Boardview 2 Layer", "2 Layer Boardview");
        string cancel = Tr("Batal", "Cancel");
        var options = new List<string>();
        // The 2-layer entry is offered only when KatalogPapan.SamakanTipe returns a non-empty
        // result for the type.
        if (KatalogPapan.SamakanTipe(brand, type).Length > 0)
            options.Add(twoLayer);
        for (int n = 0; n < layers.Count; n++)
            options.Add(layers[n]);
        // A single option is chosen without asking.
        if (options.Count == 1)
            return options[0] == twoLayer ? "" : options[0];
        if (variantPromptOpen)
            return null;
        variantPromptOpen = true;
        string choice;
        try
        {
            choice = await DisplayActionSheet(type, cancel, null, options.ToArray());
        }
        finally
        {
            variantPromptOpen = false;
        }
        // Cancel and an empty result both give null. The 2-layer label maps back to "".
        if (string.IsNullOrEmpty(choice) || choice == cancel)
            return null;
        return choice == twoLayer ? "" : choice;
    }

    private async void ChangeVariant(BoardItem board)
    {
        if (board == null)
            return;
        string variant = await AskVariantAsync(board.Brand, board.Type);
        // The prompt is awaited, so the board may have closed meanwhile. An unchanged variant does
        // nothing.
        if (variant == null || !openBoards.Contains(board))
            return;
        if (string.Equals(board.Variant, variant, StringComparison.OrdinalIgnoreCase))
            return;
        board.Variant = variant;
        // A non-active board is selected and loads with its new variant. The active board reloads
        // its board data or opens the boardview.
        if (board != activeBoard)
        {
            SelectBoard(board);
            return;
        }
        if (IsBoardOpen())
            LoadBoardData();
        else
            AutoOpenBoardView();
    }

    private MultilayerView BuildMultilayerView()
    {
        MultilayerView view = new MultilayerView { IsVisible = false };
        view.SetPanel(false, false, 0, true);
        view.TampilkanHandleInfo(false);
        multilayerView = view;
        multilayerKey = "";
        return view;
    }

    private async void LoadMultilayer()
    {
        MultilayerView view = multilayerView;
        BoardItem board = activeBoard;
        if (view == null || board == null || board.Variant.Length == 0)
            return;
        // The 2-layer view is emptied while the multilayer view takes over the cell.
        if (boardView != null)
            boardView.Pasang(null, "");
        view.IsVisible = true;
        // Keyed by brand and variant. A board already opened in this view only reapplies the
        // selection.
        string key = board.Brand + "|" + board.Variant;
        if (string.Equals(multilayerKey, key, StringComparison.OrdinalIgnoreCase))
        {
            ApplyMultilayerSelection();
            return;
        }
        int token = ++multilayerToken;
        bool opened;
        try
        {
            // The package is downloaded only when the board has none or it was fetched for another
            // variant. CachedVariant records which variant it belongs to.
            if (board.Package == null || !string.Equals(board.CachedVariant, board.Variant, StringComparison.OrdinalIgnoreCase))
            {
                PaketPapan package = await MlPaket.AmbilPaketAsync(view, board.Brand, board.Variant);
                if (package == null)
                    return;
                // After each await, the token, the view and the active board are checked, so a
                // switch or reset during the download discards the result.
                if (token != multilayerToken || multilayerView != view || activeBoard != board)
                    return;
                board.Package = package;
                board.CachedVariant = board.Variant;
            }
            opened = await MlPaket.BukaDariPaketAsync(view, board.Brand, board.Variant, board.Package);
        }
        catch (System.Exception)
        {
            return;
        }
        if (token != multilayerToken || multilayerView != view || activeBoard != board)
            return;
        // A failed open leaves multilayerKey unchanged, so the next call does not treat the view
        // as ready and tries again.
        if (!opened || !view.AdaPapan)
            return;
        multilayerKey = key;
        view.Kabar("");
        ApplyMultilayerSelection();
    }

    private void ApplyMultilayerSelection()
    {
        if (selectedStation > 0)
            HighlightStation(selectedStation);
        ApplyPendingComponent();
    }

    private void RefreshMultilayerMode()
    {
        bool ml = ModeMl;
        if (multilayerView != null)
            multilayerView.IsVisible = ml;
        if (boardView != null)
            boardView.Tertutup = ml || IsSchematicShown();
        UpdateBoardWindowTitle();
    }

    private bool IsSchematicShown()
    {
        return schematicShown;
    }

    private bool MultilayerReady()
    {
        return multilayerView != null && multilayerKey.Length > 0;
    }

    private void HighlightMultilayerNets(IList<string> nets)
    {
        // Requires an opened multilayer board and an open board pane. Empty net names are skipped,
        // and each remaining net is passed with a null colour.
        if (!MultilayerReady() || !IsBoardOpen() || nets == null || nets.Count == 0)
            return;
        var picks = new List<(string, Color)>();
        for (int n = 0; n < nets.Count; n++)
        {
            if (!string.IsNullOrEmpty(nets[n]))
                picks.Add((nets[n], null));
        }
        if (picks.Count > 0)
            multilayerView.PilihNetBanyak(picks);
    }

    /// <summary>
    /// Drops the view reference and bumps the token, so a LoadMultilayer still running sees a
    /// different token and stops.
    /// </summary>
    private void ResetMultilayer()
    {
        multilayerView = null;
        multilayerKey = "";
        multilayerToken++;
    }

    #endregion

    /// <summary>Satu papan yang dibuka sebagai tab.</summary>
    private sealed class BoardItem
    {
        /// <summary>
        /// Package and CachedVariant hold the multilayer package and the variant it was fetched
        /// for. Bundle holds the 2-layer package from LoadBoard.
        /// </summary>
        public PaketPapan Package;
        public BerkasPmic.BoardDocument PmicFile;
        public PetaBoot.Hasil MapResult;
        /// <summary>
        /// Map results cached per tab. A non-null PageHtml lets SelectBoard show the board through
        /// ShowBoard without reloading.
        /// </summary>
        public string PageHtml;
        public PaketPapan Bundle;
        public BoardData Data;
        /// <summary>
        /// StationNo and Viewport are saved when the tab is left and restored by ShowBoard.
        /// </summary>
        public int StationNo;
        public string Brand = "";
        public string Type = "";
        /// <summary>
        /// Key is brand/type and is compared ignoring case. Variant is empty for the 2-layer
        /// boardview.
        /// </summary>
        public string Key = "";
        public string Variant = "";
        public string CachedVariant = "";
        public string Viewport = "";
    }
}
