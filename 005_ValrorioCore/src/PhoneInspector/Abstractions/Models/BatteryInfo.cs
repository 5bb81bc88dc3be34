/*
 * Immutable record of battery readings; the field names fix the units, such as millivolts and
 * microamps.
 */
namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record BatteryInfo(
    Evidence<int> LevelPercent,
    Evidence<int> VoltageMilliVolt,
    Evidence<double> TemperatureC,
    Evidence<int> CurrentMicroAmp,
    Evidence<string> ChargingStatus,
    Evidence<string> Health);
