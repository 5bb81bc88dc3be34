namespace Valrorio.Core.Model;

/// <summary>
/// One irregular read: its sample index and (actual - expected) microseconds.
/// </summary>
public struct JitterException
{
    public int SampleIndex;

    public int DeltaMicroseconds;

    /// <summary>
    /// A positive delta means the read came late and a negative one means it came early.
    /// </summary>
    public JitterException(int sampleIndex, int deltaMicroseconds)
    {
        SampleIndex = sampleIndex;
        DeltaMicroseconds = deltaMicroseconds;
    }
}
