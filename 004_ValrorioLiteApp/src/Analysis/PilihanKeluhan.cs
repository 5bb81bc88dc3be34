using System;

namespace Valrorio.Lite.App.Analysis;

/// <summary>Keluhan (kerusakan) yang sedang dipilih untuk papan.</summary>
public sealed class PilihanKeluhan
{
    /// <summary>Kode keluhan menurut nomornya (sama dengan kode di peta rail dan kamus net).</summary>
    public static readonly string[] Kode = { Kosakata.TidakTahu, "mati_total", "bootloop", "hidup_mati", "charging", "usb_data" };

    /// <summary>Pilihan bersama satu aplikasi.</summary>
    public static PilihanKeluhan Fault { get; } = new PilihanKeluhan();

    public int Nomor { get; private set; }

    /// <summary>Kode keluhan terpilih, ditulis ke kondisi rekaman (nx.condition).</summary>
    public string KunciSidik => Nomor >= 0 && Nomor < Kode.Length ? Kode[Nomor] : Kosakata.TidakTahu;

    /// <summary>Rekaman arus (Current Wave) berguna untuk keluhan ini: semua kecuali data USB.</summary>
    public bool CurrentWaveBerlaku => KunciSidik != "usb_data";

    public event EventHandler Berubah;

    /// <summary>Pilih keluhan menurut nomor; nomor di luar daftar jadi 0 (tidak tahu).</summary>
    public void Pasang(int nomor)
    {
        if (nomor < 0 || nomor >= Kode.Length) nomor = 0;
        if (nomor == Nomor) return;
        Nomor = nomor;
        Berubah?.Invoke(this, EventArgs.Empty);
    }
}
