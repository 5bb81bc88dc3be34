/*
 * Carries the arguments for a probe source's events: an error together with whether it closed the
 * source, a set of status flags, and a capabilities report. Each value is fixed at construction
 * and is read-only.
 */
using Valrorio.Core.Model;

namespace Valrorio.Core.Ports;

public sealed class ProbeErrorEventArgs : EventArgs
{
    public ProbeErrorEventArgs(Exception error, bool fatal)
    {
        Error = error;
        Fatal = fatal;
    }

    public Exception Error { get; }
    /// <summary>True when the source closed because of the error.</summary>
    public bool Fatal { get; }
}

public sealed class ProbeStatusEventArgs : EventArgs
{
    public ProbeStatusEventArgs(ProbeStatusFlags flags) => Flags = flags;
    public ProbeStatusFlags Flags { get; }
}

public sealed class ProbeCapabilitiesEventArgs : EventArgs
{
    public ProbeCapabilitiesEventArgs(ProbeCapabilities capabilities) => Capabilities = capabilities;
    public ProbeCapabilities Capabilities { get; }
}
