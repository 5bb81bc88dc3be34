namespace Valrorio.App.Akun;

/// <summary>Sesi lokal.</summary>
public sealed class Sesi
{
    /// <summary>Refresh token.</summary>
    public string? RefreshToken { get; set; }

    /// <summary>Uid akun.</summary>
    public string? Uid { get; set; }

    /// <summary>Nama; boleh kosong.</summary>
    public string? Nama { get; set; }

    /// <summary>WhatsApp; boleh kosong.</summary>
    public string? Wa { get; set; }

    /// <summary>Email akun; boleh kosong.</summary>
    public string? Email { get; set; }

    /// <summary>Kode referal; boleh kosong.</summary>
    public string? Referral { get; set; }
}
