/*
 * Grades how far a charge got from a recorded current signature, from no current through base
 * current, raised permission, constant current and taper to finished, and stores the result in a
 * PetaPengisian. Build derives a noise threshold and keeps only long segments above it. It then
 * grades the base and peak levels and the taper after the peak, and flags a periodic retry
 * pattern. TerapkanKePeran uses that map to set each charging-route role block: roles covered by
 * the stage reached become Proven, and only a genuine early stop gets one Alpha role marked
 * Suspect.
 */
using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis {

    /// <summary>
    /// Result of Build; Usable stays false when there is no signature or the recording did not come
    /// through the charging port, and TerapkanKePeran ignores a map in that state.
    /// </summary>
    public sealed class PetaPengisian {

        public bool Usable;

        public bool BerhentiSungguhan;

        public bool DenyutBerkala;

        public bool PengisianCepat;

        public double ArusDasarMilliAmps;

        public double ArusPuncakMilliAmps;

        public double ArusAkhirMilliAmps;

        public TahapPengisian Tercapai = TahapPengisian.TidakDiketahui;

        public TahapPengisian Berhenti = TahapPengisian.TidakDiketahui;

        public string Catatan = "";

        public List<string> Caveats = new List<string>();

    }

    public static class FasePengisian {

        /// <summary>
        /// Sebuah tahap dihitung bertahan (dataran) hanya jika levelnya bertahan ≥ ini.
        /// </summary>
        public const double DataranMinimalMs = 200;

        /// <summary>
        /// Dataran tertinggi baru dianggap arus tetap (CC) jika bertahan ≥ ini.
        /// </summary>
        public const double ArusTetapMinimalMs = 800;

        /// <summary>
        /// Di bawah panjang rekaman ini, kata "berhenti" tak dibubuhi tuduhan.
        /// </summary>
        public const double RekamanLayakMenuduhMs = 3000;

        /// <summary>
        /// Peruncingan baru dihitung jika berlangsung sekurangnya selama ini sesudah puncak.
        /// </summary>
        public const double MeruncingMinimalMs = 1000;

        /// <summary>
        /// Order matters: the stage is graded first, KenakanPola then sets DenyutBerkala, and only
        /// after that are Berhenti and BerhentiSungguhan derived, because a periodic pattern
        /// cancels a genuine stop. A null meta is treated as a charging recording.
        /// </summary>
        public static PetaPengisian Build(WaveSignature sig, CaptureMeta meta) {

            var peta = new PetaPengisian();

            if (sig == null) { peta.Catatan = Bahasa.Translate("Tidak ada tanda tangan arus untuk dibaca."); return peta; }



            // Satu-satunya rekaman yang diakui: yang memang rekaman pengisian (terpasang di port pengisian).

            if (meta != null && !meta.RailFromUsb) {

                peta.Catatan = Bahasa.Translate("Bukan rekaman pengisian: dayanya tidak masuk lewat port pengisian. Rantai charging tidak dapat dinilai dari berkas ini.");

                return peta;

            }



            double basis = double.IsNaN(sig.IdleMilliAmps) ? 0 : sig.IdleMilliAmps;

            double sigma = double.IsNaN(sig.SigmaMilliAmps) ? 0 : sig.SigmaMilliAmps;

            // The threshold is the largest of idle plus four sigma, idle plus 25 mA, and 30 mA;
            // idle 10 and sigma 5 give max(30, 35, 30) = 35 mA.
            double ambang = System.Math.Max(System.Math.Max(basis + 4 * sigma, basis + 25), 30);



            List<WaveSegment> tahap = TahapDiAtas(sig, ambang);

            // Taken from the last segment of the whole signature, not from the filtered list, so
            // it can lie below the threshold.
            peta.ArusAkhirMilliAmps = ArusMilliAmps(sig);



            // Tak ada arus sama sekali → chargernya tercolok tetapi tak ada daya masuk.

            if (tahap.Count == 0) {

                peta.Usable = true;

                peta.Tercapai = TahapPengisian.TidakAdaArus;

                peta.Berhenti = TahapPengisian.TidakAdaArus;

                // The pulse pattern is applied first, so periodic retries do not count as a genuine
                // stop here either.
                KenakanPola(sig, peta);

                peta.BerhentiSungguhan = sig.DurationMilliseconds >= RekamanLayakMenuduhMs && !peta.DenyutBerkala;   // rekaman pendek = bisa belum sempat colok

                peta.Catatan = Bahasa.Translate("Charger tercolok, tetapi tidak ada arus yang berarti masuk. Yang harus diperiksa lebih dulu rantai gerbang masuk — kabel dan orientasinya, gerbang OVP, lalu FET input. Ketiganya memberi jejak yang sama persis pada arus, jadi alat ini tidak dapat memisahkannya: susuri dari yang paling hulu.");

                if (sig.DurationMilliseconds < RekamanLayakMenuduhMs)

                    peta.Caveats.Add(Bahasa.Translate("Rekamannya pendek. Ketiadaan arus bisa jadi karena chargernya memang belum sempat dicolok selama rekaman berjalan."));

                return peta;

            }



            peta.Usable = true;

            // Base current is the first qualifying segment in time order, not the lowest one.
            peta.ArusDasarMilliAmps = tahap[0].LevelMilliAmps;

            double aruspuncak = 0; double dasarpuncak = 0;

            // Strict greater-than keeps the earliest of equal peaks, so dasarpuncak is that
            // segment's duration.
            for (int i = 0; i < tahap.Count; i++)

                if (tahap[i].LevelMilliAmps > aruspuncak) {

                    aruspuncak = tahap[i].LevelMilliAmps;

                    dasarpuncak = tahap[i].DurationMilliseconds;      // lama dataran tertinggi

                }

            peta.ArusPuncakMilliAmps = aruspuncak;



            peta.Tercapai = TahapPengisian.ArusDasar;

            // Needs the peak at least 1.8 times base and 150 mA above it: base 500 with peak 1000
            // passes (1000 ≥ 900, gap 500), base 100 with peak 200 fails on the gap.
            bool izinNaik = aruspuncak >= peta.ArusDasarMilliAmps * 1.8 && (aruspuncak - peta.ArusDasarMilliAmps) >= 150;

            if (izinNaik) peta.Tercapai = TahapPengisian.IzinNaik;

            if (izinNaik && dasarpuncak >= ArusTetapMinimalMs) peta.Tercapai = TahapPengisian.ArusTetap;

            // Fast charging is judged on the peak alone, whatever stage was reached.
            peta.PengisianCepat = aruspuncak >= 2500;



            // Meruncing hanya bermakna setelah CC — dan hanya jadi ukuran "terbukti" jika

            // arusnya benar-benar mereda sampai habis. Sekadar turun lalu berlangsung terus,

            // itu fasenya masih di tengah, bukan sudah mencapai CV.

            if ((int)peta.Tercapai >= (int)TahapPengisian.ArusTetap && MeruncingSampaiHabis(sig, tahap, aruspuncak))

                peta.Tercapai = TahapPengisian.Meruncing;

            // Finished needs the final level at or below the larger of 15% of peak and the
            // threshold; peak 2000 with threshold 35 allows up to 300 mA.
            if (peta.Tercapai == TahapPengisian.Meruncing && peta.ArusAkhirMilliAmps <= System.Math.Max(aruspuncak * 0.15, ambang)) {

                peta.Tercapai = TahapPengisian.Selesai;

            }

            KenakanPola(sig, peta);



            if (peta.Tercapai == TahapPengisian.Selesai) {

                peta.Berhenti = TahapPengisian.TidakDiketahui;

                peta.BerhentiSungguhan = false;

                peta.Catatan = Bahasa.Translate("Pengisian berjalan penuh sampai mereda: arus masuk, izin naik, bertahan, lalu meruncing dan berhenti. Rantai charging terbukti sampai ujung.");

            } else {

                peta.Berhenti = peta.Tercapai;

                // Comparisons on (int)Tercapai here and below rely on TahapPengisian's integer
                // order, so reordering its members changes these results.
                peta.BerhentiSungguhan = sig.DurationMilliseconds >= RekamanLayakMenuduhMs && !peta.DenyutBerkala;

                peta.Catatan = CatatanFase(peta.Tercapai);

                // Formatted invariant, so 3000 ms renders as "3" in the message.
                if (sig.DurationMilliseconds < RekamanLayakMenuduhMs)

                    peta.Caveats.Add(Bahasa.Translate("Rekamannya lebih pendek dari ") + (RekamanLayakMenuduhMs / 1000).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + Bahasa.Translate(" detik — terlalu pendek untuk menyatakan pengisiannya mandek. Yang terbaca hanya sejauh mana ia sempat berjalan."));

                // Peruncingan (CV) baru muncul saat baterai hampir penuh. Rekaman yang berhenti di

                // fase arus-tetap sebelum itu = BELUM SELESAI, BUKAN KEGAGALAN.

                if ((int)peta.Tercapai >= (int)TahapPengisian.ArusTetap) {

                    peta.Caveats.Add(Bahasa.Translate("Peruncingan (CV) baru muncul menjelang baterai penuh. Pada baterai yang masih kosong, berhenti di fase arus tetap adalah keadaan yang WAJAR — bukan temuan. Karena itu tidak ada peran yang dituduh dari tahap ini ke bawah; yang belum terbukti ditandai BELUM TERUJI, bukan tersangka."));

                    // Collapse is flagged when the final level is at most 20% of the peak, e.g.
                    // peak 2000 and final 300; a NaN final level from a null last segment skips
                    // it.
                    if (!double.IsNaN(peta.ArusAkhirMilliAmps) && peta.ArusPuncakMilliAmps > 0 && peta.ArusAkhirMilliAmps <= peta.ArusPuncakMilliAmps * 0.2)

                        peta.Caveats.Add(Bahasa.Translate("Arus AMBRUK sesudah fase arus tetap, bukan meruncing bertahap. Itu dapat berarti sesinya memang diakhiri, dapat pula berarti diputus — jejak arus masuk saja tidak dapat memisahkan keduanya. Kalau ini berulang berkala, lihat catatan denyut di atas."));

                }

            }

            if (peta.DenyutBerkala)

                peta.Catatan = Bahasa.Translate("Arus masuk lalu putus BERULANG dengan selang yang rapi — charger dicoba, gagal, lalu diulang. Yang khas menyebabkannya: baterai tidak terbaca, penjaga suhu menolak, watchdog mengulang sesi, atau sumbernya sendiri collapse saat dibebani. ") + peta.Catatan;

            return peta;

        }

        /// <summary>
        /// Only ArusDasar, IzinNaik, ArusTetap and Meruncing have notes; Build reaches this only
        /// with one of those four, since other stages take other paths.
        /// </summary>
        private static string CatatanFase(TahapPengisian tahap) {

            switch ((int)tahap) {

                case (int)TahapPengisian.ArusDasar:

                    return Bahasa.Translate("Arus masuk, tetapi berhenti di aras DASAR — izin tidak pernah naik. Gerbang masuknya sudah menghantar; yang belum terbukti negosiasinya. Periksa deteksi charger (D+/D−) dan deteksi kabel (CC).");

                case (int)TahapPengisian.IzinNaik:

                    return Bahasa.Translate("Izin arus sudah naik — charger dikenali — tetapi dataran tingginya tidak pernah bertahan. Periksa buck charger dan rel SYS: arus yang naik lalu tidak bertahan menunjuk ke sisi keluaran, bukan ke deteksi.");

                case (int)TahapPengisian.ArusTetap:

                    return Bahasa.Translate("Pengisian berjalan di fase arus tetap (CC) dan rekaman berakhir di situ. Kalau baterainya memang masih kosong ini WAJAR. Yang belum terbukti hanya peruncingan CV di ujung.");

                case (int)TahapPengisian.Meruncing:

                    return Bahasa.Translate("Arus sudah meruncing turun — baterai benar-benar tersambung dan profil CC/CV sedang dijalankan — tetapi belum sempat mereda habis.");

                default:

                    return "";

            }

        }



        /// <summary>
        /// Keeps segments in their original order; null entries and a null list yield nothing.
        /// </summary>
        private static List<WaveSegment> TahapDiAtas(WaveSignature sig, double ambang) {

            var tahap = new List<WaveSegment>();

            if (sig.Segments == null) return tahap;

            for (int i = 0; i < sig.Segments.Count; i++) {

                var s = sig.Segments[i];

                if (s == null || s.DurationMilliseconds < DataranMinimalMs) continue;

                if (s.LevelMilliAmps < ambang) continue;

                tahap.Add(s);

            }

            return tahap;

        }



        // Arus di akhir = level SEGMEN TERAKHIR, bukan level sampel terakhir.

        private static double ArusMilliAmps(WaveSignature sig) {

            // NaN means no final level: no segments, or a null last segment.
            if (sig.Segments == null || sig.Segments.Count == 0) return double.NaN;

            var sat = sig.Segments[sig.Segments.Count - 1];

            return sat != null ? sat.LevelMilliAmps : double.NaN;

        }



        // Meruncing hanya TERMASUK jika arusnya sesudah puncak benar-benar turun, tetap rendah,

        // dan berlangsung cukup lama sampai akhir rekaman.

        private static bool MeruncingSampaiHabis(WaveSignature sig, List<WaveSegment> tahap, double aruspuncak) {

            if (tahap.Count == 0 || aruspuncak <= 0) return false;

            int idx = -1;

            // Finds the first kept segment at the peak level, with a tiny tolerance for
            // floating-point equality; the taper window starts at its end.
            for (int i = 0; i < tahap.Count; i++) if (tahap[i].LevelMilliAmps >= aruspuncak - 0.0001) { idx = i; break; }

            if (idx < 0) return false;

            double mulai = tahap[idx].EndMilliseconds;

            // minMa tracks the lowest later level, including the final segment level, and akhirMs
            // extends to the later of the last kept segment end and the recording duration.
            double minMa = aruspuncak, akhirMs = mulai;

            for (int i = idx + 1; i < tahap.Count; i++) {

                if (tahap[i].LevelMilliAmps < minMa) minMa = tahap[i].LevelMilliAmps;

                akhirMs = tahap[i].EndMilliseconds;

            }

            double akhirMa = ArusMilliAmps(sig);

            if (!double.IsNaN(akhirMa) && akhirMa < minMa) minMa = akhirMa;

            if (sig.DurationMilliseconds > akhirMs) akhirMs = sig.DurationMilliseconds;

            double tahapBerikut = double.NaN;

            if (idx + 1 < tahap.Count) tahapBerikut = tahap[idx + 1].LevelMilliAmps;

            // All three must hold. The next kept segment, if any, must be at least 45% of the
            // peak, so it is not a sudden drop. The lowest later level must be at most 70% of the
            // peak, and the window must last 1000 ms or more. For a peak of 2000 ending at 3000
            // ms, next level 1200 and a 5000 ms recording, 1200 ≥ 900, 1200 ≤ 1400 and 2000 ≥ 1000
            // give true; a next level of 800 fails.
            return (double.IsNaN(tahapBerikut) || tahapBerikut >= aruspuncak * 0.45)

                && minMa <= aruspuncak * 0.7

                && (akhirMs - mulai) >= MeruncingMinimalMs;

        }



        private static void KenakanPola(WaveSignature sig, PetaPengisian peta) {

            // At least three events are needed, and IntervalCv at or below 0.3 marks the pattern
            // periodic; the flag is only ever set here, never cleared.
            if (sig.EventCount < 3) return;

            // Hanya berkala jika kitarnya rapi.

            if (double.IsNaN(sig.IntervalCv)) return;

            if (sig.IntervalCv <= 0.3)             peta.DenyutBerkala = true;

        }



        // Peran yang terbukti untuk tiap tahap yang tercapai.

        private static readonly string[] PerantarantaiPengisianSilang = new string[] {

            "",

            "ifpm_deteksi_kabel|ifpm_ovp|ifpm_fet_in|ifpm_shunt",

            "ifpm_deteksi_kabel|ifpm_ovp|ifpm_fet_in|ifpm_shunt|ifpm_deteksi_charger|ifpm_ilim",

            "ifpm_deteksi_kabel|ifpm_ovp|ifpm_fet_in|ifpm_shunt|ifpm_deteksi_charger|ifpm_ilim|ifpm_buck|ifpm_rel_sys",

            "ifpm_deteksi_kabel|ifpm_ovp|ifpm_fet_in|ifpm_shunt|ifpm_deteksi_charger|ifpm_ilim|ifpm_buck|ifpm_rel_sys|ifpm_batfet|ifpm_rel_bat|ifpm_kendali",

            "ifpm_deteksi_kabel|ifpm_ovp|ifpm_fet_in|ifpm_shunt|ifpm_deteksi_charger|ifpm_ilim|ifpm_buck|ifpm_rel_sys|ifpm_batfet|ifpm_rel_bat|ifpm_kendali",

        };



        /// <summary>
        /// Row k of the pipe-separated table lists roles proven at stage k, indexed by the integer
        /// value of Tercapai, and each row contains the one before; larger values clamp to the last
        /// row. Wrapping in pipes makes IndexOf match whole ids only, so "|ifpm_ovp|" cannot hit a
        /// longer id that contains it.
        /// </summary>
        public static void TerapkanKePeran(PeranBlok[] peran, PetaPengisian peta) {

            if (peran == null || peta == null || !peta.Usable) return;

            int k = (int)peta.Tercapai;

            if (k < 0) return;

            if (k >= PerantarantaiPengisianSilang.Length) k = PerantarantaiPengisianSilang.Length - 1;

            string dibuktikan = "|" + PerantarantaiPengisianSilang[k] + "|";

            // The charge pump counts as proven only for fast charging that reached constant
            // current or later.
            if (peta.PengisianCepat && (int)peta.Tercapai >= (int)TahapPengisian.ArusTetap)

                dibuktikan += "ifpm_charge_pump|";

            // Hanya satu peran belum terbukti yang ditandai Suspect: yang pertama (Gol X) di rute charging.

            RuteAnalisa rute = Analisa.Rute("charging");

            string calon = "";

            // Picks the first route member, in route order, that is unproven, is not the charge
            // pump, and has an Alpha block in peran; with no route no candidate is chosen.
            if (rute != null) {

                for (int i = 0; i < rute.Mata.Count; i++) {

                    string p = rute.Mata[i].Peran;

                    if (dibuktikan.IndexOf("|" + p + "|", System.StringComparison.Ordinal) >= 0) continue;

                    if (string.Equals(p, "ifpm_charge_pump", System.StringComparison.Ordinal)) continue;

                    PeranBlok blok = CariPeran(peran, p);

                    if (blok != null && blok.Gol == GolonganPeran.Alpha) { calon = p; break; }

                }

            }

            for (int i = 0; i < peran.Length; i++) {

                PeranBlok b = peran[i];

                if (b == null) continue;

                // Blocks in neither the charging membership nor the route keep their state.
                if (!Analisa.Anggota(b, "charging") && !PeranKahatrantai(rute, b.Id)) continue;

                if (b.Gol != GolonganPeran.Alpha) { b.State = BlockState.NotMeasured; continue; }   // harap periksa / bukan-X bukan tuduhan

                if (dibuktikan.IndexOf("|" + b.Id + "|", System.StringComparison.Ordinal) >= 0) { b.State = BlockState.Proven; continue; }

                if (string.Equals(b.Id, "ifpm_charge_pump", System.StringComparison.Ordinal)) { b.State = BlockState.Untested; continue; }   // pandu pilihan, bukan lintasan pengisian

                // A short recording, a periodic pattern, or reaching constant current means
                // nothing is accused, so the remaining Alpha blocks become Untested.
                if (!peta.BerhentiSungguhan || (int)peta.Tercapai >= (int)TahapPengisian.ArusTetap) { b.State = BlockState.Untested; continue; }

                // Only a genuine stop before constant current makes the candidate Suspect and
                // every other unproven Alpha block Imbas.
                b.State = string.Equals(b.Id, calon, System.StringComparison.Ordinal) ? BlockState.Suspect : BlockState.Imbas;

            }
        }

        // Peran itu anggota rute charging.

        private static bool PeranKahatrantai(RuteAnalisa rute, string id) {

            if (rute == null || string.IsNullOrEmpty(id)) return false;

            for (int i = 0; i < rute.Mata.Count; i++)

                if (string.Equals(rute.Mata[i].Peran, id, System.StringComparison.Ordinal)) return true;

            return false;

        }



        /// <summary>
        /// Returns the first non-null block whose Id matches exactly, or null.
        /// </summary>
        private static PeranBlok CariPeran(PeranBlok[] peran, string id) {

            for (int i = 0; i < peran.Length; i++)

                if (peran[i] != null && string.Equals(peran[i].Id, id, System.StringComparison.Ordinal)) return peran[i];

            return null;

        }

    }

}
