using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Peta daya per unit: membaca berkas <c>.pmic.json</c> (pohon PMIC/rail satu papan) dan
/// suntingannya <c>.pmic.edit.json</c>.
/// Bentuk berkas (kunci huruf kecil, nama anggota apa adanya):
/// <c>{ "tipe", "mesin", "bentuk", "setTahap", "baris":[{ "ic","netname","arah","bagian","fungsi",
/// "kelompok","kaki":[],"pin","jenis","blok","nilai","volt":[],"dioda":[],"seri":[],"aktif","dari",
/// "ujung":[],"tab" }], "ic":[{ "ref","part","kelas","jenis","tab","peran","masuk":[],"keluar":[] }],
/// "ui":[{ "jenis","slot","tab","bukti","ic":[],"konektor":[],"daya":[],"kendali":[],"data":[],"jalur":[] }],
/// "rail":[{ "net","nilai","volt","aktif","fungsi","jenis","kelompok","dari","urutan","ke":[],"calon":[],"ruas":[] }],
/// "regulator":[], "luar":{ "baterai":[],"usb":[],"ovp":[] }, "memori":{ "flash":{},"ram":{} },
/// "chipset":{ "vendor","nama" }, "peta":{ "kode" }, "mutu":{ "persen" },
/// "cetakan":{ "sumber","persen","slot":[],"kendali":[] }, "sumber":[{ "jenis","net":[] }] }</c>.
/// Suntingan: <c>{ "baris":[Baris...], "hapus":[{ "ic","netname" }], "rail":[Rail...] }</c>; baris
/// dan rail yang cocok (IC + net, atau net) ditimpa isiannya yang tidak kosong, sisanya ditambah.
/// </summary>
public static class BerkasPmic
{
    private static readonly JsonSerializerOptions Pilihan = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>Akhiran berkas: per unit <c>MERK/TIPE.pmic.json</c>.</summary>
    public const string Akhiran = ".pmic.json";

    /// <summary>Urutan fungsi dalam satu blok pin.</summary>
    public static readonly string[] UrutFungsi =
    {
        "Input", "Output", "Switching node", "Feedback & sense", "Reference", "Enable",
        "Reset & power sequence", "Interrupt & status", "Reference clock", "Control bus", "Data bus", "Ground",
    };

    /// <summary>Urutan jenis keluaran (bentuk 3 ke atas).</summary>
    public static readonly string[] UrutJenis = { "buck", "boost", "ldo", "switch", "gerbang", "langsung" };

    /// <summary>Urutan blok yang dikenal; blok lain menyusul menurut UrutBagian.</summary>
    public static readonly string[] UrutBlok = { "POWER", "ENABLE & CONTROL", "CLOCK", "DATA" };

    /// <summary>Urutan bagian lama (sebelum ada blok).</summary>
    public static readonly string[] UrutBagian = { "CHARGER", "BATTERY", "USB", "SENSE", "GPIO", "DEBUG", "GROUND" };

    /// <summary>Nama lama → nama baru untuk arah dan kelas IC.</summary>
    private static readonly Dictionary<string, string> namaBaru = new(StringComparer.OrdinalIgnoreCase)
    {
        ["input"] = "in", ["masuk"] = "in", ["i"] = "in",
        ["output"] = "out", ["keluar"] = "out", ["o"] = "out",
        ["bidir"] = "bidirectional", ["io"] = "bidirectional", ["inout"] = "bidirectional", ["dua arah"] = "bidirectional",
        ["AP"] = "SoC", ["CPU"] = "SoC", ["Prosesor"] = "SoC", ["Processor"] = "SoC",
        ["PMIC"] = "Main PMIC", ["PMIC Utama"] = "Main PMIC", ["Sub PMIC"] = "Companion PMIC", ["PMIC Pendamping"] = "Companion PMIC",
        ["Charger"] = "Source Power / IF PM", ["IF PMIC"] = "Source Power / IF PM",
        ["OVP"] = "OVP / Load Switch", ["Load Switch"] = "OVP / Load Switch",
        ["eMMC"] = "Flash", ["UFS"] = "Flash", ["DRAM"] = "RAM", ["LPDDR"] = "RAM",
        ["LDO"] = "External Regulator", ["Regulator"] = "External Regulator",
    };

