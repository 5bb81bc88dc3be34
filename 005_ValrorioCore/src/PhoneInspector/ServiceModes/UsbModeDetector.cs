/*
 * Filters devices down to those whose VID/PID the catalog recognises and pairs each with its
 * match. Hits keep input order, unrecognised devices are dropped, and empty input gives an empty
 * list.
 */
namespace Valrorio.Core.PhoneInspector.ServiceModes;

public sealed record UsbServiceHit(UsbDevice Device, UsbServiceMatch Match);

public static class UsbModeDetector
{
    /// <summary>Kembalikan device yang teridentifikasi sebagai mode servis.</summary>
    public static IReadOnlyList<UsbServiceHit> Detect(IEnumerable<UsbDevice> devices)
    {
        var hits = new List<UsbServiceHit>();
        foreach (var device in devices)
        {
            var match = UsbServiceModeCatalog.Identify(device.Vid, device.Pid);
            if (match is not null)
            {
                hits.Add(new UsbServiceHit(device, match));
            }
        }

        return hits;
    }
}
