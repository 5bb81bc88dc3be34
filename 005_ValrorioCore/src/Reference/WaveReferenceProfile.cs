using System;
using System.Collections.Generic;

namespace Valrorio.Core.Reference;

/// <summary>
/// Viiteprofiil: mediaankõver ja lubatud riba ühtlasel ajavõrgul, mille vastu mõõdetud lainet võrreldakse.
/// </summary>
public sealed class WaveReferenceProfile
{
    public string DeviceId { get; set; } = "";
    public string Scenario { get; set; } = "";
    public string ProbeHardwareRevisionMin { get; set; } = "";
    public string PackVersion { get; set; } = "";
    public int GridRateSps { get; set; }
    public int ApertureMicroseconds { get; set; }
    public double DurationSeconds { get; set; }
    public int MaxJitterP99Microseconds { get; set; }
    /// <summary>Units the curve and band were built from.</summary>
    public int UnitCount { get; set; }
    /// <summary>Floor under the width of the band, in mA.</summary>
    public double BandFloorMilliAmps { get; set; }
    public DateTime ValidatedAtUtc { get; set; }
    /// <summary>Never null on a new profile: the loader writes into it key by key.</summary>
    public ReferenceTolerance Tolerance { get; set; } = new ReferenceTolerance();
    public List<WaveSegment> Segments { get; set; } = new List<WaveSegment>();
    public double[] MedianCurveMilliAmps { get; set; } = new double[0];
    public double[] BandLowMilliAmps { get; set; } = new double[0];
    public double[] BandHighMilliAmps { get; set; } = new double[0];

    /// <summary>Grid points; zero when no median curve was set.</summary>
    public int PointCount
    {
        get { return MedianCurveMilliAmps != null ? MedianCurveMilliAmps.Length : 0; }
    }

    /// <summary>Time of grid point <paramref name="index"/> in seconds from the trigger.</summary>
    public double TimeAt(int index)
    {
        return (double)index / GridRateSps;
    }

    /// <summary>Band width at a point, never below BandFloorMilliAmps, so a zero-width band still divides.</summary>
    public double EffectiveBandWidthAt(int index)
    {
        return Math.Max(BandHighMilliAmps[index] - BandLowMilliAmps[index], BandFloorMilliAmps);
    }

    /// <summary>Throws when the profile cannot be compared against: bad grid, floor, curve or segments.</summary>
    public void Validate()
    {
        if (GridRateSps <= 0)
            throw new InvalidOperationException("GridRateSps must be > 0.");
        if (!(BandFloorMilliAmps > 0) || double.IsInfinity(BandFloorMilliAmps))
            throw new InvalidOperationException("BandFloorMilliAmps must be a finite number > 0.");
        int n = PointCount;
        if (n < 2)
            throw new InvalidOperationException("Median curve is too short.");
        if (BandLowMilliAmps == null || BandLowMilliAmps.Length != n || BandHighMilliAmps == null || BandHighMilliAmps.Length != n)
            throw new InvalidOperationException("Band length does not match the median curve.");
        for (int i = 0; i < n; i++)
        {
            if (!double.IsFinite(MedianCurveMilliAmps[i]) || !double.IsFinite(BandLowMilliAmps[i]) || !double.IsFinite(BandHighMilliAmps[i]))
                throw new InvalidOperationException("Curve or band holds a value that is not a finite number at index " + i.ToString() + ".");
            // Equal low and high is allowed; only a high below low counts as inverted.
            if (BandHighMilliAmps[i] < BandLowMilliAmps[i])
                throw new InvalidOperationException("Band inverted at index " + i.ToString() + ".");
        }
        if (Segments == null)
            throw new InvalidOperationException("Segments is null.");
        for (int i = 0; i < Segments.Count; i++)
        {
            WaveSegment s = Segments[i];
            if (s == null || string.IsNullOrWhiteSpace(s.Id))
                throw new InvalidOperationException("Segment " + i.ToString() + " has no Id.");
            if (!(s.EndSeconds > s.StartSeconds))
                throw new InvalidOperationException("Segment " + s.Id + " ends before it starts.");
        }
    }
}
