/*
 * Flat set of settable properties for display or export: connection and mode flags, info strings,
 * frame, block and sample counts, the latest raw readings, current and latched status flags, and
 * the last error texts. It mirrors most IntegrityCounters counters but has no
 * UnsupportedVersionFrames. The class holds no logic; whoever builds a snapshot fills each
 * property.
 */
using Valrorio.Core.Ports;

namespace Valrorio.App.Services;

/// <summary>View/export-ready snapshot of probe/host integrity state.</summary>
public sealed class ProbeDiagnostics
{
    /// <summary>True while the host has an active TCP connection.</summary>
    public bool Connected { get; set; }

    /// <summary>Negotiated BinaryStreaming v2 (probe-side records).</summary>
    public bool Binary { get; set; }

    public string ProbeInfo { get; set; }
    public string CalibrationInfo { get; set; }
    public int Frames { get; set; }
    public int Blocks { get; set; }
    public int Samples { get; set; }
    public int Skipped { get; set; }
    public int CrcErrors { get; set; }
    public int SequenceGaps { get; set; }
    public int ConsumeErrors { get; set; }
    public int Queued { get; set; }
    public int LastRawShunt { get; set; }
    public int LastRawBus { get; set; }
    public int SequenceRestarts { get; set; }
    public int BlockIndexGaps { get; set; }
    public int DroppedSamples { get; set; }
    public int DroppedBlocks { get; set; }
    public int OverrunEvents { get; set; }
    public int SamplesWithoutCalibration { get; set; }
    /// <summary>
    /// Same type as IntegrityCounters.LatchedStatus under a different name, kept apart from Flags
    /// below.
    /// </summary>
    public ProbeStatusFlags LatchedFlags { get; set; }
    public ProbeStatusFlags Flags { get; set; }
    /// <summary>
    /// Nullable and null by default, unlike ProbeInfo and CalibrationInfo.
    /// </summary>
    public string? LastNak { get; set; }
    public string? LastConsumeError { get; set; }
    public bool CalibrationMissing { get; set; }
}
