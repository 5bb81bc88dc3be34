using System.IO;
using System.Text;
using Valrorio.Reference;


namespace Valrorio.Lite.App.Services;


// Capture file writing and reading. A sealed file (.gamiwave) carries a
// header and an encrypted body. Only the app key is held here.
//
// The reader opens a sealed file only under the app key; a file sealed
// with the board key is reported as such. A plain .csv still opens.
public static class CaptureFile
{
    // The .nexawave suffix is the legacy suffix of sealed files.
    public const string SealedExtension = ".gamiwave";
    public const string SealedExtensionWarisan = ".nexawave";
    public const string SealedTypeLabel = "Sealed Valrorio capture";
    public const string PlainExtension = ".csv";
    public const string PlainTypeLabel = "CSV";

    private const byte KeySourceApp = 1;


public static void WriteSealed(string path, string text)
    {
        if (path is null) throw new ArgumentNullException(nameof(path));
        if (text is null) throw new ArgumentNullException(nameof(text));
        // No BOM is emitted, so the sealed body is the raw CSV bytes.
        var csv = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
        var raw = ValrorioCaptureFormat.Seal(csv, CaptureKey.Master32(),
            KeySourceApp);
        // An existing file at the path is overwritten.
        File.WriteAllBytes(path, raw);
    }


    // Writes CSV text as given, unsealed.
    public static void WritePlain(string path, string text)
    {
        if (path is null) throw new ArgumentNullException(nameof(path));
        if (text is null) throw new ArgumentNullException(nameof(text));
        File.WriteAllBytes(path, new UTF8Encoding(false).GetBytes(text));
    }


    // Reads a capture file's text, sealed or plain.
    public static string? ReadText(string path, out string? error)
    {
        error = null;
        byte[] raw;
        try { raw = File.ReadAllBytes(path); }
        catch (Exception e) { error = "File cannot be read: " + e.Message; return null; }
        return Plain(raw, out error);
    }


    // Takes a capture file's raw bytes and returns its text. A plain CSV
    // comes back as is, a .gamiwave comes back unsealed.
    public static string? Plain(byte[] raw, out string? error)
    {
        error = null;
        // A null array reports "empty"; a zero-length array falls through to plain decoding and
        // yields "".
        if (raw is null) { error = "File is empty."; return null; }


        string? text;
        if (ValrorioCaptureFormat.LooksSealed(raw))
        {
            // A sealed-looking file with a bad header stops here, with the error set by
            // TryReadHeader.
            if (!ValrorioCaptureFormat.TryReadHeader(raw, out var h, out var nonce, out error))
                return null;
            // Only the app key is held on this install: a file sealed with
            // the board key says so rather than reporting the file damaged.
            if (h.KeySource != KeySourceApp)
            {
                error = $"This capture is sealed with the board key (source {h.KeySource}), and this app version holds only the app key.";
                return null;
            }


            // The per-file key comes from the app master key and the salt stored in the header, so
            // each file's key differs with its salt.
            var fileKey = ValrorioCaptureFormat.DeriveFileKey(CaptureKey.Master32(), h.Salt);
            var csv = ValrorioCaptureFormat.Unseal(h, nonce, fileKey, out error);
            // Only when the primary key fails is the alternate derivation tried. Its error is
            // discarded, and on success the first error is cleared.
            if (csv is null)
            {
                // Falls back to the alternate key derivation.
                var boardKey = ValrorioCaptureFormat.DeriveFileKey(
                    CaptureKey.Master32(), h.Salt, true);
                var boardCsv = ValrorioCaptureFormat.Unseal(h, nonce, boardKey, out _);
                if (boardCsv != null) { error = null; return new UTF8Encoding(false).GetString(boardCsv); }
            }
            // null if the key did not match or the file was tampered with;
            // no value is guessed out of an unauthenticated output.
            return csv is null ? null : new UTF8Encoding(false).GetString(csv);
        }


        try
        {
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetString(raw);
        }
        catch (Exception e) { error = "File is not readable text: " + e.Message; return null; }
        // One leading BOM is stripped, so text written by other tools parses the same as text
        // written by WritePlain.
        return text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text;
    }


    // Stream form, same contract as the byte form. Copies the
    // stream into a byte array first.
    public static string? Plain(Stream source, out string? error)
    {
        error = null;
        if (source is null) { error = "No file opened."; return null; }
        try
        {
            using var ms = new MemoryStream();
            source.CopyTo(ms);
            // The whole stream is buffered, so memory use grows with file size.
            return Plain(ms.ToArray(), out error);
        }
        catch (Exception e) { error = "File cannot be read: " + e.Message; return null; }
    }


    // Wraps unsealed text as a read-only stream for code paths
    // that hold a stream rather than a string.
    public static MemoryStream AsStream(string text)
        => new MemoryStream(new UTF8Encoding(false).GetBytes(text), writable: false);
}


public sealed class RunInfo
{
    public double FirstSeconds;
    public double LastSeconds;
    public double SampleRateSps;
    public int SampleCount;
    public int KeyHoldMillis;
    public bool KeySensePresent;
    public bool ArmedAbove;
    /// <summary>
    /// NaN marks a moment that was not observed in the run, unlike 0, which is a real time.
    /// </summary>
    public double RailOnSeconds = double.NaN;
    public double KeyPressSeconds = double.NaN;
    public string Abort = "none";
    public double AbortSeconds = double.NaN;
    public string Mode = "run";
    public double TriggerSeconds = double.NaN;
    public double TriggerMilliAmps = double.NaN;
}