    /// <summary>Nama lama dibawa ke nama baru; nama yang sudah baru kembali apa adanya.</summary>
    public static string Baru(string nama)
    {
        if (string.IsNullOrEmpty(nama)) return nama;
        return namaBaru.TryGetValue(nama.Trim(), out var baru) ? baru : nama;
    }

    /// <summary>Nama-nama lama yang dibawa <see cref="Baru"/> ke nama ini.</summary>
    internal static IEnumerable<string> NamaLama(string baru) =>
        namaBaru.Where(p => p.Value == baru).Select(p => p.Key);

    /// <summary>Satu baris pin: IC + net + arah + bagian/fungsi.</summary>
    public sealed class Baris
    {
        public string? Ic { get; set; }
        public string? Netname { get; set; }
        public string? Arah { get; set; }
        public string? Bagian { get; set; }
        public string? Fungsi { get; set; }
        public string? Kelompok { get; set; }
        public List<string>? Kaki { get; set; }
        public string? Pin { get; set; }
        public string? Jenis { get; set; }
        public string? Blok { get; set; }
        public string? Nilai { get; set; }
        public List<string>? Volt { get; set; }
        public List<string>? Dioda { get; set; }
        /// <summary>Refdes rantai seri dari kaki ke tujuan.</summary>
        public List<string>? Seri { get; set; }
        public string? Aktif { get; set; }
        public string? Dari { get; set; }
        /// <summary>Titik ukur (TP / komponen) di ujung net.</summary>
        public List<string>? Ujung { get; set; }
        /// <summary>"ui" / "rf"; kosong = tab SoC.</summary>
        public string? Tab { get; set; }
    }

    /// <summary>Satu IC pada papan.</summary>
    public sealed class ChipEntry
    {
        public string? Ref { get; set; }
        public string? Part { get; set; }
        public string? Kelas { get; set; }
        public string? Jenis { get; set; }
        public string? Tab { get; set; }
        public string? Peran { get; set; }
        public List<string>? Masuk { get; set; }
        public List<string>? Keluar { get; set; }
    }

    /// <summary>Satu blok antarmuka (modul/konektor) pada peta UI.</summary>
    public sealed class BlockUi
    {
        public string? Jenis { get; set; }
        public string? Slot { get; set; }
        public string? Tab { get; set; }
        public string? Bukti { get; set; }
        public List<string>? Ic { get; set; }
        public List<UiKonektor>? Konektor { get; set; }
        public List<UiDaya>? Daya { get; set; }
        public List<UiSinyal>? Kendali { get; set; }
        public List<UiBus>? Data { get; set; }
        public List<UiJalur>? Jalur { get; set; }
    }

    public sealed class UiKonektor
    {
        public string? Ref { get; set; }
        /// <summary>Jumlah kaki konektor; 0 bila tak diketahui.</summary>
        public int Kaki { get; set; }
    }

    public sealed class UiDaya
    {
        public string? Net { get; set; }
        public string? Dari { get; set; }
        public string? Nilai { get; set; }
    }

    public sealed class UiSinyal
    {
        public string? Net { get; set; }
        public string? Dari { get; set; }
        public string? Fungsi { get; set; }
        public string? Arah { get; set; }
    }

    public sealed class UiBus
    {
        public string? Nama { get; set; }
        public List<string>? Net { get; set; }
        public string? Dari { get; set; }
    }

    /// <summary>Jalur sinyal modul: net + asal + IC tujuan + rantai seri.</summary>
    public sealed class UiJalur
    {
        public string? Net { get; set; }
        public string? Asal { get; set; }
        public string? Ic { get; set; }
        public List<string>? Seri { get; set; }
    }

