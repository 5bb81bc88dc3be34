using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// The levels the capture's own timing windows select, in milliamps.
///
/// The zero offset is the median over the rail-off window. The leak level is
/// the median over the tail of the leak window, less that zero, and the tail
/// counts as settled only when its slope stays small. The surge is the peak
/// over the leak window, measured only once the leak has settled.
/// </summary>
public sealed class WindowLevels
{
    public bool ZeroMeasured;
    public double ZeroMilliAmps = double.NaN;
    public double ZeroSigmaMilliAmps = double.NaN;
    public double ZeroSpanMilliseconds = double.NaN;
    public int ZeroSamples;

    public bool LeakMeasured;
    public double LeakMilliAmps = double.NaN;
    public double LeakRawMilliAmps = double.NaN;
    public double LeakSigmaMilliAmps = double.NaN;
    public double LeakSpanMilliseconds = double.NaN;
    public double LeakSlopeMilliAmpsPerSecond = double.NaN;
    public double LeakTailStartSeconds = double.NaN;
    public double LeakTailEndSeconds = double.NaN;
    public bool LeakSettled;
    public int LeakSamples;

    public bool SurgeMeasured;
    public double SurgePeakMilliAmps = double.NaN;
    public double SurgeRawMilliAmps = double.NaN;
    public double SurgeSeconds = double.NaN;
    public double SurgeAfterRailOnMilliseconds = double.NaN;

    public const string FlagZeroNotInFile = "ZERO_NOT_IN_FILE";
    public const string FlagZeroWindowEmpty = "ZERO_WINDOW_EMPTY";
    public const string FlagZeroTooShort = "ZERO_TOO_SHORT";
    public const string FlagZeroNoisy = "ZERO_NOISY";
    public const string FlagZeroOffsetHigh = "ZERO_OFFSET_HIGH";
    public const string FlagLeakNotInFile = "LEAK_NOT_IN_FILE";
    public const string FlagLeakWindowEmpty = "LEAK_WINDOW_EMPTY";
    public const string FlagLeakTooShort = "LEAK_TOO_SHORT";
    public const string FlagLeakNoZero = "LEAK_NO_ZERO";
    public const string FlagLeakNeverSettled = "LEAK_NEVER_SETTLED";
    public const string FlagLeakPresent = "LEAK_PRESENT";
    public const string FlagLeakHigh = "LEAK_HIGH";

    public List<string> Flags = new List<string>();

    /// <summary>
    /// The surge is not checked, since it is only measured after the leak.
    /// </summary>
    public bool Any { get { return ZeroMeasured || LeakMeasured; } }
    public bool Has(string flag) { return Flags.Contains(flag); }

    // Every flag is a warning except a window the file does not have and a
    // leak that is present: those are results, not things to warn about.
    public static bool IsWarning(string flag)
    {
        return flag != FlagZeroNotInFile
            && flag != FlagLeakNotInFile
            && flag != FlagLeakPresent;
    }

    /// <summary>
    /// A new list is built on each read, so changes to it do not reach Flags.
    /// </summary>
    public List<string> Warnings
    {
        get
        {
            List<string> w = new List<string>();
            for (int i = 0; i < Flags.Count; i++)
                if (IsWarning(Flags[i])) w.Add(Flags[i]);
            return w;
        }
    }

