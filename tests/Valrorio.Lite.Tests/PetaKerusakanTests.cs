using System.IO.Compression;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Valrorio.App.Konten;
using Valrorio.App.Services;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;
using Xunit;

namespace Valrorio.Lite.Tests;

/// <summary>Fault Mapping's role links on the sample board Papan Demo of stubs/Server/content.</summary>
public class PetaKerusakanTests
{
    [Fact]
    public void FaultMapping_RoleLinkOfPapanDemo_OpensBoardViewWithTheRoleFilesNets()
    {
        using var host = new SesiHost();
        host.TampilShell();
        // Papan Demo's package as the server sends it (a zip of its group folders), open as the active board.
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d!.FullName, "Valrorio.sln"))) d = d.Parent;
        var zip = new MemoryStream();
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var k in Directory.GetDirectories(Path.Combine(d.FullName, "stubs/Server/content/boards/8dca7fe985c36d4702a5245c")))
                foreach (var f in Directory.GetFiles(k, "*", SearchOption.AllDirectories))
                    using (var s = z.CreateEntry(Path.GetRelativePath(k, f).Replace('\\', '/')).Open()) s.Write(File.ReadAllBytes(f));
        var l = new LayananKonten(App.App.Services!.GetRequiredService<ISecretStore>(), "http://127.0.0.1:9");
        const BindingFlags semua = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;
        typeof(LayananKonten).GetProperty("Paket")!.SetValue(l, PaketPapan.Buka(zip.ToArray(), "8dca7fe985c36d4702a5245c"));
        typeof(LayananKonten).GetProperty("PapanAktif")!.SetValue(l, typeof(LayananKonten).GetMethod("KunciPapan", semua)!.Invoke(null, new object[] { "Contoh", "Papan Demo" }));
        typeof(LayananKonten).GetProperty("KelompokAktif")!.SetValue(l, KelompokPaket.Penuh);
        SumberKonten.Pasang(l);
        try
        {
            AppShell.PasangPapan("Contoh", "Papan Demo");
            AppShell.MintaBukaTab("blokdiagram");
            Assert.True(host.Tunggu("[web 1: html]", 0), host.Teks);
            // The rail role's link leads to Board View, showing the nets of its file RAIL CHECK/Rel Bat.txt.
            int dari = host.Ketik("go https://valrorio.local/peran/ifpm_rel_bat");
            Assert.True(host.Tunggu("Rel Bat — 1 of 1 nets exist on this board", dari), host.Teks[dari..]);
            Assert.True(host.Tunggu("Rel Bat · 1 NET", dari), host.Teks[dari..]);
        }
        finally
        {
            PilihanSolusi.Lepas();
            PilihanSolusi.PasangMode(PilihanSolusi.ModeBebas);
            PilihanPapan.Kini.Pasang("", "");
            SumberKonten.Lepas();
        }
    }
}
