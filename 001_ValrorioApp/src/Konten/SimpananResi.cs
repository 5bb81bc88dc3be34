using Valrorio.App.Services;

namespace Valrorio.App.Konten;

/// <summary>
/// Tempat resi disimpan di rumah ini, di dua kunci:
///
///  · **Resi-A (`valrorio.resi.a`)** — tiket TRIAL, dipegang sendiri oleh aplikasi ini.
///  · **Resi-B (`valrorio.resi.b`)** — tiket LISENSI yang dipegang aplikasi Toko;
///    rumah ini cuma menaruh salinannya beserta tanda tersetor.
///
/// <b>Kedua tiket disimpan lewat ISecretStore.</b>
///
/// Format lama (5 atau 6 bagian) tetap bisa DIBACA agar resi yang sudah beredar
/// tidak hangus seketika saat aplikasi diperbarui.
/// </summary>
public sealed class SimpananResi
{
    private const string KunciA = "valrorio.resi.a";

    private const string KunciB = "valrorio.resi.b";

    /// <summary>
    /// Umur pakai NORMAL sebuah Resi-B = 30 hari, dalam detik. Dipakai bila
    /// resi sendiri tidak memuat rentang terbit–kedaluwarsa yang masuk akal.
    /// </summary>
    public const int UmurResiB = 30 * 24 * 60 * 60;

    private const string PenandaV2 = "v2";

    private const int JumlahBagianV2 = 11;

    private readonly ISecretStore _store;

