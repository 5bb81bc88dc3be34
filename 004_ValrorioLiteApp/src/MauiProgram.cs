/*
 * Builds the app's host: it registers fonts, services and pages in the dependency container, then
 * runs setup steps before returning the built app. These steps prepare data assets, set a per-user
 * WebView2 data folder, register web view mappings, clean stored schemas and, when a flag is on,
 * hook a reply-text mapper. Probe access is one singleton transport: the platform transport
 * wrapped in a demo transport. Palette holds one set of colours, derives status colours from them,
 * and applies some of them to a page and a shell item.
 */
using Valrorio.App.Services;
using Valrorio.Core.Ports;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Pages;
using Valrorio.Lite.App.Services;
using Valrorio.Lite.App.ViewModels;
using Valrorio.Lite.App.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Hosting;
using SkiaSharp.Views.Maui.Controls.Hosting;
using System;
using System.IO;


namespace Valrorio.Lite.App;

/// <summary>Lite: mesin file-based (ConfigStore/SecretStore/aktivasi) + cangkang HP.</summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder(useDefaults: true);
        builder
                    .UseMauiApp<App>()
                    .UseSkiaSharp().ConfigureFonts(fonts =>
                    {
                        // The second argument is the alias that XAML and styles use as FontFamily,
                        // not the file name.
                        fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                        fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                        fonts.AddFont("FluentSystemIcons-Regular.ttf", "FluentUI");
                    });
        // The factory runs once, on first resolution, so every consumer shares one demo wrapper
        // around one platform transport.
        builder.Services.AddSingleton<IProbeTransport>(sp => new DemoProbeTransport(CreateProbeTransport()));
        builder.Services.AddSingleton<ProbeService>();
        builder.Services.AddSingleton<ConfigStore>();
        builder.Services.AddSingleton<ProbeReferenceCatalog>();
        builder.Services.AddSingleton<ISecretStore, SecretStore>();
        builder.Services.AddSingleton<ActivationService>();
        // Transient pages are created new on each resolve, while the singleton pages below keep
        // their state across navigation.
        builder.Services.AddTransient<SplashPage>();
        builder.Services.AddSingleton<BlockDiagramWebPage>();
        builder.Services.AddSingleton<PhoneInspectorViewModel>();
        builder.Services.AddSingleton<ServiceModeLiveViewModel>();
        builder.Services.AddSingleton<PhoneInspectorView>();
        builder.Services.AddSingleton<ServiceModeLiveView>();
        builder.Services.AddSingleton<BoardViewPage>();
        builder.Services.AddSingleton<PohonRailPage>();
        builder.Services.AddSingleton<PustakaSkemaPage>();
        builder.Services.AddSingleton<DetailHpPage>();
        builder.Services.AddSingleton<PetaBootPage>();
        builder.Services.AddSingleton<PasiveMethodPage>();
        builder.Services.AddSingleton<ActiveMethodPage>();
        builder.Services.AddSingleton<PowerSupplyPage>();
        builder.Services.AddSingleton<CurrentScopePage>();
        builder.Services.AddTransient<AktivasiPage>();
        // Built explicitly so the page receives the same singleton ISecretStore registered above.
        builder.Services.AddTransient<AkunPage>(sp => new AkunPage(sp.GetRequiredService<ISecretStore>()));
        builder.Services.AddSingleton<AppShell>();
        DataAssets.SiapkanAsync();
        try
        {
            // WebView2 reads WEBVIEW2_USER_DATA_FOLDER when its environment is created, so this
            // must run before any web view is made; if a step throws, the error is swallowed and
            // WebView2 keeps its default folder.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KESTREL WORKSHOP", "WebView2");
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", dir);
        }
        catch
        {
        }
        global::PmicDiagram.WebViewHardening.RegisterMappings();
        SumberKonten.BersihkanSkemaDiCakram();
        // The reply mapper is attached only while the ticket contract is active; otherwise
        // KaitKalimat is left as it was.
        if (Valrorio.App.Konten.KontrakTiket.Aktif)
        {
            Valrorio.App.Konten.KontenReply.KaitKalimat = MapReply;
        }

        return builder.Build();
    }

    /// <summary>Kalimat reply per kode: hanya jatah masa coba habis; kode lain menghasilkan null.</summary>
    private static string MapReply(string code)
    {
        // Exact, case-sensitive match: "quota_trial_total" gets a sentence, while any other code,
        // such as "quota_trial", returns null. Translate runs on each call, so the text follows
        // the language active at that moment.
        if (code == "quota_trial_total")
        {
            return Bahasa.Translate("Jatah papan masa coba sudah habis. Perpanjang untuk membuka papan lain.");
        }

        return null;
    }

    /// <summary>Pabrik transport platform pada titik komposisi (Windows).</summary>
    private static IProbeTransport CreateProbeTransport() => new Valrorio.App.Platforms.Windows.WindowsProbeTransport();
}

