namespace Valrorio.Lite.App.Services;

/// <summary>Hasil sebuah pemeriksaan.</summary>
public enum HasilPeriksa
{
    /// <summary>
    /// Implicit values 0 to 3 follow declaration order, so reordering changes stored numbers.
    /// </summary>
    Menunggu,
    Lulus,
    Gagal,
    TidakMengikat
}