    public SimpananResi(ISecretStore store)
    {
        _store = store ?? throw new System.ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Batas segar Resi-B: resi dianggap segar selama tersisa <c>expires − now</c>
    /// MELEBIHI setengah umurnya (<c>expires − issued</c>, atau
    /// <see cref="UmurResiB"/> bila rentang itu tidak positif) — yaitu paruh
    /// pertama hidupnya. Resi kosong atau tidak lengkap = "tidak".
    /// </summary>
    public static bool SegarB(Resi? b, long sekarang)
    {
        if (b is null || !b.LengkapSebagaiB)
        {
            return false;
        }
        var terbitkan = Epoch(b.Issued);
        var kedaluwarsa = Epoch(b.Expires);
        // Falls back to the 30-day span when issued is not before expires, including when either
        // field failed to parse to 0. Example: issued 1000, expires 1000+2592000 gives a span of
        // 2592000, so the receipt is fresh while more than 1296000 seconds remain.
        var umur = kedaluwarsa > terbitkan ? kedaluwarsa - terbitkan : UmurResiB;
        // Strictly greater: at exactly half the span left the receipt is no longer fresh.
        return kedaluwarsa - sekarang > umur / 2;
    }

    /// <summary>Resi-A lengkap yang kedaluwarsanya masih di depan <paramref name="sekarang"/>.
    /// Nol resi, resi rusak, atau resi basi = "tidak".</summary>
    public async System.Threading.Tasks.Task<bool> PunyaResiABerlakuAsync(long sekarang)
    {
        var a = await ResiAAsync().ConfigureAwait(false);
        return a is not null && a.Lengkap && Epoch(a.Expires) > sekarang;
    }

    /// <summary>Resi-A, atau null bila belum ada di rumah ini.</summary>
    public async System.Threading.Tasks.Task<Resi?> ResiAAsync()
    {
        var tersimpan = await BacaAsync(KunciA).ConfigureAwait(false);
        return tersimpan?.Resi;
    }

    /// <summary>Resi-B, atau null bila belum ada di rumah ini.</summary>
    public async System.Threading.Tasks.Task<Resi?> ResiBAsync()
    {
        var tersimpan = await BacaAsync(KunciB).ConfigureAwait(false);
        return tersimpan?.Resi;
    }

    /// <summary>
    /// Resi-B beserta statusnya sebagai salinan (<see cref="Tersimpan.Tersetor"/>).
    /// </summary>
    public System.Threading.Tasks.Task<Tersimpan?> TersimpanBAsync() => BacaAsync(KunciB);

    /// <summary>Simpan/ganti Resi-A.</summary>
    public System.Threading.Tasks.Task<bool> SimpanAAsync(Resi resi) => TulisAsync(KunciA, resi, lengkapDgnPerangkat: false, tersetor: true);

    /// <summary>Simpan/ganti Resi-B milik TOKO (salinan di rumah).</summary>
    public System.Threading.Tasks.Task<bool> SimpanBAsync(Resi resi, bool tersetor)
        => TulisAsync(KunciB, resi, lengkapDgnPerangkat: true, tersetor: tersetor);

    /// <summary>
    /// Tandai Resi-B yang tersimpan sebagai tersetor di Toko.
    /// </summary>
    public async System.Threading.Tasks.Task<bool> TandaiTersetorAsync()
    {
        // Rewrites the stored copy with the flag set; returns false when no readable receipt
        // exists, leaving storage unchanged.
        var tersimpan = await BacaAsync(KunciB).ConfigureAwait(false);
        return tersimpan?.Resi is null
            ? false
            : await SimpanBAsync(tersimpan.Resi, tersetor: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Resi-B yang lengkap, TERSETOR di Toko, milik unit ini
    /// (<paramref name="unitId"/>) dan perangkat ini (<paramref name="uidHash"/>),
    /// serta segar menurut <see cref="SegarB"/>. Nol resi, resi rusak, basi,
    /// tak cocok, atau tak tersetor = "tidak".
    /// </summary>
    public async System.Threading.Tasks.Task<bool> PunyaResiBSegarAsync(long sekarang, string? unitId, string? uidHash)
    {
        var tersimpan = await TersimpanBAsync().ConfigureAwait(false);
        // Every check must pass; a stored receipt that is not marked deposited is never reported
        // as fresh, however new it is.
        return tersimpan?.Resi is { } resi
            && resi.LengkapSebagaiB
            && tersimpan.Tersetor
            && Cocok(resi.UnitId, unitId)
            && Cocok(resi.UidHash, uidHash)
            && SegarB(resi, sekarang);
    }

    public async System.Threading.Tasks.Task LupakanAAsync()
    {
        // Removal errors are swallowed; the caller gets no signal that the key may still be
        // present.
        try { await _store.RemoveAsync(KunciA).ConfigureAwait(false); } catch (System.Exception) { }
    }

    public async System.Threading.Tasks.Task LupakanBAsync()
    {
        try { await _store.RemoveAsync(KunciB).ConfigureAwait(false); } catch (System.Exception) { }
    }

    /// <summary>Lupakan SEMUA resi.</summary>
    public async System.Threading.Tasks.Task LupakanAsync()
    {
        // One shared try: if removing the trial key throws, the licence key is left in place.
        try
        {
            await _store.RemoveAsync(KunciA).ConfigureAwait(false);
            await _store.RemoveAsync(KunciB).ConfigureAwait(false);
        }
        catch (System.Exception) { }
    }

    /// <summary>Angka desimal → long (atau 0 jika rusak).</summary>
    public static long Epoch(string desimal) =>
        long.TryParse(
            desimal,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out var t)
            ? t
            : 0L;

    /// <summary>
    /// Null or empty on either side never matches, so a receipt without a UidHash cannot pass the
    /// device check.
    /// </summary>
    private static bool Cocok(string? f, string? g) =>
        !string.IsNullOrEmpty(f) && !string.IsNullOrEmpty(g) && string.Equals(f, g, System.StringComparison.Ordinal);

    // ---- penyimpanan -----------------------------------------------------

    /// <summary>
    /// Format lama, lima atau enam bagian: UnitId|UidHash|Issued|Expires|SigHex[|tersetor].
    /// Format v2, sebelas bagian (hanya bila <c>KontrakTiket.Aktif</c>):
    /// v2|UnitId|LicenseId|UidHash|SidikMesin|EdPubHash|TrialExpiresAt|Issued|Expires|SigHex|tersetor.
    /// Karakter `|` di dalam nilai TIDAK di-escape.
    /// </summary>
    private async System.Threading.Tasks.Task<Tersimpan?> BacaAsync(string f)
    {
        string? raw;
        // Read failures are treated the same as a missing receipt.
        try { raw = await _store.GetAsync(f).ConfigureAwait(false); } catch (System.Exception) { return null; }
        if (string.IsNullOrEmpty(raw))
        {
            return null;
        }

        var bag = raw.Split('|');
        // The eleven-part layout is accepted only while KontrakTiket.Aktif is set; otherwise a v2
        // record falls through to the 5/6 check below and reads as null.
        if (KontrakTiket.Aktif && bag.Length == JumlahBagianV2 && bag[0] == PenandaV2)
        {
            return DariV2(bag);
        }
        // Legacy records have five parts, or six when the deposited flag was written; any other
        // count, including a v2 record with a stray '|', is treated as absent.
        if (bag.Length is not (5 or 6))
        {
            return null;
        }

        var resi = new Resi
        {
            UnitId = bag[0],
            UidHash = bag[1].Length > 0 ? bag[1] : null,
            Issued = bag[2],
            Expires = bag[3],
            SigHex = bag[4],
        };
        // Only the exact text "1" counts as deposited; a five-part record is never deposited.
        return new Tersimpan { Resi = resi, Tersetor = bag.Length == 6 && bag[5] == "1" };
    }

    private static Tersimpan DariV2(string[] y) => new()
    {
        Resi = new Resi
        {
            Versi = 2,
            UnitId = y[1],
            LicenseId = y[2],
            UidHash = y[3],
            SidikMesin = y[4],
            EdPubHash = y[5],
            TrialExpiresAt = y[6],
            Issued = y[7],
            Expires = y[8],
            SigHex = y[9],
        },
        Tersetor = y[10] == "1",
    };

    private async System.Threading.Tasks.Task<bool> TulisAsync(
        string kunci,
        Resi resi,
        bool lengkapDgnPerangkat,
        bool tersetor)
    {
        // Trial receipts need only Lengkap, licence copies need LengkapSebagaiB; an incomplete
        // receipt is refused before anything is written.
        if (resi is null || (lengkapDgnPerangkat ? !resi.LengkapSebagaiB : !resi.Lengkap))
        {
            return false;
        }
        // Legacy layout is built first; a version-2 receipt replaces it with the eleven-part
        // layout. Values are not escaped, so a '|' inside any field shifts the parts and the
        // record no longer reads back in its written layout.
        string y = string.Concat(resi.UnitId, "|", resi.UidHash, "|", resi.Issued, "|", resi.Expires, "|", resi.SigHex, "|", tersetor ? "1" : "0");
        if (resi.Versi == 2)
        {
            y = string.Concat(PenandaV2 + "|", resi.UnitId, "|", resi.LicenseId, "|", resi.UidHash, "|", resi.SidikMesin, "|", resi.EdPubHash, "|", resi.TrialExpiresAt, "|", resi.Issued, "|", resi.Expires, "|", resi.SigHex, "|", tersetor ? "1" : "0");
        }
        try
        {
            await _store.SetAsync(kunci, y).ConfigureAwait(false);
            // Baca ulang: isi yang tersimpan harus sama persis dengan yang ditulis.
            string? dibaca = await _store.GetAsync(kunci).ConfigureAwait(false);
            return string.Equals(dibaca, y, System.StringComparison.Ordinal);
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    public sealed class Tersimpan
    {
        public Resi? Resi;
        public bool Tersetor;
    }
}
