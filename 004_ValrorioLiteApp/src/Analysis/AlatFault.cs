using System;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Alat ukur pada halaman diagram blok (0 = Current Wave, 1 … = alat lain): permintaan buka dari
/// menu dan alat yang sedang terbuka. -1 = tidak ada.
/// </summary>
public static class AlatFault
{
    private static readonly object gembok = new();
    private static int permintaan = -1;
    private static bool permintaanLayar;

    /// <summary>Alat yang sedang terbuka; -1 bila tidak ada.</summary>
    public static int Terbuka { get; private set; } = -1;

    /// <summary>Ada permintaan buka alat baru.</summary>
    public static event EventHandler Diminta;

    /// <summary>Alat yang terbuka berganti.</summary>
    public static event EventHandler Berubah;

    /// <summary>Minta alat dibuka; <paramref name="layar"/> = sebagai jendela mengambang.</summary>
    public static void Minta(int alat, bool layar = false)
    {
        lock (gembok) { permintaan = alat; permintaanLayar = layar; }
        Diminta?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Ambil permintaan yang menunggu lalu hapus; -1 bila tidak ada.</summary>
    public static int AmbilPermintaan()
    {
        lock (gembok) { int a = permintaan; permintaan = -1; return a; }
    }

    /// <summary>Ambil tanda "buka sebagai jendela" lalu hapus.</summary>
    public static bool AmbilPermintaanLayar()
    {
        lock (gembok) { bool l = permintaanLayar; permintaanLayar = false; return l; }
    }

    /// <summary>Kabarkan alat yang kini terbuka; Berubah hanya bila sungguh berganti.</summary>
    public static void Umumkan(int alat)
    {
        if (alat == Terbuka) return;
        Terbuka = alat;
        Berubah?.Invoke(null, EventArgs.Empty);
    }
}
