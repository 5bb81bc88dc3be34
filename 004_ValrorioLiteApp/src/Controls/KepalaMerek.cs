/*
 * Draws a ring around a theme-dependent logo by stacking a GraphicsView under the image in the
 * same grid cell. Setting Sibuk starts a dispatcher timer that advances the drawable's rotation
 * and redraws, so a quarter arc circles the ring. Clearing Sibuk, or losing the platform handler,
 * stops the timer. When the control is not busy, the ring shows Bagian as a clockwise arc from the
 * top.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Controls;

/// <summary>Logo dengan cincin di sekelilingnya. Selama <see cref="Sibuk"/> sebuah busur
/// berputar pada cincin; selain itu cincin menunjukkan kemajuan <see cref="Bagian"/>.</summary>
public sealed class KepalaMerek : Grid
{
    private readonly GraphicsView kanvas = new();
    private readonly SpinnerDrawable gambarCincin = new();
    private IDispatcherTimer? pewaktu;

    public KepalaMerek() : this(320) { }

    public KepalaMerek(double garisTengah)
    {
        WidthRequest = garisTengah;
        HeightRequest = garisTengah;
        HorizontalOptions = LayoutOptions.Center;

        kanvas.Drawable = gambarCincin;
        kanvas.WidthRequest = garisTengah;
        kanvas.HeightRequest = garisTengah;
        // Input passes through the ring canvas, so it does not catch touches meant for elements
        // under it.
        kanvas.InputTransparent = true;
        Image logo = new()
        {
            Source = Theme.Kind == ThemeKind.Terang ? "logo_onion_light.png" : "logo_onion.png",
            Aspect = Aspect.AspectFit,
            HeightRequest = garisTengah * 0.72,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };

        Add(kanvas);
        Add(logo);
    }

    public bool Sibuk
    {
        // Busy means the timer exists and is running.
        get => pewaktu is { IsRunning: true };
        set { if (value) MulaiPutar(); else HentikanPutar(); }
    }

    private void MulaiPutar()
    {
        if (pewaktu is { IsRunning: true }) return;
        if (pewaktu is null)
        {
            // The timer is created once and reused; later calls only restart it.
            pewaktu = Dispatcher.CreateTimer();
            // About 30 ticks a second; at 7 degrees per tick the arc turns roughly 210 degrees a
            // second.
            pewaktu.Interval = TimeSpan.FromMilliseconds(33);
            pewaktu.Tick += SaatDetak;
        }
        gambarCincin.Spinning = true;
        pewaktu.Start();
    }

    private void HentikanPutar()
    {
        pewaktu?.Stop();
        gambarCincin.Spinning = false;
        // Redraws once so the spinning arc disappears at once.
        kanvas.Invalidate();
    }

    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // Stops the timer when the control loses its platform handler, so ticks do not keep firing
        // for a detached view.
        if (Handler is null) HentikanPutar();
    }

    /// <summary>Kemajuan 0..1 (negatif = tak ada). Busurnya mulai dari atas dan berjalan
    /// sesuai jarum jam.</summary>
    public double Bagian
    {
        set { gambarCincin.Fraction = value; kanvas.Invalidate(); }
        get => gambarCincin.Fraction;
    }

    /// <summary>
    /// Rotation wraps at 360, e.g. 357 + 7 gives 4.
    /// </summary>
    private void SaatDetak(object? sender, EventArgs e) { gambarCincin.Rotation = (gambarCincin.Rotation + 7) % 360; kanvas.Invalidate(); }

    private sealed class SpinnerDrawable : IDrawable
    {
        public bool Spinning;
        public double Fraction = -1;
        public double Rotation;

        public void Draw(ICanvas canvas, RectF rect)
        {
            float x = rect.Center.X, y = rect.Center.Y;
            // The radius leaves a 6-unit margin inside the smaller side; nothing is drawn when no
            // radius remains.
            float ga = Math.Min(rect.Width, rect.Height) / 2 - 6;
            if (ga <= 0) return;

            canvas.StrokeSize = 4;
            canvas.StrokeColor = Theme.Current.Divider;
            canvas.DrawCircle(x, y, ga);

            if (Spinning)
            {
                canvas.StrokeColor = Theme.Current.Accent;
                // The end angle is 90 below the start, so the spinning arc always spans a quarter
                // circle, and a growing Rotation moves it clockwise.
                canvas.DrawArc(x - ga, y - ga, ga * 2, ga * 2, (float)(90 - Rotation), (float)(90 - Rotation - 90), true, false);
                return;
            }
            if (Fraction < 0) return;
            // Values above 1 are treated as 1, and 0 draws only the background ring.
            double bagian = Fraction > 1 ? 1 : Fraction;
            if (bagian <= 0) return;
            canvas.StrokeColor = Theme.Current.Accent;
            // From 0.999 up, a full accent circle is drawn instead of an arc.
            if (bagian >= 0.999)
            {
                canvas.DrawCircle(x, y, ga);
                return;
            }
            // The arc runs clockwise from 90 degrees, which is the top; e.g. 0.25 ends at 0
            // degrees, the right side.
            canvas.DrawArc(x - ga, y - ga, ga * 2, ga * 2, 90, 90 - (float)(bagian * 360), true, false);
        }
    }
}
