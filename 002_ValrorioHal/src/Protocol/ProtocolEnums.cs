namespace Valrorio.Hal.Protocol;

/// <summary>
/// TYPE byte of a frame. Requests (app → probe) sit below 0x80, answers and reports (probe →
/// app) from 0x80 up. The simulator's older names share the value of the request or answer they
/// mean, so the demo board answers exactly what FramedProbeSource sends.
/// </summary>
public enum FrameType : byte
{
    Identify = 0x01,
    ReadCalibration = 0x02,
    ReadConditions = 0x03,
    SetMode = 0x04,
    Start = 0x05,
    Stop = 0x06,
    /// <summary>SET_OUTPUTS; bit3 of its flags turns the test rail on.</summary>
    SetOutputs = 0x07,
    ClearMainBoardTestCurrent = 0x08,
    SetPolarity = 0x09,
    ResetConversionPipeline = 0x0A,
    PowerKey = 0x0B,
    Heartbeat = 0x0C,
    Tone = 0x0D,
    SetUiTab = 0x0E,
    ClaimControl = 0x0F,
    GetInfo = 0x10,
    GetAppKey = 0x11,
    AuthBegin = 0x12,
    WriteActivation = 0x13,
    ReadActivation = 0x14,
    DeriveRefKey = 0x18,
    RefPackBegin = 0x19,
    RefPackData = 0x1A,
    RefPackEnd = 0x1B,
    RefPackInfo = 0x1C,
    RefPackRead = 0x1D,
    OtaBegin = 0x20,
    OtaData = 0x21,
    OtaEnd = 0x22,
    OtaAbort = 0x23,

    Ack = 0x80,
    Nak = 0x81,
    Identity = 0x82,
    CalibrationData = 0x83,
    Conditions = 0x84,
    SampleBlock = 0x85,
    PointResult = 0x86,
    Status = 0x87,
    ModuleEvent = 0x88,
    UiTab = 0x89,
    Info = 0x90,
    AppKey = 0x91,
    AuthResult = 0x92,
    Activation = 0x93,
    RefKey = 0x98,
    RefPackStatus = 0x99,
    RefPackChunk = 0x9A,

    // Older names, same wire value.
    GetIdentity = Identify,
    GetCalibration = ReadCalibration,
    GetConditions = ReadConditions,
    SetConversionPeriod = SetMode,
    StartSampling = Start,
    StopSampling = Stop,
    SetMainBoardTestCurrent = SetOutputs,
    IdentifySignal = GetInfo,
    IdentifySignalResponse = Info,
    GetAttestationKey = GetAppKey,
    AttestationKey = AppKey,
    AppKeyInfo = AppKey,
    Attest = AuthBegin,
    AttestResponse = AuthResult,
}

/// <summary>Reason byte of a NAK.</summary>
public enum NakCode : byte
{
    Unknown = 0,
    WrongSize = 1,
    InvalidParameter = 2,
    RejectedSwitchActive = 3,
}

/// <summary>Authentication scheme announced in INFO.</summary>
public enum AuthScheme : byte
{
    None = 0,
    HmacSha256 = 1,
}

/// <summary>What the firmware enforces (INFO, optional last byte).</summary>
[Flags]
public enum EnforcementFlags : byte
{
    None = 0,
    Activation = 1 << 0,
}

/// <summary>Activation state reported in INFO.</summary>
public enum ActivationState : byte
{
    NotActivated = 0,
    Activated = 1,
}

/// <summary>What starts a capture (START).</summary>
public enum TriggerSource : byte
{
    Host = 0,
    Device = 1,
}

/// <summary>Who holds the probe's front panel (IDENTITY, UI_TAB).</summary>
public enum ControlOwner : byte
{
    Device = 0,
    App = 1,
}

/// <summary>Current sensor fitted (CALIBRATION_DATA).</summary>
public enum CurrentSensorType : byte
{
    Wideband = 0,
}
