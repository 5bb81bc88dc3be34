using System;
using System.Collections.Generic;
using System.Diagnostics;
using Valrorio.Core.Model;
using Valrorio.Core.Ports;
using Valrorio.Hal.Protocol;

namespace Valrorio.App.Services
{
    /// <summary>
    /// A simulated probe, spoken to in the same protocol a real one speaks.
    /// </summary>
    internal sealed class DemoBoard
    {
        /// <summary>Milliamperes per shunt count.</summary>
        private const float Lsb = 0.1f;

        /// <summary>One block per fifty milliseconds when streaming.</summary>
        private const int StreamPeriodMilliseconds = 50;

        /// <summary>
        /// Incremented before use and wrapping at 65535 back to 0, so the first frame sent carries
        /// 1.
        /// </summary>
        private ushort _sequence;
        private readonly Queue<byte[]> _queue = new Queue<byte[]>();
        private readonly object _gate = new object();

        private int _conversionPeriodMicroseconds = 500;
        private bool _streaming;
        private long _nextBlockMicroseconds;
        private long _nextSampleIndex;

        // Set from the mode byte of a main-board test current request.
        private bool _polarityRailOn;

        // The tool of the last SET_MODE; any tool but CurrentWave puts the tip on the bus.
        private ToolKind _tool = ToolKind.CurrentWave;

        // The device's own clock, started when the board is created.
        private readonly Stopwatch _deviceClock = Stopwatch.StartNew();

        /// <summary>
        /// Whether the simulated power button is held, and until when, in microseconds.
        /// </summary>
        private bool _powerKeyHeld;
        private long _powerKeyDownUntilMicroseconds;

        private long NowMicroseconds
        {
            // The divisor is integer ticks per microsecond; with a 10 MHz Stopwatch that is 10, so
            // 25,000 ticks become 2,500 µs.
            get { return _deviceClock.ElapsedTicks / ( Stopwatch.Frequency / 1000000L ); }
        }

        /// <summary>
        /// Hands whatever bytes are waiting to the caller.
        /// </summary>
        /// <returns>Number of bytes returned.</returns>
        public int Read( byte[] buffer, int offset, int count )
        {
            lock (_gate)
            {
                // Blocks are made on demand when the host reads, not on a timer, so a host that
                // never reads lets nothing pile up until its next read.
                ProduceDueBlocks();

                if (_queue.Count == 0)
                {
                    return 0;
                }

                byte[] next = _queue.Peek();
                // A frame that fits is handed over whole, and only one frame goes out per read
                // even when the buffer has room for more.
                if (next.Length <= count)
                {
                    _queue.Dequeue();
                    Buffer.BlockCopy( next, 0, buffer, offset, next.Length );
                    return next.Length;
                }

                // The caller's buffer is smaller than the response; take what fits and
                // keep the rest for the next read.
                Buffer.BlockCopy( next, 0, buffer, offset, count );
                var rest = new byte[next.Length - count];
                Buffer.BlockCopy( next, count, rest, 0, rest.Length );
                _queue.Dequeue();
                // Queue has no push-to-front, so the queue is rebuilt with the leftover bytes at
                // its head to keep byte order intact.
                var kept = new Queue<byte[]>();
                kept.Enqueue( rest );
                while (_queue.Count > 0)
                {
                    kept.Enqueue( _queue.Dequeue() );
                }
                while (kept.Count > 0)
                {
                    _queue.Enqueue( kept.Dequeue() );
                }
                return count;
            }
        }

        /// <summary>
        /// Streaming produces blocks on its own clock; a host that has fallen
        /// behind receives the blocks which fell due since, in order.
        /// </summary>
        private void ProduceDueBlocks()
        {
            if (!_streaming)
                return;

            long now = NowMicroseconds;
            int guard = 0;
            // At most 40 blocks per read, which is 2 seconds of stream at 50 ms per block, however
            // long the host has been away.
            while (_nextBlockMicroseconds <= now && guard < 40)
            {
                ProduceBlock( _nextBlockMicroseconds );
                _nextBlockMicroseconds += StreamPeriodMilliseconds * 1000L;
                guard++;
            }

            // A long stall would otherwise flood the queue with stale blocks; resynchronise.
            if (guard >= 40 && _nextBlockMicroseconds < now)
            {
                // The stall is then skipped: the next block is dated from now, so its device time
                // jumps forward while its sample indices stay continuous.
                _nextBlockMicroseconds = now;
            }
        }

