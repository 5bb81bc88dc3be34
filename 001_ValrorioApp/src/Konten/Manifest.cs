using System.Text.Json;
using System.Text.RegularExpressions;

namespace Valrorio.App.Konten;

/// <summary>
/// Katalog papan dari server (<c>/api/v1/content/manifest</c>).
///
/// Bentuk JSON:
/// <code>{"versi":"…","papan":[{"merek":"…","tipe":"…","tanpa_nama_net":false,"persen_nama_net":87}]}</code>
/// ID papan tidak dikirim: ia diturunkan dari merek dan tipe dengan
/// <see cref="KontenKripto.BoardId"/>, sama seperti di server.
/// </summary>
public sealed class Manifest
{
    private sealed class Entri
    {
        public string Merek = "";
        public string Tipe = "";
        public bool TanpaNamaNet;
        public int PersenNamaNet = -1;
    }

    private readonly Dictionary<string, Entri> _papan = new(StringComparer.OrdinalIgnoreCase);

    public string Versi { get; private set; } = "";

    /// <summary>Jumlah papan di katalog.</summary>
    public int Jumlah => _papan.Count;

    private static string Kunci(string? merek, string? tipe) => (merek ?? "").Trim() + "|" + (tipe ?? "").Trim();

    /// <summary>Urai JSON manifest; null bila bukan manifest.</summary>
    public static Manifest? Urai(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var akar = doc.RootElement;
            if (akar.ValueKind != JsonValueKind.Object || !akar.TryGetProperty("papan", out var daftar) || daftar.ValueKind != JsonValueKind.Array)
                return null;
            var m = new Manifest();
            if (akar.TryGetProperty("versi", out var v) && v.ValueKind == JsonValueKind.String) m.Versi = v.GetString() ?? "";
            foreach (var p in daftar.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Object) continue;
                var e = new Entri
                {
                    Merek = (Teks(p, "merek") ?? "").Trim(),
                    Tipe = (Teks(p, "tipe") ?? "").Trim(),
                };
                if (e.Merek.Length == 0 || e.Tipe.Length == 0) continue;
                if (p.TryGetProperty("tanpa_nama_net", out var t) && (t.ValueKind == JsonValueKind.True || t.ValueKind == JsonValueKind.False))
                    e.TanpaNamaNet = t.GetBoolean();
                if (p.TryGetProperty("persen_nama_net", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var persen))
                    e.PersenNamaNet = persen;
                m._papan[Kunci(e.Merek, e.Tipe)] = e;
            }
            return m;
        }
        catch (JsonException) { return null; }
    }

    private static string? Teks(JsonElement e, string nama) =>
        e.TryGetProperty(nama, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>ID papan merek/tipe ini; kosong bila tidak ada di katalog.</summary>
    public string BoardId(string? merek, string? tipe) =>
        _papan.TryGetValue(Kunci(merek, tipe), out var e) ? KontenKripto.BoardId(e.Merek, e.Tipe) : "";

    /// <summary>True bila papan ini ditandai tanpa nama net.</summary>
    public bool TanpaNamaNet(string? merek, string? tipe) =>
        _papan.TryGetValue(Kunci(merek, tipe), out var e) && e.TanpaNamaNet;

    /// <summary>Persen net bernama; -1 bila papan atau angkanya tidak dikenal.</summary>
    public int PersenNamaNet(string? merek, string? tipe) =>
        _papan.TryGetValue(Kunci(merek, tipe), out var e) ? e.PersenNamaNet : -1;

    /// <summary>Label model multilayer: "Multilayer" dan jumlah lapisnya bila tertulis (mis. "4L").</summary>
    public static string LabelMultilayer(string? model)
    {
        var lapis = Regex.Match(model ?? "", @"\b(\d{1,2})\s*L\b", RegexOptions.IgnoreCase);
        return lapis.Success ? "Multilayer " + lapis.Groups[1].Value + "L" : "Multilayer";
    }
}
