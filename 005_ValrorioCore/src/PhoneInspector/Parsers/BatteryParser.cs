/*
 * Turns the key: value text of a battery dump into a BatteryReadings record. Parse walks the
 * output line by line, lowercases each key, and routes the value through ParseInt,
 * ParseTempCelsius or ParseBool; keys it does not know are ignored. The record keeps the raw
 * numeric status and health codes, and StatusText and HealthText map them to labels for display.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>
/// Structured view of a <c>dumpsys battery</c> dump.
/// </summary>
public sealed record BatteryReadings {
    public BatteryReadings(
        int? Level,
        int? VoltageMilliVolt,
        double? TemperatureC,
        int? StatusCode,
        int? HealthCode,
        int? CurrentNowMicroAmp,
        bool AcPowered,
        bool UsbPowered
    ) {
        this.Level = Level;
        this.VoltageMilliVolt = VoltageMilliVolt;
        this.TemperatureC = TemperatureC;
        this.StatusCode = StatusCode;
        this.HealthCode = HealthCode;
        this.CurrentNowMicroAmp = CurrentNowMicroAmp;
        this.AcPowered = AcPowered;
        this.UsbPowered = UsbPowered;
    }

    public int? Level { get; init; }

    public int? VoltageMilliVolt { get; init; }

    public double? TemperatureC { get; init; }

    public int? StatusCode { get; init; }

    public int? HealthCode { get; init; }

    public int? CurrentNowMicroAmp { get; init; }

    public bool AcPowered { get; init; }

    public bool UsbPowered { get; init; }

    /// <summary>
    /// Any code outside 1 to 5, null included, falls through to Unknown, so an unseen code never
    /// throws.
    /// </summary>
    public static string StatusText(int? code) => code switch {
        1 => "Unknown",
        2 => "Charging",
        3 => "Discharging",
        4 => "Not charging",
        5 => "Full",
        _ => "Unknown",
    };

    /// <summary>
    /// Codes 1 to 7 have labels; null and any other value read as Unknown.
    /// </summary>
    public static string HealthText(int? code) => code switch {
        1 => "Unknown",
        2 => "Good",
        3 => "Overheat",
        4 => "Dead",
        5 => "Over voltage",
        6 => "Unspecified failure",
        7 => "Cold",
        _ => "Unknown",
    };

    /// <summary>
    /// Lets callers write var (level, voltage, temp, ...) = readings, with the out parameters in
    /// the same order as the constructor.
    /// </summary>
    public void Deconstruct(
        out int? Level,
        out int? VoltageMilliVolt,
        out double? TemperatureC,
        out int? StatusCode,
        out int? HealthCode,
        out int? CurrentNowMicroAmp,
        out bool AcPowered,
        out bool UsbPowered
    ) {
        Level = this.Level;
        VoltageMilliVolt = this.VoltageMilliVolt;
        TemperatureC = this.TemperatureC;
        StatusCode = this.StatusCode;
        HealthCode = this.HealthCode;
        CurrentNowMicroAmp = this.CurrentNowMicroAmp;
        AcPowered = this.AcPowered;
        UsbPowered = this.UsbPowered;
    }
}

/// <summary>
/// Parses the text blob emitted by <c>dumpsys battery</c>.
/// </summary>
public sealed class DumpsysBatteryParser : IParser<BatteryReadings> {
    public ParseResult<BatteryReadings> Parse(CommandResult raw) {
        if (!raw.Ok) return ParseResult<BatteryReadings>.Failure($"command status {raw.Status}");

        int? level = null, voltage = null, status = null, health = null, current = null;
        double? temp = null;
        bool ac = false, usb = false;

        string[] lines = raw.StdOut.Split('\n');
        foreach (string line in lines) {
            string trimmed = line.Trim();
            int idx = trimmed.IndexOf(':');
            // Skips lines with no colon and lines whose colon is the first character, since they
            // carry no key.
            if (idx <= 0) continue;
            // Keys are matched in lowercase, so AC powered and ac powered reach the same case; if
            // a key repeats, the later line wins.
            string key = trimmed[..idx].Trim().ToLowerInvariant();
            string value = trimmed[(idx + 1)..].Trim();

            switch (key) {
                case "level": level = ParseInt(value); break;
                case "voltage": voltage = ParseInt(value); break;
                // Temperature is read as tenths of a degree: temperature: 285 becomes 28.5.
                case "temperature": temp = ParseTempCelsius(value); break;
                case "status": status = ParseInt(value); break;
                case "health": health = ParseInt(value); break;
                case "current now": current = ParseInt(value); break;
                case "ac powered": ac = ParseBool(value); break;
                case "usb powered": usb = ParseBool(value); break;
            }
        }

        // Temperature, health, current or the power flags alone do not make a successful parse; at
        // least one of level, voltage or status must be found.
        bool anything = level is not null || voltage is not null || status is not null;
        if (!anything) return ParseResult<BatteryReadings>.Failure("no battery fields parsed");

        return ParseResult<BatteryReadings>.Success(new BatteryReadings(level, voltage, temp, status, health, current, ac, usb));
    }

    private static int? ParseInt(string s) {
        // Takes the first run of digits with an optional leading minus, so 12.5 gives 12 and abc
        // gives null; digits beyond int range fail TryParse and also give null.
        Match m = Regex.Match(s, @"-?\d+");
        return m.Success && int.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;
    }

    private static double? ParseTempCelsius(string s) {
        int? tenths = ParseInt(s);
        return tenths is int t ? t / 10.0 : null;
    }

    /// <summary>
    /// Only the word true, in any case, is true; anything else, an empty value included, is false.
    /// </summary>
    private static bool ParseBool(string s) => s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
}
