namespace Valrorio.Lite.App.Services;

/// <summary>
/// Where this app looks for updates. The caller never passes a URL, and there is no
/// setting that switches it.
/// </summary>
public static class UpdateServer
{
    /// <summary>The licensing server's version endpoint.</summary>
    public const string UrlVersi = "https://updates.example/onion/versi";

    /// <summary>What the updater should ask for.</summary>
    public static string Url => Environment.GetEnvironmentVariable("VALRORIO_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') + "/onion/versi" : UrlVersi;
}
