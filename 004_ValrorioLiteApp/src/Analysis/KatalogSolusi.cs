using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Valrorio.App.Konten;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Katalog berkas solusi hardware: stage, peran tiap stage, dan pembacaan berkas net.
/// Kategori berkas: DIODA, HARDWARE SOLUTION, RAIL CHECK.
/// </summary>
public static class KatalogSolusi
{
    public const string NamaFolder = "BoardSolutionFiles";
    public const string AwalanKonten = "konten://";

    /// <summary>
    /// Daftar and SemuaPeran hand out this same array, so changes to its elements are seen by later
    /// callers until LupakanDaftar runs.
    /// </summary>
    private static Peran[]? cache;
    /// <summary>
    /// Stage builds this from the role list; LupakanDaftar clears it together with the role cache,
    /// so the next read rebuilds it from the new list.
    /// </summary>
    private static string[]? cacheStage;

    // Buang akhiran "_EDIT" atau "_<angka>" dari nama tipe.
    private static string TanpaAkhiran(string tipe)
    {
        // Only the text after the last underscore is examined. "ABC_EDIT" and "ABC_12" both give
        // "ABC", while "A_B", "_5" (underscore at index 0) and "ABC_" (nothing after it) are
        // returned unchanged.
        int garis = tipe.LastIndexOf('_');
        if (garis <= 0 || garis == tipe.Length - 1) return tipe;
        string akhir = tipe.Substring(garis + 1);
        if (string.Equals(akhir, "EDIT", StringComparison.OrdinalIgnoreCase))
            return tipe.Substring(0, garis).TrimEnd();
        for (int i = 0; i < akhir.Length; i++)
            if (akhir[i] < '0' || akhir[i] > '9') return tipe;
        return tipe.Substring(0, garis).TrimEnd();
    }

    /// <summary>
    /// Builds a location text for display only; nothing is checked on disk or in the content
    /// source.
    /// </summary>
    public static string FolderDiharapkan(string? merek, string? tipe, string? kategori)
        => (merek?.Trim() ?? "") + "/" + (tipe?.Trim() ?? "") + " — BoardSolutionFiles/"
           + (kategori?.Trim() ?? "") + " in the package from the server";

    /// <summary>
    /// The list comes from SumberKonten and is looked up by the category alone.
    /// </summary>
    public static IList<string> Berkas(string? merek, string? tipe, string? kategori)
        => SumberKonten.BerkasSolusi(kategori);

    public static string Jalur(string? merek, string? tipe, string? kategori, string? nama)
        => AwalanKonten + (kategori?.Trim() ?? "") + "/" + (nama?.Trim() ?? "");

    public static bool Ada(string? jalur)
    {
        if (string.IsNullOrEmpty(jalur)) return false;
        // The text after the prefix is split at its first slash into category and file name. No
        // slash or an empty category gives false; otherwise the entry exists when SumberKonten
        // returns lines for it.
        if (jalur.StartsWith(AwalanKonten, StringComparison.Ordinal))
        {
            string sisa = jalur.Substring(AwalanKonten.Length);
            int garis = sisa.IndexOf('/');
            if (garis <= 0) return false;
            return SumberKonten.BarisSolusi(sisa.Substring(0, garis), sisa.Substring(garis + 1)) != null;
        }
        // Any other string is treated as a file path, and an exception from File.Exists counts as
        // not found.
        try { return File.Exists(jalur); }
        catch { return false; }
    }

    public static IList<BarisNet> Baca(string? jalur, bool kolomKomponen = false)
        => Baca(jalur, kolomKomponen, out _);

