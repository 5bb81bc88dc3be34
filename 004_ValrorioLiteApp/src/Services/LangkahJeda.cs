namespace Valrorio.Lite.App.Services;

/// <summary>One precondition checked during the pause: its name, its result, and the line explaining it.</summary>
public sealed class LangkahJeda
{
    /// <summary>
    /// Reset to Menunggu by each Mulai.
    /// </summary>
    public HasilPeriksa Hasil;
    public string Nama = "";
    public string Teks = "";
}
