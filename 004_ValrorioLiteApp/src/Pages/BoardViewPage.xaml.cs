/*
 * Shows the board on a canvas with a floating, draggable panel that hosts one of two tool pages at
 * a time. Tool pages are built on first use from the app's service provider, cached in toolPages,
 * and reused. Activating a tool moves that page's Content into a scaled host view, and
 * deactivating moves it back. Waking and sleeping a tool sends the appearing or disappearing event
 * and may also call the page's non-public OnAppearing or OnDisappearing through reflection,
 * depending on whether its private "timer" field is running. While a tool is shown, a one-second
 * timer refreshes the panel title, and the IJedaSiap members forward to the active tool page.
 */
using Valrorio.App.Services;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Multilayer;
using Valrorio.Lite.App.Services;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Valrorio.Lite.App;
using BoardData = Valrorio.Lite.App.BoardViewer.BoardData;

namespace Valrorio.Lite.App.Pages;

/// <summary>
/// Papan + peralatan di kotak mengambang: tepat satu dipasang di setiap waktu dan hanya
/// dinyalakan saat terlihat.
/// </summary>
public partial class BoardViewPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    /// <summary>
    /// Imported from the Windows user32 library; the high bit of the returned short is set while
    /// the given virtual key is held down.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int keyCode);

    private BoardData? boardData;
    private bool isBoardReady;
    private double lastPanTotalX, lastPanTotalY;
    private bool isRedrawQueued;

    // ADC & alat ukur: kotak mengambang berisi salah satu dari keduanya bergiliran, ditarik lewat kepala,
    // diskalakan seragam.
    private const double BoardScale = 0.72;
    private const double ContentWidth = 480;       // virtual, sebelum skala
    private const double DefaultPageHeight = 350;
    private const double PreviewWidth = ContentWidth * BoardScale;  // 345,6
    private const double PreviewHeight = 284;
    private View? parkedContent;          // wajah yang terpasang, dilepas kembali ke halamannya
    private Border? panTarget;
    private Label? statusLabel;
    private ContentView? pageHost;   // tempat menyelipkan alat
    private Grid? clipGrid;
    private double panOffsetX, panOffsetY;
    private IDispatcherTimer? refreshTimer;
    private const double ZoomFactor = 1.3924;
    private bool isWheelHandlerAttached;
    private double dragStartWidth;
    private bool isNoticePending;
    private const double MaxDrawWidth = 800;
    private bool isHelpTabShown;
    private KnowledgeTab? knowledgeTab;
    private bool isWidthDragged;
    /// <summary>
    /// Equal to BoardScale, so the scaled host content (480 × 0.72 = 345.6 wide) exactly fills the
    /// clip grid, whose width is PreviewWidth.
    /// </summary>
    private const double PreviewScale = BoardScale;
    private bool isPreviewVisible;
    private const double PanelHeight = 120;
    private const int FrameIntervalMs = 33;   // ~30 Hz
    private IDispatcherTimer? animationTimer;
    private bool isAnimating;
    private Window? hostWindow;
    private ImageEditorPage? imageEditor;
    private bool ctrlDown;
    private ComponentInfo? selectedComponent;
    private bool isComponentHighlighted, areDragHandlersAttached;
    private const string BackgroundAssetKey = "boardview.latar";
    private const string NetSetKey = "VALRORIO-PRO-NETSET";
    private const int TabCount = 2;
    private bool isNetSelectionLocked;
    private bool isLockedByNetList;
    private bool isOnScreen;
    private bool isSyncing;
    private bool isTracking;
    private bool isLayoutDirty;
    private bool isPanStartPending;
    private IDispatcherTimer? blinkTimer;
    private int pendingIndex;
    private int retryCount;

    private readonly BoardDrawable boardDrawable = new();
    /// <summary>
    /// Index 0 holds the passive tool and index 1 the active tool, matching ToolNames and the order
    /// in which ActivateTool creates them.
    /// </summary>
    private readonly ContentPage?[] toolPages = new ContentPage?[ToolNames.Length];  // dibuat pada pemakaian pertama alat
    /// <summary>
    /// -1 means no tool is shown, and every reader checks for it before indexing toolPages.
    /// </summary>
    private int activeToolIndex = -1;
    private string lastNetText = "";
    private string lastStatus = "";
    private string schematicBrand = "";
    private string schematicType = "";
    private bool isAutoFit = true;
    private string searchText = "";
    private readonly Dictionary<NetInfo, (NetInfo, int)> netPairs = new();
    private string boardHash = "";
    private List<HistoryEntry> netHistory = new();
    private readonly Dictionary<string, BarisNet> lineByName = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ComponentInfo> componentByName = new(StringComparer.Ordinal);
    private int hoverIndex = -1;
    private string hoverText = "";

    public Grid GridAkar => boardGrid;

    /// <summary>
    /// Coalesces repeated requests into one dispatched ResetAndInvalidate. The flag is not cleared
    /// here, so the dispatched callback must reset it, or every later call returns early.
    /// </summary>
    private void QueueRedraw()
    {
        if (isRedrawQueued) return;
        isRedrawQueued = true;
        Dispatcher.Dispatch(ResetAndInvalidate);
    }

    public BoardViewPage()
    {
        // Must run first, because every step below uses elements declared in the XAML, such as
        // infoGrid, boardCanvas and pathBorder.
        InitializeComponent();
        InfoNet.TetapDiAtas(infoGrid);   // kotak info net: di atas alat
        boardCanvas.Drawable = boardDrawable;
        CreateHandlePanel();
        boardDrawable.ShowLabels = true; boardDrawable.ShowNetLines = true; boardDrawable.ShowKomponen = true;
        boardDrawable.MintaGambarUlang = Redraw;
        SizeChanged += OnRefreshRequested;
        SubscribeHandlerChanged();
        SubscribeDragHandlers();
        SubscribePointerHandlers();
        SubscribeWebHandlerChanged();
        PilihanPapan.Kini.Berubah += OnBoardPickedAsync;
        // Both borders leave their XAML parent here, and OnDisappearing later passes them to
        // AppShell.LepasIsiRel.
        RemoveFromParent(pathBorder);
        RemoveFromParent(netPanelBorder);
        PilihanSolusi.Berubah += OnDeferredRefresh;
        LoadBackgroundImage();
        UpdateButtonStyle();
        UpdateViewModeButton();
        UpdateRotateButton();
        UpdateXrayButton();
        UpdateToggleButtons();
        UpdateTabStyles();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The active tool keeps its index and its hosted content, and only its timers, the status
        // refresh and the blink effect are stopped.
        isOnScreen = false;
        InfoNet.TutupSemua();   // kotak info net jangan tertinggal saat ganti halaman
        StopRotationTimer();
        AppShell.LepasIsiRel(pathBorder);
        AppShell.LepasIsiRel(netPanelBorder);
        if (activeToolIndex >= 0 && toolPages[activeToolIndex] is { } hal) SleepPage(hal, ToolNames[activeToolIndex]);
        refreshTimer?.Stop();
        StopEffects();
    }

    private void StopEffects()
    {
        blinkTimer?.Stop();
        boardDrawable.PadKedip = null; boardDrawable.KomponenKedip = null;
    }

    /// <summary>
    /// When no tool is active, or the active page does not implement IJedaSiap, these four members
    /// fall back to true, an empty string, 0 and false respectively.
    /// </summary>
    public bool JedaSiap() => !(activeToolIndex >= 0 && toolPages[activeToolIndex] is IJedaSiap js) || js.JedaSiap();

    public string JedaMenunggu() => activeToolIndex >= 0 && toolPages[activeToolIndex] is IJedaSiap js ? js.JedaMenunggu() : "";

    public int PeriodeDituntutUs() => activeToolIndex >= 0 && toolPages[activeToolIndex] is IJedaSiap js ? js.PeriodeDituntutUs() : 0;

    public bool TegakkanKonfigurasi() => activeToolIndex >= 0 && toolPages[activeToolIndex] is IJedaSiap js && js.TegakkanKonfigurasi();

    // ---------- ADC & alat ukur: kotak mengambang berisi salah satu dari keduanya bergiliran -----------

    private void UpdatePreviewHeight(ContentPage hal)
    {
        if (pageHost is null || clipGrid is null || panTarget is null) return;
        // Example: a page other than MemoryMeterPage gets 350, so the clip grid becomes 350 × 0.72
        // = 252 high and the border becomes 252 + 32 = 284, which equals PreviewHeight. The extra
        // 32 is space for the header row above the clip area.
        double t = hal is MemoryMeterPage mm ? mm.TinggiIsiDiinginkan : DefaultPageHeight;
        // An unchanged height returns early, so the three views are not given new requests and are
        // not laid out again.
        if (pageHost.HeightRequest == t) return;
        pageHost.HeightRequest = t;
        clipGrid.HeightRequest = t * BoardScale;
        panTarget.HeightRequest = t * BoardScale + 32;
    }

    private static FieldInfo? FindField(object o, string nama)
    {
        // Walks from the runtime type up through its base types, because GetField with NonPublic
        // does not return private fields that a base class declares. The most-derived match wins,
        // and null means no type in the chain has the field.
        for (Type? t = o.GetType(); t is not null; t = t.BaseType)
            if (t.GetField(nama, BindingFlags.Instance | BindingFlags.NonPublic) is { } f) return f;
        return null;
    }
    private static MethodInfo? FindParameterlessMethod(object o, string nama)
    {
        // Type.EmptyTypes limits the match to an overload that takes no parameters. The search
        // climbs the base chain in the same way as FindField.
        for (Type? t = o.GetType(); t is not null; t = t.BaseType)
            if (t.GetMethod(nama, BindingFlags.Instance | BindingFlags.NonPublic, null,
                Type.EmptyTypes, null) is { } m) return m;
        return null;
    }

    private void WakePage(ContentPage hal, string nama)
    {
        // Errors raised by the appearing event are ignored, so the reflection step below still
        // runs.
        try { hal.SendAppearing(); } catch { }
        try
        {
            // Any state other than "T:jalan", including "T:?" when the page has no timer field,
            // leads to a direct OnAppearing call.
            if (GetTimerState(hal) != "T:jalan")
            {
                var m = FindParameterlessMethod(hal, "OnAppearing");
                if (m is not null) m.Invoke(hal, null);
            }
        }
        catch (System.Exception e)
        {
            // Reflection wraps the target's exception in a TargetInvocationException, so the inner
            // exception is shown when present. The text is cut to 1800 characters, and the alert
            // task is not awaited.
            var detil = e.InnerException is { } ie ? ie.ToString() : e.ToString();
            if (detil.Length > 1800) detil = detil[..1800] + " …";
            _ = DisplayAlert("The tool failed to wake: " + nama, detil, "OK");   // tampilkan penyebabnya
        }
    }

    private void SleepPage(ContentPage hal, string nama)
    {
        try { hal.SendDisappearing(); } catch { }
        try
        {
            // The mirror of WakePage: OnDisappearing is invoked only when the page's timer is
            // still running after the disappearing event.
            if (GetTimerState(hal) == "T:jalan")
            {
                var m = FindParameterlessMethod(hal, "OnDisappearing");
                if (m is not null) m.Invoke(hal, null);
            }
        }
        catch (System.Exception e)
        {
            var detil = e.InnerException is { } ie ? ie.ToString() : e.ToString();
            if (detil.Length > 1800) detil = detil[..1800] + " …";
            _ = DisplayAlert("The tool failed to sleep: " + nama, detil, "OK");
        }
    }

    /// <summary>
    /// Returns one of five codes: "T:?" when there is no timer field, "T:null" when the field does
    /// not hold an IDispatcherTimer, "T:jalan" when it is running, "T:berhenti" when it is stopped,
    /// and "T:!" when reflection throws. Callers compare only against "T:jalan".
    /// </summary>
    private static string GetTimerState(ContentPage hal)
    {
        try
        {
            var f = FindField(hal, "timer");
            if (f is null) return "T:?";
            return f.GetValue(hal) is IDispatcherTimer t ? (t.IsRunning ? "T:jalan" : "T:berhenti") : "T:null";
        }
        catch { return "T:!"; }
    }

    private void RefreshStatusLabel(object? s, EventArgs e)
    {
        // These two refreshes run on every one-second tick, before the early returns that guard
        // only the title update.
        SyncSelectionFromSchematic();
        RefreshResultTexts();
        if (activeToolIndex < 0 || statusLabel is null) return;
        // Skips the update while the label has no native view, for example before the panel is
        // attached or after it is torn down.
        if (statusLabel.Handler is null ||
            statusLabel.Handler.PlatformView is null) return;

        bool adaKoneksi = false;
        // A failed lookup or a missing service counts as not connected, so the title then gains
        // the suffix.
        try
        {
            var j = App.Services?.GetService<ProbeService>();
            adaKoneksi = j?.IsConnected == true;
        }
        catch { }
        string t = ToolNames[activeToolIndex] + (adaKoneksi ? "" : "  ·  NOT CONNECTED");
        if (statusLabel.Text == t) return;
        try { statusLabel.Text = t; }
        catch (System.Exception) { }
    }

    /// <summary>
    /// Called once, lazily, from ActivateTool. The tree is Border, then a two-row Grid holding the
    /// header and clipGrid, then pageHost holding the tool content.
    /// </summary>
    private void BuildPreviewPanel()
    {
        statusLabel = new Label           // judul alat aktif
        {
            Text = "", FontSize = 12, FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 1, TextColor = LabelTextColor,
            VerticalOptions = LayoutOptions.Center
        };

        var close = new Button
        {
            Text = "✕", FontSize = 12, Padding = new Thickness(8, 2),
            MinimumWidthRequest = 32, BackgroundColor = Theme.Current.AccentDeep, TextColor = Theme.Current.TextPrimary
        };
        close.Clicked += OnToolCloseClicked;

        var head = new Grid                   // kepala: seret dan tombol silang
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            Padding = new Thickness(10, 4),
            BackgroundColor = Theme.Current.Surface,
            ColumnSpacing = 8
        };
        head.Add(statusLabel, 0);
        head.Add(close, 1);
        var seret = new PanGestureRecognizer();
        seret.PanUpdated += OnToolPanelDragged;
        head.GestureRecognizers.Add(seret);

        // The anchor is at 0,0, so the 0.72 scale shrinks the content toward the top-left corner.
        // The clip grid then cuts away the rest of the 480-wide unscaled layout box.
        pageHost = new ContentView
        {
            WidthRequest = ContentWidth,
            HeightRequest = DefaultPageHeight,
            HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start,
            AnchorX = 0, AnchorY = 0,
            Scale = PreviewScale
        };
        clipGrid = new Grid
        {
            WidthRequest = PreviewWidth,
            HeightRequest = DefaultPageHeight * PreviewScale,
            IsClippedToBounds = true
        };
        clipGrid.Add(pageHost);

        var badan = new Grid                  // kepala di atas; area alat di bawah
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            }
        };
        badan.Add(head, 0, 0);
        badan.Add(clipGrid, 0, 1);

        panTarget = new Border
        {
            Stroke = Theme.Current.Accent, StrokeThickness = 1,
            BackgroundColor = BorderBackground,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Content = badan, IsVisible = false,
            WidthRequest = PreviewWidth, HeightRequest = PreviewHeight,
            HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Start,
            TranslationX = 24, TranslationY = 24
        };

        // The panel sits in row 2, column 0 of the board grid, offset by 24,24, and stays hidden
        // until a tool is activated.
        boardGrid.Add(panTarget, 0, 2);
    }

    private void OnToolTabClicked(object sender, EventArgs e)
    {
        // Clicking the tab of the tool that is already shown closes it, and clicking the other tab
        // switches tools.
        int idx = sender == passiveTabButton ? 0 : sender == activeTabButton ? 1 : -1;
        if (idx < 0) return;
        Bunyi.TabBerpindah();
        if (activeToolIndex == idx)
        {
            DeactivateTool();
            return;
        }
        ActivateTool(idx);
    }

    /// <summary>
    /// The entry point used from the board. Out-of-range or already-active indexes are ignored, and
    /// any exception raised while activating is swallowed.
    /// </summary>
    public void BukaAlatDariPapan(int idx)
    {
        if (idx < 0 || idx >= ToolNames.Length) return;
        if (activeToolIndex == idx) return;
        try { ActivateTool(idx); }
        catch (System.Exception) { }
    }

    private void ActivateTool(int idx)
    {
        var penangan = new MemoryMeterHandler();
        penangan.Owner = this;
        // Runs before anything is hosted, so the previous tool is put to sleep and its content
        // returned, which keeps exactly one tool in the panel.
        DeactivateTool();
        if (panTarget is null) BuildPreviewPanel();

        var hal = toolPages[idx];
        if (hal is null)
        {
            var sp = App.Services;
            if (sp is null) return;
            // Index 0 builds the passive page, and any other valid index builds the active page.
            // Both pages share the same probe service and reference catalog.
            hal = idx == 0
                ? new PasiveMethodPage(sp.GetRequiredService<ProbeService>(), sp.GetRequiredService<ProbeReferenceCatalog>())
                : new ActiveMethodPage(sp.GetRequiredService<ProbeService>(), sp.GetRequiredService<ProbeReferenceCatalog>());
            toolPages[idx] = hal;
            // The height event is subscribed only when the page is first created and is a
            // MemoryMeterPage, so reused pages are not subscribed again.
            penangan.MemoryMeter = hal as MemoryMeterPage;
            if (penangan.MemoryMeter is not null)
                penangan.MemoryMeter.TinggiIsiBerubah += penangan.OnMemoryMeterClicked;
        }

        parkedContent = hal.Content;
        // A view can have only one parent, so the content is detached from its page before
        // pageHost takes it.
        hal.Content = null;
        pageHost!.Content = parkedContent;
        UpdatePreviewHeight(hal);
        // The plain tool name appears at once, and the first timer tick may add the connection
        // suffix.
        statusLabel!.Text = ToolNames[idx];
        panTarget!.IsVisible = true;
        activeToolIndex = idx;
        UpdateTabHighlights();
        UpdateViewVisibility();

        // The timer is created once and reused; DeactivateTool and OnDisappearing only stop it.
        if (refreshTimer is null)
        {
            refreshTimer = Dispatcher.CreateTimer();
            refreshTimer.Interval = TimeSpan.FromSeconds(1);
            refreshTimer.Tick += RefreshStatusLabel;
        }
        if (!refreshTimer.IsRunning) refreshTimer.Start();
        // The page is woken last, after its content is hosted and its height and title are set.
        WakePage(hal, ToolNames[idx]);
    }

    private void DeactivateTool()
    {
        if (activeToolIndex < 0) return;
        var hal = toolPages[activeToolIndex];
        if (hal is not null)
        {
            // The tool is put to sleep before its content moves, and the content is then returned
            // to its cached page, so a later ActivateTool can move it out again.
            SleepPage(hal, ToolNames[activeToolIndex]);
            pageHost!.Content = null;
            hal.Content = parkedContent;
        }
        parkedContent = null;
        if (panTarget is not null) panTarget.IsVisible = false;
        activeToolIndex = -1;
        UpdateTabHighlights();
        UpdateViewVisibility();
        refreshTimer?.Stop();
    }

    private void UpdateTabHighlights()
    {
        // Button i is highlighted only when i equals activeToolIndex, so with -1 neither button is
        // highlighted.
        Button[] tombol = { passiveTabButton, activeTabButton };
        for (int i = 0; i < tombol.Length; i++)
            StyleToggleButton(tombol[i], i == activeToolIndex, null, null);
    }
}
