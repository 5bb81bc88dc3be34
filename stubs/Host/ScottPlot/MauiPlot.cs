// Stands in for ScottPlot.Maui: MauiPlot, a MAUI view over a real ScottPlot.Plot. Refresh renders the plot
// through ScottPlot's own SkiaSharp renderer at the view's size; the last render can be saved as PNG.
using Microsoft.Maui.Controls;

namespace ScottPlot.Maui
{
    public class MauiPlot : View
    {
        public ScottPlot.Plot Plot { get; } = new();
        public bool IgnorePixelScaling { get; set; }
        public float DisplayScale { get; set; } = 1;

        /// <summary>The last rendered frame.</summary>
        internal ScottPlot.Image? Gambar { get; private set; }

        public void Refresh()
        {
            // With IgnorePixelScaling off the plot is drawn in physical pixels (size times DisplayScale).
            float skala = IgnorePixelScaling ? 1 : DisplayScale;
            int w = (int)Math.Ceiling((Width > 0 ? Width : WidthRequest > 0 ? WidthRequest : 800) * skala);
            int h = (int)Math.Ceiling((Height > 0 ? Height : HeightRequest > 0 ? HeightRequest : 600) * skala);
            Gambar = Plot.GetImage(w, h);
        }
    }
}
