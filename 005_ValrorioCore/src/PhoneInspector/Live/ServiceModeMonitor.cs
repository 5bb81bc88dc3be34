/*
 * Samples the probe, turns each sample into a reading through the detector, and folds settled
 * readings into the shared live session, which holds current state, connection, device identity,
 * ADB authorisation, events and the evidence timeline. RunAsync takes one sample at once and then
 * one per timer tick until cancelled, and StepAsync can also be called directly. Apply decides
 * which events to emit by comparing each settled reading with the session's stored state, and only
 * then overwrites those fields, so events carry the prior state as their old state. Each emitted
 * event is recorded in the session and raised through Observed.
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>
/// Continuously samples for the device's service mode, drives a
/// <see cref="ServiceModeLiveSession"/>, maintains its live-evidence timeline, and emits
/// <see cref="ServiceModeEvent"/>s (blueprint §3).
/// </summary>
public sealed class ServiceModeMonitor : IServiceModeMonitor
{
    private readonly IServiceModeProbe _probe;
    private readonly IServiceModeDetector _detector;
    /// <summary>
    /// Number of consecutive identical readings required before a state is applied; at least 1
    /// after construction.
    /// </summary>
    private readonly int _stability;

    // Debounce window: the state most recently observed and how many consecutive samples
    // it has held. A change of state is not *applied* to the session until it has held for
    // `_stability` samples (a flapping USB enumeration must not register a mode change).
    private ServiceModeState _candidate;
    private int _candidateRun;
    /// <summary>
    /// False until the first settled reading is applied, so that reading produces events even when
    /// it equals the session's starting state.
    /// </summary>
    private bool _sampled;
    /// <summary>
    /// Chooses ModeDetected for the first connected detection and ModeChanged for every one after
    /// it.
    /// </summary>
    private bool _deviceDetected;
    /// <summary>
    /// Detail of the last applied Adb reading, null whenever the state is not Adb, so authorisation
    /// events fire on changes rather than on every sample.
    /// </summary>
    private string? _lastAdbDetail;

    public ServiceModeMonitor(IServiceModeProbe probe, IServiceModeDetector detector,
        ServiceModeLiveSession session, int stability = 1)
    {
        _probe = probe;
        _detector = detector;
        Session = session;
        // A stability of 0 or less becomes 1, meaning every sample is applied immediately.
        _stability = stability < 1 ? 1 : stability;
    }

    /// <inheritdoc />
    public ServiceModeLiveSession Session { get; }

    /// <inheritdoc />
    public event EventHandler<ServiceModeEvent>? Observed;

    /// <summary>One sample → apply its reading through the <see cref="ServiceModeLiveSession"/>.</summary>
    public async Task StepAsync(CancellationToken ct)
    {
        ServiceModeSignals signals = await _probe.SampleAsync(ct).ConfigureAwait(false);
        ServiceModeReading reading = _detector.Detect(signals);
        Apply(reading);
    }

    /// <inheritdoc />
    public async Task RunAsync(TimeSpan interval, CancellationToken ct)
    {
        try
        {
            await StepAsync(ct).ConfigureAwait(false);
            using var timer = new PeriodicTimer(interval);
            // Cancellation surfaces as OperationCanceledException, which the first catch swallows.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                await StepAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* clean stop */ }
        catch (Exception ex)
        {
            // Any other failure ends the loop for good; it is recorded as a session error and an
            // Error event whose old and new states are both the current state.
            Session.AddError(ex.Message);
            Emit(ServiceModeEventType.Error, Session.CurrentState, Session.CurrentState,
                Confidence.Unknown, detail: ex.Message, [], DateTimeOffset.UtcNow);
        }
    }

    private void Apply(ServiceModeReading reading)
    {
        // --- debounce: a state change must hold for `_stability` samples ------------
        if (reading.State == _candidate)
            _candidateRun++;
        else
        {
            // With stability 3, readings Adb, Adb, Fastboot, Fastboot, Fastboot apply nothing
            // until the fifth sample; Adb never reached 3, so it was never applied.
            _candidate = reading.State;
            _candidateRun = 1;
        }

        // Once settled, each further identical reading keeps passing this check, and the no-change
        // test below discards it.
        if (_candidateRun < _stability)
            return; // still settling — apply nothing this sample (blueprint §3 re-check)

        bool first = !_sampled;
        ServiceModeState previous = Session.CurrentState;
        ConnectionState oldConnection = Session.Connection;
        ConnectionState newConnection = reading.State.ConnectionFor();

        bool stateChanged = reading.State != previous;
        bool connectionChanged = newConnection != oldConnection;
        // Staying in Adb while the detail moves, for example from unauthorized to authorized,
        // counts as a change on its own.
        bool adbChanged = reading.State == ServiceModeState.Adb && reading.Detail != _lastAdbDetail;

        // Nothing at all observable moved (not even a first observation): no event, no evidence.
        if (!first && !stateChanged && !connectionChanged && !adbChanged)
            return;

        // Evidence is added below only if this pass recorded at least one event.
        int evidenceAddedFrom = Session.Events.Count;

        // --- connection transitions -------------------------------------------------
        if (newConnection == ConnectionState.Connected && oldConnection != ConnectionState.Connected)
            Emit(ServiceModeEventType.DeviceConnected, previous, reading);
        else if (newConnection == ConnectionState.Disconnected && oldConnection == ConnectionState.Connected)
        {
            Emit(ServiceModeEventType.DeviceDisconnected, previous, reading);
            // Only a drop from Connected records a disconnect; moving from Unknown to Disconnected
            // records nothing here.
            Session.RecordTransition(reading.TimestampUtc, SessionStatus.DeviceDisconnected);
        }

        // --- device identity ---------------------------------------------------------
        string? serial = reading.DeviceSerial;
        if (serial is { Length: > 0 })
        {
            string? previousIdentity = Session.DeviceIdentity;
            // A first serial is simply stored; a differing later serial emits an identity change.
            // A null or empty serial leaves the stored identity alone.
            if (previousIdentity is not null && !string.Equals(previousIdentity, serial, StringComparison.Ordinal))
                Emit(ServiceModeEventType.DeviceIdentityChanged, previous, reading);
            Session.DeviceIdentity = serial;
        }

        // --- state machine -------------------------------------------------------------
        if (stateChanged && (previous.IsConnected() || reading.State.IsConnected()))
            Session.RecordStateChange(new StateTransition(
                reading.TimestampUtc, previous, reading.State));

        // --- detection events (blueprint §3) -----------------------------------------------
        if (reading.State.IsConnected() && (first || stateChanged))
        {
            // The first detection of this monitor's lifetime is ModeDetected; every later
            // connected mode change is ModeChanged, even after a disconnect.
            Emit(_deviceDetected ? ServiceModeEventType.ModeChanged : ServiceModeEventType.ModeDetected,
                previous, reading);
            _deviceDetected = true;

            // This extra event is emitted in addition to ModeDetected or ModeChanged.
            if (reading.State == ServiceModeState.Recovery)
                Emit(ServiceModeEventType.RecoveryDetected, previous, reading);
            else if (reading.State is ServiceModeState.Fastboot or ServiceModeState.Bootloader)
                Emit(ServiceModeEventType.BootloaderDetected, previous, reading);
        }

        // --- ADB authorisation (blueprint §3) ----------------------------------------------
        if (reading.State == ServiceModeState.Adb)
        {
            // Details other than these two values emit nothing and leave AdbAuthorized as it was.
            if (reading.Detail == "authorized" && _lastAdbDetail != "authorized")
                Emit(ServiceModeEventType.AdbAuthorized, previous, reading);
            else if (reading.Detail == "unauthorized" && _lastAdbDetail != "unauthorized")
                Emit(ServiceModeEventType.AdbUnauthorized, previous, reading);

            _lastAdbDetail = reading.Detail;
            Session.AdbAuthorized = reading.Detail switch
            {
                "authorized" => true,
                "unauthorized" => false,
                _ => Session.AdbAuthorized,   // any other detail: keep
            };
        }
        else
        {
            // Clearing this means re-entering Adb with the same detail emits its authorisation
            // event again.
            _lastAdbDetail = null;
            Session.AdbAuthorized = null;
        }

        // --- evidence (blueprint §6) -------------------------------------------------------
        if (Session.Events.Count > evidenceAddedFrom)
        {
            // One evidence entry per applied pass, whatever the number of events; the channel
            // comes from the first source, or Unknown when there are none.
            Session.Timeline.Add(new LiveEvidence(
                reading.TimestampUtc,
                reading.Sources.Count > 0 ? reading.Sources[0].Channel : SourceChannel.Unknown,
                "ServiceMode",
                reading.State.ToString(),
                reading.State,
                reading.Confidence));
            Emit(ServiceModeEventType.EvidenceUpdated, previous, reading);
        }

        // These updates come last because the events above read the previous state and connection
        // from the session.
        _sampled = true;
        Session.PreviousState = previous;
        Session.CurrentState = reading.State;
        Session.Connection = newConnection;
    }

    private void Emit(ServiceModeEventType type, ServiceModeState oldState, ServiceModeReading reading) =>
        Emit(type, oldState, reading.State, reading.Confidence, reading.Detail,
            reading.Sources, reading.TimestampUtc);

    private void Emit(ServiceModeEventType type, ServiceModeState oldState,
        ServiceModeState newState, Confidence confidence, string? detail,
        IReadOnlyList<Valrorio.Core.PhoneInspector.Abstractions.SourceRef> sources,
        DateTimeOffset timestampUtc)
    {
        var ev = new ServiceModeEvent(timestampUtc, type, oldState, newState,
            confidence, detail, sources);
        Session.RecordEvent(ev);
        // Handlers run synchronously after the event is recorded; an exception thrown by one
        // propagates back through Apply to the caller.
        Observed?.Invoke(this, ev);
    }
}
