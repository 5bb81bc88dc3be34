using System.Security.Cryptography;
using Valrorio.Core.Model;
using Valrorio.Core.Ports;

namespace Valrorio.Hal.Protocol;

/// <summary>
/// Payload encode/decode for a frame.
///
/// Decoders throw <see cref="ProtocolFormatException"/> on a frame of the
/// wrong type or on a length field that claims more than the payload holds.
/// Trailing bytes are tolerated.
///
/// Encoders are the firmware-side inverse, kept here so the simulator
/// and tests can build exact firmware behavior without duplicating
/// the layout logic.
/// </summary>
public static partial class Payloads
{

    /// <summary>IDENTITY capability bits.</summary>
    private const uint CondCurrentWave    = 1u << 0;
    private const uint CondDiodeMode      = 1u << 1;
    private const uint CondProvidesTime   = 1u << 2;
    private const uint CondProvidesCounts = 1u << 3;

    /// <summary>
    /// IDENTITY layout (protocol v2):
    /// u8 protocol_version; short serial; short probe_hw; short firmware;
    /// u32 cap_bits; u8 diode_unavailable_reason; short module_hw; short
    /// module_serial; u32 max_sample_rate_sps; u8 polarity; u32
    /// test_current_uA; u32 main_cal_checksum; u32 module_cal_checksum;
    /// u8 owner.
    /// </summary>
    public static IdentityMessage DecodeIdentity(Frame frame)
    {
        // Throws ProtocolFormatException before any byte is read if the frame is not IDENTITY.
        var reader = OpenExpecting(frame, FrameType.Identity);
        var message = new IdentityMessage
        {
            ProtocolVersion = reader.ReadByte(),
            Serial = reader.ReadShortString(),
            ProbeHardwareRevision = reader.ReadShortString(),
            FirmwareVersion = reader.ReadShortString()
        };
        // The capability word is read before the module fields because DiodeUnavailable sits right
        // after it on the wire.
        uint capBits = reader.ReadUInt32();
        var caps = new ProbeCapabilities
        {
            CurrentWave = (capBits & CondCurrentWave) != 0,
            DiodeMode = (capBits & CondDiodeMode) != 0,
            ProvidesDeviceTime = (capBits & CondProvidesTime) != 0,
            ProvidesRawCounts = (capBits & CondProvidesCounts) != 0,
            DiodeUnavailable = (DiodeUnavailableReason)reader.ReadByte(),
            ModuleHardwareRevision = reader.ReadShortString(),
            ModuleSerial = reader.ReadShortString(),
            MaxSampleRateSps = (int)reader.ReadUInt32()
        };
        // Capabilities are attached before the diode consistency pass below, which edits this same
        // caps instance.
        message.Capabilities = caps;
        message.Polarity = (ProbePolarity)reader.ReadByte();
        message.TestCurrentMicroAmps = (int)reader.ReadUInt32();
        message.MainBoardCalibrationChecksum = reader.ReadUInt32();
        message.ModuleCalibrationChecksum = reader.ReadUInt32();
        message.Owner = (ControlOwner)reader.ReadByte();
        // Consistency: DiodeMode bit is meaningful only with Reason=None.
        caps.DiodeMode = caps.DiodeMode && caps.DiodeUnavailable == DiodeUnavailableReason.None;
        // The reverse case, no diode bit but reason None, gets ModuleMissing, so an unavailable
        // diode mode always carries a reason other than None.
        if (!caps.DiodeMode && caps.DiodeUnavailable == DiodeUnavailableReason.None)
            caps.DiodeUnavailable = DiodeUnavailableReason.ModuleAbsent;
        return message;
    }

