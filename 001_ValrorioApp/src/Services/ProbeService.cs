/*
 * Runs the app's side of the probe link. ConnectAsync opens the port and hooks the source's
 * events. PrepareSessionAsync then reads INFO, gets the device key (from ActivationService or the
 * probe), proves the session by challenge-response, and only then starts sampling. ActivateAsync
 * writes a licence token and repeats that check. Tool and read-period changes are tracked under
 * one lock: RequestTool records a pending SET_MODE, and OnFrame marks it applied when the probe
 * ACKs it. Most commands go through Send, which reads the shared _source once and turns a failed
 * write into false.
 */
using System.Diagnostics;
using Valrorio.App.Platforms.Windows;
using Valrorio.Core.Model;
using Valrorio.Core.Ports;
using Valrorio.Hal;
using Valrorio.Hal.Protocol;
using static Valrorio.Hal.Protocol.Payloads;

namespace Valrorio.App.Services;

/// <summary>
/// The app's one link to the probe: opens the port through <see cref="IProbeTransport"/>, speaks
/// the framed protocol through <see cref="FramedProbeSource"/>, authenticates the session with
/// the key <see cref="ActivationService"/> holds for the device, and carries readings, tones, the
/// UI tab, outputs, reference packs and firmware for the screens.
/// </summary>
public sealed class ProbeService
{
    /// <summary>
    /// Each return path of PrepareSessionCoreAsync and ActivateAsync maps to one value. Registered
    /// is the only one returned with Ready true. NoResponse covers no link, timeouts and dropped
    /// links. NotRegistered and KeyRejected mean a NAK came back to the key request or the
    /// challenge. AuthFailed means a reply came but did not verify.
    /// </summary>
    public enum ActivationStatus
    {
        Registered,
        NotRegistered,
        NotActivated,
        KeyRejected,
        AuthFailed,
        Rejected,
        Unauthenticated,
        NoResponse
    }

    /// <summary>What the last session check or activation came to.</summary>
    public sealed class SessionOutcome
    {
        public ActivationStatus Status { get; set; }
        /// <summary>True when instruments may run: authenticated, and activated where the probe enforces it.</summary>
        public bool Ready { get; set; }
        /// <summary>
        /// Set only by ActivateAsync, after the probe accepted the token, whatever the follow-up
        /// session check then reports.
        /// </summary>
        public bool TokenAccepted { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Outcome of <see cref="UpdateFirmware"/>, as <see cref="FirmwareUpdater.Result"/> gives it.</summary>
    public sealed class FirmwareUpdateResult
    {
        public bool Success { get; set; }
        public string Stage { get; set; }
        public string Message { get; set; }
        public bool Rebooting { get; set; }
    }

    /// <summary>A SET_MODE not acknowledged within this time is sent again.</summary>
    private const int ModeResendMs = 1000;

    private readonly IProbeTransport _transport;
    private readonly ActivationService _activation;
    private readonly ConfigStore _config;

    /// <summary>
    /// Replaced by ConnectAsync and cleared by Disconnect from any thread. Methods copy it to a
    /// local once, so a concurrent Disconnect cannot null it halfway through a call.
    /// </summary>
    private volatile FramedProbeSource _source;
    /// <summary>
    /// Guards _requestedTool, _pendingMode and _pendingSinceTicks, and the update of the applied
    /// mode when an ACK arrives.
    /// </summary>
    private readonly object _modeGate = new();
    /// <summary>
    /// The tool last asked for, even before it is acknowledged. RequestReadPeriod reuses it when
    /// only the period changes.
    /// </summary>
    private ToolKind _requestedTool = ToolKind.CurrentWave;
    private SetModeRequest _pendingMode;
    /// <summary>
    /// Stopwatch timestamp of the last SET_MODE written. It opens the ModeResendMs window during
    /// which an identical request is not sent again.
    /// </summary>
    private long _pendingSinceTicks;
    /// <summary>
    /// True once START has been written. PauseSampling, ResumeSampling and UpdateFirmware keep it
    /// in step with the stream.
    /// </summary>
    private volatile bool _sampling;
    /// <summary>
    /// Set by NoteSleep only when a connected probe was sampling. NoteWake turns it into
    /// SleepInterrupted.
    /// </summary>
    private volatile bool _asleep;

    public ProbeService(IProbeTransport transport, ActivationService activation, ConfigStore config)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _activation = activation ?? throw new ArgumentNullException(nameof(activation));
        // May be null; ProfileReadPeriod then falls back to the current-wave default.
        _config = config;
    }

