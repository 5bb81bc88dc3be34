using System;
using System.Collections.Generic;
using Valrorio.Core.Model;

namespace Valrorio.Hal.Protocol
{
    /// <summary>
    /// Identity details reported by the probe.
    /// </summary>
    public sealed class IdentityMessage
    {
        /// <summary>
        /// A plain holder for decoded values; nothing here checks them. The three strings stay null
        /// until assigned, because no constructor sets them.
        /// </summary>
        private byte protocolVersion;
        private string serial;
        private string probeHardwareRevision;
        private string firmwareVersion;
        private ProbeCapabilities capabilities;
        private ProbePolarity polarity;
        private int testCurrentMicroAmps;
        private uint mainBoardCalibrationChecksum;
        private uint moduleCalibrationChecksum;
        private ControlOwner owner;

        /// <summary>Wire protocol version the peer speaks.</summary>
        public byte ProtocolVersion
        {
            get { return this.protocolVersion; }
            set { this.protocolVersion = value; }
        }

        /// <summary>Unit serial number.</summary>
        public string Serial
        {
            get { return this.serial; }
            set { this.serial = value; }
        }

        /// <summary>Probe hardware revision.</summary>
        public string ProbeHardwareRevision
        {
            get { return this.probeHardwareRevision; }
            set { this.probeHardwareRevision = value; }
        }

        /// <summary>Reported firmware version.</summary>
        public string FirmwareVersion
        {
            get { return this.firmwareVersion; }
            set { this.firmwareVersion = value; }
        }

        /// <summary>Capabilities flags.</summary>
        public ProbeCapabilities Capabilities
        {
            get { return this.capabilities; }
            set { this.capabilities = value; }
        }

        /// <summary>Configured channel polarity.</summary>
        public ProbePolarity Polarity
        {
            get { return this.polarity; }
            set { this.polarity = value; }
        }

        /// <summary>Test probe current in microamps.</summary>
        public int TestCurrentMicroAmps
        {
            get { return this.testCurrentMicroAmps; }
            set { this.testCurrentMicroAmps = value; }
        }

        /// <summary>Calibration checksum of the main board.</summary>
        public uint MainBoardCalibrationChecksum
        {
            get { return this.mainBoardCalibrationChecksum; }
            set { this.mainBoardCalibrationChecksum = value; }
        }

        /// <summary>Calibration checksum of the module.</summary>
        public uint ModuleCalibrationChecksum
        {
            get { return this.moduleCalibrationChecksum; }
            set { this.moduleCalibrationChecksum = value; }
        }

        /// <summary>Which side currently holds control.</summary>
        public ControlOwner Owner
        {
            get { return this.owner; }
            set { this.owner = value; }
        }
    }

    /// <summary>
    /// The user-interface tab shown on the device and who holds control of it.
    /// </summary>
    public sealed class UiTabMessage
    {
        /// <summary>
        /// Tab is a byte, so only indices 0 to 255 can be carried.
        /// </summary>
        private byte tab;
        private ControlOwner owner;

        /// <summary>Zero-based index of the tab.</summary>
        public byte Tab
        {
            get { return this.tab; }
            set { this.tab = value; }
        }

        /// <summary>Which side currently holds control.</summary>
        public ControlOwner Owner
        {
            get { return this.owner; }
            set { this.owner = value; }
        }
    }

    /// <summary>
    /// One block of raw ADC samples with its timing header and any jitter-exception records.
    /// </summary>
    public sealed class SampleBlockMessage
    {
        /// <summary>
        /// The timing header mixes units: the measured conversion period is in nanoseconds and
        /// every other time value in microseconds. Convert before combining them.
        /// </summary>
        private long phaseLockTimeMicroseconds;
        private long measuredConversionPeriodNanoseconds;
        private int readPeriodMicroseconds;
        private int conversionTimeMicroseconds;
        private int apertureMicroseconds;
        /// <summary>
        /// Both BlockStartTimeMicroseconds and FirstSampleIndex describe RawShunt[0], so they must
        /// be updated together with the samples.
        /// </summary>
        private long blockStartTimeMicroseconds;
        private long firstSampleIndex;
        private short[] rawShunt;
        private List<JitterException> jitterExceptions;
        private List<int> skippedIndices;

