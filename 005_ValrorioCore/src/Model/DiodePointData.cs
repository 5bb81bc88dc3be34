namespace Valrorio.Core.Model;

/// <summary>
/// One Diode Mode point measurement. A reading computed while broken must never be
/// persisted or compared - hence the separate PointQuality and ReadingState.
/// </summary>
public sealed class DiodePointData
{
    public int ConnectorId { get; set; }

    public int PinNumber { get; set; }

    public string PinLabel { get; set; }

    /// <summary>All per-read int16 values, not just the median, so the spread survives round-trip.</summary>
    public short[] RawReadings { get; set; }

    public PgaRange Pga { get; set; }

    public int DataRateSps { get; set; }

    public int SettlingMilliseconds { get; set; }

    /// <summary>Null when no value could be derived.</summary>
    public double? ValueMilliVolts { get; set; }

    public double SpreadMilliVolts { get; set; }

    public ReadingState State { get; set; }

    public PointQuality Quality { get; set; }

    public CalibrationSnapshot Calibration { get; set; }

    /// <summary>
    /// Defaults start as a finite, Ok point on the 2048 mV range with no readings.
    /// </summary>
    public DiodePointData()
    {
        RawReadings = new short[0];
        State = ReadingState.Finite;
        Quality = PointQuality.Ok;
        Pga = PgaRange.Fs2048mV;
    }

    public int ReadingCount
    {
        get { return RawReadings != null ? RawReadings.Length : 0; }
    }

    /// <summary>
    /// Only Quality decides this. An AtCompliance state with Ok quality is still comparable.
    /// </summary>
    public bool IsComparable
    {
        get { return Quality == PointQuality.Ok; }
    }

    public override string ToString()
    {
        // At compliance prints a marker in place of any number, and a missing value prints "-".
        string value = State == ReadingState.AtCompliance
            ? "at_compliance"
            : ValueMilliVolts.HasValue ? ValueMilliVolts.Value.ToString("0.###") + " mV" : "-";
        return "pin " + PinNumber + (string.IsNullOrEmpty(PinLabel) ? "" : " (" + PinLabel + ")") + " = " + value;
    }
}
