/*
 * Holds a fixed table of text records, one per lowercase string id, and hands them out by id.
 * Build runs once, when the class is first used: it calls Add for each id with four strings, each
 * taken from a Bahasa.Translate call, and the filled Dictionary is stored in entries. Nothing in
 * the class writes to the table after that. Untuk normalises a caller's id and returns the stored
 * Ilmu or null, while Jumlah and Id report the table's size and its keys. Records are shared
 * objects, so every Untuk call with the same id returns the same instance.
 */
using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// The class is static, so there is one table for the whole program. Its state is the entries field
/// alone. That field is private, so outside this class the table can only be reached through Untuk,
/// Jumlah and Id.
/// </summary>
public static class PeranIlmu
{
    /// <summary>
    /// One record per id with four texts, filled in the order Add receives them: Description first,
    /// then Fungsi, Khas and Gagal. The fields are public and writable, and Untuk hands out the
    /// stored instance itself rather than a copy. A write through any returned object therefore
    /// changes what every later lookup of that id returns.
    /// </summary>
    public sealed class Ilmu
    {
        /// <summary>
        /// Each field starts as an empty string. An Ilmu built outside Build with some fields left
        /// unset reads "" for those fields, never null. Inside Build, Add always sets all four
        /// fields.
        /// </summary>
        public string Description = "";
        public string Fungsi = "";
        public string Khas = "";
        public string Gagal = "";
    }

    /// <summary>
    /// Returns the record for an id, or null when there is none. The input is first rejected if it
    /// is null or empty, then trimmed and lowercased, then looked up with the ordinal comparer. For
    /// example, " Pmu_XO " becomes "pmu_xo" and finds the pmu_xo entry. "pmu-xo" is returned as
    /// null, because every key uses underscores and no other characters are normalised. Callers
    /// must handle the null result; the method never throws for an unknown id.
    /// </summary>
    public static Ilmu? Untuk(string? id)
    {
        // This check runs before Trim, which would throw on a null id. An id made only of spaces
        // passes this check, trims to "" and misses in the lookup, so "   " also ends as null,
        // just by a later route.
        if (string.IsNullOrEmpty(id)) return null;
        return entries.TryGetValue(id.Trim().ToLowerInvariant(), out var v) ? v : null;
    }

    /// <summary>
    /// Counts distinct keys, not Add calls. The two agree at 76 because Build adds 76 ids and none
    /// repeats. If an id were repeated, Add would overwrite the earlier record, and this count
    /// would drop while the number of calls stayed the same.
    /// </summary>
    public static int Jumlah => entries.Count;
    /// <summary>
    /// Keys is a live view over the same dictionary, not a snapshot. Since nothing writes to the
    /// table after Build, the view stays fixed. The ids come out exactly as stored, lowercase with
    /// underscores, so passing any of them back to Untuk finds its record. Dictionary does not
    /// promise an enumeration order, so a caller that needs a particular order has to impose it
    /// itself.
    /// </summary>
    public static IEnumerable<string> Id => entries.Keys;

    /// <summary>
    /// Uses indexer assignment rather than Dictionary.Add, so a repeated id replaces the earlier
    /// record silently instead of throwing. The parameter apa goes into Description. All four text
    /// parameters are plain strings matched by position, so two swapped arguments still compile and
    /// end up in the wrong fields.
    /// </summary>
    private static void Add(Dictionary<string, Ilmu> d, string id, string apa, string fungsi, string khas, string gagal)
        => d[id] = new Ilmu { Description = apa, Fungsi = fungsi, Khas = khas, Gagal = gagal };

    /// <summary>
    /// Initialised by calling Build once, during type initialization, before any use of Untuk,
    /// Jumlah or Id can complete. This is the only static field, so no other initializer can run
    /// first and see it unset. If Build throws, for example from a Bahasa.Translate call, the type
    /// fails to initialise and every later access to the class throws TypeInitializationException.
    /// Because the Translate results are captured here, later lookups return the stored strings
    /// without calling Translate again.
    /// </summary>
    private static readonly Dictionary<string, Ilmu> entries = Build();