        /// <summary>Microsecond timestamp at which the clock was phase-locked.</summary>
        public long PhaseLockTimeMicroseconds
        {
            get { return this.phaseLockTimeMicroseconds; }
            set { this.phaseLockTimeMicroseconds = value; }
        }

        /// <summary>Measured conversion period, nanoseconds.</summary>
        public long MeasuredConversionPeriodNanoseconds
        {
            get { return this.measuredConversionPeriodNanoseconds; }
            set { this.measuredConversionPeriodNanoseconds = value; }
        }

        /// <summary>Configured read period, microseconds.</summary>
        public int ReadPeriodMicroseconds
        {
            get { return this.readPeriodMicroseconds; }
            set { this.readPeriodMicroseconds = value; }
        }

        /// <summary>Conversion time, microseconds.</summary>
        public int ConversionTimeMicroseconds
        {
            get { return this.conversionTimeMicroseconds; }
            set { this.conversionTimeMicroseconds = value; }
        }

        /// <summary>Measurement aperture, microseconds.</summary>
        public int ApertureMicroseconds
        {
            get { return this.apertureMicroseconds; }
            set { this.apertureMicroseconds = value; }
        }

        /// <summary>
        /// Microsecond time stamp aligned with the first sample of <see cref="RawShunt"/>.
        /// </summary>
        public long BlockStartTimeMicroseconds
        {
            get { return this.blockStartTimeMicroseconds; }
            set { this.blockStartTimeMicroseconds = value; }
        }

        /// <summary>
        /// Zero-based conversion index of the first sample in <see cref="RawShunt"/>.
        /// </summary>
        public long FirstSampleIndex
        {
            get { return this.firstSampleIndex; }
            set { this.firstSampleIndex = value; }
        }

        /// <summary>
        /// Raw 16-bit ADC readings, in conversion order.
        /// </summary>
        public short[] RawShunt
        {
            get { return this.rawShunt; }
            set { this.rawShunt = value; }
        }

        /// <summary>
        /// Jitter exception records that came with the block, if any.
        /// </summary>
        public List<JitterException> JitterExceptions
        {
            get { return this.jitterExceptions; }
            set { this.jitterExceptions = value; }
        }

        /// <summary>
        /// Sample indices determined to be missing.
        /// </summary>
        public List<int> SkippedIndices
        {
            get { return this.skippedIndices; }
            set { this.skippedIndices = value; }
        }

        /// <summary>
        /// Creates a block message with empty (never null) sample and collection fields.
        /// </summary>
        public SampleBlockMessage()
        {
            // The setters do not reject null, so the non-null guarantee lasts only until a caller
            // assigns null.
            RawShunt = new short[0];
            JitterExceptions = new List<JitterException>();
            SkippedIndices = new List<int>();
        }
    }

    /// <summary>
    /// A single point measurement - one connector and pin pair's worth of PGA settings,
    /// timing, and raw readings.
    /// </summary>
    public sealed class PointResultMessage
    {
        /// <summary>
        /// Nothing here checks that ConnectorId or PinNumber is in range.
        /// </summary>
        private int connectorId;
        private int pinNumber;
        private PgaRange pga;
        private int dataRateSps;
        private int settlingMilliseconds;
        private bool rampDetected;
        private short[] rawReadings;

        /// <summary>Connector number.</summary>
        public int ConnectorId
        {
            get { return this.connectorId; }
            set { this.connectorId = value; }
        }

        /// <summary>Pin number.</summary>
        public int PinNumber
        {
            get { return this.pinNumber; }
            set { this.pinNumber = value; }
        }

