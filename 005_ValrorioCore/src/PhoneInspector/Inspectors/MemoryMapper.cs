/*
 * Reads MemTotal and MemAvailable from a parsed /proc/meminfo map and converts each to bytes. Any
 * key the map lacks is left Unknown.
 */
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;

namespace Valrorio.Core.PhoneInspector.Inspectors;

/// <summary>
/// Maps /proc/meminfo kB figures into byte-valued evidence.
/// </summary>
public static class MemoryMapper
{
    private const string Cmd = "adb shell cat /proc/meminfo";

    public static MemoryInfo Build(IReadOnlyDictionary<string, long> meminfo)
        => new(
            Known("MemTotal", meminfo),
            Known("MemAvailable", meminfo));

    private static Evidence<long> Known(string key, IReadOnlyDictionary<string, long> meminfo)
    {
        if (meminfo.TryGetValue(key, out long kb))
        {
            // For example, 3800000 kB becomes 3891200000 bytes, while the raw text keeps the
            // original kB figure.
            long bytes = kb * 1024L; // kB → bytes
            var r = new SourceRef(Cmd, $"{key}: {kb} kB", bytes.ToString(),
                SourceChannel.AdbShellProc, Confidence.High);
            return Evidence.Known(bytes, Confidence.High, r);
        }
        return Evidence.Unknown<long>();
    }
}
