namespace Valrorio.App.Konten;

/// <summary>
/// Satu paket konten berisi beberapa kelompok sekaligus — kelompok dipilih
/// sendiri-sendiri.
/// </summary>
[Flags]
public enum KelompokPaket
{
    /// <summary>
    /// Bit flags; groups can be combined, and Penuh is all four.
    /// </summary>
    Tidak = 0,
    Bitmap = 1,
    Ringan = 2,
    Skema = 4,
    Guide = 8,
    Penuh = Bitmap | Ringan | Skema | Guide
}
