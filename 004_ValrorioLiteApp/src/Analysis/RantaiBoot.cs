/*
 * Builds a fixed five-stage boot chain once, on first use, and looks up its stations by id. Each
 * stage holds named groups of stations, and each station points either to a rail-map entry or to a
 * boot-ladder step. Semua caches the stage array, and Untuk builds an id index over the same
 * stages, both under one shared lock. ChainBuilder keeps state between calls: each station goes
 * into the latest group of the latest stage, so calls must run stage, then group, then stations.
 */
using Valrorio.Core;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Rantai boot — 5 tahap dari daya masuk sampai Android jalan:
/// <c>Power In → Power-ON → PMIC JALAN → SoC HIDUP → BOOT/eMMC</c>.
///
/// Tiap tahap punya kelompok. Isinya dua jenis stasiun: STASIUN PERAN (titik rail dari peta rail)
/// dan STASIUN TANGGA (anak tangga boot, mis. Preloader).
/// </summary>
public static class RantaiBoot
{
    private static TahapRantai[]? semua;
    private static Dictionary<string, StasiunRantai>? indeks;
    private static readonly object kunci = new();

    public static TahapRantai[] Semua()
    {
        // The fast path reads the cached array without taking the lock; once the array is
        // published it is never replaced.
        if (semua is { } ada) return ada;
        lock (kunci) return SemuaLock();
    }

    private static TahapRantai[] SemuaLock()
    {
        // This recheck under the lock stops two threads that both missed the fast path from
        // building the chain twice. Callers must already hold kunci.
        if (semua is not null) return semua;
        var b = new ChainBuilder();

        // ---------------- TAHAP 1 · POWER IN ----------------
        b.AddStage(1, "POWER IN");
        b.AddGroup("CHARGING");
        // The order of these calls sets both the display order and the running station numbers, so
        // reordering them renumbers every later station.
        b.AddRailStation(JudulCharger, 1, "CHARGER");
        b.AddRailStation(JudulCharger, 3, "CHARGER");

        b.AddGroup("BATTERY & GAUGE");
        b.AddRailStation(JudulBaterai, 1, "CHARGER");
        b.AddRailStation(JudulBaterai, 3, "CHARGER");
        b.AddRailStation(JudulBaterai, 2, "CHARGER");
        b.AddRailStation(JudulCharger, 4, "CHARGER");
        b.AddRailStation(JudulBaterai, 4, "CHARGER");

        // ---------------- TAHAP 2 · POWER-ON ----------------
        b.AddStage(2, "POWER-ON");
        b.AddGroup("POWER-ON");
        b.AddRailStation(JudulBaterai, 5, "PMIC");
        b.AddRailStation(JudulReset, 1, "LUAR");
        b.AddRailStation(JudulReset, 5, "LUAR");
        b.AddRailStation(JudulReset, 3, "PMIC");
        b.AddRailStation(JudulReset, 2, "SoC");
        b.AddRailStation(JudulReset, 4, "SoC");

        // ---------------- TAHAP 3 · PMIC JALAN ----------------
        b.AddStage(3, "PMIC JALAN");
        b.AddGroup("PMIC JALAN");
        b.AddRailStation(JudulRail, 1, "PMIC");

        // ---------------- TAHAP 4 · SoC HIDUP ----------------
        b.AddStage(4, Bahasa.Translate("SoC HIDUP"));
        b.AddGroup(Bahasa.Translate("SoC HIDUP"));
        b.AddRailStation(JudulRail, 2, "SoC");
        b.AddRailStation(JudulRail, 4, "PMIC");

        // ---------------- TAHAP 5 · BOOT/eMMC ----------------
        b.AddStage(5, "BOOT / eMMC");
        b.AddGroup("STORAGE");
        b.AddRailStation(JudulCharger, 2, "LUAR");
        b.AddRailStation(JudulRail, 3, "DRAM");
        b.AddRailStation(JudulRail, 5, "STORAGE");

        b.AddGroup("TANGGA BOOT");
        b.AddLadderStation(AnakTangga.BromEdl);
        b.AddLadderStation(AnakTangga.Preloader);
        b.AddLadderStation(AnakTangga.Bootloader);
        b.AddLadderStation(AnakTangga.Sistem);
        b.AddLadderStation(AnakTangga.Android);

        semua = b.Build();
        return semua;
    }