        /// <summary>
        /// One sample block covering one stream period from the given start time.
        /// </summary>
        private void ProduceBlock( long fromMicroseconds )
        {
            // With the default 500 µs period: 50,000 / 500 = 100 samples per block. A 100,000 µs
            // period gives 0 in integer division, hence the floor of 1.
            int samplesPerBlock = StreamPeriodMilliseconds * 1000 / _conversionPeriodMicroseconds;
            if (samplesPerBlock < 1)
                samplesPerBlock = 1;

            var samples = new short[samplesPerBlock];
            SampleBlockMessage msg;
            for (int i = 0; i < samplesPerBlock; i++)
            {
                // Sample i is taken at its own conversion time; the envelope value is divided by
                // 0.1 mA per count, so 13 becomes 130 counts.
                double value = SimulatedCurrent.Shunt( ( fromMicroseconds + (long) i * _conversionPeriodMicroseconds ) / 1e6 ) / Lsb;
                // Clamped to the short range before the cast, so a large value saturates instead
                // of wrapping.
                if (value > 32767) value = 32767;
                if (value < -32768) value = -32768;
                samples[ i ] = (short) Math.Round( value );
            }

            msg = new SampleBlockMessage();
            msg.PhaseLockTimeMicroseconds = 0;
            msg.MeasuredConversionPeriodNanoseconds = _conversionPeriodMicroseconds * 1000;
            msg.ReadPeriodMicroseconds = _conversionPeriodMicroseconds;
            msg.ConversionTimeMicroseconds = 332;
            msg.ApertureMicroseconds = 332;
            msg.BlockStartTimeMicroseconds = fromMicroseconds;
            msg.FirstSampleIndex = (int) _nextSampleIndex;
            msg.RawShunt = samples;
            // Stays continuous across blocks and is reset only by StartSampling.
            _nextSampleIndex += samplesPerBlock;

            Enqueue( Payloads.EncodeSampleBlock( NextSequence(), msg ) );
        }

        /// <summary>
        /// Act on an incoming request: acknowledge it, answer its question,
        /// or reject what cannot be done.
        /// </summary>
        public void Receive( Frame frame )
        {
            if (frame == null)
                return;

            lock (_gate)
            {
                switch (frame.Type)
                {
                    case FrameType.GetIdentity:
                        Enqueue( Payloads.EncodeIdentity( NextSequence(), BuildIdentity() ) );
                        break;

                    case FrameType.GetCalibration:
                        Enqueue( Payloads.EncodeCalibrationData( NextSequence(), BuildCalibration() ) );
                        break;

                    case FrameType.GetConditions:
                        Enqueue( Payloads.EncodeConditions( NextSequence(), BuildConditions() ) );
                        break;

                    case FrameType.SetConversionPeriod:
                        ApplyConversionSetting( frame );
                        Acknowledge( frame );
                        break;

                    case FrameType.StartSampling:
                        _streaming = true;
                        // The first block falls due at once, so the first read after starting
                        // already returns data.
                        _nextBlockMicroseconds = NowMicroseconds;
                        _nextSampleIndex = 0;
                        Acknowledge( frame );
                        break;

                    case FrameType.StopSampling:
                        _streaming = false;
                        Acknowledge( frame );
                        break;

                    case FrameType.IdentifySignal:
                        Enqueue( IdentifyFrame( NextSequence() ) );
                        break;

                    case FrameType.GetAttestationKey:
                        Enqueue( AttestationKeyFrame( NextSequence() ) );
                        break;

                    case FrameType.Attest:
                        Attest( frame );
                        break;

                    case FrameType.SetMainBoardTestCurrent:
                        ApplyTestCurrentMode( frame );
                        Acknowledge( frame );
                        // The status answer comes after the acknowledgement and reflects the mode
                        // just applied.
                        Enqueue( Payloads.EncodeStatus( NextSequence(), PowerKeyStatusBits() ) );
                        break;

                    case FrameType.ClearMainBoardTestCurrent:
                    case FrameType.SetPolarity:
                        Acknowledge( frame );
                        break;

                    case FrameType.ResetConversionPipeline:
                        Acknowledge( frame );
                        break;

                    case FrameType.PowerKey:
                        RequestPowerKey( frame );
                        break;

                    default:
                        // Any request type not listed gets a NAK rather than being ignored, so the
                        // host is not left waiting on it.
                        Reject( frame, NakCode.Unknown );
                        break;
                }
            }
        }

