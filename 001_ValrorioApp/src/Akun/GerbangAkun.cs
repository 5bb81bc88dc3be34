/*
 * Decides whether the unit may run by passing a fixed chain of checks: load the saved session,
 * refresh its token, check the new id token, then require a verified email and a valid receipt.
 * The first failure ends the chain and becomes a HasilGerbang with a state, a message and a reason
 * code. When the server gives a definitive rejection, the stored session is deleted and the user
 * is asked to sign in. Other failures lock the unit offline. The session is saved back after the
 * refresh, so a rotated refresh token survives a later non-definitive failure.
 */
namespace Valrorio.App.Akun;

/// <summary>
/// Gerbang masuk: tentukan apakah unit ini boleh jalan.
/// </summary>
public sealed class GerbangAkun
{
    private readonly IAkunAuth akun;
    private readonly ISimpananSesi simpanan;
    private readonly IKeadaanResi resi;

    public GerbangAkun(IAkunAuth akun, ISimpananSesi simpanan, IKeadaanResi resi)
    {
        ArgumentNullException.ThrowIfNull(akun);
        ArgumentNullException.ThrowIfNull(simpanan);
        ArgumentNullException.ThrowIfNull(resi);
        this.akun = akun;
        this.simpanan = simpanan;
        this.resi = resi;
    }

    public async Task<HasilGerbang> PeriksaAsync(CancellationToken cancel)
    {
        Sesi? sesi = await simpanan.MuatAsync().ConfigureAwait(false);
        // A missing session or an empty refresh token asks for sign-in with reason "no_sesi",
        // before any network call is made.
        if (sesi == null || string.IsNullOrEmpty(sesi.RefreshToken))
            return Hasil(KeadaanGerbang.ButuhMasuk,
                "Masuk dulu untuk memakai ONION FIXIT.", "no_sesi");

        AkunReply segar = await akun.SegarkanAsync(sesi.RefreshToken, cancel)
            .ConfigureAwait(false);
        if (!segar.Ok)
        {
            if (segar.Definitif)
            {
                await simpanan.HapusAsync().ConfigureAwait(false);
                return Hasil(KeadaanGerbang.ButuhMasuk, segar.Describe(), segar.Error);
            }
            return Terkunci(segar);
        }

        // The stored refresh token and uid are replaced only when the reply carries non-empty
        // values; otherwise the old values stay.
        if (!string.IsNullOrEmpty(segar.RefreshToken))
            sesi.RefreshToken = segar.RefreshToken!;
        if (!string.IsNullOrEmpty(segar.Uid))
            sesi.Uid = segar.Uid;

        AkunReply cek = await akun.PeriksaAsync(segar.IdToken!, cancel)
            .ConfigureAwait(false);
        if (!cek.Ok)
        {
            if (cek.Definitif)
            {
                await simpanan.HapusAsync().ConfigureAwait(false);
                return Hasil(KeadaanGerbang.ButuhMasuk, cek.Describe(), cek.Error);
            }
            // The session is saved before locking, so a refresh token rotated by the refresh call
            // is not lost.
            await simpanan.SimpanAsync(sesi).ConfigureAwait(false);
            return Terkunci(cek);
        }

        await simpanan.SimpanAsync(sesi).ConfigureAwait(false);

        // Email verification is checked before the receipt, and both results carry the id token
        // and uid.
        if (!cek.EmailTerverifikasi)
            return Hasil(KeadaanGerbang.ButuhVerifikasi,
                "Email belum diverifikasi. Buka tautan di email lalu tekan Sudah.",
                "email_belum_verified", segar.IdToken, sesi.Uid);

        if (!await resi.PunyaResiBerlakuAsync().ConfigureAwait(false))
            return Hasil(KeadaanGerbang.ButuhDaftar,
                "Unit ini belum terdaftar. Daftarkan dulu untuk memakai ONION FIXIT.",
                "belum_daftar", segar.IdToken, sesi.Uid);

        return Hasil(KeadaanGerbang.Boleh, null, null, segar.IdToken, sesi.Uid);
    }

    private static HasilGerbang Terkunci(AkunReply balasan)
    {
        // Network failures use the reason "jaringan" instead of the server's error code.
        HasilGerbang hasil = Hasil(KeadaanGerbang.TerkunciLuring, balasan.Describe(),
            balasan.Jaringan ? "jaringan" : balasan.Error);
        // sesi utuh bila gangguannya jaringan; kalau server menolak selain itu,
        // masuk ulang ialah satu-satunya jalan buka kunci
        hasil.BisaMasukUlang = !balasan.Jaringan;
        return hasil;
    }

    private static HasilGerbang Hasil(KeadaanGerbang keadaan, string? pesan, string? sebab,
        string? idToken = null, string? uid = null) => new()
        {
            Keadaan = keadaan,
            Pesan = pesan,
            Sebab = sebab,
            IdToken = idToken,
            Uid = uid
        };
}
