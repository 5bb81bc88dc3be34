using System.IO.Compression;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Pages;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>What a web page's clicks and script send to the app, through the pages that listen.</summary>
public class WebHalamanTests
{
    [Fact]
    public void FaultMapping_RoleLink_IsHandledByTheRole_OtherLinksStay()
    {
        using var host = new SesiHost();
        var page = host.TampilHalaman<BlockDiagramWebPage>();
        Assert.True(host.Tunggu("[web 1: html]", 0), host.Teks);
        // A foreign link is cancelled: the diagram stays.
        int dari = host.Ketik("go https://example.com/");
        host.Ketik("show");
        Assert.True(host.Tunggu("[web 1: html]", dari), host.Teks[dari..]);
        // A role's link is cancelled and handled: with no board picked, the page says so.
        dari = host.Ketik("go https://valrorio.local/peran/ifpm_batfet");
        Assert.True(host.Tunggu("== No board picked yet ==", dari), host.Teks[dari..]);
    }

    /// <summary>The shell shown, with Papan Demo's package as the server sends it (a zip of its group folders) open
    /// as the active board.</summary>
    static void DenganPapanDemo(SesiHost host, Action jalan)
    {
        host.TampilShell();
        var l = new LayananKonten(App.App.Services!.GetRequiredService<ISecretStore>(), "http://127.0.0.1:9");
        typeof(LayananKonten).GetProperty("Paket")!.SetValue(l, HalamanPapanTests.Paket("8dca7fe985c36d4702a5245c"));
        typeof(LayananKonten).GetProperty("PapanAktif")!.SetValue(l, typeof(LayananKonten).GetMethod("KunciPapan", Semua)!.Invoke(null, new object[] { "Contoh", "Papan Demo" }));
        typeof(LayananKonten).GetProperty("KelompokAktif")!.SetValue(l, KelompokPaket.Penuh);
        SumberKonten.Pasang(l);
        try { jalan(); }
        finally
        {
            // On the UI thread, as the pages that hear these changes redraw there.
            host.DiUi(() =>
            {
                PilihanSolusi.Lepas();
                PilihanSolusi.PasangMode(PilihanSolusi.ModeBebas);
                PilihanPapan.Kini.Pasang("", "");
                SumberKonten.Lepas();
                return 0;
            });
        }
    }

    const BindingFlags Semua = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

    [Fact]
    public void FaultMapping_RoleLinkOfPapanDemo_OpensBoardViewWithTheRoleFilesNets()
    {
        using var host = new SesiHost();
        DenganPapanDemo(host, () =>
        {
            AppShell.PasangPapan("Contoh", "Papan Demo");
            AppShell.MintaBukaTab("blokdiagram");
            Assert.True(host.Tunggu("[web 1: html]", 0), host.Teks);
            // The rail role's link leads to Board View, showing the nets of its file RAIL CHECK/Rel Bat.txt.
            int dari = host.Ketik("go https://valrorio.local/peran/ifpm_rel_bat");
            Assert.True(host.Tunggu("Rel Bat — 1 of 1 nets exist on this board", dari), host.Teks[dari..]);
            Assert.True(host.Tunggu("Rel Bat · 1 NET", dari), host.Teks[dari..]);
        });
    }

    [Fact]
    public void BootMapInTheShell_NetLink_OpensTheNetCard()
    {
        using var host = new SesiHost();
        DenganPapanDemo(host, () =>
        {
            // The page the shell registers (and wraps) finds its window host through its content's parents.
            AppShell.MintaBukaTab("syaratboot");
            Assert.True(host.Tunggu("== Power & Boot Sequence Map ==", 0), host.Teks);
            int dari = host.Teks.Length;
            host.DiUi(() => { var p = (PetaBootPage)Shell.Current.CurrentPage; p.GetType().GetMethod("OpenBoard", Semua)!.Invoke(p, new object[] { "Contoh", "Papan Demo", "" }); return 0; });
            string Kunci(string nama) => host.DiUi(() => (string)typeof(PetaBootPage).GetField(nama, Semua)!.GetValue(Shell.Current.CurrentPage)!);
            for (int i = 0; i < 300 && (Kunci("openBoardKey").Length == 0 || Kunci("loadingBoardKey").Length > 0); i++) Thread.Sleep(100);
            Assert.True(host.Tunggu("[web 1: html]", dari), host.Teks[dari..]);
            // Once the board is shown (its load closes any card), the card names the net (with no server here, it says the dictionary has not come).
            dari = host.Ketik("go https://valrorio.local/info/VBAT");
            Assert.True(host.Tunggu("  VBAT\n  [button: ✕]\n  Kamus netname belum diterima", dari), host.Teks[dari..]);
        });
    }

