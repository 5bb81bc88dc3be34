using Valrorio.Core.PhoneInspector.ServiceModes;

namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>
/// Host-side probe snapshot.
/// ADB/Fastboot are reported by tool presence AND device availability.
/// </summary>
public sealed record ServiceModeSignals(
    bool AdbToolAvailable,
    bool FastbootToolAvailable,
    IReadOnlyList<AdbDeviceState> AdbDevices,
    IReadOnlyList<string> FastbootDevices,
    IReadOnlyList<UsbServiceHit> UsbHits,
    DateTimeOffset TimestampUtc);
