using System.Runtime.Versioning;

namespace Valrorio.App.Konten;

/// <summary>
/// Sidik mesin: ID komputer ini yang diikat ke lisensi dan dikirim saat
/// aktivasi. Diturunkan dari ID mesin milik sistem operasi (MachineGuid di
/// Windows, /etc/machine-id di Linux) lewat SHA-256, jadi ID aslinya tidak
/// pernah keluar. Bila ID itu tak terbaca, nama mesin dan pengguna dipakai
/// dan sidiknya <see cref="Kuat"/> = false.
/// </summary>
public static class SidikMesin
{
    private static readonly Lazy<(string Nilai, bool Kuat)> Hasil = new(Hitung);

    public static string Nilai => Hasil.Value.Nilai;

    /// <summary>True bila sidik berasal dari ID mesin sistem, bukan dari nama mesin.</summary>
    public static bool Kuat => Hasil.Value.Kuat;

    private static (string, bool) Hitung()
    {
        string? id = null;
        try { id = OperatingSystem.IsWindows() ? GuidWindows() : File.ReadAllText("/etc/machine-id"); }
        catch (Exception) { }
        id = id?.Trim().ToLowerInvariant();
        bool kuat = !string.IsNullOrEmpty(id);
        if (!kuat) id = Environment.MachineName + "|" + Environment.UserName;
        return (KontenKripto.Sha256Hex("valrorio-mesin|" + id), kuat);
    }

    [SupportedOSPlatform("windows")]
    private static string? GuidWindows() =>
        Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
}
