/*
 * Turns one parsed battery snapshot into a BatteryInfo made of six evidence values. Each value is
 * either Known, with a SourceRef that quotes the dumpsys battery line it came from, or a
 * placeholder when the reading is absent.
 */
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;
using Valrorio.Core.PhoneInspector.Parsers;

namespace Valrorio.Core.PhoneInspector.Inspectors;

/// <summary>Maps a parsed dumpsys-battery snapshot into the domain BatteryInfo model.</summary>
public static class BatteryMapper
{
    private const string Cmd = "adb shell dumpsys battery";

    public static BatteryInfo Build(BatteryReadings r)
    {
        Evidence<int> level = r.Level is int lv ? Known(lv, $"level: {lv}") : Evidence.Unknown<int>();
        Evidence<int> voltage = r.VoltageMilliVolt is int v ? Known(v, $"voltage: {v}") : Evidence.Unknown<int>();
        // dumpsys reports temperature in tenths of °C; the raw line shows that figure.
        Evidence<double> tempC = r.TemperatureC is double c ? Known(c, $"temperature: {(int)(c * 10)}") : Evidence.Unknown<double>();
        // A missing current reading is marked Unavailable rather than Unknown, unlike every other
        // field here.
        Evidence<int> current = r.CurrentNowMicroAmp is int ma ? Known(ma, $"current now: {ma}") : Evidence.Unavailable<int>();
        Evidence<string> status = r.StatusCode is int st
            ? Known(BatteryReadings.StatusText(st), $"status: {st}") : Evidence.Unknown<string>();
        Evidence<string> health = r.HealthCode is int h
            ? Known(BatteryReadings.HealthText(h), $"health: {h}") : Evidence.Unknown<string>();
        return new BatteryInfo(level, voltage, tempC, current, status, health);
    }

    /// <summary>
    /// Wraps a value at High confidence and attributes it to the dumpsys battery command. The raw
    /// argument is the rebuilt output line, and the parsed value is the value's text, or an empty
    /// string for null.
    /// </summary>
    internal static Evidence<T> Known<T>(T v, string raw)
        => Evidence.Known(v, Confidence.High,
            new SourceRef(Cmd, raw, v?.ToString() ?? "", SourceChannel.AdbDumpsys, Confidence.High));
}
