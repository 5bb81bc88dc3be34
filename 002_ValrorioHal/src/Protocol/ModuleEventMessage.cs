/*
 * Reports whether a module is present, with a DiodeUnavailableReason, optional revision and serial
 * strings, and a calibration checksum.
 */
using Valrorio.Core.Model;

namespace Valrorio.Hal.Protocol;

public sealed class ModuleEventMessage
{
    public bool Present { get; set; }
    public DiodeUnavailableReason Reason { get; set; }
    public string? ModuleHardwareRevision { get; set; }
    public string? ModuleSerial { get; set; }
    public uint CalibrationChecksum { get; set; }
}
