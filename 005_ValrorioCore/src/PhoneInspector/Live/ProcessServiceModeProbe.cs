/*
 * Checks which service modes a phone is in. It runs `adb devices` and then `fastboot devices` one
 * after the other, and may also list USB devices. The results go into a ServiceModeSignals stamped
 * with the current UTC time. A tool counts as found unless its run reports NotFound, but its
 * output is parsed only when the run is Ok. So an installed tool that fails still counts as found
 * and reports no devices.
 */
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.ServiceModes;
using Valrorio.Core.PhoneInspector.Transport;

namespace Valrorio.Core.PhoneInspector.Live;
public sealed class ProcessServiceModeProbe : IServiceModeProbe {
    readonly IProcessRunner _runner;
    readonly IUsbEnumerator _usb;
    readonly string _adbPath;
    readonly string _fastbootPath;
    public ProcessServiceModeProbe(IProcessRunner runner, IUsbEnumerator usb, string adbPath = "adb", string fastbootPath = "fastboot") { _runner = runner; _usb = usb; _adbPath = adbPath; _fastbootPath = fastbootPath; }
    public async Task<ServiceModeSignals> SampleAsync(CancellationToken ct) {
        // Both runs get 8000 as their ProcessSpec limit and share the same cancellation token.
        var adb = await _runner.RunAsync(new ProcessSpec(_adbPath, new[] { "devices" }, 8000), ct).ConfigureAwait(false);
        var fb = await _runner.RunAsync(new ProcessSpec(_fastbootPath, new[] { "devices" }, 8000), ct).ConfigureAwait(false);
        var adbFound = adb.Status != CommandStatus.NotFound;
        var fbFound = fb.Status != CommandStatus.NotFound;
        var adbStates = adb.Ok ? ParseAdbDevices(adb.StdOut) : Array.Empty<AdbDeviceState>();
        var fbDevices = fb.Ok ? FastbootDevicesParser.Parse(fb.StdOut).Select(d => d.Serial).ToArray() : Array.Empty<string>();
        IReadOnlyList<Valrorio.Core.PhoneInspector.ServiceModes.UsbServiceHit> usbHits = Array.Empty<Valrorio.Core.PhoneInspector.ServiceModes.UsbServiceHit>();
        // USB enumeration is optional. A null enumerator, or any exception from listing or
        // detection, leaves the hit list empty instead of failing the sample.
        if (_usb != null) { try { usbHits = Valrorio.Core.PhoneInspector.ServiceModes.UsbModeDetector.Detect(_usb.List()); } catch { usbHits = Array.Empty<Valrorio.Core.PhoneInspector.ServiceModes.UsbServiceHit>(); } }
        return new ServiceModeSignals(adbFound, fbFound, adbStates, fbDevices, usbHits, DateTimeOffset.UtcNow);
    }
    internal static IReadOnlyList<AdbDeviceState> ParseAdbDevices(string text) {
        var list = new List<AdbDeviceState>();
        if (string.IsNullOrWhiteSpace(text)) return list;
        // Splitting on '\n' leaves '\r' behind, and Trim removes it. The loop skips blank lines,
        // the header and lines starting with '*'. Other lines are split on tabs or spaces, for
        // example "emulator-5554\tdevice" gives ("emulator-5554", "device"). Lines with fewer than
        // two tokens are dropped, and tokens after the second are ignored.
        foreach (var raw in text.Split('\n')) { var line = raw.Trim(); if (line.Length == 0 || line.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase) || line.StartsWith("*")) continue; var parts = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries); if (parts.Length >= 2) list.Add(new AdbDeviceState(parts[0], parts[1])); }
        return list;
    }
}
