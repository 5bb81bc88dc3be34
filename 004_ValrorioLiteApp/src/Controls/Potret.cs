/*
 * Renders an IDrawable offscreen with Win2D into a PNG file and can load that file back as a MAUI
 * image. AmbilAsync picks a uniquely named file in the app cache directory and has SimpanPngAsync
 * write it. It then reads the file into a platform image and deletes the file.
 */
using Microsoft.Graphics.Canvas;
using Microsoft.Maui.Graphics;
using IImage = Microsoft.Maui.Graphics.IImage;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Graphics.Win2D;
using Microsoft.Maui.Storage;

namespace Valrorio.Lite.App.Controls;

public static class Potret
{
    public static async Task<IImage> AmbilAsync(IDrawable isi, int w, int h)
    {
        string jalur =
            Path.Combine(
                FileSystem.CacheDirectory,
                "potret_" + Guid.NewGuid().ToString("N") + ".png");

        await SimpanPngAsync(isi, w, h, jalur);

        try
        {
            using FileStream aliran = File.OpenRead(jalur);
            return PlatformImage.FromStream(aliran);
        }
        finally
        {
            // A failed delete is swallowed, so a file that can't be removed doesn't replace the
            // returned image or an exception from loading it.
            try { File.Delete(jalur); } catch { }
        }
    }

    public static async Task SimpanPngAsync(
        IDrawable isi, int w, int h, string jalur)
    {
        CanvasDevice bersama = CanvasDevice.GetSharedDevice();

        using CanvasRenderTarget sasaran =
            new(bersama, w, h, 96.0f);

        // The drawing session is disposed before SaveAsync, so drawing finishes before the target
        // is written.
        using (CanvasDrawingSession sesi = sasaran.CreateDrawingSession())
        {
            W2DCanvas pentas = new()
            {
                Session = sesi
            };

            isi.Draw(pentas, new RectF(0, 0, w, h));
        }
        await sasaran.SaveAsync(
            jalur,
            CanvasBitmapFileFormat.Png);
    }
}
