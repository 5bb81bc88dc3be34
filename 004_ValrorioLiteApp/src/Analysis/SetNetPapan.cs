using System.Collections.Generic;

namespace Valrorio.Lite.App.Analysis {
    /// <summary>
    /// Satu baris daftar segmen/komponen papan.
    /// - Nama    : nama segmen/komponen
    /// - Dioda, Komponen, Volt, Ohm : teks keterangan per baris
    /// - Hasil   : nilai angka hasil ukur terakhir (NaN = belum diukur)
    /// </summary>
    public sealed class BarisNet {
        public string Nama = "";
        public int JumlahPad;
        public string Dioda = "";
        public string Komponen = "";
        public string Volt = "";
        public string Ohm = "";
        public double Hasil = double.NaN;
        public string Warna = "";

        // HasilJenis = JENIS hasil baris ini: JenisDioda / JenisVolt / 0 (belum di-set).
        public const int JenisDioda = 1;
        public const int JenisVolt = 2;
        public int HasilJenis;
    }

    /// <summary>
    /// Papan yang sedang ditampilkan: daftar baris, identitas papan, hasil ukur,
    /// baris yang disorot dan baris yang diminta. Tiap perubahan menaikkan cap-nya
    /// supaya tampilan bisa mendeteksinya tanpa event.
    /// </summary>
    public static class SetNetPapan {
        private static readonly List<BarisNet> DAFTAR = new List<BarisNet>();
        // Naik di setiap Pasang/Kosongkan yang berubah isi.
        private static int CapNamun;
        // Indeks baris yang disorot (-1 = tidak ada).
        private static int SorotNomorTanggal;
        // Dinaikkan tiap sorotan berubah atau diulang.
        private static int SorotCap;
        // Indeks baris yang diminta (-1 = tidak ada).
        private static int MintaNomorX1;
        // Dinaikkan tiap permintaan baru dipasang.
        private static int MintaNomorCap;

        // ─────────────────────────── getter bawaan ───────────────────────────────
        public static int Cap { get { return CapNamun; } }

        // Identitas papan yang sedang ditampilkan. Waktu awal: KOSONG.
        public static string Papan { get; private set; }
        public static string Merek { get; private set; }
        public static string Tipe { get; private set; }
        public static string Sidik { get; private set; }

        static SetNetPapan() {
            SorotNomorTanggal = -1;
            MintaNomorX1 = -1;
            Papan = ""; Merek = ""; Tipe = ""; Sidik = "";
        }

        /// <summary>Daftar baris - kosong sebelum ada data, lihat Pasang.</summary>
        public static IReadOnlyList<BarisNet> Baris { get { return DAFTAR; } }
        /// <summary>False = belum ada data papan.</summary>
        public static bool Ada { get { return DAFTAR.Count > 0; } }

        /// <summary>Ganti isi daftar dari data hasil parse.</summary>
        public static void Pasang(string papan, string merek, string tipe, string sidik, IEnumerable<BarisNet> baris) {
            // Every earlier row is dropped first, so indices taken before this call no longer
            // point at the same rows. The highlighted and requested indices are reset below.
            DAFTAR.Clear();
            if (baris != null) {
                foreach (var b in baris) {
                    // Rows without a name are left out, so an input of 5 rows with one unnamed
                    // gives 4 rows.
                    if (b == null || string.IsNullOrEmpty(b.Nama)) continue;
                    // cegah duplikat nama (aman kalau ada data aneh)
                    bool sudah = false;
                    for (int i = 0; i < DAFTAR.Count && !sudah; i++) {
                        sudah = string.Equals(DAFTAR[i].Nama, b.Nama, System.StringComparison.OrdinalIgnoreCase);
                    }
                    if (!sudah) DAFTAR.Add(b);
                }
            }
            Papan = papan ?? ""; Merek = merek ?? ""; Tipe = tipe ?? ""; Sidik = sidik ?? "";
            // Bumped even when nothing was added, so a screen polling CapHasil drops results it
            // held for the old rows, which are now gone.
            SorotNomorTanggal = -1; SorotCap++;
            MintaNomorX1 = -1;
            CapHasil++;
            CapNamun++;
        }
        public static void Kosongkan() {
            // Sudah kosong - jangan naikkan versi biar tampilan tidak dirender ulang.
            if (DAFTAR.Count == 0 && Papan.Length == 0 && Merek.Length == 0 && Tipe.Length == 0) return;
            DAFTAR.Clear(); Papan = ""; Merek = ""; Tipe = ""; Sidik = "";
            // The highlight is cleared and its counter bumped, but the request counter is not, so
            // a request screen only sees the reset by reading Minta.
            SorotNomorTanggal = -1; SorotCap++;
            MintaNomorX1 = -1;
            CapHasil++;
            CapNamun++;
        }

