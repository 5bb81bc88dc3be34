using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Valrorio.Hal
{
    /// <summary>
    /// The 32-byte key a device's AUTH answer is signed with, kept in a plain text file on disk.
    /// </summary>
    public sealed class DeviceKeyFile
    {
        /// <summary>32 lower-case hex characters.</summary>
        public string UuidHex { get; set; }

        public byte[] AppKey { get; set; }

        /// <summary>Null when the file names no token.</summary>
        public byte[] Token { get; set; }

        /// <summary>When this entry was written, <c>yyyy-MM-dd HH:mm:ss</c>. Diagnostic only.</summary>
        public string SavedAt { get; set; }

        /// <summary>
        /// &lt;LocalAppData&gt;\Valrorio\keys.
        /// </summary>
        public static string DirectoryPath
        {
            get
            {
                // The folder names used here differ from the summary above; the code is what
                // decides the path.
                return Path.Combine(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valrorio"), "keys");
            }
        }

        /// <summary>The file this UUID keys into, or null for an empty UUID.</summary>
        public static string PathFor(string uuidHex)
        {
            if (string.IsNullOrEmpty(uuidHex))
            {
                return null;
            }
            // One file per UUID, so a second device cannot overwrite the first one's key.
            return Path.Combine(DirectoryPath, Normalize(uuidHex) + Extension);
        }

        public const string Extension = ".gamikey";

        /// <summary>
        /// First line of every key file. Files without it are refused at load.
        /// </summary>
        private const string Magic = "GAMIKEY1";

        /// <summary>Suggested file name for a backup of the key for this UUID.</summary>
        public static string SuggestedBackupName(string uuidHex)
        {
            // Normalize returns null for a null UUID, which string concatenation turns into an
            // empty part.
            return "Valrorio-" + Normalize(uuidHex) + Extension;
        }

        /// <summary>The hex digits of the text in lower case, everything else dropped; null for null.</summary>
        public static string Normalize(string uuidHex)
        {
            if (uuidHex == null)
            {
                return null;
            }
            var sb = new StringBuilder(32);
            foreach (char c in uuidHex)
            {
                // Upper-case digits are lowered in the next branch; any other character, such as a
                // dash or space, is dropped.
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))
                {
                    sb.Append(c);
                }
                else if (c >= 'A' && c <= 'F')
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
            }
            return sb.ToString();
        }

        public static string Compose(string uuidHex, byte[] appKey, byte[] token)
        {
            var sb = new StringBuilder();
            sb.Append(Magic).Append('\n');
            sb.Append("uuid=").Append(Normalize(uuidHex)).Append('\n');
            sb.Append("appkey=").Append(ToHex(appKey)).Append('\n');
            // A null or empty token writes no token line, and Parse then leaves Token null.
            if (token != null && token.Length > 0)
            {
                sb.Append("token=").Append(ToHex(token)).Append('\n');
            }
            // Local time, written with the invariant culture so the digits and separators never
            // depend on the machine's locale.
            sb.Append("saved=").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        /// <exception cref="ArgumentException">
        ///   <paramref name="uuidHex"/> or <paramref name="appKey"/> is empty.
        /// </exception>
        public static void Save(string uuidHex, byte[] appKey, byte[] token)
        {
            // Only Save checks the UUID; SaveTo may write a file whose uuid line Parse later
            // refuses.
            if (string.IsNullOrEmpty(uuidHex))
            {
                throw new ArgumentException("UUID is empty.", nameof(uuidHex));
            }
            if (appKey == null || appKey.Length == 0)
            {
                throw new ArgumentException("K_app is empty.", nameof(appKey));
            }
            Directory.CreateDirectory(DirectoryPath);
            // Write happens to the per-UUID path, so two devices never share one file.
            WriteFileAtomic(PathFor(uuidHex), Compose(uuidHex, appKey, token));
        }
        /// <summary>The UUID is named INSIDE the file — what the file is called never matters.</summary>
        public static void SaveTo(string path, string uuidHex, byte[] appKey, byte[] token)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Destination is empty.", nameof(path));
            }
            if (appKey == null || appKey.Length == 0)
            {
                throw new ArgumentException("K_app is empty.", nameof(appKey));
            }
            WriteFileAtomic(path, Compose(uuidHex, appKey, token));
        }

        /// <summary>
        /// Writes to a temporary sibling first, then replaces or moves it over the real file, so a
        /// half-written key never takes the place of a good one.
        /// </summary>
        private static void WriteFileAtomic(string path, string text)
        {
            var tmp = path + ".tmp";
            bool moved = false;
            try
            {
                // UTF-8 without a byte-order mark, so the first line reads exactly as the magic
                // and is not refused at load.
                File.WriteAllText(tmp, text, new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    try
                    {
                        // A null backup name means no copy of the old file is kept.
                        File.Replace(tmp, path, null);
                    }
                    catch (Exception e)
                    {
                        // Only these faults fall back to delete-and-move; anything else surfaces.
                        if (!(e is PlatformNotSupportedException || e is NotSupportedException
                            || e is IOException || e is UnauthorizedAccessException))
                        {
                            throw;
                        }
                        // Between this delete and the move a crash leaves only the .tmp file, with
                        // the real key file gone.
                        File.Delete(path);
                        File.Move(tmp, path);
                    }
                }
                else
                {
                    File.Move(tmp, path);
                }
                moved = true;
            }
            finally
            {
                // A failed write must not leave a stray .tmp beside the real file.
                if (!moved)
                {
                    try
                    {
                        if (File.Exists(tmp))
                        {
                            File.Delete(tmp);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The key file for this UUID, or null when there is none or it cannot be read or parsed.
        /// </summary>
        public static DeviceKeyFile Load(string uuidHex)
        {
            var path = PathFor(uuidHex);
            if (path == null || !File.Exists(path))
            {
                return null;
            }
            try
            {
                // Any read or parse error counts as no key, so callers only have to test for null.
                return Parse(File.ReadAllLines(path));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A key file by path. Returns the parsed file whatever UUID it names; null when it is not a
        /// valid key file.
        /// </summary>
        /// <exception cref="ArgumentException"><paramref name="path"/> is empty.</exception>
        /// <exception cref="FileNotFoundException"><paramref name="path"/> does not exist.</exception>
        public static DeviceKeyFile LoadFrom(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("Path is empty.", nameof(path));
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("File not found.", path);
            }
            // Not wrapped: read errors reach the caller.
            return Parse(File.ReadAllLines(path));
        }

        /// <summary>
        /// Every valid key file in <see cref="DirectoryPath"/>.
        /// </summary>
        public static List<DeviceKeyFile> LoadAll()
        {
            var found = new List<DeviceKeyFile>();
            var dir = DirectoryPath;
            if (!Directory.Exists(dir))
            {
                return found;
            }
            string[] files;
            try
            {
                // Only the extension is matched; the UUID inside each file is what Parse trusts,
                // not the file name.
                files = Directory.GetFiles(dir, "*" + Extension);
            }
            catch
            {
                return found;
            }
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    var k = Parse(File.ReadAllLines(files[i]));
                    if (k != null)
                    {
                        found.Add(k);
                    }
                }
                catch
                {
                    // One ruined file must not hide every other key.
                }
            }
            return found;
        }

        /// <summary>Deletes the key file for this UUID; false when there was none or it could not be deleted.</summary>
        public static bool Forget(string uuidHex)
        {
            var path = PathFor(uuidHex);
            if (path == null || !File.Exists(path))
            {
                return false;
            }
            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Null for anything that is not a valid key file.</summary>
        private static DeviceKeyFile Parse(string[] lines)
        {
            if (lines == null || lines.Length == 0)
            {
                return null;
            }
            // Trim tolerates a trailing carriage return or spaces from a file edited on another
            // system.
            if (lines[0].Trim() != Magic)
            {
                return null;
            }
            var k = new DeviceKeyFile();
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i];
                if (line == null)
                {
                    continue;
                }
                var eq = line.IndexOf('=');
                // A line with no '=' or starting with '=' is skipped rather than failing the whole
                // file.
                if (eq <= 0)
                {
                    continue;
                }
                var key = line.Substring(0, eq).Trim();
                var value = line.Substring(eq + 1).Trim();
                // Unknown keys are ignored and a repeated key keeps its last value.
                if (key == "uuid")
                {
                    k.UuidHex = Normalize(value);
                }
                else if (key == "appkey")
                {
                    k.AppKey = FromHex(value);
                }
                else if (key == "token")
                {
                    k.Token = FromHex(value);
                }
                else if (key == "saved")
                {
                    k.SavedAt = value;
                }
            }
            // A key or UUID of the wrong length is the same as no file.
            if (k.UuidHex == null || k.UuidHex.Length != 32
                || k.AppKey == null || k.AppKey.Length != 32)
            {
                return null;
            }
            return k;
        }

        public static string ToHex(byte[] data)
        {
            if (data == null)
            {
                return string.Empty;
            }
            var sb = new StringBuilder(data.Length * 2);
            for (int i = 0; i < data.Length; i++)
            {
                // Two lower-case digits per byte, e.g. 0x0A becomes "0a".
                sb.Append(data[i].ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static byte[] FromHex(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                // Non-hex characters are skipped rather than rejected, so "0a 0b" still parses to
                // two bytes.
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'))
                {
                    sb.Append(c);
                }
            }
            // Odd digit counts give null, e.g. "abc" returns null rather than a partial key.
            if (sb.Length == 0 || sb.Length % 2 != 0)
            {
                return null;
            }
            var data = new byte[sb.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = byte.Parse(sb.ToString(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }
            return data;
        }
    }
}
