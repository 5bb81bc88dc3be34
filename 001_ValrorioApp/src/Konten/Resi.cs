/*
 * Lengkap validates a Resi by version: versions 0, 1 and 2 need a 32-character lowercase hex
 * UnitId, a 128-character SigHex, and decimal Issued and Expires values. Version 2 also needs
 * LicenseId, UidHash, SidikMesin, EdPubHash and TrialExpiresAt. LengkapSebagaiB accepts only
 * records that are not version 2 and also carry a 64-character UidHash. RincianHadiah is a plain
 * holder with no checks.
 */
namespace Valrorio.App.Konten;

public sealed class Resi
{
    public string UnitId { get; set; } = "";
    public string UidHash { get; set; } = "";
    public string Issued { get; set; } = "";
    public string Expires { get; set; } = "";
    public string SigHex { get; set; } = "";
    public int Versi { get; set; }
    public string LicenseId { get; set; } = "";
    public string SidikMesin { get; set; } = "";
    public string EdPubHash { get; set; } = "";
    public string TrialExpiresAt { get; set; } = "";

    public bool Lengkap
    {
        get
        {
            // Any other version, such as 3 or -1, makes the record incomplete before any field is
            // checked.
            if (Versi is not (0 or 1 or 2)) return false;
            if (!HeksaKecil(UnitId, 32) || !Desimal(Issued) || !Desimal(Expires) || !HeksaKecil(SigHex, 128))
                return false;
            // Skema v2 juga mewajibkan lisensi, hash UID, sidik mesin,
            // hash kunci enrolmen, dan batas trial.
            if (Versi != 2) return true;
            return KontrakTiket.LicenseIdSah(LicenseId)
                && HeksaKecil(UidHash, 64) && HeksaKecil(SidikMesin, 32) && HeksaKecil(EdPubHash, 64)
                && Desimal(TrialExpiresAt);
        }
    }

    /// <summary>
    /// Lengkap does not check UidHash for versions 0 and 1, so this adds that check separately.
    /// </summary>
    public bool LengkapSebagaiB => Versi != 2 && Lengkap && HeksaKecil(UidHash, 64);

    private static bool HeksaKecil(string? nilai, int panjang)
    {
        if (nilai is null || nilai.Length != panjang) return false;
        foreach (var c in nilai)
        {
            // Uppercase hex fails here, so "AB" is rejected while "ab" passes.
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        }
        return true;
    }

    private static bool Desimal(string nilai)
    {
        // Up to 12 digits with no sign are allowed, and a leading zero is rejected unless the
        // value is just "0", so "0" passes and "0123" fails.
        if (string.IsNullOrEmpty(nilai) || nilai.Length > 12) return false;
        if (nilai.Length > 1 && nilai[0] == '0') return false;
        foreach (var c in nilai)
        {
            if (c < '0' || c > '9') return false;
        }
        return true;
    }
}

public sealed class RincianHadiah
{
    public string Invitee { get; set; } = "";
    public string Pemicu { get; set; } = "";
    public int Hari { get; set; }
    public long At { get; set; }
}
