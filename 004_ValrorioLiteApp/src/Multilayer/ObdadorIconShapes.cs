/*
 * Three non-interactive canvas views each paint one icon (an eye, a four-way arrow and a circular
 * arrow) in the theme's primary text colour, sized from the surface on each paint. RotateIcon
 * draws its arc itself and hands the arrowhead at the arc's end to AnimateIcon.A. That helper
 * places a small filled triangle on a circle at a given angle.
 */
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Valrorio.Lite.App.Multilayer;

public sealed class XrayIcon : SKCanvasView
{
    public XrayIcon()
    {
        EnableTouchEvents = false;
        InputTransparent = true;
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);
        SKCanvas c = e.Surface.Canvas;
        c.Clear(SKColors.Transparent);

        float w = e.Info.Width, h = e.Info.Height;
        var col = Theme.Current.TextPrimary;
        // The 0–1 channels are scaled to bytes, and alpha is not carried over, so the colour is
        // opaque.
        var skcol = new SKColor((byte)(col.Red * 255f), (byte)(col.Green * 255f), (byte)(col.Blue * 255f));

        float cx = w / 2f, cy = h / 2f;
        float eyeHalfW = w * 0.42f;
        float eyeHalfH = h * 0.26f;

        using SKPaint eyePaint = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1.3f, w / 15f),
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            Color = skcol,
        };
        using SKPaint pupilPaint = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = skcol,
        };

        using SKPath eye = new();
        eye.MoveTo(cx - eyeHalfW, cy);
        // A quadratic curve peaks at half its control offset, so each lid reaches 1.05 × eyeHalfH
        // from the centre, about 27% of the height.
        eye.QuadTo(cx, cy - eyeHalfH * 2.1f, cx + eyeHalfW, cy);
        eye.QuadTo(cx, cy + eyeHalfH * 2.1f, cx - eyeHalfW, cy);
        eye.Close();
        c.DrawPath(eye, eyePaint);

        // The pupil radius of 1.15 × eyeHalfH is slightly larger than the 1.05 lid peak, so the
        // disc meets the outline at its top and bottom.
        c.DrawCircle(cx, cy, eyeHalfH * 1.15f, pupilPaint);
    }
}

public sealed class PanIcon : SKCanvasView
{
    public PanIcon()
    {
        EnableTouchEvents = false;
        InputTransparent = true;
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);
        SKCanvas canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        float w = e.Info.Width, h = e.Info.Height;
        var col = Theme.Current.TextPrimary;
        var skcol = new SKColor((byte)(col.Red * 255f), (byte)(col.Green * 255f), (byte)(col.Blue * 255f));

        float cx = w / 2f, cy = h / 2f;
        // Example for 48×48: the arms are 19.2 px from the centre and each head is 6.528 px long.
        float arm = Math.Min(w, h) * 0.40f;
        float headLen = arm * 0.34f;

        using SKPaint linePaint = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1.3f, w / 14f),
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
            Color = skcol,
        };
        using SKPaint headPaint = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = skcol,
        };

        canvas.DrawLine(cx, cy - arm, cx, cy + arm, linePaint);
        canvas.DrawLine(cx - arm, cy, cx + arm, cy, linePaint);
        DrawHead(cx, cy - arm, 0f, -1f);
        DrawHead(cx, cy + arm, 0f, 1f);
        DrawHead(cx - arm, cy, -1f, 0f);
        DrawHead(cx + arm, cy, 1f, 0f);

        // The local function uses canvas, headLen and headPaint from the enclosing method. (tx,
        // ty) is the tip, and (ux, uy) is the outward unit direction, here always along an axis.
        void DrawHead(float tx, float ty, float ux, float uy)
        {
            using SKPath path = new();
            path.MoveTo(tx, ty);
            // The base corners lie one headLen back from the tip and ±0.6 headLen sideways.
            // Example: pointing up (0, −1), the corners are at tx ∓ 0.6hl, ty + hl.
            path.LineTo(tx - ux * headLen + uy * headLen * 0.6f, ty - uy * headLen + ux * headLen * 0.6f);
            path.LineTo(tx - ux * headLen - uy * headLen * 0.6f, ty - uy * headLen - ux * headLen * 0.6f);
            path.Close();
            canvas.DrawPath(path, headPaint);
        }
    }
}

public sealed class RotateIcon : SKCanvasView
{
    public RotateIcon()
    {
        EnableTouchEvents = false;
        InputTransparent = true;
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);
        SKCanvas canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        float w = e.Info.Width, h = e.Info.Height;
        var col = Theme.Current.TextPrimary;
        var skcol = new SKColor((byte)(col.Red * 255f), (byte)(col.Green * 255f), (byte)(col.Blue * 255f));

        float cx = w / 2f, cy = h / 2f;
        float radius = Math.Min(w, h) * 0.32f;
        SKRect arcRect = new(cx - radius, cy - radius, cx + radius, cy + radius);

        using SKPaint arcPaint = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1.4f, w / 12f),
            StrokeCap = SKStrokeCap.Round,
            Color = skcol,
        };
        using SKPaint dotPaint = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = skcol,
        };

        using (SKPath path = new())
        {
            // Skia angles run clockwise from +x. Starting at 55° and sweeping 250° ends the arc at
            // 305°, which is where the arrowhead is drawn.
            path.AddArc(arcRect, 55f, 250f);
            canvas.DrawPath(path, arcPaint);
        }

        // Passing radius as the size makes the arrowhead scale with the arc.
        AnimateIcon.A(canvas, cx, cy, radius, 305f, dotPaint, radius);
    }
}

/// <summary>Penanda ujung busur ikon: segitiga kecil di titik sudut <c>derajat</c> pada lingkaran, menunjuk searah jarum jam.</summary>
internal static class AnimateIcon
{
    public static void A(SKCanvas canvas, float cx, float cy, float radius, float derajat, SKPaint paint, float ukuran)
    {
        // The point on the circle comes from the angle converted to radians.
        float a = derajat * MathF.PI / 180f;
        var ujung = new SKPoint(cx + radius * MathF.Cos(a), cy + radius * MathF.Sin(a));
        // Tangent of a clockwise (Skia) arc at angle a, and the outward normal.
        var arah = new SKPoint(-MathF.Sin(a), MathF.Cos(a));
        var luar = new SKPoint(MathF.Cos(a), MathF.Sin(a));
        // Example: at 305° with size 15.36, s is 6.912. The tip lies 6.912 ahead along the
        // tangent, and the two base corners lie 5.53 on either side of the circle along the
        // normal.
        float s = ukuran * 0.45f;
        using var path = new SKPath();
        path.MoveTo(ujung.X + arah.X * s, ujung.Y + arah.Y * s);
        path.LineTo(ujung.X + luar.X * s * 0.8f, ujung.Y + luar.Y * s * 0.8f);
        path.LineTo(ujung.X - luar.X * s * 0.8f, ujung.Y - luar.Y * s * 0.8f);
        path.Close();
        canvas.DrawPath(path, paint);
    }
}
