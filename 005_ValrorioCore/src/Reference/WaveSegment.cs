namespace Valrorio.Core.Reference;

/// <summary>
/// Viiteprofiili nimega ajalõik, mida hinnatakse eraldi.
/// </summary>
public sealed class WaveSegment
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
}
