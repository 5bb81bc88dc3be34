using System;

namespace Valrorio.Core.Similarity;

/// <summary>
/// Skooride ühine ümardamine: üks kümnendkoht, pool ümardatakse nullist eemale.
/// </summary>
public static class ScoreRounding
{
    public const int Decimals = 1;

    public static decimal Round(decimal value)
    {
        // AwayFromZero, so 84.25 rounds to 84.3 and -84.25 rounds to -84.3, unlike the banker's
        // rounding that Math.Round uses by default.
        return Math.Round(value, Decimals, MidpointRounding.AwayFromZero);  // round-half-away-from-zero (as Python's decimal.ROUND_HALF_UP).
    }
}
