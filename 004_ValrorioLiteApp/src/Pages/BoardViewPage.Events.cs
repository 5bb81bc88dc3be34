/*
 * Event-handling part of the board view page: it holds theme colors and labels read once at type
 * load, wires platform pointer, wheel and keyboard input from the canvas and page to tracker
 * objects, and drives redraws and the blink timer. The attach methods read
 * boardCanvas.Handler?.PlatformView, so they can only subscribe once that handler exists. Flags
 * such as isWheelHandlerAttached, areDragHandlersAttached and ctrlDown carry state between calls.
 * The nested records carry search results, selectable rows and history rows, and the history rows
 * raise change notifications for bound views.
 */
using System.ComponentModel;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;

namespace Valrorio.Lite.App.Pages;

public partial class BoardViewPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    #region Fields
    /// <summary>
    /// Static readonly fields read Theme.Current once, when the type initializes, so a later theme
    /// change does not reach them; LatarAktif below reads Theme.Current on each get instead.
    /// </summary>
    static readonly Microsoft.Maui.Graphics.Color LabelTextColor = Theme.Current.Accent;
    static readonly Microsoft.Maui.Graphics.Color ghostTextColor = Theme.Current.TextGhost;
    static readonly Microsoft.Maui.Graphics.Color BorderBackground = Theme.Current.PageBg.WithAlpha(0.85f);
    static readonly string[] ToolNames = { "DIODE MODE", "VOLT METER" };
    static readonly (double, double)[] defaultOffsets = { (-35d, 38d) };
    static readonly Microsoft.Maui.Graphics.Color selectedTextColor = Theme.Current.Accent;
    static readonly Microsoft.Maui.Graphics.Color selectedBackgroundColor = Theme.Current.Selected;
    static readonly Microsoft.Maui.Graphics.Color unselectedColor = Theme.Current.ControlQuiet;
    static readonly Microsoft.Maui.Graphics.Color selectedStrokeColor = Theme.Current.AccentStroke;
    static readonly Microsoft.Maui.Graphics.Color unselectedStrokeColor = Theme.Current.SurfaceStroke;
    static readonly Microsoft.Maui.Graphics.Color deepAccentColor = Theme.Current.AccentDeep;
    static readonly Microsoft.Maui.Graphics.Color selectionHighlightColor = Theme.Current.Selected;
    static readonly Microsoft.Maui.Graphics.Color dangerColor = Theme.Current.DangerControl;
    static readonly Microsoft.Maui.Graphics.Color primaryTextColor = Theme.Current.TextPrimary;
    static readonly Microsoft.Maui.Graphics.Color accentHighlightColor = Theme.Current.Accent;
    static readonly Microsoft.Maui.Graphics.Color dangerTextColor = Theme.Current.DangerControlText;
    static readonly string[] columnHeaders = { "Netname", "Diode Value", "Component", "Schematic" };
    #endregion
    #region Event Handlers
    /// <summary>
    /// Clears the queued flag before invalidating, so a later request can queue again; Redraw only
    /// invalidates and leaves the flag untouched.
    /// </summary>
    void ResetAndInvalidate()
    {
        isRedrawQueued = false;
        boardCanvas.Invalidate();
    }

    void Redraw() => boardCanvas.Invalidate();

    void OnRefreshRequested(object? sender, EventArgs e) => UpdatePanelWidth();

    void OnToolCloseClicked(object? sender, EventArgs e)
    {
        Valrorio.App.Services.Bunyi.TabBerpindah();
        DeactivateTool();
    }

    /// <summary>
    /// Does nothing while panTarget is null; Started records the target's current translation as
    /// the base that Running adds the gesture totals to.
    /// </summary>
    void OnToolPanelDragged(object? sender, Microsoft.Maui.Controls.PanUpdatedEventArgs e)
    {
        if (panTarget == null) return;
        if (e.StatusType == Microsoft.Maui.GestureStatus.Started)
        {
            // Anchor at the current offset so the drag travels 1:1.
            panOffsetX = panTarget.TranslationX;
            panOffsetY = panTarget.TranslationY;
        }
        else if (e.StatusType == Microsoft.Maui.GestureStatus.Running)
        {
            // Example: a grid 800 wide gives maxX 680, so a base of 600 plus TotalX 150 stops at
            // 680 instead of 750. Math.Max keeps the upper bound at least 0 when the grid is
            // narrower than 120 or shorter than 40, because Math.Clamp throws when max is below
            // min.
            double maxX = Math.Max(0, boardGrid.Width - 120);
            double maxY = Math.Max(0, boardGrid.Height - 40);
            panTarget.TranslationX = Math.Clamp(panOffsetX + e.TotalX, 0, maxX);
            panTarget.TranslationY = Math.Clamp(panOffsetY + e.TotalY, 0, maxY);
        }
    }

    void AttachWheelHandler(object? sender, EventArgs e)
    {
        // PlatformView is null until the canvas handler exists, so a call before then attaches
        // nothing and leaves the flag false for a later call.
        var tracker = new WheelTracker { Owner = this, Target = boardCanvas.Handler?.PlatformView as UIElement };
        // The wheel handler attaches only once, even if this runs again on every handler change;
        // a fresh tracker built on a later call is dropped without being subscribed.
        if (tracker.Target != null && !isWheelHandlerAttached)
        {
            isWheelHandlerAttached = true;
            tracker.Target.PointerWheelChanged += tracker.OnPointerWheelChanged;
        }
    }

    internal static string ToDisplayText(string text) => NormalizeLookupKey(text);

    void OnSchematicHandleTapped() => ToggleSchematicPanel(this, EventArgs.Empty);

    void OnAnimationTick(object? sender, EventArgs e) => RotateTick();

    void OnEditorWindowDestroying(object? sender, EventArgs e)
    {
        hostWindow = null;
        imageEditor = null;
    }

    /// <summary>
    /// Passing true for handledEventsToo makes OnKeyDown and OnKeyUp see keys that a child control
    /// already marked handled; any exception from AddHandler is caught, leaving the shortcuts
    /// unhooked.
    /// </summary>
    void HookKeyboardEvents(object? sender, EventArgs e)
    {
        var el = Handler?.PlatformView as UIElement;
        if (el == null) return;
        try
        {
            el.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown), true);
            el.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler(OnKeyUp), true);
        }
        catch { }
    }

    /// <summary>
    /// Ctrl+F works only after the Ctrl key-down was seen here, since ctrlDown is set by this
    /// method and cleared in OnKeyUp.
    /// </summary>
    void OnKeyDown(object? sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Control) { ctrlDown = true; return; }
        if (e.Key == Windows.System.VirtualKey.F && ctrlDown)
        {
            SetSearchBoxVisible(true);
            e.Handled = true;
            return;
        }
        // Escape hides the floating toolbar if it is shown, but marks the key handled only when it
        // also closes a visible search box; otherwise the key keeps routing.
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            if (menuBorder.IsVisible) HideFloatingToolbar();
            if (searchEntry.IsVisible)
            {
                SetSearchBoxVisible(false);
                e.Handled = true;
                return;
            }
        }
    }

    void OnKeyUp(object? sender, KeyRoutedEventArgs e)
    {
        if (e.Key == Windows.System.VirtualKey.Control) ctrlDown = false;
    }

    void AttachDragHandlers(object? sender, EventArgs e)
    {
        // Returns before touching any flag when the canvas has no platform view yet.
        var tracker = new DragTracker { Owner = this, Surface = boardCanvas.Handler?.PlatformView as UIElement };
        if (tracker.Surface == null) return;
        // The drag handlers are subscribed only once; when they already are, the new tracker is
        // discarded.
        if (areDragHandlersAttached) return;
        areDragHandlersAttached = true;
        // The new tracker starts with no drag in progress and all its coordinates at zero.
        tracker.IsDragging = false;
        tracker.LastX = 0;
        tracker.LastY = 0;
        tracker.StartX = 0;
        tracker.StartY = 0;
        tracker.Surface.PointerPressed += tracker.OnPointerPressed;
        tracker.Surface.PointerMoved += tracker.OnPointerMoved;
        tracker.Surface.PointerReleased += tracker.OnPointerReleased;
        tracker.Surface.PointerCaptureLost += tracker.OnPointerExited;
        tracker.Surface.PointerCanceled += tracker.OnPointerCanceled;
    }

    /// <summary>
    /// Unlike the wheel and drag attachment, no flag is checked here, so each call that finds a
    /// platform view subscribes a new PanTracker and OnPointerExited again.
    /// </summary>
    void AttachPointerHandlers(object? sender, EventArgs e)
    {
        var tracker = new PanTracker { Owner = this, Surface = boardCanvas.Handler?.PlatformView as UIElement };
        if (tracker.Surface == null) return;
        tracker.IsRotating = false;
        tracker.LastRawX = 0;
        tracker.LastRawY = 0;
        tracker.WorldX = 0;
        tracker.WorldY = 0;
        tracker.ScreenX = 0f;
        tracker.ScreenY = 0f;
        tracker.Surface.PointerPressed += tracker.OnPointerPressed;
        tracker.Surface.PointerMoved += tracker.OnPointerMoved;
        tracker.Surface.PointerReleased += tracker.OnPointerReleased;
        // Capture loss goes to OnPointerReleased, so it ends the gesture the same way a release
        // does.
        tracker.Surface.PointerCaptureLost += tracker.OnPointerReleased;
        tracker.Surface.PointerExited += OnPointerExited;
    }

    /// <summary>
    /// Leaving the canvas clears the selection by passing null with zero coordinates.
    /// </summary>
    void OnPointerExited(object? sender, PointerRoutedEventArgs e) => SetSelectedComponent(null, 0, 0);

    /// <summary>
    /// Each tick first syncs the selection and result texts, then flips KedipNyala and invalidates,
    /// so the next paint shows the flipped state with current data.
    /// </summary>
    void OnBlinkTick(object? sender, EventArgs e)
    {
        SyncSelectionFromSchematic();
        RefreshResultTexts();
        boardDrawable.KedipNyala = !boardDrawable.KedipNyala;
        boardCanvas.Invalidate();
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// When on, uses the selected background, stroke and text colors; when off, the quiet
    /// background, surface stroke and primary text color.
    /// </summary>
    internal static void ApplyToggleStyle(Microsoft.Maui.Controls.Border border, Microsoft.Maui.Controls.Label label, bool on)
    {
        border.BackgroundColor = on ? selectedBackgroundColor : unselectedColor;
        border.Stroke = on ? selectedStrokeColor : unselectedStrokeColor;
        label.TextColor = on ? selectedTextColor : primaryTextColor;
    }

    /// <summary>
    /// Scales 0..1 to a byte. Math.Round rounds halves to even: 0.5 gives 127.5, which becomes 128.
    /// 1.2 gives 306, clamped to 255; -0.1 gives -25.5, which rounds to -26 and is clamped to 0.
    /// </summary>
    internal static int ToColorByte(float value) => Math.Clamp((int)Math.Round((double)(value * 255f)), 0, 255);
    #endregion

    #region Nested Types
    sealed record SearchItem(string Display, ComponentInfo Component, NetInfo Net);

    public sealed record BarisPilih(string Teks, string Ket, int Index);

    /// <summary>
    /// Hasil and Aktif are mutable and notify bound views on change. Record equality also compares
    /// the private fields, so two entries with equal positional values stop being equal once their
    /// Hasil or Aktif differ.
    /// </summary>
    sealed record HistoryEntry(string Display, NetInfo Net, int Nomor, Microsoft.Maui.Graphics.Color Warna, string Note = "", string Dioda = "") : INotifyPropertyChanged
    {
        public string Hasil
        {
            get => result;
            set
            {
                // Ordinal comparison, so assigning identical text raises no event, while a change
                // in letter case does.
                if (string.Equals(result, value, StringComparison.Ordinal)) return;
                result = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Hasil)));
            }
        }

        public bool Aktif
        {
            get => isActive;
            set
            {
                // Both derived properties are raised along with Aktif, because TidakAktif and
                // LatarAktif are computed from isActive and have no setters of their own.
                if (isActive == value) return;
                isActive = value;
                RaisePropertyChanged(nameof(Aktif));
                RaisePropertyChanged(nameof(TidakAktif));
                RaisePropertyChanged(nameof(LatarAktif));
            }
        }

        public bool TidakAktif => !isActive;

        public Microsoft.Maui.Graphics.Color LatarAktif =>
            isActive ? Theme.Current.Selected : Microsoft.Maui.Graphics.Colors.Transparent;

        void RaisePropertyChanged(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        public event PropertyChangedEventHandler? PropertyChanged;
        string result = "";
        bool isActive;
    }
    #endregion
}
