using System;

namespace Valrorio.Core.Boot;

/// <summary>
/// The boot that was actually acquired, before it is marked up. Its stages are
/// not known yet. Time is milliseconds throughout — a sample count means
/// nothing without the rate.
/// </summary>
public sealed class MeasuredBootRun
{
    /// <summary>Current drawn by the device, one value per sample, in ascending time order.</summary>
    public double[] CurrentMilliAmps { get; set; }

    /// <summary>The rate the run was acquired at. Every time position derives from this and no other number.</summary>
    public double GridRateSps { get; set; }

    /// <summary>Hardware revision reported by the probe at acquisition.</summary>
    public string ProbeHardwareRevision { get; set; }

    public int ApertureMicroseconds { get; set; }
    public int JitterP99Microseconds { get; set; }

    /// <summary>
    /// False when any sample was dropped on the link or the acquisition was
    /// cut short.
    /// </summary>
    public bool Intact { get; set; }

    /// <summary>
    /// A new run counts as intact until acquisition code says otherwise.
    /// </summary>
    public MeasuredBootRun()
    {
        Intact = true;
    }

    public int SampleCount
    {
        get
        {
            return CurrentMilliAmps == null ? 0 : CurrentMilliAmps.Length;
        }
    }

    /// <summary>Time spanned by the run, in milliseconds.</summary>
    public double DurationMs
    {
        get
        {
            // Written as !(x > 0) so a NaN rate also returns 0, since NaN > 0 is false.
            if (!(GridRateSps > 0))
            {
                return 0;
            }

            // Example: 5000 samples at 10000 sps give 500 ms.
            return SampleCount * 1000.0 / GridRateSps;
        }
    }

    /// <summary>Time of a sample, in milliseconds.</summary>
    public double TimeAtMs(int index)
    {
        if (!(GridRateSps > 0))
        {
            return 0;
        }

        // The index is not range-checked, so an index past the end yields a time past DurationMs.
        // Example: index 250 at 10000 sps is 25 ms.
        return index * 1000.0 / GridRateSps;
    }

    public void Validate()
    {
        if (CurrentMilliAmps == null)
        {
            throw new InvalidOperationException("MeasuredBootRun.CurrentMilliAmps is empty: no samples to analyze.");
        }

        // Two samples is the minimum for any slope or interval between samples.
        if (SampleCount < 2)
        {
            throw new InvalidOperationException("MeasuredBootRun holds only " + SampleCount.ToString() +
                " samples; two is the minimum.");
        }

        // Without the rate nothing in this run has a time position.
        if (GridRateSps <= 0 || double.IsNaN(GridRateSps) || double.IsInfinity(GridRateSps))
        {
            throw new InvalidOperationException("MeasuredBootRun.GridRateSps must be > 0 — with the sample rate unrecorded, no stage time position can be computed at all.");
        }

        // One non-finite sample rejects the whole run, since any average or band test through it
        // would turn NaN.
        for (int i = 0; i < CurrentMilliAmps.Length; i++)
        {
            if (double.IsNaN(CurrentMilliAmps[i]) || double.IsInfinity(CurrentMilliAmps[i]))
            {
                throw new InvalidOperationException("MeasuredBootRun.CurrentMilliAmps index " + i.ToString() + " is not a finite number.");
            }
        }
    }

    /// <summary>
    /// Index of the sample nearest <paramref name="milliseconds"/>, clamped into
    /// range so a window edge that lands slightly outside the run does not fail.
    /// </summary>
    public int IndexAtMs(double milliseconds)
    {
        // Unlike TimeAtMs, this test lets a NaN rate through, and the cast of a NaN product to int
        // is undefined in value, so call Validate first.
        if (GridRateSps <= 0)
        {
            return 0;
        }

        // Rounds to nearest with banker's rounding by default. Example: 12.35 ms at 10000 sps is
        // 123.5, which rounds to 124.
        int index = (int)Math.Round(milliseconds * GridRateSps / 1000.0);
        if (index < 0)
        {
            return 0;
        }

        if (index >= SampleCount)
        {
            // On an empty run SampleCount is 0, so this returns -1.
            return SampleCount - 1;
        }

        return index;
    }
}
