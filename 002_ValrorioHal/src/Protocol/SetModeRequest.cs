/*
 * Describes a tool configuration of timing, averaging, gain range, ADC rate and link mode, with
 * factory methods for preset values.
 */
using Valrorio.Core.Model;

namespace Valrorio.Hal.Protocol;

public sealed class SetModeRequest
{
    public ToolKind Tool { get; set; }
    public int ReadPeriodMicroseconds { get; set; }
    public int ConversionTimeMicroseconds { get; set; }
    public int Averaging { get; set; }
    public PgaRange Pga { get; set; }
    public int AdcDataRateSps { get; set; }
    public int PreTriggerMilliseconds { get; set; }
    public int ReadingsPerPin { get; set; }
    public int SettlingLimitMilliseconds { get; set; }
    public LinkMode Link { get; set; }

    /// <summary>
    /// Builds a new instance on each call, so a caller can change the result without affecting
    /// later defaults; the 500 µs read period is longer than the 332 µs conversion time.
    /// </summary>
    public static SetModeRequest CurrentWaveDefault() => new()
    {
        Tool = ToolKind.CurrentWave,
        ReadPeriodMicroseconds = 500,
        ConversionTimeMicroseconds = 332,
        Averaging = 1,
        Pga = PgaRange.Fs512mV,
        AdcDataRateSps = 128,
        PreTriggerMilliseconds = 500,
        ReadingsPerPin = 16,
        SettlingLimitMilliseconds = 500,
        Link = LinkMode.Testing,
    };

    /// <summary>
    /// Reuses every CurrentWave setting and changes only Tool, so any change to CurrentWaveDefault
    /// also changes this preset.
    /// </summary>
    public static SetModeRequest DiodeModeDefault()
    {
        var request = CurrentWaveDefault();
        request.Tool = ToolKind.DiodeMode;
        return request;
    }
}
