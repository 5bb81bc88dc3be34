// Stands in for Win2D (Microsoft.Graphics.Canvas: CanvasDevice, CanvasRenderTarget, CanvasDrawingSession) and
// MAUI's Win2D canvas (Microsoft.Maui.Graphics.Win2D.W2DCanvas). The render target is a real SkiaSharp surface;
// W2DCanvas draws the MAUI ICanvas calls onto it with SkiaSharp.
using System.Numerics;
using Microsoft.Maui.Graphics;
using SkiaSharp;
using Windows.Foundation;

namespace Microsoft.Graphics.Canvas
{
    public enum CanvasBitmapFileFormat { Auto = 0, Bmp = 1, Png = 2, Jpeg = 3 }

    public sealed class CanvasDevice
    {
        private static readonly CanvasDevice bersama = new();
        public static CanvasDevice GetSharedDevice() => bersama;
    }

    /// <summary>An offscreen bitmap of width × height DIPs at the given DPI.</summary>
    public sealed class CanvasRenderTarget : IDisposable
    {
        internal readonly SKSurface Surface;

        /// <summary>
        /// The device argument is ignored here, unlike Win2D, where the target belongs to that
        /// device. The pixel size is the DIP size times dpi/96, rounded up and at least one pixel,
        /// so 100 DIPs at 144 DPI give 150 pixels. The canvas is pre-scaled by the same factor so
        /// that drawing stays in DIPs.
        /// </summary>
        public CanvasRenderTarget(CanvasDevice device, float width, float height, float dpi)
        {
            int w = Math.Max(1, (int)Math.Ceiling(width * dpi / 96)), h = Math.Max(1, (int)Math.Ceiling(height * dpi / 96));
            Surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
            Surface.Canvas.Clear(SKColors.Transparent);
            Surface.Canvas.Scale(dpi / 96);
        }

        public CanvasDrawingSession CreateDrawingSession() => new(Surface.Canvas);

        public IAsyncAction SaveAsync(string fileName, CanvasBitmapFileFormat fileFormat)
        {
            // Auto picks JPEG only for a name ending in .jpg and PNG for every other name, .jpeg
            // and .bmp included, whereas Win2D's Auto reads the format from the extension. The
            // quality is fixed at 95.
            var format = fileFormat switch
            {
                CanvasBitmapFileFormat.Jpeg => SKEncodedImageFormat.Jpeg,
                CanvasBitmapFileFormat.Bmp => SKEncodedImageFormat.Bmp,
                CanvasBitmapFileFormat.Auto when fileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) => SKEncodedImageFormat.Jpeg,
                _ => SKEncodedImageFormat.Png,
            };
            using var image = Surface.Snapshot();
            using var data = image.Encode(format, 95);
            return new TaskAction(File.WriteAllBytesAsync(fileName, data.ToArray()));
        }

        public void Dispose() => Surface.Dispose();
    }

    public sealed class CanvasDrawingSession : IDisposable
    {
        internal CanvasDrawingSession(SKCanvas canvas) { Canvas = canvas; }
        internal SKCanvas Canvas { get; }
        /// <summary>
        /// Disposing only flushes the SkiaSharp canvas, whereas disposing Win2D's session ends its
        /// drawing. The session here has no drawing calls of its own, so all drawing goes through
        /// W2DCanvas onto this canvas.
        /// </summary>
        public void Dispose() => Canvas.Flush();
    }
}

namespace Microsoft.Maui.Graphics.Win2D
{
    using Microsoft.Graphics.Canvas;

    /// <summary>MAUI's ICanvas drawing into a Win2D drawing session (here its SkiaSharp canvas).</summary>
    public sealed class W2DCanvas : ICanvas
    {
        private sealed class Keadaan
        {
            public float StrokeSize = 1, MiterLimit = 10, FontSize = 12, Alpha = 1, DashOffset;
            public Color StrokeColor = Colors.Black, FillColor = Colors.White, FontColor = Colors.Black;
            public LineCap LineCap = LineCap.Butt;
            public LineJoin LineJoin = LineJoin.Miter;
            public float[]? Dash;
            public IFont Font = Microsoft.Maui.Graphics.Font.Default;
            public bool Antialias = true;
            public BlendMode BlendMode = BlendMode.Normal;
            public SKShader? Shader;
            public (SizeF Offset, float Blur, Color? Color) Shadow;
            public Keadaan Salin() => (Keadaan)MemberwiseClone();
        }

        private Keadaan k = new();
        private readonly Stack<Keadaan> tumpukan = new();

        public CanvasDrawingSession Session { get; set; } = null!;
        private SKCanvas C => Session.Canvas;

