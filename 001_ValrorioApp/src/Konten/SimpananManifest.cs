/*
 * Stores one content manifest per app as a single file under a "konten" folder, sealed with AEAD
 * under a random 32-byte device key kept in the secret store. SimpanAsync creates the key on first
 * use, while MuatJsonAsync and MuatAsync only read an existing key, so nothing opens before a
 * first save. The unit id is bound in as associated data. Every public member swallows exceptions
 * and reports failure as null or by doing nothing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Valrorio.App.Services;
using Microsoft.Maui.Storage;

namespace Valrorio.App.Konten;

/// <summary>
/// Simpanan terenkripsi dari manifest konten.
///
/// Isi manifest disimpan terenkripsi dengan kunci per-perangkat (AEAD), jadi
/// file manifest yang disalin ke perangkat lain gagal dibuka. Kunci
/// per-perangkat disimpan lewat <see cref="ISecretStore"/>.
/// </summary>
public sealed class SimpananManifest
{
    private const string KunciRahasia = "valrorio.konten.segel";
    private const string Folder = "konten";
    private const string Berkas = "manifest.bin";

    private readonly ISecretStore _store;
    private readonly string _folder;

    public SimpananManifest(ISecretStore store, string? folderInduk = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        var induk = folderInduk;
        // If no parent folder is given, the app data directory is used; if reading it throws, the
        // temp folder is used instead.
        if (string.IsNullOrEmpty(induk))
        {
            try { induk = FileSystem.AppDataDirectory; }
            catch (Exception) { induk = Path.GetTempPath(); }
        }
        _folder = Path.Combine(induk, Folder);
    }

    public string Jalur => Path.Combine(_folder, Berkas);
    public bool Ada { get { try { return File.Exists(Jalur); } catch (Exception) { return false; } } }

    /// <summary>Muat manifest tersimpan; null bila belum disimpan/rusak/kunci tak cocok.</summary>
    public async Task<Manifest?> MuatAsync(string unitId)
    {
        try
        {
            var json = await MuatJsonAsync(unitId).ConfigureAwait(false);
            // Any failure, whether loading, decrypting or parsing through Manifest.Urai, ends in
            // the catch below and yields null.
            return json == null ? null : Manifest.Urai(json);
        }
        catch (Exception) { return null; }
    }

    /// <summary>JSON manifest tersimpan (digembok kunci per-perangkat); null bila tak ada.</summary>
    public async Task<string?> MuatJsonAsync(string unitId)
    {
        try
        {
            // Passing false means loading never creates a key, so a missing key gives null instead
            // of a new key that could open nothing.
            var kunci = await KunciPerangkatAsync(false).ConfigureAwait(false);
            if (kunci == null) return null;
            if (!File.Exists(Jalur)) return null;
            var bundel = await File.ReadAllBytesAsync(Jalur).ConfigureAwait(false);
            // Opening with a different unit id than at save time fails, and the throw is caught as
            // null.
            var json = KontenKripto.AeadBuka(kunci, bundel, DataTerkait(unitId));
            return System.Text.Encoding.UTF8.GetString(json);
        }
        catch (Exception) { return null; }
    }

    /// <summary>Simpan manifest, digembok kunci per-perangkat.</summary>
    public async Task SimpanAsync(string unitId, string json)
    {
        try
        {
            var kunci = await KunciPerangkatAsync(true).ConfigureAwait(false);
            // An empty JSON string is skipped silently, with no file written.
            if (kunci == null || string.IsNullOrEmpty(json)) return;
            Directory.CreateDirectory(_folder);
            var bundel = KontenKripto.AeadTutup(kunci, System.Text.Encoding.UTF8.GetBytes(json), DataTerkait(unitId));
            // Writing to a side file first means a failed write leaves the previous manifest in
            // place.
            var tujuan = Jalur + ".baru";
            await File.WriteAllBytesAsync(tujuan, bundel).ConfigureAwait(false);
            if (File.Exists(Jalur)) File.Delete(Jalur);
            File.Move(tujuan, Jalur);
        }
        catch (Exception) { }
    }

    /// <summary>Lupakan manifest (tak bisa dibuka lagi).</summary>
    public void Lupakan()
    {
        // Only the file is removed; the device key stays in the secret store.
        try { if (File.Exists(Jalur)) File.Delete(Jalur); }
        catch (Exception) { }
    }

    private async Task<byte[]?> KunciPerangkatAsync(bool buatBila)
    {
        try
        {
            var tersimpan = await _store.GetAsync(KunciRahasia).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(tersimpan))
            {
                var b = Convert.FromBase64String(tersimpan);
                // A stored value that is not 32 bytes counts as missing, and when creation is
                // allowed it is overwritten, making older manifests unopenable.
                if (b.Length == 32) return b;
            }
            if (!buatBila) return null;
            var baru = new byte[32];
            KontenKripto.Acakkan(baru);
            await _store.SetAsync(KunciRahasia, Convert.ToBase64String(baru)).ConfigureAwait(false);
            return baru;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The bytes come from SimpananKunciDevice.Baku applied to the unit id, so save and load must
    /// pass ids that give the same result.
    /// </summary>
    private static byte[] DataTerkait(string unitId) => System.Text.Encoding.ASCII.GetBytes(SimpananKunciDevice.Baku(unitId));
}