        private void ApplyConversionSetting( Frame frame )
        {
            try
            {
                var reader = frame.OpenPayload();
                // The payload's first byte is the tool, then the period.
                _tool = (ToolKind) reader.ReadByte();
                uint period = reader.ReadUInt32();
                // A period outside 100..100,000 µs is ignored without a NAK; the acknowledgement
                // is still sent.
                if (period >= 100 && period <= 100000)
                {
                    _conversionPeriodMicroseconds = (int) period;
                }
            }
            catch (Exception)
            {
                // A malformed request leaves the period unchanged.
            }
        }

        #region Power button

        private void ApplyTestCurrentMode( Frame frame )
        {
            try
            {
                var reader = frame.OpenPayload();
                byte mode = reader.ReadByte();
                // Only bit 0x08 of the mode byte is used; the other bits are read and ignored.
                _polarityRailOn = ( mode & 0x08 ) != 0;
                reader.ReadUInt16(); // reserved
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Act on a POWER_KEY request: hold the simulated button for the requested time,
        /// rejecting a time outside 200..3000 ms or a press while it is still held.
        /// </summary>
        private void RequestPowerKey( Frame frame )
        {
            try
            {
                var reader = frame.OpenPayload();
                int holdMilliseconds = reader.ReadUInt16();
                reader.ReadUInt16(); // reserved
                // 200..3000 ms is inclusive at both ends.
                if (holdMilliseconds < 200 || holdMilliseconds > 3000)
                {
                    Reject( frame, NakCode.InvalidParameter, "lama tekan di luar pita 200..3000 ms" );
                    return;
                }

                // A press whose time has already run out is accepted even while the held flag is
                // still set, since that flag is cleared only when status is built.
                if (_powerKeyHeld && NowMicroseconds < _powerKeyDownUntilMicroseconds)
                {
                    Reject( frame, NakCode.RejectedSwitchActive, "tombol masih ditekan" );
                    return;
                }

                // Held time is measured from when the request is received, on the board's own
                // clock.
                _powerKeyDownUntilMicroseconds = NowMicroseconds + ( holdMilliseconds * 1000L );
                _powerKeyHeld = true;
                Enqueue( Payloads.EncodeAck( NextSequence(), frame.Sequence, FrameType.PowerKey ) );
            }
            catch (Exception)
            {
                // A payload too short to read both fields ends up here.
                Reject( frame, NakCode.WrongSize, "POWER_KEY terpotong" );
            }
        }

        /// <summary>Rail and power-button bits of the status answer.</summary>
        private ProbeStatusFlags PowerKeyStatusBits()
        {
            var flags = ( ProbeStatusFlags ) 0;
            if (_polarityRailOn)
                flags |= ProbeStatusFlags.RailOn;

            // A host which stopped pressing must not leave the button latched: held
            // is judged from the device's own clock.
            if (_powerKeyHeld && NowMicroseconds >= _powerKeyDownUntilMicroseconds)
                _powerKeyHeld = false;

            if (_powerKeyHeld)
                flags |= ProbeStatusFlags.PowerKeyPressed;

            return flags;
        }

        #endregion


        #region Identify / Attest / attestation key

        /// <summary>
        /// Answer an IDENTIFY_SIGNAL request with the board's identity bytes,
        /// firmware version and hardware revision.
        /// </summary>
        private Frame IdentifyFrame( ushort sequence )
        {
            var writer = new PayloadWriter();
            writer.WriteBytes( Identity );
            writer.WriteShortString( "demo-1.0" );
            writer.WriteShortString( "SIMULATED" );
            writer.WriteByte( 1 );
            writer.WriteByte( 0 );
            writer.WriteUInt16( 0 );
            writer.WriteByte( 0 );
            return new Frame( FrameType.IdentifySignalResponse,
                sequence, writer.ToArray() );
        }

        /// <summary>
        /// Answer with the length-prefixed attestation key.
        /// </summary>
        private Frame AttestationKeyFrame( ushort sequence )
        {
            byte[] key = BuildAttestationKey();
            var writer = new PayloadWriter();
            writer.WriteUInt16( (ushort) key.Length );
            writer.WriteBytes( key );
            return new Frame( FrameType.AttestationKey, sequence, writer.ToArray() );
        }

        /// <summary>
        /// Answer an ATTEST request: the SHA-256 of the 32-byte nonce, followed by an
        /// HMAC-SHA-256 over the nonce, that hash and the identity bytes.
        /// </summary>
        private void Attest( Frame request )
        {
            byte[] nonce;
            try
            {
                // Fewer than 32 payload bytes are rejected here; any bytes after the first 32 are
                // ignored.
                nonce = request.OpenPayload().ReadBytes( 32 );
            }
            catch (Exception)
            {
                Reject( request, NakCode.InvalidParameter );
                return;
            }

            byte[] nonceHash = new byte[32];
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                nonceHash = sha.ComputeHash( nonce );
            }

            // 80 bytes laid out as nonce at 0..31, its hash at 32..63 and identity at 64..79; a
            // verifier has to build the same order.
            var message = new byte[80];
            Buffer.BlockCopy( nonce, 0, message, 0, 32 );
            Buffer.BlockCopy( nonceHash, 0, message, 32, 32 );
            Buffer.BlockCopy( Identity, 0, message, 64, 16 );

            byte[] mac;
            // The key is derived fresh on every call but comes out the same each time, since
            // identity and label are fixed.
            using (var hmac = new System.Security.Cryptography.HMACSHA256(BuildAttestationKey()))
            {
                mac = hmac.ComputeHash( message );
            }

            var writer = new PayloadWriter();
            writer.WriteBytes( nonceHash );
            writer.WriteUInt16( (ushort) mac.Length );
            writer.WriteBytes( mac );
            Enqueue( new Frame( FrameType.AttestResponse, NextSequence(), writer.ToArray() ) );
        }

        private void Acknowledge( Frame request )
        {
            Enqueue( Payloads.EncodeAck( NextSequence(), request.Sequence, request.Type ) );
        }

        private void Reject( Frame request, NakCode code, string detail )
        {
            var nak = new NakMessage();
            nak.Sequence = request.Sequence;
            nak.Code = code;
            nak.Detail = detail;
            Enqueue( Payloads.EncodeNak( NextSequence(), nak ) );
        }

        private void Reject( Frame request, NakCode code )
        {
            var nak = new NakMessage();
            nak.Sequence = request.Sequence;
            nak.Code = code;
            nak.Detail = "demo board";
            Enqueue( Payloads.EncodeNak( NextSequence(), nak ) );
        }

        private void Enqueue( Frame frame )
        {
            _queue.Enqueue( FrameLayout.Write( frame ) );
        }

        private ushort NextSequence()
        {
            _sequence = (ushort) ( _sequence + 1 );
            return _sequence;
        }

        #endregion

        #region What the simulated probe reports

        private IdentityMessage BuildIdentity()
        {
            var capabilities = new ProbeCapabilities
            {
                CurrentWave = true,
                DiodeMode = false,
                DiodeUnavailable = DiodeUnavailableReason.NotSupportedBySource,
                ModuleHardwareRevision = "-",
                ModuleSerial = "-",
                MaxSampleRateSps = 2000,
                ProvidesDeviceTime = true,
                ProvidesRawCounts = true
            };

            return new IdentityMessage
            {
                ProtocolVersion = 1,
                Serial = "DEMO-0001",
                ProbeHardwareRevision = "SIMULATED",
                FirmwareVersion = "demo-1.0",
                Capabilities = capabilities,
                Polarity = ProbePolarity.SourceToTip,
                TestCurrentMicroAmps = 0,
                MainBoardCalibrationChecksum = 3543161361u,
                ModuleCalibrationChecksum = 0u
            };
        }

        private CalibrationDataMessage BuildCalibration()
        {
            return new CalibrationDataMessage
            {
                SensorType = CurrentSensorType.Wideband,
                ShuntOffsetCounts = 0.0f,
                ShuntScaleMilliAmpsPerCount = 0.1f,
                BusOffsetCounts = 0.0f,
                BusScaleMilliVoltsPerCount = 1.25f,
                HasModule = false,
                DiodeOffsetCounts = 0.0f,
                DiodeScaleMilliVoltsPerCount = 0.0f,
                MainBoardChecksum = 3543161361u,
                ModuleChecksum = 0u,
                CalibratedUnixSeconds = 1754611200u
            };
        }

        private ConditionsMessage BuildConditions()
        {
            // The supply rails follow the simulated bus drive while the test current
            // rail is on; the PSU current follows the simulated shunt waveform.
            double now = NowMicroseconds / 1e6;
            // The supply reads 0 whenever the rail bit is off, so a host sees the rails only after
            // setting mode bit 0x08.
            double supply = _polarityRailOn ? SimulatedCurrent.Bus( now ) : 0.0;
            var conditions = new ConditionsMessage();
            conditions.TimeMicroseconds = NowMicroseconds;
            // The tip tools read the simulated bus drive on the bus channel.
            conditions.BusValid = _tool != ToolKind.CurrentWave;
            conditions.TemperatureValid = true;
            conditions.BusIsTip = true;
            conditions.TipMeasuring = true;
            conditions.CurrentWaveRailPresent = true;
            conditions.CurrentWaveRailSaturated = false;
            conditions.RawBus = conditions.BusValid ? (short) Math.Round( SimulatedCurrent.Bus( now ) / 1.25 ) : (short) 0;
            conditions.RawTemperature = 2500;
            conditions.CurrentWaveRailMilliVolts = BoundedMillivolts( supply / 2.0 );
            conditions.CurrentWaveRailRawCounts = conditions.CurrentWaveRailMilliVolts;
            conditions.PsuMonitorPresent = true;
            conditions.PsuVoltageMilliVolts = BoundedMillivolts( supply );
            conditions.PsuVoltageRawCounts = conditions.PsuVoltageMilliVolts;
            // The shunt envelope value is reported directly as millivolts, with no scaling.
            conditions.PsuCurrentMilliVolts = BoundedMillivolts( SimulatedCurrent.Shunt( now ) );
            conditions.PsuCurrentRawCounts = conditions.PsuCurrentMilliVolts;
            conditions.PsuVoltageSaturated = false;
            conditions.PsuCurrentSaturated = false;
            conditions.PowerKeyPresent = true;
            // The key line reads 0 mV while held and 900 mV when released. The held flag is
            // judged against the hold time here as well as in PowerKeyStatusBits.
            conditions.PowerKeyMilliVolts = ( _powerKeyHeld && NowMicroseconds < _powerKeyDownUntilMicroseconds ) ? (ushort) 0 : (ushort) 900;
            conditions.PowerKeyRawCounts = conditions.PowerKeyMilliVolts;
            return conditions;
        }

        private static ushort BoundedMillivolts(double milliVolts)
        {
            // Negative and NaN both become 0, and anything over 65,535 is capped to that, so the
            // cast to ushort never wraps.
            if (double.IsNaN(milliVolts) || milliVolts < 0.0)
            {
                return 0;
            }

            if (milliVolts > 65535.0)
            {
                return 65535;
            }

            return (ushort)Math.Round(milliVolts);
        }

        /// <summary>
        /// The attestation key: SHA-256 over the identity bytes and a fixed label.
        /// </summary>
        private static byte[] BuildAttestationKey()
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var input = new byte[Identity.Length + 8];
                Buffer.BlockCopy( Identity, 0, input, 0, Identity.Length );
                // The key input is 24 bytes: 16 identity bytes followed by the 8-byte ASCII label.
                Buffer.BlockCopy( System.Text.Encoding.ASCII.GetBytes( "gamidemo" ), 0, input, Identity.Length, 8 );
                return sha.ComputeHash( input );
            }
        }

        /// <summary>
        /// The board's 16 identity bytes, also used in attestation.
        /// </summary>
        private static readonly byte[] Identity =
        {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00, 0x00, 0x00, 0x00
        };

        #endregion
    }
}
