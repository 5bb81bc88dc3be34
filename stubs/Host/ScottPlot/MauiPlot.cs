// Stands in for ScottPlot.Maui: MauiPlot, a MAUI view over a real ScottPlot.Plot. Refresh asks for a new frame, as
// the native view's invalidation does; the frame is rendered through ScottPlot's own SkiaSharp renderer at the
// view's size when it is looked at (the last render can be saved as PNG).
using Microsoft.Maui.Controls;

namespace ScottPlot.Maui
{
    public class MauiPlot : View
    {
        private ScottPlot.Image? gambar;
        private bool kotor = true;

        public ScottPlot.Plot Plot { get; } = new();
        public bool IgnorePixelScaling { get; set; }
        public float DisplayScale { get; set; } = 1;

        /// <summary>The frame for the plot as it is now, rendered when a refresh asked for one since the last.</summary>
        internal ScottPlot.Image Gambar
        {
            get
            {
                if (!kotor && gambar is not null) return gambar;
                // With IgnorePixelScaling off the plot is drawn in physical pixels (size times DisplayScale).
                float skala = IgnorePixelScaling ? 1 : DisplayScale;
                int w = (int)Math.Ceiling((Width > 0 ? Width : WidthRequest > 0 ? WidthRequest : 800) * skala);
                int h = (int)Math.Ceiling((Height > 0 ? Height : HeightRequest > 0 ? HeightRequest : 600) * skala);
                kotor = false;
                return gambar = Plot.GetImage(w, h);
            }
        }

        public void Refresh() => kotor = true;
    }
}
