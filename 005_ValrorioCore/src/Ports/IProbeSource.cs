/*
 * Defines a probe sample source that is opened and closed, reports errors, status changes and
 * capability changes through events, and hands queued samples to callers in bounded batches
 * through Drain; ProbeStatusFlags carries status conditions as bits so that several can be
 * reported together.
 */
using Valrorio.Core.Model;

namespace Valrorio.Core.Ports;

/// <summary>
/// Each member is a separate bit, so combined conditions are tested with a bitwise AND or HasFlag,
/// and None means no bit is set.
/// </summary>
[Flags]
public enum ProbeStatusFlags
{
    None = 0,
    OverCurrent = 1 << 0,
    OverVoltageMeasurementPath = 1 << 1,
    ProbeDetached = 1 << 2,
    BufferOverrun = 1 << 3,
    ReadDeadlineMissed = 1 << 4,
    ModuleBusStuck = 1 << 5,
    OcpTrippedRetired = 1 << 6,
    PwmActiveRetired = 1 << 7,
    OtaAborted = 1 << 8,
    HeartbeatLost = 1 << 9,
    RailOn = 1 << 10,
    PowerKeyPressed = 1 << 11,
    Rail5V10 = 1 << 12,
    VsetMismatch = 1 << 13,
    BlePeerAttached = 1 << 14,
    AdcMisconfigured = 1 << 15,
}

/// <summary>
/// Source of probe samples.
/// </summary>
public interface IProbeSource : IDisposable
{
    bool IsConnected { get; }
    ProbeCapabilities Capabilities { get; }
    int QueuedCount { get; }

    event EventHandler<ProbeErrorEventArgs> Error;
    event EventHandler<ProbeStatusEventArgs> StatusChanged;
    event EventHandler<ProbeCapabilitiesEventArgs> CapabilitiesChanged;

    void Open();
    void Close();

    /// <summary>Move queued samples into <paramref name="destination"/>; returns the count drained.</summary>
    int Drain(IList<ProbeSample> destination, int maxCount);
}
