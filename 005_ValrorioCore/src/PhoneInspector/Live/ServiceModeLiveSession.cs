/*
 * Records one live service-mode session. Events, transitions, errors, warnings and evidence
 * accumulate in append-only lists, while state, connection, identity and authorization are set
 * from within the assembly. The session ends when End, or RecordTransition, stamps EndUtc and a
 * status. BuildAssessmentInput copies the transitions and evidence into arrays, so later additions
 * do not change an input that was already built.
 */
namespace Valrorio.Core.PhoneInspector.Live;
/// <summary>
/// Entries exposes the live list itself rather than a copy, so readers see later Adds. The
/// session's Evidence property returns this same list.
/// </summary>
public sealed class LiveEvidenceTimeline { readonly List<LiveEvidence> _entries = new(); public IReadOnlyList<LiveEvidence> Entries => _entries; public void Add(LiveEvidence e) => _entries.Add(e); public int Count => _entries.Count; }
public sealed class ServiceModeLiveSession : IServiceModeSession {
    readonly List<ServiceModeEvent> _events = new(); readonly List<StateTransition> _transitions = new(); readonly List<string> _errors = new(); readonly List<string> _warnings = new(); readonly LiveEvidenceTimeline _timeline = new();
    public string SessionId { get; }
    public DateTimeOffset StartUtc { get; }
    public DateTimeOffset? EndUtc { get; private set; }
    public ServiceModeState CurrentState { get; internal set; }
    public ServiceModeState PreviousState { get; internal set; }
    public ConnectionState Connection { get; internal set; }
    public string? DeviceIdentity { get; internal set; }
    public SessionStatus Status { get; internal set; }
    public string? SnapshotSummary { get; private set; }
    public bool? AdbAuthorized { get; internal set; }
    public LiveEvidenceTimeline Timeline => _timeline;
    public IReadOnlyList<ServiceModeEvent> Events => _events;
    public IReadOnlyList<StateTransition> Transitions => _transitions;
    public IReadOnlyList<LiveEvidence> Evidence => Timeline.Entries;
    public IReadOnlyList<string> Errors => _errors;
    public IReadOnlyList<string> Warnings => _warnings;
    public ServiceModeLiveSession(string sessionId, DateTimeOffset startUtc) { SessionId = sessionId; StartUtc = startUtc; }
    /// <summary>
    /// Once ended, the result is fixed: a start of 10:00 and an end of 10:05 give five minutes for
    /// any nowUtc. While the session is open, the span grows with nowUtc.
    /// </summary>
    public TimeSpan DurationAt(DateTimeOffset nowUtc) => (EndUtc ?? nowUtc) - StartUtc;
    internal void Add(ServiceModeEvent e) => _events.Add(e);
    internal void Add(StateTransition t) => _transitions.Add(t);
    internal void AddError(string e) => _errors.Add(e);
    internal void AddWarn(string w) => _warnings.Add(w);
    public void RecordSnapshot(string summary) => SnapshotSummary = summary;
    /// <summary>
    /// Nothing stops a second call; the later time and status replace the earlier ones.
    /// </summary>
    internal void End(DateTimeOffset at, SessionStatus status) { EndUtc = at; Status = status; }
    /// <summary>
    /// RecordEvent and RecordStateChange just forward to the matching Add overloads.
    /// </summary>
    internal void RecordEvent(ServiceModeEvent e) => Add(e);
    internal void RecordStateChange(StateTransition t) => Add(t);
    /// <summary>A session status change (e.g. the device went away) ends the session at that time; see End.</summary>
    internal void RecordTransition(DateTimeOffset at, SessionStatus status) => End(at, status);
    /// <summary>
    /// Only CurrentState is passed, not PreviousState, Connection or Status. The same nowUtc also
    /// serves as the input's reference time.
    /// </summary>
    public AssessmentInput BuildAssessmentInput(DateTimeOffset nowUtc) => new(CurrentState, DeviceIdentity, _transitions.ToArray(), Timeline.Entries.ToArray(), SnapshotSummary, AdbAuthorized, nowUtc);
}
