/*
 * Draws a non-interactive vertical tab: a line icon in a square badge near the top, with a bold
 * label rotated to run downward beneath it. Changing On, Teks or Ikon triggers a repaint. On
 * chooses between the theme's accent and secondary text colour, and one opaque colour is used for
 * every stroke, fill and glyph. All sizes come from the pixel size of the surface on each paint,
 * so the drawing scales with the view. DrawLineIcon picks the badge shape from Ikon and draws it
 * inside the rectangle that OnPaintSurface works out.
 */
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Valrorio.Lite.App.Multilayer;

public sealed class KnowledgeTab : SKCanvasView
{
    /// <summary>
    /// Each of the three properties calls InvalidateSurface from its change callback, so any new
    /// value is painted on the next frame.
    /// </summary>
    public static readonly BindableProperty OnProperty =
        BindableProperty.Create(nameof(On), typeof(bool), typeof(KnowledgeTab), false,
            BindingMode.TwoWay, propertyChanged: (b, _, _) => ((KnowledgeTab)b).InvalidateSurface());

    public static readonly BindableProperty TeksProperty =
        BindableProperty.Create(nameof(Teks), typeof(string), typeof(KnowledgeTab), "Knowledge",
            BindingMode.TwoWay, propertyChanged: (b, _, _) => ((KnowledgeTab)b).InvalidateSurface());

    /// <summary>
    /// The default "doc" matches no case in DrawLineIcon, so it falls through to the
    /// document-with-folded-corner shape.
    /// </summary>
    public static readonly BindableProperty IkonProperty =
        BindableProperty.Create(nameof(Ikon), typeof(string), typeof(KnowledgeTab), "doc",
            BindingMode.TwoWay, propertyChanged: (b, _, _) => ((KnowledgeTab)b).InvalidateSurface());

    public bool On
    {
        get => (bool)GetValue(OnProperty);
        set => SetValue(OnProperty, value);
    }

    public string Teks
    {
        get => (string)GetValue(TeksProperty);
        set => SetValue(TeksProperty, value);
    }

    public string Ikon
    {
        get => (string)GetValue(IkonProperty);
        set => SetValue(IkonProperty, value);
    }

    public KnowledgeTab()
    {
        // Touch is off and the view is input-transparent, so taps pass through to whatever lies
        // beneath this drawing.
        EnableTouchEvents = false;
        InputTransparent = true;
    }

    protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);
        var canvas = e.Surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        float width = e.Info.Width;
        float height = e.Info.Height;
        var valueC = On ? Theme.Current.Accent : Theme.Current.TextSecondary;
        // The theme channels are scaled from 0–1 fractions to bytes, and alpha is dropped, so the
        // SKColor is fully opaque.
        var stroke = new SKColor((byte)(valueC.Red * 255f), (byte)(valueC.Green * 255f), (byte)(valueC.Blue * 255f));

        using SKPaint ikonPaint = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1.4f, width / 15f),
            StrokeJoin = SKStrokeJoin.Round,
            StrokeCap = SKStrokeCap.Round,
            Color = stroke,
        };
        using SKPaint fillPaint = new()
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = stroke,
        };
        using SKPaint textPaint = new()
        {
            IsAntialias = true,
            Color = stroke,
        };

        // Example for a 40×200 px surface: the badge is 20.8 px wide at x 9.6, y 10, the gap is
        // max(7, 11) = 11, the label starts at 41.8, and the strip ends at 194, which leaves 152.2
        // px for the label.
        float bd = width * 0.52f;
        float badgeL = (width - bd) / 2f;
        float badgeT = height * 0.05f;
        float labelGap = Math.Max(7f, height * 0.055f);
        // A null or empty Teks falls back to the same text as the property default.
        string teks = string.IsNullOrEmpty(Teks) ? "Knowledge" : Teks;
        float stripBottom = height - height * 0.03f;
        float labelTop = badgeT + bd + labelGap;
        float maxLabelHeight = stripBottom - labelTop;

        DrawLineIcon(canvas, new SKRect(badgeL, badgeT, badgeL + bd, badgeT + bd), ikonPaint, fillPaint);

        using SKFont font = new()
        {
            Size = Math.Max(10f, width * 0.62f),
            Embolden = true,
        };
        // The text is drawn rotated, so its measured horizontal width becomes its vertical extent
        // on screen.
        float measure = font.MeasureText(teks, null);
        if (measure > maxLabelHeight && maxLabelHeight > 0f)
        {
            // The font shrinks in proportion to fit the space, but never below 8. Example: a 180
            // px label in 152.2 px at size 24.8 becomes about 20.97, and a very long label can
            // still overrun at the 8 floor.
            font.Size = Math.Max(8f, font.Size * (maxLabelHeight / measure));
            measure = font.MeasureText(teks, null);
        }

        // Centring on labelTop plus half the measured length makes the rotated text begin at
        // labelTop.
        float centerY = labelTop + measure / 2f;
        canvas.Save();
        canvas.Translate(width / 2f, centerY);
        // A 90° turn makes the text read from top to bottom. The y offset of 0.35 × size then
        // moves the baseline sideways, so the glyphs sit roughly centred across the strip.
        canvas.RotateDegrees(90f);
        canvas.DrawText(teks, 0f, font.Size * 0.35f, SKTextAlign.Center, font, textPaint);
        canvas.Restore();
    }

    private void DrawLineIcon(SKCanvas canvas, SKRect rect, SKPaint stroke, SKPaint fill)
    {
        float cx = rect.MidX;
        float cy = rect.MidY;
        float w = rect.Width;
        float h = rect.Height;

        // Matching is case-insensitive, and a null Ikon becomes an empty string that takes the
        // default branch.
        switch ((Ikon ?? "").ToLowerInvariant())
        {
            case "info":
            {
                float rad = Math.Min(w, h) * 0.48f;
                canvas.DrawCircle(cx, cy, rad, stroke);
                // The dot radius is at least 1.2 px or 75% of the stroke width, whichever is
                // larger, so it stays visible on small surfaces.
                canvas.DrawCircle(cx, cy - rad * 0.42f, Math.Max(1.2f, stroke.StrokeWidth * 0.75f), fill);
                canvas.DrawLine(cx, cy - rad * 0.06f, cx, cy + rad * 0.5f, stroke);
                break;
            }
            case "power":
            {
                using SKPath bolt = new();
                // The six points trace a filled lightning bolt from the top edge to the bottom
                // edge.
                bolt.MoveTo(rect.Left + w * 0.56f, rect.Top);
                bolt.LineTo(rect.Left + w * 0.18f, cy + h * 0.06f);
                bolt.LineTo(rect.Left + w * 0.46f, cy + h * 0.06f);
                bolt.LineTo(rect.Left + w * 0.40f, rect.Bottom);
                bolt.LineTo(rect.Left + w * 0.82f, cy - h * 0.08f);
                bolt.LineTo(rect.Left + w * 0.54f, cy - h * 0.08f);
                bolt.Close();
                canvas.DrawPath(bolt, fill);
                break;
            }
            case "block":
            {
                // This is the DrawRect(x, y, width, height) overload. Four cells are separated by
                // a gap of 16% of the width. Example: with w 20.8, the gap is 3.328 and each cell
                // is 8.736 wide.
                float dw = w * 0.16f;
                float seg = (w - dw) / 2f;
                float segH = (h - dw) / 2f;
                canvas.DrawRect(rect.Left, rect.Top, seg, segH, stroke);
                canvas.DrawRect(rect.Left + seg + dw, rect.Top, seg, segH, stroke);
                canvas.DrawRect(rect.Left, rect.Top + segH + dw, seg, segH, stroke);
                canvas.DrawRect(rect.Left + seg + dw, rect.Top + segH + dw, seg, segH, stroke);
                break;
            }
            case "schematic":
            {
                float sw = w * 0.52f;
                float sh = h * 0.62f;
                var body = new SKRect(cx - sw / 2f, cy - sh / 2f, cx + sw / 2f, cy + sh / 2f);
                canvas.DrawRect(body, stroke);
                float leg = w * 0.2f;
                for (int i = 0; i < 3; i++)
                {
                    // The pins sit at 22%, 50% and 78% of the body height and stick out 20% of the
                    // width on each side.
                    float y = body.Top + sh * (0.22f + i * 0.28f);
                    canvas.DrawLine(body.Left - leg, y, body.Left, y, stroke);
                    canvas.DrawLine(body.Right, y, body.Right + leg, y, stroke);
                }
                break;
            }
            case "guide":
            {
                canvas.DrawRect(rect, stroke);
                canvas.DrawLine(cx, rect.Top, cx, rect.Bottom, stroke);
                for (int i = 0; i < 2; i++)
                {
                    // A spine splits the rectangle into two pages, each with text lines at 36% and
                    // 64% of the height, inset from the outer edge and from the spine.
                    float y = rect.Top + h * (0.36f + i * 0.28f);
                    canvas.DrawLine(rect.Left + w * 0.12f, y, cx - w * 0.1f, y, stroke);
                    canvas.DrawLine(cx + w * 0.1f, y, rect.Right - w * 0.12f, y, stroke);
                }
                break;
            }
            case "diagnosa":
            {
                float rad = Math.Min(w, h) * 0.30f;
                float lx = cx - w * 0.10f;
                float ly = cy - h * 0.10f;
                canvas.DrawCircle(lx, ly, rad, stroke);
                // The lens is shifted up and left by 10%. The handle starts at 0.72 × radius along
                // both axes, which is about 1.02 radii along the diagonal, and runs to near the
                // bottom-right corner.
                canvas.DrawLine(lx + rad * 0.72f, ly + rad * 0.72f, rect.Right - w * 0.04f, rect.Bottom - h * 0.04f, stroke);
                break;
            }
            case "list":
            {
                for (int i = 0; i < 3; i++)
                {
                    // Three rows at 18%, 50% and 82% of the height, each with a filled bullet and
                    // a line from 38% of the width to the right edge.
                    float y = rect.Top + h * (0.18f + i * 0.32f);
                    canvas.DrawCircle(rect.Left + w * 0.1f, y, Math.Max(1.2f, stroke.StrokeWidth * 0.75f), fill);
                    canvas.DrawLine(rect.Left + w * 0.38f, y, rect.Right, y, stroke);
                }
                break;
            }
            default:
            {
                // The corner cut is 34% of the width, and the two extra lines draw the fold edges
                // of the corner.
                float cut = w * 0.34f;
                using var doc = new SKPath();
                doc.MoveTo(rect.Left, rect.Top);
                doc.LineTo(rect.Right - cut, rect.Top);
                doc.LineTo(rect.Right, rect.Top + cut);
                doc.LineTo(rect.Right, rect.Bottom);
                doc.LineTo(rect.Left, rect.Bottom);
                doc.Close();
                canvas.DrawPath(doc, stroke);
                canvas.DrawLine(rect.Right - cut, rect.Top, rect.Right - cut, rect.Top + cut, stroke);
                canvas.DrawLine(rect.Right - cut, rect.Top + cut, rect.Right, rect.Top + cut, stroke);
                break;
            }
        }
    }
}
