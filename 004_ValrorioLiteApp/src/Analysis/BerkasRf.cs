using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Krosreferensi per unit: membaca berkas <c>.rf.json</c>, fakta riil dari skema/datasheet per
/// perangkat, dan dipilih berdasarkan MERK + TIPE yang dikenal aplikasi.
/// </summary>
public static class BerkasRf
{
    /// <summary>
    /// Names in the file are matched regardless of case, and a trailing comma in an object or array
    /// is accepted rather than failing the parse.
    /// </summary>
    private static readonly JsonSerializerOptions Pilihan = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
    };

    /// <summary>Akhiran berkas: per unit <c>MERK/TIPE.rf.json</c>.</summary>
    public const string Akhiran = ".rf.json";

    /// <summary>Urutan kelas penting: dari hulu ke hilir, lalu pendukung.</summary>
    public static readonly string[] UrutKelas =
    {
        "Baseband", "BB PMIC", "Transceiver", "PA / FEM", "Antenna Switch / Tuner",
        "RF", "WiFi / BT", "GNSS", "NFC", "UWB", "mmWave",
    };

    /// <summary>Urutan arah jalur RF: TX_in → TX → TRX → ANT → coupler → PRX → DRX → RX.</summary>
    public static readonly string[] UrutArah =
    {
        "TX_in", "TX", "TRX", "ANT", "coupler", "PRX", "DRX", "RX",
    };

    /// <summary>Urutan golongan band dan frekuensi adjacent.</summary>
    public static readonly string[] UrutBand =
    {
        "2G", "LB", "MLB", "MB", "MHB", "HB", "UHB", "LAA", "WIFI", "GNSS", "UWB", "NFC",
    };

    /// <summary>Kunci urut band (numerik-aware): LTE-klasik dulu (B#), NR (nXX) kemudian,
    /// lalu adjacent.</summary>
    public static int KunciBand(string band)
    {
        // A null or empty band sorts after everything, including names that match nothing (which
        // get 3000).
        if (string.IsNullOrEmpty(band)) return int.MaxValue;
        // Classic LTE bands key on their own number, so "B3" gives 3 and "B41" gives 41, ahead of
        // every NR band. A "B" with a non-numeric tail falls through to the group lookup.
        if ((band[0] == 'B' || band[0] == 'b') && int.TryParse(band.Substring(1), out int b1)) return b1;
        // NR bands are offset by 1000, so "n78" gives 1078 and always follows any LTE band below
        // 1000.
        if ((band[0] == 'n' || band[0] == 'N') && int.TryParse(band.Substring(1), out int n5)) return 1000 + n5;
        // Group names are matched upper-cased, so "mhb" finds "MHB" at index 4 and keys to 2004.
        // Unknown names get 3000 and sort after all groups.
        int i = System.Array.IndexOf(UrutBand, band.ToUpperInvariant());
        return i >= 0 ? 2000 + i : 3000;
    }

    /// <summary>Fakta satu perangkat: TIPE, merek, + blok yang dimilikinya.</summary>
    public sealed class Isi
    {
        /// <summary>
        /// All text fields are nullable; a key absent from the file leaves the member null, so
        /// readers must check before use.
        /// </summary>
        [JsonPropertyName("tipe")] public string? Tipe { get; set; }
        [JsonPropertyName("merek")] public string? Merek { get; set; }
        [JsonPropertyName("path")] public string? Path { get; set; }

        /// <summary>Bentuk modul.</summary>
        [JsonPropertyName("bentuk")] public int Bentuk { get; set; }

        /// <summary>Dialek kode refdes skema.</summary>
        [JsonPropertyName("dialek")] public string? Dialek { get; set; }
        /// <summary>
        /// Lists stay null, not empty, when the key is absent from the file.
        /// </summary>
        [JsonPropertyName("blok")] public List<Blok>? Blok { get; set; }
        [JsonPropertyName("baseband")] public Baseband? Baseband { get; set; }
        [JsonPropertyName("antena")] public List<Antena>? Antena { get; set; }
    }

    /// <summary>Satu blok komponen pada papan.</summary>
    public sealed class Blok
    {
        [JsonPropertyName("ref")] public string? Ref { get; set; }
        [JsonPropertyName("kelas")] public string? Kelas { get; set; }
        /// <summary>Nomor komponen (MPN).</summary>
        [JsonPropertyName("part")] public string? Part { get; set; }
        /// <summary>
        /// Absent in the file leaves 0.
        /// </summary>
        [JsonPropertyName("kaki")] public int Kaki { get; set; }               // jumlah kaki komponen
        [JsonPropertyName("peran")] public string? Peran { get; set; }
        [JsonPropertyName("band")] public List<string>? Band { get; set; }
        [JsonPropertyName("daya")] public List<Daya>? Daya { get; set; }
        [JsonPropertyName("kendali")] public List<Kendali>? Kendali { get; set; }
        [JsonPropertyName("clock")] public List<Clock>? Clock { get; set; }
        [JsonPropertyName("rf")] public List<Port>? Rf { get; set; }
        [JsonPropertyName("iq")] public List<Iq>? Iq { get; set; }
    }

    /// <summary>Jalur daya: net + nilai + dari + aktif.</summary>
    public sealed class Daya
    {
        [JsonPropertyName("net")] public string? Net { get; set; }
        [JsonPropertyName("nilai")] public string? Nilai { get; set; }
        [JsonPropertyName("dari")] public string? Dari { get; set; }
        [JsonPropertyName("aktif")] public string? Aktif { get; set; }
    }

    /// <summary>Sinyal kendali: net + fungsi + arah + dari.</summary>
    public sealed class Kendali
    {
        [JsonPropertyName("net")] public string? Net { get; set; }
        [JsonPropertyName("fungsi")] public string? Fungsi { get; set; }
        [JsonPropertyName("arah")] public string? Arah { get; set; }
        [JsonPropertyName("dari")] public string? Dari { get; set; }
    }

    /// <summary>Clock: net + fungsi + dari.</summary>
    public sealed class Clock
    {
        [JsonPropertyName("net")] public string? Net { get; set; }
        [JsonPropertyName("fungsi")] public string? Fungsi { get; set; }
        [JsonPropertyName("dari")] public string? Dari { get; set; }
    }

    /// <summary>Port RF: net + arah + band + dari + ke + seri.</summary>
    public sealed class Port
    {
        [JsonPropertyName("net")] public string? Net { get; set; }
        [JsonPropertyName("arah")] public string? Arah { get; set; }
        [JsonPropertyName("band")] public List<string>? Band { get; set; }
        [JsonPropertyName("dari")] public string? Dari { get; set; }
        [JsonPropertyName("ke")] public string? Ke { get; set; }
        /// <summary>
        /// Order follows the file, giving the series chain along this port.
        /// </summary>
        [JsonPropertyName("seri")] public List<string>? Seri { get; set; }       // refdes rantai seri
    }

    /// <summary>Jalur IQ data ke/dari baseband: net + arah (TX|RX) + dari + ke.</summary>
    public sealed class Iq
    {
        [JsonPropertyName("net")] public string? Net { get; set; }
        [JsonPropertyName("arah")] public string? Arah { get; set; }
        [JsonPropertyName("dari")] public string? Dari { get; set; }
        [JsonPropertyName("ke")] public string? Ke { get; set; }
    }

    /// <summary>Baseband: ref + terpadu + catatan + jalur daya.</summary>
    public sealed class Baseband
    {
        [JsonPropertyName("ref")] public string? Ref { get; set; }
        /// <summary>
        /// Absent in the file reads as false.
        /// </summary>
        [JsonPropertyName("terpadu")] public bool Terpadu { get; set; }
        [JsonPropertyName("catatan")] public string? Catatan { get; set; }
        [JsonPropertyName("daya")] public List<Daya>? Daya { get; set; }
    }

    /// <summary>Jalur antena: net + ke.</summary>
    public sealed class Antena
    {
        [JsonPropertyName("net")] public string? Net { get; set; }
        /// <summary>Daftar tujuan antena.</summary>
        [JsonPropertyName("ke")] public List<string>? Ke { get; set; }
    }

    /// <summary>Berkas RF tidak punya suntingan: sama dengan <see cref="Urai"/>.</summary>
    public static Isi? Proses(string json) => Urai(json);

    /// <summary>Urai teks berkas; null bila kosong atau gagal urai.</summary>
    public static Isi? Urai(string json)
    {
        // Blank or whitespace-only text returns null without calling the parser.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // Can itself return null when the file content is the JSON literal null.
            return JsonSerializer.Deserialize<Isi>(json, Pilihan);
        }
        catch (Exception)
        {
            // Any parse failure, including a value of the wrong JSON type, is swallowed and
            // reported only as null, so callers cannot tell a bad file from an empty one.
            return null;
        }
    }
}
