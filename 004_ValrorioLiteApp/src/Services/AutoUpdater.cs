/*
 * Mulai starts a timer whose callback runs PeriksaPembaruan, and the sedangMengecek flag keeps two
 * checks from running at once. A check goes through parse, signature check, version compare,
 * download and hash check, and it stops quietly at the first step that fails. Only the Windows zip
 * is fetched; the Android fields are used only to build the signed message. When the user accepts
 * on NotifUpdatePage, control passes to AksiBaru and then PasangWindowsPatch, which record the new
 * version in Preferences and quit the app.
 */
using Valrorio.App.Security;
using Valrorio.Lite.App.Pages;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Valrorio.Lite.App.Services;


// Auto updater.
// On a timer it polls a signed update manifest, downloads the Windows
// package, checks its hash and offers it to the user. Installing extracts
// the package into a staging folder, and a batch script copies it over
// the app and restarts it.


public static class AutoUpdater
{
    private const string VersiAplikasiKey = "VersiAplikasi";
    /// <summary>
    /// Used as a minute count, so with 30 the timer fires every 30 minutes.
    /// </summary>
    private const int PemeriksaJamSekali = 30;
    /// <summary>
    /// Holding the timer in a static field keeps it referenced, so it is not collected while the
    /// app runs.
    /// </summary>
    private static Timer? pemeriksa;
    private static bool sedangMengecek;


    public static void Mulai()
    {
        // The first check runs 10 seconds after start. The returned task is discarded, so
        // PeriksaPembaruan catches its own exceptions.
        pemeriksa = new Timer(
            _ => _ = PeriksaPembaruan(),
            null,
            TimeSpan.FromSeconds(10),
            TimeSpan.FromMinutes(PemeriksaJamSekali));
    }


    private static async Task PeriksaPembaruan()
    {
        // Skips a tick while an earlier check, such as a slow download, is still running; the
        // finally block clears the flag.
        if (sedangMengecek) return;
        sedangMengecek = true;
        try
        {
            var json = await httpClient.GetStringAsync(UpdateServer.Url);
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version)) return;

            // The signed message covers the version, both URLs and both hashes, with missing
            // fields sent as empty strings, so a change to any of them fails the check.
            if (!VerifikasiRilis.PeriksaManifest(
                    VerifikasiRilis.PesanManifest(manifest.Version,
                        manifest.WindowsUrl ?? "", manifest.AndroidUrl ?? "",
                        manifest.Sha256Windows ?? "", manifest.Sha256Android ?? ""),
                    manifest.Sig))
                return;

            // The stored version wins over AppInfo.VersionString because PasangWindowsPatch writes
            // the installed version here before quitting.
            var versiSekarang = Preferences.Get(VersiAplikasiKey,
                AppInfo.VersionString);
            // Versions compare numerically, so current "1.2.0" and latest "1.10.0" gives 10 > 2
            // and an update is offered.
            if (!CompareVersions(versiSekarang, manifest.Version)) return;

            var (url, ext, shaYangDiharap) = (manifest.WindowsUrl,
                ".zip", manifest.Sha256Windows);
            if (string.IsNullOrWhiteSpace(url)) return;

            var pathTemp = Path.Combine(FileSystem.CacheDirectory,
                "onion-update" + ext);


            // ResponseHeadersRead streams the body straight to the cache file. A non-success
            // status throws, and the outer catch ends the check.
            using (var res = await httpClient.GetAsync(url,
                       HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                await using (var stream = await res.Content.ReadAsStreamAsync())
                await using (var fs = new FileStream(pathTemp, FileMode.Create,
                                 FileAccess.Write, FileShare.None))
                {
                    await stream.CopyToAsync(fs);
                }
            }

            if (!VerifikasiRilis.CocokHash(pathTemp, shaYangDiharap))
            {
                // The mismatched file is removed and no dialog is shown.
                try { File.Delete(pathTemp); } catch { }
                return;
            }

            // The page is built and pushed on the UI thread.
            await MainThread.InvokeOnMainThreadAsync(()
                => TampilkanDialog(manifest, pathTemp));
        }
        catch { }
        finally { sedangMengecek = false; }
    }


    private static void TampilkanDialog(UpdateManifest m, string pathPasang)
    {
        var notifPage = new NotifUpdatePage(m.Version, m.Notes ?? "",
            () => AksiBaru(pathPasang, m.Version));
        // With no open window nothing is shown, and the next tick downloads the file again.
        if (Microsoft.Maui.Controls.Application.Current?.Windows?.Count > 0)
        {
            Microsoft.Maui.Controls.Application.Current.Windows[0].Page?
                .Navigation.PushModalAsync(notifPage, false);
        }
    }


    // Applies the downloaded update now and restarts the app.


    public static void AksiBaru(string filePath, string versi)
    {
        // Update file does not replace the files of a running program.
        // Extracts it into a temporary folder, then a .bat (xcopy + restart)
        // takes over after exit and replaces the files.


        PasangWindowsPatch(filePath, versi);
    }


    private static void PasangWindowsPatch(string zipPath, string versi)
    {
        var appDir = AppContext.BaseDirectory;
        var tempDir = Path.Combine(Path.GetTempPath(), "onion-staging");
        // Clearing the old staging folder first keeps ExtractToDirectory from failing on files
        // that already exist.
        if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
        ZipFile.ExtractToDirectory(zipPath, tempDir);


        // Falls back to a fixed exe name in the app folder when the process path is unknown.
        var exePath = Environment.ProcessPath
            ?? Path.Combine(appDir, "ONION-FIXIT.exe");
        var batPath = Path.Combine(Path.GetTempPath(), "onion-patch.bat");
        // Waits a few seconds so the current process is gone
        // before files are copied in.
        var skrip = $"@echo off\r\n"
            + $"timeout /t 3 /nobreak > nul\r\n"
            + $"xcopy /E /Y \"{tempDir}\\*\" \"{appDir}\"\r\n"
            + $"start \"\" \"{exePath}\"\r\n"
            + $"del \"%~f0\"\r\n";
        // The script's last line, del "%~f0", deletes the script itself after it restarts the app.
        File.WriteAllText(batPath, skrip);


        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{batPath}\"",
            CreateNoWindow = true,
            UseShellExecute = false,
        });


        // The version is saved before the files are copied, because the copy only runs once this
        // process has exited.
        Preferences.Set(VersiAplikasiKey, versi);
        Microsoft.Maui.Controls.Application.Current?.Quit();
    }


    private static bool CompareVersions(string current, string latest)
    {
        // An unparseable version on either side returns false, so no update is offered.
        if (!Version.TryParse(current, out var vCurrent)) return false;
        if (!Version.TryParse(latest, out var vLatest)) return false;
        return vLatest > vCurrent;
    }


    // One shared client for the manifest and the download.
    private static readonly HttpClient httpClient =
        PinnedHttpClientFactory.Create(TimeSpan.FromSeconds(60));


    // One manifest carries every platform's build.
    private sealed class UpdateManifest
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("windowsUrl")] public string? WindowsUrl { get; set; }
        [JsonPropertyName("androidUrl")] public string? AndroidUrl { get; set; }
        [JsonPropertyName("notes")] public string? Notes { get; set; }
        [JsonPropertyName("sha256_windows")] public string? Sha256Windows { get; set; }
        [JsonPropertyName("sha256_android")] public string? Sha256Android { get; set; }
        [JsonPropertyName("sig")] public string? Sig { get; set; }
    }
}
