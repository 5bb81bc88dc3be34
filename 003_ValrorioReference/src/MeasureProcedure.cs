using System;
using System.Globalization;
using System.Text;

namespace Valrorio.Reference
{
    /// <summary>
    /// The five times a handset can be measured — the fixed list of stages a person can take a
    /// reading at, in the order they are taken.
    /// </summary>
    public static class MeasureProcedure
    {
        /// <summary>Sentinel "no procedure" — a point that leaves the cell blank, or a file naming more than
        /// one.</summary>
        public const int Unknown = -1;

        /// <summary>
        /// The step-by-step instructions for a stage, keyed by the same numbers as <see cref="Labels"/>. Null when the
        /// number is out of range.
        /// </summary>
        public static string StepsFor(int index)
        {
            // The same range check guards Labels, Notes and Steps, so those four arrays must stay
            // the same length as Codes or a known index can run past the end of a shorter one.
            if (!IsKnown(index)) return null;
            // Steps[0] is the USB stage and Steps[4] the RF stage; the index is zero-based, one
            // less than the number a board prints.
            return Steps[index];
        }

        // The five stages, in the order a person takes them — which is the order the column headings read. The table
        // below is written downward (one row per stage) so it stays easy to read and to check against the list; the
        // column order the program uses is the order of these rows, and the index of a row IS its number.
        public static readonly string[] Codes = { "USB", "BATT", "PWR", "LOGO", "RF" };

        // Full names — shown wherever there is room to say them in full (status bar, popovers).
        public static readonly string[] Labels = {
            "1 Colok USB, HP mati",
            "2 Baterai terpasang, HP mati",
            "3 Sesudah tekan power",
            "4 Layar/logo sudah menyala",
            "5 Sudah masuk menu, sinyal aktif" };

        // What the reading should be at each stage, and what makes it less trustworthy.
        public static readonly string[] Notes = {
            // USB
            "Kabel USB baru dicolok. VBUS masuk, HP belum dinyalakan dan tombol power belum disentuh. Hanya jalur yang"
                + " hidup dari VBUS yang boleh punya tegangan; rel yang diurutkan PMIC belum tentu hidup. (Padanan teknis:"
                + " USB/VBUS in.)",
            // BATT
            "Baterai atau catu utama terpasang, HP masih mati dan tombol power belum ditekan. Rel siaga boleh hidup; rel"
                + " yang menunggu urutan penyalaan belum. (Padanan teknis: battery in.)",
            // PWR
            "Tombol power sudah ditekan, tetapi layar masih gelap. PMIC sedang mengurutkan rel dan prosesor sedang"
                + " mulai. Tegangan pada tahap ini dapat berubah cepat — nilai yang tersimpan adalah rata-rata selama jendela"
                + " ukur, bukan nilai sesaat. (Padanan teknis: power on.)",
            // LOGO
            "Layar atau backlight sudah menyala, logo sudah muncul, sistem masih boot. Jalur LCD, backlight, dan sentuh"
                + " sudah diberi daya. (Padanan teknis: peripheral init.)",
            // RF
            "Boot selesai, sudah masuk menu, dan radio bekerja — sinyal muncul atau sedang mencari jaringan. Seluruh"
                + " beban termasuk PA sudah tersambung, jadi rel dapat turun sesaat mengikuti pancaran. (Padanan teknis:"
                + " RF active.)" };

        // Step-by-step instructions for taking the reading at each stage — what is being set up, in what order, and what
        // still must change before the next one. The wording is imperative and numbered, because a person reads it while
        // holding the tool and the handset rather than sitting still. The per-stage WARNING is folded into each stage's
        // own text rather than shared, because the caution that matters differs: at stages 1 and 2 it is that the WRONG
        // rails are expected to read zero, while at stage 3 it is that the number is an average over a window rather
        // than an instant, at stage 4 it is that a fast boot can skip the stage entirely, and at stage 5 it is that this
        // is the noisiest reading of the five because the PA is transmitting.