    /// <summary>Satu rail daya: net + nilai + penghasil + beban.</summary>
    public sealed class Rail
    {
        public string? Net { get; set; }
        public string? Nilai { get; set; }
        public string? Volt { get; set; }
        public string? Aktif { get; set; }
        public string? Fungsi { get; set; }
        public string? Jenis { get; set; }
        public string? Kelompok { get; set; }
        public string? Dari { get; set; }
        /// <summary>Urutan nyala dari datasheet; kosong bila tak diketahui.</summary>
        public double? Urutan { get; set; }
        public List<string>? Ke { get; set; }
        public List<string>? Calon { get; set; }
        /// <summary>Ruas net lain yang tersambung langsung (seri 0 Ω / induktor).</summary>
        public List<string>? Ruas { get; set; }
    }

    public sealed class Regulator
    {
        public string? Ref { get; set; }
        public string? Jenis { get; set; }
        public string? Tipe { get; set; }
        public string? Untuk { get; set; }
        public List<string>? Masuk { get; set; }
        public List<string>? Keluar { get; set; }
        public List<string>? Enable { get; set; }
    }

    /// <summary>Komponen di luar IC: konektor baterai, USB, OVP.</summary>
    public sealed class Luar
    {
        public string? Ref { get; set; }
        public string? Jenis { get; set; }
        public List<string>? JalurVbus { get; set; }
        public List<PadLuar>? Pad { get; set; }
    }

    public sealed class PadLuar
    {
        public string? Net { get; set; }
        public string? Peran { get; set; }
        public List<string>? Kaki { get; set; }
        public string? Arah { get; set; }
    }

    public sealed class DaftarLuar
    {
        public List<Luar>? Baterai { get; set; }
        public List<Luar>? Usb { get; set; }
        public List<Luar>? Ovp { get; set; }
    }

    public sealed class MemoriIc
    {
        public string? Ic { get; set; }
        public string? Nama { get; set; }
        /// <summary>Terisi bila RAM sepaket dengan flash (uMCP/eMCP).</summary>
        public string? Sepaket { get; set; }
    }

    public sealed class Memori
    {
        public MemoriIc? Flash { get; set; }
        public MemoriIc? Ram { get; set; }
    }

    public sealed class Chipset
    {
        public string? Vendor { get; set; }
        public string? Nama { get; set; }
    }

    public sealed class Peta
    {
        public string? Kode { get; set; }
    }

    public sealed class Mutu
    {
        public double? Persen { get; set; }
    }

    /// <summary>Satu ranah daya SoC pada cetakan keluarga.</summary>
    public sealed class CetakanSlot
    {
        public string? Ranah { get; set; }
        /// <summary>"terisi", "bersama" atau "kosong".</summary>
        public string? Status { get; set; }
        public List<string>? Isi { get; set; }
        public List<string>? ContohAcuan { get; set; }
        public List<string>? SumberAcuan { get; set; }
    }

    /// <summary>Makna bersama sekumpulan net kendali.</summary>
    public sealed class CetakanKendali
    {
        public string? Makna { get; set; }
        public List<string>? Isi { get; set; }
    }

    public sealed class Cetakan
    {
        public string? Sumber { get; set; }
        public double? Persen { get; set; }
        public List<CetakanSlot>? Slot { get; set; }
        public List<CetakanKendali>? Kendali { get; set; }
    }

    /// <summary>Sumber daya papan: jenis (USB/BAT) + net-netnya.</summary>
    public sealed class SumberDaya
    {
        public string? Jenis { get; set; }
        public List<string>? Net { get; set; }
    }

