using System.Collections.Concurrent;
using Microsoft.Maui.ApplicationModel;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>The program's own start (WinUI App -> MauiProgram on the headless host of stubs/Host) in this process,
/// driven by typed lines as a user types them. Past the licence gate a page from the app's services is shown,
/// as the try harness does.</summary>
sealed class SesiHost : IDisposable
{
    sealed class Pembaca(BlockingCollection<string> baris) : TextReader
    {
        public override string? ReadLine() => baris.TryTake(out var l, Timeout.Infinite) ? l : null;
    }

    readonly BlockingCollection<string> baris = new();
    readonly StringWriter keluar = new();
    readonly TextWriter tulis;
    readonly Thread utas;

    public SesiHost()
    {
        // No server answers here: the splash's steps fail over to the account gate, as on a machine offline.
        Environment.SetEnvironmentVariable("VALRORIO_SERVER", "http://127.0.0.1:9");
        tulis = TextWriter.Synchronized(keluar);
        utas = new Thread(() => Valrorio.Stubs.Host.HeadlessHost.Run(_ => new Valrorio.Lite.App.WinUI.App(), new Pembaca(baris), tulis)) { IsBackground = true };
        utas.Start();
        Assert.True(Tunggu("SIGN IN", 0, 120), Teks);
    }

    public string Teks { get { lock (tulis) return keluar.ToString(); } }

    /// <summary>Types a line; returns where its output starts.</summary>
    public int Ketik(string l)
    {
        int dari = Teks.Length;
        baris.Add(l);
        return dari;
    }

    /// <summary>Waits until the host has printed <paramref name="teks"/> after <paramref name="dari"/>.</summary>
    public bool Tunggu(string teks, int dari, double detik = 60)
    {
        for (var batas = DateTime.UtcNow.AddSeconds(detik); DateTime.UtcNow < batas; Thread.Sleep(50))
            if (Teks.IndexOf(teks, dari, StringComparison.Ordinal) >= 0) return true;
        return false;
    }

    /// <summary>Shows the app's shell, as the account gate does once it opens. The beta notes open over a new shell
    /// once per version (in a fresh app-data folder, as on CI's first run); shown first, they count as seen and do
    /// not cover the pages later.</summary>
    public void TampilShell()
    {
        DiUi(() =>
        {
            Valrorio.Lite.App.Pages.BetaNotesPage.TampilkanJikaBaru();
            Valrorio.Lite.App.App.ShowPage(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
                .GetRequiredService<Valrorio.Lite.App.AppShell>(Valrorio.Lite.App.App.Services!));
            return 0;
        });
        Assert.True(Tunggu("==", Ketik("show")));
    }

    /// <summary>Shows the app's page of type T, from its own services, as the shell would.</summary>
    public T TampilHalaman<T>() where T : Microsoft.Maui.Controls.Page
    {
        var page = DiUi(() => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions
            .GetRequiredService<T>(Valrorio.Lite.App.App.Services!));
        DiUi(() => { Valrorio.Lite.App.App.ShowPage(page); return 0; });
        return page;
    }

    /// <summary>Runs on the app's UI thread and waits for it.</summary>
    public T DiUi<T>(Func<T> kerja) => MainThread.InvokeOnMainThreadAsync(kerja).GetAwaiter().GetResult();

    public void Dispose()
    {
        baris.Add("quit");
        baris.CompleteAdding();
        Assert.True(utas.Join(60_000), "the host did not end");
    }
}