    /// <summary>
    /// Fills a new map with a fixed sequence of Add calls and returns it. Each entry makes four
    /// Bahasa.Translate calls, so the 76 entries cost 304 calls, all paid on first use of the
    /// class. The order of the calls only matters when an id repeats, in which case the last call
    /// wins.
    /// </summary>
    private static Dictionary<string, Ilmu> Build()
    {
        // The ordinal comparer matches exact characters with no case folding or trimming. Every
        // key added below therefore has to be lowercase with no surrounding spaces already, or
        // Untuk can never reach it. For example, a key stored as "Pmu_XO" would be missed by
        // Untuk("Pmu_XO"), because the query is lowercased to "pmu_xo" before the lookup.
        var map = new Dictionary<string, Ilmu>(StringComparer.Ordinal);
        // Begins the ifpm_ ids, which run without a break to ifpm_wdt: 16 keys in alphabetical
        // order. That order is only a source convention; lookup does not depend on it. In this
        // entry each text sits on its own line, but it is argument position, not line layout, that
        // decides which field a text fills.
        Add(map, "ifpm_batfet",
            Bahasa.Translate("Sakelar daya di dalam IC pengisi daya yang menghubungkan VBAT ke rel sistem — lazim disebut BATFET. Bentuknya MOSFET, bukan sekring."),
            Bahasa.Translate("Menyambung dan memutus baterai dari seluruh papan. Ia juga yang membuat mode simpan (ship mode) mungkin: baterai tetap terpasang, tetapi papan benar-benar terputus sampai charger dicolok."),
            Bahasa.Translate("Tersambung, ia hampir tanpa hambatan — SYS mengikuti VBAT nyaris satu banding satu, dan selisih beberapa puluh milivolt saja saat berbeban."),
            Bahasa.Translate("Kalau ia terbuka, VBAT ADA tetapi SYS mati — dan papannya tampak persis seperti papan tanpa baterai walaupun baterainya penuh. Ini kekeliruan diagnosis yang mahal: orang mengejar PMIC padahal dayanya belum sampai ke sana."));
        // Compact entries like this one put two Translate calls on one line. The fields still come
        // in order, description then Fungsi, Khas and Gagal, so the second call on the second line
        // fills Khas and the last call fills Gagal.
        Add(map, "ifpm_buck", Bahasa.Translate("Regulator buck di dalam charger IC yang menurunkan VBUS jadi tegangan pengisian baterai."),
            Bahasa.Translate("Mengubah 5 V/9 V charger menjadi arus/tegangan yang aman untuk sel — inti kerja pengisian."), Bahasa.Translate("Saat mengecas induktornya switching dan VSYS terbentuk. Cek induktor & kapasitor keluaran."),
            Bahasa.Translate("Kalau short/mati: tidak mengecas, atau menyeret rel saat charger dicolok."));
        // The ratios and voltages inside these texts, such as "VIN/2" or "5 V/9 V", are prose
        // only. Nothing in this class parses or computes with them, so editing them changes only
        // what callers display.
        Add(map, "ifpm_charge_pump", Bahasa.Translate("Charge pump ÷2 — konverter kapasitif untuk pengisian cepat arus besar dengan rugi rendah."),
            Bahasa.Translate("Menggandakan efisiensi fase CC: VOUT ≈ VIN/2 dengan arus dua kali lipat."), Bahasa.Translate("Aktif hanya saat fast-charge arus besar. Cek IC & flying cap-nya."),
            Bahasa.Translate("Kalau rusak: pengisian jadi lambat (jatuh ke buck biasa) atau panas berlebih."));
        Add(map, "ifpm_deteksi_charger", Bahasa.Translate("Deteksi jenis charger lewat garis data D+/D− (BC1.2) di dalam charger IC."),
            Bahasa.Translate("Mengenali charger (SDP/DCP/CDP) untuk memutuskan berapa arus boleh ditarik."), Bahasa.Translate("Charger dikenali → izin arus sesuai. Cek kontinuitas D+/D− ke IC."),
            Bahasa.Translate("Kalau gagal: HP mengecas sangat lambat (jatuh ke arus aman minimum) atau tak mengenali charger."));
        Add(map, "ifpm_deteksi_kabel", Bahasa.Translate("Deteksi kabel/orientasi USB-C lewat pin CC dan resistor Rd 5,1 kΩ."),
            Bahasa.Translate("Mengenali kabel terpasang, arah colokan, dan negosiasi daya (PD)."), Bahasa.Translate("CC menunjukkan Rd benar; kabel & orientasi dikenali. Cek jalur CC & resistornya."),
            Bahasa.Translate("Kalau rusak: HP tak merespons saat dicolok, atau PD gagal (mengecas lambat)."));
        // The arrow in "VBUS→PMID" is a non-ASCII character inside a string literal. It is passed
        // to Translate and stored unchanged like any other text; keys, by contrast, contain only
        // ASCII letters and underscores.
        Add(map, "ifpm_fet_in", Bahasa.Translate("FET input (RBFET) — sakelar/penyearah di gerbang masuk charger IC dari VBUS ke PMID."),
            Bahasa.Translate("Meloloskan arus charger masuk dan memblokir arus balik dari baterai ke port."), Bahasa.Translate("Diode-mode VBUS→PMID menunjukkan drop wajar, bukan short. Terbuka = tak ada arus masuk."),
            Bahasa.Translate("Kalau rusak: pengisian gagal walau charger & baterai sehat."));
        // This Gagal text labels the part Golongan B. The same label appears in the pmu_rtc,
        // pmu_bus_spmi, perif_flash, perif_dsp_cell and perif_sim texts. The class only stores
        // these sentences; no code here reads or acts on the label, and nothing keeps the wording
        // consistent across the six entries.
        Add(map, "ifpm_gauge", Bahasa.Translate("Cip penghitung sisa daya baterai — fuel gauge. Ia mengukur arus masuk-keluar baterai dan menaksir persentase."),
            Bahasa.Translate("Memberi tahu sistem berapa persen baterai tersisa. Ia tidak ikut menyalakan apa pun."), Bahasa.Translate("Berbicara ke SoC lewat bus data serial, jadi kerjanya tidak terlihat dari terminal baterai sama sekali."),
            Bahasa.Translate("Gauge rusak memberi persentase yang melompat atau ponsel yang mati di 30%. Ia TIDAK menyebabkan mati total — dan itu sebabnya ia golongan B: digambar, tetapi tidak pernah dituduh oleh alat ini."));
        Add(map, "ifpm_ilim", Bahasa.Translate("Pembatas arus input (input current limit) — loop yang menahan arus tarikan dari charger."),
            Bahasa.Translate("Menjaga VBUS tidak collapse saat dibebani, sesuai kemampuan charger yang terdeteksi."), Bahasa.Translate("Perilaku loop, bukan komponen tunggal: arus dibatasi, VBUS tetap tegak."),
            Bahasa.Translate("Kalau salah setel: VBUS drop/HP restart saat mulai mengecas."));
        // The kendali entry and the charge-related ifpm_ entries around it are separate records
        // even where their texts overlap. Untuk returns exactly one record per id and never merges
        // or falls back between related ids.
        Add(map, "ifpm_kendali", Bahasa.Translate("Bagian pengatur pengisian daya di dalam IC pengisi daya: pembatas arus, pengatur tegangan akhir, dan pemutus saat penuh."),
            Bahasa.Translate("Mengubah daya USB menjadi arus pengisian yang aman untuk sel. Ia juga yang memberi daya ke rel sistem saat baterai kosong sama sekali."),
            Bahasa.Translate("Bekerja hanya ketika charger tersambung. Pada rekaman VALRORIO yang memakai catu daya sendiri, bagian ini praktis diam."),
            Bahasa.Translate("Kerusakan di sini memberi keluhan PENGISIAN — tidak mengisi, mengisi lambat, panas berlebihan — bukan keluhan mati total. Periksa bagian ini hanya bila keluhannya memang tentang pengisian."));
        Add(map, "ifpm_otg", Bahasa.Translate("Boost OTG — membalik arah, menaikkan VBAT jadi VBUS 5 V untuk memberi daya perangkat luar."),
            Bahasa.Translate("Membuat ponsel jadi sumber daya (host USB): flashdisk, mouse, dsb."), Bahasa.Translate("Aktif hanya saat mode OTG. Keluar 5 V di VBUS. Cek boost & kemungkinan short."),
            Bahasa.Translate("Kalau rusak: OTG tak berfungsi; kalau short bisa menyeret rel saat diaktifkan."));
        Add(map, "ifpm_ovp", Bahasa.Translate("Gerbang proteksi over-voltage di dekat konektor USB — memutus VBUS bila tegangan masuk melebihi batas aman."),
            Bahasa.Translate("Melindungi seluruh jalur pengisian dari charger abal-abal atau lonjakan; ia pintu pertama yang dilewati arus charger."),
            Bahasa.Translate("Saat normal VBUS lolos apa adanya; saat tegangan berlebih ia memblokir. Sering hangus/short setelah dicolok charger salah."),
            Bahasa.Translate("Kalau short: VBUS tak pernah sampai ke charger IC, HP tidak mengecas walau charger sehat."));
        // ifpm_rel_bat and ifpm_rel_sys are deliberately separate keys. The Gagal text of the
        // second says both give the same symptom and differ only in which side of the battery
        // switch the short lies on. Merging them into one id would leave one of the two lookups
        // returning null.
        Add(map, "ifpm_rel_bat", Bahasa.Translate("Rel tegangan mentah dari terminal baterai — VBAT. Ia jalur paling tebal di papan, dan hampir seluruh isi ponsel akhirnya minum dari sini."),
            Bahasa.Translate("Membawa daya baterai ke sakelar baterai lalu ke rel sistem. Sebelum ini ada, TIDAK ADA satu pun bagian ponsel yang bisa hidup — termasuk bagian yang tugasnya menghidupkan bagian lain."),
            Bahasa.Translate("Sel Li-ion tunggal: sekitar 3,0 V kosong sampai 4,35–4,45 V penuh. Pada mode diode papan mati, VBAT ke GND memberi bacaan yang tidak nol karena kapasitor pemerata di sepanjang rel; NOL berarti ada jalan pintas ke ground."),
            Bahasa.Translate("Korslet di rel ini menghentikan segalanya di titik itu juga — alat melihat arus menabrak plafon sejak milidetik pertama dan tidak pernah turun. Ini pola P2, dan yang paling sering menyebabkannya kapasitor pemerata yang tembus, bukan IC."));
        Add(map, "ifpm_rel_sys", Bahasa.Translate("Rel sistem — pada skema banyak papan tertulis SYS atau PPRIMARY_SYSTEM_SUPPLY. Ia keluaran dari sakelar baterai, dan titik temu daya dari baterai dengan daya dari USB."),
            Bahasa.Translate("Menjadi SATU sumber untuk seluruh papan, dari mana pun dayanya datang. Karena itulah ponsel bisa hidup tanpa baterai kalau charger-nya kuat: yang dibutuhkan bagian lain bukan baterai, melainkan rel ini."),
            Bahasa.Translate("Mengikuti VBAT saat memakai baterai; sekitar 4,2–4,4 V saat memakai charger tanpa baterai. Ia ADA seketika saat rel disambung — tidak menunggu tombol."),
            Bahasa.Translate("Korslet di SYS memberi gejala yang sama persis dengan korslet di VBAT, dan itulah sebabnya keduanya berdiri sebagai dua peran terpisah: yang membedakan hanya di sisi MANA dari sakelar baterai korsletnya berada."));
        // The ifpm_shunt texts describe the measuring side rather than the phone, yet the entry is
        // stored and looked up like any other id. No flag on Ilmu separates this record from the
        // rest, so any such distinction lies only in the prose.
        Add(map, "ifpm_shunt", Bahasa.Translate("Hambatan ukur arus yang sangat kecil di jalur catu, plus cip pengukur yang membaca beda tegangan di kedua ujungnya."),
            Bahasa.Translate("INI ALATNYA SENDIRI, BUKAN BAGIAN PONSEL. Ia dimasukkan ke gambar supaya jelas di mana VALRORIO menyadap, sebab tiap angka arus di seluruh aplikasi lahir di sini."),
            Bahasa.Translate("Nilai shunt-nya menentukan plafon alat. Rekaman selalu dinilai memakai plafon yang TERTULIS DI BERKASNYA, bukan plafon alat yang sedang tersambung hari ini."),
            Bahasa.Translate("Kalau shunt-nya terlalu besar untuk arus papannya, grafik menabrak plafon dan alat buta di bagian itu. Alat mengakuinya sebagai pola P10 — itu pengakuan alat, bukan vonis penyakit papan."));
        Add(map, "ifpm_suhu", Bahasa.Translate("Penjaga suhu baterai — jalur NTC/TS yang dibaca charger IC (skema JEITA)."),
            Bahasa.Translate("Membatasi/menghentikan pengisian saat baterai terlalu panas atau dingin."), Bahasa.Translate("Cek termistor NTC baterai & jalur TS. Nilainya berubah menurut suhu."),
            Bahasa.Translate("Kalau jalur putus/short: pengisian ditolak terus, atau tak dibatasi saat panas (bahaya)."));
        Add(map, "ifpm_wdt", Bahasa.Translate("Watchdog pengisian — pengatur waktu yang memastikan host masih mengendalikan sesi charge."),
            Bahasa.Translate("Menghentikan/menyetel ulang pengisian bila komunikasi host hilang, sebagai pengaman."), Bahasa.Translate("Perilaku timer: arus pengisian stabil selama host aktif."),
            Bahasa.Translate("Kalau bermasalah: pengisian berhenti sendiri berkala walau semua sehat."));
        // Begins the first run of pmu_ ids. They are not contiguous: they continue at
        // pmu_buck_inti through pmu_xo and once more at pmu_boost_layar, with soc_aon and
        // sinyal_beban_ao in between. Where an entry sits in the source has no effect on lookup.
        Add(map, "pmu_adc", Bahasa.Translate("Housekeeping ADC (GPADC) di dalam PMIC — pengukur tegangan/suhu/ID internal."),
            Bahasa.Translate("Membaca VBAT, suhu, dan ID aksesori untuk keputusan daya sistem."), Bahasa.Translate("Blok internal PMIC; hasilnya dibaca lewat software, bukan dari arus catu."),
            Bahasa.Translate("Kalau rusak: pembacaan baterai/suhu keliru; keputusan daya jadi salah."));
        Add(map, "pmu_coincell", Bahasa.Translate("Pengisi sel cadangan (coin-cell/kapasitor RTC) di PMIC."),
            Bahasa.Translate("Menjaga RTC/jam & domain always-on tetap hidup saat baterai utama dicabut."), Bahasa.Translate("Cek pin VCOIN & sel cadangannya. Tegangan kecil, tahan lama."),
            Bahasa.Translate("Kalau rusak: jam/tanggal ter-reset tiap kali baterai dilepas."));
        // The texts here refer to other roles, such as IN SMPS, only in prose and never by key.
        // Renaming a key such as pmu_in_smps leaves such sentences untouched, and nothing checks
        // that a role named in one text still exists as an id.
        Add(map, "pmu_in_ldo", Bahasa.Translate("Pin masukan daya untuk bagian regulator linier (LDO) di dalam PMU."),
            Bahasa.Translate("LDO dipakai untuk rel berarus kecil yang menuntut tegangan bersih — pengatur waktu, sensor, antarmuka. Ia lebih boros daripada buck, tetapi jauh lebih tenang."),
            Bahasa.Translate("Sama seperti IN SMPS: ada seketika saat rel masuk. Kedua pintu masuk ini yang Pak Harun maksud ketika berkata rantai always-on itu berujung di IN_LDO dan IN_SMPS."),
            Bahasa.Translate("Korslet di sini mematikan seluruh rel linier sekaligus, termasuk rel yang tugasnya menahan jalur tombol tetap tinggi — sehingga gejalanya bisa menyerupai tombol power yang rusak."));
        Add(map, "pmu_in_smps", Bahasa.Translate("Pin masukan daya untuk bagian regulator switching (buck) di dalam PMU. Beberapa buck biasanya berbagi satu pintu masuk ini."),
            Bahasa.Translate("Membawa daya rel sistem MASUK ke PMU. Buck adalah regulator yang dipakai untuk rel berarus besar — inti CPU, memori — karena ia menurunkan tegangan dengan cara menyakelar, bukan dengan membuang selisihnya jadi panas."),
            Bahasa.Translate("Ada seketika begitu rel sistem masuk, tanpa menunggu tombol. Pada mode diode ia membaca seperti kapasitor besar — turun ke ground melalui kapasitor pemerata."),
            Bahasa.Translate("Nol pada mode diode berarti korslet di dalam PMU atau di kapasitor masukannya, dan seluruh rel yang lahir dari buck ikut mati sekaligus. Papannya tidak akan pernah sampai ke fase mana pun sesudah ini."));
        // pmu_proteksi describes a behaviour rather than a single part, but it is stored the same
        // way as the component entries. Ilmu has no field that marks the difference.
        Add(map, "pmu_proteksi", Bahasa.Translate("Bukan satu komponen, melainkan PERILAKU proteksi di dalam PMU: ia mencoba menyalakan, melihat arus melampaui batas, lalu memadamkan dirinya sendiri, lalu mencoba lagi."),
            Bahasa.Translate("Melindungi papan dan baterai dari korslet yang tidak keras — korslet yang masih membiarkan tegangan naik sedikit sebelum runtuh."),
            Bahasa.Translate("Terlihat di CurrentScope sebagai DENYUT ARUS BERKALA dengan periode yang khas dan berulang rapi. Keteraturannya itu yang membedakannya dari papan yang benar-benar mati — papan mati datar, papan berproteksi berdenyut."),
            Bahasa.Translate("Denyut ini SERING SALAH DIBACA sebagai papan mati. Ia justru kabar baik: PMU-nya hidup dan sedang bekerja. Yang dicari berikutnya adalah rel mana yang membuatnya menyerah — biasanya rel dengan korslet lunak, bukan korslet keras."));
        Add(map, "pmu_rtc", Bahasa.Translate("Kristal 32,768 kHz beserta rangkaian osilatornya di dalam PMU. Angka itu 2 pangkat 15 — dibagi lima belas kali menghasilkan tepat satu detik."),
            Bahasa.Translate("Menjaga jam dan kalender berjalan saat ponsel mati. Ia juga sumber waktu untuk pengatur waktu berdaya sangat rendah."),
            Bahasa.Translate("Ayunannya kecil sekali dan tidak terlihat dari terminal baterai. Mengukurnya menuntut scope pada probe fisik, bukan avometer."),
            Bahasa.Translate("Kristal 32 kHz yang mati membuat jam kacau dan kadang mengganggu bangun dari mode tidur — tetapi ia hampir tidak pernah menyebabkan mati total. Golongan B."));
        Add(map, "pmu_tombol", Bahasa.Translate("Jalur dari pad tombol power ke pin pemantau di PMU. Di dalam PMU ia ditahan tinggi oleh domain yang hidup sejak rel masuk; tombol menariknya ke ground."),
            Bahasa.Translate("SATU-SATUNYA cara memberi tahu PMU bahwa manusia ingin ponsel ini hidup. PMU tidak menunggu apa pun selain jalur ini (dan colokan charger)."),
            Bahasa.Translate("Diam TINGGI. Ia turun HANYA selama tombol ditahan, lalu naik lagi. Pada mode diode, pad KEY ke GND biasanya di atas 0,9 V — dan nilai yang tidak nol itu sendiri membuktikan domain always-on PMU hidup."),
            Bahasa.Translate("Jalur yang nyangkut ke ground membuat PMU mengira tombol ditekan terus: ponsel menyala lalu mati sendiri, atau tidak mau menyala sama sekali. GEJALANYA PERSIS SEPERTI KERUSAKAN DAYA, dan itu sebabnya jalur ini diperiksa lebih awal daripada yang orang kira."));
        // soc_aon sits inside the pmu_ block, and sinyal_beban_ao next to it is the only key with
        // the sinyal_ prefix. The prefixes are not checked or parsed anywhere in this class; they
        // matter only as part of the exact key string.
        Add(map, "soc_aon", Bahasa.Translate("Always-On island di dalam SoC (AOP/AON) — domain kecil yang tetap hidup saat SoC tidur."),
            Bahasa.Translate("Menjaga sensor, wake-up, dan pengatur daya berjalan tanpa membangunkan CPU utama."), Bahasa.Translate("Ada di dalam die; tak ada titik ukur. Kerjanya terlihat dari HP bisa bangun dari tidur."),
            Bahasa.Translate("Kalau rusak: HP tak bisa wake, atau boros baterai saat idle."));
        // The parenthetical at the end of this Gagal text is stored verbatim with the rest of the
        // sentence. Callers that show Gagal show it too, since nothing strips or interprets parts
        // of a text.
        Add(map, "sinyal_beban_ao", Bahasa.Translate("Beban/short area RF-FEM-PA pada rel Always-On — kotak kasar yang mewakili seluruh muatan radio di rel yang hidup sejak awal."),
            Bahasa.Translate("Menandai bahwa short di area radio (60% komponen HP) dapat menyeret rel Always-On dan menyebabkan mati total."),
            Bahasa.Translate("Ukur resistansi rel Always-On di area RF ke GND; short di sini menarik arus besar saat papan diam."),
            Bahasa.Translate("Kalau short: mati total atau bootloop — sering terjadi setelah HP kena air. (Nanti mekar jadi PA/LNA/FEM rinci.)"));
        // The texts from here on mention timing and order, for example a rail rising after reset
        // is released. None of that is encoded in the table: the map holds no ordering, links or
        // phases, only four strings per id.
        Add(map, "pmu_buck_inti", Bahasa.Translate("Regulator switching (buck) yang mencatu inti prosesor. Pada skema ia muncul dengan banyak nama berbeda — VDD_APC, VPROC, DCDC_CPU — dan ketiganya peran yang sama."),
            Bahasa.Translate("Memberi daya ke inti CPU. Tegangannya diatur naik-turun terus-menerus mengikuti beban kerja, dan itulah kenapa ia dibuat switching: arusnya besar, dan membuang selisih tegangan jadi panas tidak mungkin pada arus sebesar itu."),
            Bahasa.Translate("Naik dalam waktu sekitar puluhan milidetik sesudah rel masuk dan reset dilepas. Arasnya berubah-ubah saat ponsel bekerja — itu normal, bukan gejala."),
            Bahasa.Translate("REL INI PALING SERING KORSLET dibanding rel mana pun di papan. Induktor dan kapasitornya besar, letaknya dekat sumber panas, dan arusnya paling tinggi. Korslet di sini menghentikan boot tepat sebelum papan sempat menunjukkan apa pun."));
        // pmu_bus_i2c and pmu_bus_spmi are separate ids whose texts describe shared duties. A
        // caller gets exactly one of them per lookup, depending on the id it passes.
        Add(map, "pmu_bus_i2c", Bahasa.Translate("Bus data serial yang lebih lambat — I²C — antara SoC dan bagian pengatur daya pada papan yang tidak memakai SPMI, atau untuk cip daya tambahan di luar PMU utama."),
            Bahasa.Translate("Tugas yang sama dengan SPMI: menyampaikan perintah dan membaca keadaan. Banyak papan memakai keduanya sekaligus — satu untuk PMU utama, satu untuk cip pengisi daya dan gauge."),
            Bahasa.Translate("Dua kawat dengan resistor penarik ke atas. Ada tidaknya penarik itu SENDIRI sudah menentukan bus jalan atau tidak."),
            Bahasa.Translate("Bus yang tertahan rendah oleh satu cip yang rusak MEMATIKAN SELURUH BUS, termasuk cip lain yang sehat. Kegagalan seperti ini menuduh banyak bagian sekaligus padahal penyebabnya satu."));
        Add(map, "pmu_bus_spmi", Bahasa.Translate("Bus dua kawat antara SoC dan PMU. Namanya SPMI — System Power Management Interface, baku MIPI."),
            Bahasa.Translate("Lewat sinilah prosesor memerintah PMU: nyalakan rel itu, naikkan tegangan ini, matikan yang itu. Satu bus melayani banyak PMU sekaligus, dan itu yang membuatnya menggantikan belasan kawat enable satu per satu."),
            Bahasa.Translate("Dua kawat: satu detak, satu data. Isinya lalu lintas digital berkecepatan tinggi — avometer tidak akan pernah menunjukkan apa pun yang berarti di sini."),
            Bahasa.Translate("Bus yang mati membuat rel yang default OFF tidak pernah menyala, walaupun PMU-nya sendiri sehat sempurna. Golongan B: digambar, tidak pernah dituduh alat ini."));
        Add(map, "pmu_ldo_off", Bahasa.Translate("Kumpulan regulator linier yang DIAM sampai diperintah lewat bus daya."),
            Bahasa.Translate("Mencatu bagian yang hanya perlu hidup pada saatnya — kamera, sensor, antarmuka tertentu. Menyalakan semuanya sejak awal berarti membuang daya baterai untuk bagian yang belum tentu dipakai."),
            Bahasa.Translate("Baru ada SESUDAH diperintah. Kalau ia sudah ada sejak awal, itu justru mencurigakan — biasanya berarti rel tetangganya bocor masuk lewat jalur yang seharusnya terpisah."),
            Bahasa.Translate("Rel ini tidak menghentikan boot; ia mematikan FUNGSI. Kamera yang tidak terdeteksi dan sensor yang hilang lebih sering lahir di sini daripada di komponennya sendiri."));
        Add(map, "pmu_ldo_on", Bahasa.Translate("Kumpulan regulator linier yang MENYALA SENDIRI begitu PMU dinyalakan, tanpa menunggu perintah lewat bus."),
            Bahasa.Translate("Mencatu bagian yang harus sudah hidup SEBELUM ada yang bisa memerintah apa pun — sebab yang memerintah itu sendiri baru hidup sesudah rel ini ada. Inilah rel yang orang bengkel sebut always-on."),
            Bahasa.Translate("Langsung ada, tanpa menunggu perintah. Kalau papan sudah dapat rel masuk dan tombol sudah ditekan, rel ini harus sudah berdiri."),
            Bahasa.Translate("Tidak adanya rel ini menghentikan rantai di titik paling awal — SoC tidak pernah bangun, jadi ia tidak pernah bisa memerintahkan rel berikutnya menyala."));
        Add(map, "pmu_reset_out", Bahasa.Translate("Jalur reset dari PMU ke SoC — pada banyak skema tertulis PMIC_RESET_N atau RESET_N. Aktifnya rendah, jadi TERTAHAN RENDAH berarti SoC ditahan diam."),
            Bahasa.Translate("Menahan prosesor tetap diam sampai seluruh rel yang dibutuhkannya sudah tegak. Prosesor yang dilepas terlalu cepat mulai menjalankan kode dengan catu yang belum stabil, dan hasilnya tidak dapat diramalkan."),
            Bahasa.Translate("Turun sebentar lalu NAIK — dan naiknya itulah izin berjalan. Urutannya selalu: rel tegak dulu, reset dilepas kemudian."),
            Bahasa.Translate("Reset yang tidak pernah dilepas menghasilkan papan yang seluruh tegangannya BENAR tetapi arusnya diam di aras rendah selamanya. Tidak ada tangga, tidak ada riak — papan yang hidup tetapi tidak dijalankan."));
        Add(map, "pmu_xo", Bahasa.Translate("Kristal utama sistem — lazim 19,2 MHz atau 26 MHz — dengan rangkaian osilator di dalam PMU yang frekuensinya dapat dikoreksi secara digital. Itulah arti DCXO."),
            Bahasa.Translate("Memberi DETAK kepada seluruh sistem. Prosesor adalah rangkaian sinkron: tanpa detak, ia tidak menjalankan satu instruksi pun — bukan berjalan lambat, melainkan tidak berjalan sama sekali. Ia juga acuan frekuensi untuk bagian radio."),
            Bahasa.Translate("Frekuensinya harus tepat, bukan sekadar ada. Bagian radio menuntut ketepatan sepersejuta; itu sebabnya ia dikoreksi digital, bukan dipasang mati."),
            Bahasa.Translate("Kristal retak atau kapasitor bebannya lepas membuat papan yang RELNYA SEMUA BENAR tetap tidak booting — dan ini salah satu kegagalan paling menipu di seluruh papan, sebab tiap tegangan yang diperiksa terlihat sempurna."));
        // The numbered markers in the soc_bootrom, dram_emi, ufs_phy and ufs_rel texts are linked
        // only through their prose. No field or key carries the marker number, so changing one
        // text does not update the others.
        Add(map, "soc_bootrom", Bahasa.Translate("Memori kecil DI DALAM SoC: ROM berisi kode pertama, dan SRAM yang dipakainya sebagai ruang kerja. Isinya ditanam di pabrik dan tidak dapat diubah siapa pun."),
            Bahasa.Translate("KODE PERTAMA YANG DIJALANKAN PROSESOR. Tugasnya cuma satu: cari pemuat berikutnya — dari penyimpanan, atau dari USB kalau penyimpanannya tidak menjawab. Mode pemulihan lewat USB yang dipakai orang untuk menyelamatkan ponsel mati itu dilayani dari sini."),
            Bahasa.Translate("Terlihat sebagai DATARAN ARUS pertama sesudah tombol ditekan — arus naik ke satu aras lalu diam di situ sebentar. Inilah PENANDA #1."),
            Bahasa.Translate("Papan yang berhenti di dataran ini menjalankan kode ROM tetapi tidak menemukan pemuat berikutnya. Yang dicurigai bukan ROM-nya — ROM tidak bisa rusak — melainkan yang di hilirnya: memori kerja atau penyimpanan."));
        Add(map, "soc_cpu", Bahasa.Translate("CPU cluster di dalam SoC — inti-inti prosesor aplikasi."),
            Bahasa.Translate("Menjalankan bootloader, kernel, dan seluruh aplikasi."), Bahasa.Translate("Di dalam die; bebannya terlihat dari arus rel inti (APC) yang naik-turun saat bekerja."),
            Bahasa.Translate("Kalau rusak: mati total / tak pernah boot walau semua rel sehat (jarang, biasanya reball/ganti SoC)."));
        Add(map, "soc_gpu", Bahasa.Translate("GPU di dalam SoC — pengolah grafis."),
            Bahasa.Translate("Menggambar antarmuka, animasi, game, dan komposisi layar."), Bahasa.Translate("Rel GFX sering 0 V saat idle (normal); naik saat 3D. Uji dengan beban grafis."),
            Bahasa.Translate("Kalau rusak: layar penuh artefak, hang saat animasi, atau restart saat game."));
        Add(map, "soc_npu", Bahasa.Translate("DSP / NPU di dalam SoC — mesin AI dan pemroses sinyal audio always-on."),
            Bahasa.Translate("Menjalankan kamera pintar, suara, dan inferensi AI hemat daya."), Bahasa.Translate("Di dalam die; jarang jadi penyebab mati total."),
            Bahasa.Translate("Kalau rusak: fitur AI/audio tertentu gagal, HP tetap boot normal."));
        // soc_ps_hold, like pmu_reset_out and pmu_tombol, describes a signal line rather than a
        // powered block. All are stored as plain records with the same four fields.
        Add(map, "soc_ps_hold", Bahasa.Translate("Jalur balik dari SoC ke PMU yang menyatakan prosesornya masih hidup — pada banyak papan bernama PS_HOLD."),
            Bahasa.Translate("JABAT TANGAN. PMU menyalakan rel, lalu MENUNGGU jalur ini naik. Kalau tidak naik dalam waktu yang ditentukan, PMU menyimpulkan prosesornya tidak jalan dan memadamkan seluruh rel lagi."),
            Bahasa.Translate("Naik segera sesudah reset dilepas, lalu bertahan tinggi selama ponsel hidup. Turunnya jalur ini adalah cara sistem mematikan dirinya sendiri."),
            Bahasa.Translate("Inilah sebab teknis gejala yang paling sering disalahpahami: ponsel yang menyala setengah detik lalu mati. Itu BUKAN korslet — itu PMU yang menepati janjinya sendiri karena jabat tangannya tidak pernah datang."));
        Add(map, "soc_rel_inti", Bahasa.Translate("Rel catu untuk kompleks inti prosesor — pada skema muncul sebagai VDD_APC, VDD_CX, VDD_MX atau nama serupa menurut pabrikannya."),
            Bahasa.Translate("Menghidupkan bagian yang benar-benar menjalankan kode. Ia lahir dari buck rel inti dan biasanya rel dengan arus terbesar di seluruh papan."),
            Bahasa.Translate("Naik sesudah rel inti berdiri dan reset dilepas. Arusnya melonjak begitu prosesor mulai bekerja — lonjakan itulah yang VALRORIO baca sebagai tangga pertama."),
            Bahasa.Translate("Kalau rel ini tidak pernah tegak, tidak ada satu pun penanda boot yang muncul. Grafiknya datar dan rendah selamanya."));
        Add(map, "soc_security", Bahasa.Translate("Blok keamanan / TrustZone / eFuse di dalam SoC."),
            Bahasa.Translate("Memverifikasi rantai boot (secure boot) dan menyimpan kunci — gerbang agar bootloader sah dijalankan."), Bahasa.Translate("Di dalam die. Kerjanya terlihat dari boot yang lolos verifikasi."),
            Bahasa.Translate("Kalau eFuse/kunci bermasalah: stuck di awal boot, atau tolak firmware (sering setelah salah flash)."));
        Add(map, "dram_emi", Bahasa.Translate("Ratusan jalur data, alamat, dan detak antara SoC dan cip memori. Pada banyak skema bagian ini disebut EMI — External Memory Interface."),
            Bahasa.Translate("Membawa isi memori bolak-balik. Kalau rel DRAM adalah nyawanya, ini urat sarafnya: rel yang benar dengan jalur yang putus tetap tidak menghasilkan memori yang bekerja."),
            Bahasa.Translate("Terlihat sebagai UNDAKAN ARAS ARUS — naik jelas ke aras baru sesudah dataran ROM. Ini PENANDA #2, dan pada praktiknya undakan inilah yang paling sering TIDAK datang."),
            Bahasa.Translate("Kebanyakan jalurnya berada di bawah cip dan tidak dapat dijangkau probe — itu sebabnya kegagalan di sini didiagnosis dari BENTUK ARUS, bukan dari pengukuran titik. Papan yang berhenti tepat sebelum undakan ini menunjuk ke memori, bukan ke bagian catu daya."));
        // The backslash-quote pairs put literal quotation marks into the text. The same escaping
        // appears in the ufs_nand_ftl, boot_latih_dram and os_system_server entries; without it
        // those lines would not compile.
        Add(map, "dram_internal", Bahasa.Translate("Sel, bank, dan penyegaran (refresh) di dalam chip DRAM (LPDDR)."),
            Bahasa.Translate("Menyimpan kode & data kerja yang ditulis bootloader dan kernel."), Bahasa.Translate("Ada di dalam paket DRAM; buktinya training lolos dan boot lewat."),
            Bahasa.Translate("Kalau rusak: gagal training (\"EMI init fail\"), hidup-sebentar-mati, atau bootloop."));
        // The figures with decimal commas, such as "1,8 V", and the warning sign are part of the
        // text. Nothing parses them as numbers, so they are not affected by the invariant
        // lowercasing that Untuk applies to ids.
        Add(map, "dram_rel", Bahasa.Translate("Rel catu untuk memori kerja LPDDR. Modern LPDDR menuntut BEBERAPA rel sekaligus, bukan satu."),
            Bahasa.Translate("Menghidupkan RAM. Sesudah kode pertama selesai, pemuat berikutnya dipindahkan ke sini untuk dijalankan — sebab SRAM di dalam SoC terlalu sempit untuk memuat sistem."),
            Bahasa.Translate("Pada LPDDR4X yang lazim hari ini: VDD1 sekitar 1,8 V, VDD2 sekitar 1,1 V, dan VDDQ sekitar 0,6 V. LPDDR4 biasa memakai VDDQ 1,1 V, dan generasi lain berbeda lagi. ⚠ BANDINGKAN DENGAN PAPAN SEHAT MODEL YANG SAMA, BUKAN DENGAN TABEL — tabel akan memberi angka yang benar untuk memori yang salah."),
            Bahasa.Translate("TITIK PALING SERING KORSLET DI SELURUH PAPAN. Rel ini bertegangan rendah dan berarus besar, dengan puluhan kapasitor pemerata di sekelilingnya — dan tiap satu di antaranya cukup untuk mematikan seluruh rel bila tembus."));
        // pmu_boost_layar and perif_lcd_bias both describe the VSP/VSN pair but under different
        // ids. A caller asking for one never receives the other's record.
        Add(map, "pmu_boost_layar", Bahasa.Translate("Sepasang rel bertegangan tinggi untuk panel layar: satu positif, satu negatif — pada skema lazim tertulis VSP dan VSN, atau AVDD dan AVEE. Keduanya dibangkitkan oleh rangkaian penaik tegangan, sebab keduanya JAUH DI ATAS tegangan baterai."),
            Bahasa.Translate("Memberi tegangan panjar ke matriks piksel. Tanpa keduanya panel tetap gelap walaupun seluruh data gambar sudah sampai dengan benar."),
            Bahasa.Translate("Lazimnya sekitar +5,5 V dan −5,5 V, kadang sampai ±6 V menurut panelnya. UKUR KEDUANYA — yang rusak sering hanya satu, dan yang satunya lagi tetap normal sehingga menipu."),
            Bahasa.Translate("Muncul di akhir urutan, dan logo tampil DI DALAM fase ini. Ponsel yang sampai ke sini tetapi layarnya gelap menunjuk ke JALUR LAYAR, bukan ke rantai boot — dan membedakan keduanya adalah salah satu penghematan waktu terbesar yang bisa diberikan alat ini."));
        Add(map, "soc_dpu", Bahasa.Translate("Display controller (DPU/MDSS) di dalam SoC — pengirim gambar ke panel lewat MIPI DSI."),
            Bahasa.Translate("Menyusun bingkai dan mengalirkannya ke layar."), Bahasa.Translate("Cek jalur MIPI DSI ke panel. Kerjanya terlihat dari gambar muncul."),
            Bahasa.Translate("Kalau rusak: layar gelap/putih walau backlight & panel sehat."));
        // Begins the three ufs_ ids. ufs_rel's Khas text gives voltage ranges for both eMMC and
        // UFS boards, stored in one record since each id holds a single set of four texts.
        Add(map, "ufs_nand_ftl", Bahasa.Translate("Sel NAND + controller (FTL) di dalam paket penyimpanan eMMC/UFS."),
            Bahasa.Translate("Menyimpan seluruh firmware & data; FTL memetakan blok logis ke fisik."), Bahasa.Translate("Di dalam paket; buktinya terbaca lewat fastboot getvar / mode download."),
            Bahasa.Translate("Kalau rusak: bootloop, minta format, atau storage \"hilang\" dari bus."));
        Add(map, "ufs_phy", Bahasa.Translate("Antarmuka antara SoC dan cip penyimpanan. Pada papan eMMC ia jalur paralel yang pada banyak skema bernama SDC1 atau MSDC0; pada papan UFS ia jalur serial berkecepatan tinggi yang disebut PHY."),
            Bahasa.Translate("Membawa isi penyimpanan ke prosesor. Perbedaan keduanya besar: eMMC memakai banyak kawat paralel yang masih bisa disentuh probe, UFS memakai sepasang jalur diferensial yang tidak bisa."),
            Bahasa.Translate("Terlihat sebagai RIAK ARUS YANG MEMBESAR — partisi boot dibaca borongan di sini, dan pembacaan borongan itu menggetarkan arus. Ini PENANDA #3."),
            Bahasa.Translate("Jalur yang putus memberi gejala yang sama dengan rel penyimpanan yang mati, dan keduanya hanya dapat dipisahkan dengan mengukur relnya lebih dulu: rel BENAR tetapi penanda #3 tidak datang menunjuk ke jalur, bukan ke catu."));
        Add(map, "ufs_rel", Bahasa.Translate("Rel catu untuk cip penyimpanan — eMMC pada papan yang lebih lama, UFS pada yang lebih baru. Keduanya menuntut DUA rel: satu untuk inti memori flash, satu untuk antarmukanya."),
            Bahasa.Translate("Menghidupkan penyimpanan tetap. Di sinilah sistem operasi, bootloader tahap dua, dan seluruh data pengguna tinggal."),
            Bahasa.Translate("eMMC: VCC sekitar 2,7–3,6 V untuk inti, VCCQ 1,8 V untuk antarmuka. UFS: VCC sekitar 2,7–3,6 V, VCCQ sekitar 1,14–1,3 V, dan VCCQ2 sekitar 1,7–1,95 V. Naik SESUDAH DRAM siap. ⚠ Papan berarsitektur UFS memakai tiga rel, bukan dua — memeriksa dua lalu menyimpulkan aman melewatkan sepertiganya."),
            Bahasa.Translate("Rel penyimpanan yang mati membuat papan berhenti SESUDAH memori kerja siap — penanda #1 dan #2 datang, penanda #3 tidak. Papan seperti ini sering masih bisa masuk mode pemulihan lewat USB, dan itu sendiri bukti bahwa prosesornya sehat."));
        Add(map, "perif_lcd_bias", Bahasa.Translate("Boost bias LCD (VSP/VSN) — pasangan tegangan positif/negatif untuk driver gamma panel LCD."),
            Bahasa.Translate("Memberi ±5,5 V agar panel LCD dapat menampilkan warna dengan benar."), Bahasa.Translate("VSP dan VSN ke GND diukur keduanya; yang rusak sering hanya satu sisi."),
            Bahasa.Translate("Kalau salah satu hilang: layar redup, warna kacau, atau garis."));
        // The perif_ ids are split: perif_lcd_bias, perif_rel and perif_flash here, and a second
        // run from perif_dsp_cell to perif_sim further down.
        Add(map, "perif_rel", Bahasa.Translate("Kumpulan rel untuk bagian di luar inti — sentuh layar, sensor, audio, kamera, antarmuka kartu."),
            Bahasa.Translate("Menghidupkan bagian yang membuat ponsel dapat DIPAKAI, bukan yang membuatnya menyala. Karena itu ia dinyalakan paling akhir, satu per satu, sesuai kebutuhan."),
            Bahasa.Translate("Naik bertahap di fase ini — bukan serentak. Rel yang naik berbarengan menghasilkan lonjakan arus yang tidak perlu."),
            Bahasa.Translate("Kerusakan di sini menghasilkan ponsel yang HIDUP NORMAL dengan satu fungsi hilang. Itu jenis keluhan yang sama sekali berbeda dari mati total, dan mendiagnosisnya dengan cara mati total membuang waktu."));
        Add(map, "perif_flash", Bahasa.Translate("Rangkaian penaik tegangan untuk lampu kilat kamera."),
            Bahasa.Translate("Memberi arus besar sesaat ke LED daya tinggi. Ia menaikkan tegangan sebab LED putih daya tinggi menuntut lebih dari yang dapat diberikan satu sel baterai."),
            Bahasa.Translate("Diam sepenuhnya kecuali saat lampu kilat atau senter dipakai."),
            Bahasa.Translate("Kerusakannya memberi keluhan lampu kilat mati — dan sesekali korslet yang menarik arus saat papan diam. Golongan B: tidak pernah dituduh alat ini, tetapi tetap digambar supaya orang tahu ia ada di rumah PMU."));
        // ui_backlight and ui_gambar, the latter much further down, are the only two ui_ ids.
        // Their texts describe what can be seen on the panel.
        Add(map, "ui_backlight", Bahasa.Translate("Keluaran backlight — lampu LED putih (LCD) atau ELVDD/ELVSS (AMOLED) yang menerangi panel."),
            Bahasa.Translate("Membuat layar terlihat; tanpa ini gambar ada tapi gelap."), Bahasa.Translate("Boost 15–40 V untuk string LED LCD, atau ELVDD/ELVSS untuk AMOLED. Arus LED terukur."),
            Bahasa.Translate("Kalau rusak: layar gelap total walau sentuh & gambar masih jalan."));
        Add(map, "soc_usb", Bahasa.Translate("Controller & PHY USB di dalam SoC."),
            Bahasa.Translate("Menangani komunikasi data ke PC — enumerasi, ADB, fastboot, mode download."), Bahasa.Translate("Colok ke PC → muncul di Device Manager. Cek D+/D− & SuperSpeed."),
            Bahasa.Translate("Kalau rusak: HP tak dikenali PC walau boot normal (menyulitkan servis)."));
        // Begins the four boot_ ids, boot_abl through boot_tee, in alphabetical rather than boot
        // order. The table keeps no sequence between them, so any ordering a caller wants must
        // come from elsewhere.
        Add(map, "boot_abl", Bahasa.Translate("Applications bootloader (ABL/aboot/LK) — bootloader yang menampilkan logo & menyediakan fastboot."),
            Bahasa.Translate("Memuat kernel dari partisi boot dan menyerahkan kendali padanya."), Bahasa.Translate("Buktinya: logo tampil dan fastboot tersedia."),
            Bahasa.Translate("Kalau rusak: stuck di logo, atau hanya bisa masuk fastboot."));
        Add(map, "boot_latih_dram", Bahasa.Translate("Loader tahap-1 (preloader/SPL) yang melatih (training) DRAM."),
            Bahasa.Translate("Mengkalibrasi jalur DRAM lalu memuat bootloader berikutnya ke RAM."), Bahasa.Translate("Buktinya: melewati \"EMI init fail\" atau gejala hidup-sebentar-mati."),
            Bahasa.Translate("Kalau gagal: mati total di awal atau restart cepat sebelum logo."));
        Add(map, "boot_rom", Bahasa.Translate("Tahap Boot ROM (PBL/BROM/SBL1) — kode pertama dari ROM di dalam SoC yang jalan saat power-on."),
            Bahasa.Translate("Menyalakan jalur paling awal dan membuka mode darurat USB bila boot normal gagal."), Bahasa.Translate("Buktinya: HP masuk EDL/BROM/Odin saat dicolok PC — berarti SoC+ROM+USB hidup."),
            Bahasa.Translate("Kalau tak jalan: HP benar-benar diam, mode download pun tak muncul."));
        Add(map, "boot_tee", Bahasa.Translate("Tahap-2 aman (XBL/TEE) — memuat TrustZone/keymaster."),
            Bahasa.Translate("Menegakkan lingkungan tepercaya sebelum bootloader aplikasi jalan."), Bahasa.Translate("Lapisan software; tak terukur di terminal. Buktinya boot lanjut ke logo/fastboot."),
            Bahasa.Translate("Kalau rusak/korup: stuck sebelum logo, atau tolak boot (sering setelah salah flash)."));
        // The part_ ids are spread out: part_boot and part_radio here, then part_persist,
        // part_super and part_userdata later. Each is looked up independently by its exact key.
        Add(map, "part_boot", Bahasa.Translate("Partisi boot — berisi image kernel + ramdisk."),
            Bahasa.Translate("Sumber kernel yang dimuat bootloader; awal dunia Linux/Android."), Bahasa.Translate("Data di storage; buktinya bootloop atau berhenti tepat di logo."),
            Bahasa.Translate("Kalau korup: bootloop terus atau berhenti di logo."));
        Add(map, "part_radio", Bahasa.Translate("Partisi radio/NV (modem NON-HLOS, kalibrasi, IMEI)."),
            Bahasa.Translate("Menyimpan firmware modem & kalibrasi radio; dimuat saat boot."), Bahasa.Translate("Data di storage; buktinya no-service atau IMEI null."),
            Bahasa.Translate("Kalau korup: tak ada sinyal / IMEI hilang walau HP boot normal."));
        Add(map, "soc_isp", Bahasa.Translate("ISP & multimedia di dalam SoC — pemroses gambar kamera dan video."),
            Bahasa.Translate("Mengolah data sensor kamera jadi foto/video."), Bahasa.Translate("Di dalam die; cek rel catu kamera. Jalan saat kamera dipakai."),
            Bahasa.Translate("Kalau rusak: kamera gagal/hang, HP tetap boot normal."));
        // perif_dsp_cell starts the second perif_ run, which stays in alphabetical order through
        // perif_sim.
        Add(map, "perif_dsp_cell", Bahasa.Translate("Bagian pengolah sinyal digital di dalam prosesor radio."),
            Bahasa.Translate("Mengerjakan hitungan yang harus selesai tepat waktu setiap saat — penyandian suara, penapisan, koreksi galat."),
            Bahasa.Translate("Tidak punya rel catu sendiri yang dapat diukur terpisah pada kebanyakan papan."),
            Bahasa.Translate("Digambar untuk melengkapi peta radio. Golongan B, dan tidak pernah dituduh alat ini."));
        Add(map, "perif_gpio", Bahasa.Translate("Bagian pin serbaguna di dalam SoC — jalur yang perannya ditentukan perangkat lunak, bukan oleh kabelnya."),
            Bahasa.Translate("Menyambungkan SoC ke apa saja yang tidak punya bus khusus: tombol volume, sakelar senyap, jalur enable, jalur interupsi sensor."),
            Bahasa.Translate("Perilakunya ditentukan kode, jadi dua papan yang sama persis bisa memakai pin yang sama untuk hal yang berbeda."),
            Bahasa.Translate("Jalur yang nyangkut ke ground atau ke rel dapat mengunci sistem tanpa satu pun tegangan yang terlihat salah — mirip persoalan tombol power, dan sama menipunya."));
        Add(map, "perif_rf_front", Bahasa.Translate("Bagian depan radio: penguat daya pancar, sakelar pita, penyaring, dan penguat berderau rendah."),
            Bahasa.Translate("Mengubah sinyal radio yang sangat lemah dari antena menjadi sinyal yang dapat diolah, dan sebaliknya menguatkan sinyal pancar sampai cukup kuat untuk sampai ke menara."),
            Bahasa.Translate("Bekerja pada frekuensi yang jauh di atas jangkauan alat mana pun di meja bengkel biasa. Ia juga bagian yang paling banyak menarik arus saat sinyal lemah."),
            Bahasa.Translate("Keluhan sinyal, bukan keluhan mati. Papan yang tidak booting tidak pernah sampai menyalakan bagian ini sama sekali."));
        Add(map, "perif_rf_proc", Bahasa.Translate("Prosesor sinyal radio — bagian yang mengubah gelombang menjadi bit dan sebaliknya. Pada banyak papan ia cip terpisah dengan rel catunya sendiri."),
            Bahasa.Translate("Menjalankan seluruh protokol jaringan seluler. Ia praktis komputer kedua di dalam ponsel, dengan memori dan perangkat lunaknya sendiri."),
            Bahasa.Translate("Menyala jauh SESUDAH sistem utama berjalan. Ia menuntut acuan frekuensi dari kristal utama — jadi kristal yang tidak tepat merusak sinyal walaupun ponselnya booting normal."),
            Bahasa.Translate("Keluhan sinyal hilang total atau IMEI yang tidak terbaca. Di luar sasaran alat ini."));
        Add(map, "perif_sd", Bahasa.Translate("Antarmuka kartu memori tambahan — slot microSD."),
            Bahasa.Translate("Membaca kartu memori yang dapat dilepas. Terpisah dari antarmuka penyimpanan tetap."),
            Bahasa.Translate("Bekerja hanya kalau kartunya dipasang, jadi ia tidak berperan sama sekali pada papan yang sedang didiagnosis mati total."),
            Bahasa.Translate("Kerusakannya memberi keluhan kartu memori tidak terbaca. Tidak pernah menyebabkan gagal booting."));
        Add(map, "perif_sentuh", Bahasa.Translate("IC layar sentuh (touch controller) dan jalur I2C-nya."),
            Bahasa.Translate("Membaca sentuhan jari dan mengirimkannya ke sistem."), Bahasa.Translate("Nyalakan lalu sentuh — responsnya terlihat di layar. Cek rel & I2C touch."),
            Bahasa.Translate("Kalau rusak: layar tak merespons sentuhan walau gambar tampil."));
        // The quoted phrases in this Gagal text use single quotes, which need no escaping inside a
        // C# string literal, unlike the double quotes in dram_internal.
        Add(map, "perif_sim", Bahasa.Translate("Jalur antara SoC dan kartu SIM: catu, detak, reset, dan satu jalur data."),
            Bahasa.Translate("Memberi daya dan berbicara dengan kartu SIM. Kartu SIM sesungguhnya komputer kecil sendiri, bukan sekadar memori."),
            Bahasa.Translate("Catunya beralih antara 1,8 V dan 3 V menurut kartunya. Slot yang kotor atau pegas yang lemah memberi gejala yang sama dengan jalur putus."),
            Bahasa.Translate("Keluhan 'tidak ada layanan' atau 'SIM tidak terdeteksi'. Papannya booting normal — karena itu golongan B, dan alat ini tidak akan pernah menyebutnya."));
        Add(map, "ui_gambar", Bahasa.Translate("Keluaran gambar di panel — hasil akhir seluruh rantai tampilan yang benar-benar terlihat mata."),
            Bahasa.Translate("Membuktikan controller + panel + jalur data bekerja: warna & gambar tampil normal."),
            Bahasa.Translate("Amati layar: gambar/warna benar, bukan putih, hitam, atau bergaris."),
            Bahasa.Translate("Kalau bermasalah: layar putih/hitam/garis walau backlight menyala."));
        Add(map, "part_persist", Bahasa.Translate("Partisi persist — kalibrasi unit (sensor, sentuh, dsb.) yang unik per HP."),
            Bahasa.Translate("Menyimpan data kalibrasi yang tak boleh tertukar antar unit."), Bahasa.Translate("Data di storage; buktinya sensor/sentuh kalibrasinya kacau."),
            Bahasa.Translate("Kalau korup/terhapus: sensor melenceng, auto-brightness/rotasi kacau."));
        // The os_ ids are interleaved with part_ ids. os_kernel comes before part_super, and the
        // remaining five os_ ids, os_init through os_zygote, come before part_userdata.
        Add(map, "os_kernel", Bahasa.Translate("Kernel Linux — inti sistem operasi."),
            Bahasa.Translate("Menyalakan driver perangkat keras dan mengelola proses/memori."), Bahasa.Translate("Lapisan software; buktinya animasi boot mulai bergerak."),
            Bahasa.Translate("Kalau panik/gagal: bootloop atau berhenti tepat setelah logo."));
        Add(map, "part_super", Bahasa.Translate("Partisi sistem (super — berisi system/vendor/product)."),
            Bahasa.Translate("Menyimpan Android itu sendiri yang di-mount kernel."), Bahasa.Translate("Data di storage; buktinya animasi boot berputar terus tanpa masuk menu."),
            Bahasa.Translate("Kalau korup: bootloop di animasi, sering perlu flash ulang."));
        Add(map, "os_init", Bahasa.Translate("init (PID 1) — proses pertama userspace."),
            Bahasa.Translate("Menyalakan layanan-layanan dasar Android sesuai skrip init."), Bahasa.Translate("Lapisan software; awal tahap userspace."),
            Bahasa.Translate("Kalau gagal: stuck di animasi boot, tak pernah ke menu."));
        Add(map, "os_launcher", Bahasa.Translate("Launcher + SystemUI — antarmuka utama (menu, status bar)."),
            Bahasa.Translate("Menyajikan homescreen; sampai di sini = boot sehat sampai menu."), Bahasa.Translate("Lapisan software; tujuan akhir rantai boot."),
            Bahasa.Translate("Kalau gagal: restart ke animasi, atau layar hitam dengan status bar saja."));
        Add(map, "os_surfaceflinger", Bahasa.Translate("SurfaceFlinger — penyusun bingkai (compositor) Android."),
            Bahasa.Translate("Menggabungkan lapisan gambar dari semua aplikasi jadi satu bingkai layar."), Bahasa.Translate("Lapisan software; berjalan sebelum antarmuka tampil."),
            Bahasa.Translate("Kalau gagal: layar hitam/hang walau sistem lain jalan."));
        // The figure of about eighty services in this description is prose. Jumlah counts table
        // entries and is unrelated to it.
        Add(map, "os_system_server", Bahasa.Translate("system_server — induk sekitar 80 layanan sistem Android."),
            Bahasa.Translate("Menyalakan layanan inti (window, power, package, dsb.)."), Bahasa.Translate("Lapisan software; kalau boot nyangkut di animasi, sering di sinilah."),
            Bahasa.Translate("Kalau crash berulang: bootloop di animasi (\"soft brick\")."));
        Add(map, "os_zygote", Bahasa.Translate("Zygote + ART — induk semua proses aplikasi dan runtime-nya."),
            Bahasa.Translate("Mencetak proses app baru dengan cepat dari satu induk yang sudah siap."), Bahasa.Translate("Lapisan software; menyiapkan runtime sebelum aplikasi jalan."),
            Bahasa.Translate("Kalau gagal: aplikasi tak bisa dibuka, atau bootloop."));
        // part_userdata is the last Add call. Any entry added after it with an existing id would
        // replace that id's earlier record and leave Jumlah unchanged.
        Add(map, "part_userdata", Bahasa.Translate("Partisi userdata — data pengguna & aplikasi (/data)."),
            Bahasa.Translate("Menyimpan seluruh data, aplikasi, dan pengaturan pengguna."), Bahasa.Translate("Data di storage; buktinya minta reset, terenkripsi, atau bootloop."),
            Bahasa.Translate("Kalau korup: minta factory reset, atau bootloop sampai /data diformat."));
        // Returns the same map instance that becomes entries. It is neither copied nor wrapped.
        // Since no member of the class writes to it after this point, the contents are fixed for
        // the rest of the program.
        return map;
    }
}
