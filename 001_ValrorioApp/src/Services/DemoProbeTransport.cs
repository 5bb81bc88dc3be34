using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Valrorio.Core.Ports;

namespace Valrorio.App.Services
{
    /// <summary>
    /// Answers "is Demo Mode on?" from anywhere.
    /// </summary>
    public static class DemoMode
    {
        /// <summary>
        /// The port id the app offers for Demo Mode. Deliberately not a real device path:
        /// nothing enumerates it, so a user could never select it by accident.
        /// </summary>
        public const string PortId = "VALRORIO-DEMO";

        /// <summary>
        /// Written by the demo stream on open and close, and cleared by the transport when a real
        /// port is opened, so it tracks the stream most recently opened or closed.
        /// </summary>
        private static bool _active;

        /// <summary>
        /// Whether the current session is running against a simulated probe.
        /// </summary>
        public static bool Active
        {
            get { return _active; }
            internal set { _active = value; }
        }

        /// <summary>The port entry Demo Mode appears as in the list.</summary>
        public static ProbePortInfo Port()
        {
            // A fresh instance on every call, so a caller that edits the returned entry does not
            // change the one handed out next.
            return new ProbePortInfo
            {
                Id = PortId,
                DisplayName = "Valrorio Demo (simulated)",
                VendorId = 0x0000,
                ProductId = 0x0000,
                LooksLikeProbe = false
            };
        }

        public static bool IsDemo( ProbePortInfo port )
        {
            // Matches by id alone, ignoring case; a null port or null id is simply not the demo
            // port.
            return port != null && string.Equals( port.Id, PortId, System.StringComparison.OrdinalIgnoreCase );
        }
    }

    /// <summary>
    /// Stands between the session and the real transport so that selecting Demo Mode
    /// needs no special knowledge upstream. Everything is passed straight through
    /// except where the port is the demo entry; then a simulated board answers instead.
    /// </summary>
    public sealed class DemoProbeTransport : IProbeTransport, IBleScanControl
    {
        private readonly IProbeTransport _inner;

        /// <summary>
        /// Scanning members treat a null inner transport as "cannot scan" and Discover returns an
        /// empty list, but RequestAccessAsync and Open still call it for any port that is not the
        /// demo entry.
        /// </summary>
        public DemoProbeTransport( IProbeTransport inner )
        {
            _inner = inner;
        }

        // Scan questions are answered by the inner transport when it can scan.
        private IBleScanControl Scan
        {
            // Null when the inner transport does not also implement scan control; every scanning
            // member below checks for that.
            get { return _inner as IBleScanControl; }
        }

        /// <summary>The ports the inner transport finds, or none when there is no inner transport.</summary>
        public IList<ProbePortInfo> Discover()
        {
            // The demo entry is never added here, so it has to come into the port list from
            // DemoMode.Port.
            return _inner != null ? _inner.Discover() : new List<ProbePortInfo>();
        }

        /// <summary>
        /// The demo port needs no access grant; everything else is asked for real.
        /// </summary>
        public Task<bool> RequestAccessAsync( ProbePortInfo port )
        {
            // Granted at once with no prompt, since there is no real device to ask permission for.
            if (DemoMode.IsDemo( port ))
            {
                return Task.FromResult( true );
            }

            return _inner.RequestAccessAsync( port );
        }

        /// <summary>
        /// A simulated board is answered against Demo Mode.
        /// </summary>
        public IByteStream Open( ProbePortInfo port, int baudRate )
        {
            // A new simulated board comes with each open, so sequence numbers, conversion period
            // and power-key state start over every time.
            if (DemoMode.IsDemo( port ))
            {
                // Demo Mode does not switch on here but when the returned stream is opened.
                return new DemoByteStream();
            }

            // Cleared before the real port is opened, so a demo session left open does not keep
            // the flag set against a real probe.
            DemoMode.Active = false;
            return _inner.Open( port, baudRate );
        }

        /// <summary>
        /// Whether the underlying transport scans at all. A transport that cannot say reports
        /// false.
        /// </summary>
        public bool ScansForDevices
        {
            get
            {
                var scan = Scan;
                return scan != null && scan.ScansForDevices;
            }
        }

        /// <summary>
        /// Whether scanning is possible here and now.
        /// </summary>
        public bool IsSupported
        {
            get
            {
                var scan = Scan;
                return scan != null && scan.IsSupported;
            }
        }

        /// <summary>
        /// Why <see cref="StartScan"/> cannot run, or <see cref="string.Empty"/> when it can.
        /// </summary>
        public string UnsupportedReason
        {
            get
            {
                var scan = Scan;
                // With no scan control a fixed explanation is given instead of an empty string, so
                // the user is never shown a blank reason.
                return scan == null
                    ? "This platform does not scan for devices; ports are listed directly."
                    : scan.UnsupportedReason;
            }
        }

        /// <summary>
        /// Whether a scan is in progress.
        /// </summary>
        public bool IsScanning
        {
            get
            {
                var scan = Scan;
                return scan != null && scan.IsScanning;
            }
        }

        /// <summary>
        /// Why the last scan stopped, or <see cref="string.Empty"/> when it completed normally.
        /// </summary>
        public string LastScanProblem
        {
            get
            {
                var scan = Scan;
                return scan != null ? scan.LastScanProblem : string.Empty;
            }
        }

        /// <summary>
        /// Checks Bluetooth and the permissions scanning needs.
        /// </summary>
        public Task<BleReadiness> EnsureReadyAsync()
        {
            var scan = Scan;
            if (scan == null)
            {
                // Returned as a failed readiness answer rather than thrown, so a caller can put
                // the problem and remedy straight in front of the user.
                return Task.FromResult(
                    BleReadiness.Fail(
                        "Device scanning is not supported on this platform.",
                        "Ports are listed directly. Press Refresh if the probe does not appear." ) );
            }

            return scan.EnsureReadyAsync();
        }

        /// <summary>
        /// Starts listening for probes. A no-op when the inner transport does not scan.
        /// </summary>
        public void StartScan()
        {
            var scan = Scan;
            if (scan != null)
            {
                scan.StartScan();
            }
        }

        /// <summary>
        /// Stops listening for probes.
        /// </summary>
        public void StopScan()
        {
            var scan = Scan;
            if (scan != null)
            {
                scan.StopScan();
            }
        }

        /// <summary>
        /// Raised whenever the inner transport's list of found devices changes.
        /// </summary>
        public event EventHandler DevicesChanged
        {
            // Subscriptions go straight to the inner transport; when it cannot scan the handler is
            // dropped and will never fire.
            add
            {
                var scan = Scan;
                if (scan != null)
                {
                    scan.DevicesChanged += value;
                }
            }
            remove
            {
                // Must find the same inner scan control as the add did, or the handler is never
                // removed.
                var scan = Scan;
                if (scan != null)
                {
                    scan.DevicesChanged -= value;
                }
            }
        }

    }
}
