/*
 * Answers whether this unit holds a fresh receipt for the signed-in user. It reads the unit id,
 * takes the current uid from a callback, hashes the uid, and asks SimpananResi using the current
 * time.
 */
using Valrorio.App.Konten;

namespace Valrorio.App.Akun;

/// <summary>
/// Resi dianggap ada kalau simpanan resi memegang resi segar untuk unit ini
/// dan uid yang sedang masuk.
/// </summary>
public sealed class KeadaanResiUnit : IKeadaanResi
{
    private readonly SimpananResi simpananResi;
    private readonly SimpananUnit simpananUnit;
    private readonly Func<string> ambilUid;
    private readonly Func<long> jam;

    public KeadaanResiUnit(SimpananResi simpanan, SimpananUnit unit,
        Func<string> uid, Func<long>? jam = null)
    {
        ArgumentNullException.ThrowIfNull(simpanan);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(uid);
        this.simpananResi = simpanan;
        this.simpananUnit = unit;
        this.ambilUid = uid;
        // Without an injected clock, the time is UTC Unix seconds.
        this.jam = jam ?? (() => DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    public async Task<bool> PunyaResiBerlakuAsync()
    {
        string unit = await simpananUnit.UnitIdAsync().ConfigureAwait(false);
        // An empty unit id or uid answers false without querying the receipt store.
        if (string.IsNullOrEmpty(unit)) return false;
        string uid = ambilUid();
        if (string.IsNullOrEmpty(uid)) return false;
        return await simpananResi.PunyaResiBSegarAsync(jam(), unit,
            KontenKripto.UidHash(uid)).ConfigureAwait(false);
    }
}