    /// <summary>
    /// SAMPLE_BLOCK layout:
    /// i64 phase_lock_us; u32 measured_conversion_period_ns; u32
    /// read_period_us; u16 conversion_us; u16 aperture_us; i64 block_t0_us;
    /// u32 first_sample_index; u16 sample_count; u16 jitter_count; u16
    /// skipped_count; i16[n] shunt; {u16 index, i16 delta_us}[jitter];
    /// u16[skipped] indices.
    /// </summary>
    public static SampleBlockMessage DecodeSampleBlock(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.SampleBlock);
        var message = new SampleBlockMessage
        {
            PhaseLockTimeMicroseconds = reader.ReadInt64(),
            MeasuredConversionPeriodNanoseconds = reader.ReadUInt32(),
            ReadPeriodMicroseconds = (int)reader.ReadUInt32(),
            ConversionTimeMicroseconds = reader.ReadUInt16(),
            ApertureMicroseconds = reader.ReadUInt16(),
            BlockStartTimeMicroseconds = reader.ReadInt64(),
            FirstSampleIndex = reader.ReadUInt32()
        };
        // All three counts come before any array, so the shunt, jitter and skipped sections are
        // read in that fixed order.
        int sampleCount = reader.ReadUInt16();
        int jitterCount = reader.ReadUInt16();
        int skippedCount = reader.ReadUInt16();

