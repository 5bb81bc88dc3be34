/*
 * Works out whether a phone is attached in ADB or Fastboot mode by running each tool's devices
 * command and parsing the listing. ADB is always queried first, and fastboot runs only when ADB
 * yields no device. Each run is capped at 10 seconds, and the executable paths default to the bare
 * tool names.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Transport;

namespace Valrorio.Core.PhoneInspector.Engine;

/// <summary>
/// Fastboot ADB mode probe. A device listed by ADB means ADB mode; a device listed by Fastboot means Fastboot mode.
/// Unknown is returned when neither binary is present.
/// </summary>
public sealed class AdbFastbootModeDetector : IDeviceModeDetector
{
    private readonly IProcessRunner _runner;
    private readonly string _adbPath, _fastbootPath;

    public AdbFastbootModeDetector(IProcessRunner runner, string adbPath = "adb", string fastbootPath = "fastboot")
    { _runner = runner; _adbPath = adbPath; _fastbootPath = fastbootPath; }

    public async Task<DeviceMode> DetectAsync(CancellationToken ct = default)
    {
        var adb = await _runner.RunAsync(new ProcessSpec(_adbPath, new[] { "devices" }, TimeoutMs: 10_000), ct).ConfigureAwait(false);
        // ADB mode needs both an Ok status and at least one parsed device; the same rule applies
        // to fastboot below.
        if (adb.Status == CommandStatus.Ok && AdbDevicesParser.Parse(adb.StdOut).Count > 0) return DeviceMode.Adb;
        var fb = await _runner.RunAsync(new ProcessSpec(_fastbootPath, new[] { "devices" }, TimeoutMs: 10_000), ct).ConfigureAwait(false);
        if (fb.Status == CommandStatus.Ok && FastbootDevicesParser.Parse(fb.StdOut).Count > 0) return DeviceMode.Fastboot;
        // Unknown means neither tool was found; any other outcome, including successful runs that
        // list no device, gives DeviceNotConnected.
        if (adb.Status == CommandStatus.NotFound && fb.Status == CommandStatus.NotFound) return DeviceMode.Unknown;
        return DeviceMode.DeviceNotConnected;
    }

    public async Task<IReadOnlyList<DeviceHandle>> ListAsync(CancellationToken ct = default)
    {
        var adb = await _runner.RunAsync(new ProcessSpec(_adbPath, new[] { "devices" }, TimeoutMs: 10_000), ct).ConfigureAwait(false);
        // ADB output is parsed without checking its status; any device found ends the search, so
        // the two listings are never merged.
        var list = AdbDevicesParser.Parse(adb.StdOut);
        if (list.Count > 0) return list;
        var fb = await _runner.RunAsync(new ProcessSpec(_fastbootPath, new[] { "devices" }, TimeoutMs: 10_000), ct).ConfigureAwait(false);
        return FastbootDevicesParser.Parse(fb.StdOut);
    }
}
