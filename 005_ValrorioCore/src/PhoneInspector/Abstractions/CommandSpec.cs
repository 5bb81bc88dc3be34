using System.Collections.Generic;

namespace Valrorio.Core.PhoneInspector.Abstractions;

/// <summary>
/// Process invocation handed to IProcessRunner. Separate from DeviceCommand because the runner speaks in
/// raw executables+args while the transport speaks in ADB-shaped semantics.
/// </summary>
public sealed record ProcessSpec(
    string FileName,
    IReadOnlyList<string> Arguments,
    int TimeoutMs = 15_000);

/// <summary>
/// ADB-shaped command the transport knows how to interpret (for example "getprop" becomes "adb shell getprop").
/// The Payload is a single token or a shell-composed string; modules that need quoting handle it themselves
/// by constructing the payload string explicitly rather than trying to escape at the transport boundary.
/// </summary>
public sealed record DeviceCommand(string Payload, string Display, bool SingleArg = false)
{
    /// <summary>Shell one-liner.</summary>
    public static DeviceCommand Shell(string line) =>
        new(line, "adb shell " + line, SingleArg: false);

    /// <summary>Shell one-liner guaranteed to reach the device as a single argument. Used when the command
    /// contains pipes/spaces that cmd.exe would otherwise re-tokenize in Raw mode.</summary>
    public static DeviceCommand ShellRaw(string line) =>
        new(line, "adb shell " + line, SingleArg: true);

    /// <summary>
    /// Display keeps the full command as run, because source citations quote it verbatim rather
    /// than paraphrasing.
    /// </summary>
    public static DeviceCommand Raw(string line) => new(line, "adb " + line);

    /// <summary>
    /// Same shape as Raw, but Display names fastboot; SingleArg stays false since there is no shell
    /// to re-tokenize.
    /// </summary>
    public static DeviceCommand Fastboot(string line) => new(line, "fastboot " + line);
}
