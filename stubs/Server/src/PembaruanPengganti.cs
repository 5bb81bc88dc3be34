// Stand-in for the update server (004 Services/UpdateServer.Url "/onion/versi", AutoUpdater) and the
// update-list addresses (AppShell.Contexts / MainPage "/onion/update-list"). Serves the files in
// content/pembaruan/ as they are; it signs nothing, so the app's release check keeps its own key.
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static Valrorio.Stubs.Server.PelayanPengganti;

namespace Valrorio.Stubs.Server;

/// <summary>Dokumen versi, daftar update dan berkas rilis dari <c>content/pembaruan/</c>.</summary>
public sealed class PembaruanPengganti
{
    private readonly string folder;

    public PembaruanPengganti(string folderKonten) => folder = Path.Combine(folderKonten, "pembaruan");

    public void Pasang(WebApplication app)
    {
        app.MapGet("/onion/versi", () => Berkas("versi.json", "application/json"));
        app.MapGet("/onion/update-list", () => Berkas("update-list.json", "application/json"));
        app.MapGet("/onion/berkas/{nama}", (string nama) => Berkas(nama, "application/octet-stream"));
    }

    private IResult Berkas(string nama, string jenis)
    {
        var jalur = Path.Combine(folder, nama);
        if (!Aman(nama) || !File.Exists(jalur)) return Json(404, new() { ["error"] = "not_found" });
        return jenis == "application/json"
            ? Results.Text(File.ReadAllText(jalur), jenis, Encoding.UTF8)
            : Results.File(File.ReadAllBytes(jalur), jenis, nama);
    }
}
