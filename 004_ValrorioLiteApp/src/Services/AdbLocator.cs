using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Transport;

namespace Valrorio.Lite.App.Services;

/// <summary>
/// Mencari <c>adb.exe</c> (dan <c>fastboot.exe</c>) di tempat
/// pengguna biasa sudah punya, tanpa harus mengedit environment.
/// Pengguna tidak bisa disuruh "tambahkan platform-tools ke PATH".
///
/// URUTAN (paling khusus dulu):
/// <list type="number">
/// <item>subfolder <c>platform-tools</c> di folder aplikasi,</item>
/// <item>folder aplikasi itu sendiri,</item>
/// <item>variabel lingkungan pengganti (file atau folder),</item>
/// <item>lokasi Android SDK bawaan Windows,</item>
/// <item>folder <c>platform-tools</c> di profil pengguna
/// (langsung, Downloads, Desktop),</item>
/// <item>Program Files dan beberapa folder tetap di C:\,</item>
/// <item>akhirnya nama polos, dicari lewat PATH.</item>
/// </list>
/// </summary>
public static class AdbLocator
{
    /// <summary>
    /// Jalur penuh adb kalau ditemukan, kalau tidak "adb".
    /// </summary>
    public static string ResolveAdbPath()
    {
        return ResolveBinary("adb.exe",
            envOverride: "CALNETIA_ADB",
            fallback: "adb");
    }

    /// <summary>
    /// Jalur penuh fastboot kalau ditemukan, kalau tidak "fastboot".
    /// </summary>
    public static string ResolveFastbootPath()
    {
        return ResolveBinary("fastboot.exe",
            envOverride: "CALNETIA_FASTBOOT",
            fallback: "fastboot");
    }

    /// <summary>
    /// Apakah adb benar-benar ditemukan sebagai file (bukan sekadar
    /// balik ke nama polos di PATH).
    /// </summary>
    public static bool AdbFound()
    {
        string p = ResolveAdbPath();
        // ResolveBinary returns the bare name only when no candidate file exists, so equality
        // means nothing was found on disk.
        return p != "adb";
    }

    /// <summary>
    /// Folder tempat menaruh platform-tools agar otomatis
    /// terbaca.
    /// </summary>
    public static string SuggestedBundleFolder()
    {
        return Path.Combine(AppContext.BaseDirectory,
            "platform-tools");
    }

    private static string ResolveBinary(string exeName,
        string envOverride, string fallback)
    {
        // The first existing path wins, so candidate order sets precedence. A bundled copy beats
        // the env override and any SDK install.
        foreach (string candidate in Candidates(exeName,
            envOverride))
        {
            // An unreadable or malformed path skips that candidate instead of aborting the search.
            try
            {
                if (File.Exists(candidate))
                    return candidate;
            }
            catch
            {
            }
        }
        // The bare name leaves resolution to PATH when the process is started.
        return fallback;
    }

    private static IEnumerable<string> Candidates(
        string exeName, string envOverride)
    {
        string baseDir = AppContext.BaseDirectory;

        // This is the same folder SuggestedBundleFolder returns, so tools placed there are found
        // first.
        yield return Path.Combine(baseDir,
            "platform-tools", exeName);

        yield return Path.Combine(baseDir, exeName);

        var raw = Environment.GetEnvironmentVariable(
            envOverride);
        // The override may name the file itself or its folder, so both forms are tried.
        if (!string.IsNullOrWhiteSpace(raw))
        {
            string r = raw!;
            yield return r;
            yield return Path.Combine(r, exeName);
        }

        // The default Android SDK location. It is checked again below through USERPROFILE in case
        // LOCALAPPDATA is unset.
        var bahanPerancang =
            Environment.GetEnvironmentVariable(
                "LOCALAPPDATA");
        if (!string.IsNullOrEmpty(bahanPerancang))
        {
            yield return Path.Combine(
                bahanPerancang!,
                "Android",
                "Sdk",
                "platform-tools",
                exeName);
        }

        var up = Environment.GetEnvironmentVariable(
            "USERPROFILE");
        if (!string.IsNullOrEmpty(up))
        {
            yield return Path.Combine(
                up!,
                "AppData", "Local",
                "Android", "Sdk",
                "platform-tools",
                exeName);
            yield return Path.Combine(
                up!,
                "platform-tools",
                exeName);
            yield return Path.Combine(
                up!,
                "Downloads",
                "platform-tools",
                exeName);
            yield return Path.Combine(
                up!,
                "Desktop",
                "platform-tools",
                exeName);
        }

        var pf = Environment.GetEnvironmentVariable(
            "ProgramFiles");
        if (!string.IsNullOrEmpty(pf))
        {
            yield return Path.Combine(
                pf!,
                "Android",
                "platform-tools",
                exeName);
        }

        // Fixed drive-root guesses come last, after every profile- and environment-based location.
        yield return @"C:\platform-tools\" + exeName;
        yield return @"C:\adb\" + exeName;
        yield return @"C:\Android\platform-tools\"
            + exeName;
    }

    /// <summary>
    /// Membungkus jalur adb yang ditemukan menjadi
    /// <see cref="AdbTransport"/>.
    /// </summary>
    public static AdbTransport CreateAdbTransport()
    {
        // A fresh lookup is made on each call, so tools added after startup are picked up.
        return new AdbTransport(
            new ProcessRunner(),
            ResolveAdbPath());
    }
}