    public event EventHandler ActivationChanged;
    public event EventHandler UiTabChanged;

    public bool IsConnected => _source is { IsConnected: true };
    public InfoMessage DeviceInfo { get; private set; }
    public SessionOutcome LastSession { get; private set; }

    public ToolKind AppliedTool { get; private set; } = ToolKind.CurrentWave;
    public int AppliedReadPeriodMicroseconds { get; private set; }

    public bool SleepInterrupted { get; private set; }
    public int SupplyMilliVoltsSeen { get; private set; }
    public double LastCurrentMilliAmps { get; private set; }

    public ConditionsMessage LastConditions => _source?.LastConditions;
    public ProbeStatusFlags LastStatus => _source?.LastStatus ?? ProbeStatusFlags.None;
    public bool HasTipReading => _source is { HasFreshTipReading: true };
    public bool HasTipVoltage => _source is { HasTipVoltage: true };
    public double TipMilliVolts => _source?.LastTipMilliVolts ?? 0;
    /// <summary>Changes with every CONDITIONS report, so a caller counts each tip reading once.</summary>
    public int TipReadingGeneration => _source?.ConditionsCount ?? 0;
    public int CurrentUiTab => _source?.LastUiTab?.Tab ?? 0;

    public string? LastNakText => NakText(_source?.LastNak);
    public string LastNakTextLekat => NakText(_source?.NakTerakhirTetap) ?? "";

    /// <summary>
    /// With an empty Detail the code byte is shown instead. For example, InvalidParameter without
    /// detail gives "NAK 2".
    /// </summary>
    private static string? NakText(NakMessage nak) =>
        nak == null ? null : string.IsNullOrEmpty(nak.Detail) ? "NAK " + (byte)nak.Code : nak.Detail;

    #region Connection and session

    /// <summary>Opens the port and starts reading; the session is set up by <see cref="PrepareSessionAsync"/>.</summary>
    public async Task ConnectAsync(ProbePortInfo port)
    {
        if (port == null) throw new ArgumentNullException(nameof(port));
        // Drops any earlier link first, so its events are detached and its mode state is reset
        // before the new port opens.
        Disconnect();
        if (!await _transport.RequestAccessAsync(port).ConfigureAwait(false))
            throw new InvalidOperationException("Access to " + port.DisplayName + " was not granted.");
        var source = new FramedProbeSource(_transport.Open(port, WindowsProbeTransport.DefaultBaud));
        // Handlers are attached before Open, so frames that arrive as soon as the link opens still
        // reach this service.
        source.UiTabChanged += OnUiTabChanged;
        source.FrameReceived += OnFrame;
        // Open runs on the thread pool. If it throws, the handlers are removed and the source
        // disposed, so a half-opened source is neither kept nor left raising events.
        try { await Task.Run(source.Open).ConfigureAwait(false); }
        catch
        {
            source.UiTabChanged -= OnUiTabChanged;
            source.FrameReceived -= OnFrame;
            source.Dispose();
            throw;
        }
        // Published only after Open succeeded, so IsConnected and Send never see an unopened
        // source.
        _source = source;
    }

    public void Disconnect()
    {
        var old = _source;
        // Cleared before the old source is disposed, so Send and the reading properties already
        // report no link.
        _source = null;
        DeviceInfo = null;
        LastSession = null;
        lock (_modeGate) { _pendingMode = null; _requestedTool = ToolKind.CurrentWave; }
        AppliedTool = ToolKind.CurrentWave;
        // Zero matches no real period, so the first RequestTool after the next connect always
        // sends SET_MODE.
        AppliedReadPeriodMicroseconds = 0;
        _sampling = false;
        if (old == null) return;
        old.UiTabChanged -= OnUiTabChanged;
        old.FrameReceived -= OnFrame;
        old.Dispose();
    }

