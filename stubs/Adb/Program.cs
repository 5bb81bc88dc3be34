// Stand-in for Android platform-tools adb and fastboot (not available here). One sample phone,
// described by the files in phone/, answers the read-only commands the phone inspector sends:
//   adb version | devices | [-s serial] shell <command>;  fastboot --version | devices | [-s serial] getvar <name|all>.
// First argument picks the tool ("adb" or "fastboot"; the wrappers beside this file pass it).
// VALRORIO_PHONE_DIR points at another phone folder; VALRORIO_PHONE_MODE overrides phone/mode
// (device, unauthorized, recovery, fastboot, none).
using System.Text;

namespace Valrorio.Stubs.Adb;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0) { Console.Error.WriteLine("usage: Valrorio.Stubs.Adb adb|fastboot <args>"); return 1; }
        var phone = Phone.Load(Environment.GetEnvironmentVariable("VALRORIO_PHONE_DIR")
            ?? Path.Combine(AppContext.BaseDirectory, "phone"));
        var rest = args.Skip(1).ToList();
        return args[0] == "fastboot" ? Fastboot(phone, rest) : Adb(phone, rest);
    }

    static int Adb(Phone phone, List<string> a)
    {
        string? serial = TakeSerial(a);
        if (a.Count == 0) return Fail(1, "adb: no command");
        bool adbMode = phone.Mode is "device" or "unauthorized" or "recovery";
        switch (a[0])
        {
            case "version":
                Console.Out.Write("Android Debug Bridge version 1.0.41\nVersion 35.0.2-valrorio-stub\n");
                return 0;
            case "devices":
                Console.Out.Write("List of devices attached\n" + (adbMode ? phone.Serial + "\t" + phone.Mode + "\n" : "") + "\n");
                return 0;
            case "shell":
                if (!adbMode) return Fail(1, "adb: no devices/emulators found");
                if (serial != null && serial != phone.Serial) return Fail(1, $"adb: device '{serial}' not found");
                if (phone.Mode == "unauthorized") return Fail(1, "adb: device unauthorized.\nThis adb server's $ADB_VENDOR_KEYS is not set");
                return phone.Shell(string.Join(' ', a.Skip(1)));
            default:
                // Real adb carries out commands such as reboot, push or install; this stub answers
                // each of them with exit code 1 and acts on nothing.
                return Fail(1, $"adb: stand-in answers read-only commands only ({a[0]})");
        }
    }

    static int Fastboot(Phone phone, List<string> a)
    {
        string? serial = TakeSerial(a);
        if (a.Count == 0) return Fail(1, "fastboot: no command");
        bool fbMode = phone.Mode == "fastboot";
        switch (a[0])
        {
            case "--version":
                Console.Out.Write("fastboot version 35.0.2-valrorio-stub\n");
                return 0;
            case "devices":
                if (fbMode) Console.Out.Write(phone.Serial + "\tfastboot\n");
                return 0;
            case "getvar" when a.Count > 1:
                if (!fbMode || (serial != null && serial != phone.Serial)) return Fail(1, "fastboot: error: no devices found");
                var vars = string.Concat(phone.Read("getvar.txt").Split('\n').Where(l => l.Length > 0 && !l.StartsWith('#')).Select(l => l + "\n"));
                if (a[1] == "all") { Console.Error.Write(vars); }
                else
                {
                    var line = vars.Split('\n').FirstOrDefault(l => l.StartsWith("(bootloader) " + a[1] + ": ", StringComparison.Ordinal));
                    Console.Error.Write(a[1] + ": " + (line == null ? "" : line[(line.IndexOf(": ", StringComparison.Ordinal) + 2)..]) + "\n");
                }
                // The total time is fixed text here, whereas real fastboot reports how long the
                // command took.
                Console.Error.Write("Finished. Total time: 0.012s\n");
                return 0;
            default:
                // flash, erase, oem, reboot ...: nothing that writes is answered.
                return Fail(1, $"FAILED (remote: 'stand-in answers read-only commands only')\nfastboot: error: {a[0]} refused");
        }
    }

    static string? TakeSerial(List<string> a)
    {
        // Only a "-s <serial>" pair at the very start is taken. Real adb and fastboot also accept
        // other global options before the command, such as -d or -e, which this stub reads as the
        // command name and rejects.
        if (a.Count < 2 || a[0] != "-s") return null;
        var s = a[1];
        a.RemoveRange(0, 2);
        return s;
    }

    internal static int Fail(int code, string message)
    {
        Console.Error.Write(message + "\n");
        return code;
    }
}

/// <summary>The sample phone: serial, mode and the recorded answers in shell.txt / getvar.txt.</summary>
sealed class Phone
{
    public string Dir = "";
    public string Serial = "";
    public string Mode = "";
    readonly List<(string Command, string Out, int Exit, string Err)> answers = new();

    public static Phone Load(string dir)
    {
        var p = new Phone { Dir = dir };
        p.Serial = p.Read("serial").Trim();
        p.Mode = (Environment.GetEnvironmentVariable("VALRORIO_PHONE_MODE") ?? p.Read("mode")).Trim();
        // shell.txt: "### <command>" opens an answer; "!! <exit> <stderr>" marks it failed; the other
        // lines are its stdout. A command ending in " *" answers every command with that prefix.
        string? cmd = null; var sb = new StringBuilder(); int exit = 0; string err = "";
        foreach (var line in p.Read("shell.txt").Split('\n'))
        {
            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                if (cmd != null) p.answers.Add((cmd, sb.ToString(), exit, err));
                cmd = line[4..].TrimEnd(); sb.Clear(); exit = 0; err = "";
            }
            else if (line.StartsWith("!! ", StringComparison.Ordinal))
            {
                var parts = line[3..].Split(' ', 2);
                exit = int.Parse(parts[0]);
                err += (parts.Length > 1 ? parts[1] : "") + "\n";
            }
            else if (cmd != null) sb.Append(line).Append('\n');
        }
        if (cmd != null) p.answers.Add((cmd, sb.ToString(), exit, err));
        return p;
    }

    public string Read(string name)
    {
        var path = Path.Combine(Dir, name);
        return File.Exists(path) ? File.ReadAllText(path).Replace("\r\n", "\n") : "";
    }

    public int Shell(string command)
    {
        command = command.Trim();
        var hit = answers.FirstOrDefault(x => x.Command == command);
        if (hit.Command == null)
            hit = answers.FirstOrDefault(x => x.Command.EndsWith(" *", StringComparison.Ordinal)
                && command.StartsWith(x.Command[..^1], StringComparison.Ordinal));
        if (hit.Command == null && command.StartsWith("getprop ", StringComparison.Ordinal))
        {
            // "getprop <name>" answers from the full getprop listing.
            var key = "[" + command[8..].Trim() + "]: [";
            var all = answers.FirstOrDefault(x => x.Command == "getprop").Out ?? "";
            var line = all.Split('\n').FirstOrDefault(l => l.StartsWith(key, StringComparison.Ordinal));
            Console.Out.Write((line == null ? "" : line[key.Length..^1]) + "\n");
            return 0;
        }
        if (hit.Command == null)
        {
            var words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var first = words.Length > 0 ? words[0] : "";
            return first is "cat" or "grep" or "ls"
                ? Program.Fail(1, $"{first}: {words[^1]}: No such file or directory")
                : Program.Fail(127, $"/system/bin/sh: {first}: inaccessible or not found");
        }
        Console.Out.Write(hit.Out);
        if (hit.Err.Length > 0) Console.Error.Write(hit.Err);
        return hit.Exit;
    }
}