        /// <summary>PGA range used for the point.</summary>
        public PgaRange Pga
        {
            get { return this.pga; }
            set { this.pga = value; }
        }

        /// <summary>Data rate, samples/sec.</summary>
        public int DataRateSps
        {
            get { return this.dataRateSps; }
            set { this.dataRateSps = value; }
        }

        /// <summary>Settling pause that preceded the point, milliseconds.</summary>
        public int SettlingMilliseconds
        {
            get { return this.settlingMilliseconds; }
            set { this.settlingMilliseconds = value; }
        }

        /// <summary>True when a ramp was detected on this point.</summary>
        public bool RampDetected
        {
            get { return this.rampDetected; }
            set { this.rampDetected = value; }
        }

        /// <summary>
        /// Raw 16-bit ADC readings, in conversion order.
        /// </summary>
        public short[] RawReadings
        {
            get { return this.rawReadings; }
            set { this.rawReadings = value; }
        }

        /// <summary>
        /// Creates a result message with empty (never null) <see cref="RawReadings"/> and
        /// <see cref="PgaRange.Fs2048mV"/> as the default range.
        /// </summary>
        public PointResultMessage()
        {
            // RawReadings starts as a zero-length array, so Length can be read without a null
            // check until someone assigns null through the setter.
            RawReadings = new short[0];
            Pga = PgaRange.Fs2048mV;
        }
    }

    /// <summary>
    /// Periodic conditions report: bus and temperature readings plus the optional PSU monitor,
    /// current-waveform rail and power key sections, each with its own presence flag.
    /// </summary>
    public sealed class ConditionsMessage
    {
        /// <summary>
        /// Every field defaults to false or zero, so a new instance reports each optional section
        /// absent and the bus and temperature readings invalid.
        /// </summary>
        private long timeMicroseconds;
        // Voltage section.
        private bool busValid;
        private bool temperatureValid;
        /// <summary>
        /// Bus and temperature counts are signed. The PSU, rail and power-key counts and millivolts
        /// are unsigned 16-bit, so those readings top out at 65535.
        /// </summary>
        private short rawBus;
        private short rawTemperature;

        // PSU monitor section.
        private bool psuMonitorPresent;
        /// <summary>
        /// In each optional section, the Saturated flags and readings carry meaning only when the
        /// section's Present flag is true. The setters do not enforce the "Zero unless" notes on
        /// the properties.
        /// </summary>
        private bool psuVoltageSaturated;
        private bool psuCurrentSaturated;
        private ushort psuVoltageRawCounts;
        private ushort psuVoltageMilliVolts;
        private ushort psuCurrentRawCounts;
        private ushort psuCurrentMilliVolts;

        /// <summary>
        /// These two flags sit outside every optional section and have no presence flag of their
        /// own.
        /// </summary>
        private bool busIsTip;
        private bool tipMeasuring;

        // Current-waveform rail section.
        private bool currentWaveRailPresent;
        private bool currentWaveRailSaturated;
        private ushort currentWaveRailRawCounts;
        private ushort currentWaveRailMilliVolts;

        // Power key section.
        private bool powerKeyPresent;
        private ushort powerKeyRawCounts;
        private ushort powerKeyMilliVolts;

        /// <summary>Unit monotonic clock at read time.</summary>
        public long TimeMicroseconds
        {
            get { return this.timeMicroseconds; }
            set { this.timeMicroseconds = value; }
        }

        /// <summary>False when the ADC returned no reading - <see cref="RawBus"/> is meaningless.</summary>
        public bool BusValid
        {
            get { return this.busValid; }
            set { this.busValid = value; }
        }

        /// <summary>False when the temperature sensor returned no reading.</summary>
        public bool TemperatureValid
        {
            get { return this.temperatureValid; }
            set { this.temperatureValid = value; }
        }

        /// <summary>Signed ADC counts of the bus.</summary>
        public short RawBus
        {
            get { return this.rawBus; }
            set { this.rawBus = value; }
        }

