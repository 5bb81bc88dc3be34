// Stands in for MAUI's Windows handlers (Microsoft.Maui.Handlers on the WinUI head): what the platform attaches to
// the application, to each window and to each view it shows. A view's platform view is a WinUI FrameworkElement, so
// the app's pointer handlers attach (casts to other WinUI controls skip); WebView gets the WebView2 stand-in. Views
// are measured and arranged through MAUI's cross-platform layout, as the WinUI layout panels do. The handlers'
// MauiContext adds the services MAUI looks up by key from a platform: alerts, action sheets, prompts and view capture.
// A focus request is granted and moves the window's focus, as WinUI's does.
// A GraphicsView draws after an Invalidate or a new size, as its platform canvas does.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Graphics.Canvas;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Win2D;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Media;
using SkiaSharp;
using SkiaSharp.Views.Maui.Controls;

namespace Valrorio.Stubs.Host;

/// <summary>The app's services, plus the platform's own under MAUI's keys.</summary>
internal sealed class LayananPlatform(IServiceProvider app, IReadOnlyDictionary<string, object> berkunci) : IServiceProvider, IKeyedServiceProvider
{
    public object? GetService(Type jenis) => app.GetService(jenis);

    public object? GetKeyedService(Type jenis, object? kunci)
        => kunci is string k && berkunci.TryGetValue(k, out var s) && jenis.IsInstanceOfType(s) ? s
            : (app as IKeyedServiceProvider)?.GetKeyedService(jenis, kunci);

    public object GetRequiredKeyedService(Type jenis, object? kunci)
        => GetKeyedService(jenis, kunci) ?? throw new InvalidOperationException($"No service {jenis} under {kunci}.");
}

/// <summary>The platform view of a view: a WinUI element that knows its handler and where its view lies.</summary>
internal sealed class TampilanAsli(IViewHandler penangan) : Microsoft.UI.Xaml.FrameworkElement
{
    internal IView? Tampilan => penangan.VirtualView;

    /// <summary>The view's place in the window: its frames and translations up to the page.</summary>
    internal override Windows.Foundation.Point Asal
    {
        get
        {
            double x = 0, y = 0;
            for (var e = Tampilan as Element; e is VisualElement v; e = e.Parent)
                (x, y) = (x + v.Frame.X + v.TranslationX, y + v.Frame.Y + v.TranslationY);
            return new(x, y);
        }
    }
}

/// <summary>The handler of every view but WebView.</summary>
internal sealed class PenanganTampilan() : ViewHandler<IView, TampilanAsli>(ViewMapper, Perintah)
{
    private static IView? fokus;

    /// <summary>As the window's focus: a focus request is granted and the view focused before loses it.</summary>
    private static readonly CommandMapper<IView, IViewHandler> Perintah = new(ViewCommandMapper)
    {
        [nameof(IView.Focus)] = (_, v, a) =>
        {
            if (fokus != v && fokus is not null) fokus.IsFocused = false;
            (fokus = v).IsFocused = true;
            (a as FocusRequest)?.TrySetResult(true);
        },
        [nameof(IView.Unfocus)] = (_, v, _) => { v.IsFocused = false; if (fokus == v) fokus = null; },
        [nameof(IGraphicsView.Invalidate)] = (h, _, _) => ((PenanganTampilan)h).Lukis(),
        [nameof(ILayoutHandler.Add)] = Tambah,
        [nameof(ILayoutHandler.Insert)] = Tambah,
    };

    /// <summary>The handler a view gets here: a web view its own, any other view this one.</summary>
    internal static IViewHandler Untuk(VisualElement v) => v is WebView ? new PenanganWeb() : new PenanganTampilan();

    /// <summary>As a WinUI panel, a shown layout makes the platform view of a view added to it at once: the view
    /// and the views in it get their handlers.</summary>
    private static void Tambah(IViewHandler h, IView _, object? a)
    {
        if ((a as LayoutHandlerUpdate)?.View is not IVisualTreeElement baru) return;
        foreach (var v in baru.GetVisualTreeDescendants().OfType<VisualElement>().Where(v => v.Handler is null))
        {
            var p = Untuk(v);
            p.SetMauiContext(h.MauiContext!);
            v.Handler = p;
        }
    }

    private bool menunggu;
    private Size ukuran;

    protected override TampilanAsli CreatePlatformView() => new(this);
    public override Size GetDesiredSize(double lebar, double tinggi) => Ukur(VirtualView, lebar, tinggi);
    public override void PlatformArrange(Rect bingkai)
    {
        (VirtualView as ICrossPlatformLayout)?.CrossPlatformArrange(new Rect(Point.Zero, bingkai.Size));
        if (bingkai.Size != ukuran) { ukuran = bingkai.Size; Lukis(); }
    }

    /// <summary>A GraphicsView draws again after an Invalidate or a new size, once the queued work is done, as the
    /// platform's canvas draws on its next frame (draws coalesce into one).</summary>
    private void Lukis()
    {
        if (menunggu || VirtualView is not GraphicsView g) return;
        menunggu = true;
        g.Dispatcher.Dispatch(() => { menunggu = false; Potret(g)?.Dispose(); });
    }

