#nullable enable
namespace Valrorio.Lite.App.Services;

/// <summary>
/// Where this instrument asks whether its licence is still a licence.
///
/// Exactly one place, so a moved or retired host is a one-line change.
/// </summary>
public static class LicenseServer
{
    /// <summary>The verifier's single base URL. Not empty.</summary>
    public const string Default = "https://license.example";

    /// <summary>
    /// Every caller goes through this one property.
    /// </summary>
    public static string Url => Environment.GetEnvironmentVariable("VALRORIO_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') : Default;
}
