using System;

namespace Valrorio.Reference
{
    /// <summary>
    /// Aturan bentuk "peran" sebuah titik ukur.
    /// </summary>
    /// <remarks>
    /// <para>Contoh peran: <c>smps_core</c>, <c>lpddr_rail</c>, <c>emmc_rail</c>.</para>
    /// </remarks>
    public static class PeranPoin
    {
        /// <summary>Panjang paling banyak yang diterima untuk satu peran.</summary>
        public const int PanjangMaksimum = 32;

        /// <summary>Aturannya sendiri, untuk dibaca manusia pada teks kesalahan.</summary>
        public const string Aturan =
            "Peran ditulis huruf kecil, angka, dan garis bawah saja — tanpa spasi, tanpa tanda baca, paling panjang 32"
            + " huruf. Contoh: smps_core, lpddr_rail, emmc_rail. Kosongkan bila titik ini belum punya peran.";

        /// <summary>
        /// True when <paramref name="s"/> boleh ditulis sebagai peran: huruf ASCII, angka, dan garis bawah, tanpa
        /// spasi atau karakter lain. Serta tidak berawalan atau berakhiran garis bawah dan tidak memuat dua garis bawah
        /// berturut-turut, supaya bentuknya tunggal dan mudah dibandingkan.
        /// </summary>
        public static bool BentukSah(string s)
        {
            // Null and blank are accepted here because an empty role means "none set", not a wrong
            // shape.
            if (s == null) return true;                              // belum diisi bukan kesalahan bentuk
            string t = s.Trim();
            if (t.Length == 0) return true;
            // The limit applies after trimming, so surrounding spaces don't count toward the 32.
            if (t.Length > PanjangMaksimum) return false;
            // Leading and trailing underscores are refused, so "_core" and "core_" are never
            // distinct from "core".
            if (t[0] == '_' || t[t.Length - 1] == '_') return false;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                bool huruf = (c >= 'a' && c <= 'z');
                // Capitals pass the check because Bakukan lowers them later; "LPDDR_Rail" is valid
                // and is stored as "lpddr_rail".
                bool hurufBesar = (c >= 'A' && c <= 'Z');
                bool angka = (c >= '0' && c <= '9');
                if (!huruf && !hurufBesar && !angka && c != '_') return false;
                // Only repeats are refused; a single underscore between letters or digits is fine,
                // as in "smps_core".
                if (c == '_' && i > 0 && t[i - 1] == '_') return false;   // dua garis bawah berturut-turut
            }
            return true;
        }

        /// <summary>Bentuk bakunya untuk disimpan: dipangkas, lalu huruf diubah ke kecil. "" bila kosong.</summary>
        public static string Bakukan(string s)
        {
            if (String.IsNullOrEmpty(s)) return String.Empty;
            // Shape is not checked here; a caller that needs a valid role must run BentukSah
            // first.
            return s.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// True when a label's role matches one the board carries. Case and whitespace are not the labeler's business —
        /// they type "LPDDR_Rail" because they read the silk screen, not because the two things differ. An EMPTY role on
        /// either side is NOT a match: a label with no role is exactly the old free-text label.
        /// </summary>
        public static bool Sama(string a, string b)
        {
            string a2 = Bakukan(a);
            string b2 = Bakukan(b);
            // Two empty roles are not equal, so two points with no role never match each other.
            if (a2.Length == 0 || b2.Length == 0) return false;
            // Both sides are already trimmed and lowered, so an ordinal compare is enough: "
            // LPDDR_Rail " matches "lpddr_rail".
            return String.Equals(a2, b2, StringComparison.Ordinal);
        }
    }
}
