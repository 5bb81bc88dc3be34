/*
 * Builds an ordered list of stations from a parsed board document. A station is a net drawn
 * between entity columns such as USB, battery, OVP, IFPM, PMIC, regulators, the SoC and memory.
 * Diagnostic marks are then mapped back onto those stations. Susun creates a MapBuilder, which
 * indexes rows, rails, ICs, memory and sources once. Its Build then adds stations in a fixed
 * order: source power, PMIC always-on outputs and controls, SoC and memory rails, clocks, SoC
 * signals, and finally memory brackets. A shared usedNets set lets the first pass that claims a
 * net keep it, so that order decides where each net is drawn. After sorting and numbering,
 * Terjemahkan combines a Hasil with a KeadaanDiagram into a Sorotan of per-station, per-Tahap and
 * ladder marks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Valrorio.Lite.App.Analysis {
    public static class PetaBoot
        {
        /// <summary>
        /// Entitas is one box in the map, created once per entity key by EnsureEntity. Kunci holds
        /// the key, such as "PMIC:U2" or "SOC". Kolom comes from Column, from 0 for sources to 6
        /// for memory and other kinds. Masuk is only filled by ExpandRegulator when a regulator has
        /// inputs it could not draw.
        /// </summary>
        public sealed class Entitas { public string Kunci = ""; public string Nama = ""; public string Sub = ""; public string Masuk = ""; public int Kolom; }

        /// <summary>
        /// Src and Dst hold entity keys, or null for a link that is open at that end. Net may carry
        /// a suffix such as "#dc", "#x" or "#bus" for grouped stations, and NetAsli is the same net
        /// with that suffix cut. Jenis is one of 'v', 'd', 'c' or 'k', and Arah is 'r' unless a
        /// caller passes 'l' or 'b'.
        /// </summary>
        public sealed class Stasiun {
            /// <summary>
            /// No is the 1-based position that Build assigns after sorting. Terjemahkan keys
            /// Sorotan.Stasiun by this number, so it must be set before any marks are mapped.
            /// </summary>
            public int No;
            public string Net = ""; public string NetAsli = ""; public string Label = "";
            public int Tahap; public char Jenis = 'v'; public char Arah = 'r';
            public string Src; public string Dst;
            public string Konsep = ""; public string Nilai = ""; public string JenisDaya = ""; public string Aktif = "";
            public string Dioda = ""; public string Tp = "";
            public string TpCatatan = ""; public string PinDst = ""; public string Catatan = ""; public string Juga = "";
            /// <summary>
            /// Mem flags rails that feed a memory IC and MemKe names that memory key. Redup is set
            /// for forced rails, Belum for rails whose producer or concept is unknown, and Urut is
            /// "datasheet" or "umum" depending on the rail's Tier.
            /// </summary>
            public bool Mem; public string MemKe = ""; public bool Redup; public bool Belum; public string Urut = "";
            /// <summary>
            /// Anggota is only set by AddBus, where it lists every net name folded into one grouped
            /// bus or strap station.
            /// </summary>
            public List<string> Anggota;
            }

        public sealed class Hasil {
            /// <summary>
            /// Starts from TahapKategori.Jumlah for the current Set and raises it to the largest
            /// Tahap of any non-null station. For example, if Jumlah returns 5 and one station has
            /// Tahap 7, the result is 7.
            /// </summary>
            public int JumlahTahap { get { int jumlah = TahapKategori.Jumlah(Set); foreach (var stasiun in Stasiun) if (stasiun != null && stasiun.Tahap > jumlah) jumlah = stasiun.Tahap; return jumlah; } }
            public readonly Dictionary<string, Entitas> Entitas = new(StringComparer.Ordinal);
            public readonly List<Stasiun> Stasiun = new();
            /// <summary>
            /// All six counters are filled at the end of Build. MasukSoc and MasukMem count rail
            /// nets, while the other four count stations by their Belum, Redup and Urut values.
            /// </summary>
            public int MasukSoc, MasukMem, Belum, Redup, UrutDatasheet, UrutUmum;
            public string Set = "";
            /// <summary>
            /// Holds the builder's PinAt after construction. Callers can then resolve the pin an
            /// entity key uses on a given net after the builder itself is gone.
            /// </summary>
            internal Func<string, string, string> Localizer;
            }

        /// <summary>
        /// Returns null when the document lacks Ic or Baris, or when no IC matches an anchor class
        /// so socRef stays null. Set is copied only after Build, because SortByStage reads
        /// doc.SetTahap directly instead.
        /// </summary>
        public static Hasil Susun(BerkasPmic.BoardDocument isi) {
            if (isi is null || isi.Ic is null || isi.Baris is null) return null;
            var builder = new MapBuilder(isi);
            if (builder.socRef is null) return null;
            var hasil = builder.Build();
            if (hasil != null) hasil.Set = isi.SetTahap ?? "";
            return hasil;
            }

        /// <summary>
        /// IsBootCritical treats a concept as boot-critical when any of its Keluhan entries is one
        /// of these three ids.
        /// </summary>
        private static readonly HashSet<string> bootFaults = SetOf("mati_total", "bootloop", "hidup_mati");
        /// <summary>
        /// IsRelevant rejects these concept ids even when they are boot-critical. SoC clock,
        /// control and data pins carrying them therefore get no station in AddClocks or
        /// AddSocSignals.
        /// </summary>
        private static readonly HashSet<string> genericSignals = SetOf("interupsi", "enable", "gpio", "reset-periferal", "deteksi", "bus-kendali-umum", "kaki-komponen", "modem-link", "sinyal-diferensial", "clock-umum", "debug-jtag", "bus-i2c", "uart", "adc");
        /// <summary>
        /// Strap concepts are grouped by AddSocSignals like buses. AddBus then never gives them a
        /// target entity, and draws them one pin at a time when there are two or fewer.
        /// </summary>
        private static readonly HashSet<string> strapConcepts = SetOf("boot-mode", "hw-id");
        /// <summary>
        /// The IFPM control pass only keeps pins whose concept is in this set or in keyConcepts.
        /// All other ENABLE &amp; CONTROL and feedback pins of an IFPM are skipped.
        /// </summary>
        private static readonly HashSet<string> chargerControlConcepts = SetOf("charger-kendali", "power-path", "enable", "suhu-baterai", "id-baterai", "sense-baterai", "termistor-papan", "usb-cc", "deteksi-charger", "vbus", "ovp", "referensi", "baterai");
        private static readonly HashSet<string> keyConcepts = SetOf("tombol-power", "resin", "tombol-lain");
        /// <summary>
        /// Lets an IFPM input with no known producer and no series part still get a station,
        /// provided its concept is one of these source rails.
        /// </summary>
        private static readonly HashSet<string> sourceRailConcepts = SetOf("vbus", "ovp", "pmid-otg", "baterai", "rail-sistem");
        private static readonly HashSet<string> busConcepts = SetOf("bus-dram", "bus-storage", "bus-pmic", "bus-pcie");
        /// <summary>
        /// AddSocSignals skips these concepts so that AddMemoryBrackets, which runs last, can draw
        /// them at Tahap 7. The bus ones are grouped there, and the reset ones get one station
        /// each.
        /// </summary>
        private static readonly HashSet<string> memoryBracketConcepts = SetOf("reset-dram", "reset-storage", "bus-dram", "bus-storage");
        /// <summary>
        /// Only IFPM outputs whose concept is in this set get a station in the second IFPM pass.
        /// This pass also drops On Demand and System Rail rows.
        /// </summary>
        private static readonly HashSet<string> ifpmOutputConcepts = SetOf("pmid-otg", "bypass", "lx", "flycap", "id-baterai", "sense-baterai", "vbus", "ovp");

        /// <summary>
        /// The pattern is unanchored, so any net containing one of these fragments anywhere, such
        /// as "VREG_CAM_1V8" or "PM_LED_EN", is dropped by IsIgnoredNet.
        /// </summary>
        private static readonly Regex peripheralNet = new("WLAN|WIFI|WL_|_BT|BT_|CAM|TOUCH|TSP|NFC|GPS|GNSS|AUDIO|AUD_|AU_|DISP|LCD|LCM|SENSOR|RIGEL|UWB|SIM|SD_|MSDC1|FP_|SPK|MIC|_BB_|BB_|MODEM|CODEC|HAPTIC|VIB|LED|WBG|WCN|CONN_|GRIP|SAR", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// "_EXTR" only matches at the end of a name. The other fragments match anywhere, so
        /// "DDR_ZQ0" is treated as a calibration net.
        /// </summary>
        private static readonly Regex calibrationNet = new("ZQ|RREF|REXT|RCAL|_EXTR$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Must match the whole name. "NC", "DNU", "NOCONNECT" and "NO_CONNECT" match, but "NC1"
        /// and "GND_1" do not.
        /// </summary>
        private static readonly Regex unconnectedNet = new("^(NC|GND|DNC|DNU|NO_?CONNECT)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches purely numeric names with an optional prefix, such as "123", "NET45", "N$7" or
        /// "$$$9". For these nets, ConceptOf and AddStation fall back to the pin name.
        /// </summary>
        private static readonly Regex anonymousNet = new(@"^(NET|N\$|\$\$\$)?\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored only at the start, so "VSYS_1" and "VBAT_SYS" match while "MAIN_VBAT" does not.
        /// </summary>
        private static readonly Regex systemRailNet = new("^(VPH_PWR|VSYS|PP_VDD_MAIN|VBAT|VBATT|V_BAT|VBAT_SYS)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Case-sensitive and anchored at the start, so "X1" and "Y3" match while "x1" and "CX1" do
        /// not.
        /// </summary>
        private static readonly Regex crystalDesignator = new(@"^[XY]\d", RegexOptions.CultureInvariant);
        /// <summary>
        /// An unanchored, case-insensitive match over pin name plus net name. Any text containing
        /// "ON", "KEY", "PWR" or "PON" therefore counts.
        /// </summary>
        private static readonly Regex powerKeyName = new("KEY|PWR|PON|ON", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Compares the IC class against every anchor class returned for the set, ignoring case. An
        /// empty or null class never matches.
        /// </summary>
        private static bool IsAnchorClass(string set, string kelas) {
            if (string.IsNullOrEmpty(kelas)) return false;
            foreach (var jangkar in TahapKategori.Jangkar(set))
                if (string.Equals(jangkar, kelas, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
            }

        /// <summary>
        /// Reads Bahasa.Inggris at call time. Texts built during Build are therefore fixed in
        /// whichever language was active then.
        /// </summary>
        internal static string Localize(string indonesia, string english)
            => Bahasa.Inggris ? english : indonesia;

        /// <summary>
        /// Used as Priority for Tier 1 rails in CompareNode, where lower values sort first.
        /// Concepts missing from this table get 60, which places them after every listed one.
        /// </summary>
        private static readonly Dictionary<string, int> conceptPriority = new(StringComparer.Ordinal) {
            { "rtc", 1 }, { "bypass", 2 }, { "referensi", 3 }, { "rail-xo", 5 }, { "mtk-vs", 10 }, { "pmic-masuk", 11 }, { "rail-core-soc", 20 },
            { "rail-sram", 22 }, { "rail-cpu", 24 }, { "rail-gpu", 26 }, { "rail-modem", 27 }, { "rail-io18", 30 }, { "apple-rail", 31 }, { "rail-analog", 32 },
            { "rail-io28", 33 }, { "rail-dram", 40 }, { "rail-storage", 45 }, { "rail-usb", 50 }, { "rail-efuse", 52 } };

        /// <summary>
        /// Maps an IC class to the kind prefix of its entity key. Classes not listed here get no
        /// key. "SoC" maps to "SOC", but EntityKey only accepts socRef itself as SOC. USB /
        /// Lightning controllers share the OVP kind.
        /// </summary>
        private static readonly Dictionary<string, string> classColumn = new(StringComparer.Ordinal) {
            { "SoC", "SOC" }, { "Flash", "MEM" }, { "RAM", "MEM" }, { "Main PMIC", "PMIC" }, { "Companion PMIC", "SUB" }, { "Source Power / IF PM", "IFPM" }, { "OVP / Load Switch", "OVP" }, { "USB / Lightning Controller", "OVP" }, { "External Regulator", "EXT" } };

        /// <summary>
        /// Any exception, including an index outside 0 to 4 of ladderSteps, yields an empty label
        /// instead of propagating.
        /// </summary>
        public static string LabelTangga(int i)
            { try { return TanggaBoot.Butir(ladderSteps[i]).Label; } catch (System.Exception) { return ""; } }

        /// <summary>
        /// The order of this array defines the five slot indexes of Sorotan.Tangga, and both
        /// Terjemahkan and LabelTangga rely on it.
        /// </summary>
        private static readonly AnakTangga[] ladderSteps = { AnakTangga.BromEdl, AnakTangga.Preloader, AnakTangga.Bootloader, AnakTangga.Sistem, AnakTangga.Android };

        /// <summary>
        /// Folds the seven older levels onto the five ladder slots. For example, 5 or 6 becomes
        /// slot 3 and 7 becomes slot 4. Any other value returns -1, which Terjemahkan skips.
        /// </summary>
        private static int LadderIndex(int tahapLama) {
            switch (tahapLama) {
                case 1: return 0;
                case 2 or 3: return 1;
                case 4: return 2;
                case 5 or 6: return 3;
                case 7: return 4;
                }
            return -1;
            }

        /// <summary>
        /// Works in four phases. First it collects role marks per rail group and per concept. Then
        /// it applies ladder marks, paints every station whose Konsep carries a mark, and finally
        /// projects marks of groups without a wired station onto a Tahap. For every slot, the mark
        /// with the higher RailPeta.Pangkat wins.
        /// </summary>
        public static Sorotan Terjemahkan(Hasil hasil, KeadaanDiagram keadaan) {
            var sorotan = new Sorotan();
            if (hasil is null || keadaan is null) return sorotan;
            // markByConcept holds the strongest mark seen for each member concept of any marked
            // rail group. Stations are matched against it by Konsep.
            var markByConcept = new Dictionary<string, BlockState>(StringComparer.Ordinal);
            var markByGroup = new Dictionary<string, BlockState>(StringComparer.Ordinal);
            var groups = LoadRailGroups();
            if (keadaan.Peran != null)
                foreach (var entry in keadaan.Peran) {
                    if (string.IsNullOrEmpty(entry.Key) || !IsMarked(entry.Value)) continue;
                    // A role key is either already a rail id or is converted from an older key.
                    // Keys that resolve to no known group fall through to the ladder branch below.
                    var railId = RailPeta.AdalahRail(entry.Key) ? entry.Key : RailPeta.RailDariLama(entry.Key);
                    if (!string.IsNullOrEmpty(railId) && groups.TryGetValue(railId, out var group)) {
                        // markByGroup keeps the strongest mark per rail group, used later for groups with no
                        // wired station on this board.
                        if (!markByGroup.TryGetValue(railId, out var current) || RailPeta.Pangkat(entry.Value) > RailPeta.Pangkat(current)) markByGroup[railId] = entry.Value;
                        // A concept that belongs to a group takes the strongest mark among all
                        // marked role entries of that group. A lower-ranked later entry never
                        // downgrades it.
                        foreach (var member in group.Members) if (!markByConcept.TryGetValue(member, out var existing) || RailPeta.Pangkat(entry.Value) > RailPeta.Pangkat(existing)) markByConcept[member] = entry.Value;
                        }
                    else { var ladderIndex = LadderIndex(RailPeta.TanggaLama(entry.Key)); if (ladderIndex >= 0 && RailPeta.Pangkat(entry.Value) > RailPeta.Pangkat(sorotan.Tangga[ladderIndex])) sorotan.Tangga[ladderIndex] = entry.Value; }
                    }
            // Explicit ladder marks in keadaan.Tangga follow the same rule as role marks: a slot
            // only changes when the new mark outranks the current one.
            if (keadaan.Tangga != null)
                for (int i = 0; i < ladderSteps.Length; i++)
                    if (keadaan.Tangga.TryGetValue(RantaiBoot.IdTangga(ladderSteps[i]), out var state) && IsMarked(state) && RailPeta.Pangkat(state) > RailPeta.Pangkat(sorotan.Tangga[i])) sorotan.Tangga[i] = state;
            // Every slot without a Suspect, Imbas or Proven mark is reset to Unknown, which is
            // what HasAny treats as empty.
            for (int i = 0; i < sorotan.Tangga.Length; i++) if (!IsMarked(sorotan.Tangga[i])) sorotan.Tangga[i] = BlockState.Unknown;
            // Only stations whose Konsep has a mark are painted. Because stations are in No order,
            // Pertama ends up as the lowest-numbered Suspect station.
            foreach (var station in hasil.Stasiun) {
                if (!string.IsNullOrEmpty(station.Konsep) && markByConcept.TryGetValue(station.Konsep, out var state)) {
                    sorotan.Stasiun[station.No] = state;
                    // markByConcept only holds marked states, so the final branch counts Proven
                    // stations. Each painted station is counted once.
                    if (state == BlockState.Suspect) { sorotan.Tersangka++; if (sorotan.Pertama == 0) sorotan.Pertama = station.No; } else if (state == BlockState.Imbas) sorotan.Imbas++; else sorotan.Terbukti++;
                    }
                }
            // Holds every Konsep that appears on at least one station, so a group can be tested
            // for any wired member.
            var wiredConcepts = new HashSet<string>(StringComparer.Ordinal);
            foreach (var station in hasil.Stasiun) if (!string.IsNullOrEmpty(station.Konsep)) wiredConcepts.Add(station.Konsep);
            // A marked group none of whose members is wired gets projected onto the Tahap its
            // Level maps to, and its short rail name is listed in TanpaKawat. Proven marks are
            // skipped here.
            foreach (var mark in markByGroup) {
                var group = groups[mark.Key];
                bool wired = false;
                foreach (var member in group.Members) if (wiredConcepts.Contains(member)) { wired = true; break; }
                if (wired || mark.Value == BlockState.Proven) continue;
                var tahap = TahapKategori.Petakan(hasil.Set, group.Level);
                if (!sorotan.Tahap.TryGetValue(tahap, out var existing) || RailPeta.Pangkat(mark.Value) > RailPeta.Pangkat(existing)) sorotan.Tahap[tahap] = mark.Value;
                var rail = RailPeta.Untuk(mark.Key);
                sorotan.TanpaKawat.Add(rail != null && !string.IsNullOrEmpty(rail.Pendek) ? rail.Pendek : mark.Key);
                }
            // Picks the smallest Tahap key holding Suspect. It stays 0 when no projected Tahap is
            // Suspect.
            foreach (var stage in sorotan.Tahap)
                if (stage.Value == BlockState.Suspect && (sorotan.TahapPertama == 0 || stage.Key < sorotan.TahapPertama)) sorotan.TahapPertama = stage.Key;
            return sorotan;
            }

        /// <summary>
        /// Only Suspect, Imbas and Proven count as marks. Every other BlockState leaves a slot
        /// untouched.
        /// </summary>
        private static bool IsMarked(BlockState state) {
            switch (state) {
                case BlockState.Suspect or BlockState.Imbas or BlockState.Proven: return true;
                default: return false;
                }
            }

        /// <summary>
        /// Built on first use and cached in railGroups. Keys come from RailPeta.IdRail, Level is
        /// mapped through TahapKategori.Petakan in Terjemahkan, and Members are concept ids
        /// compared with Stasiun.Konsep.
        /// </summary>
        private static Dictionary<string, RailGroup> LoadRailGroups() {
            var cache = railGroups;
            if (cache is not null) return cache;
            cache = new Dictionary<string, RailGroup>(StringComparer.Ordinal);
            // A repeated kategori and nomor pair would overwrite the earlier group, since the
            // dictionary indexer replaces.
            void Register(string kategori, int nomor, int level, string[] members) => cache[RailPeta.IdRail(kategori, nomor)] = new RailGroup { Level = level, Members = members };
            Register("Charger", 1, 1, new[] { "vbus", "ovp", "pmid-otg" });
            Register("Charger", 2, 1, new[] { "deteksi-charger" });
            Register("Charger", 3, 1, new[] { "usb-cc" });
            Register("Charger", 4, 1, new[] { "sense-baterai" });
            Register("Battery", 1, 1, new[] { "baterai" });
            Register("Battery", 2, 1, new[] { "rail-sistem", "power-path" });
            Register("Battery", 3, 1, new[] { "id-baterai" });
            Register("Battery", 4, 1, new[] { "suhu-baterai" });
            Register("Battery", 5, 2, new[] { "rtc" });
            Register("Reset & Power Sequence", 1, 3, new[] { "tombol-power", "resin", "kendali-power-on" });
            Register("Reset & Power Sequence", 2, 6, new[] { "power-hold" });
            Register("Reset & Power Sequence", 3, 6, new[] { "reset-pmic", "reset-hangat" });
            Register("Reset & Power Sequence", 4, 6, new[] { "bus-pmic" });
            Register("Reset & Power Sequence", 5, 5, new[] { "xtal", "rail-xo", "clock-buffer", "clock-32k", "clock-request" });
            Register("SoC Rail", 1, 4, new[] { "lx", "mtk-vs", "pmic-masuk" });
            Register("SoC Rail", 2, 4, new[] { "rail-core-soc", "rail-cpu", "rail-sram", "rail-gpu" });
            Register("SoC Rail", 3, 4, new[] { "rail-dram", "reset-dram", "bus-dram" });
            Register("SoC Rail", 4, 4, new[] { "rail-io18" });
            Register("SoC Rail", 5, 4, new[] { "rail-storage", "reset-storage", "bus-storage" });
            return railGroups = cache;
            }
        private static Dictionary<string, RailGroup> railGroups;
        /// <summary>
        /// Membership is ordinal and case-sensitive, so concept ids must match exactly.
        /// </summary>
        private static HashSet<string> SetOf(params string[] isi)
            => new HashSet<string>(isi, StringComparer.Ordinal);

        private sealed class RailGroup { public int Level; public string[] Members; }
        /// <summary>
        /// Stasiun maps station No to its mark, Tangga has one slot per ladder step, Tahap maps
        /// mapped Tahap numbers to marks, and TanpaKawat lists rails marked without a station.
        /// HasAny is false only when both maps are empty and every Tangga slot is Unknown.
        /// </summary>
        public sealed class Sorotan { public int Tersangka, Imbas, Terbukti, Pertama, TahapPertama; public readonly Dictionary<int, BlockState> Stasiun = new(); public readonly BlockState[] Tangga = new BlockState[5]; public readonly Dictionary<int, BlockState> Tahap = new(); public readonly List<string> TanpaKawat = new(); public bool HasAny { get { if (Stasiun.Count > 0 || Tahap.Count > 0) return true; foreach (var x in Tangga) if (x != BlockState.Unknown) return true; return false; } } }

        /// <summary>
        /// Holds the document indexes and all state for one map. result, usedNets, expanded and
        /// crystalName accumulate across the Add passes that Build calls in sequence.
        /// </summary>
        private sealed class MapBuilder {
            private readonly BerkasPmic.BoardDocument doc;
            public readonly string socRef;
            private readonly string pmicRef;
            private readonly string flashRef;
            private readonly string ramRef;
            private readonly Hasil result = new();
            /// <summary>
            /// Rows with a null Netname are grouped under the empty string, so lookups for ""
            /// return them.
            /// </summary>
            private readonly Dictionary<string, List<BerkasPmic.Baris>> rowsByNet = new(StringComparer.Ordinal);
            private readonly Dictionary<string, BerkasPmic.Rail> railsByNet = new(StringComparer.Ordinal);
            private readonly Dictionary<string, string> classByRef = new(StringComparer.Ordinal);
            private readonly Dictionary<string, string> partByRef = new(StringComparer.Ordinal);
            private readonly Dictionary<string, BerkasPmic.Regulator> regulatorsByRef = new(StringComparer.Ordinal);
            /// <summary>
            /// The first source that declares a net decides its kind. sourceNets keeps document
            /// order, so USB and battery stations follow it.
            /// </summary>
            private readonly Dictionary<string, string> sourceKind = new(StringComparer.Ordinal);
            private readonly List<string> sourceNets = new();
            /// <summary>
            /// Collects every pad net of every battery entry. Control and input passes use it to
            /// draw such nets from the BAT entity.
            /// </summary>
            private readonly HashSet<string> batteryPads = new(StringComparer.Ordinal);
            /// <summary>
            /// A net in this set gets no further station unless AddStation is called with ulang.
            /// Grouped stations add their member nets here by hand so later passes skip them.
            /// </summary>
            private readonly HashSet<string> usedNets = new(StringComparer.Ordinal);
            /// <summary>
            /// Regulator keys whose inputs and enables have already been drawn. A key is added
            /// before ExpandRegulator runs, so a loop between regulators stops after one visit.
            /// </summary>
            private readonly HashSet<string> expanded = new(StringComparer.Ordinal);
            private readonly string usbRef = "";
            private readonly string batteryRef = "";
            /// <summary>
            /// Set by AddClocks before it adds the XTAL station. EnsureEntity copies it into the
            /// crystal entity's Sub at that moment.
            /// </summary>
            private string crystalName = "";
            public MapBuilder(BerkasPmic.BoardDocument document) {
                doc = document;
                foreach (var row in document.Baris) {
                    if (row is null) continue;
                    var net = row.Netname ?? "";
                    if (!rowsByNet.TryGetValue(net, out var rows)) rowsByNet[net] = rows = new List<BerkasPmic.Baris>();
                    rows.Add(row);
                    }
                if (document.Rail is not null)
                    foreach (var rail in document.Rail)
                        if (rail is not null && !string.IsNullOrEmpty(rail.Net)) railsByNet[rail.Net] = rail;
                foreach (var ic in document.Ic) {
                    if (ic is null || string.IsNullOrEmpty(ic.Ref)) continue;
                    classByRef[ic.Ref] = ic.Kelas ?? "";
                    partByRef[ic.Ref] = ic.Part ?? "";
                    // socRef is the first IC, in document order, whose class is an anchor class
                    // for the set. pmicRef is the first with class "Main PMIC".
                    if (socRef is null && IsAnchorClass(document.SetTahap, ic.Kelas)) socRef = ic.Ref;
                    if (pmicRef is null && ic.Kelas == "Main PMIC") pmicRef = ic.Ref;
                    }
                if (document.Regulator is not null)
                    foreach (var regulator in document.Regulator)
                        if (regulator is not null && !string.IsNullOrEmpty(regulator.Ref)) regulatorsByRef[regulator.Ref] = regulator;
                if (document.Memori is not null) {
                    // An empty or missing Ic leaves the reference null. Flash and RAM may name the
                    // same IC, which EnsureEntity shows as "RAM + FLASH".
                    flashRef = document.Memori.Flash is not null && !string.IsNullOrEmpty(document.Memori.Flash.Ic) ? document.Memori.Flash.Ic : null;
                    ramRef = document.Memori.Ram is not null && !string.IsNullOrEmpty(document.Memori.Ram.Ic) ? document.Memori.Ram.Ic : null;
                    }
                if (document.Sumber is not null)
                    foreach (var sumber in document.Sumber) {
                        if (sumber is null || sumber.Net is null) continue;
                        // Only Jenis equal to "USB", in any case, is USB. Every other value,
                        // including null, is treated as a battery source.
                        var kind = string.Equals(sumber.Jenis, "USB", StringComparison.OrdinalIgnoreCase) ? "USB" : "BAT";
                        foreach (var net in sumber.Net)
                            if (!string.IsNullOrEmpty(net) && !sourceKind.ContainsKey(net)) { sourceKind[net] = kind; sourceNets.Add(net); }
                        }
                if (document.Luar is not null) {
                    // Only the first USB entry and the first battery entry give the Sub text of
                    // those entities. Pads are still gathered from all battery entries.
                    if (document.Luar.Usb is not null && document.Luar.Usb.Count > 0 && document.Luar.Usb[0] is not null) usbRef = document.Luar.Usb[0].Ref ?? "";
                    if (document.Luar.Baterai is not null) {
                        if (document.Luar.Baterai.Count > 0 && document.Luar.Baterai[0] is not null) batteryRef = document.Luar.Baterai[0].Ref ?? "";
                        foreach (var baterai in document.Luar.Baterai)
                            if (baterai is not null && baterai.Pad is not null)
                                foreach (var pad in baterai.Pad)
                                    if (pad is not null && !string.IsNullOrEmpty(pad.Net)) batteryPads.Add(pad.Net);
                        }
                    }
                result.Localizer = PinAt;
                }

            /// <summary>
            /// Returns null for ICs that get no entity. For example, flashRef gives "MEM:U4" and a
            /// "Main PMIC" class gives "PMIC:U2". Another IC of class SoC gives null, because only
            /// socRef becomes "SOC".
            /// </summary>
            private string EntityKey(string icRef) {
                if (string.IsNullOrEmpty(icRef)) return null;
                if (icRef == "usb") return "USB";
                if (icRef == "battery") return "BAT";
                if (icRef == socRef) return "SOC";
                if (icRef == flashRef || icRef == ramRef) return "MEM:" + icRef;
                if (!classByRef.TryGetValue(icRef, out var kelas) || !classColumn.TryGetValue(kelas, out var kind)) return null;
                if (kind == "SOC") return null;
                return kind + ":" + icRef;
                }

            /// <summary>
            /// The text before the first colon is the kind, so "PMIC:U2" gives "PMIC". Keys without
            /// a colon, such as "SOC" or "USB", are their own kind.
            /// </summary>
            private static string KindOf(string key) {
                int colon = key.IndexOf(':');
                return colon >= 0 ? key.Substring(0, colon) : key;
                }

            /// <summary>
            /// The text after the first colon is the reference, so "EXT:U7" gives "U7". A key
            /// without a colon is returned whole.
            /// </summary>
            private static string RefOf(string key) {
                int colon = key.IndexOf(':');
                return colon >= 0 ? key.Substring(colon + 1) : key;
                }

            /// <summary>
            /// Column order runs left to right: sources and keys, OVP, IFPM, main PMIC, companion
            /// and external regulators, SoC, then memory and anything else. AddStation and the rail
            /// passes compare these numbers to decide which end is upstream.
            /// </summary>
            private static int Column(string key) {
                switch (KindOf(key)) {
                    case "USB": case "BAT": case "KEY": case "XTAL": return 0;
                    case "OVP": return 1;
                    case "IFPM": return 2;
                    case "PMIC": return 3;
                    case "SUB": case "EXT": return 4;
                    case "SOC": return 5;
                    default: return 6;
                    }
                }

            /// <summary>
            /// Creates the entity only once per key. Later calls return at once, so a Sub built
            /// from state such as crystalName is fixed when the key is first seen.
            /// </summary>
            private void EnsureEntity(string key) {
                if (result.Entitas.ContainsKey(key)) return;
                var entity = new Entitas { Kunci = key, Kolom = Column(key) };
                string kind = KindOf(key);
                string icRef = RefOf(key);
                partByRef.TryGetValue(icRef, out var part);
                part ??= "";
                switch (kind) {
                    case "SOC":
                        entity.Nama = "SoC";
                        entity.Sub = socRef + (doc.Chipset != null && !string.IsNullOrEmpty(doc.Chipset.Nama) ? " · " + doc.Chipset.Nama : "");
                        break;
                    case "USB":
                        entity.Nama = "USB";
                        entity.Sub = usbRef;
                        break;
                    case "BAT":
                        entity.Nama = Localize("BATERAI", "BATTERY");
                        entity.Sub = batteryRef;
                        break;
                    case "KEY":
                        entity.Nama = Localize("TOMBOL", "KEYS");
                        entity.Sub = "power · volume";
                        break;
                    case "XTAL":
                        entity.Nama = Localize("KRISTAL", "CRYSTAL");
                        entity.Sub = crystalName;
                        break;
                    case "MEM": {
                        // flashName and ramName are only taken when this IC is the declared flash
                        // or RAM. isFlash and isRam also accept other ICs by class. For example,
                        // if flashRef and ramRef are both "U4", both flags are true.
                        string flashName = icRef == flashRef && doc.Memori != null && doc.Memori.Flash != null ? doc.Memori.Flash.Nama : null;
                        string ramName = icRef == ramRef && doc.Memori != null && doc.Memori.Ram != null ? doc.Memori.Ram.Nama : null;
                        classByRef.TryGetValue(icRef, out var kelas);
                        bool isFlash = icRef == flashRef || icRef != ramRef && kelas == "Flash";
                        bool isRam = icRef == ramRef || icRef != flashRef && kelas == "RAM";
                        entity.Nama = isFlash && isRam ? "RAM + FLASH" : isFlash ? "FLASH" : "RAM";
                        var names = new List<string>();
                        if (!string.IsNullOrEmpty(flashName)) names.Add(flashName);
                        if (!string.IsNullOrEmpty(ramName)) names.Add(ramName);
                        entity.Sub = icRef + (names.Count > 0 ? " · " + string.Join(" + ", names) : "");
                        break;
                        }
                    case "SUB":
                    case "PMIC":
                        // Both PMIC and SUB kinds use this branch. Only pmicRef is named MAIN
                        // PMIC, and a second IC of class Main PMIC is shown as SUB PMIC.
                        entity.Nama = icRef == pmicRef ? "MAIN PMIC" : "SUB PMIC";
                        entity.Sub = icRef + (part.Length > 0 ? " · " + part : "");
                        break;
                    case "IFPM":
                        entity.Nama = "SOURCE POWER / IF PM";
                        entity.Sub = icRef + (part.Length > 0 ? " · " + part : "");
                        break;
                    case "OVP": {
                        classByRef.TryGetValue(icRef, out var kelas);
                        // The OVP kind covers two classes. Anything other than "OVP / Load Switch"
                        // is shown as a USB controller.
                        entity.Nama = kelas == "OVP / Load Switch" ? "OVP" : "USB CONTROLLER";
                        entity.Sub = icRef;
                        break;
                        }
                    default: {
                        regulatorsByRef.TryGetValue(icRef, out var reg);
                        entity.Nama = icRef;
                        // EXT and any unlisted kind take the regulator's Jenis, else its Tipe,
                        // else "regulator". The result is always lowercased, so "Buck" becomes
                        // "buck".
                        string jenis = reg != null ? (string.IsNullOrEmpty(reg.Jenis) ? reg.Tipe ?? "" : reg.Jenis) : "";
                        entity.Sub = (jenis.Length > 0 ? jenis : "regulator").ToLowerInvariant();
                        break;
                        }
                    }
                result.Entitas[key] = entity;
                }

            /// <summary>
            /// Returns a new list each time: empty for a null or unknown net, and every row of the
            /// net when ic is null.
            /// </summary>
            private List<BerkasPmic.Baris> RowsOnNet(string net, string ic) {
                var rows = new List<BerkasPmic.Baris>();
                if (net == null || !rowsByNet.TryGetValue(net, out var netRows)) return rows;
                foreach (var row in netRows) if (ic == null || row.Ic == ic) rows.Add(row);
                return rows;
                }

            /// <summary>
            /// Scans all document rows on every call. A null kelompok accepts any group, and an
            /// empty fungsi list accepts any function.
            /// </summary>
            private List<BerkasPmic.Baris> PinsOf(string ic, string kelompok, params string[] fungsi) {
                var pins = new List<BerkasPmic.Baris>();
                foreach (var row in doc.Baris) {
                    if (row == null || row.Ic != ic) continue;
                    if (kelompok != null && row.Kelompok != kelompok) continue;
                    if (fungsi == null || fungsi.Length == 0 || Array.IndexOf(fungsi, row.Fungsi) >= 0) pins.Add(row);
                    }
                return pins;
                }

            private BerkasPmic.Rail RailOf(string net)
                => net != null && railsByNet.TryGetValue(net, out var rail) ? rail : null;

            /// <summary>
            /// Returns "" for a null or empty list, or when the first item is null. Later items are
            /// never looked at.
            /// </summary>
            private static string FirstOf(List<string> list)
                => list == null || list.Count <= 0 || list[0] == null ? "" : list[0];

            /// <summary>
            /// Keeps the text before the first " / ", so "B7 / PWRKEY" gives "B7". A pin without
            /// that separator is returned unchanged.
            /// </summary>
            private static string PinHead(string pin) {
                if (string.IsNullOrEmpty(pin)) return "";
                int slash = pin.IndexOf(" / ", StringComparison.Ordinal);
                return slash >= 0 ? pin.Substring(0, slash) : pin;
                }

            /// <summary>
            /// For an anonymous net, the dictionary lookup uses the pin head instead. For example,
            /// net "N$12" on pin "B7 / PWRKEY" is looked up as "B7".
            /// </summary>
            private KamusNet.Konsep ConceptOf(string net, BerkasPmic.Baris row) {
                string key = net ?? "";
                if (anonymousNet.IsMatch(key) && row != null && !string.IsNullOrEmpty(row.Pin)) key = PinHead(row.Pin);
                return KamusNet.Cari(key, row?.Fungsi, row?.Jenis, out KamusNet.Asal _);
                }

            private static string IdOf(KamusNet.Konsep konsep)
                => konsep?.Id ?? "";

            /// <summary>
            /// Null concepts and concepts without Keluhan are never boot-critical.
            /// </summary>
            private static bool IsBootCritical(KamusNet.Konsep konsep) {
                if (konsep == null || konsep.Keluhan == null) return false;
                foreach (var keluhan in konsep.Keluhan) if (keluhan != null && bootFaults.Contains(keluhan)) return true;
                return false;
                }

            /// <summary>
            /// A concept is relevant only when it is boot-critical, is not one of the generic
            /// signals, and is not "referensi".
            /// </summary>
            private static bool IsRelevant(KamusNet.Konsep konsep)
                => konsep != null && !genericSignals.Contains(IdOf(konsep)) && IdOf(konsep) != "referensi" && IsBootCritical(konsep);

            /// <summary>
            /// Null or empty names count as ignored, as do names matching the unconnected,
            /// calibration or peripheral patterns.
            /// </summary>
            private static bool IsIgnoredNet(string net)
                => string.IsNullOrEmpty(net) || unconnectedNet.IsMatch(net) || calibrationNet.IsMatch(net) || peripheralNet.IsMatch(net);

            /// <summary>
            /// Collects rows of other ICs on the same net, plus rows of other ICs on Seri[1], the
            /// net past a series part. Rows of the pin's own IC are always excluded.
            /// </summary>
            private List<BerkasPmic.Baris> Neighbours(BerkasPmic.Baris row) {
                var neighbours = new List<BerkasPmic.Baris>();
                foreach (var other in RowsOnNet(row.Netname, null)) if (other.Ic != row.Ic) neighbours.Add(other);
                if (row.Seri != null && row.Seri.Count >= 2)
                    foreach (var beyond in RowsOnNet(row.Seri[1], null)) if (beyond.Ic != row.Ic) neighbours.Add(beyond);
                return neighbours;
                }

            /// <summary>
            /// With Seri ["R12", "VBAT"] this gives "← VBAT via R12", or "lewat" in Indonesian.
            /// Without at least two series entries, the fallback is returned.
            /// </summary>
            private static string ViaNote(BerkasPmic.Baris row, string fallback) {
                if (row != null && row.Seri != null && row.Seri.Count >= 2) return "← " + row.Seri[1] + Localize(" lewat ", " via ") + row.Seri[0];
                return fallback;
                }

            /// <summary>
            /// Joins up to max entries of Ujung. For example, with max 2 and ends ["TP5", "C10",
            /// "R3"] it gives "← TP5 / C10". No ends gives "← ?".
            /// </summary>
            private static string EndsNote(BerkasPmic.Baris row, int max) {
                if (row == null || row.Ujung == null || row.Ujung.Count == 0) return "← ?";
                var ends = new List<string>();
                for (int index = 0; index < row.Ujung.Count && index < max; index++) ends.Add(row.Ujung[index]);
                return "← " + string.Join(" / ", ends);
                }

            /// <summary>
            /// Maps a pin group to a station Jenis. Any group other than POWER, DATA or CLOCK,
            /// including null, becomes 'k'.
            /// </summary>
            private static char KindChar(string kelompok) {
                switch (kelompok ?? "") {
                    case "POWER": return 'v';
                    case "DATA": return 'd';
                    case "CLOCK": return 'c';
                    default: return 'k';
                    }
                }

            /// <summary>
            /// Virtual entities have no pins, so they return "". For IC entities, it returns the
            /// first non-empty Pin that the entity's IC has on the net.
            /// </summary>
            private string PinAt(string net, string entityKey) {
                if (string.IsNullOrEmpty(entityKey)) return "";
                string kind = KindOf(entityKey);
                if (kind == "USB" || kind == "BAT" || kind == "KEY" || kind == "XTAL") return "";
                string icRef = kind == "SOC" ? socRef : RefOf(entityKey);
                foreach (var row in RowsOnNet(net, icRef)) if (!string.IsNullOrEmpty(row.Pin)) return row.Pin;
                return "";
                }

            /// <summary>
            /// This is the only place stations are created. It enforces one station per net, moves
            /// same-column targets into a note, ensures both entities exist, resolves row and
            /// concept, and lets rail data override row data. It returns null when the net was
            /// already claimed.
            /// </summary>
            private Stasiun AddStation(int tahap, string net, string src, string dst, char jenis, BerkasPmic.Baris row, KamusNet.Konsep konsep = null, string catatan = "", string juga = "", string tpCatatan = "", string label = null, char arah = 'r', bool mem = false, bool redup = false, bool belum = false, string memKe = "", string urut = "", string pinDst = "", bool ulang = false, List<string> anggota = null) {
                // The net is marked used even for ulang calls. Grouped stations pass suffixed keys
                // such as "VDD#bus" so they do not collide with the plain net.
                if (usedNets.Contains(net) && !ulang) return null;
                usedNets.Add(net);
                // Two different entities in the same column cannot be linked. For example,
                // "SUB:U5" to "EXT:U7" (both column 4) keeps U5 as source, drops Dst and notes "→
                // U7" unless a note was given.
                if (src != null && dst != null && src != dst && Column(src) == Column(dst)) {
                    if (string.IsNullOrEmpty(tpCatatan)) tpCatatan = "→ " + RefOf(dst);
                    dst = null;
                    }
                if (src != null && dst != null && src == dst) dst = null;
                if (src != null) EnsureEntity(src);
                if (dst != null) EnsureEntity(dst);
                string asli = net;
                // Cuts from the first '#' only when it is not the first character, so "VDD#dc"
                // gives "VDD" while a name starting with '#' stays whole.
                int cut = asli.IndexOf('#');
                if (cut > 0) asli = asli.Substring(0, cut);
                // Stations added without a row take the first row found on the bare net. Their
                // Nilai, Dioda and Tp values then come from that row.
                if (row == null) { var rows = RowsOnNet(asli, null); if (rows.Count > 0) row = rows[0]; }
                konsep ??= ConceptOf(asli, row);
                // For Nilai, JenisDaya and Aktif, a non-empty rail value wins over the row value.
                // Both missing gives "".
                var rail = RailOf(asli);
                var st = new Stasiun {
                    Tahap = tahap, Net = net, NetAsli = asli, Label = label ?? asli,
                    Src = src, Dst = dst, Jenis = jenis, Arah = arah, Konsep = IdOf(konsep),
                    Nilai = rail != null && !string.IsNullOrEmpty(rail.Nilai) ? rail.Nilai : row?.Nilai ?? "",
                    JenisDaya = rail != null && !string.IsNullOrEmpty(rail.Jenis) ? rail.Jenis : row?.Jenis ?? "",
                    Aktif = rail != null && !string.IsNullOrEmpty(rail.Aktif) ? rail.Aktif : row?.Aktif ?? "",
                    Dioda = row != null ? FirstOf(row.Dioda) : "",
                    Tp = row != null ? FirstOf(row.Ujung) : "",
                    TpCatatan = tpCatatan ?? "", PinDst = pinDst ?? "", Catatan = catatan ?? "", Juga = juga ?? "",
                    Mem = mem, MemKe = memKe ?? "", Redup = redup, Belum = belum, Urut = urut ?? "", Anggota = anggota };
                // Only default labels are rewritten. An anonymous net such as "N$12" on pin "B7 /
                // PWRKEY" is labelled "B7 (N$12)".
                if (label == null && anonymousNet.IsMatch(asli) && row != null && !string.IsNullOrEmpty(row.Pin)) st.Label = PinHead(row.Pin) + " (" + asli + ")";
                result.Stasiun.Add(st);
                return st;
                }

            /// <summary>
            /// Remaps each Tahap through TahapKategori.Petakan, then sorts by the new Tahap. The
            /// remap and sort are skipped entirely when SamaPonsel reports the set as the same.
            /// </summary>
            private void SortByStage() {
                string set = doc.SetTahap ?? "";
                if (TahapKategori.SamaPonsel(set)) return;
                var ordered = new List<KeyValuePair<int, Stasiun>>();
                for (int i = 0; i < result.Stasiun.Count; i++) {
                    var station = result.Stasiun[i];
                    station.Tahap = TahapKategori.Petakan(set, station.Tahap);
                    ordered.Add(new KeyValuePair<int, Stasiun>(i, station));
                    }
                // List.Sort is not stable, so the original index is carried as a tiebreak.
                // Stations with equal Tahap keep the order the passes added them in.
                ordered.Sort(SortComparers.CompareStation);
                result.Stasiun.Clear();
                foreach (var entry in ordered) result.Stasiun.Add(entry.Value);
                }

            /// <summary>
            /// The order of the passes matters, because usedNets lets earlier passes claim nets
            /// first. For example, a PMIC output already drawn as always-on is not drawn again as
            /// an SoC rail. Numbering happens only after sorting.
            /// </summary>
            public Hasil Build() {
                var ovpRefs = new List<string>(); var ifpmRefs = new List<string>();
                // ovpRefs takes every class mapped to the OVP kind, including USB / Lightning
                // controllers. ifpmRefs takes only the exact IF PM class.
                foreach (var ic in doc.Ic) { if (ic is null || string.IsNullOrEmpty(ic.Ref)) continue; if (ic.Kelas != null && classColumn.TryGetValue(ic.Kelas, out var column) && column == "OVP") ovpRefs.Add(ic.Ref); if (ic.Kelas == "Source Power / IF PM") ifpmRefs.Add(ic.Ref); }
                // The SoC itself is never a memory ref, and a shared flash and RAM IC appears
                // once.
                var memoryRefs = new List<string>(); if (flashRef != null && flashRef != socRef) memoryRefs.Add(flashRef); if (ramRef != null && ramRef != socRef && ramRef != flashRef) memoryRefs.Add(ramRef);
                var pmicKey = pmicRef is null ? null : "PMIC:" + pmicRef;
                AddSources(ovpRefs, ifpmRefs, pmicKey);
                // Without a main PMIC, its outputs and power controls are skipped. AddSources then
                // also returns before its PMIC part.
                if (pmicKey != null) { AddPmicOutputs(pmicKey, memoryRefs); AddPowerControls(pmicKey); }
                var railSources = AddSocRails(memoryRefs);
                AddClocks(pmicKey);
                AddSocSignals();
                AddMemoryBrackets();
                // Numbers are assigned after sorting, so No follows the final order that
                // Terjemahkan relies on.
                SortByStage();
                for (int index = 0; index < result.Stasiun.Count; index++) result.Stasiun[index].No = index + 1;
                // Each rail net counts at most once toward MasukSoc and once toward MasukMem,
                // whatever number of memory ICs it feeds.
                foreach (var rail in railSources) { if (rail.Value.Contains("SOC")) result.MasukSoc++; foreach (var source in rail.Value) if (source.StartsWith("MEM:", StringComparison.Ordinal)) { result.MasukMem++; break; } }
                foreach (var station in result.Stasiun) { if (station.Belum) result.Belum++; if (station.Redup) result.Redup++; if (station.Urut == "datasheet") result.UrutDatasheet++; if (station.Urut == "umum") result.UrutUmum++; }
                return result;
                }

            /// <summary>
            /// Adds every Tahap 1 station in this order: USB entry, OVP outputs, then per IFPM its
            /// inputs, outputs, controls, battery source nets and system rail. After that come PMIC
            /// inputs, PMIC charger controls and charger-detect pins.
            /// </summary>
            private void AddSources(List<string> ovpRefs, List<string> ifpmRefs, string pmicKey) {
                foreach (var sourceNet in sourceNets) {
                    // For each USB source net, only the first row on an OVP or IFPM IC gets a
                    // station from USB. Rows on other ICs are passed over.
                    if (sourceKind[sourceNet] != "USB") continue;
                    foreach (var row in RowsOnNet(sourceNet, null)) {
                        var entityKey = EntityKey(row.Ic);
                        if (entityKey is null) continue;
                        if (KindOf(entityKey) == "OVP" || KindOf(entityKey) == "IFPM") { AddStation(1, sourceNet, "USB", entityKey, 'v', row); break; }
                        }
                    }
                foreach (var ovpRef in ovpRefs)
                    foreach (var row in PinsOf(ovpRef, "POWER", "Output")) {
                        string net = row.Netname ?? "";
                        string upstream = FindUpstream(net, ovpRef, "IFPM");
                        string via = "";
                        if (upstream is not null) { var seriesRow = SeriesRow(net, RefOf(upstream)); if (seriesRow is not null) via = (string.IsNullOrEmpty(seriesRow.Pin) ? seriesRow.Netname : seriesRow.Pin) + Localize(" (lewat ", " (via ") + seriesRow.Seri[0] + ")"; }
                        AddStation(1, net, "OVP:" + ovpRef, upstream, 'v', row, pinDst: via);
                        }
                foreach (var ifpmRef in ifpmRefs) {
                    var ifpmKey = "IFPM:" + ifpmRef;
                    foreach (var row in PinsOf(ifpmRef, "POWER", "Input")) {
                        string net = row.Netname ?? "";
                        // Nets already drawn, system rails and unconnected names are skipped here.
                        // System rails are drawn by the later output pass of this loop.
                        if (usedNets.Contains(net) || systemRailNet.IsMatch(net) || unconnectedNet.IsMatch(net)) continue;
                        var rail = RailOf(net);
                        string upstream = EntityKey(rail?.Dari);
                        bool hasSeries = row.Seri != null && row.Seri.Count >= 2;
                        var konsep = ConceptOf(net, row);
                        // An input is dropped only when all three are missing: a known producer, a
                        // series part, and a source-rail concept.
                        if (upstream is null && !hasSeries && !sourceRailConcepts.Contains(IdOf(konsep))) continue;
                        // A producer left of the IFPM becomes the source. A producer in the same
                        // or a later column only appears in the note, together with its pin from
                        // PinAt.
                        if (upstream != null && upstream != ifpmKey && Column(upstream) < Column(ifpmKey)) AddStation(1, net, upstream, ifpmKey, 'v', row);
                        else if (upstream != null && upstream != ifpmKey) AddStation(1, net, null, ifpmKey, 'v', row, catatan: ("← " + RefOf(upstream) + " " + PinAt(net, upstream)).Trim());
                        else AddStation(1, net, null, ifpmKey, 'v', row, catatan: ViaNote(row, "← ?"));
                        }
                    foreach (var row in PinsOf(ifpmRef, "POWER", "Output", "Switching node", "Bypass / internal LDO")) {
                        string net = row.Netname ?? "";
                        if (usedNets.Contains(net) || IsIgnoredNet(net)) continue;
                        var konsep = ConceptOf(net, row);
                        // Outputs that are On Demand or System Rail are left out here. The system
                        // rail is handled by the last IFPM pass.
                        if (!ifpmOutputConcepts.Contains(IdOf(konsep)) || row.Aktif == "On Demand" || row.Jenis == "System Rail") continue;
                        string cat = row.Seri != null && row.Seri.Count >= 2 ? row.Seri[0] + " → " + row.Seri[1] : "";
                        AddStation(1, net, ifpmKey, null, 'v', row, konsep, tpCatatan: cat);
                        }
                    // Looks at control pins and at power pins whose function is "Feedback &
                    // sense". Pins whose Arah is "out" are skipped.
                    foreach (var row in PinsOf(ifpmRef, null)) {
                        if (row.Kelompok != "ENABLE & CONTROL" && row.Kelompok != "POWER") continue;
                        if (row.Kelompok == "POWER" && row.Fungsi != "Feedback & sense") continue;
                        string net = row.Netname ?? "";
                        if (usedNets.Contains(net) || unconnectedNet.IsMatch(net)) continue;
                        var konsep = ConceptOf(net, row); string konsepId = IdOf(konsep);
                        if (!chargerControlConcepts.Contains(konsepId) && !keyConcepts.Contains(konsepId)) continue;
                        if (row.Arah == "out") continue;
                        if (keyConcepts.Contains(konsepId)) { AddStation(1, net, "KEY", ifpmKey, 'k', row, konsep); continue; }
                        // Battery pads and battery concepts are drawn from BAT, with Jenis taken
                        // from the pin group.
                        if (batteryPads.Contains(net) || konsepId == "suhu-baterai" || konsepId == "id-baterai" || konsepId == "sense-baterai") { AddStation(1, net, "BAT", ifpmKey, KindChar(row.Kelompok), row, konsep); continue; }
                        BerkasPmic.Baris driver = null;
                        // The first neighbour pin with Arah "out" is taken as the driver.
                        foreach (var neighbour in Neighbours(row)) if (neighbour.Arah == "out") { driver = neighbour; break; }
                        string driverKey = driver is null ? null : EntityKey(driver.Ic);
                        string note = row.Seri != null && row.Seri.Count >= 2 ? ViaNote(row, "") : driver != null ? ("← " + driver.Ic + " " + driver.Pin).Trim() : EndsNote(row, 1);
                        // A driver that is the SoC, is this IFPM or has no entity gives an
                        // open-ended station with a note. Any other keyed driver becomes the
                        // source.
                        if (driverKey is null || driverKey == "SOC" || driverKey == ifpmKey) AddStation(1, net, null, ifpmKey, KindChar(row.Kelompok), row, konsep, note);
                        else AddStation(1, net, driverKey, ifpmKey, KindChar(row.Kelompok), row, konsep);
                        }
                    // Battery source nets that reach this IFPM are drawn from BAT using the first
                    // matching row. A net already claimed is skipped by AddStation.
                    foreach (var net in sourceNets) {
                        if (sourceKind[net] != "BAT") continue;
                        var rows = RowsOnNet(net, ifpmRef);
                        if (rows.Count > 0) AddStation(1, net, "BAT", ifpmKey, 'v', rows[0]);
                        }
                    foreach (var row in PinsOf(ifpmRef, "POWER", "Output")) {
                        string net = row.Netname ?? "";
                        if (IsIgnoredNet(net) || pmicKey == null) continue;
                        var konsep = ConceptOf(net, row);
                        // Picks the system rail, either by concept or by a System Rail row on a
                        // system-rail name. Juga lists up to four other ICs on it in ordinal
                        // order, with "…" when there are more.
                        if (IdOf(konsep) == "rail-sistem" || row.Jenis == "System Rail" && systemRailNet.IsMatch(net)) {
                            var otherIcs = new SortedSet<string>(StringComparer.Ordinal);
                            foreach (var railRow in RowsOnNet(net, null)) { if (railRow.Ic != ifpmRef && railRow.Ic != pmicRef && !string.IsNullOrEmpty(railRow.Ic)) otherIcs.Add(railRow.Ic); }
                            string also = "";
                            if (otherIcs.Count > 0) { var shown = new List<string>(); foreach (var ic in otherIcs) { if (shown.Count == 4) break; shown.Add(ic); } also = Localize("juga ke ", "also to ") + string.Join(" · ", shown) + (otherIcs.Count > 4 ? " …" : ""); }
                            // The rail only links to the main PMIC when the PMIC has a row on the
                            // same net. Otherwise it ends open at the IFPM.
                            if (RowsOnNet(net, pmicRef).Count > 0) AddStation(1, net, ifpmKey, pmicKey, 'v', row, konsep, juga: also);
                            else AddStation(1, net, ifpmKey, null, 'v', row, konsep, juga: also);
                            }
                        }
                    }
                if (pmicKey is null) return;

                // Covers PMIC power pins whose function is Input, Battery, or Feedback & sense.
                // Only system-rail, pmic-masuk, vbus, battery and sense concepts, or declared
                // source nets, pass the next filter.
                foreach (var row in PinsOf(pmicRef, "POWER", "Input", "Battery", "Feedback & sense")) {
                    string net = row.Netname ?? "";
                    if (usedNets.Contains(net)) continue;
                    var konsep = ConceptOf(net, row);
                    string konsepId = IdOf(konsep);
                    if (konsepId != "rail-sistem" && konsepId != "pmic-masuk" && konsepId != "vbus" && konsepId != "baterai" && konsepId != "sense-baterai" && !sourceKind.ContainsKey(net)) continue;
                    // A declared source net is drawn from "USB" or "BAT", which equal the entity
                    // keys of those virtual entities.
                    if (sourceKind.ContainsKey(net)) { AddStation(1, net, sourceKind[net], pmicKey, 'v', row, konsep); continue; }
                    if (batteryPads.Contains(net)) { AddStation(1, net, "BAT", pmicKey, 'v', row, konsep); continue; }
                    var rail = RailOf(net);
                    var producer = EntityKey(rail?.Dari);
                    // Only producers in columns 0 to 2 (sources, OVP, IFPM) become the source.
                    // Anything else leaves the station open, with a series note or "← ?".
                    if (producer != null && producer != pmicKey && Column(producer) < 3) AddStation(1, net, producer, pmicKey, 'v', row, konsep);
                    else AddStation(1, net, null, pmicKey, 'v', row, konsep, ViaNote(row, "← ?"));
                    }
                // Battery ID concepts and battery pads on PMIC control pins are drawn from BAT.
                // Inputs with concept charger-kendali get an open station with a series or end
                // note.
                foreach (var row in PinsOf(pmicRef, "ENABLE & CONTROL")) {
                    string net = row.Netname ?? "";
                    var konsep = ConceptOf(net, row);
                    if (IdOf(konsep) == "id-baterai" || batteryPads.Contains(net)) { AddStation(1, net, "BAT", pmicKey, 'k', row, konsep); continue; }
                    if (IdOf(konsep) != "charger-kendali" || row.Arah == "out") continue;
                    AddStation(1, net, null, pmicKey, 'k', row, konsep, ViaNote(row, EndsNote(row, 2)));
                    }
                // Every PMIC data pin with concept deteksi-charger is gathered into one station.
                // The label names at most two nets, and all of them are claimed before the grouped
                // "#dc" station is added.
                var chargerDetect = new List<BerkasPmic.Baris>();
                foreach (var row in PinsOf(pmicRef, "DATA")) if (IdOf(ConceptOf(row.Netname, row)) == "deteksi-charger") chargerDetect.Add(row);
                if (chargerDetect.Count > 0) {
                    var names = new List<string>();
                    foreach (var row in chargerDetect) { if (names.Count < 2) names.Add(row.Netname); usedNets.Add(row.Netname ?? ""); }
                    AddStation(1, chargerDetect[0].Netname + "#dc", pmicKey, null, 'd', chargerDetect[0], tpCatatan: "↔ SoC", label: string.Join(" / ", names), ulang: true);
                    }
                }

            /// <summary>
            /// Finds a row of the given IC that reaches this net through a series part, meaning its
            /// Seri[1] equals the net. Returns null when no such row exists.
            /// </summary>
            private BerkasPmic.Baris SeriesRow(string net, string ic) {
                foreach (var rows in rowsByNet.Values)
                    foreach (var row in rows)
                        if (row.Ic == ic && row.Seri != null && row.Seri.Count >= 2 && row.Seri[1] == net)
                            return row;
                return null;
                }

            /// <summary>
            /// Tries three passes. First an IC of the wanted kind reaching the net through a series
            /// part, then an IC of that kind directly on the net, then any keyed IC on the net. The
            /// calling IC is excluded throughout, and null means nothing was found.
            /// </summary>
            private string FindUpstream(string net, string ic, string kind) {
                foreach (var rows in rowsByNet.Values)
                    foreach (var row in rows) {
                        if (row.Seri is null || row.Seri.Count < 2 || row.Seri[1] != net || row.Ic == ic) continue;
                        var key = EntityKey(row.Ic);
                        if (key != null && KindOf(key) == kind) return key;
                        }
                foreach (var row in RowsOnNet(net, null)) { var key = EntityKey(row.Ic); if (row.Ic != ic && key != null && KindOf(key) == kind) return key; }
                foreach (var row in RowsOnNet(net, null)) { var key = EntityKey(row.Ic); if (row.Ic != ic && key != null) return key; }
                return null;
                }

            /// <summary>
            /// Draws PMIC outputs at Tahap 2 when they are always on, or when their concept is rtc,
            /// bypass, referensi or an always-on rail. Rails that feed the SoC or a memory IC are
            /// left for AddSocRails.
            /// </summary>
            private void AddPmicOutputs(string pmicKey, List<string> memoryRefs) {
                foreach (var row in PinsOf(pmicRef, "POWER", "Output", "Bypass / internal LDO", "Reference")) {
                    string net = row.Netname ?? "";
                    if (usedNets.Contains(net) || IsIgnoredNet(net)) continue;
                    var rail = RailOf(net);
                    var targets = rail?.Ke ?? new List<string>();
                    // Uses the rail's Ke list. A rail with no rail record has no targets, so it is
                    // never skipped by this test.
                    if (targets.Contains(socRef)) continue;
                    bool feedsMemory = false; foreach (var memoryRef in memoryRefs) if (targets.Contains(memoryRef)) { feedsMemory = true; break; }
                    if (feedsMemory) continue;
                    var konsep = ConceptOf(net, row);
                    var konsepId = IdOf(konsep);
                    if ((rail is not null && !string.IsNullOrEmpty(rail.Aktif) ? rail.Aktif : row.Aktif) != "Always On" && konsepId != "rtc" && konsepId != "bypass" && konsepId != "referensi" && konsepId != "rail-ldo-always-on" && konsepId != "rail-buck-always-on") continue;
                    // A PMIC output pin with Arah "in" is drawn as entering the PMIC, with a note
                    // naming its first end.
                    if (row.Arah == "in") AddStation(2, net, null, pmicKey, 'v', row, konsep, EndsNote(row, 1));
                    else AddStation(2, net, pmicKey, null, 'v', row, konsep);
                    }
                }

            /// <summary>
            /// Draws Tahap 3 key inputs of the main PMIC. Pins with a key concept come from KEY.
            /// Pins with concept kendali-power-on that do not touch the SoC come from KEY too, but
            /// only when pin or net text matches powerKeyName.
            /// </summary>
            private void AddPowerControls(string pmicKey) {
                foreach (var row in PinsOf(pmicRef, "ENABLE & CONTROL")) {
                    string net = row.Netname ?? "";
                    if (usedNets.Contains(net) || row.Arah == "out") continue;
                    var konsep = ConceptOf(net, row);
                    var konsepId = IdOf(konsep);
                    bool isPowerOnControl = konsepId == "kendali-power-on" && !TouchesSoc(row);
                    if (!keyConcepts.Contains(konsepId) && !isPowerOnControl) continue;
                    if (isPowerOnControl && !powerKeyName.IsMatch(row.Pin + net)) AddStation(3, net, null, pmicKey, 'k', row, konsep, EndsNote(row, 1));
                    else AddStation(3, net, "KEY", pmicKey, 'k', row, konsep);
                    }
                }

            /// <summary>
            /// True when any neighbour row, including one past a series part, belongs to the SoC.
            /// </summary>
            private bool TouchesSoc(BerkasPmic.Baris row) {
                foreach (var neighbour in Neighbours(row)) if (neighbour.Ic == socRef) return true;
                return false;
                }

            /// <summary>
            /// Collects SoC and memory power inputs into one node per net. It resolves owner and
            /// flags, sorts the nodes with CompareNode and clusters each regulator's rails,
            /// expanding regulators when first reached. Nodes become Tahap 4 stations, and the
            /// method returns each net's consumer list.
            /// </summary>
            private Dictionary<string, List<string>> AddSocRails(List<string> memoryRefs) {
                var nodeByNet = new Dictionary<string, RailNode>(StringComparer.Ordinal);
                var nodes = new List<RailNode>();
                var consumers = new List<KeyValuePair<string, string>> { new(socRef, "SOC") };
                foreach (var memoryRef in memoryRefs) consumers.Add(new KeyValuePair<string, string>(memoryRef, "MEM:" + memoryRef));
                foreach (var consumer in consumers)
                    foreach (var row in PinsOf(consumer.Key, "POWER", "Input", "Reference")) {
                        string net = row.Netname ?? "";
                        var rail = RailOf(net);
                        // A producer can come from the pin row's Dari or from the rail record.
                        // Reference pins and bypass rails without any producer are not drawn.
                        bool hasProducer = !string.IsNullOrEmpty(row.Dari) || rail != null && !string.IsNullOrEmpty(rail.Dari);
                        if (row.Fungsi == "Reference" && !hasProducer) continue;
                        if (unconnectedNet.IsMatch(net)) continue;
                        if (!hasProducer && IdOf(ConceptOf(net, row)) == "bypass") continue;
                        // A net shared by the SoC and a memory IC becomes one node with several
                        // Sources. The SoC always comes first because its pins are read first.
                        if (!nodeByNet.TryGetValue(net, out var railNode)) { railNode = new RailNode { Net = net, Row = row }; nodeByNet[net] = railNode; nodes.Add(railNode); }
                        if (!railNode.Sources.Contains(consumer.Value)) railNode.Sources.Add(consumer.Value);
                        }
                foreach (var railNode in nodes) {
                    var rail = RailOf(railNode.Net);
                    // The row's Dari wins over the rail's Dari. A producer with no entity key
                    // leaves Owner null, which marks the node unresolved.
                    string producer = !string.IsNullOrEmpty(railNode.Row.Dari) ? railNode.Row.Dari : rail?.Dari;
                    railNode.Owner = EntityKey(producer);
                    railNode.Concept = ConceptOf(railNode.Net, railNode.Row);
                    string aktif = rail != null && !string.IsNullOrEmpty(rail.Aktif) ? rail.Aktif : railNode.Row.Aktif ?? "";
                    // A rail is forced when it is only active On Demand, during RF or while
                    // charging, or when its concept is known but not boot-critical. Forced rails
                    // sort later and are drawn with Redup.
                    railNode.IsForced = aktif == "On Demand" || aktif == "RF Active" || aktif == "Charging" || railNode.Concept != null && !IsBootCritical(railNode.Concept);
                    railNode.IsUnresolved = railNode.Owner == null || railNode.Concept == null;
                    railNode.IsBuck = rail != null && !string.IsNullOrEmpty(rail.Jenis) && rail.Jenis.IndexOf("buck", StringComparison.OrdinalIgnoreCase) >= 0;
                    // A rail with an Urutan number is Tier 0 and sorts by that number. Other rails
                    // are Tier 1 and use conceptPriority, where unlisted concepts get 60.
                    if (rail?.Urutan is double urutan) { railNode.Tier = 0; railNode.Priority = urutan; }
                    else { railNode.Tier = 1; railNode.Priority = conceptPriority.TryGetValue(IdOf(railNode.Concept), out var priority) ? priority : 60; }
                    // Rank only separates Tier 1 rails: 0 for Always On, 1 for Boot, 2 for
                    // anything else.
                    railNode.Rank = railNode.Tier == 0 ? 0 : aktif == "Always On" ? 0 : aktif == "Boot" ? 1 : 2;
                    }
                nodes.Sort(SortComparers.CompareNode);
                string pmicKey = pmicRef == null ? "" : "PMIC:" + pmicRef;
                var groupedByOwner = new Dictionary<string, List<RailNode>>(StringComparer.Ordinal);
                var order = new List<object>();
                foreach (var railNode in nodes) {
                    // Only non-forced, resolved nodes owned by something other than the main PMIC
                    // are clustered. For example, sorted nodes A (PMIC), B (U7), C (no owner), D
                    // (U7) come out as A, B, D, C.
                    string owner = railNode.Owner != null && railNode.Owner != pmicKey && !railNode.IsForced && !railNode.IsUnresolved ? railNode.Owner : null;
                    if (owner == null) { order.Add(railNode); continue; }
                    if (!groupedByOwner.TryGetValue(owner, out var group)) { group = new List<RailNode>(); groupedByOwner[owner] = group; order.Add(owner); }
                    group.Add(railNode);
                    }
                var ordered = new List<RailNode>();
                foreach (var item in order) {
                    if (item is string ownerKey) ordered.AddRange(groupedByOwner[ownerKey]);
                    else if (item is RailNode node) ordered.Add(node);
                    }
                foreach (var railNode in ordered) {
                    string owner = railNode.Owner;
                    // The first rail of a companion, IFPM or external regulator (columns 2 to 4)
                    // triggers its expansion. Its inputs and enables are therefore added just
                    // before its first rail station.
                    if (owner != null && owner != pmicKey && KindOf(owner) != "SOC" && Column(owner) >= 2 && Column(owner) <= 4 && !expanded.Contains(owner)) { expanded.Add(owner); ExpandRegulator(owner); }
                    // A rail feeding the SoC targets the SoC. Otherwise it targets the first
                    // consumer, which is a memory key.
                    string target = railNode.Sources.Contains("SOC") ? "SOC" : railNode.Sources[0];
                    string memKey = "";
                    foreach (var source in railNode.Sources) if (source.StartsWith("MEM:", StringComparison.Ordinal)) { memKey = source; break; }
                    if (memKey.Length > 0) EnsureEntity(memKey);
                    bool feedsMemory = memKey.Length > 0;
                    // For a rail reached through a series part, the note reads "via R12 from
                    // VDD_1V8" using Seri[0] and Seri[1].
                    string via = railNode.Row.Seri != null && railNode.Row.Seri.Count >= 2 ? Localize("lewat ", "via ") + railNode.Row.Seri[0] + Localize(" dari ", " from ") + railNode.Row.Seri[1] : "";
                    string urut = railNode.Tier == 0 ? "datasheet" : "umum";
                    // Without an owner, the station has no source and is flagged Belum.
                    // Memory-only rails are drawn from their owner with no Dst, and SoC rails run
                    // from owner to SOC.
                    if (owner == null) AddStation(4, railNode.Net, null, target == "SOC" ? "SOC" : null, 'v', railNode.Row, railNode.Concept, Localize("penghasil ?", "source ?"), mem: feedsMemory, belum: true, memKe: memKey);
                    else if (target != "SOC") AddStation(4, railNode.Net, owner, null, 'v', railNode.Row, railNode.Concept, juga: via, mem: true, redup: railNode.IsForced, memKe: memKey, urut: urut);
                    else AddStation(4, railNode.Net, owner, "SOC", 'v', railNode.Row, railNode.Concept, juga: via, mem: feedsMemory, redup: railNode.IsForced, belum: railNode.Concept == null, memKe: memKey, urut: urut);
                    }
                var sourcesByNet = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                // The returned map covers every node, including ones whose station was not added
                // because the net was already claimed.
                foreach (var railNode in nodes) sourcesByNet[railNode.Net] = railNode.Sources;
                return sourcesByNet;
                }

            /// <summary>
            /// Draws a regulator's inputs and enable pins as Tahap 4 stations. Inputs that cannot
            /// be drawn are listed on the entity as "in:" with at most three nets.
            /// </summary>
            private void ExpandRegulator(string key) {
                string icRef = RefOf(key);
                var pendingInputs = new List<string>();
                foreach (var row in PinsOf(icRef, "POWER", "Input")) {
                    string net = row.Netname ?? "";
                    var rail = RailOf(net);
                    string producer = EntityKey(rail?.Dari);
                    // Inputs go to the pending list when they are a system rail, have no known
                    // producer, are produced by this regulator itself, or are already claimed.
                    if (systemRailNet.IsMatch(net) || producer == null || producer == key || usedNets.Contains(net)) {
                        if (!pendingInputs.Contains(net)) pendingInputs.Add(net);
                        continue;
                        }
                    // An external or sub-PMIC producer is expanded first, so its own inputs are
                    // drawn before the link into this regulator.
                    if ((KindOf(producer) == "EXT" || KindOf(producer) == "SUB") && !expanded.Contains(producer)) { expanded.Add(producer); ExpandRegulator(producer); }
                    // A producer to the left gives a normal link. The same column gives a
                    // source-only station noting the target. A producer to the right only goes
                    // into the pending list.
                    if (Column(producer) < Column(key)) AddStation(4, net, producer, key, 'v', row);
                    else if (Column(producer) == Column(key)) AddStation(4, net, producer, null, 'v', row, tpCatatan: "→ " + icRef);
                    else if (!pendingInputs.Contains(net)) pendingInputs.Add(net);
                    }
                if (pendingInputs.Count > 0) {
                    EnsureEntity(key);
                    var shown = pendingInputs.Count > 3 ? pendingInputs.GetRange(0, 3) : pendingInputs;
                    result.Entitas[key].Masuk = Localize("masuk: ", "in: ") + string.Join(" · ", shown);
                    }
                // For each enable or mode pin, picks the driver from the neighbours on other ICs,
                // and lists any external or sub-PMIC neighbours in Juga.
                foreach (var pin in PinsOf(icRef, "ENABLE & CONTROL", "Enable", "Mode / select")) {
                    string net = pin.Netname ?? "";
                    if (usedNets.Contains(net)) continue;
                    var neighbours = new List<BerkasPmic.Baris>();
                    foreach (var neighbour in Neighbours(pin)) if (neighbour.Ic != icRef) neighbours.Add(neighbour);
                    var candidates = new List<BerkasPmic.Baris>();
                    // Collects neighbours by ProximityRank from 0 to 2, keeping document order
                    // within a rank. candidates[0] is therefore the closest-ranked, earliest
                    // neighbour.
                    for (int rank = 0; rank < 3; rank++)
                        foreach (var candidate in neighbours) if (ProximityRank(candidate) == rank) candidates.Add(candidate);
                    string driver = candidates.Count > 0 ? EntityKey(candidates[0].Ic) : null;
                    var regulatorsAlso = new SortedSet<string>(StringComparer.Ordinal);
                    foreach (var neighbour in neighbours) {
                        var neighbourKey = EntityKey(neighbour.Ic);
                        if (neighbourKey != null && (KindOf(neighbourKey) == "EXT" || KindOf(neighbourKey) == "SUB")) regulatorsAlso.Add(neighbour.Ic);
                        }
                    string also = regulatorsAlso.Count > 0 ? Localize("juga ke ", "also to ") + string.Join(" · ", regulatorsAlso) : "";
                    var konsep = ConceptOf(net, pin);
                    // A driver from another regulator is never drawn as the source. A SoC driver
                    // gives a note with its pin, and any other case leaves the station open with
                    // an end note.
                    if (driver != null && driver != key && driver != "SOC" && KindOf(driver) != "EXT" && KindOf(driver) != "SUB") AddStation(4, net, driver, key, 'k', pin, konsep, juga: also);
                    else if (driver == "SOC") AddStation(4, net, null, key, 'k', pin, konsep, ("← SoC " + candidates[0].Pin).Trim(), also);
                    else AddStation(4, net, null, key, 'k', pin, konsep, EndsNote(pin, 1), also);
                    }
                }

            private sealed class RailNode { public string Net; public BerkasPmic.Baris Row; public List<string> Sources = new(); public string Owner; public KamusNet.Konsep Concept; public bool IsForced; public bool IsUnresolved; public int Tier; public double Priority; public int Rank; public bool IsBuck; }
            private static class SortComparers {
                /// <summary>
                /// Sorts by Tahap and falls back to the original index. Stations from one pass stay
                /// in the order they were added.
                /// </summary>
                internal static int CompareStation(KeyValuePair<int, Stasiun> left, KeyValuePair<int, Stasiun> right) { int order = left.Value.Tahap.CompareTo(right.Value.Tahap); return order == 0 ? left.Key.CompareTo(right.Key) : order; }
                /// <summary>
                /// Orders rail nodes by these keys in turn: bucks first, non-forced before forced,
                /// resolved before unresolved, Tier 0 before Tier 1, lower Priority, lower Rank,
                /// then net name in ordinal order.
                /// </summary>
                internal static int CompareNode(RailNode left, RailNode right) {
                    int order = (!left.IsBuck).CompareTo(!right.IsBuck);
                    if (order != 0) return order;
                    order = left.IsForced.CompareTo(right.IsForced);
                    if (order != 0) return order;
                    order = left.IsUnresolved.CompareTo(right.IsUnresolved);
                    if (order != 0) return order;
                    order = left.Tier.CompareTo(right.Tier);
                    if (order != 0) return order;
                    order = left.Priority.CompareTo(right.Priority);
                    if (order != 0) return order;
                    order = left.Rank.CompareTo(right.Rank);
                    if (order != 0) return order;
                    return string.CompareOrdinal(left.Net, right.Net);
                    }
                }

            /// <summary>
            /// A driving pin (Arah "out") ranks 0. SoC, PMIC, SUB and IFPM rows rank 1, and every
            /// other row, including ICs without a key, ranks 2.
            /// </summary>
            private int ProximityRank(BerkasPmic.Baris row) {
                if (row.Arah == "out") return 0;
                string key = EntityKey(row.Ic) ?? "";
                return key == "SOC" || key.StartsWith("PMIC:", StringComparison.Ordinal) || key.StartsWith("SUB:", StringComparison.Ordinal) || key.StartsWith("IFPM:", StringComparison.Ordinal) ? 1 : 2;
                }

            /// <summary>
            /// Adds Tahap 5 stations: PMIC outputs with concept rail-xo, one grouped crystal
            /// station, and relevant SoC clock pins.
            /// </summary>
            private void AddClocks(string pmicKey) {
                if (pmicKey != null) {
                    foreach (var row in PinsOf(pmicRef, "POWER", "Output"))
                        if (IdOf(ConceptOf(row.Netname, row)) == "rail-xo" && !usedNets.Contains(row.Netname ?? "")) AddStation(5, row.Netname ?? "", pmicKey, null, 'v', row);
                    var crystalPins = new List<BerkasPmic.Baris>();
                    foreach (var pin in PinsOf(pmicRef, "CLOCK")) {
                        if (pin.Ujung == null) continue;
                        foreach (var end in pin.Ujung)
                            if (end != null && crystalDesignator.IsMatch(end)) { if (crystalPins.Count == 0) crystalName = end; crystalPins.Add(pin); break; }
                        }
                    if (crystalPins.Count > 0) {
                        var names = new List<string>();
                        foreach (var crystalPin in crystalPins) { if (names.Count < 2) names.Add(crystalPin.Netname); usedNets.Add(crystalPin.Netname ?? ""); }
                        // The crystal station runs from XTAL to the PMIC in both directions ('b').
                        // It uses the "#x" key, and its label names at most the first two nets.
                        AddStation(5, crystalPins[0].Netname + "#x", "XTAL", pmicKey, 'c', crystalPins[0], label: string.Join(" / ", names), arah: 'b', ulang: true);
                        }
                    }
                foreach (var socPin in PinsOf(socRef, "CLOCK")) {
                    string net = socPin.Netname ?? "";
                    if (usedNets.Contains(net) || IsIgnoredNet(net)) continue;
                    var konsep = ConceptOf(net, socPin);
                    if (!IsRelevant(konsep)) continue;
                    // SoC clock outputs are only drawn when their concept is clock-request. All
                    // other relevant clock pins are drawn as inputs or bidirectional links.
                    if (socPin.Arah == "out" && IdOf(konsep) != "clock-request") continue;
                    AddSocPin(5, socPin, 'c', konsep);
                    }
                }

            /// <summary>
            /// Draws Tahap 6 SoC control and data pins that are relevant. Bus and strap concepts
            /// are gathered per concept in first-seen order and drawn with AddBus after the loop.
            /// </summary>
            private void AddSocSignals() {
                var pinsByConcept = new Dictionary<string, List<BerkasPmic.Baris>>(StringComparer.Ordinal);
                var conceptOrder = new List<string>();
                foreach (var pin in PinsOf(socRef, null)) {
                    if (pin.Kelompok != "ENABLE & CONTROL" && pin.Kelompok != "DATA") continue;
                    string net = pin.Netname ?? "";
                    if (usedNets.Contains(net) || IsIgnoredNet(net)) continue;
                    var konsep = ConceptOf(net, pin);
                    string konsepId = IdOf(konsep);
                    // Memory bracket concepts are left for AddMemoryBrackets, and ext-pmic-en is
                    // never drawn here.
                    if (!IsRelevant(konsep) || memoryBracketConcepts.Contains(konsepId) || konsepId == "ext-pmic-en") continue;
                    if (busConcepts.Contains(konsepId) || strapConcepts.Contains(konsepId)) {
                        if (!pinsByConcept.TryGetValue(konsepId, out var pins)) { pins = new List<BerkasPmic.Baris>(); pinsByConcept[konsepId] = pins; conceptOrder.Add(konsepId); }
                        pins.Add(pin);
                        }
                    else AddSocPin(6, pin, KindChar(pin.Kelompok), konsep);
                    }
                foreach (var concept in conceptOrder) AddBus(6, concept, pinsByConcept[concept]);
                }

            /// <summary>
            /// Runs last at Tahap 7, picking up SoC memory reset and bus pins that no earlier pass
            /// claimed.
            /// </summary>
            private void AddMemoryBrackets() {
                var pinsByConcept = new Dictionary<string, List<BerkasPmic.Baris>>(StringComparer.Ordinal);
                var conceptOrder = new List<string>();
                foreach (var pin in PinsOf(socRef, null)) {
                    string net = pin.Netname ?? "";
                    if (usedNets.Contains(net) || unconnectedNet.IsMatch(net) || calibrationNet.IsMatch(net)) continue;
                    var konsep = ConceptOf(net, pin);
                    string konsepId = IdOf(konsep);
                    if (!memoryBracketConcepts.Contains(konsepId)) continue;
                    // Bus concepts are grouped per concept into one AddBus station each. Reset
                    // pins are drawn one by one.
                    if (konsepId.StartsWith("bus-", StringComparison.Ordinal)) {
                        if (!pinsByConcept.TryGetValue(konsepId, out var pins)) { pins = new List<BerkasPmic.Baris>(); pinsByConcept[konsepId] = pins; conceptOrder.Add(konsepId); }
                        pins.Add(pin);
                        }
                    else {
                        string memoryKey = null;
                        // The first neighbour that is a memory entity becomes the target. With
                        // none, the station leaves the SoC with no Dst.
                        foreach (var neighbour in Neighbours(pin)) {
                            var neighbourKey = EntityKey(neighbour.Ic);
                            if (neighbourKey != null && neighbourKey.StartsWith("MEM:", StringComparison.Ordinal)) { memoryKey = neighbourKey; break; }
                            }
                        AddStation(7, net, "SOC", memoryKey, 'k', pin, konsep);
                        }
                    }
                foreach (var concept in conceptOrder) AddBus(7, concept, pinsByConcept[concept]);
                }

            /// <summary>
            /// Uses the first neighbour with an entity key as the far end. The station direction
            /// follows the pin's Arah.
            /// </summary>
            private void AddSocPin(int tahap, BerkasPmic.Baris pin, char jenis, KamusNet.Konsep konsep) {
                string net = pin.Netname ?? "";
                string farEnd = null;
                foreach (var neighbour in Neighbours(pin)) { farEnd = EntityKey(neighbour.Ic); if (farEnd != null) break; }
                // With no keyed far end, an output only leaves the SoC. Any other pin enters the
                // SoC with a series or end note.
                if (farEnd == null || farEnd == "SOC") {
                    if (pin.Arah == "out") { AddStation(tahap, net, "SOC", null, jenis, pin, konsep); return; }
                    AddStation(tahap, net, null, "SOC", jenis, pin, konsep, ViaNote(pin, EndsNote(pin, 2)));
                    return;
                    }
                // An output to a far end left of the SoC (column below 5) is drawn with Arah 'l'.
                // An output to memory on the right keeps 'r'.
                if (pin.Arah == "out") { AddStation(tahap, net, "SOC", farEnd, jenis, pin, konsep, arah: Column(farEnd) < 5 ? 'l' : 'r'); return; }
                if (pin.Arah == "in") { AddStation(tahap, net, farEnd, "SOC", jenis, pin, konsep); return; }
                // A pin that is neither "in" nor "out" is drawn from the far end to the SoC in
                // both directions.
                AddStation(tahap, net, farEnd, "SOC", jenis, pin, konsep, arah: 'b');
                }

            /// <summary>
            /// Draws a group of SoC pins sharing one concept as one station, or as single pins for
            /// small strap groups. The target is the main PMIC, else a memory entity, else the
            /// first keyed neighbour.
            /// </summary>
            private void AddBus(int tahap, string konsepId, List<BerkasPmic.Baris> pins) {
                var konsep = KamusNet.Per(konsepId);
                // One or two strap pins are drawn individually through AddSocPin instead of as a
                // group.
                if (strapConcepts.Contains(konsepId) && pins.Count <= 2) {
                    foreach (var pin in pins) AddSocPin(tahap, pin, KindChar(pin.Kelompok), konsep);
                    return;
                    }
                var neighbourKeys = new List<string>();
                foreach (var pin in pins)
                    foreach (var neighbour in Neighbours(pin)) {
                        var neighbourKey = EntityKey(neighbour.Ic);
                        if (neighbourKey != null && neighbourKey != "SOC") neighbourKeys.Add(neighbourKey);
                        }
                string pmicKey = pmicRef == null ? "" : "PMIC:" + pmicRef;
                string target = null;
                // Neighbour keys can repeat, once per pin, but only membership and the first item
                // matter here.
                if (neighbourKeys.Contains(pmicKey)) target = pmicKey;
                else {
                    foreach (var key in neighbourKeys) if (key.StartsWith("MEM:", StringComparison.Ordinal)) { target = key; break; }
                    if (target == null && neighbourKeys.Count > 0) target = neighbourKeys[0];
                    }
                // Strap groups of three or more pins never get a target, so they end in the open
                // "strap / resistor" station below.
                if (strapConcepts.Contains(konsepId)) target = null;
                var netNames = new List<string>();
                // Every member net is claimed here, so no later pass draws a single bus line
                // again.
                foreach (var member in pins) { netNames.Add(member.Netname ?? ""); usedNets.Add(member.Netname ?? ""); }
                string busLabel;
                switch (konsepId) {
                    case "bus-dram": busLabel = "bus LPDDR"; break;
                    case "bus-storage": busLabel = "bus Flash"; break;
                    case "bus-pmic": busLabel = "bus PMIC"; break;
                    case "bus-pcie": busLabel = "bus PCIe"; break;
                    case "boot-mode": busLabel = Localize("mode boot", "boot mode"); break;
                    case "hw-id": busLabel = Localize("ID papan", "board ID"); break;
                    default: busLabel = konsepId; break;
                    }
                // More than two pins give a counted label, for example 16 DRAM bus pins give "bus
                // LPDDR ×16". Smaller groups list their net names joined with " / ".
                string label = pins.Count > 2 ? busLabel + " ×" + pins.Count.ToString(CultureInfo.InvariantCulture) : string.Join(" / ", netNames);
                char jenis = busConcepts.Contains(konsepId) ? 'd' : 'k';
                string stationKey = pins[0].Netname + "#bus";
                // A target left of the SoC, such as the PMIC in column 3, is drawn into the SoC.
                // Memory in column 6 is drawn out of it. Both use the "#bus" key and direction
                // 'b'.
                if (target != null && Column(target) < 5) { AddStation(tahap, stationKey, target, "SOC", jenis, pins[0], konsep, label: label, arah: 'b', ulang: true, anggota: netNames); return; }
                if (target != null) { AddStation(tahap, stationKey, "SOC", target, jenis, pins[0], konsep, label: label, arah: 'b', ulang: true, anggota: netNames); return; }
                AddStation(tahap, stationKey, null, "SOC", jenis, pins[0], konsep, Localize("← strap / resistor", "← strap / resistor"), label: label, ulang: true, anggota: netNames);
                }
            }
        }
}
