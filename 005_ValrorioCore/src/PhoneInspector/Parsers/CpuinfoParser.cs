using System;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>
/// Parses /proc/cpuinfo: counts processors and extracts the Hardware line (SoC name).
/// Works for both ARM and x86 layouts.
/// </summary>
public sealed record CpuinfoReadings(int CoreCount, string? Hardware);

/// <summary>
/// A core is counted for each line whose key starts with lower-case "processor"; Hardware is
/// optional and stays null when absent.
/// </summary>
public sealed class CpuinfoParser : IParser<CpuinfoReadings>
{
    public ParseResult<CpuinfoReadings> Parse(CommandResult raw)
    {
        if (!raw.Ok) return ParseResult<CpuinfoReadings>.Failure($"command status {raw.Status}");

        int cores = 0;
        string? hardware = null;
        foreach (var row in raw.StdOut.Split('\n'))
        {
            var trimmed = row.Trim();
            // Tab order isn't guaranteed; detect by key prefix.
            // Lower-case "processor" is the per-core key; older ARM kernels also print a "Processor : <model>" line.
            if (trimmed.StartsWith("processor", StringComparison.Ordinal) && trimmed.Contains(':'))
                cores++;
            else if (trimmed.StartsWith("Hardware", StringComparison.OrdinalIgnoreCase) && trimmed.Contains(':'))
                hardware = trimmed.Substring(trimmed.IndexOf(':') + 1).Trim();
        }
        // Zero cores means the output was not usable cpuinfo.
        if (cores == 0) return ParseResult<CpuinfoReadings>.Failure("no processors found");
        return ParseResult<CpuinfoReadings>.Success(new CpuinfoReadings(cores, hardware));
    }
}
