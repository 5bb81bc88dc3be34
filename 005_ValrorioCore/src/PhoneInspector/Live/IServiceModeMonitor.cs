/*
 * Monitor contract exposing a live session, an Observed event, and single-step or interval-driven
 * runs that both take a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Valrorio.Core.PhoneInspector.Live
{
    public interface IServiceModeMonitor
    {
        event EventHandler<ServiceModeEvent> Observed;

        ServiceModeLiveSession Session { get; }

        Task StepAsync(CancellationToken ct);

        Task RunAsync(TimeSpan interval, CancellationToken ct);
    }
}
