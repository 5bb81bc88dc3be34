// Stands in for the Windows head's PlatformImage (Microsoft.Maui.Graphics.Platform.PlatformImage of MAUI's Win2D
// graphics), a decoded picture whose size is the picture's own. Here it holds a SkiaSharp image. Compiled into 004
// through a linked <Compile>, so this type takes the place of the plain net10.0 one (CS0436 is silenced in 004's
// csproj for that). Only what the app and the canvases call: FromStream, the size, Save (W2DCanvas draws it from
// that); Downsize and Resize, which nothing calls, throw.
using SkiaSharp;

namespace Microsoft.Maui.Graphics.Platform
{
    public sealed class PlatformImage : IImage
    {
        private readonly SKImage gambar;

        private PlatformImage(SKImage gambar) { this.gambar = gambar; }

        /// <summary>Decodes the picture (PNG, JPEG, ...); a stream that holds no picture throws.</summary>
        public static IImage FromStream(Stream stream, ImageFormat format = ImageFormat.Png)
            => new PlatformImage(SKImage.FromEncodedData(stream) ?? throw new InvalidDataException("not a picture"));

        public float Width => gambar.Width;
        public float Height => gambar.Height;

        public void Save(Stream stream, ImageFormat format = ImageFormat.Png, float quality = 1)
        {
            var jenis = format switch
            {
                ImageFormat.Png => SKEncodedImageFormat.Png,
                ImageFormat.Jpeg => SKEncodedImageFormat.Jpeg,
                _ => throw new NotSupportedException(format + " is not written here"),
            };
            using var data = gambar.Encode(jenis, (int)(quality * 100));
            data.SaveTo(stream);
        }

        public Task SaveAsync(Stream stream, ImageFormat format = ImageFormat.Png, float quality = 1)
        {
            Save(stream, format, quality);
            return Task.CompletedTask;
        }

        public void Draw(ICanvas canvas, RectF dirtyRect) => canvas.DrawImage(this, dirtyRect.X, dirtyRect.Y, dirtyRect.Width, dirtyRect.Height);

        public IImage ToPlatformImage() => this;

        public IImage Downsize(float maxWidthOrHeight, bool disposeOriginal = false) => throw new NotSupportedException("not called by the app");
        public IImage Downsize(float maxWidth, float maxHeight, bool disposeOriginal = false) => throw new NotSupportedException("not called by the app");
        public IImage Resize(float width, float height, ResizeMode resizeMode = ResizeMode.Fit, bool disposeOriginal = false) => throw new NotSupportedException("not called by the app");

        public void Dispose() => gambar.Dispose();
    }
}
