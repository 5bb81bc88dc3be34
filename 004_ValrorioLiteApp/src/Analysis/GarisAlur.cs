namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Three values numbered 0 to 2; Tegangan is the zero default.
/// </summary>
public enum GarisAlur
{
    Tegangan = 0,
    Kendali = 1,
    Data = 2
}
