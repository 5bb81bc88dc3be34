/*
 * Sets up the MAUI application. The constructor applies the saved theme and language and registers
 * the converters as resources. CreateWindow then resolves the service container, picks the first
 * page and builds the window. The window is kept in a static field, so the static helpers can swap
 * its page or resize it later; they do nothing until CreateWindow has run. Outer heights add 32
 * pixels for the title bar to the content height.
 */
namespace Valrorio.Lite.App;

using PmicDiagram;
using Valrorio.App.Services;
using Valrorio.Lite.App.Pages;
using Valrorio.Lite.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

public partial class App : Application
{
    public const int WindowWidth = 800;
    public const int WindowHeight = 360;
    private static Window? window;
    private static IServiceProvider? services;
    /// <summary>
    /// When true, CreateWindow tries AppShell first and falls back to SplashPage if resolving it
    /// throws; while false, SplashPage is always the first page.
    /// </summary>
    public static readonly bool PintasKeDiagram = false;

    public static IServiceProvider? Services
    {
        get => services;
        private set => services = value;
    }

    public App()
    {
        InitializeComponent();                        // menjalankan file App.xaml — bawaan .NET
        Theme.Use(Theme.Tersimpan);
        Bahasa.Pakai(Bahasa.Tersimpan);               // pilihan bahasa berlaku saat dibuka lagi
        Theme.Publish(Resources);
        Resources["InverseBool"]  = new InverseBoolConverter();
        Resources["AvailColor"]   = new AvailabilityColorConverter();
        Resources["BadgeBg"]      = new RowStatusBadgeBgConverter();  // latar tanda status
        Resources["BadgeFg"]      = new RowStatusBadgeFgConverter();  // huruf tanda status
        UserAppTheme = AppTheme.Dark;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // Prefers the activation state's services and falls back to the handler's MauiContext; the
        // static helpers below depend on this being set.
        Services = activationState?.Context?.Services ?? Handler?.MauiContext?.Services;
        if (Services is null)
            throw new InvalidOperationException("MAUI service container not available yet.");

        Page? shellPage = null;

        if (PintasKeDiagram)
        {
            try { shellPage = Services.GetRequiredService<AppShell>(); }
            catch { shellPage = null; }
        }

        shellPage ??= Services.GetRequiredService<SplashPage>();
        window = new Window(shellPage);
        // Each lifecycle handler swallows every exception, so a missing or failing ProbeService
        // cannot break sleep, wake or close.
        window.Stopped += (_, _) => {
            try { Services?.GetService<ProbeService>()?.NoteSleep(); }
            catch {}
        };
        window.Resumed += (_, _) => {
            try { Services?.GetService<ProbeService>()?.NoteWake(); }
            catch {}
        };
        window.Destroying += (_, _) => {
            try {
                var pr = Services?.GetService<ProbeService>();
                // The relay-off call on close runs only while a probe is connected.
                if (pr is not null && pr.IsConnected) pr.PadamkanRelSaatTutup();
            }
            catch {}
        };
        global::Valrorio.Lite.App.Services.AutoUpdater.Mulai();
        SecurityGate.StartTimer();
        // With the defaults, 360 + 32 gives 392, and the minimums match, so the window cannot be
        // dragged smaller than its initial size.
        var latar = WindowHeight + 32;   // tinggi luar = konten + bilah judul
        window.Width  = WindowWidth;
        window.Height = latar;
        window.MinimumWidth  = WindowWidth;
        window.MinimumHeight = latar;
        window.HandlerChanged += (sender, _) => WindowChrome.Attach(sender as Window);
        return window;
    }

    /// <summary>Ganti halaman yang ditampilkan. Dijalankan di MainThread, karena
    /// bisa dipanggil dari thread lain.</summary>
    public static void ShowPage(Page page)
    {
        if (page is null) return;
        // The null check runs inside the callback, so a page requested before the window exists is
        // dropped.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (window is not null) window.Page = page;
        });
    }
    /// <summary>Sesuaikan ukuran jendela dengan konten (tinggi + 32 px bilah judul).
    /// Saat jendela dimaksimumkan tidak diubah, kecuali <c>paksa</c>.</summary>
    public static void SetContentSize(int contentWidth, int contentHeight, bool paksa = false)
    {
        if (window is null) return;
        if (WindowChrome.SedangMaksimum && !paksa) return;
        var windowHeight = contentHeight + 32;  // tinggi luar = konten + bilah judul
        // The int casts compare truncated sizes, so an unchanged size returns before the minimums
        // are touched.
        if ((int)window.Width == contentWidth && (int)window.Height == windowHeight)
            return;   // tidak berubah
        // Shrinking from 392 to 300 high would be blocked by the old 392 minimum, so limits are
        // cleared first and then set to the new size.
        window.MinimumWidth  = -1;
        window.MinimumHeight = -1;   // lepas batas lama supaya jendela bisa mengecil
        window.Width  = contentWidth;
        window.Height = windowHeight;
        window.MinimumWidth  = contentWidth;
        window.MinimumHeight = windowHeight;
    }

    public static void SetMinimumSize(int contentWidth, int contentHeight)
    {
        if (window is null) return;
        window.MinimumWidth  = contentWidth;
        // Only the limits change here; the current window size is left as it is.
        window.MinimumHeight = contentHeight + 32;
    }
    /// <summary>Tampilkan halaman yang diambil dari DI.</summary>
    public static void ShowPage<TPage>() where TPage : Page
    {
        var sp = Services;
        if (sp is null) return;
        // This returns quietly before CreateWindow has run, but throws if TPage is not registered.
        ShowPage(sp.GetRequiredService<TPage>());
    }
}
