namespace PmicDiagram;

/// <summary>
/// Jejak tirai sibuk: bila diaktifkan, tiap pesan dicatat dengan jam ke berkas log
/// di folder aplikasi.
/// </summary>
internal static class TraceLog
{
    /// <summary>Nyalakan jejak. false = tidak mencatat.</summary>
    public static bool Enabled = false;

    /// <summary>
    /// Serializes appends so lines from different threads do not interleave in the file.
    /// </summary>
    private static readonly object kunci = new();

    public static void Write(string pesan)
    {
        // Disabled by default; nothing touches the file unless Enabled is set.
        if (!Enabled)
            return;
        // Failures to write the log are swallowed so tracing never breaks the overlay.
        try
        {
            string berkas = Path.Combine(AppContext.BaseDirectory, "valrorio-tirai.log");
            lock (kunci)
            {
                File.AppendAllText(berkas, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + pesan + Environment.NewLine);
            }
        }
        catch
        {
            // jejak hanya untuk diagnosis tirai
        }
    }
}
