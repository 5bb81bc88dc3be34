namespace Valrorio.App.Konten;

/// <summary>
/// Kode tolak server yang punya layar sendiri. Satu-satunya tempat aturan ini.
/// </summary>
public static class SebabTolak
{
    /// <summary>Lisensi komputer ini bermasalah: habis, dicabut, atau ditolak.</summary>
    public static bool Lisensi(string? kode) => kode is "expired" or "dicabut" or "denied";

    /// <summary>
    /// Penolakan yang dijawab dengan layar (lisensi, atau registrasi/aktivasi
    /// unit), bukan sekadar pesan.
    /// </summary>
    public static bool AdaLayarnya(string? kode) => Lisensi(kode) || kode is "belum_registrasi" or "uid_unit_lain";
}
