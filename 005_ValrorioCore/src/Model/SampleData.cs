namespace Valrorio.Core.Model;

/// <summary>
/// One captured sample: time, voltage and current.
/// </summary>
public sealed class SampleData
{
    public SampleData()
    {
    }

    /// <summary>
    /// Values are stored as given; no unit conversion or range check happens here.
    /// </summary>
    public SampleData(double time, double voltage, double current)
    {
        Time = time;
        Voltage = voltage;
        Current = current;
    }

    public double Time { get; set; }

    public double Voltage { get; set; }

    public double Current { get; set; }
}
