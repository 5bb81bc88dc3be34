namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Two values, Peran at zero (the default) and Tangga at one.
/// </summary>
public enum JenisStasiun
{
    Peran = 0,
    Tangga = 1
}
