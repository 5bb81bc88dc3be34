using Valrorio.App.Services;

namespace Valrorio.App.Konten;

/// <summary>
/// 'Simpanan' untuk IDENTITAS UNIT (headunit_id + token-nya) yang diambil dari server.
///
/// Disimpan di <see cref="ISecretStore"/>, bukan di preferensi biasa, karena
/// token tidak boleh tersimpan sebagai teks jelas.
///
/// Formatnya 'headunit_id|token|kode_akhir' di bawah kunci 'valrorio.unit'.
/// </summary>
public sealed class SimpananUnit
{
    private const string KunciUnit = "valrorio.unit";

    private readonly ISecretStore adb;

    public SimpananUnit(ISecretStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        adb = store;
    }

    /// <summary>
    /// Each reader takes its field by position from the split value, so an empty or failed read
    /// yields an empty string rather than null or an exception.
    /// </summary>
    public async Task<string> UnitIdAsync() =>
        (await A().ConfigureAwait(false)) is { Length: > 0 } x ? x[0] : "";

    public async Task<string> TokenAsync() =>
        (await A().ConfigureAwait(false)) is { Length: > 1 } x ? x[1] : "";

    public async Task<string> KodeAkhirAsync() =>
        (await A().ConfigureAwait(false)) is { Length: > 2 } x ? x[2] : "";

    /// <summary>
    /// The unit counts as active when a non-empty id comes back, whatever the token or code tail
    /// holds.
    /// </summary>
    public async Task<bool> AktifAsync() =>
        (await UnitIdAsync().ConfigureAwait(false)).Length > 0;

    /// <summary>
    /// 8 aksara terakhir kode lisensi — kode akhir yang ditampilkan ke pengguna.
    /// Tanda '|' dibuang dulu karena itu pemisah di dalam simpanan.
    /// </summary>
    public static string EkorKode(string kodeLisensi)
    {
        if (string.IsNullOrEmpty(kodeLisensi)) return "";
        // Trimming and removing '|' come before the cut, so a code of "ab|cdefghij" becomes
        // "abcdefghij" and keeps "cdefghij".
        string k = kodeLisensi.Trim().Replace("|", "");
        return k.Length <= 8 ? k : k[^8..];
    }

    /// <summary>
    /// Simpan identitas yang diterima dari layanan lisensi. 'kodeLisensi' opsional.
    /// </summary>
    public async Task<bool> SimpanAsync(string unitId, string tokenHex, string kodeLisensi = null)
    {
        // An empty id is refused before writing, because an empty first field would read back as
        // an inactive unit.
        if (string.IsNullOrEmpty(unitId)) return false;
        try
        {
            await adb.SetAsync(KunciUnit,
                SimpananKunciDevice.Baku(unitId) + "|" + tokenHex + "|" +
                EkorKode(kodeLisensi)).ConfigureAwait(false);
            // BACA BALIK sebelum melapor berhasil.
            string tersimpan = await UnitIdAsync().ConfigureAwait(false);
            // Success is reported only when the id read back equals the normalised id written, so
            // a store that swallows the write is caught here.
            return string.Equals(tersimpan, SimpananKunciDevice.Baku(unitId),
                StringComparison.Ordinal);
        }
        catch (Exception)
        {
            // Penyimpan rahasia platform bisa menolak menulis
            return false;
        }
    }

    /// <summary>Hapus identitas unit yang tersimpan.</summary>
    public async Task LupakanAsync()
    {
        // Removal errors are ignored, so forgetting leaves no failure to handle even when the
        // store cannot be reached.
        try { await adb.RemoveAsync(KunciUnit).ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>'id|token|kode' yang tersimpan, dipecah per bagian.</summary>
    private async Task<string[]> A()
    {
        string nilai;
        // Any read failure is treated as no identity stored, so callers see an inactive unit
        // instead of an exception.
        try { nilai = await adb.GetAsync(KunciUnit).ConfigureAwait(false); }
        catch (Exception) { return new string[0]; }   // penyimpan rusak -> anggap tidak ada
        // Splitting on '|' is why the code tail has that separator removed before saving.
        return string.IsNullOrEmpty(nilai) ? new string[0] : nilai.Split('|');
    }
}
