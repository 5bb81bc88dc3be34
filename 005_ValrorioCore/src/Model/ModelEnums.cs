/*
 * Small enums shared by the model layer. Each relies on its declared order, so the stored integer
 * values shift if members are inserted.
 */
namespace Valrorio.Core.Model
{
    public enum DiodeUnavailableReason
    {
        None,
        ModuleAbsent,
        CalibrationChecksumFailed,
        SelfTestFailed,
        NotSupportedBySource
    }

    public enum LinkMode
    {
        Concurrent,
        ExclusiveUsb,
        Testing
    }

    /// <summary>
    /// Ordered from the widest full-scale span to the narrowest; each name gives the span in
    /// millivolts.
    /// </summary>
    public enum PgaRange
    {
        Fs6144mV,
        Fs4096mV,
        Fs2048mV,
        Fs1024mV,
        Fs512mV,
        Fs256mV
    }

    public enum PointQuality
    {
        Ok,
        Unstable,
        SettlingIncomplete
    }

    public enum ProbePolarity
    {
        SourceToTip,
        SourceToGround
    }

    public enum ReadingState
    {
        Finite,
        AtCompliance
    }

    public enum SessionIntegrity
    {
        Ok,
        Broken
    }

    public enum ToolKind
    {
        CurrentWave,
        DiodeMode,
        VoltMeter
    }
}
