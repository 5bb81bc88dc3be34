namespace Valrorio.Lite.App;

/// <summary>Tema warna antarmuka.</summary>
public enum ThemeKind
{
    /// <summary>
    /// Values start at 2, so a stored 0 or 1 matches no theme.
    /// </summary>
    Gelap = 2,
    Terang = 3
}