        public float DisplayScale { get; set; } = 1;
        public float StrokeSize { set => k.StrokeSize = value; }
        public float MiterLimit { set => k.MiterLimit = value; }
        public Color StrokeColor { set => k.StrokeColor = value ?? Colors.Black; }
        public LineCap StrokeLineCap { set => k.LineCap = value; }
        public LineJoin StrokeLineJoin { set => k.LineJoin = value; }
        public float[] StrokeDashPattern { set => k.Dash = value; }
        public float StrokeDashOffset { set => k.DashOffset = value; }
        public Color FillColor { set { k.FillColor = value ?? Colors.White; k.Shader = null; } }
        public Color FontColor { set => k.FontColor = value ?? Colors.Black; }
        public IFont Font { set => k.Font = value ?? Microsoft.Maui.Graphics.Font.Default; }
        public float FontSize { set => k.FontSize = value; }
        public float Alpha { set => k.Alpha = value; }
        public bool Antialias { set => k.Antialias = value; }
        public BlendMode BlendMode { set => k.BlendMode = value; }

        private static SKColor Warna(Color c, float alpha) => new((byte)(c.Red * 255), (byte)(c.Green * 255), (byte)(c.Blue * 255), (byte)(c.Alpha * alpha * 255));

        private SKPaint Garis()
        {
            var p = new SKPaint
            {
                Style = SKPaintStyle.Stroke, IsAntialias = k.Antialias, StrokeWidth = k.StrokeSize, StrokeMiter = k.MiterLimit,
                Color = Warna(k.StrokeColor, k.Alpha), BlendMode = Campur(k.BlendMode),
                StrokeCap = k.LineCap switch { LineCap.Round => SKStrokeCap.Round, LineCap.Square => SKStrokeCap.Square, _ => SKStrokeCap.Butt },
                StrokeJoin = k.LineJoin switch { LineJoin.Round => SKStrokeJoin.Round, LineJoin.Bevel => SKStrokeJoin.Bevel, _ => SKStrokeJoin.Miter },
            };
            // The dash pattern is in multiples of the stroke width, as in MAUI Graphics.
            if (k.Dash is { Length: > 0 } d)
                p.PathEffect = SKPathEffect.CreateDash(d.Select(x => x * k.StrokeSize).ToArray(), k.DashOffset * k.StrokeSize);
            Bayang(p);
            return p;
        }

        private SKPaint Isi()
        {
            var p = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = k.Antialias, Color = Warna(k.FillColor, k.Alpha), BlendMode = Campur(k.BlendMode) };
            if (k.Shader is not null) p.Shader = k.Shader;
            Bayang(p);
            return p;
        }

        private void Bayang(SKPaint p)
        {
            if (k.Shadow.Color is { } c)
                p.ImageFilter = SKImageFilter.CreateDropShadow(k.Shadow.Offset.Width, k.Shadow.Offset.Height, k.Shadow.Blur / 2, k.Shadow.Blur / 2, Warna(c, k.Alpha));
        }

        private static SKBlendMode Campur(BlendMode m) => m switch
        {
            BlendMode.Multiply => SKBlendMode.Multiply, BlendMode.Screen => SKBlendMode.Screen, BlendMode.Overlay => SKBlendMode.Overlay,
            BlendMode.Darken => SKBlendMode.Darken, BlendMode.Lighten => SKBlendMode.Lighten, BlendMode.Clear => SKBlendMode.Clear,
            BlendMode.Copy => SKBlendMode.Src, BlendMode.Xor => SKBlendMode.Xor, _ => SKBlendMode.SrcOver,
        };

        private SKFont Huruf()
        {
            var gaya = new SKFontStyle(k.Font.Weight, (int)SKFontStyleWidth.Normal, k.Font.StyleType == FontStyleType.Normal ? SKFontStyleSlant.Upright : SKFontStyleSlant.Italic);
            return new SKFont(SKTypeface.FromFamilyName(k.Font.Name, gaya) ?? SKTypeface.Default, k.FontSize);
        }

        private static SKPath Jalur(PathF path, WindingMode mode = WindingMode.NonZero)
        {
            var p = new SKPath { FillType = mode == WindingMode.EvenOdd ? SKPathFillType.EvenOdd : SKPathFillType.Winding };
            int i = 0, a = 0;
            foreach (var op in path.SegmentTypes)
            {
                switch (op)
                {
                    case PathOperation.Move: p.MoveTo(path[i].X, path[i].Y); i++; break;
                    case PathOperation.Line: p.LineTo(path[i].X, path[i].Y); i++; break;
                    case PathOperation.Quad: p.QuadTo(path[i].X, path[i].Y, path[i + 1].X, path[i + 1].Y); i += 2; break;
                    case PathOperation.Cubic: p.CubicTo(path[i].X, path[i].Y, path[i + 1].X, path[i + 1].Y, path[i + 2].X, path[i + 2].Y); i += 3; break;
                    case PathOperation.Arc:
                        var r = SKRect.Create(path[i].X, path[i].Y, path[i + 1].X - path[i].X, path[i + 1].Y - path[i].Y);
                        float awal = path.GetArcAngle(a++), akhir = path.GetArcAngle(a++);
                        bool searah = path.GetArcClockwise(a / 2 - 1);
                        p.ArcTo(r, -awal, Sapuan(awal, akhir, searah), false);
                        i += 2; break;
                    case PathOperation.Close: p.Close(); break;
                }
            }
            return p;
        }

