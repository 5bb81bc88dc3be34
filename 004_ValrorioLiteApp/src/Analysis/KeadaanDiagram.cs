/*
 * Keeps the latest analysis result in process-wide static state and announces changes to panels.
 * Each source's diagram state and recording sit in their own slot, and every Setel rebuilds the
 * merged view. The merge combines block, role and step states in a fixed source order, where weak
 * statuses never override a meaningful one; it also joins notes and picks the recording by
 * priority. Observation and analysis text come only from ValrorioLab. Selecting another board
 * clears everything through the static constructor's subscription.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Valrorio.Lite.App.Analysis {

    /// <summary>
    /// Maps are keyed case-insensitively, so "VBUS" and "vbus" share one entry; Ada is true when
    /// any map has an entry, regardless of Catatan or Platform.
    /// </summary>
    public sealed class KeadaanDiagram {

        public bool Ada {
            get { return Blok.Count > 0 || Peran.Count > 0 || Tangga.Count > 0; }
        }

        public readonly Dictionary<string, BlockState> Blok = new Dictionary<string, BlockState>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, BlockState> Peran = new Dictionary<string, BlockState>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, BlockState> Tangga = new Dictionary<string, BlockState>(StringComparer.OrdinalIgnoreCase);
        public string Catatan = "";
        public string Platform = "";
    }

    public static class HasilAnalisa {

        // Wadah hasil analisis yang dibaca panel.
        private static string rekaman;
        private static string observasi;
        private static string analisis;


        private static KeadaanDiagram keadaan;

        // Dari mana hasil ini berasal.
        private static SumberHasil sumber = SumberHasil.Kosong;

        public static string Rekaman {
            get { return rekaman; }
            private set { rekaman = value; }
        }

        public static string Observasi {
            get { return observasi; }
            private set { observasi = value; }
        }

        public static string Analisis {
            get { return analisis; }
            private set { analisis = value; }
        }

        public static KeadaanDiagram Keadaan {
            get { return keadaan; }
            private set { keadaan = value; }
        }

        public static SumberHasil Sumber {
            get { return sumber; }
            private set { sumber = value; }
        }

        // Hasil setiap sumber disimpan TERPISAH, lalu keluaran gabungan di atas dibentuk ulang dari semuanya.
        private static readonly KeadaanDiagram[] keadaanPerSumber = new KeadaanDiagram[4];
        /// <summary>
        /// Both slot arrays are indexed by the integer value of SumberHasil and hold four entries;
        /// AdaDari accepts only indexes 1 to 3.
        /// </summary>
        private static readonly string[] rekamanPerSumber = new string[4];

        private static readonly SumberHasil[] urutanGabungan = new SumberHasil[] {
            SumberHasil.ServiceModeLive, SumberHasil.PhoneInspector, SumberHasil.ValrorioLab
        };

        /// <summary>
        /// Runs on first use of the class; the handler is never removed in this code.
        /// </summary>
        static HasilAnalisa() {
            PilihanPapan.Kini.Berubah += PapanBerubah;
        }

        /// <summary>Apakah sumber tertentu punya keadaan diagram.</summary>
        public static bool AdaDari(SumberHasil sumber) {
            int i = (int)sumber;
            return i > 0 && i < keadaanPerSumber.Length && keadaanPerSumber[i] != null;
        }

        public static event EventHandler Berubah;

        public static bool Ada {
            // Depends only on the observation and analysis text, so a diagram state without text
            // does not count.
            get { return !string.IsNullOrEmpty(observasi) || !string.IsNullOrEmpty(analisis); }
        }

        private static void GabungkanBlok(Dictionary<string, BlockState> ke, string id, BlockState status) {
            // Weak statuses are written only when the id is absent or Unknown, while any other
            // status always overwrites. So a Suspect from ServiceModeLive survives a later
            // Untested from ValrorioLab, but a later Proven replaces it.
            if (status == BlockState.Unknown || status == BlockState.NotMeasured || status == BlockState.Untested) {
                BlockState sudah;
                if (ke.TryGetValue(id, out sudah) && sudah != BlockState.Unknown)
                    return;
            }
            ke[id] = status;
        }

        // Gabungan keadaan semua sumber: yang belakangan dalam urutan menang, kecuali statusnya tak bermakna.
        private static void BangunKeadaanGabungan() {
            var blok = new KeadaanDiagram();
            var catatan = new StringBuilder();
            for (int i = 0; i < urutanGabungan.Length; i++) {
                // Sources are merged in order ServiceModeLive, PhoneInspector, ValrorioLab, so
                // ValrorioLab has the final say on block states.
                var k = keadaanPerSumber[(int)urutanGabungan[i]];
                if (k == null) continue;

                foreach (var b in k.Blok)  GabungkanBlok(blok.Blok,  b.Key, b.Value);
                foreach (var b in k.Peran) GabungkanBlok(blok.Peran, b.Key, b.Value);
                foreach (var b in k.Tangga) GabungkanBlok(blok.Tangga, b.Key, b.Value);

                // The first source in merge order that has a platform supplies it, and later
                // sources cannot change it.
                if (string.IsNullOrEmpty(blok.Platform) && !string.IsNullOrEmpty(k.Platform))
                    blok.Platform = k.Platform;
                if (!string.IsNullOrEmpty(k.Catatan)) {
                    if (catatan.Length > 0) catatan.Append("\n\n");
                    catatan.Append(k.Catatan);
                }
            }
            blok.Catatan = catatan.ToString();

            // An empty merge publishes null rather than an empty object.
            Keadaan = blok.Ada ? blok : null;

            // The recording takes the first non-null in priority order ValrorioLab, PhoneInspector,
            // ServiceModeLive.
            Rekaman = rekamanPerSumber[(int)SumberHasil.ValrorioLab]
                   ?? rekamanPerSumber[(int)SumberHasil.PhoneInspector]
                   ?? rekamanPerSumber[(int)SumberHasil.ServiceModeLive];
        }

        public static void Setel(string rekaman, string observasi, string analisis) {
            Setel(rekaman, observasi, analisis, null);
        }

        public static void Setel(string rekaman, string observasi, string analisis, KeadaanDiagram keadaan) {
            Setel(rekaman, observasi, analisis, keadaan, SumberHasil.ValrorioLab);
        }

        /// <summary>
        /// Kosong clears every slot and both texts; any other source replaces only its own slot,
        /// and a state with no entries is stored as null. The merge is rebuilt and Berubah is
        /// raised on every call, even when nothing changed.
        /// </summary>
        public static void Setel(string rekaman, string observasi, string analisis, KeadaanDiagram keadaan, SumberHasil sumber) {
            Sumber = sumber;
            if (sumber == SumberHasil.Kosong) {
                for (int i = 0; i < keadaanPerSumber.Length; i++) { keadaanPerSumber[i] = null; rekamanPerSumber[i] = null; }
                Observasi = null; Analisis = null;
            } else {
                int i = (int)sumber;
                keadaanPerSumber[i] = (keadaan != null && keadaan.Ada) ? keadaan : null;
                rekamanPerSumber[i] = rekaman;
                // Only ValrorioLab sets the observation and analysis text. Other sources leave the
                // earlier text in place.
                if (sumber == SumberHasil.ValrorioLab) {
                    Observasi = observasi;
                    Analisis = analisis;
                }
            }
            BangunKeadaanGabungan();

            Diterbitkan();
        }

        private static void Diterbitkan() {
            // The delegate is copied before use, and each handler is invoked on its own so that
            // its exceptions are swallowed individually.
            var h = Berubah;
            if (h == null) return;
            foreach (EventHandler d in h.GetInvocationList()) {
                try { d(null, EventArgs.Empty); } catch (Exception) {
                    // Isolasi pengamat: satu yang gagal tidak menghentikan yang lain.
                }
            }
        }

        public static void Kosongkan() {
            Setel(null, null, null, null, SumberHasil.Kosong);
        }

        // Papan lain dipilih: hasil papan sebelumnya tidak berlaku lagi.
        private static void PapanBerubah(object sender, EventArgs e) {
            // When nothing is held, no clearing happens and no event is raised for the board
            // change.
            if (Rekaman == null && Observasi == null && Analisis == null && Keadaan == null) return;
            Kosongkan();
        }
    }
}