    /// <summary>Isi satu berkas .pmic.json.</summary>
    public class BoardDocument
    {
        public string? Tipe { get; set; }
        /// <summary>Mesin penyusun; "lapis…" = peta berlapis.</summary>
        public string? Mesin { get; set; }
        /// <summary>Versi bentuk berkas.</summary>
        public int Bentuk { get; set; }
        public string? SetTahap { get; set; }
        public List<Baris>? Baris { get; set; }
        public List<ChipEntry>? Ic { get; set; }
        public List<BlockUi>? Ui { get; set; }
        public List<Rail>? Rail { get; set; }
        public List<Regulator>? Regulator { get; set; }
        public DaftarLuar? Luar { get; set; }
        public Memori? Memori { get; set; }
        public Chipset? Chipset { get; set; }
        public Peta? Peta { get; set; }
        public Mutu? Mutu { get; set; }
        public Cetakan? Cetakan { get; set; }
        public List<SumberDaya>? Sumber { get; set; }
    }

    /// <summary>Dokumen yang dibaca <see cref="Urai"/>.</summary>
    public sealed class Isi : BoardDocument
    {
    }

    /// <summary>Kunci baris yang dihapus suntingan.</summary>
    public sealed class Hapus
    {
        public string? Ic { get; set; }
        public string? Netname { get; set; }
    }

    /// <summary>Isi satu berkas .pmic.edit.json.</summary>
    public sealed class Sunting
    {
        public List<Baris>? Baris { get; set; }
        public List<Hapus>? Hapus { get; set; }
        public List<Rail>? Rail { get; set; }
    }

    /// <summary>Urai teks berkas; null bila kosong atau gagal urai.</summary>
    public static Isi? Urai(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var isi = JsonSerializer.Deserialize<Isi>(json, Pilihan);
            if (isi == null) return null;
            isi.Baris ??= new List<Baris>();
            isi.Ic ??= new List<ChipEntry>();
            return isi;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Urai teks suntingan; null bila kosong atau gagal urai.</summary>
    public static Sunting? UraiSunting(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<Sunting>(json, Pilihan);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Terapkan suntingan pada dokumen (di tempat). Dokumen atau suntingan null: tak ada yang berubah.</summary>
    public static void Terap(BoardDocument doc, Sunting sunting)
    {
        if (doc == null || sunting == null) return;
        doc.Baris ??= new List<Baris>();
        if (sunting.Hapus != null)
            foreach (var h in sunting.Hapus)
                if (h != null)
                    doc.Baris.RemoveAll(b => b != null && Sama(b.Ic, h.Ic) && Sama(b.Netname, h.Netname));
        if (sunting.Baris != null)
            foreach (var s in sunting.Baris)
            {
                if (s == null) continue;
                var lama = doc.Baris.Find(b => b != null && Sama(b.Ic, s.Ic) && Sama(b.Netname, s.Netname));
                if (lama == null) { doc.Baris.Add(s); continue; }
                Timpa(lama, s);
            }
        if (sunting.Rail != null)
        {
            doc.Rail ??= new List<Rail>();
            foreach (var s in sunting.Rail)
            {
                if (s == null) continue;
                var lama = doc.Rail.Find(r => r != null && Sama(r.Net, s.Net));
                if (lama == null) { doc.Rail.Add(s); continue; }
                Timpa(lama, s);
            }
        }
    }

    /// <summary>Urai berkas lalu terapkan suntingannya; null bila berkas utama tak terurai.</summary>
    public static BoardDocument? Proses(string pmic, string sunting)
    {
        var isi = Urai(pmic);
        if (isi == null) return null;
        Terap(isi, UraiSunting(sunting));
        return isi;
    }

    private static bool Sama(string? a, string? b) => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>Salin isian yang tidak null dari suntingan ke yang lama.</summary>
    private static void Timpa<T>(T lama, T baru)
    {
        foreach (var p in typeof(T).GetProperties())
        {
            var nilai = p.GetValue(baru);
            if (nilai != null && p.CanWrite) p.SetValue(lama, nilai);
        }
    }
}