        /// <summary>Signed ADC counts of the temperature sensor.</summary>
        public short RawTemperature
        {
            get { return this.rawTemperature; }
            set { this.rawTemperature = value; }
        }

        /// <summary>True when the PSU monitor section is present.</summary>
        public bool PsuMonitorPresent
        {
            get { return this.psuMonitorPresent; }
            set { this.psuMonitorPresent = value; }
        }

        /// <summary>PSU voltage reading saturated.</summary>
        public bool PsuVoltageSaturated
        {
            get { return this.psuVoltageSaturated; }
            set { this.psuVoltageSaturated = value; }
        }

        /// <summary>PSU current reading saturated.</summary>
        public bool PsuCurrentSaturated
        {
            get { return this.psuCurrentSaturated; }
            set { this.psuCurrentSaturated = value; }
        }

        /// <summary>Raw ADC counts of the PSU voltage.</summary>
        public ushort PsuVoltageRawCounts
        {
            get { return this.psuVoltageRawCounts; }
            set { this.psuVoltageRawCounts = value; }
        }

        /// <summary>PSU voltage in millivolts.</summary>
        public ushort PsuVoltageMilliVolts
        {
            get { return this.psuVoltageMilliVolts; }
            set { this.psuVoltageMilliVolts = value; }
        }

        /// <summary>Raw ADC counts of the PSU current. Zero unless <see cref="PsuMonitorPresent"/>.</summary>
        public ushort PsuCurrentRawCounts
        {
            get { return this.psuCurrentRawCounts; }
            set { this.psuCurrentRawCounts = value; }
        }

        /// <summary>PSU current reading in millivolts.</summary>
        public ushort PsuCurrentMilliVolts
        {
            get { return this.psuCurrentMilliVolts; }
            set { this.psuCurrentMilliVolts = value; }
        }

        /// <summary>True when the bus reading comes from the tip.</summary>
        public bool BusIsTip
        {
            get { return this.busIsTip; }
            set { this.busIsTip = value; }
        }

        /// <summary>True while a tip measurement is running.</summary>
        public bool TipMeasuring
        {
            get { return this.tipMeasuring; }
            set { this.tipMeasuring = value; }
        }

        /// <summary>True when the current-waveform rail section is present.</summary>
        public bool CurrentWaveRailPresent
        {
            get { return this.currentWaveRailPresent; }
            set { this.currentWaveRailPresent = value; }
        }

        /// <summary>Current-waveform rail reading saturated.</summary>
        public bool CurrentWaveRailSaturated
        {
            get { return this.currentWaveRailSaturated; }
            set { this.currentWaveRailSaturated = value; }
        }

        /// <summary>Uncalibrated ADC counts. Zero unless <see cref="CurrentWaveRailPresent"/>.</summary>
        public ushort CurrentWaveRailRawCounts
        {
            get { return this.currentWaveRailRawCounts; }
            set { this.currentWaveRailRawCounts = value; }
        }

        /// <summary>
        /// Current-waveform rail in millivolts. Zero unless <see cref="CurrentWaveRailPresent"/>.
        /// </summary>
        public ushort CurrentWaveRailMilliVolts
        {
            get { return this.currentWaveRailMilliVolts; }
            set { this.currentWaveRailMilliVolts = value; }
        }

        /// <summary>True when the power key section is present.</summary>
        public bool PowerKeyPresent
        {
            get { return this.powerKeyPresent; }
            set { this.powerKeyPresent = value; }
        }

        /// <summary>Zero unless <see cref="PowerKeyPresent"/>.</summary>
        public ushort PowerKeyRawCounts
        {
            get { return this.powerKeyRawCounts; }
            set { this.powerKeyRawCounts = value; }
        }

        /// <summary>Power key reading in millivolts. Zero unless <see cref="PowerKeyPresent"/>.</summary>
        public ushort PowerKeyMilliVolts
        {
            get { return this.powerKeyMilliVolts; }
            set { this.powerKeyMilliVolts = value; }
        }

