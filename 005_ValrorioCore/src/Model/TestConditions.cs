namespace Valrorio.Core.Model;

/// <summary>
/// Conditions under which the current signature was captured.
/// </summary>
public sealed class TestConditions
{
    /// <summary>Applied supply in millivolts.</summary>
    public int? SupplyMilliVolts { get; set; }

    /// <summary>Ambient temperature in degrees Celsius.</summary>
    public double? AmbientTempCelsius { get; set; }

    /// <summary>Whether the battery is connected.</summary>
    public bool? BatteryConnected { get; set; }

    /// <summary>Free-text description of the board state.</summary>
    public string? BoardState { get; set; }

    /// <summary>Programmed test current in microamperes.</summary>
    public int? TestCurrentMicroAmps { get; set; }

    /// <summary>Sense polarity.</summary>
    public ProbePolarity? Polarity { get; set; }

    /// <summary>Programmable gain.</summary>
    public PgaRange? Pga { get; set; }

    /// <summary>ADC data rate in samples per second.</summary>
    public int? AdcDataRateSps { get; set; }

    /// <summary>Returns a copy.</summary>
    public TestConditions Clone() => new()
    {
        SupplyMilliVolts = SupplyMilliVolts,
        AmbientTempCelsius = AmbientTempCelsius,
        BatteryConnected = BatteryConnected,
        BoardState = BoardState,
        TestCurrentMicroAmps = TestCurrentMicroAmps,
        Polarity = Polarity,
        Pga = Pga,
        AdcDataRateSps = AdcDataRateSps,
    };
}
