/*
 * Settable integer tallies of telemetry integrity problems, plus one ProbeStatusFlags value; the
 * class has no logic, so callers increment and read each property themselves.
 */
using Valrorio.Core.Ports;

namespace Valrorio.App.Services;

/// <summary>Host-side telemetry integrity counter block.</summary>
public sealed class IntegrityCounters
{
    // Integrity
    public int CrcErrors { get; set; }
    public int SequenceGaps { get; set; }
    public int ConsumeErrors { get; set; }
    public int SequenceRestarts { get; set; }
    public int BlockIndexGaps { get; set; }
    public int DroppedSamples { get; set; }
    public int DroppedBlocks { get; set; }
    public int OverrunEvents { get; set; }
    public int SamplesWithoutCalibration { get; set; }
    public int UnsupportedVersionFrames { get; set; }

    /// <summary>
    /// Holds the default ProbeStatusFlags value until a caller assigns it.
    /// </summary>
    public ProbeStatusFlags LatchedStatus { get; set; }
}
