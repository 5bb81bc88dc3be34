using System.Linq;

namespace Valrorio.Lite.App.Services;

/// <summary>
/// Rolling peak over the last <see cref="Window"/> millisecond samples.
/// </summary>
public sealed class PeakMs
{
    /// <summary>
    /// Capacity of the ring; slots past the count of samples taken are never read by Peak.
    /// </summary>
    public const int Window = 64;
    public void Add(double milliseconds)
    {
        paJam[indeks] = milliseconds;
        // Wraps to zero after slot 63, so the 65th sample overwrites the first.
        indeks = (indeks + 1) % Window;
        if (banyak < Window) banyak++;
    }

    /// <summary>Largest value in the window, ms — zero when empty. Max, not mean: one bad frame in 64 is the whole defect the trace exists to find.</summary>
    public double Peak
    {
        get
        {
            // Starting at zero means an empty window reads 0, and negative samples never raise the
            // peak.
            double m = 0;
            for (int i = 0; i < banyak; i++) if (paJam[i] > m) m = paJam[i];
            return m;
        }
    }

    readonly double[] paJam = new double[Window];
    int indeks;
    int banyak;
}
