namespace Valrorio.Lite.App.Multilayer;

/// <summary>Satu baris tabel di panel (komponen atau net).
/// <see cref="Tag"/> menyimpan objek tujuan baris, boleh null.</summary>
public sealed class RowItem
{
    public string Column1 { get; init; } = "";
    public string Column2 { get; init; } = "";
    public string Column3 { get; init; } = "";
    public string Column4 { get; init; } = "";
    public string Column5 { get; init; } = "";
    public Microsoft.Maui.Graphics.Color C5Color { get; init; } = Microsoft.Maui.Graphics.Colors.White;
    /// <summary>
    /// A row shows its fifth column only when it is not empty; the default "" hides it.
    /// </summary>
    public bool HasC5 => Column5.Length > 0;
    public object? Tag { get; init; }
}

/// <summary>Hasil cari (komponen atau net) beserta skornya.</summary>
public sealed class SearchHit
{
    public string Text { get; init; } = "";
    public string Detail { get; init; } = "";

    /// <summary>Isi hanya kalau hit berupa komponen; null kalau net.</summary>
    public Component? Component { get; init; }

    /// <summary>Isi hanya kalau hit berupa net; null kalau komponen.</summary>
    public string? Net { get; init; }

    public int Score { get; init; }
}

/// <summary>Warna konsisten per sumber data.</summary>
public static class SourceColors
{
    private static readonly Dictionary<string, string> Map = new()
    {
        ["B01"]    = "#8FD3FF",
        ["M_mm"]   = "#FF8A70",
        ["M_in"]   = "#C7A0FF",
        ["gap"]    = "#7FE0A0",
    };

    /// <summary>
    /// An unknown source key falls back to neutral gray, so Get never fails on a new source.
    /// </summary>
    public static string Hex(string source) => Map.TryGetValue(source, out var s) ? s : "#D8D8D8";
    /// <summary>
    /// Color.FromArgb parses the hex string; every value in Map is #RRGGBB.
    /// </summary>
    public static Microsoft.Maui.Graphics.Color Get(string source) => Microsoft.Maui.Graphics.Color.FromArgb(Hex(source));
}
