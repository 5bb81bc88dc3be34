using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Valrorio.Core.Config
{
    /// <summary>One non-default feature parameter as recorded in a profile and as
    /// configured now.</summary>
    public sealed class FeatureParameterDifference
    {
        /// <summary>The configuration key, e.g. F1_W_seg.</summary>
        public string Key { get; private set; }

        /// <summary>Its value in the profile, or NaN when the profile did not record it.</summary>
        public double ProfileValue { get; private set; }

        /// <summary>Its value in the active config, or NaN when the active configuration
        /// does not apply it.</summary>
        public double ActiveValue { get; private set; }

        /// <summary>True when the profile recorded this parameter's value at all.</summary>
        public bool RecordedInProfile
        {
            // NaN is the "not recorded" marker, so a profile value that really is NaN reads as not
            // recorded; a plain equality test would not work because NaN never equals itself.
            get { return !double.IsNaN(ProfileValue); }
        }

        /// <summary>True when the active configuration applies this parameter at all.</summary>
        public bool AppliedNow
        {
            // NaN is also the marker for a parameter the active configuration leaves off.
            get { return !double.IsNaN(ActiveValue); }
        }

        /// <summary>Creates one mismatch entry.</summary>
        public FeatureParameterDifference(string key, double profileValue, double activeValue)
        {
            Key = key;
            ProfileValue = profileValue;
            ActiveValue = activeValue;
        }

        /// <summary>One human-readable line: "label : profile 1.0, now 5.0" — or
        /// "not recorded in profile" / "now NOT APPLIED".</summary>
        public string Describe()
        {
            // Keys this build does not know keep their raw key as the label instead of failing in
            // Describe.
            string label = ValrorioConfig.IsKnown(Key) ? ValrorioConfig.Describe(Key).Label : Key;
            // The "not recorded" case is checked first, so an entry with both values NaN prints
            // "not recorded in profile, now NaN".
            if (!RecordedInProfile)
                return label + " : not recorded in profile, now " + ActiveValue.ToString("G", CultureInfo.InvariantCulture);
            if (!AppliedNow)
                return label + " : profile " + ProfileValue.ToString("G", CultureInfo.InvariantCulture)
                    + ", now NOT APPLIED — this profile was built with that parameter on, while the current configuration does not use it at all";
            return label + " : profile " + ProfileValue.ToString("G", CultureInfo.InvariantCulture)
                + ", now " + ActiveValue.ToString("G", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The result of reading a config file: the resulting ValrorioConfig plus
    /// remarks — unknown keys are listed and ignored, missing keys fall back to
    /// their defaults.</summary>
    public sealed class ValrorioConfigReadResult
    {
        /// <summary>The loaded configuration (missing keys hold their defaults).</summary>
        public ValrorioConfig Config { get; set; }

        /// <summary>The fingerprint recorded in the file, or null when the file has none.</summary>
        public string StoredFingerprint { get; set; }

        /// <summary>When the file was saved (UTC), or the default DateTime when unknown.</summary>
        public DateTime SavedUtc { get; set; }

        /// <summary>The free-text note stored in the file, if any.</summary>
        public string Note { get; set; }

        /// <summary>Keys in the file that this build does not know (ignored).</summary>
        public List<string> UnknownKeys { get; set; }

        /// <summary>Catalog keys the file does not contain (defaults used).</summary>
        public List<string> MissingKeys { get; set; }

        /// <summary>Keys that appear more than once (the last occurrence wins).</summary>
        public List<string> DuplicateKeys { get; set; }

        /// <summary>The fingerprint computed now from the loaded values.</summary>
        public string ComputedFingerprint { get; set; }

        /// <summary>True when the stored fingerprint differs from the computed one — the
        /// values were edited by hand or produced by another build. A remark, not an error.</summary>
        public bool FingerprintMismatch { get; set; }

        /// <summary>Creates an empty read result.</summary>
        public ValrorioConfigReadResult()
        {
            // The lists start empty, never null, so HasRemarks and callers can read Count without
            // a null check.
            UnknownKeys = new List<string>();
            MissingKeys = new List<string>();
            DuplicateKeys = new List<string>();
        }

        /// <summary>True when anything in the file deserves a remark in the UI.</summary>
        public bool HasRemarks
        {
            get { return UnknownKeys.Count > 0 || MissingKeys.Count > 0
                         || DuplicateKeys.Count > 0 || FingerprintMismatch; }
        }
    }

    /// <summary>
    /// Reading and writing of the human-readable configuration file (format v1).
    ///
    /// Rules:
    ///   - plain text, one "key=value" per line, "#" starts a comment;
    ///   - the keys are the config keys (F1_S_floor, …);
    ///   - the first line must be the magic VALRORIO-CONFIG;
    ///   - unknown keys are ignored (listed as a remark), missing keys fall back to
    ///     the defaults — only unreadable or invalid values raise an error.
    /// </summary>
    public static class ValrorioConfigFile
    {
        /// <summary>The magic first line of every config file.</summary>
        public const string Magic = "VALRORIO-CONFIG";

        /// <summary>The only format version this build knows.</summary>
        public const int FormatVersion = 1;

        /// <summary>The conventional file extension.</summary>
        public const string FileExtension = ".gamicfg";

        /// <summary>
        /// Renders a configuration to the file text format. The note is escaped onto a
        /// single "note=" line.
        /// </summary>
        public static string Serialize(ValrorioConfig config, string note)
        {
            if (config == null)
                throw new ArgumentNullException("config");
            // Validation runs before anything is written, so an invalid configuration never
            // reaches disk in any form.
            List<string> errors = config.Validate();
            if (errors.Count > 0)
                throw new InvalidOperationException(
                    "Configuration is invalid and was not saved:" + Environment.NewLine + string.Join(Environment.NewLine, errors.ToArray()));

            StringBuilder sb = new StringBuilder();
            // The magic must be the very first line; Parse rejects text whose first trimmed line
            // differs.
            sb.Append(Magic).Append('\n');
            sb.Append("version=").Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // The timestamp ends in 'Z' and uses the invariant culture, so Parse can read it back
            // as UTC in any locale.
            sb.Append("saved_utc=").Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)).Append('\n');
            // The stored fingerprint is what Parse compares against a freshly computed one to
            // raise FingerprintMismatch.
            sb.Append("fingerprint=").Append(config.ConfigFingerprint()).Append('\n');
            sb.Append("feature_fingerprint=").Append(config.FeatureFingerprint()).Append('\n');
            // A null or empty note writes no "note=" line at all, so loading it back leaves Note
            // null.
            if (!string.IsNullOrEmpty(note))
                sb.Append("note=").Append(EscapeComment(note)).Append('\n');

            IList<ParamDescriptor> catalog = ValrorioConfig.Catalog;
            string group = null;
            for (int i = 0; i < catalog.Count; i++)
            {
                ParamDescriptor d = catalog[i];
                // A group header is written each time the group name changes, so catalog entries
                // of one group must be adjacent to get one header per group.
                if (!string.Equals(group, d.Group, StringComparison.Ordinal))
                {
                    group = d.Group;
                    sb.Append('\n').Append("# ").Append(group).Append('\n');
                }
                double value = config.Get(d.Key);
                sb.Append(d.Key).Append('=');
                // Full round-trip precision so a value survives save and load.
                sb.Append(value.ToString("R", CultureInfo.InvariantCulture));
                // The trailing "# default" remark is cut off again on load, because Parse drops
                // everything after '#' on non-note lines.
                if (!config.IsDefault(d.Key))
                    sb.Append("   # default ").Append(d.Default.ToString("R", CultureInfo.InvariantCulture));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Writes the configuration to a file, overwriting it.</summary>
        public static void Save(ValrorioConfig config, string path, string note)
        {
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("Path is empty.");
            string text = Serialize(config, note);
            string directory = Path.GetDirectoryName(path);
            // An empty directory part means a bare file name relative to the working directory, so
            // nothing is created.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            // UTF-8 without a byte-order mark keeps the magic first line free of a leading BOM
            // character.
            File.WriteAllText(path, text, new UTF8Encoding(false));
        }

        /// <summary>
        /// Parses config file text. A wrong magic line or unreadable values raise
        /// InvalidDataException; unknown keys, missing keys, duplicates and a changed
        /// fingerprint become remarks in the result.
        /// </summary>
        public static ValrorioConfigReadResult Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                throw new InvalidDataException("Config file is empty.");
            // Line endings are normalised first, so files saved with CRLF, CR or LF all split the
            // same way.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // Trim tolerates surrounding whitespace on the magic line, but the comparison itself
            // is case-sensitive.
            if (lines.Length == 0 || !string.Equals(lines[0].Trim(), Magic, StringComparison.Ordinal))
                throw new InvalidDataException("Not an Valrorio config file (first line must be " + Magic + ").");

            ValrorioConfigReadResult result = new ValrorioConfigReadResult();
            ValrorioConfig config = ValrorioConfig.Defaults();
            Dictionary<string, int> seen = new Dictionary<string, int>(StringComparer.Ordinal);

            // Line 0 is the magic, so key lines start at index 1; reported line numbers are i + 1
            // and therefore one-based.
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue;
                int eq = line.IndexOf('=');
                // A line with no '=' or with '=' first (an empty key) is skipped silently and not
                // listed anywhere.
                if (eq <= 0)
                    continue;
                string key = line.Substring(0, eq).Trim();
                string valueText = line.Substring(eq + 1).Trim();

                // Cut a trailing "   # comment" — but a free-text note must keep its
                // literal '#' (it is escaped on save), so note lines are read verbatim.
                if (!string.Equals(key, "note", StringComparison.Ordinal))
                {
                    // The first '#' ends the value, so a numeric value cannot itself contain '#'.
                    int hash = valueText.IndexOf('#');
                    if (hash >= 0)
                        valueText = valueText.Substring(0, hash).Trim();
                }

                if (string.Equals(key, "version", StringComparison.Ordinal))
                {
                    int version;
                    if (!int.TryParse(valueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
                        throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture, "Line {0}: format version not readable: \"{1}\".", i + 1, valueText));
                    // Older or equal versions are accepted; only a newer one is refused. A file
                    // with no version line is read as the current format.
                    if (version > FormatVersion)
                        throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture, "This file is format version {0}, while this app only understands up to version {1}. Update the app before loading it.", version, FormatVersion));
                    continue;
                }
                if (string.Equals(key, "saved_utc", StringComparison.Ordinal))
                {
                    DateTime savedUtc;
                    // An unreadable timestamp is ignored and SavedUtc keeps the default DateTime,
                    // so it is not an error.
                    if (DateTime.TryParse(valueText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out savedUtc))
                        result.SavedUtc = DateTime.SpecifyKind(savedUtc, DateTimeKind.Utc);
                    continue;
                }
                if (string.Equals(key, "fingerprint", StringComparison.Ordinal))
                {
                    result.StoredFingerprint = valueText;
                    continue;
                }
                // The feature block's own fingerprint is not checked here.
                if (string.Equals(key, "feature_fingerprint", StringComparison.Ordinal))
                    continue;
                if (string.Equals(key, "note", StringComparison.Ordinal))
                {
                    result.Note = UnescapeComment(valueText);
                    continue;
                }

                if (!ValrorioConfig.IsKnown(key))
                {
                    // Each unknown key is listed once, however often it appears.
                    if (!result.UnknownKeys.Contains(key))
                        result.UnknownKeys.Add(key);
                    continue;
                }

                double value;
                // Invariant culture means "1,5" fails here, so the comma hint below covers the
                // usual locale slip.
                if (!double.TryParse(valueText, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                {
                    string comma = valueText.IndexOf(',') >= 0 ? " Use a period as the decimal separator, not a comma." : string.Empty;
                    throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture, "Line {0}: value of parameter {1} is not readable as a number: \"{2}\".{3}", i + 1, key, valueText, comma));
                }
                try
                {
                    // Set may reject a value out of its range; that ArgumentException becomes a
                    // line-numbered InvalidDataException.
                    config.Set(key, value);
                }
                catch (ArgumentException ex)
                {
                    throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture, "Line {0}: {1}", i + 1, ex.Message), ex);
                }

                int previousLine;
                // seen keeps the first line number, so with three occurrences every duplicate
                // message names the first line, even though the last value set wins.
                if (seen.TryGetValue(key, out previousLine))
                    result.DuplicateKeys.Add(string.Format(CultureInfo.InvariantCulture, "{0} (line {1}, then line {2} which wins)", key, previousLine, i + 1));
                else
                    seen[key] = i + 1;
            }

            IList<ParamDescriptor> catalog = ValrorioConfig.Catalog;
            for (int i = 0; i < catalog.Count; i++)
                if (!seen.ContainsKey(catalog[i].Key))
                    result.MissingKeys.Add(catalog[i].Key);

            // Validation runs after every line is applied, so rules across several keys are
            // checked against the final values.
            List<string> errors = config.Validate();
            if (errors.Count > 0)
                throw new InvalidDataException("This config file is invalid:" + Environment.NewLine + string.Join(Environment.NewLine, errors.ToArray()));

            result.ComputedFingerprint = config.ConfigFingerprint();
            // A file with no fingerprint line never counts as a mismatch.
            result.FingerprintMismatch = !string.IsNullOrEmpty(result.StoredFingerprint)
                && !string.Equals(result.StoredFingerprint, result.ComputedFingerprint, StringComparison.Ordinal);
            result.Config = config;
            return result;
        }

        /// <summary>Reads a configuration file from disk. Missing file raises FileNotFoundException.</summary>
        public static ValrorioConfigReadResult Load(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("Config file not found.", path);
            // The file is read as UTF-8, matching what Save writes.
            return Parse(File.ReadAllText(path, Encoding.UTF8));
        }

        // The note field may contain anything an operator typed — keep it on one line.
        private static string EscapeComment(string value)
        {
            // Backslash is escaped first so the "\n" and "\h" escapes added next are not doubled.
            // CR is dropped, so a CRLF note comes back with plain LF. '#' becomes "\h" so the
            // value survives comment stripping.
            return value.Replace("\\", "\\\\").Replace("\r", string.Empty).Replace("\n", "\\n").Replace("#", "\\h");
        }

        private static string UnescapeComment(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // A lone trailing backslash, or any backslash not starting an escape, is kept
                // literally.
                if (c != '\\' || i + 1 >= value.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = value[i + 1];
                switch (n)
                {
                    case '\\': sb.Append('\\'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'h': sb.Append('#'); break;
                    // Unknown escapes keep both characters, e.g. "\t" stays as backslash-t.
                    default: sb.Append(c).Append(n); break;
                }
                // Skips the escape character that was just consumed.
                i++;
            }
            return sb.ToString();
        }
    }
}
