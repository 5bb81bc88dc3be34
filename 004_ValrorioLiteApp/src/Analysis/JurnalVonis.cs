/*
 * Reads and appends a JSON-lines journal named vonis.jsonl inside a capture folder, one object per
 * line. Baca parses every non-blank line through TryParseLine and keeps each rejected line as a
 * message. It then drops every entry whose vonis_id another parsed entry names in menggantikan,
 * which leaves the active list in Berlaku. Tambah writes one hand-built JSON line with the same
 * field names that TryParseLine reads back, and fills in an id and a timestamp when they are
 * missing. The lookup helpers, UntukPeneraan and SensusTeks work only on that active list, never
 * on rejected or replaced lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Valrorio.Lite.App.Analysis
{
    /// <summary>
    /// One journal entry, either parsed from a single line or about to be written as one. String
    /// fields default to empty, so absent JSON properties never leave a null.
    /// </summary>
    public sealed class Vonis
    {
        /// <summary>
        /// Parsed from the atribusi text, and any text it does not recognise becomes BelumSelesai.
        /// On read, Terbukti with fewer than two capture ids is lowered to SatuTindakan.
        /// </summary>
        public Atribusi Tingkat;
        /// <summary>
        /// The 1-based line in the file it was read from, with blank lines counted; Tambah does not
        /// write it.
        /// </summary>
        public int BarisSumber;
        public string VonisId = "";
        /// <summary>
        /// Must hold at least one id for a line to be accepted; both a single JSON string and an
        /// array of strings are read into it.
        /// </summary>
        public List<string> CaptureId = new List<string>();
        /// <summary>
        /// File names relative to the journal folder, which CariBerkas tries before scanning the
        /// folder.
        /// </summary>
        public List<string> Berkas = new List<string>();
        public string BoardId = "";
        public string Waktu = "";
        public string Bentuk = "";
        public string Sistem = "";
        public string Tindakan = "";
        public string Catatan = "";
        /// <summary>
        /// The vonis_id of an entry this one supersedes. It is matched ignoring case, and on read
        /// the named entry is removed from Berlaku.
        /// </summary>
        public string Menggantikan = "";
    }

    public sealed class JurnalVonis
    {
        /// <summary>
        /// Counts non-blank lines seen, whether they were accepted or rejected.
        /// </summary>
        public int BarisDibaca;
        /// <summary>
        /// Accepted entries dropped because another accepted entry replaces them.
        /// </summary>
        public int BarisDigantikan;
        public List<Vonis> Berlaku = new List<Vonis>();
        /// <summary>
        /// One message per rejected line, prefixed with its 1-based line number.
        /// </summary>
        public List<string> Ditolak = new List<string>();
        /// <summary>
        /// Empty when no folder was given.
        /// </summary>
        public string Path = "";
    }

    public static class JurnalVonisIO
    {
        public const string NamaBerkas = "vonis.jsonl";

        /// <summary>
        /// An empty folder yields an empty path, which Baca treats as having no journal.
        /// </summary>
        public static string PathUntukFolder(string folder)
        {
            if (!string.IsNullOrEmpty(folder))
                return System.IO.Path.Combine(folder, NamaBerkas);
            return "";
        }

        /// <summary>
        /// A missing folder or file gives an empty journal rather than an error. Errors from
        /// File.ReadAllLines are not caught here.
        /// </summary>
        public static JurnalVonis Baca(string folder)
        {
            JurnalVonis jurnal = new JurnalVonis();
            jurnal.Path = PathUntukFolder(folder);
            if (string.IsNullOrEmpty(jurnal.Path) || !File.Exists(jurnal.Path))
                return jurnal;

            List<Vonis> parsed = new List<Vonis>();
            string[] lines = File.ReadAllLines(jurnal.Path, Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                // The line number passed on is i + 1, so it matches the file even though blank
                // lines are skipped.
                string line = (lines[i] ?? "").Trim();
                if (line.Length == 0)
                    continue;
                jurnal.BarisDibaca++;
                Vonis vonis;
                string reason;
                if (!TryParseLine(line, i + 1, out vonis, out reason))
                    jurnal.Ditolak.Add(string.Format(Bahasa.Translate("baris {0}: {1}"), (i + 1).ToString(CultureInfo.InvariantCulture), reason));
                else
                    parsed.Add(vonis);
            }

            // Replacements are collected over all accepted entries first, so an entry can be
            // replaced by a line above or below it, and rejected lines never replace anything.
            // Example: A, then B with menggantikan A, then C with menggantikan B leaves only C
            // active, with BarisDigantikan at 2.
            HashSet<string> replaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < parsed.Count; i++)
            {
                if (!string.IsNullOrEmpty(parsed[i].Menggantikan))
                    replaced.Add(parsed[i].Menggantikan);
            }
            for (int i = 0; i < parsed.Count; i++)
            {
                if (!string.IsNullOrEmpty(parsed[i].VonisId) && replaced.Contains(parsed[i].VonisId))
                    jurnal.BarisDigantikan++;
                else
                    jurnal.Berlaku.Add(parsed[i]);
            }
            return jurnal;
        }

        /// <summary>
        /// All fields are read before any validation. The checks then run in a fixed order (id,
        /// capture ids, bentuk, sistem), so the reason names the first failure.
        /// </summary>
        private static bool TryParseLine(string line, int lineNumber, out Vonis vonis, out string reason)
        {
            vonis = null;
            reason = "";
            JsonDocument doc;
            try
            {
                // A parse error becomes a rejection reason carrying the exception message instead
                // of stopping the whole read.
                doc = JsonDocument.Parse(line);
            }
            catch (Exception ex)
            {
                reason = string.Format(Bahasa.Translate("bukan JSON yang sah — {0}"), ex.Message);
                return false;
            }
            using (doc)
            {
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    reason = Bahasa.Translate("barisnya bukan objek JSON");
                    return false;
                }
                Vonis v = new Vonis();
                v.BarisSumber = lineNumber;
                v.VonisId = ReadString(root, "vonis_id");
                v.BoardId = ReadString(root, "board_id");
                v.Waktu = ReadString(root, "waktu");
                v.Bentuk = ReadString(root, "bentuk");
                v.Sistem = ReadString(root, "sistem");
                v.Tindakan = ReadString(root, "tindakan");
                v.Catatan = ReadString(root, "catatan");
                v.Menggantikan = ReadString(root, "menggantikan");
                v.Tingkat = Kosakata.AtribusiDariTeks(ReadString(root, "atribusi"));
                ReadStringList(root, "capture_id", v.CaptureId);
                ReadStringList(root, "berkas", v.Berkas);
                if (string.IsNullOrEmpty(v.VonisId))
                {
                    reason = Bahasa.Translate("vonis_id kosong");
                    return false;
                }
                if (v.CaptureId.Count == 0)
                {
                    reason = Bahasa.Translate("capture_id kosong — vonis tanpa kunci tidak dapat ditemukan dari rekamannya");
                    return false;
                }
                // An empty bentuk or sistem passes, because the vocabulary checks accept empty.
                if (!Kosakata.BentukSah(v.Bentuk))
                {
                    reason = string.Format(Bahasa.Translate("bentuk \"{0}\" tidak ada di kosakata"), v.Bentuk);
                    return false;
                }
                if (!Kosakata.SistemSah(v.Sistem))
                {
                    reason = string.Format(Bahasa.Translate("sistem \"{0}\" tidak ada di kosakata"), v.Sistem);
                    return false;
                }
                // Terbukti needs at least two capture ids. With only one, the line is kept at
                // SatuTindakan rather than rejected.
                if (v.Tingkat == Atribusi.Terbukti && v.CaptureId.Count < 2)
                    v.Tingkat = Atribusi.SatuTindakan;
                vonis = v;
                return true;
            }
        }

        /// <summary>
        /// Missing properties, nulls and non-string values all read as empty, so a field that
        /// Tambah wrote as null comes back as empty.
        /// </summary>
        private static string ReadString(JsonElement obj, string name)
        {
            JsonElement value;
            if (!obj.TryGetProperty(name, out value))
                return "";
            if (value.ValueKind != JsonValueKind.String)
                return "";
            return value.GetString() ?? "";
        }

        /// <summary>
        /// Appends to target rather than replacing it. A lone string counts as a one-item list, and
        /// array items that are not strings or are empty are skipped.
        /// </summary>
        private static void ReadStringList(JsonElement obj, string name, List<string> target)
        {
            JsonElement value;
            if (!obj.TryGetProperty(name, out value))
                return;
            if (value.ValueKind == JsonValueKind.String)
            {
                string single = value.GetString();
                if (!string.IsNullOrEmpty(single))
                    target.Add(single);
                return;
            }
            if (value.ValueKind != JsonValueKind.Array)
                return;
            foreach (JsonElement item in value.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String)
                    continue;
                string text = item.GetString();
                if (!string.IsNullOrEmpty(text))
                    target.Add(text);
            }
        }

        /// <summary>
        /// Does nothing without a folder or an entry. It changes v by filling VonisId and Waktu
        /// when they are empty, so the caller sees the values that were written.
        /// </summary>
        public static void Tambah(string folder, Vonis v)
        {
            if (string.IsNullOrEmpty(folder) || v == null)
                return;
            // The generated id depends on how many lines the file holds at this moment.
            if (string.IsNullOrEmpty(v.VonisId))
                v.VonisId = NextVonisId(folder);
            if (string.IsNullOrEmpty(v.Waktu))
                v.Waktu = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);

            // Field order matters: vonis_id goes first with no leading comma, because AppendArray
            // always writes one.
            StringBuilder sb = new StringBuilder(512);
            sb.Append('{');
            AppendField(sb, "vonis_id", v.VonisId, true);
            AppendArray(sb, "capture_id", v.CaptureId);
            AppendArray(sb, "berkas", v.Berkas);
            AppendField(sb, "board_id", v.BoardId, false);
            AppendField(sb, "waktu", v.Waktu, false);
            AppendField(sb, "bentuk", v.Bentuk, false);
            AppendField(sb, "sistem", v.Sistem, false);
            AppendField(sb, "atribusi", Kosakata.AtribusiKeTeks(v.Tingkat), false);
            AppendField(sb, "tindakan", v.Tindakan, false);
            AppendField(sb, "catatan", v.Catatan, false);
            AppendField(sb, "menggantikan", v.Menggantikan, false);
            sb.Append('}');
            // Appends a single line, and File.AppendAllText creates the file if it is missing.
            File.AppendAllText(PathUntukFolder(folder), sb.ToString() + Environment.NewLine, Encoding.UTF8);
        }

        /// <summary>
        /// Empty or null values are written as JSON null, which ReadString turns back into empty.
        /// </summary>
        private static void AppendField(StringBuilder sb, string name, string value, bool first)
        {
            if (!first)
                sb.Append(',');
            sb.Append('"').Append(name).Append("\":");
            if (string.IsNullOrEmpty(value))
            {
                sb.Append("null");
                return;
            }
            AppendJsonString(sb, value);
        }

        /// <summary>
        /// Always starts with a comma, so it must follow another field. A null list writes an empty
        /// array, and null items become empty strings.
        /// </summary>
        private static void AppendArray(StringBuilder sb, string name, List<string> values)
        {
            sb.Append(",\"").Append(name).Append("\":[");
            if (values != null)
            {
                for (int i = 0; i < values.Count; i++)
                {
                    if (i > 0)
                        sb.Append(',');
                    AppendJsonString(sb, values[i] ?? "");
                }
            }
            sb.Append(']');
        }

        private static void AppendJsonString(StringBuilder sb, string text)
        {
            sb.Append('"');
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '"')
                    sb.Append("\\\"");
                else if (ch == '\\')
                    sb.Append("\\\\");
                else if (ch == '\n')
                    sb.Append("\\n");
                else if (ch == '\r')
                    sb.Append("\\r");
                else if (ch == '\t')
                    sb.Append("\\t");
                else if (ch == '\b')
                    sb.Append("\\b");
                else if (ch == '\f')
                    sb.Append("\\f");
                else if (ch < ' ')
                    sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                else
                    sb.Append(ch);
            }
            sb.Append('"');
        }

        /// <summary>
        /// Builds "V-", the current date as yyyyMMdd, a dash, then the count of non-blank lines
        /// plus one in four digits; with 12 lines present the suffix is 0013. The count covers
        /// lines from every day, rejected ones included.
        /// </summary>
        private static string NextVonisId(string folder)
        {
            int count = 0;
            string path = PathUntukFolder(folder);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadLines(path))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        count++;
                }
            }
            return "V-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-" + (count + 1).ToString("0000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the first active entry, in file order, that lists the capture id, ignoring case.
        /// Replaced and rejected lines are never found.
        /// </summary>
        public static Vonis CariDariCaptureId(JurnalVonis j, string captureId)
        {
            if (j == null || string.IsNullOrEmpty(captureId))
                return null;
            for (int i = 0; i < j.Berlaku.Count; i++)
            {
                for (int k = 0; k < j.Berlaku[i].CaptureId.Count; k++)
                {
                    if (string.Equals(j.Berlaku[i].CaptureId[k], captureId, StringComparison.OrdinalIgnoreCase))
                        return j.Berlaku[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Finds an entry's capture file using a caller-supplied function that reads a file's
        /// capture id. The wanted id is captureIdDicari, or the entry's first capture id when that
        /// is empty.
        /// </summary>
        public static string CariBerkas(string folder, Vonis v, string captureIdDicari, Func<string, string> captureIdDariBerkas)
        {
            if (string.IsNullOrEmpty(folder) || v == null || captureIdDariBerkas == null)
                return "";
            string wanted = string.IsNullOrEmpty(captureIdDicari)
                ? (v.CaptureId.Count > 0 ? v.CaptureId[0] : "")
                : captureIdDicari;
            if (string.IsNullOrEmpty(wanted))
                return "";

            // Listed files are tried first, resolved against the folder. A rooted name in Berkas
            // makes Path.Combine use that name unchanged.
            for (int i = 0; i < v.Berkas.Count; i++)
            {
                string path = System.IO.Path.Combine(folder, v.Berkas[i] ?? "");
                if (File.Exists(path) && string.Equals(captureIdDariBerkas(path), wanted, StringComparison.OrdinalIgnoreCase))
                    return path;
            }
            if (!Directory.Exists(folder))
                return "";

            // The fallback scans only the folder's top level, first .gamiwave then .nexawave
            // files, and calls the function on each until one matches.
            List<string> candidates = new List<string>();
            candidates.AddRange(Directory.GetFiles(folder, "*.gamiwave"));
            candidates.AddRange(Directory.GetFiles(folder, "*.nexawave"));
            string[] files = candidates.ToArray();
            for (int i = 0; i < files.Length; i++)
            {
                if (string.Equals(captureIdDariBerkas(files[i]), wanted, StringComparison.OrdinalIgnoreCase))
                    return files[i];
            }
            return "";
        }

        /// <summary>
        /// Every active entry is counted in exactly one of the four totals, and any level other
        /// than the three named ones falls into belumSelesai. The result holds Terbukti entries,
        /// plus SatuTindakan entries when ikutkanSatuTindakan is set; BanyakTindakan and unfinished
        /// entries are never included.
        /// </summary>
        public static List<Vonis> UntukPeneraan(JurnalVonis j, bool ikutkanSatuTindakan, out int terbukti, out int satuTindakan, out int banyakTindakan, out int belumSelesai)
        {
            terbukti = satuTindakan = banyakTindakan = belumSelesai = 0;
            List<Vonis> result = new List<Vonis>();
            if (j == null)
                return result;
            for (int i = 0; i < j.Berlaku.Count; i++)
            {
                Vonis v = j.Berlaku[i];
                if (v.Tingkat == Atribusi.Terbukti)
                    terbukti++;
                else if (v.Tingkat == Atribusi.SatuTindakan)
                    satuTindakan++;
                else if (v.Tingkat == Atribusi.BanyakTindakan)
                    banyakTindakan++;
                else
                    belumSelesai++;

                if (v.Tingkat == Atribusi.Terbukti)
                    result.Add(v);
                else if (ikutkanSatuTindakan && v.Tingkat == Atribusi.SatuTindakan)
                    result.Add(v);
            }
            return result;
        }

        public static string SensusTeks(JurnalVonis j, bool ikutkanSatuTindakan)
        {
            int terbukti, satuTindakan, banyakTindakan, belumSelesai;
            List<Vonis> used = UntukPeneraan(j, ikutkanSatuTindakan, out terbukti, out satuTindakan, out banyakTindakan, out belumSelesai);
            StringBuilder sb = new StringBuilder(256);
            CultureInfo ci = CultureInfo.InvariantCulture;
            // The two formats differ only in whether satu tindakan is marked as included or
            // skipped. Example: 5 terbukti, 2 satu, 1 banyak and 0 belum with the flag set shows 8
            // read and runs on 7.
            string format = ikutkanSatuTindakan
                ? Bahasa.Translate("Dibaca {0} vonis · {1} terbukti · {2} satu tindakan (ikut, dinyatakan) · {3} banyak tindakan (dilewati) · {4} belum selesai (dilewati)")
                : Bahasa.Translate("Dibaca {0} vonis · {1} terbukti · {2} satu tindakan (dilewati) · {3} banyak tindakan (dilewati) · {4} belum selesai (dilewati)");
            // The first number is the sum of the four counts, which equals the number of active
            // entries, not BarisDibaca.
            sb.Append(string.Format(format,
                (terbukti + satuTindakan + banyakTindakan + belumSelesai).ToString(ci),
                terbukti.ToString(ci),
                satuTindakan.ToString(ci),
                banyakTindakan.ToString(ci),
                belumSelesai.ToString(ci)));
            sb.Append(Environment.NewLine).Append(string.Format(Bahasa.Translate("Peneraan berjalan atas {0} vonis."), used.Count.ToString(ci)));
            // The warning appears only when some lines were rejected.
            if (j != null && j.Ditolak.Count > 0)
                sb.Append(Environment.NewLine).Append(string.Format(Bahasa.Translate("⚠  {0} baris ditolak dan TIDAK ikut — lihat daftarnya."), j.Ditolak.Count.ToString(ci)));
            return sb.ToString();
        }
    }
}
