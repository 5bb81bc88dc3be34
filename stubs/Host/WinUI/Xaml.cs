// Stands in for WinUI 3 (Windows App SDK): Microsoft.UI.Xaml, .Controls, .Media, .Input, Microsoft.UI.Input,
// Microsoft.UI.Text and Microsoft.UI (WindowId, Win32Interop). Only the types and members 004 calls, plain:
// a small element tree with properties and events. Headless, a view's platform view is a FrameworkElement (see
// Headless/Penangan.cs), so 004's pointer handlers attach and the host raises them (Headless/Penunjuk.cs); casts to
// other controls skip; a window's platform view is a Window below and a WebView's the WebView2 stand-in.
using Windows.Foundation;

namespace Microsoft.UI
{
    public struct WindowId
    {
        public ulong Value { get; set; }
    }

    public static class Win32Interop
    {
        public static WindowId GetWindowIdFromWindow(nint hwnd) => new() { Value = (ulong)hwnd };
    }
}

namespace Microsoft.UI.Text
{
    public static class FontWeights
    {
        public static Windows.UI.Text.FontWeight Normal => new() { Weight = 400 };
        public static Windows.UI.Text.FontWeight SemiBold => new() { Weight = 600 };
    }
}

namespace Microsoft.UI.Input
{
    public enum PointerDeviceType { Touch = 0, Pen = 1, Mouse = 2 }

    public sealed class PointerPointProperties
    {
        public int MouseWheelDelta { get; init; }
        public bool IsLeftButtonPressed { get; init; }
        public bool IsMiddleButtonPressed { get; init; }
        public bool IsRightButtonPressed { get; init; }
    }

    public sealed class PointerPoint
    {
        public PointerPoint(Point position, PointerPointProperties properties) { Position = position; Properties = properties; }
        public Point Position { get; }
        public PointerPointProperties Properties { get; }
    }
}

namespace Microsoft.UI.Xaml
{
    public enum Visibility { Visible = 0, Collapsed = 1 }
    public enum ElementTheme { Default = 0, Light = 1, Dark = 2 }
    public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2, Stretch = 3 }
    public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Stretch = 3 }

    public struct Thickness
    {
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public class DependencyObject
    {
        /// <summary>Children in the visual tree, read by VisualTreeHelper.</summary>
        internal virtual int VisualChildCount => 0;
        internal virtual DependencyObject VisualChild(int index) => throw new ArgumentOutOfRangeException(nameof(index));
    }

    public sealed class ResourceDictionary : Dictionary<object, object>
    {
    }

    /// <summary>Identifies a routed event for AddHandler.</summary>
    public sealed class RoutedEvent
    {
        internal RoutedEvent(string name) { Name = name; }
        internal string Name { get; }
    }

    public class UIElement : DependencyObject
    {
        public static RoutedEvent KeyDownEvent { get; } = new("KeyDown");
        public static RoutedEvent KeyUpEvent { get; } = new("KeyUp");

        private readonly List<Input.Pointer> tertangkap = new();
        private readonly List<(RoutedEvent Event, Delegate Handler, bool HandledToo)> penanganTambahan = new();

        public Visibility Visibility { get; set; }
        public bool IsHitTestVisible { get; set; } = true;

        public event Input.PointerEventHandler? PointerPressed;
        public event Input.PointerEventHandler? PointerMoved;
        public event Input.PointerEventHandler? PointerReleased;
        public event Input.PointerEventHandler? PointerWheelChanged;
        public event Input.PointerEventHandler? PointerCaptureLost;
        public event Input.PointerEventHandler? PointerCanceled;
        public event Input.PointerEventHandler? PointerExited;

        /// <summary>
        /// Always succeeds in this stub, even for a pointer that is not pressed; WinUI's
        /// CapturePointer returns false when the capture cannot be taken.
        /// </summary>
        public bool CapturePointer(Input.Pointer value)
        {
            if (!tertangkap.Contains(value)) tertangkap.Add(value);
            return true;
        }

        public void ReleasePointerCapture(Input.Pointer value) => tertangkap.Remove(value);

        public void ReleasePointerCaptures() => tertangkap.Clear();

        public void AddHandler(RoutedEvent routedEvent, object handler, bool handledEventsToo)
            => penanganTambahan.Add((routedEvent, (Delegate)handler, handledEventsToo));

        /// <summary>Where this element's top-left corner lies in the window (none: the window's).</summary>
        internal virtual Windows.Foundation.Point Asal => default;

        /// <summary>The host's pointer input: raises PointerPressed, Moved, Released or WheelChanged here.</summary>
        internal void KirimPenunjuk(string jenis, Input.PointerRoutedEventArgs e) => (jenis switch
        {
            "press" => PointerPressed, "move" => PointerMoved, "release" => PointerReleased, _ => PointerWheelChanged,
        })?.Invoke(this, e);

        /// <summary>As WinUI does on a release: a capture of the pointer ends, with PointerCaptureLost.</summary>
        internal void AkhiriTangkapan(Input.PointerRoutedEventArgs e)
        {
            if (tertangkap.Remove(e.Pointer)) PointerCaptureLost?.Invoke(this, e);
        }
    }

    public class FrameworkElement : UIElement
    {
        public string Name { get; set; } = "";
        public double Height { get; set; } = double.NaN;
        public Thickness Margin { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public ResourceDictionary Resources { get; set; } = new();
        public ElementTheme RequestedTheme { get; set; }
    }

    public sealed class WindowActivatedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class UnhandledExceptionEventArgs : EventArgs
    {
        public UnhandledExceptionEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
        public string Message => Exception.Message;
        public bool Handled { get; set; }
    }

    public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);

    /// <summary>A WinUI window: its content, activation and a handle (a number of its own, headless).</summary>
    public class Window
    {
        private static long nomor;
        public UIElement? Content { get; set; }
        internal nint Handle { get; } = (nint)Interlocked.Increment(ref nomor);
        public event TypedEventHandler<object, WindowActivatedEventArgs>? Activated;

        /// <summary>
        /// Only raises Activated, synchronously, in this stub; the real Window.Activate also shows
        /// the window and brings it to the foreground.
        /// </summary>
        public void Activate() => Activated?.Invoke(this, new WindowActivatedEventArgs());
    }
}

