/*
 * Turns fastboot device-listing text into device handles, one per line whose second
 * whitespace-separated field is fastboot. Null or blank input gives an empty list.
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Transport;

public static class FastbootDevicesParser
{
    public static IReadOnlyList<DeviceHandle> Parse(string output)
    {
        var list = new List<DeviceHandle>();
        if (string.IsNullOrWhiteSpace(output)) return list;
        foreach (var line in output.Split('\n'))
        {
            var l = line.Trim();
            if (l.Length == 0) continue;
            var parts = l.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // For example, "ABC123\tfastboot" yields serial ABC123 in Fastboot mode, with the
            // trimmed line passed as the third argument; lines with one field or another state are
            // skipped.
            if (parts.Length >= 2 && parts[1].Equals("fastboot", StringComparison.OrdinalIgnoreCase))
            {
                list.Add(new DeviceHandle(parts[0], DeviceMode.Fastboot, l));
            }
        }
        return list;
    }
}
