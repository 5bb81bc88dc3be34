/*
 * Holds the state of a board viewer: the loaded board, the selection and highlight colours, the
 * layer and side filters, the 2D and 3D camera values, the render caches, the colours and fonts,
 * and the events. It also draws the board backdrop, all trace layers stacked, the 3D layer labels
 * with their tap boxes, a pulsing net highlight and a demo loop through 3D views. The constructor
 * reads stored preferences before choosing a renderer. HiddenLayers is shared between the user and
 * IsolateNetLayers, with isolatedLayers recording which entries isolation added so it can undo
 * only those.
 */
using System.Diagnostics;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Valrorio.Lite.App.Multilayer;

/// <summary>
/// Keadaan BoardView: papan, kamera 2D/3D, pilihan, saringan, cache gambar, warna dan peristiwa;
/// ditambah bagian gambar yang dipanggil bagian lain (latar, lapisan berlapis, label lapisan, sorot beranimasi, demo).
/// </summary>
public sealed partial class BoardView : ContentView
{
    public BoardView()
    {
        // A "trying" marker left by an earlier run means the GPU canvas never produced a frame there,
        // so this run starts on the CPU.
        if (Preferences.Default.Get("multilayer_render_gpu_trying", false)) GpuFailed = true;
        gridVisible = Preferences.Default.Get("multilayer_animate_net", false);
        // Resizing triggers a layout refresh. Unloading goes to the disappearing handler.
        SizeChanged += OnLayoutRefresh;
        Unloaded += OnDisappearing;
        // Runs after GpuFailed may have been set, so renderer selection already sees an earlier
        // GPU failure.
        EnsureRenderer();
    }

    // ===== Papan dan pilihan =====

    public BoardData? Board { get; private set; }
    public Component? SelectedComponent { get; set; }
    public string? SelectedNet { get; set; }
    public Pad? SelectedPad { get; set; }
    public Via? SelectedVia { get; set; }
    /// <summary>Net yang disorot bersama warnanya.</summary>
    public Dictionary<string, SKColor> NetSorot { get; } = new();
    public HashSet<string> HiddenSources { get; } = new();
    /// <summary>
    /// Holds layers hidden by the user and by IsolateNetLayers. isolatedLayers records which
    /// entries came from isolation.
    /// </summary>
    public HashSet<int> HiddenLayers { get; } = new();
    public int? SoloLayer { get; set; }
    public SideFilter Side { get; set; }
    /// <summary>Sorot net hanya pada padnya, tanpa jalur.</summary>
    public bool SorotPadSaja { get; set; }
    public bool ShowTraces { get; set; } = true;
    public bool ShowOutlines { get; set; } = true;
    public bool ShowLabels { get; set; } = true;
    public bool ShowPads { get; set; } = true;
    public bool ShowVias { get; set; } = true;
    public bool ViaClickable { get; set; } = true;

    /// <summary>Kanvas CPU dipaksa walau GPU ada.</summary>
    public bool PreferCpu
    {
        get => preferCpu;
        // Every assignment re-runs renderer selection, even when the value is unchanged.
        set { preferCpu = value; EnsureRenderer(); }
    }

    /// <summary>GPU pernah gagal (di tampilan mana pun); berlaku untuk semua BoardView.</summary>
    public static bool GpuFailed { get; private set; }

    /// <summary>
    /// True only when a GL view exists and the GPU path is active.
    /// </summary>
    public bool UsingGpu => glView != null && gpuActive;

    /// <summary>Cermin kiri-kanan di tampilan 2D.</summary>
    public bool FlipX
    {
        // Mirroring is stored as the sign of StretchX, not as a separate flag.
        get => StretchX < 0;
        set
        {
            if (FlipX == value) return;
            // Takes the board point under the screen centre before flipping, and AnchorAt puts it
            // back there afterwards, so the view mirrors in place. The image cache is cleared
            // because cached images hold the old orientation.
            var center = ScreenToBoard(viewWidth / 2f, viewHeight / 2f);
            StretchX = value ? -1f : 1f;
            AnchorAt(center, viewWidth / 2f, viewHeight / 2f);
            ClearImageCache();
            InvalidateSurface();
        }
    }

