using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;                                                 

namespace PmicDiagram;

/// <summary>
/// Last-resort crash log — the backstop that catches what no logger caught.
/// Entries are appended to a file in the documents folder, which is started over once
/// it grows past its size limit.
/// </summary>
internal static class CrashLogger
{
    private const string FileName = "crash.log";
    /// <summary>
    /// 256 KiB. The check runs before each append, so the file can exceed this by one entry before
    /// it is deleted and started over.
    /// </summary>
    private const long MaxSize = 256 * 1024;

    private static readonly object _gate = new object();
    private static int _installed;

    /// <summary>Wire both fatal paths. Safe to call more than once.</summary>
    public static void Install()
    {
        // Only the first call gets 0 back, so the handlers are never attached twice, even when two
        // threads call at once.
        if (Interlocked.Exchange(ref _installed, 1) != 0)
        {
            return;
        }

        try
        {
            AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteEntry("UNHANDLED", e?.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (_, e) => WriteEntry("UNOBSERVED TASK", e?.Exception);
        }
        catch (Exception)
        {
            // A crash log that cannot be armed cannot make anything worse.
        }
    }

    /// <summary>
    /// The Windows release, named, for the log header. Never throws: a log line must
    /// not be able to fail on a machine it could not read from.
    /// </summary>
    private static string WindowsRelease()
    {
        try
        {
            // A missing value gives an empty build, which fails to parse and is named "Windows
            // 10".
            var build = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "") as string ?? "";
            var ubr = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", null);
            var version = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", "") as string ?? "";
            var edition = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID", "") as string ?? "";

            // All builds ≥ 22000 are Windows 11; below that, 10.
            var name = int.TryParse(build, out var num) && num >= 22000 ? "Windows 11" : "Windows 10";
            return name + " " + version + " build " + build + (ubr == null ? "" : "." + ubr) + " " + edition;
        }
        catch (Exception)
        {
            // The fallback reports the raw version from the runtime instead of a release name.
            return "Windows " + Environment.OSVersion.Version;
        }
    }

    /// <summary>Record <paramref name="exception"/> under <paramref name="where"/>. Never throws.</summary>
    public static void WriteEntry(string where, Exception exception)
    {
        try
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // With no documents folder there is nowhere to write, so the entry is dropped
            // silently.
            if (string.IsNullOrEmpty(documents))
            {
                return;
            }

            string dir = Path.Combine(documents, "VALRORIO");
            string path = Path.Combine(dir, FileName);

            var builder = new StringBuilder();
            builder.Append("=== ").Append(DateTime.UtcNow.ToString("o")).Append(" UTC — ").Append(where).AppendLine(" ===");
            builder.Append("ONION FIXIT ").Append(typeof(CrashLogger).Assembly.GetName().Version)
                .Append(" | ").Append(WindowsRelease()).Append(" | ").AppendLine(RuntimeInformation.OSArchitecture.ToString());

            if (exception == null)
            {
                builder.AppendLine("(no exception object was supplied)");
            }

            // Walk the whole chain — the inner exception is often what names the cause.
            Exception e = exception;
            // At most eight exceptions are written, so a very long or looping inner chain cannot
            // make one entry grow without limit.
            for (int depth = 0; e != null && depth < 8; e = e.InnerException, depth++)
            {
                if (depth > 0)
                {
                    builder.AppendLine("-- inner --");
                }

                builder.Append(e.GetType().FullName).Append(" (0x").Append(e.HResult.ToString("X8")).AppendLine(")");
                builder.AppendLine(e.Message);
                builder.AppendLine(e.StackTrace ?? "(no stack trace)");
            }

            builder.AppendLine();

            // The lock keeps the size check, delete and append from interleaving when two threads
            // log at once.
            lock (_gate)
            {
                Directory.CreateDirectory(dir);

                try
                {
                    // A failed delete is ignored so the entry is still appended, even to a file
                    // over the limit.
                    var info = new FileInfo(path);
                    if (info.Exists && info.Length > MaxSize)
                    {
                        info.Delete();
                    }
                }
                catch (Exception)
                {
                }

                File.AppendAllText(path, builder.ToString());
            }
        }
        catch (Exception)
        {
            // The one log that must never itself take the app down.
        }
    }
}