    /// <summary>
    /// GET_INFO, then the device key (stored, or asked of the probe once and stored), then the
    /// challenge-response; a probe that enforces activation must also report itself activated.
    /// When ready, calibration is read and current-wave sampling starts.
    /// </summary>
    public Task<SessionOutcome> PrepareSessionAsync(int timeoutMs) => PrepareSessionCoreAsync(timeoutMs);

    private async Task<SessionOutcome> PrepareSessionCoreAsync(int timeoutMs)
    {
        var source = _source;
        if (source == null || !source.IsConnected)
            return Outcome(ActivationStatus.NoResponse, "The probe is not connected.");

        // Earlier replies and NAKs are cleared before each request. Otherwise WaitAsync could
        // return a stale answer or stop on an old NAK.
        source.ClearInfo();
        source.ClearNak();
        source.SendGetInfo();
        var info = await WaitAsync(source, () => source.LastInfo, timeoutMs).ConfigureAwait(false);
        if (info == null)
            return Outcome(ActivationStatus.NoResponse, "The probe did not answer GET_INFO.");
        DeviceInfo = info;
        // Only HMAC-SHA256 can be verified by DeviceAuth; any other scheme ends the session check
        // here.
        if (info.Scheme != AuthScheme.HmacSha256)
            return Outcome(ActivationStatus.Unauthenticated, "The probe offers no authentication this app can use.");

        string uuid = ActivationService.UuidToHex(info.Uuid);
        var record = await _activation.LoadAsync(uuid).ConfigureAwait(false);
        // A stored key is reused. Otherwise the probe is asked once and the key saved, so
        // GET_APPKEY is normally sent only on the first connect to a board.
        byte[] appKey = record != null && record.HasKey ? record.AppKey : null;
        if (appKey == null)
        {
            source.ClearAppKey();
            source.ClearNak();
            source.SendGetAppKey();
            appKey = await WaitAsync(source, () => source.LastAppKey, timeoutMs).ConfigureAwait(false);
            // Anything but exactly 32 bytes counts as no key. A NAK then reads as "not registered"
            // rather than a timeout.
            if (appKey == null || appKey.Length != 32)
                return source.LastNak != null
                    ? Outcome(ActivationStatus.NotRegistered, "This board is not registered for VALRORIO yet: " + LastNakText)
                    : Outcome(ActivationStatus.NoResponse, "The probe did not hand out its key.");
            await _activation.SaveKeyAsync(uuid, appKey).ConfigureAwait(false);
        }

        var auth = new DeviceAuth(appKey);
        try
        {
            // A fresh nonce for every session check, so the probe's earlier answers cannot be
            // replayed.
            byte[] nonce = DeviceAuth.NewNonce();
            source.ClearAuthResult();
            source.ClearNak();
            source.SendAuthBegin(nonce);
            var result = await WaitAsync(source, () => source.LastAuthResult, timeoutMs).ConfigureAwait(false);
            if (result == null)
                return source.LastNak != null
                    ? Outcome(ActivationStatus.KeyRejected, "The probe refused the session: " + LastNakText)
                    : Outcome(ActivationStatus.NoResponse, "The probe did not answer the session challenge.");
            // DeviceAuth checks the probe's answer against the stored key, the scheme, the UUID
            // and this nonce.
            if (!auth.Complete(info.Scheme, info.Uuid, nonce, result))
                return Outcome(ActivationStatus.AuthFailed, "The probe's answer does not match the key stored for it. Forget the key and connect again.");
            // auth.Clear runs in the finally block on every path, so the source is given its own
            // copy of the session key.
            source.SetSessionKey((byte[])auth.SessionKey.Clone());
        }
        finally
        {
            auth.Clear();
        }

        // Activation is checked after authentication. An unactivated probe therefore still has its
        // session key set, but sampling is not started.
        if (info.EnforcesActivation && info.Activation != ActivationState.Activated)
            return Outcome(ActivationStatus.NotActivated, "This probe is not activated yet. Enter its licence code to register it.");

        StartSampling(source);
        return Outcome(ActivationStatus.Registered, "Ready.", true);
    }

