// Stands in for SkiaSharp.Views.Maui (.Controls, .Controls.Hosting): SKCanvasView and SKGLView as MAUI views,
// their paint-surface event args, SKTouchEventArgs and its enums, and UseSkiaSharp(). Painting goes through the
// real SkiaSharp: a paint fills an SKSurface the size of the view, and the last frame can be saved as PNG. As on
// Windows, the pointer input of the view's platform element becomes Touch while touch events are enabled.
// Headless there is no GPU, so an SKGLView paints on a CPU surface whose GRContext is null.
using Microsoft.Maui.Controls;
using SkiaSharp;

namespace SkiaSharp.Views.Maui
{
    public enum SKTouchAction { Entered, Pressed, Moved, Released, Cancelled, Exited, WheelChanged }
    public enum SKTouchDeviceType { Touch, Mouse, Pen }
    public enum SKMouseButton { Unknown, Left, Middle, Right }

    public class SKPaintSurfaceEventArgs : EventArgs
    {
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) : this(surface, info, info) { }
        public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info, SKImageInfo rawInfo) { Surface = surface; Info = info; RawInfo = rawInfo; }
        public SKSurface Surface { get; }
        public SKImageInfo Info { get; }
        public SKImageInfo RawInfo { get; }
    }

    public class SKPaintGLSurfaceEventArgs : EventArgs
    {
        public SKPaintGLSurfaceEventArgs(SKSurface surface, GRBackendRenderTarget renderTarget, GRSurfaceOrigin origin, SKColorType colorType)
        {
            Surface = surface; BackendRenderTarget = renderTarget; Origin = origin; ColorType = colorType;
            Info = new SKImageInfo(renderTarget.Width, renderTarget.Height, colorType);
        }
        public SKSurface Surface { get; }
        public GRBackendRenderTarget BackendRenderTarget { get; }
        public GRSurfaceOrigin Origin { get; }
        public SKColorType ColorType { get; }
        public SKImageInfo Info { get; }
    }

    public class SKTouchEventArgs : EventArgs
    {
        public SKTouchEventArgs(long id, SKTouchAction type, SKMouseButton mouseButton, SKTouchDeviceType deviceType, SKPoint location, bool inContact, int wheelDelta = 0)
        {
            Id = id; ActionType = type; MouseButton = mouseButton; DeviceType = deviceType; Location = location; InContact = inContact; WheelDelta = wheelDelta;
        }
        public long Id { get; }
        public SKTouchAction ActionType { get; }
        public SKMouseButton MouseButton { get; }
        public SKTouchDeviceType DeviceType { get; }
        public SKPoint Location { get; }
        public bool InContact { get; }
        public int WheelDelta { get; }
        public bool Handled { get; set; }
    }
}

namespace SkiaSharp.Views.Maui.Controls
{
    using SkiaSharp.Views.Maui;

    /// <summary>Shared part of the two canvases: size, coalesced repaint on the dispatcher, last frame, touch.</summary>
    public abstract class SKSurfaceViewBase : View
    {
        public static readonly BindableProperty EnableTouchEventsProperty =
            BindableProperty.Create(nameof(EnableTouchEvents), typeof(bool), typeof(SKSurfaceViewBase), false);

        private bool menunggu;
        private SKImage? bingkai;

        public bool EnableTouchEvents
        {
            get => (bool)GetValue(EnableTouchEventsProperty);
            set => SetValue(EnableTouchEventsProperty, value);
        }

        public bool IgnorePixelScaling { get; set; }
        public SKSize CanvasSize { get; private set; }
        public event EventHandler<SKTouchEventArgs>? Touch;

        /// <summary>Asks for a repaint; repaints coalesce into one on the dispatcher, as the native view would.</summary>
        public void InvalidateSurface()
        {
            if (menunggu) return;
            if (Dispatcher is { } d)
            {
                menunggu = true;
                d.Dispatch(() => { menunggu = false; Gambar(); });
            }
        }

