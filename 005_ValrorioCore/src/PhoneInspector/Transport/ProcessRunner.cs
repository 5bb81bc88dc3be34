/*
 * Runs an external program with redirected output and turns each outcome into a CommandResult,
 * except caller cancellation, which is rethrown. Start failures map to NotFound or Error. A
 * timeout kills the process tree and maps to Timeout. A finished run maps to Ok or Error by exit
 * code.
 */
using System.ComponentModel;
using System.Diagnostics;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Transport;

public sealed class ProcessRunner : IProcessRunner
{
    public async Task<CommandResult> RunAsync(ProcessSpec spec, CancellationToken ct)
    {
        // This string is used only for reporting; arguments reach the process through
        // ArgumentList, so spaces inside them need no quoting.
        var argStr = spec.FileName + " " + string.Join(' ', spec.Arguments);
        var sw = Stopwatch.StartNew();

        var psi = new ProcessStartInfo
        {
            FileName = spec.FileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in spec.Arguments) psi.ArgumentList.Add(a);

        using var p = new Process { StartInfo = psi };
        try
        {
            if (!p.Start())
                return CommandResult.Fail(argStr, CommandStatus.Error, "process failed to start").WithDuration(sw.Elapsed);
        }
        catch (Exception ex) when (IsMissingBinary(ex))
        {
            return CommandResult.Fail(argStr, CommandStatus.NotFound, ex.Message).WithDuration(sw.Elapsed);
        }
        catch (Exception ex)
        {
            return CommandResult.Fail(argStr, CommandStatus.Error, ex.Message).WithDuration(sw.Elapsed);
        }

        // Both streams are read before waiting for exit, so a child that fills a pipe buffer is
        // not left blocked.
        var stdoutTask = p.StandardOutput.ReadToEndAsync();
        var stderrTask = p.StandardError.ReadToEndAsync();

        // The linked token fires on caller cancellation or after TimeoutMs, and covers both the
        // exit wait and draining output.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linked.CancelAfter(spec.TimeoutMs);
        try { await p.WaitForExitAsync(linked.Token).ConfigureAwait(false); await Task.WhenAll(stdoutTask, stderrTask).WaitAsync(linked.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The caller's token is not cancelled, so the deadline passed; the process is killed
            // rather than left running.
            TryKill(p);
            return CommandResult.Fail(argStr, CommandStatus.Timeout, $"timeout after {spec.TimeoutMs} ms").WithDuration(sw.Elapsed);
        }
        catch (OperationCanceledException)
        {
            // The process is killed, then the cancellation propagates to the caller.
            TryKill(p);
            throw;
        }

        var stdout = await stdoutTask.ConfigureAwait(false);
        var stderr = await stderrTask.ConfigureAwait(false);
        sw.Stop();
        // Any nonzero exit code, such as 1, yields Error with output still returned.
        var status = p.ExitCode == 0 ? CommandStatus.Ok : CommandStatus.Error;
        return new CommandResult(argStr, stdout, stderr, p.ExitCode, sw.Elapsed, DateTimeOffset.UtcNow, status);
    }

    /// <summary>
    /// Win32 errors 2 and 3 (file or path not found) mean the executable could not be located.
    /// </summary>
    private static bool IsMissingBinary(Exception ex)
        => ex is Win32Exception w && (w.NativeErrorCode == 2 || w.NativeErrorCode == 3);

    private static void TryKill(Process p)
    {
        // Exceptions are ignored, for example when the process exits between the check and the
        // kill.
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { }
    }
}

internal static class CommandResultExtensions
{
    /// <summary>
    /// Copies the result with the elapsed time set, keeping every other field.
    /// </summary>
    public static CommandResult WithDuration(this CommandResult c, TimeSpan d) => c with { Duration = d };
}
