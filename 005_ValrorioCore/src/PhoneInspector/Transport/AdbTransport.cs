/*
 * Wraps the adb command-line tool as a device transport. Each operation builds a ProcessSpec from
 * the configured adb path, an argument list and a timeout in milliseconds, then hands it to the
 * injected process runner. The availability probe runs "version" and device listing runs
 * "devices", with its stdout parsed by AdbDevicesParser. Command execution targets a serial with
 * "-s" before "shell".
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Transport;

/// <summary>
/// Transport untuk device mode normal dalam mode ADB (debugging). Menjalankan perintah
/// lewat IProcessRunner terhadap perangkat yang serial-nya diberikan. Untuk identifikasi.
/// </summary>
public sealed class AdbTransport : IDeviceTransport
{
    private readonly IProcessRunner _runner;
    private readonly string _adbPath;

    /// <summary>
    /// The default "adb" is a bare program name, not a full path.
    /// </summary>
    public AdbTransport(IProcessRunner runner, string adbPath = "adb")
    {
        _runner = runner;
        _adbPath = adbPath;
    }

    public TransportKind Kind => TransportKind.Adb;

    public async Task<bool> IsAvailableAsync(CancellationToken ct)
    {
        var r = await _runner.RunAsync(new ProcessSpec(_adbPath, new[] { "version" }, 5000), ct).ConfigureAwait(false);
        // Any status other than NotFound yields true, so a failed or timed-out "adb version" still
        // reports the tool as available.
        return r.Status != CommandStatus.NotFound;
    }

    public async Task<IReadOnlyList<DeviceHandle>> ListDevicesAsync(CancellationToken ct)
    {
        var r = await _runner.RunAsync(new ProcessSpec(_adbPath, new[] { "devices" }, 10000), ct).ConfigureAwait(false);
        // Only stdout is parsed and the run status is not checked.
        return AdbDevicesParser.Parse(r.StdOut);
    }

    public async Task<CommandResult> ExecuteAsync(DeviceHandle device, DeviceCommand command, CancellationToken ct)
    {
        var args = new List<string>();
        // An empty serial leaves out "-s", so adb chooses the target device itself.
        if (!string.IsNullOrEmpty(device.Serial)) { args.Add("-s"); args.Add(device.Serial); }
        args.Add("shell");
        // SingleArg keeps the whole payload as one argument, so its spaces survive. Otherwise the
        // payload is split on spaces with empty pieces dropped and no quote handling: "getprop
        // ro.hardware" becomes two arguments.
        if (command.SingleArg)
        {
            args.Add(command.Payload);
        }
        else
        {
            foreach (var a in command.Payload.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                args.Add(a);
        }
        var spec = new ProcessSpec(_adbPath, args, 15000);
        var result = await _runner.RunAsync(spec, ct).ConfigureAwait(false);
        // The record copy swaps Command for the display text.
        return result with { Command = command.Display };
    }
}

public static class AdbDevicesParser
{
    /// <summary>Parse output `adb devices` menjadi daftar device.</summary>
    public static IReadOnlyList<DeviceHandle> Parse(string stdout)
    {
        var list = new List<DeviceHandle>();
        if (string.IsNullOrWhiteSpace(stdout)) return list;

        foreach (var raw in stdout.Split('\n'))
        {
            // Trim also strips the '\r' left by CRLF output after the split on '\n'.
            var line = raw.Trim();
            if (line.Length == 0) continue;
            if (line.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase)) continue;
            if (line.StartsWith("*")) continue; // "* adb ..."
            var parts = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The state column is never checked. A line such as "ABC123\tunauthorized" still
            // yields serial ABC123 in DeviceMode.Adb.
            if (parts.Length < 2) continue;
            var serial = parts[0];
            var mode = DeviceMode.Adb;
            list.Add(new DeviceHandle(serial, mode, line));
        }
        return list;
    }
}