    public static WindowLevels Measure(CaptureMeta meta, double[] t, double[] x, SignatureParams p)
    {
        WindowLevels w = new WindowLevels();
        if (p == null) p = new SignatureParams();
        // Unusable input is reported as windows the file does not have, so it raises no warnings.
        if (meta == null || t == null || x == null || t.Length < 2)
        {
            w.Flags.Add(FlagZeroNotInFile);
            w.Flags.Add(FlagLeakNotInFile);
            return w;
        }
        // Only samples present in both arrays are read.
        int n = Math.Min(t.Length, x.Length);

        CaptureWindow rail = meta.FindWindow("rail_off");
        if (rail == null) w.Flags.Add(FlagZeroNotInFile);
        else
        {
            int lo, hi; Range(t, n, rail, out lo, out hi);
            // A single sample has no span, so it is treated as an empty window.
            if (lo < 0 || hi - lo < 1) w.Flags.Add(FlagZeroWindowEmpty);
            else
            {
                int count = hi - lo + 1;
                double[] zero = new double[count];
                Array.Copy(x, lo, zero, 0, count);
                double level = Median(zero);
                // The floor at one quantization step keeps sigma above zero when every sample
                // reads the same code.
                double sigma = Math.Max(ScaleMad * Mad(zero, level), p.QuantizationMilliAmps);
                w.ZeroSamples = count;
                w.ZeroSpanMilliseconds = (t[hi] - t[lo]) * 1000.0;
                w.ZeroMilliAmps = level;
                w.ZeroSigmaMilliAmps = sigma;
                if (w.ZeroSpanMilliseconds < p.ZeroWindowMinMilliseconds) w.Flags.Add(FlagZeroTooShort);
                if (sigma > p.ZeroNoiseMaxQuanta * p.QuantizationMilliAmps) w.Flags.Add(FlagZeroNoisy);
                if (Math.Abs(level) > p.ZeroOffsetWarnMilliAmps) w.Flags.Add(FlagZeroOffsetHigh);
                w.ZeroMeasured = true;
            }
        }

        CaptureWindow leak = meta.FindWindow("leak");
        // Returning here leaves every leak and surge field at its NaN default.
        if (leak == null) { w.Flags.Add(FlagLeakNotInFile); return w; }

        int a, b; Range(t, n, leak, out a, out b);
        // Fewer than four samples in the window counts as empty, not just none.
        if (a < 0 || b - a < 3) { w.Flags.Add(FlagLeakWindowEmpty); return w; }

        w.LeakSamples = b - a + 1;
        w.LeakSpanMilliseconds = (t[b] - t[a]) * 1000.0;
        if (w.LeakSpanMilliseconds < p.LeakWindowMinMilliseconds) w.Flags.Add(FlagLeakTooShort);

        // Tail start as a sample index, e.g. a=100, b=199 and fraction 0.25 give
        // floor(100*0.25)=25 and a tail of 175..199, 25 samples. Clamping to b-1 keeps at least
        // two samples so the tail can be split in halves; clamping to a covers a fraction above
        // one.
        int tail = b - (int)Math.Floor((b - a + 1) * p.LeakSettleTailFraction) + 1;
        if (tail < a) tail = a;
        if (tail > b - 1) tail = b - 1;
        int tailCount = b - tail + 1;
        double[] samples = new double[tailCount];
        Array.Copy(x, tail, samples, 0, tailCount);
        double raw = Median(samples);
        w.LeakTailStartSeconds = t[tail];
        w.LeakTailEndSeconds = t[b];
        w.LeakRawMilliAmps = raw;
        w.LeakSigmaMilliAmps = Math.Max(ScaleMad * Mad(samples, raw), p.QuantizationMilliAmps);

        // Settled: the step between the medians of the tail's two halves, over
        // the time between them, expressed per second so the length of the
        // window does not change what the slope means.
        int half = tail + tailCount / 2;
        // With at least two tail samples, the first half is tail..half-1 and the second half..b,
        // so neither is empty.
        if (half > tail && half <= b)
        {
            double m0 = Median(x, tail, half);
            double m1 = Median(x, half, b + 1);
            double s0 = Median(t, tail, half);
            double s1 = Median(t, half, b + 1);
            // Equal half-times would divide by zero; the slope then stays NaN, which counts as not
            // settled.
            if (s1 > s0) w.LeakSlopeMilliAmpsPerSecond = (m1 - m0) / (s1 - s0);
        }
        w.LeakSettled = !double.IsNaN(w.LeakSlopeMilliAmpsPerSecond)
            && Math.Abs(w.LeakSlopeMilliAmpsPerSecond) <= p.LeakSettleMaxSlopeMilliAmpsPerSecond;
        if (!w.LeakSettled) w.Flags.Add(FlagLeakNeverSettled);

        // Without a zero the leak cannot be offset, so neither the leak nor the surge is reported.
        if (!w.ZeroMeasured) { w.Flags.Add(FlagLeakNoZero); return w; }

        w.LeakMilliAmps = raw - w.ZeroMilliAmps;
        w.LeakMeasured = true;
        // Both thresholds are checked independently, so a high leak normally carries both flags.
        if (w.LeakMilliAmps > p.LeakPresentMilliAmps) w.Flags.Add(FlagLeakPresent);
        if (w.LeakMilliAmps > p.LeakHighMilliAmps) w.Flags.Add(FlagLeakHigh);

        // The surge, measured only once the window has settled: the peak over
        // the whole leak window, the zero subtracted, and where it fell.
        if (w.LeakSettled)
        {
            int peak = a;
            // Strict comparison keeps the earliest of equal peaks.
            for (int i = a; i <= b; i++) if (x[i] > x[peak]) peak = i;
            w.SurgeRawMilliAmps = x[peak];
            w.SurgePeakMilliAmps = x[peak] - w.ZeroMilliAmps;
            w.SurgeSeconds = t[peak];
            w.SurgeMeasured = true;
            // A NaN rail-on time leaves the surge delay as NaN.
            if (!double.IsNaN(meta.RailOnSeconds))
                w.SurgeAfterRailOnMilliseconds = (t[peak] - meta.RailOnSeconds) * 1000.0;
        }
        return w;
    }