namespace Microsoft.UI.Xaml.Media
{
    public class Brush : DependencyObject
    {
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Windows.UI.Color color) { Color = color; }
        public Windows.UI.Color Color { get; set; }
    }

    public static class VisualTreeHelper
    {
        public static int GetChildrenCount(DependencyObject reference) => reference.VisualChildCount;
        public static DependencyObject GetChild(DependencyObject reference, int childIndex) => reference.VisualChild(childIndex);
    }
}

namespace Microsoft.UI.Xaml.Input
{
    public delegate void PointerEventHandler(object sender, PointerRoutedEventArgs e);
    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

    public sealed class Pointer
    {
        public Pointer(uint pointerId, Microsoft.UI.Input.PointerDeviceType deviceType) { PointerId = pointerId; PointerDeviceType = deviceType; }
        public uint PointerId { get; }
        public Microsoft.UI.Input.PointerDeviceType PointerDeviceType { get; }
    }

    /// <summary>A pointer event: the pointer, its buttons and wheel, and its point in the window, given relative to
    /// the element asked (null: the window).</summary>
    public sealed class PointerRoutedEventArgs : EventArgs
    {
        private readonly Windows.Foundation.Point titik;
        private readonly Microsoft.UI.Input.PointerPointProperties sifat;

        internal PointerRoutedEventArgs(Pointer pointer, Windows.Foundation.Point titikJendela, Microsoft.UI.Input.PointerPointProperties properties)
        {
            Pointer = pointer; titik = titikJendela; sifat = properties;
        }

        public Pointer Pointer { get; }
        public bool Handled { get; set; }

        /// <summary>
        /// This stub shifts the window point by the element's Asal offset alone, which is (0,0)
        /// unless a subclass overrides it; WinUI maps the point through the element's full layout
        /// and render transform.
        /// </summary>
        public Microsoft.UI.Input.PointerPoint GetCurrentPoint(UIElement? relativeTo)
        {
            var asal = relativeTo?.Asal ?? default;
            return new(new Windows.Foundation.Point(titik.X - asal.X, titik.Y - asal.Y), sifat);
        }
    }

    public sealed class KeyRoutedEventArgs : EventArgs
    {
        public KeyRoutedEventArgs(Windows.System.VirtualKey key) { Key = key; }
        public Windows.System.VirtualKey Key { get; }
        public bool Handled { get; set; }
    }
}

namespace Microsoft.UI.Xaml.Controls
{
    public enum Orientation { Vertical = 0, Horizontal = 1 }

    public class Control : FrameworkElement
    {
    }

    public sealed class UIElementCollection : System.Collections.ObjectModel.Collection<UIElement>
    {
    }

    public class Panel : FrameworkElement
    {
        public Media.Brush? Background { get; set; }
        public UIElementCollection Children { get; } = new();
        internal override int VisualChildCount => Children.Count;
        internal override DependencyObject VisualChild(int index) => Children[index];
    }

    public sealed class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public sealed class Border : FrameworkElement
    {
        public Media.Brush? Background { get; set; }
        public UIElement? Child { get; set; }
        internal override int VisualChildCount => Child is null ? 0 : 1;
        internal override DependencyObject VisualChild(int index) => index == 0 && Child is not null ? Child : base.VisualChild(index);
    }

    public sealed class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public double FontSize { get; set; } = 14;
        public Windows.UI.Text.FontWeight FontWeight { get; set; } = Microsoft.UI.Text.FontWeights.Normal;
        public Media.Brush? Foreground { get; set; }
    }

    public sealed class ComboBox : Control
    {
    }
}
