namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Four values numbered 0 to 3; Alpha is the zero default.
/// </summary>
public enum GolonganPeran
{
    Alpha = 0,
    Beta = 1,
    Gamma = 2,
    Delta = 3
}
