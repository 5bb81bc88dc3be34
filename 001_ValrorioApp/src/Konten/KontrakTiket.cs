/*
 * Holds the client side of the content-ticket contract: request paths, signing purposes and status
 * strings as constants, plus stateless shape checks for hex fields, decimal timestamps, license
 * numbers and voucher codes. The checks only inspect characters, so TiketCheckout.Periksa can run
 * them before it parses numbers or verifies signatures. PeriksaVektor ties the contract to
 * KontenKripto by feeding fixed inputs through its hashing, message-building and hex helpers. It
 * compares each result with an expected value and returns the name of the first mismatch.
 */
using System;

namespace Valrorio.App.Konten
{
    /// <summary>
    /// Kontrak klien untuk Valrorio Konten: konstanta endpoint, nilai status,
    /// pemeriksa bentuk field, dan vektor uji referensi.
    /// </summary>
    public static class KontrakTiket
    {
        // ---- Endpoint -------------------------------------------------
        public const string JalurAktivasi = "/api/v1/content/activate";
        public const string JalurStatus = "/api/v1/content/status";
        public const string JalurVoucher = "/api/v1/content/voucher";

        // Tujuan penandatanganan server.
        public const string TujuanStatus = "status";
        public const string TujuanVoucher = "voucher";

        // Nilai status yang dikenal server.
        public const string StatusTrial = "trial";
        public const string StatusBayar = "paid";
        public const string StatusHabis = "expired";
        public const string StatusTangguh = "suspended";
        public const string StatusCabut = "dicabut";
        public const string StatusBelumDaftar = "pending_registration";

        /// <summary>Hex huruf kecil dengan panjang persis <paramref name="panjang"/>.</summary>
        public static bool Heksa(string s, int panjang)
        {
            // Length must match exactly; TiketCheckout.Periksa uses 32 for unit id, token and jti,
            // 64 for the uid hash and 128 for the signature.
            if (s == null || s.Length != panjang)
                return false;
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                // Only 0-9 and a-f pass, so an uppercase hex digit such as 'A' fails and callers
                // must lowercase hex before checking.
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                    return false;
            }
            return true;
        }

        /// <summary>Bilangan desimal tanpa nol di depan, paling banyak 12 digit.</summary>
        public static bool Desimal(string s)
        {
            // The 12-digit cap keeps any accepted value below 10^12, so a later long.Parse with
            // NumberStyles.None cannot overflow.
            if (string.IsNullOrEmpty(s) || s.Length > 12)
                return false;
            // A lone "0" is allowed, but "0123" is rejected, so each number has exactly one
            // spelling.
            if (s.Length > 1 && s[0] == '0')
                return false;
            // Signs, spaces and separators all fail here, which matches what NumberStyles.None
            // accepts in the parser.
            for (var i = 0; i < s.Length; i++)
                if (s[i] < '0' || s[i] > '9')
                    return false;
            return true;
        }

        /// <summary>Bentuk nomor lisensi: L-XXXXX-XXXXX-X.</summary>
        public static bool LicenseIdSah(string s)
        {
            // The layout is L, dash, five characters, dash, five characters, dash, one character:
            // 2 + 5 + 1 + 5 + 1 + 1 = 15.
            if (s == null || s.Length != 15)
                return false;
            // Dashes sit at indexes 1, 7 and 13. The leading L is checked here because the
            // character set used below excludes L.
            if (s[0] != 'L' || s[1] != '-' || s[7] != '-' || s[13] != '-')
                return false;
            for (var i = 2; i < s.Length; i++)
            {
                if (i == 7 || i == 13)
                    continue;
                if (!KarakterLisensiSah(s[i]))
                    return false;
            }
            return true;
        }

        // Angka dan huruf besar, tanpa I, L, O, dan U.
        private static bool KarakterLisensiSah(char c)
        {
            if (c >= '0' && c <= '9')
                return true;
            // Lowercase letters and any non-ASCII character are rejected here.
            if (c < 'A' || c > 'Z')
                return false;
            switch (c)
            {
                case 'I':
                case 'L':
                case 'O':
                    return false;
            }
            // U is the fourth excluded letter; every other uppercase letter from A to Z passes.
            return c != 'U';
        }

        /// <summary>
        /// Bakukan kode voucher ketikan pengguna; null kalau kosong, terlalu
        /// panjang, atau memuat karakter di luar ASCII cetak.
        /// </summary>
        public static string BakuVoucher(string ketik)
        {
            // Null becomes empty. Only the ends are trimmed, so an inner space survives to the
            // scan below and makes the result null.
            var v = (ketik ?? "").Trim().ToUpperInvariant();
            // Length is measured after trimming, so surrounding padding does not count toward the
            // 64 limit.
            if (v.Length == 0 || v.Length > 64)
                return null;
            for (var i = 0; i < v.Length; i++)
                if (v[i] <= ' ' || v[i] > '~')
                    return null;
            return v;
        }

