using System.Diagnostics;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>The program's own start (WinUI App through the generated Main) on the headless host, as a user runs it.</summary>
public class StartTests
{
    [Fact]
    public void Start_RunsTheSplashStepsAndOpensTheAccountGate()
    {
        var rumah = Directory.CreateTempSubdirectory("valrorio-start");
        var info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Valrorio.Lite.App.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        info.Environment["XDG_DATA_HOME"] = rumah.FullName;
        // No server answers here: the splash's steps fail over to the account gate, as on a machine offline.
        info.Environment["VALRORIO_SERVER"] = "http://127.0.0.1:9";
        using var p = Process.Start(info)!;
        p.StandardInput.WriteLine("wait SIGN IN 90");
        p.StandardInput.WriteLine("tap Sign in");
        p.StandardInput.WriteLine("wait first 10");
        p.StandardInput.WriteLine("quit");
        var keluar = p.StandardOutput.ReadToEndAsync();
        Assert.True(p.WaitForExit(150_000), "the app did not quit");
        string teks = keluar.Result;
        Directory.Delete(rumah.FullName, true);

        Assert.Contains("== Account ==", teks);
        Assert.Contains("[button: Sign in]", teks);
        // A typed line reaches the button's handler: the page's own check refuses the empty email.
        Assert.Contains("Enter the email and password first.", teks.Substring(teks.IndexOf("> tap Sign in")));
    }
}
