/*
 * Compares a measured current wave against a reference profile that has a median curve, a
 * tolerance band and named segments. The ComparabilityInput decides whether a score is given at
 * all. The tests also save a profile with ReferenceProfileFile, load it back, and check that bad
 * text is refused with the line number.
 */
using Valrorio.Core.Model;
using Valrorio.Core.Reference;
using Valrorio.Core.Similarity;
using Xunit;

namespace Valrorio.Core.Tests;

public class WaveComparatorTests
{
    // 1 s at 100 Sps: 100 mA for the first half, 300 mA after, band +-10 mA.
    static WaveReferenceProfile Profile()
    {
        // The step is at sample 50, which is 0.5 s at 100 Sps, exactly where the idle and boot
        // segments meet.
        var median = Enumerable.Range(0, 100).Select(i => i < 50 ? 100.0 : 300.0).ToArray();
        var p = new WaveReferenceProfile
        {
            DeviceId = "A10", Scenario = "power_on", GridRateSps = 100, DurationSeconds = 1.0, BandFloorMilliAmps = 5, UnitCount = 5,
            MedianCurveMilliAmps = median,
            BandLowMilliAmps = median.Select(v => v - 10).ToArray(),
            BandHighMilliAmps = median.Select(v => v + 10).ToArray(),
        };
        p.Segments.Add(new WaveSegment { Id = "idle", Label = "Idle", StartSeconds = 0, EndSeconds = 0.5 });
        p.Segments.Add(new WaveSegment { Id = "boot", Label = "Boot", StartSeconds = 0.5, EndSeconds = 1.0 });
        // Requiring a connected battery is what makes Input(battery: null) incomparable.
        p.Tolerance.RequiresBatteryConnected = true;
        return p;
    }

    /// <summary>
    /// The wave has 101 points, from 0 to 1.00 s inclusive, against the profile's 100 grid points.
    /// </summary>
    static MeasuredWave Wave(Func<int, double> ma) => new MeasuredWave
    {
        TimeSeconds = Enumerable.Range(0, 101).Select(i => i / 100.0).ToArray(),
        CurrentMilliAmps = Enumerable.Range(0, 101).Select(ma).ToArray(),
    };

    static ComparabilityInput Input(bool? battery = true) => new ComparabilityInput
    {
        SampleRateSps = 100, RecordedDurationSeconds = 1.0, HasRawCounts = true, Integrity = SessionIntegrity.Ok,
        Conditions = new TestConditions { BatteryConnected = battery },
    };

    [Fact]
    public void MatchingWaveScoresAboveADeviatingOne()
    {
        var profile = Profile();
        // 101 and 298 mA both lie within the ±10 mA band around 100 and 300 mA.
        var good = new WaveComparator().Compare(Wave(i => i < 50 ? 101 : 298), profile, Input());
        Assert.True(good.Comparability.IsComparable);
        Assert.Equal(2, good.Segments.Count);
        Assert.All(good.Segments, s => Assert.Equal(DeviationDirection.WithinBand, s.DeviationDirection));

        // 450 mA is far above the boot band's upper edge of 310 mA. That puts the boot segment
        // AboveBand, makes it the worst segment and lowers the score.
        var bad = new WaveComparator().Compare(Wave(i => i < 50 ? 100 : 450), profile, Input());
        Assert.Equal(DeviationDirection.AboveBand, bad.Segments[1].DeviationDirection);
        Assert.True(bad.Score < good.Score);
        Assert.Equal("boot", bad.WorstSegment().SegmentId);
    }

    [Fact]
    public void IncomparableCaptureIsRefusedWithoutScore()
    {
        // An unknown battery state with a battery-requiring profile, or no profile at all, gives
        // IsComparable false and no score.
        var result = new WaveComparator().Compare(Wave(i => 100), Profile(), Input(battery: null));
        Assert.False(result.Comparability.IsComparable);
        Assert.Null(result.Score);
        Assert.False(new WaveComparator().Compare(Wave(i => 100), null, Input()).Comparability.IsComparable);
    }

    [Fact]
    public void ProfileFileRoundTripsAndRejectsBadText()
    {
        var path = Path.GetTempFileName();
        ReferenceProfileFile.Save(path, Profile());
        var loaded = ReferenceProfileFile.Load(path);
        Assert.Equal(Profile().MedianCurveMilliAmps, loaded.MedianCurveMilliAmps);
        Assert.Equal(new[] { "idle", "boot" }, loaded.Segments.Select(s => s.Id));
        Assert.True(loaded.Tolerance.RequiresBatteryConnected);

        File.WriteAllText(path, File.ReadAllText(path).Replace("grid_rate_sps=100", "grid_rate_sps=abc"));
        Assert.Contains("Line 6", Assert.Throws<InvalidDataException>(() => ReferenceProfileFile.Load(path)).Message);
        File.WriteAllText(path, "SOMETHING-ELSE 1\n");
        Assert.Throws<InvalidDataException>(() => ReferenceProfileFile.Load(path));
        File.Delete(path);
    }
}
