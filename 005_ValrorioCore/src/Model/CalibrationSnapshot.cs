using System;

namespace Valrorio.Core.Model;

/// <summary>
/// Everything needed to convert counts to engineering units, frozen at session start.
/// Checksums are kept so flags remain re-checkable offline.
/// </summary>
public sealed class CalibrationSnapshot
{
    /// <summary>Applies to the main board shunt channel.</summary>
    public ChannelCalibration ShuntToMilliAmps { get; set; }

    /// <summary>
    /// Converts the bus channel counts with the same linear rule as the other channels.
    /// </summary>
    public ChannelCalibration BusToMilliVolts { get; set; }

    /// <summary>Conversion for the Diode Mode module channel.</summary>
    public ChannelCalibration DiodeToMilliVolts { get; set; }

    public DateTime? MainBoardCalibratedAtUtc { get; set; }

    public DateTime? ModuleCalibratedAtUtc { get; set; }

    public string ProbeHardwareRevision { get; set; }

    public string ModuleHardwareRevision { get; set; }

    /// <summary>
    /// Stored with the data so the flag derived from it can be recomputed later without the device.
    /// </summary>
    public uint MainBoardChecksum { get; set; }

    public uint ModuleChecksum { get; set; }

    /// <summary>
    /// Calibration dates, revisions and checksums are left unset, so the checksums are 0 and the
    /// dates null.
    /// </summary>
    public static CalibrationSnapshot Identity()
    {
        return new CalibrationSnapshot
        {
            ShuntToMilliAmps = ChannelCalibration.Identity(),
            BusToMilliVolts = ChannelCalibration.Identity(),
            DiodeToMilliVolts = ChannelCalibration.Identity()
        };
    }

    /// <summary>
    /// Deep copy: each channel is cloned, and a null channel stays null instead of throwing.
    /// </summary>
    public CalibrationSnapshot Clone()
    {
        return new CalibrationSnapshot
        {
            ShuntToMilliAmps = ShuntToMilliAmps == null ? null : ShuntToMilliAmps.Clone(),
            BusToMilliVolts = BusToMilliVolts == null ? null : BusToMilliVolts.Clone(),
            DiodeToMilliVolts = DiodeToMilliVolts == null ? null : DiodeToMilliVolts.Clone(),
            MainBoardCalibratedAtUtc = MainBoardCalibratedAtUtc,
            ModuleCalibratedAtUtc = ModuleCalibratedAtUtc,
            ProbeHardwareRevision = ProbeHardwareRevision,
            ModuleHardwareRevision = ModuleHardwareRevision,
            MainBoardChecksum = MainBoardChecksum,
            ModuleChecksum = ModuleChecksum
        };
    }
}
