/*
 * Keeps the session as one pipe-separated string under a single secret-store key, in the order
 * refresh token, uid, name, wa, email, referral. Loading splits on '|' and fills fields by
 * position, so missing trailing parts load as null. Store errors become null, false or nothing
 * instead of exceptions.
 */
using Valrorio.App.Services;

namespace Valrorio.App.Akun;

/// <summary>
/// Sesi di simpanan rahasia HP.
/// </summary>
public sealed class SimpananSesi : ISimpananSesi
{
    private const string KUNCI = "valrorio.sesi";
    private readonly ISecretStore store;

    public SimpananSesi(ISecretStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        this.store = store;
    }

    public async Task<Sesi?> MuatAsync()
    {
        string? data;
        try { data = await store.GetAsync(KUNCI).ConfigureAwait(false); }
        catch (Exception) { return null; }
        if (string.IsNullOrEmpty(data)) return null;

        string[] bagian = data!.Split('|');
        // An empty first part means no refresh token, so no session is returned.
        if (bagian[0].Length == 0) return null;
        return new Sesi
        {
            RefreshToken = bagian[0],
            Uid = bagian.Length > 1 ? bagian[1] : null,
            Nama = bagian.Length > 2 ? bagian[2] : null,
            Wa = bagian.Length > 3 ? bagian[3] : null,
            Email = bagian.Length > 4 ? bagian[4] : null,
            Referral = bagian.Length > 5 ? bagian[5] : null
        };
    }

    public async Task<bool> SimpanAsync(Sesi sesi)
    {
        if (sesi == null || string.IsNullOrEmpty(sesi.RefreshToken)) return false;
        // Name, wa, email and referral have '|' removed so positions stay aligned, for example
        // "A|B" is stored as "AB". A null in these fields is written as empty and loads back as ""
        // rather than null.
        string data = sesi.RefreshToken + "|" + sesi.Uid + "|"
            + Bersihkan(sesi.Nama) + "|" + Bersihkan(sesi.Wa) + "|" + Bersihkan(sesi.Email) + "|"
            + Bersihkan(sesi.Referral);
        // dibaca balik supaya terbukti isinya benar-benar tertulis
        try
        {
            await store.SetAsync(KUNCI, data).ConfigureAwait(false);
            string? bali = await store.GetAsync(KUNCI).ConfigureAwait(false);
            // Success needs the read-back value to match exactly, not just a SetAsync call that
            // does not throw.
            return string.Equals(bali, data, StringComparison.Ordinal);
        }
        catch (Exception) { return false; }
    }

    private static string Bersihkan(string? nilai) => nilai == null ? "" : nilai.Replace("|", "");

    public async Task HapusAsync()
    {
        // Removal errors are swallowed, so callers can always continue.
        try { await store.RemoveAsync(KUNCI).ConfigureAwait(false); } catch (Exception) { }
    }
}