    /// <summary>Kepekatan papan (bidang dasar) 0..1, di 2D dan 3D.</summary>
    public float BoardOpacity
    {
        get => opacity3d;
        set
        {
            // 2D and 3D opacity are always set together. An input of 1.5 becomes 1 and -0.2
            // becomes 0.
            opacity3d = opacity2d = Math.Clamp(value, 0f, 1f);
            InvalidateSurface();
        }
    }

    /// <summary>Lapisan tembaga yang memuat jalur net terpilih atau tersorot.</summary>
    public HashSet<int> NetLayers()
    {
        // Collects the trace layers of every highlighted net plus the net from NetFlowHighlight.
        // Nets with no traces add nothing, and no board gives an empty set.
        var hasil = new HashSet<int>();
        if (Board == null) return hasil;
        var nets = NetSorot.Keys.ToList();
        if (NetFlowHighlight() is { } net) nets.Add(net);
        foreach (var n in nets)
            if (Board.NetTraces.TryGetValue(n, out var traces))
                foreach (var t in traces) hasil.Add(t.Layer);
        return hasil;
    }

    /// <summary>
    /// Sembunyikan lapisan yang tidak memuat net tersorot; bila tak ada lagi net tersorot, lapisan yang
    /// disembunyikan oleh isolasi ini dimunculkan kembali (yang disembunyikan pemakai tetap).
    /// </summary>
    public void IsolateNetLayers()
    {
        if (Board == null) return;
        // First undoes the previous isolation, so repeated calls do not pile up hidden layers.
        HiddenLayers.ExceptWith(isolatedLayers);
        isolatedLayers.Clear();
        var netLayers = NetLayers();
        // With no highlighted layers the call only restores what isolation had hidden.
        if (netLayers.Count == 0) return;
        foreach (int layer in Board.TracesByLayer.Keys)
            if (!netLayers.Contains(layer) && HiddenLayers.Add(layer)) isolatedLayers.Add(layer);
    }

    public event Action<Pad>? PadClicked;
    public event Action<Via>? ViaSelected;
    public event Action? EmptyAreaClicked;
    /// <summary>Kursor di papan (mm) selagi bergerak di 2D.</summary>
    public event Action<float, float>? CursorMoved;
    public event Action? ViewPresetCleared;
    public event Action? ViewSnap;
    public event Action<Component>? ComponentTapped
    {
        // Handlers are kept in private delegate fields, which the class invokes directly.
        add => componentTappedHandlers += value;
        remove => componentTappedHandlers -= value;
    }
    public event Action? RendererChanged
    {
        add => rendererChangedHandlers += value;
        remove => rendererChangedHandlers -= value;
    }

    Action<Component>? componentTappedHandlers;
    Action? rendererChangedHandlers;
    Action? ViewChangedHandlers;
    Action? DemoChangedHandlers;
    Action? onLayoutDone;
    Action? SoloLayerCleared;

    bool preferCpu;
    readonly HashSet<int> isolatedLayers = new();

    // ===== Kanvas dan renderer =====

    SKGLView? glView;
    SKCanvasView? canvasView;
    SKSurface? surface;
    bool gpuActive, gpuProbed;
    int watchdogGeneration;
    object? renderLock;
    bool surfaceDirty;
    SKImage? cachedImage, boardImage, layerImage;
    bool needsRedraw, animating, snapshotPending, interactionActive;
    /// <summary>
    /// Runs from construction and drives the pulse phase in PaintConn.
    /// </summary>
    readonly Stopwatch animationStopwatch = Stopwatch.StartNew();
    float animationProgress;
    double frameBudget;
    int snapshotPad, snapshotWidth, snapshotHeight;
    float lastScale, lastOffsetX, lastOffsetY;
    float boardImageScale, boardImagePanX, boardImagePanY;
    readonly Dictionary<string, CachedPicture> ImageCache = new();
    readonly Dictionary<string, SKPath> netGeometryCache = new();
    List<BoardRegion>? hitTargets;
    Dictionary<Component, BoardRegion>? componentTargets;
    List<ComponentItem>? componentLayouts;
    HashSet<Pad> pickablePads = new();
    SKRect? flatBoardBounds, CachedBoardBounds, CachedFullBounds;
    HashSet<int> hiddenEdgeLoops = new();
    /// <summary>
    /// Maps a layer number to its palette position. A layer missing here uses position 0.
    /// </summary>
    Dictionary<int, int> layerIndexMap = new();
    /// <summary>
    /// int.MinValue marks "none", so no real layer compares equal to it.
    /// </summary>
    int firstCopperLayer = int.MinValue, lastCopperLayer = int.MinValue, shieldLayerId = int.MinValue;
    (List<Pad>, bool, bool, SideFilter, List<BoardRegion>?) cachedScene;
    List<Pad> visiblePadList = new();
    (BodyOutline, float)[] nodeRefs = Array.Empty<(BodyOutline, float)>();
    readonly List<(ComponentItem, float)> sceneItemDistances = new();
    readonly SKPath outlinePath = new();
    readonly SKPath tracePath = new();
    /// <summary>
    /// Rebuilt on each label draw as canvas rectangles paired with layer numbers, which serve as
    /// tap targets.
    /// </summary>
    readonly List<(SKRect, int)> layerHitRects = new();
    readonly float[] TimingTotals = new float[7];
    readonly float[] smoothedTimings = new float[7];
    long LastTimestamp;