/// <summary>
/// Public mutable fields with no defaults: each colour stays null until something assigns it.
/// </summary>
public sealed class Palette
{
    public Color PageBg;

    public Color Surface;

    public Color SurfaceStroke;

    public Color Control;

    public Color ControlQuiet;

    public Color Selected;

    public Color CellStroke;

    public Color Divider;

    public Color PlotBg;

    public Color TextPrimary;

    public Color TextSecondary;

    public Color TextMuted;

    public Color TextDim;

    public Color TextFaint;

    public Color TextGhost;

    public Color AccentText;

    public Color Accent;

    public Color AccentSoft;

    public Color AccentDeep;

    public Color AccentSurface;

    public Color AccentStroke;

    public Color WarnAccent;

    public Color WarnStroke;

    public Color WarnBg;

    public Color WarnBgDeep;

    public Color WarnBody;

    public Color GoodBody;

    public Color Danger;

    public Color DangerSoft;

    public Color DangerStroke;

    public Color DangerBg;

    public Color DangerControl;

    public Color DangerControlText;

    public Color DangerBody;

    public Color CurrentColor;

    public Color VoltageColor;

    public Color DiodeReading;

    public Color ActiveReading;

    public Color DummyGood;

    public Color GaugeFaceHigh;

    public Color GaugeFaceLow;

    public Color GaugeRim;

    public Color GaugeTrack;

    public Color GaugeTick;

    public Color GaugeLabel;

    public Color VerdictWithin;

    public Color VerdictWithinBg;

    public Color VerdictWithinStroke;

    public Color VerdictDeviating;

    public Color VerdictDeviatingBg;

    public Color VerdictDeviatingStroke;

    public Color VerdictOutside;

    public Color VerdictOutsideBg;

    public Color VerdictOutsideStroke;

    public Color ScopeScreen;

    public Color ScopeGrid;

    public Color ScopeCh1;

    public Color ScopeCh2;

    /// <summary>Warna status tombol: memakai warna vonis yang sudah ada.</summary>
    public Color StatusOk => VerdictWithin;
    /// <summary>
    /// These read the underlying fields on every access, so reassigning WarnAccent or Danger
    /// changes the status colours too.
    /// </summary>
    public Color StatusWarning => WarnAccent;
    public Color StatusAlert => Danger;

    /// <summary>
    /// Lets a page or a shell item follow this palette: page background, and the shell item's bar
    /// and title colours. A null argument is skipped.
    /// </summary>
    public void Biarkan(ContentPage? page, ShellItem? item)
    {
        // The two arguments are handled independently: a null page still lets the item be styled,
        // and a null item returns after the page's background is set.
        if (page is not null) page.BackgroundColor = PageBg;
        if (item is null) return;
        // Bar background uses Surface, foreground and title use TextPrimary, and unselected tabs
        // use the dimmer TextDim.
        Shell.SetBackgroundColor(item, Surface);
        Shell.SetForegroundColor(item, TextPrimary);
        Shell.SetTitleColor(item, TextPrimary);
        Shell.SetUnselectedColor(item, TextDim);
    }
}