        /// <summary>Paints now into a fresh surface the size of the view and keeps the frame.</summary>
        internal SKImage Gambar()
        {
            int w = Ukuran(Width, WidthRequest, 800), h = Ukuran(Height, HeightRequest, 600);
            var info = new SKImageInfo(w, h, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
            using var surface = SKSurface.Create(info);
            surface.Canvas.Clear(SKColors.Transparent);
            CanvasSize = new SKSize(w, h);
            Lukis(surface, info);
            surface.Canvas.Flush();
            bingkai?.Dispose();
            bingkai = surface.Snapshot();
            return bingkai;
        }

        /// <summary>The last painted frame, painting one first if none was.</summary>
        internal SKImage Bingkai => bingkai ?? Gambar();

        private protected abstract void Lukis(SKSurface surface, SKImageInfo info);

        private static int Ukuran(double nyata, double diminta, int bawaan)
            => (int)Math.Ceiling(nyata > 0 ? nyata : diminta > 0 ? diminta : bawaan);

        /// <summary>Hooks the new platform element's pointer input, to be raised as Touch.</summary>
        protected override void OnHandlerChanged()
        {
            base.OnHandlerChanged();
            if (Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement el) return;
            el.PointerPressed += (_, e) => Sentuh(el, e, SKTouchAction.Pressed);
            el.PointerMoved += (_, e) => Sentuh(el, e, SKTouchAction.Moved);
            el.PointerReleased += (_, e) => Sentuh(el, e, SKTouchAction.Released);
            el.PointerWheelChanged += (_, e) => Sentuh(el, e, SKTouchAction.WheelChanged);
        }

        /// <summary>A pointer event as a mouse touch at its point in the view; raised only when touch events are
        /// enabled, and handled when the touch is.</summary>
        private void Sentuh(Microsoft.UI.Xaml.UIElement el, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e, SKTouchAction aksi)
        {
            if (!EnableTouchEvents) return;
            var t = e.GetCurrentPoint(el);
            var p = t.Properties;
            var tombol = p.IsLeftButtonPressed ? SKMouseButton.Left : p.IsMiddleButtonPressed ? SKMouseButton.Middle
                : p.IsRightButtonPressed ? SKMouseButton.Right : SKMouseButton.Unknown;
            var s = new SKTouchEventArgs(e.Pointer.PointerId, aksi, tombol, SKTouchDeviceType.Mouse,
                new SKPoint((float)t.Position.X, (float)t.Position.Y), tombol != SKMouseButton.Unknown, p.MouseWheelDelta);
            OnTouch(s);
            e.Handled |= s.Handled;
        }

        protected virtual void OnTouch(SKTouchEventArgs e) => Touch?.Invoke(this, e);
    }

    public class SKCanvasView : SKSurfaceViewBase
    {
        public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

        private protected override void Lukis(SKSurface surface, SKImageInfo info) => OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));

        protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);
    }

    public class SKGLView : SKSurfaceViewBase
    {
        public event EventHandler<SKPaintGLSurfaceEventArgs>? PaintSurface;

        /// <summary>Continuous repaint. Headless frames are painted only on InvalidateSurface.</summary>
        public bool HasRenderLoop { get; set; }

        private protected override void Lukis(SKSurface surface, SKImageInfo info)
        {
            using var target = new GRBackendRenderTarget(info.Width, info.Height, 0, 8, new GRGlFramebufferInfo(0, info.ColorType.ToGlSizedFormat()));
            OnPaintSurface(new SKPaintGLSurfaceEventArgs(surface, target, GRSurfaceOrigin.BottomLeft, info.ColorType));
        }

        protected virtual void OnPaintSurface(SKPaintGLSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);
    }
}

namespace SkiaSharp.Views.Maui.Controls.Hosting
{
    using Microsoft.Maui.Hosting;

    public static class AppHostBuilderExtensions
    {
        /// <summary>Registers the SkiaSharp views. Headless no handlers are connected, so there is nothing to map.</summary>
        public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
    }
}