    // ===== Kamera 2D =====

    int viewWidth, viewHeight;
    /// <summary>
    /// Scales line widths, label padding and gaps.
    /// </summary>
    float lineScale = 1f;
    float PadScale = 1f;
    float PanX, PanY;
    float StretchX = 1f, StretchY = 1f;
    int QuarterTurns;
    bool PanLocked, dragActive;
    int lastFitWidth, lastFitHeight;
    Thickness contentPadding;
    SKRect? visibleBounds, pendingBounds;
    bool gridVisible;
    float opacity2d = 1f, opacity3d = 1f;

    // ===== Kamera 3D =====

    bool Is3DActive, IsFlipped, NeedsRedraw, compactView;
    float ZoomScale = 1f, OffsetX, OffsetY;
    float ViewYaw = -25f, ViewPitch = 60f;
    float CosYaw = 1f, SinYaw, CosPitch = 1f, SinPitch;
    float CenterX3D, CenterY3D;
    (float, float)? PendingViewAngles;
    View3D? CurrentView3D;
    int ViewGeneration, AnimationToken;
    bool ExplodedFlag, ExplodeAnimating, BodiesVisibleFlag = true, RotateDragEnabled;
    float LayerSpacing = 0.06f;
    CancellationTokenSource? DemoTokenSource;
    bool SectionEnabled, SectionFlipped, SectionClipping, ClipReversed;
    int SectionAxisIndex, ClipAxis;
    float SectionPosition = 0.5f, ClipPosition;
    Microsoft.Maui.Graphics.Point? lastPoint;

    // ===== Sentuhan =====

    SKPoint? TouchStartPoint, lastTouch;
    SKPoint PanOrigin, anchorPoint, dragStartPoint, dragLastPoint;
    bool DragStarted, pointerDown, sceneDirty, sceneReady;
    readonly Dictionary<long, SKPoint> activeTouches = new();
    float pinchStartDistance, pinchStartAngle, pinchStartScale, pinchStartYaw, rotationYaw, rotationPitch;
    (float, float) pivotOffset;
    long lastFrameTicks, pressTicks;

    // ===== Warna dan huruf =====

    static readonly SKColor pageBackgroundColor = new(0x12, 0x16, 0x1B);
    static readonly SKColor frontBoardColor = new(0x1C, 0x22, 0x2A);
    static readonly SKColor backBoardColor = new(0x26, 0x2E, 0x38);
    static readonly SKColor boardBackdropColor = new(0x1F, 0x4A, 0x36);
    static readonly SKColor alertRedColor = new(0xFF, 0x3B, 0x30);
    static readonly SKColor amberColor = new(0xE8, 0xA8, 0x38);
    static readonly SKColor sandColor = new(0xD9, 0xC2, 0x8F);
    static readonly SKColor silverColor = new(0xA8, 0xB0, 0xB8);
    static readonly SKColor goldColor = new(0xD4, 0xAF, 0x37);
    static readonly SKColor goldenColor = new(0xC9, 0xA2, 0x27);
    static readonly SKColor bronzeColor = new(0xB0, 0x7A, 0x3C);
    static readonly SKColor tealColor = new(0x4F, 0xC3, 0xB5);
    static readonly SKColor edgeColor = new(0x8A, 0x93, 0x9C);
    static readonly SKColor smokeColor = new(0xE6, 0xE8, 0xEB);
    static readonly SKColor lightGreyColor = new(0xC8, 0xCC, 0xD0);
    static readonly SKColor mutedGreyColor = new(0x7A, 0x80, 0x86);
    static readonly SKColor darkGreyColor = new(0x3A, 0x3E, 0x44);
    static readonly SKColor graphiteColor = new(0x2B, 0x2F, 0x36);
    static readonly SKColor blackColor = new(0x16, 0x18, 0x1C);
    static readonly SKColor paleBrownColor = new(0xB8, 0x93, 0x66);
    static readonly SKColor innerLayerColor = new(0x50, 0x56, 0x5E);
    static readonly SKColor specialPartColor = new(0x9A, 0xA4, 0xAE);

