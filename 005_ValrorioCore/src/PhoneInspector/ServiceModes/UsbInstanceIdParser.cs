/*
 * Pulls the USB vendor and product ids out of a device instance id string as 16-bit numbers.
 */
using System.Text.RegularExpressions;

namespace Valrorio.Core.PhoneInspector.ServiceModes;

public static class UsbInstanceIdParser
{
    /// <summary>
    /// VID_ must come before PID_, with anything between skipped lazily; each group captures
    /// exactly four hex digits.
    /// </summary>
    private static readonly Regex VidPidRegex = new(@"VID_([0-9A-Fa-f]{4}).*?PID_([0-9A-Fa-f]{4})", RegexOptions.Compiled);

    /// <summary>Ekstrak VID/PID dari Instance Id, contoh USB\VID_18D1&amp;PID_4EE0&amp;...</summary>
    public static bool TryParse(string? instanceId, out ushort vid, out ushort pid)
    {
        vid = 0;
        pid = 0;

        if (string.IsNullOrEmpty(instanceId))
        {
            return false;
        }

        var match = VidPidRegex.Match(instanceId);
        if (!match.Success)
        {
            return false;
        }

        // Four hex digits always fit a ushort, so VID_18D1 gives 0x18D1, which is 6353.
        vid = Convert.ToUInt16(match.Groups[1].Value, 16);
        pid = Convert.ToUInt16(match.Groups[2].Value, 16);
        return true;
    }
}