        // MAUI angles are counter-clockwise degrees; Skia's are clockwise.
        private static float Sapuan(float awal, float akhir, bool searah)
        {
            float s = searah ? awal - akhir : akhir - awal;
            if (s < 0) s += 360;
            return searah ? s : -s;
        }

        public void DrawPath(PathF path) { using var p = Jalur(path); using var g = Garis(); C.DrawPath(p, g); }
        public void FillPath(PathF path, WindingMode windingMode) { using var p = Jalur(path, windingMode); using var f = Isi(); C.DrawPath(p, f); }
        public void ClipPath(PathF path, WindingMode windingMode = WindingMode.NonZero) { using var p = Jalur(path, windingMode); C.ClipPath(p, SKClipOperation.Intersect, k.Antialias); }
        public void ClipRectangle(float x, float y, float width, float height) => C.ClipRect(SKRect.Create(x, y, width, height));
        public void SubtractFromClip(float x, float y, float width, float height) => C.ClipRect(SKRect.Create(x, y, width, height), SKClipOperation.Difference);
        public void DrawLine(float x1, float y1, float x2, float y2) { using var g = Garis(); C.DrawLine(x1, y1, x2, y2, g); }

        public void DrawArc(float x, float y, float width, float height, float startAngle, float endAngle, bool clockwise, bool closed)
        {
            using var p = new SKPath();
            p.AddArc(SKRect.Create(x, y, width, height), -startAngle, Sapuan(startAngle, endAngle, clockwise));
            if (closed) p.Close();
            using var g = Garis(); C.DrawPath(p, g);
        }

        public void FillArc(float x, float y, float width, float height, float startAngle, float endAngle, bool clockwise)
        {
            using var p = new SKPath();
            p.AddArc(SKRect.Create(x, y, width, height), -startAngle, Sapuan(startAngle, endAngle, clockwise));
            p.Close();
            using var f = Isi(); C.DrawPath(p, f);
        }

        public void DrawRectangle(float x, float y, float width, float height) { using var g = Garis(); C.DrawRect(x, y, width, height, g); }
        public void FillRectangle(float x, float y, float width, float height) { using var f = Isi(); C.DrawRect(x, y, width, height, f); }
        public void DrawRoundedRectangle(float x, float y, float width, float height, float cornerRadius) { using var g = Garis(); C.DrawRoundRect(x, y, width, height, cornerRadius, cornerRadius, g); }
        public void FillRoundedRectangle(float x, float y, float width, float height, float cornerRadius) { using var f = Isi(); C.DrawRoundRect(x, y, width, height, cornerRadius, cornerRadius, f); }
        public void DrawEllipse(float x, float y, float width, float height) { using var g = Garis(); C.DrawOval(SKRect.Create(x, y, width, height), g); }
        public void FillEllipse(float x, float y, float width, float height) { using var f = Isi(); C.DrawOval(SKRect.Create(x, y, width, height), f); }

        public void DrawString(string value, float x, float y, HorizontalAlignment horizontalAlignment)
        {
            using var font = Huruf();
            using var p = new SKPaint { IsAntialias = k.Antialias, Color = Warna(k.FontColor, k.Alpha) };
            var align = horizontalAlignment switch { HorizontalAlignment.Center => SKTextAlign.Center, HorizontalAlignment.Right => SKTextAlign.Right, _ => SKTextAlign.Left };
            C.DrawText(value ?? "", x, y, align, font, p);
        }

        /// <summary>
        /// lineSpacingAdjustment is ignored, and the text is drawn as one line with no wrapping to
        /// the width, whereas MAUI's Win2D canvas lays the text out to wrap within the box. The
        /// line's baseline comes from the font's ascent and descent; with Center, for example, it
        /// is y plus half the leftover height minus the ascent.
        /// </summary>
        public void DrawString(string value, float x, float y, float width, float height, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment, TextFlow textFlow = TextFlow.ClipBounds, float lineSpacingAdjustment = 0)
        {
            using var font = Huruf();
            var m = font.Metrics;
            float tinggi = m.Descent - m.Ascent;
            float baseY = verticalAlignment switch
            {
                VerticalAlignment.Center => y + (height - tinggi) / 2 - m.Ascent,
                VerticalAlignment.Bottom => y + height - m.Descent,
                _ => y - m.Ascent,
            };
            float baseX = horizontalAlignment switch { HorizontalAlignment.Center => x + width / 2, HorizontalAlignment.Right => x + width, _ => x };
            C.Save();
            if (textFlow == TextFlow.ClipBounds) C.ClipRect(SKRect.Create(x, y, width, height));
            DrawString(value, baseX, baseY, horizontalAlignment);
            C.Restore();
        }