    public static StasiunRantai? Untuk(string? id)
    {
        // A null or empty id returns null without building anything.
        if (string.IsNullOrEmpty(id)) return null;
        var ix = indeks;
        if (ix is null)
        {
            lock (kunci)
            {
                ix = indeks;
                if (ix is null)
                {
                    var baru = new Dictionary<string, StasiunRantai>(StringComparer.Ordinal);
                    // SemuaLock is called directly because this code already holds kunci, so the
                    // stage array and the index are built in one critical section.
                    foreach (var tahap in SemuaLock())
                        foreach (var kel in tahap.Kelompok)
                            foreach (var s in kel.Isi)
                                baru[s.Id] = s;
                    indeks = baru;
                    ix = baru;
                }
            }
        }
        return ix.TryGetValue(id, out var ketemu) ? ketemu : null;
    }

    /// <summary>
    /// The enum's integer value is formatted with the invariant culture, so an enum value of 2
    /// always gives "tangga-2".
    /// </summary>
    public static string IdTangga(AnakTangga a) => "tangga-" + ((int)a).ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Ladder ids are recognised only by their ordinal "tangga-" prefix; null or empty ids give
    /// false.
    /// </summary>
    public static bool AdalahTangga(string? id) => !string.IsNullOrEmpty(id) && id.StartsWith("tangga-", StringComparison.Ordinal);

    /// <summary>Nama rumah baterai (tahap 1 &amp; 2).</summary>
    private const string JudulBaterai = "Battery";
    /// <summary>Nama rumah charger (tahap 1 &amp; 5).</summary>
    private const string JudulCharger = "Charger";
    /// <summary>Nama rumah reset &amp; power sequence (tahap 2).</summary>
    private const string JudulReset = "Reset & Power Sequence";
    /// <summary>Nama rumah SoC di rail (tahap 3 sampai 5).</summary>
    private const string JudulRail = "SoC Rail";

    private sealed class ChainBuilder
    {
        private readonly List<TahapRantai> daftar = new();
        private TahapRantai? tahapAktif;
        private KelompokRantai? kelompokAktif;
        /// <summary>
        /// A running counter shared across all stages, so station numbers start at 1 and keep
        /// counting across every stage and group.
        /// </summary>
        private int nomor;
        public void AddStage(int ukuran, string judul) { tahapAktif = new TahapRantai { Nomor = ukuran, Judul = judul }; kelompokAktif = null; daftar.Add(tahapAktif); }
        public void AddGroup(string judul) { kelompokAktif = new KelompokRantai { Judul = judul }; tahapAktif!.Kelompok.Add(kelompokAktif); }
        public void AddRailStation(string namaRumah, int ukuran, string rumah)
        {
            string idRail = RailPeta.IdRail(namaRumah, ukuran);
            // A rail id with no map entry is skipped before the counter advances, so missing
            // entries leave no gap in the numbering.
            ItemPeta? it = RailPeta.Untuk(idRail); if (it is null) return;
            kelompokAktif!.Isi.Add(new StasiunRantai { Nomor = ++nomor, Jenis = JenisStasiun.Peran, Id = idRail, Label = it.Pendek, Rumah = rumah, Peran = it });
        }
        public void AddLadderStation(AnakTangga a)
        {
            ButirTangga b = TanggaBoot.Butir(a);
            // Ladder stations get an empty Rumah and keep the ladder step in Tangga instead of a
            // rail-map entry in Peran.
            kelompokAktif!.Isi.Add(new StasiunRantai { Nomor = ++nomor, Jenis = JenisStasiun.Tangga, Id = RantaiBoot.IdTangga(a), Label = b.Label, Rumah = "", Tangga = a });
        }
        public TahapRantai[] Build() => daftar.ToArray();
    }
}
