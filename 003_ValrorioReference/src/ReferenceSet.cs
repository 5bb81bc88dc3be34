using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Valrorio.Reference
{
    /// <summary>
    /// One device-type/problem reference: a decoded CSV file holding, per test
    /// point, a label and the expected voltage in volts. The file's base name is
    /// "&lt;device type&gt;-&lt;problem&gt;".
    /// </summary>
    public sealed class ReferenceSet
    {
        public string Name;
        public string DeviceType;
        public string Problem;
        public string FullPath;      // where the set was read from
        public bool Sealed;          // .valrorio-ref rather than a plain .csv
        public IList<ReferencePoint> Points = new List<ReferencePoint>();
        /// <summary>
        /// Complaints are warnings on a set that still loaded; a failure to load comes back through
        /// the error out-parameter.
        /// </summary>
        public IList<string> Complaints = new List<string>();

        // Which stage the readings were taken at, stated by the file once rather than beside every point. -1
        // (MeasureProcedure.Unknown) when nothing in the file said, so conversions made before this column existed are
        // still selectable and simply carry no procedure.
        public int Procedure = MeasureProcedure.Unknown;

        // True when the file named MORE THAN ONE stage. Then no single stage applies to the whole file, so it is shown
        // as "varies", the points that did name a stage are all still loaded, and a complaint says so.
        public bool ProcedureVaries;

        public double VoltsAt(int index)
        {
            // Out of range gives NaN, which VerdictRule.Deviation turns into NotCompared rather
            // than a false verdict.
            if (index < 0 || index >= Points.Count) return Double.NaN;
            return Points[index].Volts;
        }

        public string LabelAt(int index)
        {
            if (index < 0 || index >= Points.Count) return null;
            return Points[index].Label;
        }

        /// <summary>
        /// A point's role, or "" when the point carries none (a board under test without one).
        /// </summary>
        public string PeranAt(int index)
        {
            // Never returns null, so callers can pass the result straight to PeranPoin.Sama.
            if (Points == null || index < 0 || index >= Points.Count) return String.Empty;
            return Points[index].Peran ?? String.Empty;
        }

        /// <summary>
        /// Reads one reference after opening whatever form it was stored in. A sealed body that cannot be opened means no reference for this board,
        /// never an empty one that would look like a blank library.
        /// </summary>
        public static ReferenceSet Load(string fullPath, int maxPoints, IReferenceKeyProvider keys,
                                        out string error)
        {
            error = null;
            if (String.IsNullOrEmpty(fullPath)) { error = "Tidak ada berkas yang dipilih."; return null; }

            string text;
            // The sealed or plain choice is made from the file name alone, through
            // ValrorioRefFormat.IsSealedName.
            if (ValrorioRefFormat.IsSealedName(fullPath))
            {
                text = OpenSealed(fullPath, keys, out error);
                if (text == null) return null;
            }
            else
            {
                // ValrorioRefPolicy.AllowPlaintext is a static readonly field that is never
                // assigned, so it stays false and every non-sealed path ends here with an error.
                if (!ValrorioRefPolicy.AllowPlaintext)
                {
                    error = "Berkas .csv polos tidak lagi diterima. Isinya harus berupa berkas tersegel yang"
                          + " diterbitkan untuk papan ini.";
                    return null;
                }
                try { text = File.ReadAllText(fullPath); }
                catch (Exception ex)
                {
                    error = "Berkas referensi tidak dapat dibaca: " + ex.Message;
                    return null;
                }
            }

            ReferenceSet set = ParseText(fullPath, text, maxPoints, out error);
            // The name check is made again here so Sealed is always set to the same answer that
            // chose how the file was opened.
            if (set != null) set.Sealed = ValrorioRefFormat.IsSealedName(fullPath);
            return set;
        }

        /// <summary>
        /// Parses reference text into a set without reading a file.
        /// </summary>
        public static ReferenceSet ParseText(string nameSource, string text, int maxPoints, out string error) {
            error = null;
            if (text == null) { error = "Tidak ada isi untuk diurai."; return null; }

            // CRLF is folded first so that "\r\n" becomes one break, not two; a lone CR then
            // becomes a break too.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            ReferenceSet set = new ReferenceSet();
            set.FullPath = nameSource;
            // Name, DeviceType and Problem come from nameSource, not from the text, so a caller of
            // ParseText must pass a name shaped like a file name.
            set.Name = Path.GetFileNameWithoutExtension(nameSource);
            SplitName(set.Name, out set.DeviceType, out set.Problem);

            List<ReferencePoint> points = new List<ReferencePoint>();
            List<string> complaints = new List<string>();
            // Ignores case, so "VCC" and "vcc" count as one label for the duplicate warning.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int dropped = 0;
            for (int n = 0; n < lines.Length; n++)
            {
                int lineNumber = n + 1;
                string trimmed = lines[n] == null ? String.Empty : lines[n].Trim();
                // Blank lines and lines starting with '#' are skipped without a complaint.
                if (trimmed.Length == 0 || trimmed[0] == '#') continue;

                // nama;nilai
                // nama;nilai;prosedur
                // nama;nilai;prosedur;peran
                string[] cells = trimmed.Split(';');
                if (cells.Length < 2 || cells.Length > 4)
                {
                    complaints.Add("baris " + lineNumber + ": harus dua sampai empat kolom dipisah titik koma"
                                   + " (nama;nilai, atau nama;nilai;prosedur, atau nama;nilai;prosedur;peran),"
                                   + " ditemukan " + cells.Length + " — \"" + trimmed + "\"");
                    continue;
                }
                string label = cells[0].Trim();
                if (label.Length == 0) { complaints.Add("baris " + lineNumber + ": nama titik kosong."); continue; }

                double volts;
                if (!TryParseVolts(cells[1], out volts))
                {
                    complaints.Add("baris " + lineNumber + ": \"" + cells[1].Trim() + "\" bukan angka.");
                    continue;
                }

                int procedure = MeasureProcedure.Unknown;
                // A blank third cell parses as Unknown and is kept; only a token this code does
                // not know skips the line.
                if (cells.Length >= 3 && !MeasureProcedure.TryParse(cells[2], out procedure))
                {
                    // A stage token this program does not know is refused by name rather than silently carried as
                    // "no stage" — the line is skipped.
                    complaints.Add("baris " + lineNumber + ": \"" + cells[2].Trim() + "\" bukan tahap prosedur"
                                   + " yang dikenal. Yang sah: " + MeasureProcedure.Allowed + ".");
                    continue;
                }

                string peran = String.Empty;
                if (cells.Length >= 4)
                {
                    peran = cells[3].Trim();
                    // An empty fourth cell is allowed and means the point has no role.
                    if (peran.Length > 0 && !PeranPoin.BentukSah(peran))
                    {
                        complaints.Add("baris " + lineNumber + ": \"" + peran + "\" bukan bentuk peran yang sah. "
                                       + PeranPoin.Aturan);
                        continue;
                    }
                    // Dibakukan saat dibaca, supaya "LPDDR_Rail" dan "lpddr_rail" tidak dianggap peran yang berbeda.
                    peran = peran.ToLowerInvariant();
                }

                // The cap is checked only after a line proves valid, so bad lines never use a
                // cell. Once the cap is reached, the rest are counted, not stored; maxPoints of 0
                // drops every line and the load fails.
                if (points.Count >= maxPoints)
                {   // more points than memory cells
                    dropped++;
                    continue;
                }
                // A repeated label is warned about but still kept; the cap check comes first, so
                // dropped lines are never counted as repeats.
                if (!seen.Add(label))
                    complaints.Add("baris " + lineNumber + ": nama \"" + label + "\" dipakai lebih dari sekali."
                                   + " Baris tetap dipakai; dua sel akan bernama sama.");
                ReferencePoint point = new ReferencePoint();
                point.Label = label;
                point.Volts = volts;
                point.LineNumber = lineNumber;
                point.Procedure = procedure;
                point.Peran = peran;
                points.Add(point);
            }
            // Example: with maxPoints 64 and 70 good lines, the last 6 are dropped and named in
            // one complaint.
            if (dropped > 0)
                complaints.Add(dropped + " baris terakhir dibuang: memori hanya punya " + maxPoints + " sel, dan titik"
                               + " yang tidak punya sel tidak dapat diukur maupun dibandingkan.");

            // When no point survives, the set is refused with an error, even if there were
            // complaints, so an empty file never looks like a library with nothing in it.
            if (points.Count == 0)
            {
                error = "Berkas " + set.Name + " tidak memuat satu pun baris yang dapat dibaca.";
                return null;
            }
            set.Points = points;
            // This runs after Points is set because it reads set.Points, and before Complaints is
            // set so its own warning goes into the same list.
            DetermineProcedure(set, complaints);
            set.Complaints = complaints;
            return set;
        }

        // Fill in the file-level reading of its per-point stages. Counts the points that named a stage, takes the one
        // they share as the file's stage, says when only SOME named one (used for the rest then), and says when the
        // file names more than one, leaving the file's stage unset.
        private static void DetermineProcedure(ReferenceSet set, List<string> complaints)
        {
            // Reset first, so the result rests only on this set's points.
            set.Procedure = MeasureProcedure.Unknown;
            set.ProcedureVaries = false;

            int named = 0;
            int first = MeasureProcedure.Unknown;
            bool variedAmongNamed = false;
            for (int i = 0; i < set.Points.Count; i++)
            {
                int p = set.Points[i].Procedure;
                if (!MeasureProcedure.IsKnown(p)) continue;
                named++;
                // Unknown is -1 and IsKnown already filtered it out, so first only stays Unknown
                // until the first named point.
                if (first == MeasureProcedure.Unknown) first = p;
                else if (p != first) variedAmongNamed = true;
            }
            // When no point names a stage, the file's stage stays Unknown and nothing is said;
            // files made before this column existed load quietly.
            if (named == 0) return;

            if (variedAmongNamed)
            {
                // More than one stage named: the file as a whole has no stage, and each point keeps its own.
                set.ProcedureVaries = true;
                complaints.Add("berkas menyebut LEBIH DARI SATU tahap prosedur. Tidak ada satu tahap yang berlaku"
                               + " untuk seluruh berkas, jadi ruas Prosedur dibiarkan kosong dan tahap tiap titik"
                               + " dilaporkan sendiri-sendiri.");
                return;
            }

            set.Procedure = first;
            // Example: 8 of 10 points say PWR; the file becomes PWR, and a complaint notes the 2
            // blank ones.
            if (named < set.Points.Count)
            {
                // Some named, some did not: the stage is the one they named, but the unnamed points have no reading on
                // record that says at which stage — say so, rather than letting an empty column masquerade as
                // "taken at no particular stage".
                complaints.Add("hanya " + named + " dari " + set.Points.Count + " titik menyebut tahap prosedur."
                               + " Tahap " + MeasureProcedure.LabelFor(first) + " dipakai untuk seluruh berkas,"
                               + " tetapi titik yang kolomnya kosong belum tentu diukur pada tahap itu.");
            }
        }

        private static string OpenSealed(string fullPath, IReferenceKeyProvider keys, out string error)
        {
            error = null;
            // Checked before the file is read, so a missing key path gives its own message rather
            // than a read error.
            if (keys == null)
            {
                error = "Tidak ada jalur ke papan untuk membuka berkas tersegel.";
                return null;
            }
            byte[] file;
            try { file = File.ReadAllBytes(fullPath); }
            catch (Exception ex) { error = "Berkas referensi tidak dapat dibaca: " + ex.Message; return null; }

            ValrorioRefHeader header;
            byte[] body;
            // TryReadHeader fills error itself on failure, so its message is passed on unchanged.
            if (!ValrorioRefFormat.TryReadHeader(file, out header, out body, out error)) return null;

            ReferenceKeyResult mat = keys.Derive(header.PackId);
            if (!mat.Ok) { error = mat.Error; return null; }

            byte[] fileKey = ValrorioRefFormat.DeriveFileKey(mat.DeviceHmac, header.Salt);
            byte[] plain = ValrorioRefFormat.Unseal(header, body, fileKey, out error);
            // Both keys are wiped before plain is checked, so they are cleared on a failed unseal
            // too. The wipe of mat.DeviceHmac changes the array the provider returned.
            Array.Clear(fileKey, 0, fileKey.Length);
            Array.Clear(mat.DeviceHmac, 0, mat.DeviceHmac.Length);
            if (plain == null) return null;

            string text = System.Text.Encoding.UTF8.GetString(plain);
            // The decrypted bytes are wiped once decoded; the string cannot be wiped.
            Array.Clear(plain, 0, plain.Length);
            return text;
        }

        /// <summary>
        /// Reads a voltage in volts. The FULL string must be a number — a leading prefix is not taken, so "3.3abc" is
        /// NOT 3.3: it yields nothing. The comma is taken as the decimal point.
        /// </summary>
        /// <param name="text">Text to read, e.g. "3.30".</param>
        /// <param name="volts">Filled with the value in volts, or NaN when unreadable</param>
        /// <returns>False when the text is not a number</returns>
        public static bool TryParseVolts(string text, out double volts)
        {
            volts = Double.NaN;
            if (text == null) return false;
            // Every comma becomes a point, so "3,3" reads as 3.3; but "1,234.5" becomes "1.234.5"
            // and fails. No thousands separator is allowed.
            string t = text.Trim().Replace(',', '.');
            if (t.Length == 0) return false;
            // NumberStyles.Float also takes exponents, so "3.3e0" reads as 3.3.
            return Double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out volts);
        }

        /// <summary>
        /// Splits a reference file's base name at the last hyphen:
        /// "ID-003-RESET" yields DeviceType "ID-003" and Problem "RESET".
        /// </summary>
        /// <param name="name">Base name without extension; without a usable hyphen it becomes the device type whole</param>
        /// <param name="deviceType">Text before the last hyphen</param>
        /// <param name="problem">Text after the last hyphen, or "—" without one</param>
        public static void SplitName(string name, out string deviceType, out string problem)
        {
            // With no hyphen the whole name is the device type, so a value always comes back, even
            // for names not shaped as expected.
            deviceType = name;
            problem = "—";
            if (String.IsNullOrEmpty(name)) return;
            int hyphen = name.LastIndexOf('-');
            // A hyphen first or last is not used to split: "-RESET" and "ID-" stay whole, with
            // problem "—".
            if (hyphen > 0 && hyphen < name.Length - 1)
            {
                deviceType = name.Substring(0, hyphen).Trim();
                problem = name.Substring(hyphen + 1).Trim();
                // When trimming leaves one side empty, as in "  -RESET", that side falls back to
                // the whole name or to "—".
                if (deviceType.Length == 0) deviceType = name;
                if (problem.Length == 0) problem = "—";
            }
        }
    }
}
