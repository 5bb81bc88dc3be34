namespace Valrorio.App.Akun;

/// <summary>
/// Profil yang dikirim bersama pendaftaran (POST /daftar).
/// </summary>
public sealed class ProfilDaftar
{
    /// <summary>Nama pendaftar.</summary>
    public string? Nama { get; set; }

    /// <summary>Nomor WA pendaftar.</summary>
    public string? Wa { get; set; }

    /// <summary>Kode tampilan akhir lisensi, dikirim apa adanya.</summary>
    public string? KodeAkhir { get; set; }

    /// <summary>Hash sidik mesin.</summary>
    public string? SidikMesinHash { get; set; }

    /// <summary>Tanda bahwa bentuk komputer tampak tidak wajar.</summary>
    public bool BentukAneh { get; set; }

    /// <summary>Versi aplikasi pendaftar untuk kolom app_versi.</summary>
    public string? AppVersi { get; set; }

    /// <summary>Nama platform untuk kolom platform.</summary>
    public string? Platform { get; set; }
}