    /// <summary>Warna lapisan tembaga berurutan (atas, dalam…, bawah).</summary>
    static readonly SKColor[] LayerPalette =
    {
        new(0xFF, 0x5A, 0x4E), new(0x4E, 0xA8, 0xFF), new(0x5C, 0xD6, 0x7A), new(0xFF, 0xB3, 0x40),
        new(0xC0, 0x7B, 0xFF), new(0x4E, 0xE0, 0xE0), new(0xFF, 0x7A, 0xC6), new(0xD0, 0xD0, 0x60),
    };

    readonly SKFont regularFont = new(SKTypeface.Default, 13f);
    readonly SKFont boldFont = new(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 11f);
    readonly SKFont boldLargeFont = new(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 12f);
    readonly SKFont boldSmallFont = new(SKTypeface.FromFamilyName(null, SKFontStyle.Bold), 9f);

    /// <summary>Warna lapisan seperti digambar kanvas (untuk tombol lapisan).</summary>
    public SKColor LayerColor(int layer) => ApplyRenderMode(layer, layerIndexMap.GetValueOrDefault(layer));

    /// <summary>Warna lapisan: lapisan perisai abu-abu, lapisan tembaga dari palet menurut urutannya.</summary>
    private SKColor ApplyRenderMode(int layer, int index)
    {
        // The shield layer is grey whatever its palette position.
        if (layer == shieldLayerId) return lightGreyColor;
        // The double modulo keeps the index in 0..7 for negative input: -3 % 8 = -3, plus 8 gives
        // 5, and 5 % 8 = 5. An index of 9 gives 1.
        return LayerPalette[((index % LayerPalette.Length) + LayerPalette.Length) % LayerPalette.Length];
    }

    // ===== Bagian gambar =====

