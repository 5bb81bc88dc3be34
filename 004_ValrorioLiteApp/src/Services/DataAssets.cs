/*
 * Copies bundled reference files from the MAUI app package into a folder under AppDataDirectory,
 * tracked by app version. SiapkanAsync hands every caller one shared task and starts a new copy
 * pass only after the last pass ended with a complaint. SalinSemuaAsync compares a ".versi" stamp
 * with the app's version and build string. It recopies the names in FileMetodeMrtBawaan on a
 * version change or when missing, and copies FileRujukanBawaan names only when absent. Per-file
 * errors from SalinDariPaketAsync are counted into Keluhan, and the stamp is written only when
 * every copy succeeded.
 */
namespace Valrorio.Lite.App.Services;

public static class DataAssets
{
    /// <summary>
    /// Used both as the subfolder under AppDataDirectory and as the asset folder prefix inside the
    /// app package.
    /// </summary>
    public const string Folder = "profil-referensi";

    /// <summary>
    /// Empty until a copy pass gets through its loops without an exception; after that it holds the
    /// full destination path, even if some files failed.
    /// </summary>
    public static string FolderData { get; private set; } = "";

    /// <summary>
    /// Complaint from the last copy pass, empty when nothing failed. SiapkanAsync treats a
    /// non-empty value as the signal to allow a new pass.
    /// </summary>
    public static string Keluhan { get; private set; } = "";

    /// <summary>
    /// Names in this array are copied whenever the version stamp differs or the target is missing.
    /// </summary>
    static readonly string[] FileMetodeMrtBawaan = new string[0];
    static readonly string[] FileRujukanBawaan = new string[] { "tipe-chipset.csv" };

    //tipe-chipset.csv tidak boleh ketimpa di replace instalasi/update, hanya disalin kalau belum ada.

    static readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Task of the running or last copy pass, read and replaced only inside lock(gate).
    /// </summary>
    static Task sediaTask;

    /// <summary>
    /// Repeated calls return the same task, so the copy runs once per session unless the finished
    /// pass left a complaint.
    /// </summary>
    public static Task SiapkanAsync()
    {
        lock (gate)
        {
            //Kegagalan pertama sering kayang berarti yang diakibatkannya asset belum siap dibaca nah setelah file asli muncul, sesi berikutnya tinggal coba ulang.
            if (sediaTask != null && sediaTask.IsCompleted && Keluhan.Length > 0)
            {
                sediaTask = null;
            }
            if (sediaTask == null)
            {
                sediaTask = SalinSemuaAsync();
            }
            return sediaTask;
        }
    }

    static async Task SalinSemuaAsync()
    {
        string dest;
        try
        {
            // A failure here returns before the semaphore is taken, so nothing needs to be
            // released.
            dest = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, Folder);
        }
        catch (Exception ex)
        {
            Keluhan = "The app data folder could not be determined: " + ex.Message;
            return;
        }
        // Serializes copy passes; the finally block below releases the semaphore on every path
        // after this point.
        await gate.WaitAsync().ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            try
            {
                Directory.CreateDirectory(dest);
                string stamp = Path.Combine(dest, ".versi");
                string versi = VersiApl();
                // A missing or unreadable stamp counts as a version change, so the version-tracked
                // files are copied.
                bool upgrade = true;
                if (File.Exists(stamp))
                {
                    try
                    {
                        upgrade = File.ReadAllText(stamp).Trim() != versi;
                    }
                    catch
                    {
                        upgrade = true;
                    }
                }
                int gagal = 0;
                string gagalPertama = "";
                for (int i = 0; i < FileMetodeMrtBawaan.Length; i++)
                {
                    string target = Path.Combine(dest, FileMetodeMrtBawaan[i]);
                    if (upgrade || !File.Exists(target))
                    {
                        string galat = await SalinDariPaketAsync(FileMetodeMrtBawaan[i], target).ConfigureAwait(false);
                        if (galat.Length > 0)
                        {
                            gagal++;
                            if (gagalPertama.Length == 0)
                            {
                                gagalPertama = galat;
                            }
                        }
                    }
                }
                for (int j = 0; j < FileRujukanBawaan.Length; j++)
                {
                    string targetRujukan = Path.Combine(dest, FileRujukanBawaan[j]);
                    if (!File.Exists(targetRujukan))
                    {
                        string galatRujukan = await SalinDariPaketAsync(FileRujukanBawaan[j], targetRujukan).ConfigureAwait(false);
                        if (galatRujukan.Length > 0)
                        {
                            gagal++;
                            if (gagalPertama.Length == 0)
                            {
                                gagalPertama = galatRujukan;
                            }
                        }
                    }
                }
                // The stamp is written only on full success, so a partial copy is retried next
                // session. A failed stamp write is ignored, and the next run then treats the
                // version as changed again.
                if (gagal == 0)
                {
                    try
                    {
                        File.WriteAllText(stamp, versi);
                    }
                    catch
                    {
                    }
                    Keluhan = "";
                }
                else
                {
                    // The total counts both lists, including files that were skipped because they
                    // already existed.
                    Keluhan = gagal + " of " + (FileMetodeMrtBawaan.Length + FileRujukanBawaan.Length) + " bundled files could not be copied to " + dest + ". First one: " + gagalPertama;
                }
                FolderData = dest;
            }
            catch (Exception ex)
            {
                Keluhan = "The database seed could not be prepared: " + ex.GetType().Name + ": " + ex.Message;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns an empty string on success, or a message naming the file and the failure.
    /// </summary>
    static async Task<string> SalinDariPaketAsync(string nama, string target)
    {
        Stream stream;
        try
        {
            stream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("profil-referensi/" + nama).ConfigureAwait(false);
        }
        catch
        {
            stream = null;
        }
        if (stream == null)
        {
            try
            {//Di Windows, file bawaan terbungkus dalam resource paket yang punya folder pemisah backslash, bukan slash. 
                stream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("profil-referensi\\" + nama).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return nama + " is not inside the app package (" + ex.GetType().Name + "). Check the MauiAsset line for folder profil-referensi in the csproj file.";
            }
        }
        try
        {
            // The data is copied to "<target>.baru" first, and the target is replaced only after
            // the copy completes, so a failed copy leaves any previous target in place.
            string temp = target + ".baru";
            using (stream)
            using (FileStream output = File.Create(temp))
            {
                await stream.CopyToAsync(output).ConfigureAwait(false);
            }
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(temp, target);
            return "";
        }
        catch (Exception ex)
        {
            return nama + " could not be written: " + ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Falls back to "0" when the app info cannot be read; this string becomes the stamp content.
    /// </summary>
    static string VersiApl()
    {
        try
        {
            return Microsoft.Maui.ApplicationModel.AppInfo.VersionString + "-" + Microsoft.Maui.ApplicationModel.AppInfo.BuildString;
        }
        catch
        {
            return "0";
        }
    }
}