    // The span in samples: a sample is in when its time lies in the window.
    static void Range(double[] t, int n, CaptureWindow win, out int lo, out int hi)
    {
        lo = -1; hi = -1;
        for (int i = 0; i < n; i++)
        {
            // Only the first and last samples inside the window are kept, so any sample between
            // them is counted even if its time falls outside.
            if (!win.Contains(t[i])) continue;
            if (lo < 0) lo = i;
            hi = i;
        }
    }

    static double Median(double[] values) { return Median(values, 0, values.Length); }

    static double Median(double[] values, int lo, int hi)
    {
        int count = hi - lo;
        if (count <= 0) return double.NaN;
        double[] sorted = new double[count];
        Array.Copy(values, lo, sorted, 0, count);
        Array.Sort(sorted);
        // An even count averages the two middle values, e.g. 1, 2, 4, 9 gives 3.
        return (count & 1) == 1 ? sorted[count / 2] : 0.5 * (sorted[count / 2 - 1] + sorted[count / 2]);
    }

    // Scales the median absolute deviation to a standard deviation.
    const double ScaleMad = 1.4826;

    static double Mad(double[] values, double center)
    {
        int count = values.Length;
        // An empty set has no deviation, so NaN is returned.
        if (count <= 0) return double.NaN;
        double[] spread = new double[count];
        for (int i = 0; i < count; i++) spread[i] = Math.Abs(values[i] - center);
        return Median(spread);
    }

    public override string ToString()
    {
        // A culture has to be settled explicitly, or the figures come out with
        // whatever this machine's locale decides.
        CultureInfo ci = CultureInfo.InvariantCulture;
        return "zero=" + (ZeroMeasured ? ZeroMilliAmps.ToString("0.000", ci) : "n/a")
             + " leak=" + (LeakMeasured ? LeakMilliAmps.ToString("0.000", ci) : "n/a")
             + " surge=" + (SurgeMeasured ? SurgePeakMilliAmps.ToString("0.0", ci) : "n/a")
             + " slope=" + (double.IsNaN(LeakSlopeMilliAmpsPerSecond) ? "n/a"
                : LeakSlopeMilliAmpsPerSecond.ToString("0.0", ci))
             + " settled=" + (LeakSettled ? "yes" : "no")
             + " flags=" + string.Join(",", Flags.ToArray());
    }
}
