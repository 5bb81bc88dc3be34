/*
 * One cancellable asynchronous method returning ServiceModeSignals, the same type the detector
 * contract takes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Valrorio.Core.PhoneInspector.Live
{
    /// <summary>Captures one signal snapshot.</summary>
    public interface IServiceModeProbe
    {
        Task<ServiceModeSignals> SampleAsync(CancellationToken ct);
    }
}
