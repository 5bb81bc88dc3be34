/*
 * Carries the settings used when building a reference profile. The constructor fills every
 * property with a local default, and ApplyConfig can then overwrite the band floor and the two
 * percentiles from configuration, leaving the rest as they were set.
 */
using Valrorio.Core.Config;

namespace Valrorio.Core.Reference;

/// <summary>
/// Viitekuju loomise option.
/// </summary>
public sealed class ProfileBuildOptions
{
    public string DeviceId { get; set; }
    public string Scenario { get; set; }
    public string ProbeHardwareRevisionMin { get; set; }
    public int GridRateSps { get; set; }
    public int ApertureMicroseconds { get; set; }
    public double DurationSeconds { get; set; }
    public int MaxJitterP99Microseconds { get; set; }
    public double BandFloorMilliAmps { get; set; }
    public int SegmentCount { get; set; }
    public double LowPercentile { get; set; }
    public double HighPercentile { get; set; }
    public string PackVersion { get; set; }

    public ProfileBuildOptions()
    {
        DeviceId = "dev-lokal";
        Scenario = "power_on";
        ProbeHardwareRevisionMin = "C3-INA219";
        GridRateSps = 200;
        ApertureMicroseconds = 532;
        DurationSeconds = 5.0;
        MaxJitterP99Microseconds = 0;
        BandFloorMilliAmps = 5.0;
        SegmentCount = 5;
        // The percentile bounds are fractions, 0.05 and 0.95 by default, and ApplyConfig replaces
        // both together.
        LowPercentile = 0.05;
        HighPercentile = 0.95;
        PackVersion = "lokal-dev";
    }

    /// <summary>
    /// Apply BandFloorMilliAmps/LowPercentile/HighPercentile from ValrorioConfig. Other options
    /// stay unchanged.
    /// </summary>
    public void ApplyConfig(ValrorioConfig config)
    {
        // A null config is ignored, so the constructor defaults or earlier assignments stay in
        // force.
        if (config == null) return;
        LowPercentile = config.Get("profile.wave_low_percentile");
        HighPercentile = config.Get("profile.wave_high_percentile");
        BandFloorMilliAmps = config.Get("profile.band_floor_ma");
    }
}
