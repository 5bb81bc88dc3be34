/*
 * Lists the serial ports Windows reports as probe candidates and opens a chosen one as a byte
 * stream. Discover sorts port names by the first number in each name, so COM2 comes before COM10.
 * If enumeration throws, it returns an empty list, and every entry has zero vendor and product ids
 * and is not flagged as a probe. Open only builds a WindowsSerialStream for the port id; the
 * caller must still open it.
 */
using Valrorio.Core.Ports;
using System.IO.Ports;

namespace Valrorio.App.Platforms.Windows;

public sealed class WindowsProbeTransport : IProbeTransport
{
    internal const int DefaultBaud = 12346;

    public IList<ProbePortInfo> Discover()
    {
        var list = new List<ProbePortInfo>();
        string[] names;
        try { names = SerialPort.GetPortNames(); }
        catch { return list; }
        Array.Sort(names, static (a, b) =>
        {
            var na = NumberInName(a);
            var nb = NumberInName(b);
            // Numeric order is used only when both names contain digits and the numbers differ;
            // otherwise names fall back to case-insensitive ordinal text order, so COM3 versus
            // COM3A is decided by text.
            return na >= 0 && nb >= 0 && na != nb ? na.CompareTo(nb) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        });
        foreach (var n in names)
        {
            list.Add(new ProbePortInfo
            {
                Id = n,
                DisplayName = n,
                VendorId = 0,
                ProductId = 0,
                LooksLikeProbe = false,
            });
        }
        return list;
    }

    /// <summary>
    /// Parses the first run of digits, so "COM12" gives 12, and returns -1 when the name has no
    /// digit at all.
    /// </summary>
    private static int NumberInName(string name)
    {
        var i = 0;
        while (i < name.Length && !char.IsDigit(name[i])) i++;
        if (i >= name.Length) return -1;
        var n = 0;
        while (i < name.Length && char.IsDigit(name[i])) { n = n * 10 + (name[i] - '0'); i++; }
        return n;
    }

    /// <summary>
    /// Access is granted immediately, with no permission prompt on this platform.
    /// </summary>
    public Task<bool> RequestAccessAsync(ProbePortInfo port) => Task.FromResult(true);

    public IByteStream Open(ProbePortInfo port, int baudRate)
    {
        if (port == null) throw new ArgumentNullException(nameof(port));
        return new WindowsSerialStream(port.Id, baudRate);
    }
}
