using System.Diagnostics;

namespace Valrorio.Lite.App.Services;

/// <summary>
/// Splits "the view lags" into the two different problems it names: whether
/// DRAWING is slow, or whether SOMETHING ELSE each tick is the thing being
/// waited on.
/// </summary>
public sealed class FrameMeter
{
    /// <summary>
    /// All three rings share one index, so slot i of draw, tick and block describe the same tick.
    /// </summary>
    public const int Window = 64;
    readonly double[] msGambar = new double[Window];
    readonly double[] msTick  = new double[Window];
    readonly double[] msBlok  = new double[Window]; // whole tick handler on the UI thread
    readonly Stopwatch jam = Stopwatch.StartNew();
    /// <summary>
    /// NaN marks "no tick yet": the first Tick only stamps the time, since an interval needs two
    /// ends.
    /// </summary>
    double msAkhirTick = double.NaN;
    int indeks, banyak;
    double gambarMulai;
    bool dalamGambar;

    long gambar;
    public long Draws
    {
        get => gambar;
        private set => gambar = value;
    }

    public void Tick()
    {
        double ini = jam.Elapsed.TotalMilliseconds;
        if (!double.IsNaN(msAkhirTick))
        {
            msTick[indeks] = ini - msAkhirTick;
            // The slot is reused from 64 ticks ago, so draw and block are zeroed before this
            // tick's values land in it.
            msGambar[indeks] = 0;
            msBlok[indeks] = 0;
            indeks = (indeks + 1) % Window;
            if (banyak < Window) banyak++;
        }
        msAkhirTick = ini;
    }

    /// <summary>
    /// Called at the END of the tick handler, after everything the app does,
    /// so the whole time the handler held the UI thread is recorded.
    /// </summary>
    public void EndTick()
    {
        if (banyak == 0 && double.IsNaN(msAkhirTick)) return;
        // The slot Tick just filled; adding Window before the modulo keeps index 0 from giving -1.
        int i = (indeks - 1 + Window) % Window;
        if (banyak <= 0) return;
        // Measured from the stamp Tick set, so this covers the whole handler, drawing included.
        msBlok[i] = jam.Elapsed.TotalMilliseconds - msAkhirTick;
        LastWorkMs = msBlok[i];
    }

    double kemajuan;
    public double LastWorkMs
    {
        get => kemajuan;
        private set => kemajuan = value;
    }


    /// <summary>Call at the TOP of the handler that draws. BeginDraw then EndDraw must balance, and may not nest.</summary>
    public void BeginDraw()
    {
        gambarMulai = jam.Elapsed.TotalMilliseconds;
        dalamGambar = true;
    }
    public void EndDraw()
    {
        // An EndDraw without a BeginDraw is ignored rather than recording time from an old start.
        if (!dalamGambar) return;
        dalamGambar = false;
        Draws++;
        int i = (indeks - 1 + Window) % Window;
        // Before the second Tick no slot exists yet, so the draw is counted but its time is
        // dropped.
        if (banyak > 0) msGambar[i] = jam.Elapsed.TotalMilliseconds - gambarMulai;
    }

    /// <summary>One line for the on-chip display: lowest/average/highest ms for draw, block and tick.</summary>
    public string Describe()
    {
        // Fewer than four samples gives averages too noisy to print.
        if (banyak < 4) return "meter: collecting…";
        Hitung(msGambar, out double g_r, out double g_a, out double g_m);
        Hitung(msTick, out double t_r, out double t_a, out double t_m);
        Hitung(msBlok, out double b_r, out double b_a, out double b_m);
        return "draw " + Format(g_r) + "/" + Format(g_a) + "/" + Format(g_m) +
               "  block " + Format(b_r) + "/" + Format(b_a) + "/" + Format(b_m) +
               "  tick " + Format(t_r) + "/" + Format(t_a) + "/" + Format(t_m) + " ms";
    }

    /// <summary>
    /// One phrase from the numbers Describe() prints, for surfaces too small to
    /// carry them. Deliberately coarse: it only says whether drawing, other work
    /// on the UI thread, or scheduling is the problem.
    /// </summary>
    public string Verdict()
    {
        if (banyak < 4) return string.Empty;
        Hitung(msGambar, out _, out double gAvg, out _);
        Hitung(msTick,   out double tMin, out _, out double tMaks);
        Hitung(msBlok,   out _, out _, out double bMaks);
        // Thresholds sit well clear of the clock's resolution, so the phrase
        // does not flip between readings a few ms apart.
        const double ambangGambar = 30;   // ~two frames at 60 Hz
        const double ambangTick   = 40;   // a clean 60 Hz tick is ~17 ms
        bool gambarSlow = gAvg > ambangGambar;
        // Block counts as other work only when its peak exceeds the average draw by more than 15
        // ms, so a slow draw alone does not read as blocking.
        bool blok       = bMaks > ambangGambar && bMaks - gAvg > 15;
        // Needs both a ratio and a gap: e.g. min 17, max 45 is 2.6x and 28 ms apart, so not slow;
        // max 60 is 43 ms apart and slow.
        bool tickSlow   = tMaks > tMin * 2.5 && tMaks - tMin > ambangTick;
        if (blok && gambarSlow)  return "DRAW + OTHER WORK blocking UI thread";
        if (blok)                return "OTHER WORK blocking UI thread (not draw)";
        if (gambarSlow && tickSlow) return "DRAWING (tick blocked too)";
        if (gambarSlow)             return "DRAWING";
        if (tickSlow)               return "SCHEDULING (UI thread not blocked)";
        return "both normal";
    }

    void Hitung(double[] s, out double rendah, out double rerata, out double tinggi)
    {
        rendah = double.MaxValue; tinggi = 0; double jumlah = 0;
        for (int i = 0; i < banyak; i++)
        {
            double n = s[i];
            if (n < rendah) rendah = n;
            if (n > tinggi) tinggi = n;
            jumlah += n;
        }
        // Callers check banyak first; with zero samples this would divide by zero and give NaN.
        rerata = jumlah / banyak;
        // Only hit when no samples were read, so the low reads 0 instead of MaxValue.
        if (rendah == double.MaxValue) rendah = 0;
    }

    /// <summary>
    /// Example: 123.4 prints "123", 12.34 prints "12.3".
    /// </summary>
    static string Format(double v) => v >= 100 ? v.ToString("0") : v.ToString("0.#");
}
