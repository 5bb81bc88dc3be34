/*
 * Wraps a SerialPort behind IByteStream for one port name and baud rate. The constructor only
 * stores these settings, so Open must run before Read or Write do anything. Close clears the field
 * before releasing the port, which lets Open, Close and Dispose be called repeatedly. Reads report
 * timeouts or a closed port as zero bytes so callers can poll, while writes throw instead.
 */
using Valrorio.Core.Ports;
using SerialPort = System.IO.Ports.SerialPort;

namespace Valrorio.App.Platforms.Windows;

internal sealed class WindowsSerialStream : IByteStream
{
    /// <summary>
    /// A short read timeout makes Read return 0 after about 50 ms with no data rather than blocking
    /// the polling loop.
    /// </summary>
    private const int ReadTimeoutMs = 50;

    private const int WriteTimeoutMs = 1000;

    private readonly string portName;

    private readonly int baudRate;

    private SerialPort? serialPort;

    public WindowsSerialStream(string portName, int baudRate)
    {
        if (string.IsNullOrWhiteSpace(portName)) throw new ArgumentException("No port selected.", nameof(portName));
        this.portName = portName;
        this.baudRate = baudRate;
    }

    public bool IsOpen
    {
        get
        {
            var port = serialPort;
            return port != null && port.IsOpen;
        }
    }

    public void Open()
    {
        // Any earlier port is closed first so reopening does not leave a second handle on the same
        // port.
        Close();
        // DTR and RTS are both asserted when the port opens.
        var sp = new SerialPort(portName, baudRate)
        {
            ReadTimeout = ReadTimeoutMs,
            WriteTimeout = WriteTimeoutMs,
            DtrEnable = true,
            RtsEnable = true,
        };
        sp.Open();
        // The field is assigned only after Open succeeds, so a failed open leaves IsOpen false and
        // the exception reaches the caller.
        serialPort = sp;
    }

    public void Close()
    {
        var port = serialPort;
        // Clearing the field before closing means a concurrent Read sees null and returns 0, and a
        // concurrent Write throws not-open.
        serialPort = null;
        if (port == null) return;
        try
        {
            if (port.IsOpen) port.Close();
        }
        catch { }
        try
        {
            port.Dispose();
        }
        catch { }
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        var port = serialPort;
        // A result of 0 can mean no data, a timeout or a port that is not open; the caller cannot
        // tell these apart.
        if (port == null || !port.IsOpen) return 0;
        try
        {
            return port.Read(buffer, offset, count);
        }
        catch (TimeoutException)
        {
            return 0;
        }
        catch (InvalidOperationException)
        {
            return 0;
        }
    }

    public void Write(byte[] buffer, int offset, int count)
    {
        var port = serialPort;
        if (port == null || !port.IsOpen) throw new InvalidOperationException("Port is not open.");

        try
        {
            port.Write(buffer, offset, count);
        }
        catch (TimeoutException ex)
        {
            // A write timeout becomes an IOException with a setup hint, and the original timeout
            // is kept as its inner exception.
            throw new IOException(
                "The device is not accepting data on this port. In the Arduino IDE, make sure \"USB CDC On Boot\" = Enabled.",
                ex);
        }
    }

    public void Dispose()
    {
        Close();
    }

}