        /// <summary>
        /// The runs' attributes are dropped, and only the plain text is drawn, left and top aligned
        /// with clipping to the box, whereas MAUI's canvas draws the attributed runs.
        /// </summary>
        public void DrawText(Microsoft.Maui.Graphics.Text.IAttributedText value, float x, float y, float width, float height)
            => DrawString(value?.Text ?? "", x, y, width, height, HorizontalAlignment.Left, VerticalAlignment.Top);

        public void Rotate(float degrees, float x, float y) => C.RotateDegrees(degrees, x, y);
        public void Rotate(float degrees) => C.RotateDegrees(degrees);
        public void Scale(float sx, float sy) => C.Scale(sx, sy);
        public void Translate(float tx, float ty) => C.Translate(tx, ty);

        public void ConcatenateTransform(Matrix3x2 transform)
        {
            var m = new SKMatrix(transform.M11, transform.M21, transform.M31, transform.M12, transform.M22, transform.M32, 0, 0, 1);
            C.Concat(in m);
        }

        public void SaveState() { tumpukan.Push(k.Salin()); C.Save(); }

        public bool RestoreState()
        {
            if (tumpukan.Count == 0) return false;
            k = tumpukan.Pop();
            C.Restore();
            return true;
        }

        public void ResetState()
        {
            while (tumpukan.Count > 0) RestoreState();
            k = new Keadaan();
        }

        public void SetShadow(SizeF offset, float blur, Color color) => k.Shadow = (offset, blur, color);

        public void SetFillPaint(Paint paint, RectF rectangle)
        {
            k.Shader = paint switch
            {
                SolidPaint s => null,
                LinearGradientPaint l => SKShader.CreateLinearGradient(
                    new SKPoint(rectangle.X + (float)l.StartPoint.X * rectangle.Width, rectangle.Y + (float)l.StartPoint.Y * rectangle.Height),
                    new SKPoint(rectangle.X + (float)l.EndPoint.X * rectangle.Width, rectangle.Y + (float)l.EndPoint.Y * rectangle.Height),
                    l.GradientStops.Select(g => Warna(g.Color, 1)).ToArray(), l.GradientStops.Select(g => g.Offset).ToArray(), SKShaderTileMode.Clamp),
                RadialGradientPaint r => SKShader.CreateRadialGradient(
                    new SKPoint(rectangle.X + (float)r.Center.X * rectangle.Width, rectangle.Y + (float)r.Center.Y * rectangle.Height),
                    (float)r.Radius * Math.Max(rectangle.Width, rectangle.Height),
                    r.GradientStops.Select(g => Warna(g.Color, 1)).ToArray(), r.GradientStops.Select(g => g.Offset).ToArray(), SKShaderTileMode.Clamp),
                _ => null,
            };
            if (paint is SolidPaint sp) k.FillColor = sp.Color ?? Colors.White;
            else if (paint is not null && k.Shader is null) k.FillColor = paint.ForegroundColor ?? Colors.White;
        }

        public void DrawImage(IImage image, float x, float y, float width, float height)
        {
            if (image is null) return;
            using var aliran = new MemoryStream();
            image.Save(aliran, ImageFormat.Png);
            using var bmp = SKBitmap.Decode(aliran.ToArray());
            if (bmp is null) return;
            using var p = new SKPaint { IsAntialias = k.Antialias, Color = SKColors.White.WithAlpha((byte)(k.Alpha * 255)) };
            using var img = SKImage.FromBitmap(bmp);
            C.DrawImage(img, SKRect.Create(x, y, width, height), new SKSamplingOptions(SKFilterMode.Linear), p);
        }

        public SizeF GetStringSize(string value, IFont font, float fontSize)
        {
            var lama = (k.Font, k.FontSize);
            (k.Font, k.FontSize) = (font ?? Microsoft.Maui.Graphics.Font.Default, fontSize);
            using var f = Huruf();
            (k.Font, k.FontSize) = lama;
            return new SizeF(f.MeasureText(value ?? ""), f.Metrics.Descent - f.Metrics.Ascent);
        }

        public SizeF GetStringSize(string value, IFont font, float fontSize, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment)
            => GetStringSize(value, font, fontSize);
    }
}