        message.RawShunt = reader.ReadInt16Array(sampleCount);
        for (int i = 0; i < jitterCount; i++)
        {
            // Each jitter entry is 4 bytes: a u16 sample index, then a signed i16 offset in
            // microseconds.
            int index = reader.ReadUInt16();
            int deltaMicroseconds = reader.ReadInt16();
            message.JitterExceptions.Add(new JitterException(index, deltaMicroseconds));
        }
        for (int i = 0; i < skippedCount; i++)
            message.SkippedIndices.Add(reader.ReadUInt16());
        return message;
    }

    /// <summary>
    /// POINT_RESULT layout:
    /// u16 connector; u16 pin; u8 pga; u16 adc_rate; u16 settling_ms; u8
    /// flags; u16 actual_n; i16[…].
    /// </summary>
    public static PointResultMessage DecodePointResult(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.PointResult);
        var message = new PointResultMessage
        {
            ConnectorId = reader.ReadUInt16(),
            PinNumber = reader.ReadUInt16(),
            Pga = (PgaRange)reader.ReadByte(),
            DataRateSps = reader.ReadUInt16(),
            SettlingMilliseconds = reader.ReadUInt16()
        };
        // Only bit0 (ramp detected) is read; the other flag bits are ignored on decode.
        byte flags = reader.ReadByte();
        message.RampDetected = (flags & 0x01) != 0;
        int rawCount = reader.ReadUInt16();
        message.RawReadings = reader.ReadInt16Array(rawCount);
        return message;
    }

    /// <summary>
    /// CONDITIONS layout:
    /// i64 time_us; u8 flags (bit0 BUS_VALID, bit1 TEMP_VALID, bit2
    /// PSU_MONITOR_PRESENT, bit3 PSU_V_SATURATED, bit4 PSU_C_SATURATED,
    /// bit5 BUS_IS_TIP, bit6 TIP_MEASURING, bit7 RAIL_PRESENT); i16 bus_raw;
    /// i16 temp_raw; then an optional trailer: u16 psu_v_raw; u16 psu_v_mV;
    /// u16 psu_c_raw; u16 psu_c_mV; u16 i_wave_rail_raw; u16
    /// i_wave_rail_mV; u8 rail_flags (bit0 RAIL_SATURATED, bit1
    /// POWER_KEY_PRESENT), and when bit1 is set, u16 power_key_raw; u16
    /// power_key_mV. A trailer too short for a whole group is ignored and
    /// its presence flags are cleared.
    /// </summary>
    public static ConditionsMessage DecodeConditions(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.Conditions);
        var message = new ConditionsMessage
        {
            TimeMicroseconds = reader.ReadInt64()
        };
        // Presence bits for the trailer groups are taken from this byte up front and cleared later
        // if the trailer is too short.
        byte flags = reader.ReadByte();
        message.BusValid = (flags & 0x01) != 0;
        message.TemperatureValid = (flags & 0x02) != 0;
        message.BusIsTip = (flags & 0x20) != 0;
        message.TipMeasuring = (flags & 0x40) != 0;
        message.CurrentWaveRailPresent = (flags & 0x80) != 0;
        // Bus and temperature come right after the flags byte and are always present, unlike the
        // trailer.
        message.RawBus = reader.ReadInt16();
        message.RawTemperature = reader.ReadInt16();
        message.PsuMonitorPresent = (flags & 0x04) != 0;
        message.PsuVoltageSaturated = (flags & 0x08) != 0;
        message.PsuCurrentSaturated = (flags & 0x10) != 0;
        // Every tail group is only valid as a whole, so each is read only
        // when enough bytes remain for all of it.
        if (reader.Remaining >= 12) {
            message.PsuVoltageRawCounts = reader.ReadUInt16();
            message.PsuVoltageMilliVolts = reader.ReadUInt16();
            message.PsuCurrentRawCounts = reader.ReadUInt16();
            message.PsuCurrentMilliVolts = reader.ReadUInt16();
            message.CurrentWaveRailRawCounts = reader.ReadUInt16();
            message.CurrentWaveRailMilliVolts = reader.ReadUInt16();
            // rail_flags is optional even after a full 12-byte group, so a trailer of exactly 12
            // bytes leaves saturation and power-key flags unset.
            if (reader.Remaining >= 1) {
                byte railFlags = reader.ReadByte();
                message.CurrentWaveRailSaturated = (railFlags & 0x01) != 0;
                message.PowerKeyPresent = (railFlags & 0x02) != 0;
                // The power-key pair is read only when its flag is set and all 4 bytes remain;
                // otherwise the flag is forced off so callers never see PowerKeyPresent with
                // values that were not read.
                if (message.PowerKeyPresent && reader.Remaining >= 4) {
                    message.PowerKeyRawCounts = reader.ReadUInt16();
                    message.PowerKeyMilliVolts = reader.ReadUInt16();
                } else {
                    message.PowerKeyPresent = false;
                }
            }
        } else {
            // Too short to be a whole group — never half-apply one.
            message.PsuMonitorPresent = false;
            // The saturation bits describe the PSU group, so they are dropped along with it.
            message.PsuVoltageSaturated = false;
            message.PsuCurrentSaturated = false;
            // Rail presence is cleared too, since the rail readings live in the same 12-byte
            // group.
            message.CurrentWaveRailPresent = false;
        }
        return message;
    }

    // ---- Encoders (simulator + tests; firmware mirrors these) ----

    public static Frame EncodeIdentify(ushort sequence) => new(FrameType.Identify, sequence, Array.Empty<byte>());
    public static Frame EncodeStop(ushort sequence) => new(FrameType.Stop, sequence, Array.Empty<byte>());
    public static Frame EncodeReadCalibration(ushort sequence) => new(FrameType.ReadCalibration, sequence, Array.Empty<byte>());
    public static Frame EncodeReadConditions(ushort sequence) => new(FrameType.ReadConditions, sequence, Array.Empty<byte>());

    /// <summary>One TONE step.</summary>
    public struct ToneStep
    {
        public ushort Hz;
        public ushort Ms;
        public ToneStep(ushort hz, ushort ms) { Hz = hz; Ms = ms; }
    }

    /// <summary>
    /// Upper bound checked by EncodeTone; the count goes out as one byte.
    /// </summary>
    public const int MaxToneSteps = 8;

    /// <summary>TONE layout: u8 step_count; {u16 hz, u16 ms}[step_count].</summary>
    public static Frame EncodeTone(ushort sequence, ToneStep[] steps)
    {
        // Zero steps is rejected as well as more than MaxToneSteps.
        if (steps == null) throw new ArgumentNullException(nameof(steps));
        if (steps.Length < 1 || steps.Length > MaxToneSteps)
            throw new ArgumentOutOfRangeException(nameof(steps), $"A tone sequence must hold 1 to {MaxToneSteps} steps.");
        var writer = new PayloadWriter();
        // The step count is written before the steps; each step is 4 bytes, so 8 steps make a
        // 33-byte payload.
        writer.WriteByte((byte)steps.Length);
        for (int i = 0; i < steps.Length; i++) {
            writer.WriteUInt16(steps[i].Hz);
            writer.WriteUInt16(steps[i].Ms);
        }
        return new Frame(FrameType.Tone, sequence, writer.ToArray());
    }

    /// <summary>
    /// POWER_KEY layout: u16 duration_ms; u16 reserved.
    /// </summary>
    public static Frame EncodePowerKey(ushort sequence, ushort durationMilliseconds)
    {
        var writer = new PayloadWriter();
        writer.WriteUInt16(durationMilliseconds);
        writer.WriteUInt16(0); // reserved
        return new Frame(FrameType.PowerKey, sequence, writer.ToArray());
    }

    /// <summary>
    /// SET_OUTPUTS layout: u8 flags (bit2 clear trip, bit3 rail on); u16,
    /// u32 and u16 reserved.
    /// </summary>
    public static Frame EncodeSetOutputs(ushort sequence, bool clearTrip, bool railOn)
    {
        byte flags = 0;
        // Bits 0 and 1 are never set by this encoder; only clear-trip (0x04) and rail-on (0x08)
        // are sent.
        if (clearTrip) flags |= 0x04;
        if (railOn)    flags |= 0x08;
        var writer = new PayloadWriter();
        writer.WriteByte(flags);
        // The three reserved fields pad the payload to 9 bytes: 1 + 2 + 4 + 2.
        writer.WriteUInt16(0); // reserved
        writer.WriteUInt32(0); // reserved
        writer.WriteUInt16(0); // reserved
        return new Frame(FrameType.SetOutputs, sequence, writer.ToArray());
    }

    public static Frame EncodeHeartbeat(ushort sequence) => new(FrameType.Heartbeat, sequence, Array.Empty<byte>());

    /// <summary>
    /// CLAIM_CONTROL: take or release the device's front panel
    /// (payload u8: 1 = claim).
    /// </summary>
    public static Frame EncodeClaimControl(ushort sequence, bool claim)
    {
        var writer = new PayloadWriter();
        writer.WriteByte((byte)(claim ? 1 : 0));
        return new Frame(FrameType.ClaimControl, sequence, writer.ToArray());
    }

    public static Frame EncodeStart(ushort sequence, string sessionId, TriggerSource trigger)
    {
        var writer = new PayloadWriter();
        // A null session id is written the same as an empty one.
        writer.WriteShortString(sessionId ?? string.Empty);
        writer.WriteByte((byte)trigger);
        return new Frame(FrameType.Start, sequence, writer.ToArray());
    }

    /// <summary>
    /// SET_MODE layout: u8 tool (ToolMode); then the tool fields in order.
    /// Shared block: u32 read_period_us; u16 conversion_us; u16 averaging;
    /// u8 pga; u16 adc_rate; u16 pre_trigger_ms.
    /// Settling block: u16 readings_per_pin; u16 max_settle_time_ms.
    /// Then u8 link.
    /// </summary>
    public static Frame EncodeSetMode(ushort sequence, SetModeRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        var writer = new PayloadWriter();
        // Fields are written in a fixed order, and every tool mode sends both the shared and
        // settling blocks.
        writer.WriteByte((byte)request.Tool);
        // Casts truncate without checking; for example, 70000 written as u16 arrives as 4464.
        writer.WriteUInt32((uint)request.ReadPeriodMicroseconds);
        writer.WriteUInt16((ushort)request.ConversionTimeMicroseconds);
        writer.WriteUInt16((ushort)request.Averaging);
        writer.WriteByte((byte)request.Pga);
        writer.WriteUInt16((ushort)request.AdcDataRateSps);
        writer.WriteUInt16((ushort)request.PreTriggerMilliseconds);
        writer.WriteUInt16((ushort)request.ReadingsPerPin);
        writer.WriteUInt16((ushort)request.SettlingLimitMilliseconds);
        writer.WriteByte((byte)request.Link);
        return new Frame(FrameType.SetMode, sequence, writer.ToArray());
    }

    /// <summary>
    /// IDENTITY, same layout as <see cref="DecodeIdentity"/>. A protocol
    /// version of 0 is written as 1.
    /// </summary>
    public static Frame EncodeIdentity(ushort sequence, IdentityMessage message)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        // A null Capabilities writes all bits clear, using the values from
        // ProbeCapabilities.None().
        var caps = message.Capabilities ?? ProbeCapabilities.None();
        uint capBits = 0;
        if (caps.CurrentWave) capBits |= CondCurrentWave;
        if (caps.DiodeMode) capBits |= CondDiodeMode;
        if (caps.ProvidesDeviceTime) capBits |= CondProvidesTime;
        if (caps.ProvidesRawCounts) capBits |= CondProvidesCounts;
        var writer = new PayloadWriter();
        // A version of 0 becomes 1, so a message with the version left unset still writes a
        // non-zero version byte.
        writer.WriteByte(message.ProtocolVersion == 0 ? (byte)1 : message.ProtocolVersion);
        writer.WriteShortString(message.Serial);
        writer.WriteShortString(message.ProbeHardwareRevision);
        writer.WriteShortString(message.FirmwareVersion);
        writer.WriteUInt32(capBits);
        writer.WriteByte((byte)caps.DiodeUnavailable);
        writer.WriteShortString(caps.ModuleHardwareRevision);
        writer.WriteShortString(caps.ModuleSerial);
        writer.WriteUInt32((uint)caps.MaxSampleRateSps);
        writer.WriteByte((byte)message.Polarity);
        writer.WriteUInt32((uint)message.TestCurrentMicroAmps);
        writer.WriteUInt32(message.MainBoardCalibrationChecksum);
        writer.WriteUInt32(message.ModuleCalibrationChecksum);
        writer.WriteByte((byte)message.Owner);
        return new Frame(FrameType.Identity, sequence, writer.ToArray());
    }

    public static Frame EncodeSampleBlock(ushort sequence, SampleBlockMessage message)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        // Null collections are encoded as zero counts rather than throwing.
        var raw = message.RawShunt ?? Array.Empty<short>();
        var jitter = message.JitterExceptions ?? new List<JitterException>();
        var skipped = message.SkippedIndices ?? new List<int>();
        // Wire fields are u16/u32 — a field that silently exceeds its
        // width on the wire reads back as a different value.
        // Failing fast at construction beats "aperture 65600" showing up
        // as a scope aperture of 64 with no error on either end.
        RequireWord16(message.ConversionTimeMicroseconds, nameof(message.ConversionTimeMicroseconds));
        // 65600 would wrap to 64 as a u16; this check throws instead of sending that value.
        RequireWord16(message.ApertureMicroseconds, nameof(message.ApertureMicroseconds));
        RequireWord32(message.MeasuredConversionPeriodNanoseconds, nameof(message.MeasuredConversionPeriodNanoseconds));
        RequireWord32(message.FirstSampleIndex, nameof(message.FirstSampleIndex));
        var writer = new PayloadWriter();
        writer.WriteInt64(message.PhaseLockTimeMicroseconds);
        writer.WriteUInt32((uint)message.MeasuredConversionPeriodNanoseconds);
        writer.WriteUInt32((uint)message.ReadPeriodMicroseconds);
        writer.WriteUInt16((ushort)message.ConversionTimeMicroseconds);
        writer.WriteUInt16((ushort)message.ApertureMicroseconds);
        writer.WriteInt64(message.BlockStartTimeMicroseconds);
        writer.WriteUInt32((uint)message.FirstSampleIndex);
        // Counts are cast to u16 without checks, so more than 65535 samples, jitter entries or
        // skipped indices wrap and no longer match the data that follows.
        writer.WriteUInt16((ushort)raw.Length);
        writer.WriteUInt16((ushort)jitter.Count);
        writer.WriteUInt16((ushort)skipped.Count);
        for (int i = 0; i < raw.Length; i++) writer.WriteInt16(raw[i]);
        for (int i = 0; i < jitter.Count; i++)
        {
            writer.WriteUInt16((ushort)jitter[i].SampleIndex);
            // The delta is narrowed to i16, so values outside -32768..32767 wrap.
            writer.WriteInt16((short)jitter[i].DeltaMicroseconds);
        }
        for (int i = 0; i < skipped.Count; i++) writer.WriteUInt16((ushort)skipped[i]);
        return new Frame(FrameType.SampleBlock, sequence, writer.ToArray());
    }

    public static Frame EncodePointResult(ushort sequence, PointResultMessage message)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        var raw = message.RawReadings ?? Array.Empty<short>();
        var writer = new PayloadWriter();
        writer.WriteUInt16((ushort)message.ConnectorId);
        writer.WriteUInt16((ushort)message.PinNumber);
        writer.WriteByte((byte)message.Pga);
        writer.WriteUInt16((ushort)message.DataRateSps);
        writer.WriteUInt16((ushort)message.SettlingMilliseconds);
        writer.WriteByte((byte)(message.RampDetected ? 0x01 : 0x00));
        writer.WriteUInt16((ushort)raw.Length);
        for (int i = 0; i < raw.Length; i++) writer.WriteInt16(raw[i]);
        return new Frame(FrameType.PointResult, sequence, writer.ToArray());
    }

    public static Frame EncodeConditions(ushort sequence, ConditionsMessage message)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        byte flags = 0;
        if (message.BusValid) flags |= 0x01;
        if (message.TemperatureValid) flags |= 0x02;
        if (message.PsuMonitorPresent) flags |= 0x04;
        if (message.PsuVoltageSaturated) flags |= 0x08;
        if (message.PsuCurrentSaturated) flags |= 0x10;
        if (message.BusIsTip) flags |= 0x20;
        if (message.TipMeasuring) flags |= 0x40;
        if (message.CurrentWaveRailPresent) flags |= 0x80;
        byte railFlags = 0;
        if (message.CurrentWaveRailSaturated) railFlags |= 0x01;
        if (message.PowerKeyPresent) railFlags |= 0x02;
        var writer = new PayloadWriter();
        writer.WriteInt64(message.TimeMicroseconds);
        writer.WriteByte(flags);
        writer.WriteInt16(message.RawBus);
        writer.WriteInt16(message.RawTemperature);
        // The trailer is always written in full here, so this encoder never produces the short
        // forms that DecodeConditions tolerates.
        writer.WriteUInt16(message.PsuVoltageRawCounts);
        writer.WriteUInt16(message.PsuVoltageMilliVolts);
        writer.WriteUInt16(message.PsuCurrentRawCounts);
        writer.WriteUInt16(message.PsuCurrentMilliVolts);
        writer.WriteUInt16(message.CurrentWaveRailRawCounts);
        writer.WriteUInt16(message.CurrentWaveRailMilliVolts);
        writer.WriteByte(railFlags);
        // The power-key pair is written only when the flag is set, matching the decoder's rule.
        if (message.PowerKeyPresent) {
            writer.WriteUInt16(message.PowerKeyRawCounts);
            writer.WriteUInt16(message.PowerKeyMilliVolts);
        }
        return new Frame(FrameType.Conditions, sequence, writer.ToArray());
    }

    /// <summary>
    /// CALIBRATION_DATA layout: u8 sensor_type; f32 shunt offset; f32 shunt
    /// scale; f32 bus offset; f32 bus scale; u8 has_module; f32 diode
    /// offset; f32 diode scale; u32 main_cal_checksum; u32
    /// module_cal_checksum; u32 calibrated_unix_s.
    /// </summary>
    public static CalibrationDataMessage DecodeCalibrationData(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.CalibrationData);
        // Initializer order is the wire order, so these assignments must not be reordered.
        return new CalibrationDataMessage
        {
            SensorType = (CurrentSensorType)reader.ReadByte(),
            ShuntOffsetCounts = reader.ReadSingle(),
            ShuntScaleMilliAmpsPerCount = reader.ReadSingle(),
            BusOffsetCounts = reader.ReadSingle(),
            BusScaleMilliVoltsPerCount = reader.ReadSingle(),
            HasModule = reader.ReadByte() != 0,
            DiodeOffsetCounts = reader.ReadSingle(),
            DiodeScaleMilliVoltsPerCount = reader.ReadSingle(),
            MainBoardChecksum = reader.ReadUInt32(),
            ModuleChecksum = reader.ReadUInt32(),
            CalibratedUnixSeconds = reader.ReadUInt32()
        };
    }

    public static Frame EncodeCalibrationData(ushort sequence, CalibrationDataMessage message)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        var writer = new PayloadWriter();
        writer.WriteByte((byte)message.SensorType);
        writer.WriteSingle(message.ShuntOffsetCounts);
        writer.WriteSingle(message.ShuntScaleMilliAmpsPerCount);
        writer.WriteSingle(message.BusOffsetCounts);
        writer.WriteSingle(message.BusScaleMilliVoltsPerCount);
        // Any non-zero byte decodes as true; this encoder writes only 0 or 1.
        writer.WriteByte((byte)(message.HasModule ? 1 : 0));
        writer.WriteSingle(message.DiodeOffsetCounts);
        writer.WriteSingle(message.DiodeScaleMilliVoltsPerCount);
        writer.WriteUInt32(message.MainBoardChecksum);
        writer.WriteUInt32(message.ModuleChecksum);
        writer.WriteUInt32(message.CalibratedUnixSeconds);
        return new Frame(FrameType.CalibrationData, sequence, writer.ToArray());
    }

    /// <summary>
    /// ACK layout (firmware → app): u16 sequence (of the acknowledged
    /// request); u8 acknowledged_type.
    /// </summary>
    public static AckMessage DecodeAck(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.Ack);
        return new AckMessage
        {
            Sequence = reader.ReadUInt16(),
            AcknowledgedType = (FrameType)reader.ReadByte()
        };
    }

    /// <summary>
    /// MODULE_EVENT layout (firmware → app):
    /// u8 present; u8 reason; short module_hw; short module_serial; u32
    /// calibration_checksum.
    /// </summary>
    public static ModuleEventMessage DecodeModuleEvent(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.ModuleEvent);
        var message = new ModuleEventMessage
        {
            Present = reader.ReadByte() != 0,
            Reason = (DiodeUnavailableReason)reader.ReadByte(),
            ModuleHardwareRevision = reader.ReadShortString(),
            ModuleSerial = reader.ReadShortString(),
            CalibrationChecksum = reader.ReadUInt32()
        };
        return message;
    }

    public static NakMessage DecodeNak(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.Nak);
        var message = new NakMessage
        {
            Sequence = reader.ReadUInt16(),
            Code = (NakCode)reader.ReadByte(),
            Detail = reader.ReadShortString()
        };
        return message;
    }

    public static ProbeStatusFlags DecodeStatus(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.Status);
        // All 32 bits are cast straight to the flags type, so bits not defined in it pass through
        // unchanged.
        return (ProbeStatusFlags)reader.ReadUInt32();
    }

    public static Frame EncodeAck(ushort sequence, ushort acknowledgedSequence, FrameType acknowledgedType)
    {
        var writer = new PayloadWriter();
        writer.WriteUInt16(acknowledgedSequence);
        writer.WriteByte((byte)acknowledgedType);
        return new Frame(FrameType.Ack, sequence, writer.ToArray());
    }

    public static Frame EncodeModuleEvent(ushort sequence, ModuleEventMessage message)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        var writer = new PayloadWriter();
        writer.WriteByte((byte)(message.Present ? 1 : 0));
        writer.WriteByte((byte)message.Reason);
        writer.WriteShortString(message.ModuleHardwareRevision);
        writer.WriteShortString(message.ModuleSerial);
        writer.WriteUInt32(message.CalibrationChecksum);
        return new Frame(FrameType.ModuleEvent, sequence, writer.ToArray());
    }

    public static Frame EncodeNak(ushort sequence, NakMessage message)
    {
        if (message == null) throw new ArgumentNullException(nameof(message));
        var writer = new PayloadWriter();
        writer.WriteUInt16(message.Sequence);
        writer.WriteByte((byte)message.Code);
        writer.WriteShortString(message.Detail);
        return new Frame(FrameType.Nak, sequence, writer.ToArray());
    }

    public static Frame EncodeStatus(ushort sequence, ProbeStatusFlags flags)
    {
        var writer = new PayloadWriter();
        writer.WriteUInt32((uint)flags);
        return new Frame(FrameType.Status, sequence, writer.ToArray());
    }

    private static void RequireWord16(int value, string name)
    {
        // Negative values are rejected as well, since a cast to ushort would wrap them too.
        if (value < 0 || value > 65535)
            throw new ArgumentOutOfRangeException(name, value, $"Field {name} is only 16 bits wide on protocol v1 (0..65535); anything outside that truncates into a different value that still looks plausible.");
    }

    private static void RequireWord32(long value, string name)
    {
        if (value < 0L || value > 4294967295L)
            throw new ArgumentOutOfRangeException(name, value, $"Field {name} is only 32 bits wide on protocol v1 (0..4294967295); anything outside that truncates into a different value that still looks plausible.");
    }

    /// <summary>
    /// Every decoder goes through here, so a null frame gives ArgumentNullException and a wrong
    /// type gives ProtocolFormatException.
    /// </summary>
    private static PayloadReader OpenExpecting(Frame frame, FrameType expected)
    {
        if (frame == null) throw new ArgumentNullException(nameof(frame));
        if (frame.Type != expected)
            throw new ProtocolFormatException($"Expected {expected}, got {frame.Type}.");
        return frame.OpenPayload();
    }
}
