using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>
/// Connection-state helpers over <see cref="ServiceModeState"/> — which of the operational
/// observations mean the device is present, and what coarse <see cref="ConnectionState"/> a
/// service mode projects to (blueprint axis B appendix).
/// </summary>
public static class ServiceModeStates
{
    /// <summary>True for any observed service mode — the device is present, in some mode.</summary>
    public static bool IsConnected(this ServiceModeState s) =>
        s is not (ServiceModeState.Unknown or ServiceModeState.Disconnected);

    /// <summary>
    /// The coarse connection projection of a service mode: <see cref="ServiceModeState.Unknown"/>
    /// is indeterminate, <see cref="ServiceModeState.Disconnected"/> is <see cref="ConnectionState.Disconnected"/>,
    /// and every connected service mode is <see cref="ConnectionState.Connected"/>.
    /// </summary>
    public static ConnectionState ConnectionFor(this ServiceModeState s) => s switch
    {
        ServiceModeState.Unknown => ConnectionState.Unknown,
        ServiceModeState.Disconnected => ConnectionState.Disconnected,
        _ => ConnectionState.Connected,
    };
}
