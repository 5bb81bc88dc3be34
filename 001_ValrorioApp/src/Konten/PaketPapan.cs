using System.IO.Compression;

namespace Valrorio.App.Konten;

/// <summary>
/// Isi paket papan yang sudah dibuka kuncinya: berkas-berkas bernama (jalur
/// dengan '/'), hanya-baca, di memori.
///
/// Tiap objek dari server (papan penuh atau satu kelompok) adalah satu zip.
/// Masukan disalin, jadi pemanggil boleh menghapus (mengenolkan) arraynya
/// setelah Buka atau Gabung kembali.
/// </summary>
public sealed class PaketPapan
{
    private readonly Dictionary<string, byte[]> _isi = new(StringComparer.Ordinal);
    private readonly List<string> _nama = new();

    private PaketPapan(string id)
    {
        BoardId = id ?? "";
    }

    /// <summary>ID papan (atau nama paket global) yang dipakai saat mengunduh.</summary>
    public string BoardId { get; }

    public static PaketPapan Buka(byte[] data, string id)
    {
        var paket = new PaketPapan(id);
        paket.Tambah(data);
        return paket;
    }

    public static PaketPapan Buka(List<byte[]> bagian, string id)
    {
        var paket = new PaketPapan(id);
        foreach (var b in bagian) paket.Tambah(b);
        return paket;
    }

    /// <summary>Paket baru: isi paket lama ditambah kelompok baru (berkas yang sama diganti yang baru).</summary>
    public static PaketPapan Gabung(PaketPapan lama, List<byte[]> bagian, string id)
    {
        ArgumentNullException.ThrowIfNull(lama);
        var paket = new PaketPapan(id);
        foreach (var nama in lama._nama) paket.Simpan(nama, lama._isi[nama]);
        foreach (var b in bagian) paket.Tambah(b);
        return paket;
    }

    private void Tambah(byte[] zip)
    {
        ArgumentNullException.ThrowIfNull(zip);
        // ZipArchive membaca dari MemoryStream atas array pemanggil; setiap entri disalin keluar.
        using var arsip = new ZipArchive(new MemoryStream(zip, false), ZipArchiveMode.Read);
        foreach (var entri in arsip.Entries)
        {
            if (entri.FullName.EndsWith('/')) continue;
            using var s = entri.Open();
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            Simpan(entri.FullName.Replace('\\', '/'), ms.ToArray());
        }
    }

    private void Simpan(string nama, byte[] isi)
    {
        if (!_isi.ContainsKey(nama)) _nama.Add(nama);
        _isi[nama] = isi;
    }

    public bool Ada(string jalur) => jalur != null && _isi.ContainsKey(jalur);

    /// <summary>Isi satu berkas; null bila tidak ada.</summary>
    public byte[]? Ambil(string jalur) => jalur != null && _isi.TryGetValue(jalur, out var isi) ? isi : null;

    /// <summary>Semua nama berkas, urut seperti di paket.</summary>
    public IList<string> Nama() => _nama.AsReadOnly();

    /// <summary>Nama berkas yang diawali <paramref name="awalan"/> (mis. "SchematicsFiles/").</summary>
    public IList<string> Dibawah(string awalan) =>
        _nama.Where(n => n.StartsWith(awalan ?? "", StringComparison.Ordinal)).ToList();
}
