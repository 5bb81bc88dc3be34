namespace Valrorio.Lite.App.Services;

/// <summary>
/// Pengaturan layanan akun.
/// </summary>
public static class LayananAkun
{
    /// <summary>
    /// Constants are inlined into callers at compile time, so changes need a rebuild.
    /// </summary>
    public const string ApiKey = "YOUR_FIREBASE_API_KEY";

    /// <summary>Alamat pendaftaran akun.</summary>
    public static readonly string UrlDaftar = Environment.GetEnvironmentVariable("VALRORIO_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') : "https://daftar.example";
}
