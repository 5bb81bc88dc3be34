/*
 * Enumerations and a read-only session contract for live service-mode monitoring. The session
 * reports the current and previous mode, connection state, device identity and status. It also
 * holds lists of events, evidence and transitions, and builds an AssessmentInput for the recovery
 * assessment contracts.
 */
using System;
using System.Collections.Generic;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Live
{
    public enum OperationKind
    {
        Observe,
        Modify
    }

    public enum RiskLevel
    {
        None,
        Low,
        Medium,
        High
    }

    public enum ConnectionState
    {
        Unknown,
        Connected,
        Disconnected
    }

    public enum SessionStatus
    {
        Running,
        Completed,
        DeviceDisconnected
    }

    public enum ServiceModeState
    {
        Unknown,
        NormalAndroid,
        Adb,
        Fastboot,
        Recovery,
        Bootloader,
        Download,
        EDL,
        VendorService,
        Other,
        /// <summary>
        /// Disconnected here is a mode value, separate from ConnectionState.Disconnected and
        /// SessionStatus.DeviceDisconnected in the other two enums.
        /// </summary>
        Disconnected
    }

    public enum ServiceModeEventType
    {
        DeviceConnected,
        DeviceDisconnected,
        ModeDetected,
        ModeChanged,
        AdbAuthorized,
        AdbUnauthorized,
        BootloaderDetected,
        RecoveryDetected,
        StorageDetected,
        DeviceIdentityChanged,
        EvidenceUpdated,
        Error,
        Warning
    }

    /// <summary>Read-mostly view: properties and collections only, no
    /// mutation path for a caller to accidentally reach.</summary>
    public interface IServiceModeSession
    {
        string SessionId { get; }

        ServiceModeState CurrentState { get; }
        ServiceModeState PreviousState { get; }
        ConnectionState Connection { get; }
        string DeviceIdentity { get; }
        SessionStatus Status { get; }

        IReadOnlyList<ServiceModeEvent> Events { get; }
        IReadOnlyList<LiveEvidence> Evidence { get; }
        IReadOnlyList<StateTransition> Transitions { get; }

        string SnapshotSummary { get; }

        /// <summary>
        /// The current time is passed in by the caller rather than supplied by the session.
        /// </summary>
        AssessmentInput BuildAssessmentInput(DateTimeOffset nowUtc);
    }
}
