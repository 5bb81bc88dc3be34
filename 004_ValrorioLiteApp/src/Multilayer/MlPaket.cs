/*
 * Downloads a board package from the content catalog and opens it as a multilayer board, reporting
 * progress and failures through the view. UnduhAsync chains the two steps: AmbilPaketAsync returns
 * null after reporting any failure, and BukaDariPaketAsync hands the view a lookup from CSV file
 * names to package contents. Success means the view's installed board name matches the bundle name
 * afterwards.
 */
using Valrorio.App.Konten;

namespace Valrorio.Lite.App.Multilayer;

/// <summary>Papan Multilayer dari paket di katalog konten.</summary>
public static class MlPaket
{
    /// <summary>Unduh paket `{merek}/{model}` dari katalog. Kegagalan dilaporkan ke <paramref name="v"/>.</summary>
    public static async Task<PaketPapan?> AmbilPaketAsync(MultilayerView v, string merek, string model)
    {
        try
        {
            var cat = Analysis.SumberKonten.Layanan;
            if (cat is null) { v.Gagal(Bahasa.Translate("Katalog papan belum ada.")); return null; }
            v.Kabar(model + "\nMengunduh…");
            // Progress messages are posted to the main thread before updating the view, and empty
            // ones are skipped.
            var paket = await cat.AmbilPaketLepasAsync(merek, model, default,
                (_, say) => MainThread.BeginInvokeOnMainThread(() => { if (!string.IsNullOrEmpty(say)) v.Kabar(model + "\n" + say); }));
            // Uses the catalog's own error text when it is non-empty.
            if (paket is null) v.Gagal(cat.Masalah.Length > 0 ? cat.Masalah : "Paket tidak terunduh.");
            return paket;
        }
        catch (Exception ex) { v.Gagal(ex.Message); return null; }
    }

    /// <summary>Buka papan dari paket hasil unduh. Nama bundle: <c>ML|{merek}|{model}</c>.</summary>
    public static async Task<bool> BukaDariPaketAsync(MultilayerView v, string merek, string model, PaketPapan p)
    {
        if (p is null) return false;
        try
        {
            // Peta nama berkas .csv (tanpa folder) ke path lengkap di paket; kemunculan pertama yang dipakai.
            var petaCsv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var berkas in p.Dibawah("BitmapBoardFiles/"))
            {
                // Keeps only the name after the last slash, so "BitmapBoardFiles/a/pins.csv" maps
                // to "pins.csv".
                int garis = berkas.LastIndexOf('/');
                string nama = garis < 0 ? berkas : berkas[(garis + 1)..];
                if (nama.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) && !petaCsv.ContainsKey(nama)) petaCsv[nama] = berkas;
            }
            if (!petaCsv.ContainsKey("pins.csv") || !petaCsv.ContainsKey("traces.csv"))
            { v.Gagal("Paket ini tidak memuat pins.csv dan traces.csv."); return false; }
            string namaUrus = "ML|" + merek + "|" + model;
            // The loader returns null for names missing from the package.
            await v.BukaBundle(namaUrus, model, nama => { return petaCsv.TryGetValue(nama, out var asal) ? p.Ambil(asal) : null; });
            return string.Equals(v.PapanTerpasang, namaUrus, StringComparison.Ordinal);
        }
        catch (Exception ex) { v.Gagal(ex.Message); return false; }
    }

    /// <summary>Ambil paket lalu buka papan.</summary>
    public static async Task<bool> UnduhAsync(MultilayerView v, string merek, string model)
    {
        var paket = await AmbilPaketAsync(v, merek, model);
        // Opening is skipped when the download returns null.
        return paket is not null && await BukaDariPaketAsync(v, merek, model, paket);
    }
}
