/*
 * Builds a boot profile from five synthetic annotated runs and checks how BootAnalyzer judges new
 * runs against it. Profile() applies the default config, defines two rising-edge stages and hands
 * the runs to BootProfileBuilder.Build. The tests then check three cases: a normal run passes, a
 * run with a weak boot stage deviates, and the analyzer refuses a profile whose config or grid
 * rate does not match its own.
 */
using Valrorio.Core.Boot;
using Valrorio.Core.Config;
using Xunit;

namespace Valrorio.Core.Tests;

public class BootAnalyzerTests
{
    // 1000 Sps, 1.5 s: ~50 mA until the edge, ~250 mA after it; a small wobble keeps the band open.
    static MeasuredBootRun Run(double edgeMs, double highMa = 250) => new MeasuredBootRun
    {
        GridRateSps = 1000, ApertureMicroseconds = 532,
        CurrentMilliAmps = Enumerable.Range(0, 1500).Select(i => (i < edgeMs ? 50.0 : highMa) + 3 * Math.Sin(i * 0.37 + edgeMs)).ToArray(),
    };

    /// <summary>
    /// The five edges (495 to 505 ms) spread the runs, so the profile's band has width around the
    /// edge. Each run is annotated with "pwr" from 0 to its edge and "boot" from its edge to 1500
    /// ms.
    /// </summary>
    static BootProfile Profile()
    {
        var options = new BootProfileBuildOptions { DeviceId = "A10", Platform = BootPlatform.Qualcomm };
        // The profile is built under these default settings, and MismatchedSettingsAreRefused
        // depends on that by changing one of them.
        options.ApplyConfig(ValrorioConfig.Defaults());
        options.Definitions.Add(new StageDefinition { StageKey = "pwr", Ordinal = 0, BoundaryKind = BoundaryKind.RisingEdge, BoundaryThresholdMilliAmps = 20 });
        options.Definitions.Add(new StageDefinition { StageKey = "boot", Ordinal = 1, BoundaryKind = BoundaryKind.RisingEdge, BoundaryThresholdMilliAmps = 150 });
        var units = new[] { 495.0, 498, 500, 502, 505 }.Select(edge => new AnnotatedBootRun
        {
            Run = Run(edge),
            Stages = { new StageAnnotation { StageKey = "pwr", TStartMs = 0, TEndMs = edge }, new StageAnnotation { StageKey = "boot", TStartMs = edge, TEndMs = 1500 } },
        }).ToList();
        return BootProfileBuilder.Build(units, options);
    }

    [Fact]
    public void NormalRunIsObservedAndALowRunDeviates()
    {
        var profile = Profile();
        var normal = new BootAnalyzer().Analyze(profile, Run(501));
        Assert.Equal(new[] { "pwr", "boot" }, normal.Stages.Select(s => s.StageKey));
        Assert.Equal(StageStatus.Observed, normal.Find("boot").Status);
        Assert.Null(normal.FirstDeviatingStageKey);

        // Only the boot stage's level drops, from 250 to 170 mA, so "boot" should be the first
        // stage that deviates while "pwr" stays the same.
        var weak = new BootAnalyzer().Analyze(profile, Run(501, highMa: 170));
        Assert.NotEqual(StageStatus.Observed, weak.Find("boot").Status);
        Assert.Equal("boot", weak.FirstDeviatingStageKey);
    }

    [Fact]
    public void ALowRunWithOneSpikeIsUnderCurrent()
    {
        var run = Run(501, highMa: 170);
        // At 1000 Sps, index 1000 is 1000 ms, inside the boot stage, so a single 300 mA sample
        // there must not lift the stage out of UnderCurrent.
        run.CurrentMilliAmps[1000] = 300;
        var boot = new BootAnalyzer().Analyze(Profile(), run).Find("boot");
        Assert.Equal(DeviationClass.UnderCurrent, boot.Deviation);
    }

    [Fact]
    public void MismatchedSettingsAreRefused()
    {
        var profile = Profile();
        var config = ValrorioConfig.Defaults();
        // Raising one setting by 1 is enough to change the analyzer's config from the one the
        // profile was built with.
        config.Set("feature.minimum_samples_for_slope", config.Get("feature.minimum_samples_for_slope") + 1);
        Assert.Throws<ProfileConfigMismatchException>(() => new BootAnalyzer(config).Analyze(profile, Run(500)));
        var otherRate = Run(500);
        // A different grid rate is refused with InvalidOperationException, not with the
        // config-mismatch exception.
        otherRate.GridRateSps = 2000;
        Assert.Throws<InvalidOperationException>(() => new BootAnalyzer().Analyze(profile, otherRate));
    }
}
