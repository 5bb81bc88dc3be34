/*
 * Checks the app's way in: which refusal codes get their own screen, how licence days and warnings
 * are counted, AkunPage's check of an empty email, and translation between Indonesian and English.
 * Two small in-memory classes serve as secret storage and as a dispatcher that runs work inline.
 * The last tests start the whole app through SesiHost, type lines into it and wait for markers in
 * its printed output. Each wait searches only text printed after an offset taken before the line
 * was typed, so older output cannot satisfy it.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Dispatching;
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Pages;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>Jalur masuk: gerbang lisensi, peringatan masa berlaku, cek email AkunPage, terjemahan.</summary>
public class ShellTests
{
    /// <summary>
    /// Dictionary-backed secret store: a missing key reads as null, setting a key again overwrites
    /// it, and nothing is shared between instances.
    /// </summary>
    sealed class SimpananMemori : ISecretStore
    {
        readonly Dictionary<string, string> isi = new();
        public Task<string?> GetAsync(string key) => Task.FromResult(isi.TryGetValue(key, out var v) ? v : null);
        public Task SetAsync(string key, string value) { isi[key] = value; return Task.CompletedTask; }
        public Task RemoveAsync(string key) { isi.Remove(key); return Task.CompletedTask; }
        public string Describe() => "memori";
    }

    /// <summary>
    /// Gathers the text of every Label below the element; a null Text becomes "" so the Contains
    /// checks never see null.
    /// </summary>
    static IEnumerable<string> Teks(Element akar) =>
        akar.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text ?? "");

    [Fact]
    public void RefusalCodes_PickTheirScreen_AndLicenceScreenShowsTheReason()
    {
        // Licence refusals open LisensiPage; registration refusals open activation/account; others are messages.
        foreach (var k in new[] { "expired", "dicabut", "denied" })
            Assert.True(SebabTolak.Lisensi(k) && SebabTolak.AdaLayarnya(k), k);
        foreach (var k in new[] { "belum_registrasi", "uid_unit_lain" })
            Assert.True(!SebabTolak.Lisensi(k) && SebabTolak.AdaLayarnya(k), k);
        // Null and the empty string are included so AdaLayarnya is shown to give no screen for
        // them.
        foreach (var k in new[] { "network", "", null })
            Assert.False(SebabTolak.AdaLayarnya(k));
        var halaman = new LisensiPage(new SimpananMemori(), "expired", false);
        Assert.Contains(Teks(halaman), t => t.Contains("expired"));
    }

    [Fact]
    public void LicenceDays_WarnNearAndAfterExpiry()
    {
        long kini = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // With 2 days and 1 hour left the expected count is 3, so a remaining part of a day counts
        // as a whole day.
        Assert.Equal(3, PanelLisensi.SisaHari(kini + 2 * 86400 + 3600, false));
        Assert.True(PanelLisensi.SisaHari(kini - 3600, false) < 0);
        // Both a set flag and an expiry of 0 are expected to give long.MaxValue.
        Assert.Equal(long.MaxValue, PanelLisensi.SisaHari(kini + 3600, true));
        Assert.Equal(long.MaxValue, PanelLisensi.SisaHari(0, false));
        Assert.Contains("3", PanelLisensi.Baris("AB12CD34", kini + 2 * 86400 + 3600, false));
        // After expiry the line is expected to show the key after an ellipsis.
        Assert.Contains("…AB12CD34", PanelLisensi.Baris("AB12CD34", kini - 3600, false));
        Assert.Equal("", PanelLisensi.Baris("", 0, false));
        Assert.False(PanelLisensi.PerluPeringatan(null));
    }

    [Fact]
    public void AkunPage_RefusesEmptyEmailBeforeAnyServerCall()
    {
        var halaman = new AkunPage(new SimpananMemori());
        // Reads a private instance field of the page by its name; if AkunPage renames the field,
        // the null-forgiving cast throws here.
        T Medan<T>(string nama) => (T)typeof(AkunPage).GetField(nama, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(halaman)!;
        // An email of spaces only must count as empty.
        Medan<Entry>("emailEntry").Text = "  ";
        Medan<Entry>("passwordEntry").Text = "sandi-panjang-sekali";
        ((IButtonController)Medan<Button>("primaryButton")).SendClicked();
        Assert.Equal(Bahasa.TranslateAlways("Isi email dan sandi dulu."), Medan<Label>("messageLabel").Text);
        // Pins the English text itself, so the label carries the English message whatever language
        // Bahasa is set to.
        Assert.Equal("Enter the email and password first.", Medan<Label>("messageLabel").Text);
    }

    [Fact]
    public void Bahasa_TranslatesOnlyInEnglish_AndKeepsUnknownText()
    {
        // The finally puts Indonesian back, so a failed assert cannot leave English on for later
        // tests.
        try
        {
            Bahasa.Pakai(BahasaKind.Indonesia);
            Assert.Equal("Batal", Bahasa.Translate("Batal"));
            Assert.Equal("Cancel", Bahasa.TranslateAlways("Batal"));
            Bahasa.Pakai(BahasaKind.Inggris);
            Assert.Equal("Cancel", Bahasa.Translate("Batal"));
            Assert.Equal("teks tak dikenal", Bahasa.Translate("teks tak dikenal"));
        }
        finally { Bahasa.Pakai(BahasaKind.Indonesia); }
    }

    /// <summary>
    /// Runs each dispatched action at once on the calling thread. Delayed work is reported as
    /// accepted but never runs, and its timers never tick.
    /// </summary>
    sealed class Langsung : IDispatcher, IDispatcherProvider
    {
        public bool IsDispatchRequired => false;
        public bool Dispatch(Action a) { a(); return true; }
        public bool DispatchDelayed(TimeSpan t, Action a) => true;
        public IDispatcherTimer CreateTimer() => new Diam();
        public IDispatcher GetForCurrentThread() => this;
    }

    sealed class Diam : IDispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; }
        public bool IsRunning { get; private set; }
        public event EventHandler Tick { add { } remove { } }
        public void Start() => IsRunning = true;
        public void Stop() => IsRunning = false;
    }

    [Fact]
    public async Task KirimUiTab_ThePageThatAskedStays()
    {
        // BOOT MAP and FAULT MAPPING send tab 1 to the probe when their scope starts; the shell stays on them.
        DispatcherProvider.SetCurrent(new Langsung());
        var layanan = MauiProgram.CreateMauiApp().Services;
        var shell = layanan.GetRequiredService<AppShell>();
        // AddWindow is non-public, so it is called through reflection to attach the shell's
        // window; after that Shell.Current is this shell without a platform host.
        typeof(Application).GetMethod("AddWindow", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(layanan.GetRequiredService<IApplication>(), new object[] { new Window(shell) });
        // The finally clears Application.Current so this app does not leak into later tests.
        try
        {
            Assert.Same(shell, Shell.Current);
            AppShell.MintaBukaTab("syaratboot");
            // Polls up to 100 times at 50 ms, about 5 seconds, until the shell's location holds
            // the route.
            for (int i = 0; i < 100 && !(shell.CurrentState?.Location?.ToString() ?? "").Contains("syaratboot"); i++) await Task.Delay(50);
            string sebelum = shell.CurrentState.Location.ToString();
            Assert.Contains("syaratboot", sebelum);
            AppShell.KirimUiTab(layanan.GetRequiredService<ProbeService>(), 1);
            // Gives any navigation started by KirimUiTab 1.5 seconds to happen before the location
            // is compared.
            await Task.Delay(1500);
            Assert.Equal(sebelum, shell.CurrentState.Location.ToString());
        }
        finally { Application.Current = null; }
    }

    [Fact]
    public void RenewOverHttp_ShowsTheCheckoutRefusalOnTheLicencePanel()
    {
        // KlienCheckout takes only an https origin; over the README's http start the panel says so.
        Environment.SetEnvironmentVariable("VALRORIO_SERVER", "http://127.0.0.1:9");
        // The finally unsets VALRORIO_SERVER so later tests do not read this address.
        try
        {
            var halaman = new LisensiPage(new SimpananMemori(), "expired", false);
            // The button is found by its translated text, so the lookup matches whichever language
            // is active.
            var tombol = halaman.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == Bahasa.Translate("PERPANJANG LISENSI"));
            ((IButtonController)tombol).SendClicked();
            Assert.Contains(Teks(halaman), t => t.StartsWith("Alamat checkout harus asal https"));
        }
        finally { Environment.SetEnvironmentVariable("VALRORIO_SERVER", null); }
    }

    [Fact]
    public void PhoneToolPages_TheirRailMenuGoesBackToTheChoices()
    {
        using var host = new SesiHost();
        host.TampilShell();
        // The inspector first by its route, then each page from the choices' PHONE TOOLS: the rail's MENU brings them back.
        AppShell.MintaBukaTab("inspector");
        // Taken before the loop; the inspector's PINDAI marker must appear after this point.
        int dari = host.Teks.Length;
        // An empty tile name means the inspector, which was already opened by its route. The other
        // pages are reached by tapping PHONE TOOLS and then their tile.
        foreach (var (ubin, tanda) in new[] { ("", "[button: PINDAI]"), ("BOOT STAGE", "TANGGA BOOT"), ("IPHONE TOOL", "MODE LIGHTNING") })
        {
            if (ubin.Length > 0)
            {
                host.Ketik("tap PHONE TOOLS");
                Assert.True(host.Tunggu("[tile: " + ubin, dari), host.Teks[dari..]);
                // The offset is taken just before the tile tap, so the page's marker has to come
                // from that tap.
                dari = host.Ketik("tap " + ubin);
            }
            Assert.True(host.Tunggu(tanda, dari), host.Teks[dari..]);
            dari = host.Ketik("tap MENU");
            Assert.True(host.Tunggu("[tile: PHONE TOOLS", dari), host.Teks[dari..]);
        }
    }

    [Fact]
    public void RailCheck_ItsMenuButtonGoesBackToTheChoices()
    {
        using var host = new SesiHost();
        host.TampilShell();
        AppShell.MintaBukaTab("pohonrail");
        Assert.True(host.Tunggu("== Rail Check ==", 0), host.Teks);
        // The page's own button, beside its device tile (the shell's rail has a MENU of its own that opens the rail).
        int dari = host.Teks.Length;
        // Runs on the UI thread, as it reads the page's visual tree and clicks one of its buttons.
        host.DiUi(() =>
        {
            // Single throws unless exactly one button has this text. The shell rail's own MENU is
            // not matched because its text differs.
            var menu = Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == "◀  MENU");
            ((IButtonController)menu).SendClicked();
            return 0;
        });
        Assert.True(host.Tunggu("[tile: PHONE TOOLS", dari), host.Teks[dari..]);
    }

    [Fact]
    public void AccountCard_RewardsOpensTheRewardPage_PairingButtonOpensThePairingPage()
    {
        using var host = new SesiHost();
        host.TampilShell();
        // The account card is on the choices page, which the rail's MENU opens.
        AppShell.MintaBukaTab("inspector");
        Assert.True(host.Tunggu("[button: PINDAI]", 0), host.Teks);
        int dari = host.Ketik("tap MENU");
        // The markers are built with Bahasa.Translate so they match the language the app prints
        // in.
        Assert.True(host.Tunggu("[button: " + Bahasa.Translate("HADIAH") + "]", dari), host.Teks[dari..]);
        dari = host.Ketik("tap " + Bahasa.Translate("HADIAH"));
        Assert.True(host.Tunggu("== " + Bahasa.Translate("Hadiah saya") + " ==", dari), host.Teks[dari..]);
        // Going back returns to the choices page, where the pairing button is expected.
        dari = host.Ketik("back");
        Assert.True(host.Tunggu("[button: " + Bahasa.Translate("Pasang HP Android") + "]", dari), host.Teks[dari..]);
        dari = host.Ketik("tap " + Bahasa.Translate("Pasang HP Android"));
        Assert.True(host.Tunggu("== " + Bahasa.Translate("Pasang HP Android") + " ==", dari), host.Teks[dari..]);
    }
}
