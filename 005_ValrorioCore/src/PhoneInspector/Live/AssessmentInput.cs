
namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>
/// A self-contained snapshot of live service-mode signals handed to an assessment engine
/// (blueprint axis C's contract, produced by the axis-C engine, blueprint §5).
/// Mirrors the shape of <c>Valrorio.Core.Intelligence.Handoff.DecodeHandoff</c>.
/// </summary>
public sealed record AssessmentInput(
    ServiceModeState CurrentState,
    string? DeviceIdentity,
    IReadOnlyList<StateTransition> Transitions,
    IReadOnlyList<LiveEvidence> Evidence,
    string? SnapshotSummary,
    bool? AdbAuthorized,
    DateTimeOffset GeneratedUtc);