        // ── Hasil ukur ──
        // Dinaikkan tiap hasil di-catet/dihapus, supaya tampilan bisa deteksi perubahan tanpa event tambahan.
        public static int CapHasil { get; private set; }

        /// <summary>Catet hasil ukur: <paramref name="baris"/> = indeks baris daftar. NaN = hapus.</summary>
        public static void CatatHasil(int baris, double nilai) { CatatHasil(baris, nilai, 0); }
        /// <summary>Catet hasil ukur + JENISNYA (BarisNet.JenisDioda / BarisNet.JenisVolt / 0).</summary>
        public static void CatatHasil(int baris, double nilai, int jenis) {
            // An index outside the list is ignored without bumping CapHasil.
            if (baris < 0 || baris >= DAFTAR.Count) return;
            // Passing NaN clears the value, matching the "not measured" state of a new row. The
            // kind is overwritten too, so the two-argument overload resets it to 0.
            DAFTAR[baris].Hasil = nilai;
            DAFTAR[baris].HasilJenis = jenis;
            CapHasil++;
        }

        /// <summary>Kembalikan semua hasil ke kosong.</summary>
        public static void HapusHasil() {
            // Runs and bumps CapHasil even on an empty list.
            for (int i = 0; i < DAFTAR.Count; i++) { DAFTAR[i].Hasil = double.NaN; DAFTAR[i].HasilJenis = 0; }
            CapHasil++;
        }

        // ── Sorotan ──
        // Indeks baris yang disorot saat ini (-1 kalau belum/tidak).
        public static int Sorot { get { return SorotNomorTanggal; } }
        // Dinaikkan tiap sorotan berubah atau diulang.
        public static int CapSorot { get { return SorotCap; } }

        /// <summary>Sorot baris berdasarkan indeks; indeks di luar daftar = padamkan sorotan.
        /// Tidak ada perubahan kalau indeksnya sama seperti sorotan saat ini.</summary>
        public static void Soroti(int baris) {
            if (baris < 0 || baris >= DAFTAR.Count) baris = -1;
            // Re-selecting the current row does nothing here; SorotUlang exists to force a repaint
            // in that case.
            if (baris == SorotNomorTanggal) return;
            SorotNomorTanggal = baris; SorotCap++;
        }

        /// <summary>Naikkan cap sorotan tanpa mengubah barisnya.</summary>
        public static void SorotUlang() {
            SorotCap++;
        }

        // ── Permintaan sasaran ──
        // Indeks baris yang diminta (-1 kalau tidak ada) + cap-nya.
        public static int Minta { get { return MintaNomorX1; } }
        public static int CapMinta { get { return MintaNomorCap; } }
        public static void MintaSasaran(int nomor) {
            // An out-of-range request is ignored and leaves the previous request in place, unlike
            // Soroti, which turns the highlight off.
            if (nomor < 0 || nomor >= DAFTAR.Count) return;
            // The counter rises even when the same index is requested again, so each call counts
            // as a new request.
            MintaNomorX1 = nomor; MintaNomorCap++;
        }

        /// <summary>Baris daftar berdasarkan indeks; null kalau tidak ada.</summary>
        public static BarisNet Di(int nomor) {
            if (nomor < 0 || nomor >= DAFTAR.Count) return null;
            return DAFTAR[nomor];
        }
    }
}
