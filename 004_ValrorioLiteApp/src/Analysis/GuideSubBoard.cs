using System;
using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis {
    /// <summary>
    /// Membahagi SEMUA nama titik uji papan kepada beberapa kelompok, supaya panel BUKTI PCB
    /// tidak lagi berupa satu daftar raksasa yang harus ditelusuri satu per satu.
    ///
    /// Alat ini TIDAK tahu rekabentuk papan — pembahagiannya murni dari NAMA isyarat, jadi
    /// apa pun yang ditulis analisis tentangnya HARUS berupa pembacaan, bukan fakta.
    /// </summary>
    public static class GuideSubBoard {

        /// <summary>
        /// These values are indexes into Kelompok and must follow its order.
        /// </summary>
        public const int PowerIn  = 0;
        public const int Display  = 1;
        public const int Audio    = 2;
        public const int Modul    = 3;
        public const int Rf       = 4;

        // Urutan penyajian. Charging/pengisian ada dalam kelompok ini, dilabel bersama rel daya masuk.
        public static readonly string[] Kelompok = new string[] {
            "POWER & CHARGE IN", "DISPLAY", "AUDIO", "MODUL", "RF"
        };

        public sealed class Titik {
            // Nama isyaratnya sendiri.
            public string Net = "";
            // Bila ini bagian satu pasang IN/OUT, sisi sebelahnya; kosong bila berdiri sendiri.
            public string Pasangan = "";
            // Label pendek yang dipaparkan.
            public string Label = "";
            // Aras tegangan yang diharapkan, bila dikenali dari namanya.
            public string Acuan = "";
            public Titik() { }
        }

        // Pemisah kata pada nama isyarat.
        private static readonly char[] PemisahKata = new char[] { '_', '-', ' ', '.', '/', '(', ')', '[', ']', '+' };

        /// <summary>
        /// Membahagi. Hasilnya tiap kelompok sudah terurut menurut namanya, dengan pasangan
        /// IN/OUT sudah digabung jadi satu titik.
        /// </summary>
        public static List<Titik>[] Susun(IEnumerable<string> namaNet) {
            var hasil = new List<Titik>[Kelompok.Length];
            for (int i = 0; i < hasil.Length; i++) hasil[i] = new List<Titik>();

            // Kunci = nama dalam huruf besar; isyarat yang hanya beda huruf besar-kecil
            // dihitung satu, nama aslinya yang pertama dipakai.
            var dipilih = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string mentah in namaNet) {
                // A null name becomes empty and is then rejected by the length check.
                var n = (mentah ?? "").Trim();
                if (!BolehMasuk(n)) continue;
                var kunci = n.ToUpperInvariant();
                // The first spelling seen for each uppercase key is kept.
                if (!dipilih.ContainsKey(kunci)) dipilih[kunci] = n;
            }
            var alir = new List<string>(dipilih.Keys);
            // Ordinal sorting of the uppercase keys makes the output order, and which side of a
            // pair is met first, independent of input order.
            alir.Sort(StringComparer.Ordinal);

            // Satu titik paling banyak satu pasangan IN/OUT.
            var sudah = new HashSet<string>(StringComparer.Ordinal);
            // n is the uppercase key, so the "_IN"/"_OUT" checks match whatever case the original
            // name used.
            foreach (var n in alir) {
                if (sudah.Contains(n)) continue;
                var t = new Titik();

                // Cari pasangan _IN/_OUT-nya.
                var basis = Basis(n);
                // A name ending in neither suffix has an empty basis and is never paired. For
                // X_OUT the partner looked up is X_IN, and the other way round.
                var pasangaN = basis.Length == 0 ? null
                    : (n.EndsWith("_IN", StringComparison.Ordinal) ? basis + "_OUT" : basis + "_IN");
                if (pasangaN != null && dipilih.ContainsKey(pasangaN) && !sudah.Contains(pasangaN)) {
                    var masuk  = n.EndsWith("_IN",  StringComparison.Ordinal) ? n : pasangaN;
                    var keluar = (masuk == n) ? pasangaN : n;
                    t.Net       = dipilih[masuk];
                    t.Pasangan  = dipilih[keluar];
                    // The label is the original IN-side spelling cut to the basis length. For
                    // example, "Vbus_in" gives "Vbus  IN ↔ OUT".
                    t.Label     = dipilih[masuk].Substring(0, basis.Length) + "  IN ↔ OUT";
                    sudah.Add(pasangaN);
                } else {
                    t.Net   = dipilih[n];
                    t.Label = dipilih[n];
                }
                sudah.Add(n);
                // The group and the voltage level are read from the uppercase key, because the
                // patterns below are uppercase and compared ordinally.
                var kelompok = KelompokNet(n);
                t.Acuan = Aras(n);
                hasil[kelompok].Add(t);
            }
            return hasil;
        }

        /// <summary>
        /// Expects an uppercase name. The rules are tried in order and the first match wins, so
        /// "SIM_VBAT" lands in Modul, not PowerIn. Prefix rules match any word starting with the
        /// pattern, e.g. "ANTENNA" matches "ANT".
        /// </summary>
        public static int KelompokNet(string besar) {
            var kunci = besar.Split(PemisahKata, StringSplitOptions.RemoveEmptyEntries);

            if (Awali(kunci, "UIM", "SIM", "SWIO", "ESIM")
                || Sama(kunci, "VIBR", "VIB", "MOTOR"))
                return Modul;
            // Tombol perangkat — bukan daya masuk.
            if (Sama(kunci, "KEY") || Awali(kunci, "VOLUP", "VOLDN", "VOLDOWN", "KEYPAD"))
                return Modul;
            if (Awali(kunci, "ANT", "RF", "TUNER", "PRX", "DRX", "WLAN", "WIFI", "GPS", "GNSS", "LTE", "NFC", "SAR", "VFE")
                || Sama(kunci, "BT"))
                return Rf;
            if (Awali(kunci, "MIC", "SPK", "SPKR", "EAR", "HPH", "CDC", "WCD", "AUD", "I2S", "RCV", "AMP", "HEADSET", "JACK")
                || Sama(kunci, "AU", "HP", "HPL", "HPR", "FM", "SMART"))
                return Audio;
            if (Awali(kunci, "LCD", "DSI", "MIPI", "CTP", "TSP", "TOUCH", "OLED", "DISP", "PANEL",
                                    "AMOLED", "VLCD", "LEDA", "LEDK")
                || Sama(kunci, "TP", "BL", "LED"))
                return Display;
            if (Awali(kunci, "VBUS", "USB", "VPH", "VBAT", "VSYS", "CHG", "CHARGE",
                                    "VCHG", "VSNS", "PWR", "POWER")
                || Sama(kunci, "CC1", "CC2", "DP", "DM", "BAT"))
                return PowerIn;

            // Semua selebihnya — SUB_BOARD_UP/DOWN, FL_*, TEST_*, GND, KAMERA, SDCARD —
            // dianggap modul lain. Lebih baik dibiarkan longgar daripada memotong sesuatu
            // yang sebenarnya penting tanpa diketahui.
            return Modul;
        }

        // ——  Penapis dan pengenalan pasangan  ——

        private static bool BolehMasuk(string n) {
            // Terlalu pendek atau berisi '$' — bukan nama isyarat.
            if (n.Length < 3 || n.IndexOf('$') >= 0) return false;
            var besar = n.ToUpperInvariant();
            // Any name containing "GND" anywhere is dropped.
            if (besar.Contains("GND") || besar == "NC" || besar.StartsWith("NC_", StringComparison.Ordinal)) return false;
            // SNET001 / NET001: nama otomatis tanpa arti.
            var awaliPrefix = besar.StartsWith("SNET", StringComparison.Ordinal) ? besar.Substring(4)
                            : besar.StartsWith("NET", StringComparison.Ordinal)  ? besar.Substring(3)
                            : besar;
            // Only an all-digit remainder is rejected. The bare names "NET" and "SNET" leave an
            // empty remainder and are kept.
            return !Angka(awaliPrefix);
        }

        private static string Basis(string n) {
            // The length guards make a bare "_OUT" or "_IN" give an empty basis, so it is never
            // paired.
            if (n.EndsWith("_OUT", StringComparison.Ordinal) && n.Length > 4) return n.Substring(0, n.Length - 4);
            if (n.EndsWith("_IN",  StringComparison.Ordinal) && n.Length > 3) return n.Substring(0, n.Length - 3);
            return "";
        }

        private static string Aras(string n) {
            if (n.Contains("VBUS")) return "5V (charger)";
            if (n.StartsWith("VPH", StringComparison.Ordinal) || n.StartsWith("VBAT", StringComparison.Ordinal)) return "= VBAT";
            if (n.Contains("MICBIAS") || n.Contains("MIC_BIAS")) return "1.8-2.7V";
            return "";
        }

        private static bool Awali(string[] kunci, params string[] pola) {
            foreach (var k in kunci) foreach (var p in pola)
                if (k.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        private static bool Sama(string[] kunci, params string[] pola) {
            foreach (var k in kunci)
                if (Array.IndexOf(pola, k) >= 0) return true;
            return false;
        }

        private static bool Angka(string s) {
            if (s.Length == 0) return false;
            foreach (char ch in s) if (!char.IsDigit(ch)) return false;
            return true;
        }
    }

}
