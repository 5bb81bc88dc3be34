/*
 * Supplies the shell's small event handlers, which show or hide the device panel, refresh the
 * flyout, account status and instrument tiles, or swap the content host's view. `CreateOverlay`
 * builds a hidden, dimmed full-screen layer with a centred card that callers add to a layout and
 * then make visible. Nested classes hold history, form and banner-tile data. The drawables paint
 * themed callout cards and a segmented dial.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App;

public partial class AppShell : Shell
{
    void HideOverlayOnTap(object sender, TappedEventArgs e) => ShowDevicePanel(null);

    void RefreshFlyoutOnNavigated(object sender, ShellNavigatedEventArgs e) => RefreshFlyout();

    /// <summary>
    /// Navigates to the absolute route `//blokdiagram`, and the empty catch discards any exception
    /// thrown while starting the navigation.
    /// </summary>
    void NavigateToHome()
    {
        try
        {
            GoToAsync("//blokdiagram");
        }
        catch (Exception) { }
    }

    void ShowCurtainTest()
    {
        Valrorio.Lite.App.Controls.Sibuk.Mulai("CURTAIN TEST — clears itself in 5 seconds");
        // The forced clear is scheduled on the UI dispatcher and runs after five seconds whether
        // or not the curtain was already cleared.
        Dispatcher.DispatchDelayed(TimeSpan.FromSeconds(5), () => Valrorio.Lite.App.Controls.Sibuk.PadamPaksa());
    }

    void CloseHelpOverlay(object sender, TappedEventArgs e) => ShowDevicePanel(null);

    /// <summary>Lapisan gelap menutupi layar dengan satu kartu di tengah dan tombol "Tutup".</summary>
    internal static Grid CreateOverlay(View content, double maxWidth = 420, double maxHeight = 0, Action onDismissed = null)
    {
        // The close button is added first, so it sits above the content in the card.
        var tutup = new Button
        {
            Text = "Tutup",
            FontSize = 13,
            Padding = new Thickness(14, 6),
            CornerRadius = 6,
            HorizontalOptions = LayoutOptions.End,
            BackgroundColor = Theme.Current.ControlQuiet,
            TextColor = Theme.Current.TextSecondary,
        };
        // A `maxHeight` of 0, the default, or any negative value leaves the content unwrapped. A
        // value of 300, for example, puts the content in a `ScrollView` capped at 300 units.
        View isi = maxHeight > 0
            ? new ScrollView { Content = content, MaximumHeightRequest = maxHeight }
            : content;
        var tumpukan = new VerticalStackLayout { Spacing = 10 };
        tumpukan.Add(tutup);
        tumpukan.Add(isi);
        var kartu = new Border
        {
            Content = tumpukan,
            Padding = new Thickness(16),
            BackgroundColor = Theme.Current.Surface,
            Stroke = Theme.Current.SurfaceStroke,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            MaximumWidthRequest = maxWidth,
        };
        // The layer starts hidden, so callers must set `IsVisible` to true to show it. `#CC000000`
        // is black with an alpha of 0xCC, about 80% opaque.
        var lapisan = new Grid
        {
            BackgroundColor = Color.FromArgb("#CC000000"),
            IsVisible = false,
        };
        lapisan.Add(kartu);
        // The handler captures the layer, hides it without removing it from its parent, and then
        // calls `onDismissed` only if one was supplied.
        tutup.Clicked += (s, e) =>
        {
            lapisan.IsVisible = false;
            onDismissed?.Invoke();
        };
        return lapisan;
    }

    void OnPanelLoaded(object sender, EventArgs e) => ShowDevicePanel(rootGrid);

    void OnAppearingRefresh(object sender, EventArgs e) => RefreshAccountStatus();

    void SwapContentView(object sender, TappedEventArgs e)
    {
        if (ContentHost == null) return;
        // Each tap builds a fresh radial view that replaces the previous content.
        ContentHost.Content = BuildRadialView();
    }

    void OnPageAppearing(object sender, EventArgs e) => RefreshInstrumentTiles();

    sealed class HistoryEntry
    {
        public int Id { get; set; }
        public string Tanggal { get; set; }
        public string Kategori { get; set; }
        public string Keterangan { get; set; }
    }

    public sealed class Form
    {
        public string Rute;
        public string[] RuteLain;
        public string Nama;
        public string Ket;
        public string Glif;
        public bool PakaiRel;
    }

    sealed class BannerTile
    {
        public string Title;
        public string Description;
        public bool IsPinned;
        public bool IsHidden;
        public string Glyph;
        public string IconName;
        public string LogoName;
        public string Route;
        /// <summary>
        /// Tiles can nest through `Children`, forming a tree.
        /// </summary>
        public BannerTile[] Children;
    }

    sealed class CalloutDrawable : IDrawable
    {
        readonly CalloutShape Shape;
        readonly float Radius;
        /// <summary>
        /// `Radius` holds the scale factor that multiplies the corner size and the chamfer size.
        /// </summary>
        public CalloutDrawable(CalloutShape shape, double scale) { Shape = shape; Radius = (float)scale; }
        public void Draw(ICanvas c, RectF r)
        {
            // At scale 1, corners are rounded by 12 and chamfers cut 26. The quadratic curves use
            // the rectangle's corner as their control point.
            float w = r.Width, h = r.Height, sudut = 12f * Radius, e = 26f * Radius;
            var path = new PathF();
            // `Running` chamfers both right-hand corners and rounds the left ones. `Finished` does
            // the reverse, and any other shape rounds all four corners.
            if (Shape == CalloutShape.Running)
            {
                path.MoveTo(sudut, 0); path.LineTo(w - e, 0); path.LineTo(w, e);
                path.LineTo(w, h - e); path.LineTo(w - e, h); path.LineTo(sudut, h);
                path.QuadTo(0, h, 0, h - sudut); path.LineTo(0, sudut); path.QuadTo(0, 0, sudut, 0);
            }
            else if (Shape == CalloutShape.Finished)
            {
                path.MoveTo(e, 0); path.LineTo(w - sudut, 0); path.QuadTo(w, 0, w, sudut);
                path.LineTo(w, h - sudut); path.QuadTo(w, h, w - sudut, h); path.LineTo(e, h);
                path.LineTo(0, h - e); path.LineTo(0, e);
            }
            else
            {
                path.MoveTo(sudut, 0); path.LineTo(w - sudut, 0); path.QuadTo(w, 0, w, sudut);
                path.LineTo(w, h - sudut); path.QuadTo(w, h, w - sudut, h); path.LineTo(sudut, h);
                path.QuadTo(0, h, 0, h - sudut); path.LineTo(0, sudut); path.QuadTo(0, 0, sudut, 0);
            }
            path.Close();
            c.FillColor = Theme.Current.Surface;
            c.FillPath(path);
            c.StrokeSize = 1f;
            c.StrokeColor = Theme.Current.SurfaceStroke;
            c.DrawPath(path);
            // The accent line runs only along the straight part of the bottom edge. For `Running`
            // at width 200 and scale 1, it spans x 12 to 174. It sits at h − 1.5, so the 3-unit
            // stroke stays inside the bounds.
            float x0 = Shape == CalloutShape.Finished ? e : sudut;
            float x1 = Shape == CalloutShape.Running ? w - e : w - sudut;
            c.StrokeSize = 3f;
            c.StrokeColor = Theme.Current.AccentStroke;
            c.DrawLine(x0, h - 1.5f, x1, h - 1.5f);
        }
    }

    sealed class ConnectorDrawable : IDrawable
    {
        public View[] LeftViews, RightViews;
        public View FromView, ToView;
        public void Draw(ICanvas c, RectF r) { }
    }

    sealed class DialDrawable : IDrawable
    {
        public void Draw(ICanvas c, RectF r)
        {
            float cxx = r.Center.X, cyy = r.Center.Y;
            // The ring radius is half the shorter side minus 14. A 200×150 area, for example,
            // gives 75 − 14 = 61.
            float rr = Math.Min(r.Width, r.Height) / 2 - 14;
            // Areas too small for a positive radius draw nothing.
            if (rr <= 0) return;
            c.StrokeSize = 12; c.StrokeColor = Theme.Current.Control;
            c.DrawCircle(cxx, cyy, rr);
            c.StrokeSize = 1; c.StrokeColor = Theme.Current.SurfaceStroke;
            // The thin circles at ±6 trace the inner and outer edges of the 12-wide ring.
            c.DrawCircle(cxx, cyy, rr + 6); c.DrawCircle(cxx, cyy, rr - 6);
            // Delapan segmen sebagai penanda arah.
            c.StrokeSize = 12; c.StrokeColor = Theme.Current.TextFaint;
            // Each segment starts 3° before a multiple of 45° and ends at start + 6, so eight 6°
            // marks are centred on 0°, 45°, 90° and so on.
            for (int i = 0; i < 8; i++)
            {
                float sudutMulai = i * 45f - 3f;
                c.DrawArc(cxx - rr, cyy - rr, rr * 2, rr * 2, sudutMulai, sudutMulai + 6, false, false);
            }
        }
    }
}
