namespace Valrorio.Core.Ports;

/// <summary>
/// USB transport for the probe.
/// </summary>
public interface IProbeTransport
{
    IList<ProbePortInfo> Discover();
    Task<bool> RequestAccessAsync(ProbePortInfo port);
    /// <summary>
    /// Open takes a port from Discover, with the baud rate for the stream.
    /// </summary>
    IByteStream Open(ProbePortInfo port, int baudRate);
}