        /// <summary>Creates a default conditions message with every measured field zeroed.</summary>
        public ConditionsMessage()
        {
        }
    }

    /// <summary>
    /// System information - the device's UUID, firmware and hardware identification,
    /// authentication scheme, activation state and enforcement posture.
    /// </summary>
    public sealed class InfoMessage
    {
        /// <summary>
        /// The setters store the arrays as given, and the getters return the same references.
        /// Changing the contents of Uuid afterwards therefore changes UuidText too.
        /// </summary>
        private byte[] uuid;
        private string firmwareVersion;
        private string hardwareRevision;
        private AuthScheme scheme;
        private ActivationState activation;
        private byte[] activationToken;
        private EnforcementFlags enforcement;

        /// <summary>
        /// Big-endian, byte-for-byte UUID layout - see <see cref="UuidText"/> for a
        /// human-readable form.
        /// </summary>
        public byte[] Uuid
        {
            get { return this.uuid; }
            set { this.uuid = value; }
        }

        /// <summary>Reported firmware identification string.</summary>
        public string FirmwareVersion
        {
            get { return this.firmwareVersion; }
            set { this.firmwareVersion = value; }
        }

        /// <summary>Hardware revision.</summary>
        public string HardwareRevision
        {
            get { return this.hardwareRevision; }
            set { this.hardwareRevision = value; }
        }

        /// <summary>Which authentication scheme the device expects.</summary>
        public AuthScheme Scheme
        {
            get { return this.scheme; }
            set { this.scheme = value; }
        }

        /// <summary>Current activation state.</summary>
        public ActivationState Activation
        {
            get { return this.activation; }
            set { this.activation = value; }
        }

        /// <summary>
        /// Activation token bytes; <see cref="Activation"/> is the state enum.
        /// </summary>
        public byte[] ActivationToken
        {
            get { return this.activationToken; }
            set { this.activationToken = value; }
        }

        /// <summary>
        /// What the device enforces.
        /// </summary>
        public EnforcementFlags Enforcement
        {
            get { return this.enforcement; }
            set { this.enforcement = value; }
        }

        /// <summary>
        /// True only when the Activation bit is set in <see cref="Enforcement"/>.
        /// </summary>
        public bool EnforcesActivation
        {
            // Tests only the Activation bit; other bits in Enforcement do not affect the result.
            get { return (this.Enforcement & EnforcementFlags.Activation) != 0; }
        }

        /// <summary>
        /// Human-readable form of <see cref="Uuid"/> - the big-endian byte layout is read
        /// straight into the GUID fields. Empty when the UUID is absent or not 16 bytes,
        /// not an exception.
        /// </summary>
        public string UuidText
        {
            get
            {
                // A wrong-length array gives empty text rather than an exception, so callers
                // cannot tell it apart from a missing UUID.
                if (this.Uuid == null || this.Uuid.Length != 16)
                {
                    return string.Empty;
                }

                // The GUID is built from explicit fields because Guid(byte[]) reads its first
                // three fields little-endian, which would reorder the text. Bytes 00 11 22 33 44
                // 55 66 77 88 99 AA BB CC DD EE FF give "00112233-4455-6677-8899-aabbccddeeff".
                // The top byte shifted by 24 may make the int negative; the uint cast keeps its
                // bits.
                return new Guid(
                    (uint)(this.Uuid[0] << 24 | this.Uuid[1] << 16 | this.Uuid[2] << 8 | this.Uuid[3]),
                    (ushort)(this.Uuid[4] << 8 | this.Uuid[5]),
                    (ushort)(this.Uuid[6] << 8 | this.Uuid[7]),
                    this.Uuid[8], this.Uuid[9], this.Uuid[10], this.Uuid[11],
                    this.Uuid[12], this.Uuid[13], this.Uuid[14], this.Uuid[15]).ToString();
            }
        }

        /// <summary>Creates an empty info message.</summary>
        public InfoMessage()
        {
        }
    }
}
