namespace Valrorio.Core.Ports;

/// <summary>
/// One reading from a probe source. A struct, so a default value is an empty sample whose Has* flags are all false.
/// </summary>
public struct ProbeSample
{
    public bool HasDeviceTime;
    public long DeviceTimeMicroseconds;
    public double HostSeconds;
    public bool HasRawCounts;
    public int RawShuntCounts;
    public bool HasSupplyVoltage;
    public int SupplyMilliVolts;
    public bool HasCurrent;
    public double CurrentMilliAmpsExact;
    public int CurrentMilliAmps;

    /// <summary>
    /// A sample whose value already is a current in milliamps (a source that declares neither device time nor raw
    /// counts): the offset is kept as time, but only host time is declared.
    /// </summary>
    public static ProbeSample FromEngineeringUnits(double hostSeconds, long offsetMicroseconds, int milliAmps)
    {
        ProbeSample sample = default;
        sample.HostSeconds = hostSeconds;
        sample.DeviceTimeMicroseconds = offsetMicroseconds;
        sample.RawShuntCounts = milliAmps;
        sample.CurrentMilliAmpsExact = milliAmps;
        sample.CurrentMilliAmps = milliAmps;
        sample.HasCurrent = true;
        return sample;
    }
}
