namespace Valrorio.Core.Similarity;

/// <summary>
/// Which side of a declared preference range a per-segment explanatory
/// feature falls on.
/// </summary>
public enum DeviationDirection
{
    /// <summary>Inside the declared preference band (or no band).</summary>
    WithinBand,

    /// <summary>Above the declared band's upper bound.</summary>
    AboveBand,

    /// <summary>Below the declared band's lower bound.</summary>
    BelowBand
}
