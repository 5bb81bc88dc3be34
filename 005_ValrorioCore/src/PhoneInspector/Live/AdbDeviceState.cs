namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>
/// One row of <c>adb devices -l</c> output.
/// </summary>
public sealed record AdbDeviceState(string Serial, string State);