    [Fact]
    public void Education_MenuLinkOfTheBook_GoesBackToTheChoices()
    {
        using var host = new SesiHost();
        host.TampilShell();
        // No server answers here: the page offers the app's own book, whose menu link leads back.
        AppShell.MintaBukaTab("edukasi");
        Assert.True(host.Tunggu("[button: BUKA TANPA BUKU]", 0), host.Teks);
        int dari = host.Ketik("tap BUKA TANPA BUKU");
        Assert.True(host.Tunggu("edukasi.html", dari), host.Teks[dari..]);
        // A book whose package does not come down, with no copy of it here, is prepared again on the next tap.
        string buku = new Uri(Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "edukasi-paket", "tak-ada", "index.html")).AbsoluteUri;
        for (int kali = 0; kali < 2; kali++)
        {
            dari = host.Ketik("go " + buku);
            host.Ketik("show");
            Assert.True(host.Tunggu("belum bisa dibuka", dari), host.Teks[dari..]);
            Assert.DoesNotContain(": " + buku, host.Teks[dari..]);
        }
        dari = host.Ketik("go valrorio://menu");
        Assert.True(host.Tunggu("[tile: PHONE TOOLS", dari), host.Teks[dari..]);
    }

    [Fact]
    public void SchematicViewer_LeavesItsOverlayOnceLoaded_AndAnswersThePagesRequest_WithTheSchematicsBytes()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "Valrorio.sln"))) d = d.Parent;
        var pdf = File.ReadAllBytes(Path.Combine(d.FullName, "stubs/Server/content/boards/8dca7fe985c36d4702a5245c/skema/SchematicsFiles/Schematic.pdf"));
        var zip = new MemoryStream();
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var s = z.CreateEntry("SchematicsFiles/Schematic.pdf").Open())
            s.Write(pdf);
        using var host = new SesiHost();
        var lihat = host.DiUi(() => new SkemaLihat());
        host.DiUi(() => { App.App.ShowPage(new ContentPage { Content = lihat }); return 0; });
        try
        {
            // The viewer covers itself while it prepares the sheet; the load of its page (Navigated) uncovers it.
            host.DiUi(() => { lihat.Pasang("uji", PaketPapan.Buka(zip.ToArray(), "uji")); return 0; });
            Assert.True(host.Tunggu("pdf.html?file=mem", 0), host.Teks);
            int dari = host.Ketik("show");
            Assert.True(host.Tunggu("pdf.html?file=mem", dari), host.Teks[dari..]);
            Assert.DoesNotContain(Bahasa.Translate("Menyiapkan skema…"), host.Teks[dari..]);
            // The viewer page asks for its document by the token in its address; the app posts the bytes back.
            var token = Regex.Match(host.Teks, @"file=mem%3A([0-9a-fA-F]+)").Groups[1].Value;
            dari = host.Ketik($"post {{\"minta\":\"{token}\"}}");
            Assert.True(host.Tunggu($"[to the page] {{\"skema\":\"{token}\",\"b64\":\"{Convert.ToBase64String(pdf)[..40]}", dari), host.Teks[dari..]);
        }
        finally
        {
            // The viewer's assets went to this run's cache; a later test with its own cache extracts them again.
            typeof(Valrorio.Lite.App.Services.PenampilSkema).GetField("_siapHabis", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, false);
        }
    }
}
