using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Live
{
    /// <summary>Classifier: one signal snapshot in, one interpreted
    /// reading out.</summary>
    public interface IServiceModeDetector
    {
        /// <summary>
        /// Synchronous and without a token; all I/O happens in the probe.
        /// </summary>
        ServiceModeReading Detect(ServiceModeSignals signals);
    }
}