    /// <summary>Writes the licence server's token to the probe, then checks the session again.</summary>
    public async Task<SessionOutcome> ActivateAsync(byte[] token, int timeoutMs)
    {
        var source = _source;
        if (source == null || !source.IsConnected)
            return Outcome(ActivationStatus.NoResponse, "The probe is not connected.");
        // SendWriteActivationAndWait blocks until a reply or timeout, so it runs on the thread
        // pool.
        var reply = await Task.Run(() => source.SendWriteActivationAndWait(token, timeoutMs)).ConfigureAwait(false);
        if (reply.TimedOut || reply.LinkReset)
            return Outcome(ActivationStatus.NoResponse, reply.Describe());
        if (!reply.Accepted)
            return Outcome(ActivationStatus.Rejected, "The probe refused the activation token: " + reply.Describe());
        // The token is stored only when an earlier GET_INFO supplied the UUID to key it by.
        if (DeviceInfo != null)
            await _activation.SaveTokenAsync(ActivationService.UuidToHex(DeviceInfo.Uuid), token).ConfigureAwait(false);
        // The whole session check runs again, so the fresh INFO reports the new activation state.
        var outcome = await PrepareSessionCoreAsync(timeoutMs).ConfigureAwait(false);
        // Outcome already stored this same object as LastSession, so LastSession shows the flag
        // too.
        outcome.TokenAccepted = true;
        return outcome;
    }

    /// <summary>This computer forgets the key and token it holds for the board.</summary>
    public Task ForgetActivationAsync(string boardId) => _activation.ForgetAsync(boardId);

    /// <summary>
    /// Failures are recorded and announced as well as success, so LastSession always holds the
    /// latest result.
    /// </summary>
    private SessionOutcome Outcome(ActivationStatus status, string message, bool ready = false)
    {
        var outcome = new SessionOutcome { Status = status, Message = message, Ready = ready };
        LastSession = outcome;
        ActivationChanged?.Invoke(this, EventArgs.Empty);
        return outcome;
    }

