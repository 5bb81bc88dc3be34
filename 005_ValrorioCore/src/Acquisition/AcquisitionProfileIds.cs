/*
 * String identifiers for the acquisition profiles. Callers compare these exact values, and the
 * high-resolution boot sequence differs from the plain one only by its suffix.
 */
namespace Valrorio.Core.Acquisition
{
    public static class AcquisitionProfileIds
    {
        public const string PowerBootSequence = "ACQ_POWER_BOOT_SEQUENCE";
        public const string PowerBootSequenceHiRes = "ACQ_POWER_BOOT_SEQUENCE_2K";
        public const string RuntimeSystem = "ACQ_RUNTIME_SYSTEM";
        public const string MemoryAccess = "ACQ_MEMORY_ACCESS";
        public const string PeripheralInitialization = "ACQ_PERIPHERAL_INIT";
        public const string KernelLoad = "ACQ_KERNEL_LOAD";
    }
}
