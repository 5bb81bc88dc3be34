/*
 * Checks release manifests and downloaded files. PesanManifest joins the release fields into one
 * fixed pipe-separated string. PeriksaManifest checks a base64 signature over that string's UTF-8
 * bytes against the embedded base64 public key, using KontenKripto.PeriksaTandaTangan. CocokHash
 * compares a file's SHA-256 hex with an expected value. Both checks return false rather than
 * throwing on bad input.
 */
using System.Text;

namespace Valrorio.App.Security;

public static class VerifikasiRilis
{
    private const string PubHex = "2peeQe47gpbwaiPeK8FY1rrl0Ad3xPISWN2KmK4w/+s=";

    public static bool KunciSiap => PubHex.Length > 0;

    public static string PesanManifest(string versi, string winUrl, string apkUrl,
        string shaWin, string shaApk)
        => "valrorio-rilis|v1|" + versi + "|" + winUrl + "|" + apkUrl + "|" + shaWin + "|" + shaApk;

    public static bool PeriksaManifest(string pesan, string sigB64)
    {
        // An empty signature fails before any decoding, and malformed base64 is caught below and
        // also gives false.
        if (!KunciSiap || string.IsNullOrEmpty(sigB64)) return false;
        try
        {
            var pub = Convert.FromBase64String(PubHex);
            var sig = Convert.FromBase64String(sigB64);
            var pesanByte = Encoding.UTF8.GetBytes(pesan);
            return Valrorio.App.Konten.KontenKripto.PeriksaTandaTangan(pub, pesanByte, sig);
        }
        catch (Exception) { return false; }
    }

    public static string Sha256Hex(string filePath)
    {
        using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(fs);
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    public static bool CocokHash(string filePath, string shaHarap)
    {
        if (string.IsNullOrEmpty(shaHarap)) return false;
        // The comparison ignores case, and a missing or unreadable file gives false instead of an
        // exception.
        try { return string.Equals(Sha256Hex(filePath), shaHarap, StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }
}
