using System.Collections.Generic;
using Valrorio.Core.Acquisition;
using Valrorio.Core.Config;

namespace Valrorio.Core.Boot;

/// <summary>
/// Seed values a reference build starts from before a configuration
/// overrides them.
/// </summary>
public sealed class BootProfileBuildOptions
{
    public string DeviceId { get; set; }
    public BootPlatform Platform { get; set; }

    /// <summary>Scenario identifier of the reference.</summary>
    public string Scenario { get; set; }

    public string ProbeHardwareRevisionMin { get; set; }
    public string PackVersion { get; set; }

    /// <summary>Grid each stage's median curve is resampled onto — 200 is a sensible default, not a requirement.</summary>
    public int CurvePoints { get; set; }

    public double LowPercentile { get; set; }
    public double HighPercentile { get; set; }

    /// <summary>
    /// Absolute minimum band width, in mA.
    /// </summary>
    public double BandFloorMilliAmps { get; set; }

    /// <summary>Relative MAD clamp fraction.</summary>
    public double FeatureMadFloorFraction { get; set; }

    /// <summary>Absolute MAD clamp, in current-feature units.</summary>
    public double FeatureMadFloorAbsolute { get; set; }

    public List<StageDefinition> Definitions { get; set; }

    public FeatureOptions Features { get; set; }

    /// <summary>
    /// Every filter stage that was applied to these references.
    /// </summary>
    public SignalConditioningSettings SignalConditioning { get; set; }

    public BootProfileBuildOptions()
    {
        Platform = BootPlatform.Unknown;
        Scenario = "power_on";
        // A band from the 5th to the 95th percentile, floored at 5 mA wide, until a configuration
        // overrides it.
        CurvePoints = 200;
        LowPercentile = 0.05;
        HighPercentile = 0.95;
        BandFloorMilliAmps = 5.0;
        // The relative fraction and the absolute floor are separate defaults; how the two combine
        // happens outside this class.
        FeatureMadFloorFraction = 0.02;
        FeatureMadFloorAbsolute = 0.5;
        Definitions = new List<StageDefinition>();
        Features = FeatureOptions.Default();
        SignalConditioning = SignalConditioningSettings.None();
    }

    /// <summary>
    /// Pulls every builder-owned setting out of a configuration.
    /// DeviceId/Platform/Scenario are deliberately not read from it — those
    /// belong to whichever device the reference is built against.
    /// </summary>
    public void ApplyConfig(ValrorioConfig config)
    {
        if (config == null)
        {
            // A null configuration leaves every seed value in place and ConfigFingerprint unset.
            return;
        }

        // Every listed setting is overwritten, so any option set before this call is lost.
        CurvePoints = config.GetInt("profile.curve_points");
        LowPercentile = config.Get("profile.low_percentile");
        HighPercentile = config.Get("profile.high_percentile");
        BandFloorMilliAmps = config.Get("profile.band_floor_ma");
        FeatureMadFloorFraction = config.Get("profile.feature_mad_floor_fraction");
        FeatureMadFloorAbsolute = config.Get("profile.feature_mad_floor_absolute");
        Features = FeatureOptions.From(config);
        SignalConditioning = SignalConditioningSettings.FromConfig(config);

        // Taken after all reads, so the fingerprint matches the configuration whose values were
        // applied.
        ConfigFingerprint = config.ConfigFingerprint();
    }

    /// <summary>Fingerprint of the configuration ApplyConfig read.</summary>
    public string ConfigFingerprint { get; set; }
}