    /// <summary>Polls for a reply; gives up on timeout, on a NAK, or when the link drops.</summary>
    private static async Task<T> WaitAsync<T>(FramedProbeSource source, Func<T> reply, int timeoutMs) where T : class
    {
        // Polls every 5 ms. With timeoutMs 500 that is at most about 100 checks, and Task.Delay
        // can make it fewer.
        var clock = Stopwatch.StartNew();
        while (true)
        {
            T value = reply();
            // The reply is read before the stop conditions, so a reply that arrived alongside a
            // NAK or just before the timeout is still returned.
            if (value != null || source.LastNak != null || !source.IsConnected || clock.ElapsedMilliseconds >= timeoutMs)
                return value;
            await Task.Delay(5).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Records whether a live recording was running when the app went away; NoteWake reads it
    /// later.
    /// </summary>
    public void NoteSleep() => _asleep = IsConnected && _sampling;

    public void NoteWake()
    {
        // Samples stopped arriving while the app was away, so a recording has a hole in it.
        if (_asleep) SleepInterrupted = true;
        _asleep = false;
    }

    public void ClearSleepInterrupted() => SleepInterrupted = false;

    /// <summary>The window is closing: switch the board's outputs off.</summary>
    public void PadamkanRelSaatTutup() => Send(s => s.SendSetOutputs(false, false));

    #endregion

    #region Sampling and tools

    private void StartSampling(FramedProbeSource source)
    {
        // Identity and calibration are requested before SET_MODE and START, so samples can be
        // scaled from the start of the run.
        source.SendIdentify();
        source.SendReadCalibration();
        RequestTool(ToolKind.CurrentWave, ProfileReadPeriod());
        // Each START carries a new 12-hex-character run id, taken from a GUID.
        source.SendStart(Guid.NewGuid().ToString("N").Substring(0, 12), TriggerSource.Host);
        _sampling = true;
        source.SendReadConditions();
    }

    public void PauseSampling()
    {
        // _sampling is cleared only when STOP was actually written.
        if (Send(s => s.SendStop())) _sampling = false;
    }

    public void ResumeSampling()
    {
        // Does nothing while already sampling, so repeated calls do not restart the run with a new
        // id.
        if (!_sampling && Send(s => s.SendStart(Guid.NewGuid().ToString("N").Substring(0, 12), TriggerSource.Host)))
            _sampling = true;
    }

    public IList<ProbeSample> Drain(int max)
    {
        var samples = new List<ProbeSample>();
        _source?.Drain(samples, max);
        // Scans backward, so the newest sample carrying current wins. If the batch has none, the
        // previous value stays.
        for (int i = samples.Count - 1; i >= 0; i--)
        {
            if (!samples[i].HasCurrent) continue;
            LastCurrentMilliAmps = samples[i].CurrentMilliAmpsExact;
            break;
        }
        // Same newest-first scan for supply voltage.
        for (int i = samples.Count - 1; i >= 0; i--)
        {
            if (!samples[i].HasSupplyVoltage) continue;
            SupplyMilliVoltsSeen = samples[i].SupplyMilliVolts;
            break;
        }
        return samples;
    }

    /// <summary>The read period of the active acquisition profile, or the current-wave default.</summary>
    private int ProfileReadPeriod()
    {
        int period = _config?.ActiveAcquisitionProfile?.ReadPeriodMicroseconds ?? 0;
        // Zero, a negative period, or a missing profile all fall back to the current-wave default.
        return period > 0 ? period : SetModeRequest.CurrentWaveDefault().ReadPeriodMicroseconds;
    }

    /// <summary>
    /// Asks the probe for a tool and read period (SET_MODE). Nothing is sent when that mode is
    /// already applied or still awaiting its ACK, since every rewrite punches a hole in the trace.
    /// </summary>
    public bool RequestTool(ToolKind tool, int periodUs)
    {
        // A period of zero or less is refused before anything is recorded.
        if (!IsConnected || periodUs <= 0) return false;
        SetModeRequest request;
        lock (_modeGate)
        {
            // Recorded even when nothing is sent, so a later RequestReadPeriod keeps this tool.
            _requestedTool = tool;
            if (AppliedTool == tool && AppliedReadPeriodMicroseconds == periodUs) return true;
            if (_pendingMode != null && _pendingMode.Tool == tool && _pendingMode.ReadPeriodMicroseconds == periodUs
                && Stopwatch.GetTimestamp() - _pendingSinceTicks < Stopwatch.Frequency * ModeResendMs / 1000)
                return true;
            // Starts from the current-wave defaults, then sets tool and period, so other SET_MODE
            // fields keep their default values.
            request = SetModeRequest.CurrentWaveDefault();
            request.Tool = tool;
            request.ReadPeriodMicroseconds = periodUs;
            // A newer request replaces any pending one. The next SET_MODE ACK then applies the
            // newest.
            _pendingMode = request;
            _pendingSinceTicks = Stopwatch.GetTimestamp();
        }
        // The write happens outside the lock, so OnFrame is not blocked behind serial I/O.
        return Send(s => s.SendSetMode(request));
    }

    public bool RequestReadPeriod(int periodUs)
    {
        ToolKind tool;
        lock (_modeGate) tool = _requestedTool;
        return RequestTool(tool, periodUs);
    }

    public void RestoreProfileReadPeriod() => RequestReadPeriod(ProfileReadPeriod());

    public void RestoreCurrentWaveTool() => RequestTool(ToolKind.CurrentWave, ProfileReadPeriod());

    private void OnFrame(object sender, ProbeFrameEventArgs e)
    {
        if (e.Frame.Type != FrameType.Ack) return;
        var ack = DecodeAck(e.Frame);
        // An ACK names only the frame type it answers. Whatever request is pending when it arrives
        // is taken as applied.
        if (ack.AcknowledgedType != FrameType.SetMode) return;
        lock (_modeGate)
        {
            // An ACK with nothing pending, such as one after Disconnect, changes nothing.
            if (_pendingMode == null) return;
            AppliedTool = _pendingMode.Tool;
            AppliedReadPeriodMicroseconds = _pendingMode.ReadPeriodMicroseconds;
            _pendingMode = null;
        }
    }

    private void OnUiTabChanged(object sender, EventArgs e) => UiTabChanged?.Invoke(this, EventArgs.Empty);

    #endregion

    #region Commands and readings

    /// <summary>Runs a send on the current link; false when there is no link or the write failed.</summary>
    private bool Send(Action<FramedProbeSource> send)
    {
        var source = _source;
        if (source == null || !source.IsConnected) return false;
        try
        {
            send(source);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
            return false;
        }
    }

    public void RequestConditions() => Send(s => s.SendReadConditions());
    public void ClearNak() => _source?.ClearNak();
    public void SendHeartbeat() => Send(s => s.SendHeartbeat());
    public void SendOutputs(bool clearTrip, bool railOn) => Send(s => s.SendSetOutputs(clearTrip, railOn));
    public void SendUiTab(int tab) => Send(s => s.SendSetUiTab((byte)tab));
    public void PlayTone(ToneStep[] steps) => Send(s => s.SendTone(steps));

    public ProbeDiagnostics Snapshot()
    {
        var s = _source;
        // Binary is always reported true. Everything else is copied from the current source, or
        // left at defaults when there is none.
        var d = new ProbeDiagnostics { Connected = s is { IsConnected: true }, Binary = true };
        if (s == null) return d;
        var id = s.Identity;
        var cal = s.Calibration;
        d.ProbeInfo = id == null ? null : id.Serial + " · fw " + id.FirmwareVersion + " · hw " + id.ProbeHardwareRevision;
        d.CalibrationInfo = cal == null ? null : "shunt " + cal.ShuntScaleMilliAmpsPerCount + " mA/count, bus " + cal.BusScaleMilliVoltsPerCount + " mV/count";
        d.CalibrationMissing = cal == null;
        d.Frames = s.FramesReceived;
        d.Blocks = s.SampleBlocksReceived;
        d.Samples = s.SamplesReceived;
        d.Skipped = s.SamplesSkipped;
        d.CrcErrors = s.CrcErrors;
        d.SequenceGaps = s.SequenceGaps;
        d.SequenceRestarts = s.SequenceRestarts;
        d.ConsumeErrors = s.ConsumeErrors;
        d.LastConsumeError = s.LastConsumeError?.Message;
        d.Queued = s.QueuedCount;
        d.LastRawShunt = s.LastRawShuntCounts;
        d.LastRawBus = s.LastRawBusCounts;
        d.BlockIndexGaps = s.BlockIndexGaps;
        d.DroppedSamples = s.DroppedSamples;
        d.DroppedBlocks = s.DroppedBlocks;
        d.OverrunEvents = s.OverrunEvents;
        d.SamplesWithoutCalibration = s.SamplesWithoutCalibration;
        d.LatchedFlags = s.LatchedStatus;
        d.Flags = s.LastStatus;
        d.LastNak = LastNakText;
        return d;
    }

    #endregion

    #region Device services

    public FirmwareUpdateResult UpdateFirmware(FirmwarePackage package, Action<int, int> progress, CancellationToken cancel)
    {
        // FirmwareUpdater.Run is given the current source as it stands, which may be null after a
        // disconnect.
        var r = FirmwareUpdater.Run(_source, package, progress, cancel);
        // Run stopped the stream; unless the board reboots into the new image, it streams again.
        if (!r.Success && !r.Rebooting && _sampling) { _sampling = false; ResumeSampling(); }
        return new FirmwareUpdateResult { Success = r.Success, Stage = r.Stage, Message = r.Message, Rebooting = r.Rebooting };
    }

    public RefPackStatusMessage ReferencePackStatus(int timeoutMs) => RefPackDownloader.AskStatus(_source, timeoutMs);

    public RefPackDownloader.Result PullReferencePack(Action<int, int>? onProgress, CancellationToken cancel, Action<string>? onStatus)
        => RefPackDownloader.Run(_source, onProgress, cancel, onStatus);

    /// <summary>The device's HMAC for a reference pack id (DERIVE_REF_KEY); null on NAK, timeout or no link.</summary>
    public byte[] DeriveReferenceKey(byte[] packId, int timeoutMs)
    {
        var source = _source;
        if (source == null) return null;
        source.ClearRefKey();
        source.ClearNak();
        if (!Send(s => s.SendDeriveRefKey(packId))) return null;
        // Blocks the calling thread until the key arrives, a NAK comes, the link drops or the
        // timeout passes.
        return WaitAsync(source, () => source.LastRefKey, timeoutMs).GetAwaiter().GetResult();
    }

    #endregion
}