    /// <summary>Bidang papan (loop tepi) di bawah semua lapisan 2D, sepekat <see cref="BoardOpacity"/>.</summary>
    private void DrawBackdrop(SKCanvas canvas)
    {
        // Skips drawing when no board is loaded or the fill would be practically invisible.
        if (Board == null || opacity2d <= 0.01f) return;
        var matrix = BuildRotationMatrix();
        // Opacity 0.5 gives alpha 127, because 127.5 is truncated by the cast.
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = boardBackdropColor.WithAlpha((byte)(opacity2d * 255)) };
        using var edge = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = lineScale, Color = tealColor.WithAlpha(160) };
        foreach (var region in BuildBoardRegions())
        {
            using var path = new SKPath();
            // Each region is rotated into a new path, so its stored path keeps board coordinates.
            region.Path.Transform(matrix, path);
            canvas.DrawPath(path, fill);
            canvas.DrawPath(path, edge);
        }
    }

    /// <summary>Semua lapisan jalur sekaligus (tanpa solo/sembunyi), berurutan dari bawah ke atas.</summary>
    private void DrawLayeredTraces(SKCanvas canvas, bool dimmed)
    {
        // Requires a loaded board. Dimmed layers draw at alpha 55, others at 210.
        var context = new RenderContext { Board = Board!, Alpha = (byte)(dimmed ? 55 : 210) };
        // Draws in descending layer number, so higher numbers go down first and layer 1 ends on
        // top.
        foreach (int layer in Board!.TracesByLayer.Keys.OrderByDescending(l => l))
            DrawCachedPicture(canvas, BuildLayerPicture(layer, ref context));
    }

    /// <summary>Label nama lapisan di sisi tumpukan 3D; kotaknya dicatat untuk ketuk-solo.</summary>
    private void DrawLayerLabels(SKCanvas canvas, List<(int layer, SKPoint p)> overlay, SKFont font, SKPaint solid, SKPaint line, SKPaint textPaint)
    {
        // Cleared before the early return, so hit boxes from an earlier frame cannot stay
        // tappable.
        layerHitRects.Clear();
        if (Board == null || overlay.Count == 0) return;
        var sorter = new LayerSorter { Owner = this, LayerOrder = Board.CopperLayers };
        var target = new DrawTarget { Canvas = canvas, FillPaint = solid, OutlinePaint = line };
        line.StrokeWidth = lineScale;
        float lastY = float.MinValue;
        foreach (var (layer, p) in overlay.OrderBy(e => sorter.FlippedLayerKey(e)))
        {
            string name = Board.LayerName(layer);
            float w = font.MeasureText(name) + 10f * lineScale, h = font.Size + 6f * lineScale;
            // The label's right edge sits 8 scaled units left of its anchor point.
            float x = p.X - w - 8f * lineScale;
            // Labels never overlap: each one sits at least its own height below the previous.
            float y = Math.Max(p.Y - h / 2f, lastY + 2f * lineScale);
            lastY = y + h;
            var color = ApplyRenderMode(layer, layerIndexMap.GetValueOrDefault(layer));
            bool solo = SoloLayer == layer;
            // The solo layer's label is nearly opaque with black text. The others are faint with
            // white text.
            DrawRectWithOutline(x, y, x + w, y + h, color, solo ? (byte)230 : (byte)70, true, ref target);
            textPaint.Color = solo ? SKColors.Black : SKColors.White;
            canvas.DrawText(name, x + 5f * lineScale, y + h - 4f * lineScale, SKTextAlign.Left, font, textPaint);
            layerHitRects.Add((new SKRect(x, y, x + w, y + h), layer));
        }
    }

    /// <summary>Satu net tersorot di atas gambar tersimpan, berdenyut menurut waktu (animasi net).</summary>
    private void PaintConn(SKCanvas canvas, string net)
    {
        // The phase runs from 0 to 1 every 1.2 s. At 2.7 s the phase is 0.25, the sine is 1 and
        // alpha is 255. At phase 0.75 alpha drops to 120, so alpha swings between 120 and 255.
        float phase = (float)(animationStopwatch.Elapsed.TotalSeconds % 1.2 / 1.2);
        byte alpha = (byte)(120 + 135 * (0.5f + 0.5f * MathF.Sin(phase * 2 * MathF.PI)));
        var color = (NetSorot.TryGetValue(net, out var c) ? c : alertRedColor).WithAlpha(alpha);
        // With PadScale 10 and lineScale 1, 4.5 lies inside the 1.5 to 10 range and is used as is.
        float padSize = Math.Clamp(PadScale * 0.45f, 1.5f * lineScale, 10f * lineScale);
        using var fill = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = lineScale };
        // 3D draws the whole net. 2D draws the pad-sized highlight.
        if (Is3DActive) DrawNet(canvas, net, fill, stroke, color);
        else DrawNetHighlight(canvas, net, fill, stroke, padSize, color);
    }

    /// <summary>Demo: berkeliling pratampil 3D tiap beberapa detik sampai dihentikan.</summary>
    private async void RunDemoLoop(CancellationToken token)
    {
        View3D[] urutan = { View3D.Isometric, View3D.Front, View3D.Right, View3D.Back, View3D.Left, View3D.Dimetric, View3D.Trimetric };
        try
        {
            for (int i = 0; !token.IsCancellationRequested; i++)
            {
                // Steps through the seven views in order and wraps with the modulo, waiting 2.5 s
                // after each.
                SetView3D(urutan[i % urutan.Length], 900f);
                // A cancelled token makes the delay throw TaskCanceledException, which the catch
                // swallows to end the loop.
                await Task.Delay(2500, token);
            }
        }
        catch (TaskCanceledException) { }
    }

    // ===== Pembantu kecil =====

    private struct RenderContext
    {
        public BoardData Board;
        public byte Alpha;
    }

    /// <summary>
    /// Bundles the canvas and both paints for DrawRectWithOutline.
    /// </summary>
    private struct DrawTarget
    {
        public SKCanvas Canvas;
        public SKPaint FillPaint, OutlinePaint;
    }

    private struct BoundsAccumulator
    {
        public float MinX, MaxX, MinY, MaxY;
    }

    private struct FoldMap
    {
        public Fold? Fold;
    }

    private struct ChannelAdjust
    {
        public float Offset;
    }

    private struct PathHolder
    {
        public SKPath Path;
    }
}
