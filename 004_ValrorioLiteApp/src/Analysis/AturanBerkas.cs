/*
 * Reads the shared rules file as text, parses its "item" array and turns each valid element into a
 * KatalogSolusi.Peran, returned sorted by Urut and then Nomor. Peran does the parsing and hands
 * each element to Baca. Baca reads fields through TeksBaca and AngkaBaca, which fall back to empty
 * text or a default number when a field is missing or has the wrong type. Blank text, a missing
 * array, malformed JSON or no valid element all give null rather than an empty array.
 */
using System.Text.Json;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Daftar peran dari berkas aturan bersama <see cref="AturanBerkas.BerkasAturan"/>,
/// satu entri per sub-part tiap STAGE.
/// </summary>
public static class AturanBerkas
{
    public const string BerkasAturan = "rail-items.json";

    /// <summary>Semua sub-part dari berkas aturan, diurutkan per urut lalu nomor.
    /// Null jika berkas tak ada/rusak.</summary>
    public static KatalogSolusi.Peran[]? Peran()
    {
        var teks = SumberKonten.TeksBersama(BerkasAturan);
        // Blank text is rejected here, so JsonDocument.Parse never sees empty input.
        if (string.IsNullOrWhiteSpace(teks)) return null;
        try
        {
            using var doc = JsonDocument.Parse(teks);
            var akar = doc.RootElement;
            if (!akar.TryGetProperty("item", out var larik) || larik.ValueKind != JsonValueKind.Array)
                return null;

            var daftar = new List<KatalogSolusi.Peran>();
            foreach (var e in larik.EnumerateArray())
            {
                var peran = Baca(e);
                if (peran != null) daftar.Add(peran);
            }
            // If every element fails Baca, the result is null, the same as a missing file.
            if (daftar.Count == 0) return null;
            // Entries without "urut" get int.MaxValue from Baca, so they sort after every numbered
            // entry. For example, (urut 2, nomor 3), (no urut, nomor 1) and (urut 2, nomor 1) end
            // up as urut 2/nomor 1, urut 2/nomor 3, then the unnumbered one.
            daftar.Sort((a, b) => a.Urut != b.Urut ? a.Urut.CompareTo(b.Urut) : a.Nomor.CompareTo(b.Nomor));
            return daftar.ToArray();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static KatalogSolusi.Peran? Baca(JsonElement e)
    {
        var stage = TeksBaca(e, "stage");
        var nama = TeksBaca(e, "nama");
        var nomor = AngkaBaca(e, "nomor", 0);
        // An element is dropped when stage or nama is empty after trimming, or when nomor is
        // missing or below 1.
        if (stage.Length == 0 || nama.Length == 0 || nomor < 1) return null;
        return new KatalogSolusi.Peran
        {
            Stage = stage,
            Nomor = nomor,
            Nama = nama,
            Urut = AngkaBaca(e, "urut", int.MaxValue),
            Rantai = TeksBaca(e, "rantai"),
            AmbangRel = AngkaBaca(e, "ambangRel", 0),
        };
    }

    private static string TeksBaca(JsonElement e, string nama)
        => e.TryGetProperty(nama, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()!.Trim() : "";

    /// <summary>
    /// A value that does not fit an Int32, such as 1.5, falls back to awal just like a missing one,
    /// so "nomor": 1.5 reads as 0 and Baca rejects the element.
    /// </summary>
    private static int AngkaBaca(JsonElement e, string nama, int awal)
        => e.TryGetProperty(nama, out var v) && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt32(out var n) ? n : awal;
}
