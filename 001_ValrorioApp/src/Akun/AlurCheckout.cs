/*
 * Runs a checkout as a fixed chain of steps: load the stored session, refresh it, fetch a ticket
 * using the public key, exchange that ticket for a checkout ticket, then open the checkout. Each
 * step depends on the previous step's output and returns early on failure. A failure result names
 * the stage constant, an error code, a status and a network flag.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Valrorio.App.Konten;

namespace Valrorio.App.Akun;

/// <summary>
/// Alur checkout bulat: sesi yang tersimpan disegarkan, tiket diambil lewat
/// <see cref="DaftarClient.TiketAsync"/>, lalu <c>TiketCheckout</c> → kue.
/// Refresh token yang ikut diputar disimpan kembali ke <see cref="ISimpananSesi"/>
/// agar yang tersimpan tidak tertinggal oleh refresh yang sudah dibatalkan.
/// </summary>
public static class AlurCheckout
{
    public const string TahapSesi = "sesi";
    public const string TahapTiket = "tiket";
    public const string TahapTiketCheckout = "tiket-checkout";
    public const string TahapBuka = "buka";
    public const string KodePerluMasuk = "perlu_masuk";

    public static async Task<HasilCheckout> BukaAsync(
        ISimpananSesi simpanan, IAkunAuth akun, DaftarClient daftar,
        LayananKonten konten, KlienCheckout checkout,
        string? tokenReseller, CancellationToken cancel)
    {
        if (simpanan is null) throw new ArgumentNullException(nameof(simpanan));
        if (akun is null) throw new ArgumentNullException(nameof(akun));
        if (daftar is null) throw new ArgumentNullException(nameof(daftar));
        if (konten is null) throw new ArgumentNullException(nameof(konten));
        if (checkout is null) throw new ArgumentNullException(nameof(checkout));
        // A non-empty reseller token is checked before any I/O. If it fails, the result is
        // "bad_request" with status 0, because no request was sent.
        if (!string.IsNullOrEmpty(tokenReseller)
            && !KontrakTiket.Heksa(tokenReseller!, 32))
            return Gagal(TahapTiketCheckout, "bad_request", 0, jaringan: false);

        Sesi? sesi = await simpanan.MuatAsync().ConfigureAwait(false);
        // A missing session or an empty refresh token means the user must sign in again.
        if (sesi is null || string.IsNullOrEmpty(sesi.RefreshToken))
            return Gagal(TahapSesi, KodePerluMasuk, 0, jaringan: false);

        AkunReply basi = await akun.SegarkanAsync(sesi.RefreshToken, cancel).ConfigureAwait(false);
        if (!basi.Ok || string.IsNullOrEmpty(basi.IdToken))
        {
            // Precedence decides the code: a network error first, then Definitif maps to
            // perlu_masuk, then the reply's own error, and otherwise "akun".
            string kode = basi.Jaringan ? "network"
                : basi.Definitif ? KodePerluMasuk : basi.Error ?? "akun";
            return Gagal(TahapSesi, kode, 0, basi.Jaringan);
        }
        // The rotated token is saved before the later steps. This way a failure or cancellation
        // further on cannot leave a stale token in storage. The ordinal comparison skips the write
        // when the token did not change.
        if (!string.IsNullOrEmpty(basi.RefreshToken)
            && !string.Equals(basi.RefreshToken, sesi.RefreshToken, StringComparison.Ordinal))
        {
            sesi.RefreshToken = basi.RefreshToken!;
            await simpanan.SimpanAsync(sesi).ConfigureAwait(false);
        }

        byte[]? kunci = await konten.KunciPublikEdAsync().ConfigureAwait(false);
        if (kunci is null) return Gagal(TahapTiket, "belum_aktivasi", 0, jaringan: false);

        TiketReply tr = await daftar.TiketAsync(basi.IdToken!, kunci, cancel).ConfigureAwait(false);
        if (!tr.Ok)
        {
            // Same precedence pattern, with the license case checked before sign-in. When every
            // flag is false and Error is null, the code falls back to "tiket".
            string kode = tr.Jaringan ? "network"
                : tr.LisensiKode ? "lisensi-kode"
                : tr.PerluMasuk ? KodePerluMasuk : tr.Error ?? TahapTiket;
            return Gagal(TahapTiket, kode, tr.Status, tr.Jaringan);
        }

        KontenReply cr = await konten.TiketCheckoutAsync(tr.Tiket!, tokenReseller, cancel)
            .ConfigureAwait(false);
        if (!cr.Ok || cr.TiketCheckout is null)
        {
            // The result is marked as a network failure only when the status is 0 and the error is
            // exactly "network". An empty error is reported as "http".
            bool jar = cr.Status == 0 && cr.Error == "network";
            return Gagal(TahapTiketCheckout,
                string.IsNullOrEmpty(cr.Error) ? "http" : cr.Error!, cr.Status, jar);
        }

        BalasCheckout b = await checkout.BukaAsync(cr.TiketCheckout.Mentah, cancel).ConfigureAwait(false);
        if (!b.Ok)
            return Gagal(TahapBuka, string.IsNullOrEmpty(b.Error) ? "http" : b.Error!,
                b.Status, b.Jaringan);
        return new HasilCheckout { Ok = true, Lanjut = b.Lanjut, Kue = b.Kue };
    }

    /// <summary>
    /// Every failure is built here, so Ok is always false on those paths.
    /// </summary>
    private static HasilCheckout Gagal(string tahap, string kode, int status, bool jaringan) =>
        new() { Ok = false, Tahap = tahap, Kode = kode, Status = status, Jaringan = jaringan };
}

public sealed class LaporDaftar
{
    public HasilDaftar? Hasil { get; set; }
    public string? Pesan { get; set; }
    public string? Sebab { get; set; }
}