    /// Baca baris "NET,KOLOM" (pemisah tab, koma, atau titik koma). Baris kosong dan komentar dilewati, net ganda diambil sekali.
    public static IList<BarisNet> Baca(string? jalur, bool kolomKomponen, out bool ada)
    {
        // ada stays false whenever the source cannot be opened, which lets a caller tell a missing
        // file from an empty one.
        ada = false;
        var hasil = new List<BarisNet>();
        if (string.IsNullOrEmpty(jalur)) return hasil;

        string[]? baris;
        if (jalur.StartsWith(AwalanKonten, StringComparison.Ordinal))
        {
            string sisa = jalur.Substring(AwalanKonten.Length);
            int garis = sisa.IndexOf('/');
            if (garis <= 0) return hasil;
            baris = SumberKonten.BarisSolusi(sisa.Substring(0, garis), sisa.Substring(garis + 1));
            if (baris == null) return hasil;
        }
        else
        {
            try
            {
                if (!File.Exists(jalur)) return hasil;
                baris = File.ReadAllLines(jalur);
            }
            catch { return hasil; }
        }

        // From here on ada is true, even if every line is later skipped.
        ada = true;
        // The duplicate check is ordinal and case-sensitive: the first occurrence of a net keeps
        // its column, and VBAT and vbat are both kept.
        var sudah = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < baris.Length; i++)
        {
            string isi = baris[i].Trim();
            if (isi.Length == 0 || isi[0] == '#' || isi.StartsWith("//", StringComparison.Ordinal)) continue;
            string net = isi;
            string kolom = "";
            // Only the second field is kept, so "VBAT, D1; extra" gives net VBAT and column D1. A
            // separator at index 0 does not split the line, so ",X" becomes a net named ",X" with
            // an empty column.
            int pisah = isi.IndexOfAny(PemisahKolom);
            if (pisah > 0)
            {
                net = isi.Substring(0, pisah).Trim();
                kolom = isi.Substring(pisah + 1).Trim();
                int pisahLagi = kolom.IndexOfAny(PemisahKolom);
                if (pisahLagi >= 0) kolom = kolom.Substring(0, pisahLagi).Trim();
            }
            if (net.Length == 0 || !sudah.Add(net)) continue;
            var item = new BarisNet { Nama = net };
            // The caller's flag decides whether the one column is stored as the component or as
            // the diode value.
            if (kolomKomponen) item.Komponen = kolom;
            else item.Dioda = kolom;
            hasil.Add(item);
        }
        return hasil;
    }

    public static Peran[] Daftar()
    {
        // The file-defined roles are used when AturanBerkas.Peran returns non-null, otherwise the
        // built-in table; either result is cached until LupakanDaftar.
        if (cache != null) return cache;
        Peran[]? dariBerkas = AturanBerkas.Peran();
        cache = dariBerkas ?? Bawaan();
        return cache;
    }

    // Hapus cache daftar peran dan stage.
    public static void LupakanDaftar() { cache = null; cacheStage = null; }

    private static Peran[] Bawaan()
    {
        var daftar = new List<Peran>();
        // Numbers restart at 1 for each stage, so Cari("Charger", 2) finds USB D+ D-. The call
        // order below is also the order Stage reports.
        void Tambah(string stage, params string[] nama)
        {
            for (int i = 0; i < nama.Length; i++)
                daftar.Add(new Peran { Stage = stage, Nomor = i + 1, Nama = nama[i] });
        }
        Tambah("Battery",
            "Battery input", "System rail after BATFET", "Battery ID",
            "Battery temp", "Backup battery - RTC");
        Tambah("Charger",
            "VBUS - OVP", "USB D+ D-", "USB CC - Accessory", "Current sense");
        Tambah("Reset & Power Sequence",
            "Power button", "Power hold to PMIC", "PMIC reset to SoC",
            "PMIC bus", "Crystal - clock");
        Tambah("SoC Rail",
            "Buck switching node", "SoC core rail", "DRAM rail",
            "IO 1.8V rail", "Storage rail");
        Tambah("Display", "Display - DDI", "Backlight - AMOLED", "TouchScreen");
        Tambah("Audio",
            "Audio codec", "Audio amplifier", "Speaker Bottom",
            "Speaker Top", "Earpiece", "Headset");
        Tambah("Camera",
            "Rear Main", "Rear Wide", "Rear Tele",
            "Front", "IR - Depth", "Macro");
        Tambah("Modul",
            "Vibrator - haptic", "Fingerprint", "NFC", "Sensors", "SD card");
        Tambah("RF",
            "FEM & PA", "SIM", "WiFi - BT",
            "RFFE bus", "RF processor", "Modem - baseband");
        return daftar.ToArray();
    }

    ///  Urutan stage, diambil dari daftar peran sesuai urutan kemunculannya.
    public static string[] Stage
    {
        get
        {
            // Stages appear in the order of their first role. This dedupe is ordinal and
            // case-sensitive, while PeranDi and UrutStage compare stage names ignoring case.
            if (cacheStage != null) return cacheStage;
            Peran[] peranNya = Daftar();
            var urut = new List<string>();
            for (int i = 0; i < peranNya.Length; i++)
                if (!urut.Contains(peranNya[i].Stage)) urut.Add(peranNya[i].Stage);
            cacheStage = urut.ToArray();
            return cacheStage;
        }
    }

    public static int JumlahStage => Stage.Length;
    public static int JumlahPeran => Daftar().Length;

    ///  Semua peran dari semua stage.
    public static Peran[] SemuaPeran() => Daftar();

    /// Peran dari satu stage.
    public static IList<Peran> PeranDi(string? stage)
    {
        var hasil = new List<Peran>();
        // A null or empty stage gives an empty list, not every role.
        if (string.IsNullOrEmpty(stage)) return hasil;
        Peran[] semua = Daftar();
        for (int i = 0; i < semua.Length; i++)
            if (string.Equals(semua[i].Stage, stage, StringComparison.OrdinalIgnoreCase))
                hasil.Add(semua[i]);
        return hasil;
    }

    ///  Kategori berkas solusi.
    public static readonly string[] Kategori =
    {
        "DIODA", "HARDWARE SOLUTION", "RAIL CHECK"
    };

    private static readonly char[] PemisahKolom = { '\t', ',', ';' };
    private static readonly string[] StageModul = new string[0];
    private static readonly int[] NomorModul = new int[0];

    ///  Nama berkas peran: nomor 2 digit + spasi + nama, contoh "01 Battery input".
    public static string NamaBerkas(Peran? p)
        => p == null ? "" : p.Nomor.ToString("00", CultureInfo.InvariantCulture) + " " + p.Nama;

    /// Nama peran tanpa nomor di depan. "01 Battery input" jadi "Battery input"; tanpa pemisah setelah nomor, atau tanpa nama sesudahnya, tetap utuh.
    public static string TanpaNomor(string? nama)
    {
        if (string.IsNullOrEmpty(nama)) return "";
        int i = 0;
        while (i < nama.Length && char.IsDigit(nama[i])) i++;
        if (i == 0) return nama;
        int j = i;
        // lewati pemisah antara nomor dan nama, spasi atau titik atau tanda hubung atau garis bawah
        while (j < nama.Length && (nama[j] == ' ' || nama[j] == '.' || nama[j] == '-' || nama[j] == '_')) j++;
        // Several separators are skipped together, so "03 - Battery ID" gives "Battery ID".
        if (j == i || j >= nama.Length) return nama;
        return nama.Substring(j);
    }

    public static Peran? Cari(string? stage, int nomor)
    {
        Peran[] semua = Daftar();
        for (int i = 0; i < semua.Length; i++)
            if (semua[i].Nomor == nomor &&
                string.Equals(semua[i].Stage, stage, StringComparison.OrdinalIgnoreCase))
                return semua[i];
        return null;
    }

    // Kenali peran dari nama berkasnya.
    public static Peran? PeranBerkas(string? namaBerkas)
    {
        if (string.IsNullOrEmpty(namaBerkas)) return null;
        string nama = namaBerkas.Trim();
        // Each role's formatted file name is compared ignoring case. "01 battery input" finds
        // Battery role 1, but "1 Battery input" or "Battery input" find nothing.
        Peran[] semua = Daftar();
        for (int i = 0; i < semua.Length; i++)
            if (string.Equals(NamaBerkas(semua[i]), nama, StringComparison.OrdinalIgnoreCase))
                return semua[i];
        return null;
    }

    /// Urutan stage. -1 kalau tak dikenal.
    public static int UrutStage(string? stage)
    {
        // Gives the index in Stage; with the built-in table Battery is 0 and RF is 8.
        string[] urut = Stage;
        for (int i = 0; i < urut.Length; i++)
            if (string.Equals(urut[i], stage, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    /// Semua peran, ditandai apakah berkasnya ada di kategori RAIL CHECK.
    public static IList<ItemRail> DaftarRail(string? merek, string? tipe)
    {
        // Kategori[2] is RAIL CHECK. File names are matched against NamaBerkas ignoring case, so
        // each role appears once, in list order, and is marked present when a file such as "01
        // Battery input" exists.
        var ada = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        IList<string> berkas = Berkas(merek, tipe, Kategori[2]);
        for (int i = 0; i < berkas.Count; i++)
            ada.Add(berkas[i]);
        Peran[] semua = Daftar();
        var hasil = new List<ItemRail>(semua.Length);
        for (int i = 0; i < semua.Length; i++)
        {
            var item = new ItemRail
            {
                Stage = semua[i].Stage,
                Nomor = semua[i].Nomor,
                Nama = NamaBerkas(semua[i])
            };
            item.Ada = ada.Contains(item.Nama);
            hasil.Add(item);
        }
        return hasil;
    }

    public static List<string> ModulDari(string? merek, string? tipe, string? namaBerkas)
    {
        var hasil = new List<string>();
        if (string.IsNullOrEmpty(namaBerkas)) return hasil;
        string nama = namaBerkas.Trim();
        // StageModul and NomorModul are read as parallel arrays: entry m starts at role number
        // NomorModul[m] in stage StageModul[m]. The role named by namaBerkas selects a matching
        // entry; when none matches, the result is empty.
        int modul = -1;
        Peran[] semua = Daftar();
        for (int i = 0; i < semua.Length && modul < 0; i++)
        {
            if (!string.Equals(NamaBerkas(semua[i]), nama, StringComparison.OrdinalIgnoreCase)) continue;
            for (int m = 0; m < StageModul.Length; m++)
                if (semua[i].Nomor == NomorModul[m] &&
                    string.Equals(semua[i].Stage, StageModul[m], StringComparison.OrdinalIgnoreCase))
                    modul = m;
        }
        if (modul < 0) return hasil;

        var ada = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        IList<string> berkas = Berkas(merek, tipe, Kategori[2]);
        for (int i = 0; i < berkas.Count; i++)
            ada.Add(berkas[i]);
        // Collects each role of that stage, from the start number onward, whose file exists in
        // RAIL CHECK, in role list order.
        for (int i = 0; i < semua.Length; i++)
        {
            if (semua[i].Nomor >= NomorModul[modul] &&
                string.Equals(semua[i].Stage, StageModul[modul], StringComparison.OrdinalIgnoreCase))
            {
                string namaPeran = NamaBerkas(semua[i]);
                if (ada.Contains(namaPeran)) hasil.Add(namaPeran);
            }
        }
        return hasil;
    }

    public static bool TanpaNamaNet(string merek, string tipe)
    {
        Manifest? katalog = SumberKonten.Katalog;
        if (katalog is null) return false;
        // The type is tried as given, then with a trailing _EDIT or _digits removed, so ABC_2 can
        // match catalog data for ABC.
        return katalog.TanpaNamaNet(merek, tipe) || katalog.TanpaNamaNet(merek, TanpaAkhiran(tipe));
    }

    public static int PersenNamaNet(string merek, string tipe)
    {
        Manifest? katalog = SumberKonten.Katalog;
        // -1 means there is no catalog. A negative result for the exact type leads to a second
        // lookup on the type with its suffix removed.
        if (katalog is null) return -1;
        int persen = katalog.PersenNamaNet(merek, tipe);
        if (persen < 0) return katalog.PersenNamaNet(merek, TanpaAkhiran(tipe));
        return persen;
    }

    ///  Satu peran di daftar rail: apakah berkasnya ada.
    public sealed class ItemRail
    {
        public string Stage;
        public int Nomor;
        public string Nama;       // nama berkas peran
        public bool Ada;
    }

    public sealed class Peran
    {
        public string Stage;
        public int Nomor;
        public string Nama;
        public int Urut;
        public int AmbangRel;
        public string Rantai = "";
    }
}
