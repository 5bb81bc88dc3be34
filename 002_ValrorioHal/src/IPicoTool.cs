using System;
using System.Threading.Tasks;

namespace Valrorio.Hal;

/// <summary>Jalur Lightning yang dipasang Pico ke perangkat.</summary>
public enum PicoMode
{
    Tidak_Diketahui,
    /// <summary>Tanpa mode khusus: jalur USB data biasa.</summary>
    Tidak,
    Jtag,
    Dcsd
}

/// <summary>
/// Alat Pico (RP2040) di antara PC dan port Lightning: memilih jalur dan
/// melaporkan tiap langkah lewat <see cref="Log" />.
/// </summary>
public interface IPicoTool
{
    bool Tersambung { get; }

    PicoMode ModeKini { get; }

    event EventHandler<string>? Log;

    /// <summary>Dinaikkan saat sambungan atau mode berubah.</summary>
    event EventHandler? Berubah;

    Task<bool> SetMode(PicoMode modeBaru);
}

/// <summary>Satu perangkat tiruan: papan, chip dan tanda ROM-nya.</summary>
public sealed class PicoProfil
{
    public string Nama { get; init; } = "";
    public string Papan { get; init; } = "";
    public string Chip { get; init; } = "";
    public string Cpid { get; init; } = "";
    public string Cprv { get; init; } = "";
    public string Bdid { get; init; } = "";
    public string Ram { get; init; } = "";
    public string Nand { get; init; } = "";
    public string SrtgBoot { get; init; } = "";
    public string SrtgRom { get; init; } = "";
    /// <summary>SecureROM masih bisa di-pwn (checkm8: A11 ke bawah).</summary>
    public bool DukungPwn { get; init; }
}

/// <summary>Daftar profil untuk simulasi PicoToolPalsu.</summary>
public static class PicoProfilKatalog
{
    public static readonly PicoProfil[] Semua =
    {
        new PicoProfil { Nama = "iPhone 6s", Papan = "n71ap", Chip = "A9 (S8000)", Cpid = "8000", Cprv = "20", Bdid = "04", Ram = "2 GB LPDDR4", Nand = "64 GB", SrtgBoot = "iBoot-2817.60.2", SrtgRom = "iBoot-2234.0.0.3.3", DukungPwn = true },
        new PicoProfil { Nama = "iPhone 7", Papan = "d10ap", Chip = "A10 (T8010)", Cpid = "8010", Cprv = "11", Bdid = "08", Ram = "2 GB LPDDR4", Nand = "128 GB", SrtgBoot = "iBoot-3406.0.0.1", SrtgRom = "iBoot-2696.0.0.1.33", DukungPwn = true },
        new PicoProfil { Nama = "iPhone 8", Papan = "d20ap", Chip = "A11 (T8015)", Cpid = "8015", Cprv = "11", Bdid = "02", Ram = "2 GB LPDDR4X", Nand = "64 GB", SrtgBoot = "iBoot-4513.0.0.1", SrtgRom = "iBoot-3332.0.0.1.23", DukungPwn = true },
        new PicoProfil { Nama = "iPhone X", Papan = "d22ap", Chip = "A11 (T8015)", Cpid = "8015", Cprv = "11", Bdid = "06", Ram = "3 GB LPDDR4X", Nand = "256 GB", SrtgBoot = "iBoot-4513.0.0.1", SrtgRom = "iBoot-3332.0.0.1.23", DukungPwn = true },
        new PicoProfil { Nama = "iPhone XR", Papan = "n841ap", Chip = "A12 (T8020)", Cpid = "8020", Cprv = "11", Bdid = "0C", Ram = "3 GB LPDDR4X", Nand = "128 GB", SrtgBoot = "iBoot-5540.0.0.1", SrtgRom = "iBoot-3865.0.0.4.7", DukungPwn = false },
    };

    /// <summary>ECID acak 16 digit hex, seperti yang dibaca dari perangkat baru.</summary>
    public static string EcidBaru()
    {
        return Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
    }
}
