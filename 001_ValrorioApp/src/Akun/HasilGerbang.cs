using Valrorio.App.Security;

namespace Valrorio.App.Akun;

/// <summary>
/// Hasil gerbang: keadaan akses, token, uid, pesan, dan sebab.
/// </summary>
public sealed class HasilGerbang
{
    /// <summary>Keadaan akses.</summary>
    public KeadaanGerbang Keadaan { get; set; }

    /// <summary>Token gerbang.</summary>
    public string? IdToken { get; set; }

    /// <summary>Uid akun (terisi bila ada).</summary>
    public string? Uid { get; set; }

    /// <summary>Teks tampilan singkat.</summary>
    public string? Pesan { get; set; }

    /// <summary>Kode sebab penolakan.</summary>
    public string? Sebab { get; set; }

    /// <summary>Menandai bahwa Masuk ulang bisa dicoba.</summary>
    public bool BisaMasukUlang { get; set; }
}
