namespace Valrorio.Lite.App;

/// <summary>Bahasa antarmuka.</summary>
public enum BahasaKind
{
    /// <summary>
    /// Explicit values keep stored choices stable if members are reordered.
    /// </summary>
    Indonesia = 0,
    Inggris = 1
}
