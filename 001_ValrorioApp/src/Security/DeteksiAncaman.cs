/*
 * Runs a set of environment checks on a background thread and gathers the results in a
 * HasilDeteksi. Each check catches its own exceptions and reports false when it cannot decide. A
 * debugger, an open listed local port or an assembly hash mismatch sets Degrade. Matching loaded
 * modules, named pipes or running process names set Laporkan. Every hit also appends a tag to
 * Sidik, so the caller gets both the flags and a record of which checks fired.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Valrorio.App.Security;

public sealed class HasilDeteksi
{
    public bool Degrade { get; set; }
    public bool Laporkan { get; set; }
    public string Sidik { get; set; } = "";
}

public static class DeteksiAncaman
{
    /// <summary>
    /// Maps file names, relative to the app base directory, to expected SHA-256 hex; while it is
    /// empty, AsemblyDiubah returns false without reading any file.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TandaTangan =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
        };

    [DllImport("kernel32.dll")] private static extern bool IsDebuggerPresent();
    [DllImport("kernel32.dll")] private static extern bool CheckRemoteDebuggerPresent(nint hProcess, ref bool pbDebuggerPresent);
    [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(nint hProcess, int infoClass, ref nint dbgPort, int size, ref int retLen);

    /// <summary>
    /// The order of the checks below fixes the order of the tags in Sidik.
    /// </summary>
    public static Task<HasilDeteksi> PeriksaAsync()
    {
        return Task.Run(() =>
        {
            var h = new HasilDeteksi();
            if (PortFridaTermuka()) { h.Degrade = true; Tanda(h, "frida_port"); }
            if (DebuggerWin()) { h.Degrade = true; Tanda(h, "debugger_win"); }
            if (ModulFridaWin()) { h.Laporkan = true; Tanda(h, "frida_module_win"); }
            if (PipeFrida()) { h.Laporkan = true; Tanda(h, "frida_pipe"); }
            var alat = ProsesBahayaTermuka();
            if (alat != null) { h.Laporkan = true; Tanda(h, "re_tool:" + alat); }
            if (AsemblyDiubah(out var coba)) { h.Degrade = true; Tanda(h, "hash_asembli:" + coba); }
            return h;
        });
    }

    private static bool PortFridaTermuka()
    {
        // Each listed local port gets an 80 ms connect wait; a connection within that time counts
        // as a hit, and refusal or timeout moves on to the next port.
        foreach (var p in new[] { 27042, 27043 })
        try
        {
            using var c = new TcpClient();
            var u = c.BeginConnect("127.0.0.1", p, null, null);
            if (u.AsyncWaitHandle.WaitOne(80) && c.Connected) return true;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Runs three independent queries in turn; the first positive one returns true, and an
    /// exception in one only skips to the next.
    /// </summary>
    private static bool DebuggerWin()
    {
        try { if (IsDebuggerPresent()) return true; } catch { }
        try
        {
            bool ada = false;
            CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, ref ada);
            if (ada) return true;
        }
        catch { }
        try
        {
            nint port = nint.Zero; int len = 0;
            // The query counts as a debugger only when it reports status 0 and a nonzero value
            // comes back.
            if (NtQueryInformationProcess(Process.GetCurrentProcess().Handle, 7, ref port, nint.Size, ref len) == 0 && port != nint.Zero)
                return true;
        }
        catch { }
        return false;
    }

    private static bool ModulFridaWin()
    {
        string[] pola = { "frida", "linjector" };
        try
        {
            foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
            {
                // Modules without a name become empty and match nothing, and lowercasing makes the
                // substring test case-insensitive.
                var nama = m.ModuleName?.ToLowerInvariant() ?? "";
                foreach (var bahaya in pola) if (nama.Contains(bahaya)) return true;
            }
        }
        catch { }
        return false;
    }

    private static bool PipeFrida()
    {
        foreach (var nama in new[] { @"\\.\pipe\frida", @"\\.\pipe\linjector" })
            try { if (File.Exists(nama)) return true; } catch { }
        return false;
    }

    /// <summary>
    /// Returns the matching list entry, not the process name, and matches by substring, so "ida"
    /// matches any name containing it. A process whose name cannot be read is skipped.
    /// </summary>
    private static string? ProsesBahayaTermuka()
    {
        string[] bahaya =
        {
            "dnspy", "de4dot", "ilspy", "dotpeek",
            "x64dbg", "x32dbg", "ollydbg", "ida64", "ida", "ghidra",
            "procdump", "procdump64", "dumpit", "winpmem",
            "processhacker", "processhacker2", "processhacker3",
            "wireshark", "fiddler", "charles", "mitmproxy",
        };
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    var nama = p.ProcessName.ToLowerInvariant();
                    foreach (var b in bahaya) if (nama.Contains(b)) return b;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    private static bool AsemblyDiubah(out string? coba)
    {
        coba = null;
        if (TandaTangan.Count == 0) return false;
        try
        {
            var basis = AppContext.BaseDirectory;
            foreach (var (file, harap) in TandaTangan)
            {
                var jalur = Path.Combine(basis, file);
                // A missing file is reported with a "?missing" suffix, and the first missing or
                // mismatched file stops the loop.
                if (!File.Exists(jalur)) { coba = file + "?missing"; return true; }
                if (!string.Equals(HashBerkas(jalur), harap, StringComparison.OrdinalIgnoreCase))
                { coba = file; return true; }
            }
        }
        catch { }
        return false;
    }

    private static string HashBerkas(string jalur)
    {
        using var f = File.OpenRead(jalur);
        // Produces lowercase hex of the SHA-256 of the whole file.
        return Convert.ToHexString(SHA256.HashData(f)).ToLowerInvariant();
    }

    private static void Tanda(HasilDeteksi h, string t)
    {
        // The separator goes only between tags, for example "frida_port|debugger_win".
        if (h.Sidik.Length > 0) h.Sidik += "|";
        h.Sidik += t;
    }
}
