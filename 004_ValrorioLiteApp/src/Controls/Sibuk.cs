using Valrorio.Lite.App;
using PmicDiagram;
using System.Runtime.CompilerServices;

namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Fasad tirai sibuk: tirai yang terdaftar lewat <see cref="Pasang"/> dinyalakan,
/// diganti kalimatnya, diberi kemajuan dan dipadamkan bersama. <see cref="Mulai"/>
/// mengembalikan palang yang memadamkan tirai sekali saat di-Dispose;
/// <see cref="MulaiAsync"/> memberi tirai waktu tampil sebelum kerja dijalankan.
/// </summary>
public static class Sibuk
{
    /// <summary>
    /// Not locked: Pasang and the loops are expected to run from one thread, and overlays are never
    /// removed.
    /// </summary>
    private static readonly List<TiraiSibuk> daftarTirai = [];

    /// <summary>Daftarkan tirai; tirai yang sama hanya didaftarkan sekali.</summary>
    public static void Pasang(TiraiSibuk? tirai)
    {
        // A duplicate registration would make every Mulai and Selesai count twice on the same
        // overlay.
        if (tirai is null || daftarTirai.Contains(tirai))
            return;
        daftarTirai.Add(tirai);
        TraceLog.Write("Pasang — jumlah tirai sekarang " + daftarTirai.Count);
    }

    /// <summary>
    /// Mulai sibuk: nyalakan tiap tirai terdaftar dengan kalimat yang sama.
    /// Palang yang dikembalikan memadamkannya lagi saat di-Dispose.
    /// </summary>
    public static IDisposable Mulai(string kalimat)
    {
        TraceLog.Write("Sibuk.Mulai(\"" + kalimat + "\") ke " + daftarTirai.Count + " tirai");
        for (int ke = 0; ke < daftarTirai.Count; ke++)
            daftarTirai[ke].Mulai(kalimat);
        // The scope holds no list of its own; on Dispose it calls Selesai on whatever overlays are
        // registered then.
        return new BusyScope();
    }

    /// <summary>
    /// Seperti <see cref="Mulai"/>, lalu menunggu sebentar agar tirai sempat tampil
    /// sebelum kerja dijalankan.
    /// </summary>
    public static async Task<IDisposable> MulaiAsync(string kalimat)
    {
        IDisposable nyala = Mulai(kalimat);
        // Yield briefly so the UI thread can render the overlay before the caller starts blocking
        // work.
        await Task.Delay(48); // beri waktu tirai tampil di layar
        return nyala;
    }

    /// <summary>Ganti kalimat di tiap tirai terdaftar, tanpa nyala-padam.</summary>
    public static void Ganti(string kalimat)
    {
        for (int ke = 0; ke < daftarTirai.Count; ke++)
            daftarTirai[ke].Ganti(kalimat);
    }

    /// <summary>
    /// Laporan kemajuan ke tirai terdaftar &mdash; pita tipis di bawah kalimat.
    /// <paramref name="bagian"/>: nilai <c>0 &hellip; 1</c> menampilkan pita; nilai di luar
    /// itu (mis. -1) berarti tak ada persentase &mdash; pita disembunyikan.
    /// </summary>
    public static void Kemajuan(double bagian, string? kalimat)
    {
        for (int ke = 0; ke < daftarTirai.Count; ke++)
            daftarTirai[ke].Kemajuan(bagian, kalimat);
    }

    /// <summary>Palang nyala &mdash; padam hanya sekali.</summary>
    private sealed class BusyScope : IDisposable
    {
        private bool sudahSelesai;

        public void Dispose()
        {
            // Guard against double Dispose, which would otherwise decrement each overlay's count
            // twice.
            if (sudahSelesai)
                return;
            sudahSelesai = true;
            for (int ke = 0; ke < Sibuk.daftarTirai.Count; ke++)
                Sibuk.daftarTirai[ke].Selesai();
        }
    }

    /// <summary>Padamkan paksa semua tirai terdaftar.</summary>
    public static void PadamPaksa()
    {
        for (int ke = 0; ke < daftarTirai.Count; ke++)
            daftarTirai[ke].PadamPaksa();
    }
}
