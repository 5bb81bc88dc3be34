namespace Valrorio.App.Konten;

/// <summary>
/// Lengkap requires UidHash and EdPubHash to pass the 64-length hex check, SigHex the 128-length
/// check, Issued and Expires the decimal check, and Trial to be exactly "1" or "0".
/// </summary>
public sealed class ResiT
{
    public string? UidHash { get; set; }
    public string? EdPubHash { get; set; }
    public string? Trial { get; set; }
    public string? Issued { get; set; }
    public string? Expires { get; set; }
    public string? SigHex { get; set; }

    /// <summary>True bila keenam bidang resi trial sah.</summary>
    public bool Lengkap =>
        KontrakTiket.Heksa(UidHash, 64) && KontrakTiket.Heksa(EdPubHash, 64) &&
        (Trial == "1" || Trial == "0") &&
        KontrakTiket.Desimal(Issued) && KontrakTiket.Desimal(Expires) &&
        KontrakTiket.Heksa(SigHex, 128);
}
