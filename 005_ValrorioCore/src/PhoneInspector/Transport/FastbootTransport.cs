/*
 * Drives the fastboot executable through an injected process runner to check availability, list
 * devices and run commands. Each call starts its own process with its own timeout: 5 s for the
 * version probe, 10 s for listing and 15 s for commands.
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Transport;

public sealed class FastbootTransport : IDeviceTransport
{
    public TransportKind Kind => TransportKind.Fastboot;
    private readonly IProcessRunner _run;
    private readonly string _fastbootPath;

    public FastbootTransport(IProcessRunner runner, string fastbootPath = "fastboot")
    {
        _run = runner;
        _fastbootPath = fastbootPath;
    }

    public async Task<bool> IsAvailableAsync(CancellationToken ct)
    {
        var r = await _run.RunAsync(new ProcessSpec(_fastbootPath, new[] { "--version" }, TimeoutMs: 5000), ct).ConfigureAwait(false);
        // Only a missing executable counts as unavailable; a timeout or nonzero exit still returns
        // true.
        return r.Status != CommandStatus.NotFound;
    }

    public async Task<IReadOnlyList<DeviceHandle>> ListDevicesAsync(CancellationToken ct)
    {
        var r = await _run.RunAsync(new ProcessSpec(_fastbootPath, new[] { "devices" }, TimeoutMs: 10000), ct).ConfigureAwait(false);
        // Stdout and stderr are joined so device lines on either stream get parsed.
        return FastbootDevicesParser.Parse(r.StdOut + "\n" + r.StdErr);
    }

    public async Task<CommandResult> ExecuteAsync(DeviceHandle device, DeviceCommand command, CancellationToken ct)
    {
        var args = new List<string>();
        if (!string.IsNullOrEmpty(device.Serial)) { args.Add("-s"); args.Add(device.Serial!); }
        // The payload is split on spaces with empty entries dropped, so "flash  boot" becomes two
        // arguments.
        args.AddRange(command.Payload.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var result = await _run.RunAsync(new ProcessSpec(_fastbootPath, args, TimeoutMs: 15000), ct).ConfigureAwait(false);
        // The recorded command text becomes the command's display text, not the full process line.
        return result with { Command = command.Display };
    }

    /// <summary>
    /// Null streams count as empty, so the result always contains the newline separator.
    /// </summary>
    public static string CombinedOutput(CommandResult r) => (r.StdOut ?? string.Empty) + "\n" + (r.StdErr ?? string.Empty);
}
