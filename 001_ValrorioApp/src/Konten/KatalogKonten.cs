
namespace Valrorio.App.Konten;

/// <summary>
/// The catalogue on the device, fresh while the fleet allows it.
///
/// Three outcomes: a fresh manifest is the catalogue; "your cached copy
/// still holds" keeps the cache; and when the server cannot be reached,
/// <see cref="MasalahJaringan"/> is set, so catalogue screens leave the
/// device's last good copy on screen instead of emptying it.
/// </summary>
public sealed class KatalogKonten
{
    private readonly KlienKonten _klien;
    private readonly SimpananManifest _simpanan;

    public KatalogKonten(KlienKonten klien, SimpananManifest simpanan)
    {
        _klien = klien ?? throw new ArgumentNullException(nameof(klien));
        _simpanan = simpanan ?? throw new ArgumentNullException(nameof(simpanan));
    }

    /// <summary>The catalogue currently held, fresh or cached; null when there is none.</summary>
    public Manifest? Sekarang { get; private set; }

    /// <summary>
    /// What the last exchange said, when it said no: a password, a fleet that
    /// does not know this device, or a server that could not be reached.
    /// </summary>
    public string Masalah { get; private set; }

    /// <summary>True when the last exchange failed without a reply from the server.</summary>
    public bool MasalahJaringan { get; private set; }

    /// <summary>
    /// The fleet refused the device with a refusal that has a screen of its
    /// own; the held catalogue is dropped.
    /// </summary>
    public bool Tergerbang { get; private set; }

    /// <summary>
    /// The protocol's word for why the last exchange said no, for a screen
    /// to match before its own text.
    /// </summary>
    public string KodeTolak { get; private set; } = "";

    /// <summary>
    /// The reason given with a gate refusal (<see cref="KontenReply.Sebab"/>).
    /// </summary>
    public string KodeTolakSebab { get; private set; } = "";

    /// <summary>True when the last pull answered "nothing to do": the cached copy is as read.</summary>
    public bool Terkini { get; private set; }

    /// <summary>
    /// When the device's licence expires, in unix seconds. Zero means the
    /// reply did not speak of a licence.
    /// </summary>
    public long LisensiSampai { get; private set; }

    /// <summary>True when the device's licence never expires.</summary>
    public bool LisensiTanpaBatas { get; private set; }

    /// <summary>
    /// Put the stored catalogue in front of the screens without the network:
    /// the first thing a launch does, so a device that cannot reach the
    /// fleet yet still reads what its last pull left behind.
    /// </summary>
    /// <param name="unitId">The unit's configured default.</param>
    public async Task<bool> MuatCacheAsync(string unitId)
    {
        var cache = await _simpanan.MuatAsync(unitId).ConfigureAwait(false);
        if (cache is null) return false;
        Sekarang = cache;
        Masalah = "";
        MasalahJaringan = false;
        KodeTolak = "";
        return true;
    }

    /// <summary>
    /// Challenge, and pull the manifest if the device's copy is stale or
    /// missing; otherwise keep the cached one. Every refusal lands in
    /// <see cref="Masalah"/>.
    /// </summary>
    /// <param name="unitId">The unit's configured default.</param>
    /// <param name="kunci">The device's signing key.</param>
    /// <param name="cancel">Cancels the whole exchange.</param>
    public async Task<bool> SegarkanAsync(string unitId, KunciDevice kunci, CancellationToken cancel)
    {
        // Every per-call result is cleared first, so a failure never shows flags or a licence left
        // over from the previous call.
        Terkini = false;
        MasalahJaringan = false;
        Tergerbang = false;
        KodeTolak = "";
        KodeTolakSebab = "";
        LisensiSampai = 0;
        LisensiTanpaBatas = false;

        // Loading the cache first supplies the version to send. It also lets a failed exchange
        // still return true with a catalogue held.
        if (Sekarang is null)
        {
            await MuatCacheAsync(unitId).ConfigureAwait(false);
        }

        // With no catalogue held, an empty version is sent.
        var versi = Sekarang?.Versi ?? "";

        var tantangan = await _klien
            .ChallengeAsync(unitId, "manifest", cancel)
            .ConfigureAwait(false);
        if (!tantangan.Ok)
        {
            // A refusal with a screen of its own drops the catalogue.
            if (_IsLayar(tantangan))
            {
                return _Tolak(tantangan);
            }
            Masalah = "challenge: " + tantangan.Describe();
            // Status 0 means no reply came from the server. Catalogue screens then keep the last
            // good copy.
            MasalahJaringan = tantangan.Status == 0;
            KodeTolak = tantangan.Error ?? "";
            // True only while some catalogue is still held, even though this exchange failed.
            return Sekarang is not null;
        }

        var manifest = await _klien
            .ManifestAsync(unitId, kunci, tantangan.Nonce, versi, cancel)
            .ConfigureAwait(false);
        if (!manifest.Ok)
        {
            if (_IsLayar(manifest))
            {
                return _Tolak(manifest);
            }
            Masalah = manifest.Describe();
            MasalahJaringan = manifest.Status == 0;
            KodeTolak = manifest.Error ?? "";
            return Sekarang is not null;
        }

        // The licence fields stay at zero/false unless the reply mentions a licence.
        if (manifest.LisensiDisebut)
        {
            LisensiSampai = manifest.LisensiSampai;
            LisensiTanpaBatas = manifest.LisensiTanpaBatas;
        }

        // "Same" with no catalogue held falls through, and the body is parsed instead.
        if (manifest.Sama && Sekarang is not null)
        {
            Terkini = true;
            Masalah = "";
            return true;
        }

        var baru = Manifest.Urai(manifest.Badan);
        // An unreadable body keeps the held catalogue and is not stored.
        if (baru is null)
        {
            Masalah = "The catalogue could not be read.";
            return Sekarang is not null;
        }

        Sekarang = baru;
        Masalah = "";
        Terkini = true;
        // The raw body is stored only after it has parsed, so the cache never holds a manifest
        // that Urai rejected.
        await _simpanan.SimpanAsync(unitId, manifest.Badan).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Whether the refusal is one with a screen of its own. Delegates to
    /// <see cref="SebabTolak.AdaLayarnya"/>, the one place the rule lives.
    /// </summary>
    private static bool _IsLayar(KontenReply r) => SebabTolak.AdaLayarnya(r.Error);

    /// <summary>Reflect a fleet refusal on the screen; return false for caller convenience.</summary>
    private bool _Tolak(KontenReply c)
    {
        // Only the in-memory catalogue is dropped. The stored copy stays, and the next
        // SegarkanAsync reloads it before challenging.
        Sekarang = null;
        Tergerbang = true;
        MasalahJaringan = false;
        Masalah = c.Describe();
        KodeTolak = c.Error ?? "";
        KodeTolakSebab = c.Sebab ?? "";
        LisensiSampai = 0;
        LisensiTanpaBatas = false;
        return false;
    }

    /// <summary>
    /// Forget the catalogue entirely (a screen's "sign out" button),
    /// the stored copy with it.
    /// </summary>
    public void Lupakan()
    {
        Sekarang = null;
        Masalah = "";
        MasalahJaringan = false;
        Tergerbang = false;
        Terkini = false;
        KodeTolak = "";
        LisensiSampai = 0;
        LisensiTanpaBatas = false;
        // Also deletes the stored copy, so the next launch's MuatCacheAsync returns false.
        _simpanan.Lupakan();
    }
}
