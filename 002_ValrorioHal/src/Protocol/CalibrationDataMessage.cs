/*
 * Holds raw calibration values and turns them into a CalibrationSnapshot through ToSnapshot. Each
 * offset/scale pair becomes a ChannelCalibration, and the hardware revision strings come from the
 * caller. The diode channel and the module revision are kept only when HasModule is true and are
 * null otherwise.
 */
using Valrorio.Core.Model;

namespace Valrorio.Hal.Protocol;

public sealed class CalibrationDataMessage
{
    public CurrentSensorType SensorType { get; set; }
    public float ShuntOffsetCounts { get; set; }
    public float ShuntScaleMilliAmpsPerCount { get; set; }
    public float BusOffsetCounts { get; set; }
    public float BusScaleMilliVoltsPerCount { get; set; }
    public bool HasModule { get; set; }
    public float DiodeOffsetCounts { get; set; }
    public float DiodeScaleMilliVoltsPerCount { get; set; }
    public uint MainBoardChecksum { get; set; }
    public uint ModuleChecksum { get; set; }
    public uint CalibratedUnixSeconds { get; set; }

    /// <summary>
    /// The caller supplies both revision strings; moduleHardwareRevision is dropped whenever
    /// HasModule is false.
    /// </summary>
    public CalibrationSnapshot ToSnapshot(string probeHardwareRevision, string moduleHardwareRevision)
    {
        // The checksums are copied whatever HasModule says, so ModuleChecksum is carried even when
        // there is no module.
        var snapshot = new CalibrationSnapshot
        {
            ShuntToMilliAmps = new ChannelCalibration
            {
                OffsetCounts = ShuntOffsetCounts,
                ScalePerCount = ShuntScaleMilliAmpsPerCount,
            },
            BusToMilliVolts = new ChannelCalibration
            {
                OffsetCounts = BusOffsetCounts,
                ScalePerCount = BusScaleMilliVoltsPerCount,
            },
            DiodeToMilliVolts = HasModule
                ? new ChannelCalibration { OffsetCounts = DiodeOffsetCounts, ScalePerCount = DiodeScaleMilliVoltsPerCount }
                : null,
            ProbeHardwareRevision = probeHardwareRevision,
            ModuleHardwareRevision = HasModule ? moduleHardwareRevision : null,
            MainBoardChecksum = MainBoardChecksum,
            ModuleChecksum = ModuleChecksum,
        };
        // Zero means no calibration time was recorded, so MainBoardCalibratedAtUtc keeps the
        // snapshot's own default.
        if (CalibratedUnixSeconds > 0u)
        {
            // Counts seconds from the Unix epoch in UTC; for example, 86400 gives exactly one day
            // after the epoch.
            snapshot.MainBoardCalibratedAtUtc =
                new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc).AddSeconds(CalibratedUnixSeconds);
        }
        return snapshot;
    }
}