    /// <summary>A layout measures its children; any other view has the size it asks for (none: zero).</summary>
    internal static Size Ukur(IView v, double lebar, double tinggi) => v is ICrossPlatformLayout l
        ? l.CrossPlatformMeasure(lebar, tinggi)
        : new Size(Math.Max(0, double.IsNaN(v.Width) ? 0 : v.Width), Math.Max(0, double.IsNaN(v.Height) ? 0 : v.Height));

    /// <summary>A picture of a drawn view (GraphicsView, SKCanvasView) at its size; null for any other view.</summary>
    internal static SKImage? Potret(IView? v)
    {
        if (v is SKSurfaceViewBase sk) return sk.Gambar();
        if (v is not GraphicsView g || g.Width < 1 || g.Height < 1) return null;
        float w = (float)g.Width, h = (float)g.Height;
        using var sasaran = new CanvasRenderTarget(CanvasDevice.GetSharedDevice(), w, h, 96);
        using (var sesi = sasaran.CreateDrawingSession())
        {
            var kanvas = new W2DCanvas { Session = sesi };
            if (g.BackgroundColor is { } latar) { kanvas.FillColor = latar; kanvas.FillRectangle(0, 0, w, h); }
            g.Drawable?.Draw(kanvas, new RectF(0, 0, w, h));
        }
        return sasaran.Surface.Snapshot();
    }
}

/// <summary>A captured view as MAUI's screenshot result.</summary>
internal sealed class HasilPotret(SKImage gambar) : IScreenshotResult
{
    public int Width => gambar.Width;
    public int Height => gambar.Height;

    public Task<Stream> OpenReadAsync(ScreenshotFormat format = ScreenshotFormat.Png, int quality = 100)
        => Task.FromResult<Stream>(new MemoryStream(gambar.Encode(format == ScreenshotFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, quality).ToArray()));

    public async Task CopyToAsync(Stream tujuan, ScreenshotFormat format = ScreenshotFormat.Png, int quality = 100)
    {
        using var s = await OpenReadAsync(format, quality);
        await s.CopyToAsync(tujuan);
    }
}

/// <summary>MAUI's WebView handler with the WebView2 stand-in: a source is navigated to, scripts answer nothing.</summary>
internal sealed class PenanganWeb() : WebViewHandler(Peta, Perintah), IWebViewDelegate
{
    private static readonly PropertyMapper<IWebView, IWebViewHandler> Peta = new(Mapper)
    {
        [nameof(IWebView.Source)] = (h, v) => v.Source?.Load((IWebViewDelegate)h),
    };

    private static readonly CommandMapper<IWebView, IWebViewHandler> Perintah = new(CommandMapper)
    {
        [nameof(IWebView.EvaluateJavaScriptAsync)] = (_, _, a) => (a as EvaluateJavaScriptAsyncRequest)?.SetResult(null!),
    };

    private Microsoft.UI.Xaml.Controls.WebView2 Asli => (Microsoft.UI.Xaml.Controls.WebView2)PlatformView;
    protected override object CreatePlatformView() => new Microsoft.UI.Xaml.Controls.WebView2();
    public override Size GetDesiredSize(double lebar, double tinggi) => PenanganTampilan.Ukur(VirtualView, lebar, tinggi);

    // A page's own load is a navigation as WebView2's, raised after the setter has returned; an HTML string's
    // page is about:blank, as NavigateToString's.
    public void LoadHtml(string? html, string? baseUrl) => Antre("about:blank", html ?? "");
    public void LoadUrl(string? url) => Antre(url ?? "", null);

    private void Antre(string url, string? html)
    {
        var v = VirtualView;
        ((BindableObject)v).Dispatcher.Dispatch(() => { if (v.Handler == this) Ikuti(url, html); });
    }

    /// <summary>What a click on a link or a load does: the view's Navigating, then the core's NavigationStarting
    /// (with the view's answer); when neither cancels, the view goes there and raises Navigated. A view that
    /// loses its handler to an event (its page closed) hears no more.</summary>
    internal void Ikuti(string url, string? html = null)
    {
        var v = VirtualView;
        var a = new Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs(url) { Cancel = v.Navigating(WebNavigationEvent.NewPage, url) };
        if (v.Handler != this) return;
        Asli.CoreWebView2?.Mulai(a);
        if (a.Cancel || v.Handler != this) return;
        if (html is not null) Asli.NavigateToString(html);
        else Asli.Source = new Uri(url, UriKind.RelativeOrAbsolute);
        v.Navigated(WebNavigationEvent.NewPage, url, WebNavigationResult.Success);
    }
}

/// <summary>A window's handler: its platform view is a WinUI window stand-in, which has a handle.</summary>
internal sealed class PenanganJendela : WindowHandler
{
    protected override object CreatePlatformElement() => new Microsoft.UI.Xaml.Window();
}

/// <summary>The application's handler over the WinUI application; the host gives its window and quit commands.</summary>
internal sealed class PenanganAplikasi(object asli, CommandMapper perintah) : ApplicationHandler(Mapper, perintah)
{
    protected override object CreatePlatformElement() => asli;
}