        /// <summary>
        /// Jalankan vektor uji referensi. "" berarti lulus; selain itu nama
        /// pemeriksaan yang gagal.
        /// </summary>
        public static string PeriksaVektor()
        {
            // Any exception from a helper ends the run, and its type name is returned instead of a
            // check name.
            try
            {
                var edpub = KontenKripto.DariHex(
                    "1a6280d7fba3142fe128f96ce6db57f37dbabb39bbaa90d9edd5df66558184" +
                    "4f");
                var x25519 = KontenKripto.DariHex(
                    "193c4d673b002add94cb2403e893df7249a664acd27ba57dd22327ef99cfa32" +
                    "4");
                // Checks run in order and stop at the first mismatch, so the returned name
                // identifies only the earliest failing step.
                if (KontenKripto.UidHash("TestUID123456789abcdefgh") !=
                    "39f5e2ef1e48912068b61ce50ed2e043fef1bf894fa96256c9aca795eb40f0ef")
                    return "uid_hash";
                if (KontenKripto.EdPubHash(edpub) !=
                    "0e8edb87dce806acd58b7c6dcc37992d95d6cca31e8e4f85371accb9eb1e0" +
                    "2e8")
                    return "ed_pub_hash";
                // The inputs are the expected outputs of the two hash checks above, so this step
                // tests the pipe-joined layout apart from the hashes themselves.
                if (KontenKripto.TeksResiT(
                    "39f5e2ef1e48912068b61ce50ed2e043fef1bf894fa96256c9aca795eb40f0" +
                    "ef",
                    "0e8edb87dce806acd58b7c6dcc37992d95d6cca31e8e4f85371accb9eb1e0" +
                    "2e8",
                    "1", "1791000000", "1791000300") !=
                    "valrorio-resi-tiket|v1|39f5e2ef1e48912068b61ce50ed2e043fef1bf894fa96" +
                    "256c9aca795eb40f0ef|0e8edb87dce806acd58b7c6dcc37992d95d6cca31e8e4" +
                    "f85371accb9eb1e02e8|1|1791000000|1791000300")
                    return "pesan RESI-T";
                // The expected RESI-T text from the previous check is reused as input, chaining
                // the activation message to the receipt text format.
                var pesAktivasi = KontenKripto.PesanAktivasiTiket(
                    "valrorio-resi-tiket|v1|39f5e2ef1e48912068b61ce50ed2e043fef1bf894fa9" +
                    "6256c9aca795eb40f0ef|0e8edb87dce806acd58b7c6dcc37992d95d6cca31e" +
                    "8e4f85371accb9eb1e02e8|1|1791000000|1791000300",
                    KontenKripto.DariHex(
                        "3b391fd485e1b545be1a34772e3bd4c77c46c42ea006b9d666a2229c244" +
                        "c2952ede83ecffce227112b7d4a5dbf2a4a223b46bb746b3c3f2777429a" +
                        "90c33ff80c"),
                    "0123456789abcdef0123456789abcdef", edpub, x25519);
                // Length is checked before hashing, so a wrong layout reports a different name
                // than wrong content.
                if (pesAktivasi == null || pesAktivasi.Length != 354)
                    return "panjang pesan aktivasi";
                if (KontenKripto.Sha256Hex(pesAktivasi) !=
                    "6a38bbefb6f8478775308809227ea6d117b4c22ef3a7017c8d384e8cdf9df4" +
                    "21")
                    return "pesan aktivasi";
                if (!LicenseIdSah("L-7K2M9-QX4TB-3") ||
                    LicenseIdSah("L-7K2MI-QX4TB-3"))
                    return "bentuk nomor lisensi";
                // A nonce made of the bytes 0 through 31 gives a fixed, reproducible voucher
                // message.
                var nonceTest = new byte[32];
                for (var i = 0; i < 32; i++) nonceTest[i] = (byte)i;
                // Surrounding spaces are dropped and the code is uppercased; that standardized
                // form is what PesanVoucher receives below.
                if (BakuVoucher("  v-0123456789abcdefghjk ") !=
                    "V-0123456789ABCDEFGHJK")
                    return "pembakuan voucher";
                // The message is compared as hex, so the check covers its exact byte layout.
                if (KontenKripto.KeHex(KontenKripto.PesanVoucher(nonceTest,
                    "V-0123456789ABCDEFGHJK")) !=
                    "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c" +
                    "1d1e1f766f75636865727c9c7880cc212b3d9d12dc25a9d13a1ba69d6c0" +
                    "c3261c4e5e210972f269a6fc746")
                    return "pesan voucher";
                // A filled version-2 receipt must count as complete and must not count as the B
                // form.
                var r = new Resi();
                r.Versi = 2;
                r.UnitId = "11111111111111111111111111111111";
                r.LicenseId = "L-TJ3GC-6RFPK-J";
                r.UidHash =
                    "3384d679804aa01bcf68a8650cb81af952953d07fe8416a496397baf51fad5" +
                    "17";
                r.SidikMesin = "22222222222222222222222222222222";
                r.EdPubHash =
                    "3d0b45ce5dfec629c21bed6f90ace537b2f2e26600fcda456b7fad5df5800" +
                    "384";
                r.TrialExpiresAt = "1791443763";
                r.Issued = "1791184563";
                r.Expires = "1796282163";
                r.SigHex =
                    "e28a6bd4263d23cf6782cf9d010ebd8f69397f1ee2b4fe790f5fa3141fe9f" +
                    "6ba817e4a26a063a6ea1e88b2cc79a1f9820ccd6109a41ded41cbc18e77b9" +
                    "16a60b";
                if (!r.Lengkap || r.LengkapSebagaiB)
                    return "bentuk RESI-A v2";
                // A trial expiry of "0" must still leave the version-2 receipt complete.
                r.TrialExpiresAt = "0";
                if (!r.Lengkap)
                    return "RESI-A v2 tanpa masa coba";
            }
            catch (Exception e)
            {
                return e.GetType().Name;
            }
            // An empty string means every check passed.
            return "";
        }

        public static readonly bool Aktif = true;
    }
}