        // 1 Colok USB, HP mati
        public static readonly string[] Steps = {
            "LANGKAH"
                + "\n  1. Pastikan HP MATI. Jangan tekan tombol power sama sekali."
                + "\n  2. Cabut baterai bila konektornya dapat dilepas. Bila tidak dapat,"
                + "\n     biarkan terpasang — tetapi catat, karena rel siaga ikut hidup."
                + "\n  3. Colok kabel USB ke charger atau catu bangku."
                + "\n  4. Tunggu bacaan tenang sekitar dua detik sebelum menempel probe."
                + "\n"
                + "\nYANG BERLAKU DI TAHAP INI"
                + "\n  Hanya jalur yang hidup dari VBUS. Rel yang menunggu urutan PMIC"
                + "\n  BELUM TENTU HIDUP — 0 V di rel itu WAJAR di tahap ini, bukan"
                + "\n  kerusakan.",

            // 2 Baterai terpasang, HP mati
            "LANGKAH"
                + "\n  1. CABUT kabel USB lebih dulu."
                + "\n  2. Pasang baterai, atau sambungkan konektor baterai ke catu bangku"
                + "\n     pada tegangan baterai yang wajar untuk model itu."
                + "\n  3. Jangan tekan tombol power."
                + "\n"
                + "\nYANG BERLAKU DI TAHAP INI"
                + "\n  Rel siaga boleh hidup. Rel yang menunggu urutan penyalaan belum."
                + "\n"
                + "\nPERHATIAN"
                + "\n  USB HARUS DICABUT. Bila keduanya tersambung, yang terukur adalah"
                + "\n  campuran dua tahap, dan tidak ada cara membedakannya dari angkanya.",

            // 3 Sesudah tekan power
            "LANGKAH"
                + "\n  1. Mulai dari keadaan tahap 2 — baterai terpasang, HP mati, USB dicabut."
                + "\n  2. Tekan tombol power SATU KALI, lalu lepas."
                + "\n  3. Ukur SELAGI LAYAR MASIH GELAP."
                + "\n"
                + "\nYANG BERLAKU DI TAHAP INI"
                + "\n  PMIC sedang mengurutkan rel dan prosesor sedang mulai."
                + "\n"
                + "\nPERHATIAN"
                + "\n  JENDELANYA PENDEK dan tegangannya berubah cepat. Yang tersimpan"
                + "\n  adalah rata-rata selama jendela ukur, bukan nilai sesaat — jendela"
                + "\n  yang panjang menghaluskan justru perubahan yang sedang dicari."
                + "\n  Bila layar keburu menyala, ULANGI dari tahap 2. Melanjutkan berarti"
                + "\n  angkanya sudah menjadi tahap 4.",

            // 4 Layar/logo sudah menyala
            "LANGKAH"
                + "\n  1. Mulai dari keadaan tahap 3, lalu biarkan HP menyala."
                + "\n  2. Tunggu backlight menyala dan logo muncul."
                + "\n  3. Ukur selagi masih di layar logo atau boot animation."
                + "\n"
                + "\nYANG BERLAKU DI TAHAP INI"
                + "\n  Jalur LCD, backlight, dan sentuh sudah diberi daya."
                + "\n"
                + "\nPERHATIAN"
                + "\n  Pada HP yang boot-nya cepat, tahap ini lewat dalam beberapa detik."
                + "\n  Bila sudah masuk menu, angkanya menjadi tahap 5 — bukan tahap ini.",

            // 5 Sudah masuk menu, sinyal aktif
            "LANGKAH"
                + "\n  1. Biarkan boot selesai sampai masuk menu."
                + "\n  2. Pasang SIM, lalu tunggu sinyal muncul atau sedang mencari jaringan."
                + "\n  3. Ukur sesudah tampilan sinyal tenang."
                + "\n"
                + "\nYANG BERLAKU DI TAHAP INI"
                + "\n  Seluruh beban tersambung, termasuk PA."
                + "\n"
                + "\nPERHATIAN"
                + "\n  BACAAN PALING TIDAK TENANG DI ANTARA KELIMA TAHAP: rel dapat turun"
                + "\n  sesaat mengikuti pancaran radio. Bila dua bacaan di titik yang sama"
                + "\n  berselisih jauh, itu belum tentu kerusakan — ulangi beberapa kali"
                + "\n  sebelum menyimpulkan."
        };

        /// <summary>Number of stages.</summary>
        public static int Count { get { return Codes.Length; } }

        /// <summary>True when <paramref name="index"/> names a stage this program knows.</summary>
        public static bool IsKnown(int index) { return index >= 0 && index < Codes.Length; }

        /// <summary>Full name of a stage, or null when the number is out of range.</summary>
        public static string LabelFor(int index)
        {
            // Returning null rather than throwing lets a caller pass Unknown (-1) straight through
            // and get no label.
            if (!IsKnown(index)) return null;
            return Labels[index];
        }

        /// <summary>Note on a stage, or null when the number is out of range.</summary>
        public static string NoteFor(int index)
        {
            if (!IsKnown(index)) return null;
            return Notes[index];
        }

        /// <summary>The stored token for a stage ("USB", "BATT", ...), or null when the number is out of range.</summary>
        public static string CodeFor(int index)
        {
            if (!IsKnown(index)) return null;
            return Codes[index];
        }

        /// <summary>
        /// Reads a stage typed as its letter code or its number (1, 2, ...).
        /// </summary>
        /// <param name="text">Thing to read. Empty or null means "no stage".</param>
        /// <param name="index">Stage number (<see cref="Unknown"/> when none)</param>
        /// <returns>False when the text names nothing this program knows</returns>
        public static bool TryParse(string text, out int index)
        {
            // Set before any return, so every false result and every blank input leaves index at
            // Unknown.
            index = Unknown;
            // Null and blank text succeed with Unknown: a cell left empty means "no stage", not a
            // bad stage.
            if (text == null) return true;
            string t = text.Trim();
            if (t.Length == 0) return true;

            // A number is tried before the letter codes, so "3" is always read as the third stage
            // and never compared against a code.
            int n;
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                // The boards name the stage by number (1, 2, ...); the program numbers them from zero.
                if (n < 1 || n > Codes.Length) return false;
                // Example: "1" gives 0 (USB) and "5" gives 4 (RF); "0" and "6" are refused above.
                index = n - 1;
                return true;
            }
            // Only a whole code matches, ignoring case; "usb" and "Usb" work, a prefix such as
            // "US" does not.
            for (int i = 0; i < Codes.Length; i++)
            {
                // The letter code ("USB", "LOGO", ...) on its own still names the stage.
                if (String.Equals(Codes[i], t, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    return true;
                }
            }
            // Text that is neither a number in range nor a known code fails while index still
            // holds Unknown.
            return false;
        }

        /// <summary>The numbers a reading-procedure value can take, for the complaint about a bad one.</summary>
        public static string Allowed
        {
            get
            {
                // With the five codes this builds "1..5, atau USB/BATT/PWR/LOGO/RF"; it follows
                // Codes, so adding a stage changes both the range and the list.
                StringBuilder sbAllowed = new StringBuilder();
                sbAllowed.Append("1..").Append(Codes.Length).Append(", atau ");
                for (int i = 0; i < Codes.Length; i++)
                {
                    if (i > 0) sbAllowed.Append('/');
                    sbAllowed.Append(Codes[i]);
                }
                return sbAllowed.ToString();
            }
        }
    }
}
