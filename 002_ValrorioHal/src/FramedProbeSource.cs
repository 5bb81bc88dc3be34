/*
 * Turns a raw byte stream from a probe into typed frames, caches the latest decoded state of each
 * kind and sends commands back. Consume feeds bytes to a FrameParser and passes each complete
 * frame to HandleFrame. Sample blocks are split into ProbeSample values for Enqueue; every other
 * frame updates a cached field and then raises FrameReceived. Outgoing frames go through Send
 * (unsigned) or Command (MAC-signed once a session key is set), and both write under _syncRoot.
 * SendAndWait arms a waiter that Release completes when an ACK or NAK with the same sequence
 * arrives; OnStreamOpened clears per-session state and wakes that waiter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Valrorio.Core.Model;
using Valrorio.Core.Ports;
using Valrorio.Hal.Protocol;

namespace Valrorio.Hal
{
    public sealed class FramedProbeSource : ProbeSourceBase
    {
        /// <summary>
        /// Upper bound on queued SampleBlockMessage objects. When the list is full,
        /// HandleSampleBlock removes the oldest block before adding the new one, so the count never
        /// exceeds this value and each eviction adds one to DroppedBlocks.
        /// </summary>
        public const int MaxPendingBlocks = 4000;
        private readonly FrameParser _parser = new FrameParser();
        /// <summary>
        /// Blocks waiting for TakePendingBlocks. Access is guarded by locking the list itself
        /// rather than _syncRoot, so sample handling never contends with outgoing writes.
        /// </summary>
        private readonly List<SampleBlockMessage> _pending = new List<SampleBlockMessage>();
        /// <summary>
        /// Held around every Stream.Write and around _commandSequence changes, so bytes from
        /// concurrent senders never interleave and MAC counters follow write order.
        /// </summary>
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Monitor for the SendAndWait handshake. It guards _awaitingAck, _ackAccepted,
        /// _linkReopened, _ackNak and _awaitedSequence, and waiting callers block on it.
        /// </summary>
        private readonly object _ackSync = new object();
        /// <summary>
        /// Backing counter for NextSequence. It is not reset when the stream reopens, so sequence
        /// numbers keep counting across sessions.
        /// </summary>
        private int _seq;

        private int _sampleBlocksReceived;
        private int _samplesReceived;
        private int _samplesSkipped;
        private int _framesReceived;
        private int _samplesWithoutCurrent;
        private int _latchedStatus;
        private int _overrunEvents;
        private int _blockIndexGaps;
        /// <summary>
        /// Absolute sample index the next block's FirstSampleIndex is expected to have. It is only
        /// compared while _hasBlockOrigin is true.
        /// </summary>
        private long _nextExpectedIndex;
        /// <summary>
        /// False until the first block of a run arrives. SendStart and OnStreamOpened clear it so
        /// the first block afterwards sets the origin and is not counted as a gap.
        /// </summary>
        private volatile bool _hasBlockOrigin;
        private int _droppedBlocks;
        private volatile NakMessage _lastNak;
        private volatile int _nakCount;
        /// <summary>
        /// Written only when a NAK arrives. Neither ACK handling nor OnStreamOpened clears it.
        /// </summary>
        private volatile NakMessage _nakTerakhirTetap;
        private volatile int _lastStatus;
        private int _lastRawShuntCounts;
        private int _lastRawBusCounts;
        private volatile int _lastApertureMicroseconds;
        private volatile int _lastReadPeriodMicroseconds;
        private volatile CalibrationDataMessage _calibration;
        private volatile IdentityMessage _identity;
        private volatile InfoMessage _info;
        private volatile Payloads.AuthResultMessage _authResult;
        private volatile byte[] _appKey;
        /// <summary>
        /// Null means Command falls back to unsigned Send; non-null means every Command frame is
        /// signed with it.
        /// </summary>
        private volatile byte[] _sessionKey;
        /// <summary>
        /// Per-key MAC counter. It is pre-incremented under _syncRoot for each signed frame, so the
        /// first command after SetSessionKey carries 1.
        /// </summary>
        private uint _commandSequence;
        private volatile ConditionsMessage _lastConditions;
        private volatile int _conditionsCount;
        private volatile int _lastSupplyMilliVolts;
        private volatile int _lastTipMilliVolts;
        private volatile bool _hasTipVoltage;
        private volatile int _lastTipTimeMs;
        private volatile bool _hasSupplyVoltage;
        private volatile UiTabMessage _lastUiTab;
        private volatile byte[] _refKeyMessage;
        private volatile Valrorio.Hal.Protocol.Payloads.RefPackStatusMessage _refPackStatus;
        private volatile Valrorio.Hal.Protocol.Payloads.RefPackChunkMessage _refPackChunk;
        private bool _awaitingAck;
        private bool _ackAccepted;
        private bool _linkReopened;
        private NakMessage _ackNak;
        /// <summary>
        /// -1 marks that nothing is awaited. Release also checks _awaitingAck first, so no answer
        /// is matched while this holds -1.
        /// </summary>
        private int _awaitedSequence = -1;

        public FramedProbeSource(Valrorio.Core.Ports.IByteStream stream) : base(stream) { }

        /// <summary>
        /// Defaults to true. When false, HandleSampleBlock still converts and enqueues samples but
        /// adds nothing to _pending.
        /// </summary>
        private bool _retainPendingBlocks = true;
        public bool RetainPendingBlocks
        {
            get { return _retainPendingBlocks; }
            set { _retainPendingBlocks = value; }
        }
        public event EventHandler<ProbeFrameEventArgs> FrameReceived;

        /// <summary>
        /// Resets the MAC counter under the same lock Command uses, so the new key always starts
        /// its count at 1. Passing null returns Command to unsigned sending.
        /// </summary>
        public void SetSessionKey(byte[] key)
        {
            lock (_syncRoot)
            {
                _commandSequence = 0;
                _sessionKey = key;
            }
        }

        /// <summary>
        /// Sends a frame, adding a MAC only when a session key is set. The key is read again inside
        /// the lock. The counter increments only on the signed path, so unsigned Send calls never
        /// consume MAC sequence numbers.
        /// </summary>
        private void Command(Valrorio.Hal.Protocol.Frame frame)
        {
            if (frame == null)
                throw new ArgumentNullException("frame");
            if (_sessionKey == null)
            {
                Send(frame);
                return;
            }
            if (!IsConnected)
                throw new InvalidOperationException("Stream is not open.");
            lock (_syncRoot)
            {
                byte[] key = _sessionKey;
                Valrorio.Hal.Protocol.Frame signed = key != null
                    ? Payloads.WithCommandMac(frame, key, ++_commandSequence)
                    : frame;
                byte[] bytes = FrameLayout.Write(signed);
                Stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// The four counters are read straight from the parser. OnStreamOpened calls the parser's
        /// Reset.
        /// </summary>
        public int CrcErrors { get { return _parser.CrcErrors; } }
        public int SequenceGaps { get { return _parser.SequenceGaps; } }
        public int SequenceRestarts { get { return _parser.SequenceRestarts; } }
        public int UnsupportedVersionFrames { get { return _parser.UnsupportedVersionFrames; } }
        /// <summary>
        /// Overwritten by every STATUS frame, so a clean status hides earlier flags; LatchedStatus
        /// keeps their union.
        /// </summary>
        public ProbeStatusFlags LastStatus { get { return (ProbeStatusFlags)_lastStatus; } }

        /// <summary>Gabungan semua bit STATUS yang pernah diterima.
        /// LastStatus dibatasi ke STATUS terakhir, jadi STATUS berikutnya
        /// yang bersih akan menghapus jejak bukti ADC overrun. Bit-bit ini
        /// hanya pernah naik (CAS) dan tidak pernah diatur kembali;
        /// OnStreamOpened mengatur ulang untuk sesi baru.</summary>
        public ProbeStatusFlags LatchedStatus { get { return (ProbeStatusFlags)Interlocked.CompareExchange(ref _latchedStatus, 0, 0); } }
        public int OverrunEvents { get { return _overrunEvents; } }
        public int BlockIndexGaps { get { return _blockIndexGaps; } }
        public int DroppedBlocks { get { return _droppedBlocks; } }

        /// <summary>
        /// Counts samples that arrived while no calibration was cached, and so carry raw counts but
        /// no current.
        /// </summary>
        public int SamplesWithoutCalibration { get { return _samplesWithoutCurrent; } }
        public IdentityMessage Identity { get { return _identity; } }
        public CalibrationDataMessage Calibration { get { return _calibration; } }
        public int ConditionsCount { get { return _conditionsCount; } }
        public ConditionsMessage LastConditions { get { return _lastConditions; } }

        public int FramesReceived { get { return _framesReceived; } }
        public int SampleBlocksReceived { get { return _sampleBlocksReceived; } }
        public int SamplesReceived { get { return _samplesReceived; } }
        public int SamplesSkipped { get { return _samplesSkipped; } }
        public NakMessage LastNak { get { return _lastNak; } }
        public int NakCount { get { return _nakCount; } }

        /// <summary>Penolakan terakhir yang diterima. Berbeda dengan LastNak,
        /// nilai ini tidak dihapus oleh ACK berikutnya.</summary>
        public NakMessage NakTerakhirTetap { get { return _nakTerakhirTetap; } }

        public int LastRawShuntCounts { get { return _lastRawShuntCounts; } }
        public int LastRawBusCounts { get { return _lastRawBusCounts; } }
        public int LastTipMilliVolts { get { return _lastTipMilliVolts; } }
        public bool HasTipVoltage { get { return _hasTipVoltage; } }

        /// <summary>
        /// Set by the first conditions frame with TipMeasuring. From then on, tip voltage changes
        /// only on measured readings, and HasFreshTipReading starts applying its time window.
        /// </summary>
        private volatile bool _tipMeasured;
        /// <summary>
        /// Age limit, in Environment.TickCount milliseconds, for a measured tip reading to count as
        /// fresh.
        /// </summary>
        private const int TipFreshWindowMs = 1500;
        public bool HasFreshTipReading
        {
            get
            {
                if (!_hasTipVoltage) return false;
                if (!_tipMeasured) return true;
                return (Environment.TickCount - _lastTipTimeMs) <= TipFreshWindowMs;
            }
        }
        public int LastApertureMicroseconds { get { return _lastApertureMicroseconds; } }
        public int LastReadPeriodMicroseconds { get { return _lastReadPeriodMicroseconds; } }

        /// <summary>
        /// Clears per-session state when the stream opens: parser, pending blocks, cached messages,
        /// keys, voltages, counters and capabilities. _nakCount, _nakTerakhirTetap,
        /// _conditionsCount, _lastUiTab and _seq are not touched here, so they carry over from the
        /// earlier session.
        /// </summary>
        protected override void OnStreamOpened()
        {
            _parser.Reset();
            lock (_pending)
                _pending.Clear();
            _identity = null;
            _info = null;
            _authResult = null;
            _appKey = null;
            _refKeyMessage = null;
            _refPackStatus = null;
            _refPackChunk = null;
            _sessionKey = null;
            _commandSequence = 0;
            _calibration = null;
            _lastConditions = null;
            _lastSupplyMilliVolts = 0;
            _hasSupplyVoltage = false;
            _lastTipMilliVolts = 0;
            _hasTipVoltage = false;
            _tipMeasured = false;
            _lastTipTimeMs = 0;
            _lastNak = null;
            _lastStatus = 0;
            // If a SendAndWait is blocked, it is released with _linkReopened set. The caller then
            // gets a LinkReset reply at once instead of waiting for the answer's sequence, which
            // cannot arrive after the reopen, until its timeout.
            lock (_ackSync)
            {
                if (_awaitingAck)
                {
                    _awaitingAck = false;
                    _ackAccepted = false;
                    _ackNak = null;
                    _awaitedSequence = -1;
                    _linkReopened = true;
                    Monitor.PulseAll(_ackSync);
                }
            }
            _sampleBlocksReceived = 0;
            _samplesReceived = 0;
            _samplesSkipped = 0;
            _framesReceived = 0;
            _samplesWithoutCurrent = 0;
            _latchedStatus = 0;
            _overrunEvents = 0;
            _blockIndexGaps = 0;
            _droppedBlocks = 0;
            _nextExpectedIndex = 0;
            _hasBlockOrigin = false;
            _lastRawShuntCounts = 0;
            _lastRawBusCounts = 0;
            _lastApertureMicroseconds = 0;
            _lastReadPeriodMicroseconds = 0;
            // Capabilities stay empty until an Identity frame supplies the probe's own set.
            SetCapabilities(ProbeCapabilities.None());
        }

        /// <summary>
        /// A frame may be split across calls. The parser keeps partial bytes, and the loop handles
        /// every frame completed by this chunk before returning.
        /// </summary>
        protected override void Consume(byte[] buffer, int count)
        {
            _parser.Append(buffer, 0, count);
            Valrorio.Hal.Protocol.Frame frame;
            while (_parser.TryReadFrame(out frame))
                HandleFrame(frame);
        }

        /// <summary>
        /// Every frame is counted, then routed by type. Sample blocks do not raise FrameReceived.
        /// All other frames update their cached state first, so FrameReceived handlers already see
        /// it through the properties.
        /// </summary>
        private void HandleFrame(Valrorio.Hal.Protocol.Frame frame)
        {
            Interlocked.Increment(ref _framesReceived);

            switch (frame.Type)
            {
                case FrameType.SampleBlock:
                    HandleSampleBlock(frame);
                    break;
                case FrameType.Identity:
                    HandleIdentity(frame);
                    RaiseFrame(frame);
                    break;
                case FrameType.Info:
                    HandleInfo(frame);
                    RaiseFrame(frame);
                    break;
                case FrameType.AuthResult:
                    _authResult = Valrorio.Hal.Protocol.Payloads.DecodeAuthResult(frame);
                    RaiseFrame(frame);
                    break;
                case FrameType.AppKey:
                    _appKey = Valrorio.Hal.Protocol.Payloads.DecodeAppKey(frame);
                    RaiseFrame(frame);
                    break;
                case FrameType.RefKey:
                    _refKeyMessage = Valrorio.Hal.Protocol.Payloads.DecodeRefKey(frame);
                    RaiseFrame(frame);
                    break;
                case FrameType.RefPackStatus:
                    _refPackStatus = Valrorio.Hal.Protocol.Payloads.DecodeRefPackStatus(frame);
                    RaiseFrame(frame);
                    break;
                case FrameType.RefPackChunk:
                    _refPackChunk = Valrorio.Hal.Protocol.Payloads.DecodeRefPackChunk(frame);
                    RaiseFrame(frame);
                    break;
                case FrameType.CalibrationData:
                    _calibration = Valrorio.Hal.Protocol.Payloads.DecodeCalibrationData(frame);
                    RaiseFrame(frame);
                    break;
                case FrameType.Conditions:
                    HandleConditions(frame);
                    RaiseFrame(frame);
                    break;
                case FrameType.ModuleEvent:
                    HandleModuleEvent(frame);
                    RaiseFrame(frame);
                    break;
                case FrameType.Status:
                    HandleStatus(frame);
                    RaiseFrame(frame);
                    break;
                case FrameType.UiTab:
                    HandleUiTab(frame);
                    RaiseFrame(frame);
                    break;
                // An ACK clears LastNak. Release completes a waiting SendAndWait only when the
                // ACK's sequence matches the awaited frame.
                case FrameType.Ack:
                    _lastNak = null;
                    Release(Valrorio.Hal.Protocol.Payloads.DecodeAck(frame).Sequence, true, null);
                    RaiseFrame(frame);
                    break;
                case FrameType.Nak:
                    // A NAK updates both the clearable LastNak and the persistent copy, counts
                    // itself, and is offered to Release with the NAK attached so the reply can
                    // carry its code and detail.
                    NakMessage nak = Valrorio.Hal.Protocol.Payloads.DecodeNak(frame);
                    _lastNak = nak;
                    _nakTerakhirTetap = nak;
                    Interlocked.Increment(ref _nakCount);
                    Release(nak.Sequence, false, nak);
                    RaiseFrame(frame);
                    break;
                default:
                    RaiseFrame(frame);
                    break;
            }
        }

        private void HandleUiTab(Valrorio.Hal.Protocol.Frame frame)
        {
            // Decode with the class's tolerance, not the frame's: a future
            // probe lengthens this payload and an older host has to keep
            // reading the tab number rather than losing the frame.
            UiTabMessage value;
            try { value = Valrorio.Hal.Protocol.Payloads.DecodeUiTab(frame); }
            catch (Exception) { return; }
            // Only a payload that decodes updates LastUiTab and raises UiTabChanged; a failed
            // decode leaves both untouched.
            _lastUiTab = value;
            EventHandler changed = UiTabChanged;
            if (changed != null) changed(this, EventArgs.Empty);
        }

        public UiTabMessage LastUiTab { get { return _lastUiTab; } }
        public event EventHandler UiTabChanged;

        /// <summary>
        /// Stores the status, ORs it into the latched set, and counts one overrun event per STATUS
        /// frame that carries BufferOverrun or AdcMisconfigured. A flag repeated in successive
        /// frames is therefore counted each time, not once per transition.
        /// </summary>
        private void HandleStatus(Valrorio.Hal.Protocol.Frame frame)
        {
            ProbeStatusFlags flags = Valrorio.Hal.Protocol.Payloads.DecodeStatus(frame);
            _lastStatus = (int)flags;
            LatchStatus(flags);
            if ((flags & (ProbeStatusFlags.BufferOverrun | ProbeStatusFlags.AdcMisconfigured)) != 0)
                Interlocked.Increment(ref _overrunEvents);
            RaiseStatus(flags);
        }

        /// <summary>
        /// Lock-free OR into _latchedStatus. Example: latched 0x01 with incoming 0x04 gives 0x05.
        /// If another thread changed the value between read and CompareExchange, the exchange fails
        /// and the loop retries on the new value. It returns early when no new bit would be added.
        /// </summary>
        private void LatchStatus(ProbeStatusFlags flags)
        {
            int f = (int)flags;
            for (;;)
            {
                int seen = _latchedStatus;
                int next = seen | f;
                if (next == seen)
                    return;
                if (Interlocked.CompareExchange(ref _latchedStatus, next, seen) == seen)
                    return;
            }
        }

        /// <summary>
        /// Decodes a block, updates timing and gap tracking, optionally queues the block, then
        /// emits one ProbeSample per non-skipped position.
        /// </summary>
        private void HandleSampleBlock(Valrorio.Hal.Protocol.Frame frame)
        {
            SampleBlockMessage block = Valrorio.Hal.Protocol.Payloads.DecodeSampleBlock(frame);
            Interlocked.Increment(ref _sampleBlocksReceived);
            _lastApertureMicroseconds = block.ApertureMicroseconds;
            _lastReadPeriodMicroseconds = block.ReadPeriodMicroseconds;

            // Blok yang hilang sebelum blok ini dihitung sebagai celah indeks;
            // pembandingnya indeks awal absolut dari blok sebelumnya.
            int count = block.RawShunt == null ? 0 : block.RawShunt.Length;
            // Gap example: a block starting at index 100 with 50 samples sets the expectation to
            // 150; a next block starting at 160 adds one gap. The count is of blocks out of place,
            // not of missing samples. A null RawShunt counts as zero samples.
            if (_hasBlockOrigin && block.FirstSampleIndex != _nextExpectedIndex)
                Interlocked.Increment(ref _blockIndexGaps);
            _nextExpectedIndex = block.FirstSampleIndex + count;
            _hasBlockOrigin = true;

            // With retention disabled, the block is not queued, but gap tracking and sample
            // emission above and below still run.
            if (_retainPendingBlocks)
            {
                lock (_pending)
                {
                    // Bound memory: drop the oldest batch if the UI falls behind.
                    if (_pending.Count >= MaxPendingBlocks)
                    {
                        _pending.RemoveAt(0);
                        Interlocked.Increment(ref _droppedBlocks);
                    }
                    _pending.Add(block);
                }
            }

            // Skipped indices are positions inside this block. A set makes each per-sample check
            // constant time; with no skipped entries, the set stays null and the check is
            // bypassed.
            List<int> skipped = block.SkippedIndices;
            HashSet<int> skippedSet = skipped != null && skipped.Count > 0
                ? new HashSet<int>(skipped)
                : null;

            for (int i = 0; i < count; i++)
            {
                if (skippedSet != null && skippedSet.Contains(i))
                {
                    Interlocked.Increment(ref _samplesSkipped);
                    continue;
                }

                ProbeSample sample = new ProbeSample();
                sample.HasDeviceTime = true;
                // Time uses the position i, so skipped positions still advance it. Example: start
                // 1000 µs, period 200 µs, i = 3 gives 1600 µs. The long cast keeps the product
                // from overflowing int.
                sample.DeviceTimeMicroseconds = block.BlockStartTimeMicroseconds + ((long)i * block.ReadPeriodMicroseconds);
                sample.HostSeconds = HostSeconds;
                sample.HasRawCounts = true;
                sample.RawShuntCounts = block.RawShunt[i];
                // Supply voltage is copied from the latest conditions frame at the moment the
                // sample is built, not from any value carried in the block.
                sample.SupplyMilliVolts = _lastSupplyMilliVolts;
                sample.HasSupplyVoltage = _hasSupplyVoltage;
                _lastRawShuntCounts = block.RawShunt[i];

                // Calibration is read once into a local, so one sample never mixes two
                // calibrations if a new one arrives mid-loop.
                CalibrationDataMessage cal = _calibration;
                if (cal != null)
                {
                    // Example: raw 1200, offset 200, scale 0.5 mA/count gives 500.0 mA. Math.Round
                    // uses banker's rounding by default, so 2.5 becomes 2, while the exact value
                    // keeps the fraction.
                    double currentMilliAmpsExact = (block.RawShunt[i] - cal.ShuntOffsetCounts) * cal.ShuntScaleMilliAmpsPerCount;
                    sample.CurrentMilliAmpsExact = currentMilliAmpsExact;
                    sample.CurrentMilliAmps = (int)Math.Round(currentMilliAmpsExact);
                    sample.HasCurrent = true;
                }
                else
                {
                    sample.HasCurrent = false;
                    Interlocked.Increment(ref _samplesWithoutCurrent);
                }

                Interlocked.Increment(ref _samplesReceived);
                Enqueue(sample);
            }
        }

        /// <summary>
        /// Stores the frame, then sets supply and tip voltages. Rail data is applied first; bus
        /// data may then overwrite the supply value.
        /// </summary>
        private void HandleConditions(Valrorio.Hal.Protocol.Frame frame)
        {
            ConditionsMessage conditions = Valrorio.Hal.Protocol.Payloads.DecodeConditions(frame);
            _lastConditions = conditions;
            _conditionsCount++;

            // The bus channel changes meaning between an operate sweep
            // (working rail) and the tip phase (tip supply), and the
            // firmware says which one it is holding rather than making
            // the host infer it from the mode history.
            if (conditions.CurrentWaveRailPresent)
            {
                // A saturated rail reading still updates the stored millivolts but is marked as
                // not usable for supply voltage.
                _lastSupplyMilliVolts = ProbeScale.RailMilliVoltsFromPin(conditions.CurrentWaveRailMilliVolts);
                _hasSupplyVoltage = !conditions.CurrentWaveRailSaturated;
            }
            else if (conditions.BusIsTip)
                _hasSupplyVoltage = false;
            else
                _hasSupplyVoltage = false;

            // With an invalid bus value, the previous raw bus counts and tip voltage stay as they
            // were. Supply validity has already been set by the rail branch above.
            if (!conditions.BusValid)
                return;

            // Raw counts are stored even without calibration; the millivolt conversion below needs
            // calibration.
            _lastRawBusCounts = conditions.RawBus;
            CalibrationDataMessage cal = _calibration;
            if (cal == null)
                return;

            // Example: raw 3000, offset 1000, scale 2.5 mV/count gives 5000 mV.
            int busMilliVolts = (int)Math.Round((conditions.RawBus - cal.BusOffsetCounts) * cal.BusScaleMilliVoltsPerCount);
            if (conditions.BusIsTip)
            {
                // Only a deliberately taken reading updates the tip display
                // once one has been taken.
                if (conditions.TipMeasuring)
                {
                    _tipMeasured = true;
                    _lastTipTimeMs = Environment.TickCount;
                    _lastTipMilliVolts = busMilliVolts;
                    _hasTipVoltage = true;
                }
                // Until the first taken reading, the bus value stands in for it;
                // afterwards the last taken reading is kept.
                else if (!_tipMeasured)
                {
                    _lastTipMilliVolts = busMilliVolts;
                    _hasTipVoltage = true;
                }
            }
            else
            {
                // A non-tip bus reading is taken as supply voltage and marks it valid, replacing
                // any rail value set above.
                _lastSupplyMilliVolts = busMilliVolts;
                _hasSupplyVoltage = true;
            }
        }

        private void HandleInfo(Valrorio.Hal.Protocol.Frame frame)
        {
            _info = Valrorio.Hal.Protocol.Payloads.DecodeInfo(frame);
        }

        private void HandleIdentity(Valrorio.Hal.Protocol.Frame frame)
        {
            // Capabilities are replaced by the probe's declared set. A later module event only
            // updates them from this baseline.
            IdentityMessage identity = Valrorio.Hal.Protocol.Payloads.DecodeIdentity(frame);
            _identity = identity;
            SetCapabilities(identity.Capabilities);
        }

        /// <summary>
        /// Builds a new capability set rather than mutating the current one. The four base fields
        /// are copied from the current set, or from an empty set if there is none. Diode fields
        /// come from the event: DiodeMode is true only when the module is present with reason None;
        /// otherwise DiodeUnavailable takes the event's reason. For example, Present false with
        /// reason None gives DiodeMode false and DiodeUnavailable None.
        /// </summary>
        private void HandleModuleEvent(Valrorio.Hal.Protocol.Frame frame)
        {
            ModuleEventMessage evt = Valrorio.Hal.Protocol.Payloads.DecodeModuleEvent(frame);
            ProbeCapabilities baseline = Capabilities ?? ProbeCapabilities.None();
            ProbeCapabilities updated = new ProbeCapabilities();
            updated.CurrentWave = baseline.CurrentWave;
            updated.MaxSampleRateSps = baseline.MaxSampleRateSps;
            updated.ProvidesDeviceTime = baseline.ProvidesDeviceTime;
            updated.ProvidesRawCounts = baseline.ProvidesRawCounts;
            updated.DiodeMode = evt.Present && evt.Reason == DiodeUnavailableReason.None;
            updated.DiodeUnavailable = updated.DiodeMode ? DiodeUnavailableReason.None : evt.Reason;
            updated.ModuleHardwareRevision = evt.ModuleHardwareRevision;
            updated.ModuleSerial = evt.ModuleSerial;
            SetCapabilities(updated);
        }

        private void RaiseFrame(Valrorio.Hal.Protocol.Frame frame)
        {
            // Copying the delegate first means an unsubscribe between the null check and the call
            // cannot produce a null invocation. Handlers run on the thread that called Consume.
            EventHandler<ProbeFrameEventArgs> handler = FrameReceived;
            if (handler != null)
                handler(this, new ProbeFrameEventArgs(frame));
        }

        /// <summary>
        /// Copy and clear happen under one lock, so each queued block is returned to exactly one
        /// caller. An empty queue yields an empty list.
        /// </summary>
        public List<SampleBlockMessage> TakePendingBlocks()
        {
            lock (_pending)
            {
                List<SampleBlockMessage> copy = new List<SampleBlockMessage>(_pending);
                _pending.Clear();
                return copy;
            }
        }

        /// <summary>
        /// Interlocked.Increment returns the new value, so subtracting 1 yields 0, 1, 2, and so on.
        /// The ushort cast keeps the low 16 bits, so after 65535 it continues at 0; this stays
        /// continuous even when the int counter itself wraps.
        /// </summary>
        public ushort NextSequence()
        {
            return (ushort)(Interlocked.Increment(ref _seq) - 1);
        }

        /// <summary>
        /// Validation and serialisation happen outside the lock; only the write is serialised.
        /// Unlike Command, it never adds a MAC, even when a session key is set.
        /// </summary>
        public void Send(Valrorio.Hal.Protocol.Frame frame)
        {
            if (frame == null)
                throw new ArgumentNullException("frame");
            if (!IsConnected)
                throw new InvalidOperationException("Stream is not open.");
            byte[] bytes = FrameLayout.Write(frame);
            lock (_syncRoot)
            {
                Stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Identify, calibration reads, authentication, info, activation reads, tone, conditions,
        /// start and stop go out unsigned through Send.
        /// </summary>
        public void SendIdentify()
        {
            Send(Payloads.EncodeIdentify(NextSequence()));
        }

        public void SendReadCalibration()
        {
            Send(Payloads.EncodeReadCalibration(NextSequence()));
        }

        public void SendSetOutputs(bool clearTrip, bool railOn)
        {
            // Output control and the other state-changing commands go through Command, so they are
            // signed once a session key exists.
            Command(Payloads.EncodeSetOutputs(NextSequence(), clearTrip, railOn));
        }

        public void SendSetUiTab(byte tab)
        {
            Command(Payloads.EncodeSetUiTab(NextSequence(), tab));
        }

        public void SendClaimControl(bool claim)
        {
            Command(Payloads.EncodeClaimControl(NextSequence(), claim));
        }

        public void SendPowerKey(ushort durationMilliseconds)
        {
            Command(Payloads.EncodePowerKey(NextSequence(), durationMilliseconds));
        }

        public void SendHeartbeat()
        {
            Command(Payloads.EncodeHeartbeat(NextSequence()));
        }

        public InfoMessage LastInfo { get { return _info; } }

        public Payloads.AuthResultMessage LastAuthResult { get { return _authResult; } }
        public byte[] LastAppKey { get { return _appKey; } }
        public byte[] LastRefKey { get { return _refKeyMessage; } }

        public void SendDeriveRefKey(byte[] packId)
        {
            Command(Payloads.EncodeDeriveRefKey(NextSequence(), packId));
        }

        public void SendRefPackBegin(uint totalBytes, byte[] sha256, byte[] signature)
        {
            Command(Payloads.EncodeRefPackBegin(NextSequence(), totalBytes, sha256, signature));
        }

        public void SendRefPackData(uint offset, byte[] pack, int start, int count)
        {
            Command(Payloads.EncodeRefPackData(NextSequence(), offset, pack, start, count));
        }

        public void SendRefPackEnd()
        {
            Command(Payloads.EncodeRefPackEnd(NextSequence()));
        }

        public CommandReply SendRefPackBeginAndWait(uint totalBytes, byte[] sha256, byte[] signature, int timeoutMs)
        {
            // Each AndWait variant passes withMac true, so these go through Command when a key is
            // set, and the ACK or NAK must match this frame's sequence.
            return SendAndWait(Payloads.EncodeRefPackBegin(NextSequence(), totalBytes, sha256, signature), timeoutMs, true);
        }

        public CommandReply SendRefPackDataAndWait(uint offset, byte[] pack, int start, int count, int timeoutMs)
        {
            return SendAndWait(Payloads.EncodeRefPackData(NextSequence(), offset, pack, start, count), timeoutMs, true);
        }

        public CommandReply SendRefPackEndAndWait(int timeoutMs)
        {
            return SendAndWait(Payloads.EncodeRefPackEnd(NextSequence()), timeoutMs, true);
        }

        public CommandReply SendRefPackReadAndWait(uint offset, ushort count, int timeoutMs)
        {
            return SendAndWait(Payloads.EncodeRefPackRead(NextSequence(), offset, count), timeoutMs, true);
        }

        public void SendRefPackInfo()
        {
            Command(Payloads.EncodeRefPackInfo(NextSequence()));
        }

        public void SendRefPackRead(uint offset, ushort count)
        {
            Command(Payloads.EncodeRefPackRead(NextSequence(), offset, count));
        }

        public Valrorio.Hal.Protocol.Payloads.RefPackStatusMessage LastRefPackStatus { get { return _refPackStatus; } }
        public Valrorio.Hal.Protocol.Payloads.RefPackChunkMessage LastRefPackChunk { get { return _refPackChunk; } }

        /// <summary>REF_PACK_STATUS/REF_PACK_CHUNK are answers to informational
        /// commands, not arms of the acknowledgement handshake — nothing else
        /// ever clears them, so a caller whose chunk read times out could
        /// otherwise consume the leftover fields as though they answered its
        /// new request.</summary>
        public void ClearRefPack()
        {
            // Both are cleared together, so LastRefPackStatus and LastRefPackChunk stay null until
            // the next REF_PACK_STATUS or REF_PACK_CHUNK frame respectively.
            _refPackStatus = null;
            _refPackChunk = null;
        }

        public void ClearRefKey()
        {
            // LastRefKey stays null until the next RefKey frame arrives.
            _refKeyMessage = null;
        }
        public void SendAuthBegin(byte[] nonceApp)
        {
            Send(Payloads.EncodeAuthBegin(NextSequence(), nonceApp));
        }

        public void SendGetAppKey()
        {
            Send(Payloads.EncodeGetAppKey(NextSequence()));
        }

        public void SendWriteActivation(byte[] token)
        {
            Command(Payloads.EncodeWriteActivation(NextSequence(), token));
        }

        /// <summary>Blocking form of SendWriteActivation: waits for the
        /// probe's ACK/NAK.</summary>
        public CommandReply SendWriteActivationAndWait(byte[] token, int timeoutMs)
        {
            // The token frame is MAC-signed when a key is set and the call blocks until the
            // matching ACK or NAK, the timeout, or a stream reopen.
            return SendAndWait(Payloads.EncodeWriteActivation(NextSequence(), token), timeoutMs, true);
        }

        public void SendReadActivation()
        {
            Send(Payloads.EncodeReadActivation(NextSequence()));
        }

        /// <summary>Outcome of a command the probe answers with nothing but
        /// an ACK/NAK.</summary>
        public sealed class CommandReply
        {
            /// <summary>
            /// Only one outcome flag is set per reply. When Accepted, TimedOut and LinkReset are
            /// all false, Code and Detail describe the rejection.
            /// </summary>
            public bool Accepted { get; set; }
            public bool TimedOut { get; set; }
            public NakCode Code { get; set; }
            public string Detail { get; set; }
            public bool LinkReset { get; set; }

            /// <summary>
            /// Checks outcomes in a fixed order: accepted, timed out, link reset, then the NAK
            /// detail text, and finally the numeric code when no detail was given.
            /// </summary>
            public string Describe()
            {
                if (Accepted) return "accepted";
                if (TimedOut) return "probe did not answer";
                if (LinkReset) return "link reopened while waiting for the answer";
                if (!string.IsNullOrEmpty(Detail)) return Detail;
                return "rejected (code " + (byte)Code + ")";
            }
        }

        /// <summary>Serialises commands that wait for an answer. Lock order
        /// is _commandGate → _ackSync; never acquired the other way round.</summary>
        private readonly object _commandGate = new object();

        /// <summary>
        /// Arms the waiter under _ackSync before sending, because the reader thread may deliver the
        /// answer before the send returns. Holding _commandGate for the whole call lets only one
        /// waiting command be outstanding, so Release never has two sequences to match.
        /// </summary>
        public CommandReply SendAndWait(Valrorio.Hal.Protocol.Frame frame, int timeoutMs, bool withMac)
        {
            if (frame == null) throw new ArgumentNullException("frame");
            lock (_commandGate)
            {
                lock (_ackSync)
                {
                    _awaitedSequence = frame.Sequence;
                    _awaitingAck = true;
                    _ackAccepted = false;
                    _linkReopened = false;
                    _ackNak = null;
                }

                try
                {
                    if (withMac) Command(frame);
                    else Send(frame);
                }
                catch
                {
                    // If the send throws, the waiter is disarmed so a later answer with this
                    // sequence is ignored, and the exception reaches the caller.
                    lock (_ackSync)
                    {
                        _awaitedSequence = -1;
                        _awaitingAck = false;
                    }
                    throw;
                }

                // Remaining time is recomputed after every wake, so unrelated pulses do not extend
                // the total wait. Example: timeout 500 ms, woken at 320 ms, so it waits at most
                // 180 ms more. A timeout of zero or less skips waiting entirely; the reply is
                // TimedOut unless the answer already arrived.
                Stopwatch clock = Stopwatch.StartNew();
                lock (_ackSync)
                {
                    while (_awaitingAck)
                    {
                        int wait = timeoutMs - (int)clock.ElapsedMilliseconds;
                        if (wait <= 0) break;
                        Monitor.Wait(_ackSync, wait);
                    }
                    CommandReply reply = new CommandReply();
                    // Still awaiting means no matching answer came in time. Otherwise Release or
                    // OnStreamOpened cleared the flag, and the remaining fields tell which one
                    // did.
                    if (_awaitingAck)
                    {
                        reply.TimedOut = true;
                    }
                    else if (_ackAccepted)
                    {
                        reply.Accepted = true;
                    }
                    else if (_linkReopened)
                    {
                        reply.LinkReset = true;
                    }
                    else
                    {
                        // A rejection without a NAK object reports NakCode.Unknown and no detail.
                        reply.Code = _ackNak == null ? NakCode.Unknown : _ackNak.Code;
                        reply.Detail = _ackNak == null ? null : _ackNak.Detail;
                    }
                    // Disarming before returning makes any late ACK or NAK for this sequence fall
                    // through Release without effect.
                    _awaitedSequence = -1;
                    _awaitingAck = false;
                    _linkReopened = false;
                    return reply;
                }
            }
        }

        /// <remarks>Keys on the sequence, not just on an answer arriving, so
        /// an unmatched answer cannot release the command that is waiting.</remarks>
        private void Release(ushort sequence, bool accepted, NakMessage nak)
        {
            // Ignores answers when nothing is awaited or the sequence differs. A match records the
            // outcome and wakes every waiter, since Monitor.Wait in SendAndWait rechecks the flag.
            lock (_ackSync)
            {
                if (!_awaitingAck || _awaitedSequence != sequence) return;
                _ackAccepted = accepted;
                _ackNak = nak;
                _awaitingAck = false;
                Monitor.PulseAll(_ackSync);
            }
        }

        public CommandReply SendOtaBegin(uint totalBytes, string md5Hex, int timeoutMs)
        {
            // Begin is signed when a key exists, while OtaData and OtaEnd below pass withMac false
            // and always go out unsigned.
            return SendAndWait(Payloads.EncodeOtaBegin(NextSequence(), totalBytes, md5Hex), timeoutMs, true);
        }

        public CommandReply SendOtaData(uint offset, byte[] image, int start, int count, int timeoutMs)
        {
            return SendAndWait(Payloads.EncodeOtaData(NextSequence(), offset, image, start, count), timeoutMs, false);
        }

        public CommandReply SendOtaEnd(byte[] signature, int timeoutMs)
        {
            return SendAndWait(Payloads.EncodeOtaEnd(NextSequence(), signature), timeoutMs, false);
        }

        public void SendOtaAbort()
        {
            // Any exception, including a closed stream, is swallowed, so calling this never
            // throws.
            try { Send(Payloads.EncodeOtaAbort(NextSequence())); }
            catch { }
        }

        public void SendGetInfo()
        {
            Send(Payloads.EncodeGetInfo(NextSequence()));
        }

        public void ClearInfo()
        {
            // LastInfo stays null until the next Info frame.
            _info = null;
        }

        public void ClearAuthResult()
        {
            _authResult = null;
        }

        public void ClearNak()
        {
            // Clears only LastNak; NakTerakhirTetap and NakCount are unaffected.
            _lastNak = null;
        }

        public void ClearAppKey()
        {
            _appKey = null;
        }

        public void SendTone(Valrorio.Hal.Protocol.Payloads.ToneStep[] steps)
        {
            Send(Payloads.EncodeTone(NextSequence(), steps));
        }

        public void SendReadConditions()
        {
            Send(Payloads.EncodeReadConditions(NextSequence()));
        }

        public void SendSetMode(SetModeRequest request)
        {
            Command(Payloads.EncodeSetMode(NextSequence(), request));
        }

        /// <summary>
        /// Pending blocks are dropped and the block origin is cleared before the start frame is
        /// sent. Blocks from an earlier run are therefore not returned with the new ones, and the
        /// first new block sets a fresh origin instead of being counted as a gap.
        /// </summary>
        public void SendStart(string sessionId, TriggerSource trigger)
        {
            lock (_pending)
            {
                _pending.Clear();
            }
            _hasBlockOrigin = false;
            Send(Payloads.EncodeStart(NextSequence(), sessionId, trigger));
        }

        public void SendStop()
        {
            // Unlike SendStart, this leaves pending blocks and gap tracking untouched, so blocks
            // already queued can still be taken.
            Send(Payloads.EncodeStop(NextSequence()));
        }
    }
}
