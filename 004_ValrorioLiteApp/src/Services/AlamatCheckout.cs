namespace Valrorio.Lite.App.Services;

/// <summary>
/// Alamat situs checkout.
/// </summary>
public static class AlamatCheckout
{
    /// <summary>
    /// Alamat situs checkout.
    /// </summary>
    public const string Alamat =
        "https://app.shop.example";

    /// <summary>
    /// Alamat situs checkout.
    /// </summary>
    public static string Url => Environment.GetEnvironmentVariable("VALRORIO_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') : Alamat;
}
