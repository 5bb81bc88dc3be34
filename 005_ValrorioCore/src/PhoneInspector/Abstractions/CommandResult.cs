using System;

namespace Valrorio.Core.PhoneInspector.Abstractions;

/// <summary>
/// Outcome of one transport command. Essential for audit trail: every command is recorded with result
/// and time so later work can reproduce, diff, and explain the finding.
/// </summary>
public sealed record CommandResult(
    string Command,
    string StdOut,
    string StdErr,
    int ExitCode,
    TimeSpan Duration,
    DateTimeOffset TimestampUtc,
    CommandStatus Status)
{
    /// <summary>
    /// Only Status decides success; ExitCode is not consulted, so a nonzero exit with status Ok
    /// still counts as Ok.
    /// </summary>
    public bool Ok => Status == CommandStatus.Ok;

    /// <summary>
    /// Exit code 0 and zero Duration are fixed here, so callers with real timing must use the
    /// constructor.
    /// </summary>
    public static CommandResult Success(string command, string stdOut) => new(
        command, stdOut, string.Empty, 0, TimeSpan.Zero, DateTimeOffset.UtcNow, CommandStatus.Ok);

    /// <summary>
    /// Exit code -1 marks a result with no real process exit; StdOut is always empty.
    /// </summary>
    public static CommandResult Fail(string command, CommandStatus status, string stdErr = "") => new(
        command, string.Empty, stdErr, -1, TimeSpan.Zero, DateTimeOffset.UtcNow, status);
}

/// <summary>
/// Identifies the target device.
/// </summary>
public sealed record DeviceHandle(string Serial, DeviceMode Mode, string? RawListingLine = null);
