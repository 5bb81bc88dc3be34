/*
 * Action helpers for BoardViewPage. They cover a fire-and-forget board load, a canvas snapshot,
 * and two hand-built modal choice sheets that return their answer through a TaskCompletionSource.
 * They also reload measurement values from values.csv, export the selected nets as a CSV net set,
 * and choose or remove a PNG picture behind the board. File actions report their outcome through
 * SetStatusText or DisplayAlert, and repaint boardCanvas when board data or the background
 * changes.
 */
using System.Text;
using Microsoft.Maui.Graphics.Platform;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App.BoardViewer;
using IImage = Microsoft.Maui.Graphics.IImage;

namespace Valrorio.Lite.App.Pages;

public partial class BoardViewPage
{
    private sealed partial class PartViewBuilder
    {
        /// <summary>Halaman pemilik; sumber daya warnanya dicari lebih dulu.</summary>
        public BoardViewPage Page = null!;
    }

    /// <summary>
    /// Dispatcher.Dispatch hanya menerima Action: muat solusi terpilih ke papan, dan kegagalannya
    /// tidak boleh menjatuhkan aplikasi.
    /// </summary>
    async void StartLoadAsync()
    {
        // Every exception from loading is swallowed here, so a failed load leaves the page as it
        // was.
        try { await LoadBoardAsync(); }
        catch (Exception) { }
    }

    /// <summary>Potret kanvas papan seperti tampil; null bila platform tak bisa memotretnya.</summary>
    async Task<IImage?> CaptureImageAsync()
    {
        try
        {
            // A null capture result makes the method return null.
            var hasil = await boardCanvas.CaptureAsync();
            if (hasil is null) return null;
            // The image is copied into memory and the stream is rewound to 0, so PlatformImage
            // reads from the start and does not depend on the capture stream, which is disposed
            // here.
            var salin = new MemoryStream();
            using (var s = await hasil.OpenReadAsync())
                await s.CopyToAsync(salin);
            salin.Position = 0;
            return PlatformImage.FromStream(salin);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Dua pilihan bertombol warna dan ikon di atas halaman: true = tombol terima, false = tombol
    /// kedua, null = batal atau tak ada jendela.
    /// </summary>
    Task<bool?> ShowPilihanAsync(string title, string message, string acceptLabel, string cancelLabel,
        string iconAccept, string iconCancel, Color colorAccept, Color colorCancel, bool monoMessage)
    {
        // Completed by the first of the three buttons to be pressed.
        var jawab = new TaskCompletionSource<bool?>();
        var lembar = new ContentPage { BackgroundColor = Theme.Current.PageBg.WithAlpha(0.92f) };
        async void Tutup(bool? nilai)
        {
            // A second press finds the task already completed and skips the pop, so a double tap
            // cannot pop two modals.
            if (!jawab.TrySetResult(nilai)) return;
            try { await Navigation.PopModalAsync(false); } catch (Exception) { }
        }
        Button Pilih(string teks, string ikon, Color warna, bool nilai)
        {
            var b = new Button { Text = teks, ImageSource = ikon, BackgroundColor = warna, TextColor = Theme.Current.PageBg, Padding = new Thickness(18, 8) };
            b.Clicked += (_, _) => Tutup(nilai);
            return b;
        }
        var batal = new Button { Text = "CANCEL", BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextPrimary };
        batal.Clicked += (_, _) => Tutup(null);
        var tombol = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center };
        tombol.Add(Pilih(acceptLabel, iconAccept, colorAccept, true));
        tombol.Add(Pilih(cancelLabel, iconCancel, colorCancel, false));
        tombol.Add(batal);
        var isi = new VerticalStackLayout { Spacing = 14, Padding = 28, MaximumWidthRequest = 640, VerticalOptions = LayoutOptions.Center };
        isi.Add(new Label { Text = title, FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.TextPrimary });
        // When monoMessage is true, the message is shown in the Consolas font.
        isi.Add(new Label { Text = message, FontSize = 14, TextColor = Theme.Current.TextMuted, FontFamily = monoMessage ? "Consolas" : null });
        isi.Add(tombol);
        lembar.Content = isi;
        // The push is not awaited. If it throws at once, the answer is null.
        try { _ = Navigation.PushModalAsync(lembar, false); }
        catch (Exception) { jawab.TrySetResult(null); }
        return jawab.Task;
    }

    /// <summary>
    /// Konfirmasi halaman: kepala berwarna, judul, isi, teks tautan (yang kosong dilewati) dan tombol
    /// lanjut berwarna. true = pengguna melanjutkan; false = batal atau tak ada jendela.
    /// </summary>
    Task<bool> ShowSoalAsync(string title, string header, string body, string tautan1, string tautan2, string tautan3,
        string buttonText, Color color)
    {
        var jawab = new TaskCompletionSource<bool>();
        var lembar = new ContentPage { BackgroundColor = Theme.Current.PageBg.WithAlpha(0.92f) };
        async void Tutup(bool nilai)
        {
            if (!jawab.TrySetResult(nilai)) return;
            try { await Navigation.PopModalAsync(false); } catch (Exception) { }
        }
        var lanjut = new Button { Text = buttonText, BackgroundColor = color, TextColor = Theme.Current.PageBg, Padding = new Thickness(18, 8) };
        lanjut.Clicked += (_, _) => Tutup(true);
        var batal = new Button { Text = "CANCEL", BackgroundColor = Theme.Current.Control, TextColor = Theme.Current.TextPrimary };
        batal.Clicked += (_, _) => Tutup(false);
        var isi = new VerticalStackLayout { Spacing = 14, Padding = 28, MaximumWidthRequest = 640, VerticalOptions = LayoutOptions.Center };
        isi.Add(new Label { Text = header, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = color });
        isi.Add(new Label { Text = title, FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Theme.Current.TextPrimary });
        isi.Add(new Label { Text = body, FontSize = 14, TextColor = Theme.Current.TextMuted });
        isi.Add(new Label
        {
            Text = string.Join("  ·  ", new[] { tautan1, tautan2, tautan3 }.Where(t => !string.IsNullOrEmpty(t))),
            FontSize = 12, TextColor = Theme.Current.Accent, TextDecorations = TextDecorations.Underline
        });
        isi.Add(new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Center, Children = { lanjut, batal } });
        lembar.Content = isi;
        try { _ = Navigation.PushModalAsync(lembar, false); }
        catch (Exception) { jawab.TrySetResult(false); }
        return jawab.Task;
    }

    /// <summary>
    /// Ganti semua nilai ukur papan dengan nilai utuh yang tercatat di "values.csv" (bentuk per pin
    /// nilai_ukur.csv: komponen, pin, -, dioda, volt, ohm, kapasitor) di folder berkas ukur halaman ini.
    /// Berkas yang tak terbaca membiarkan nilai lama.
    /// </summary>
    void MuatFailNilai()
    {
        // Without a board, only a status hint is shown.
        if (boardData is null)
        {
            SetStatusText("Open a board first — values.csv is matched to its pins.");
            return;
        }
        var jalur = Path.Combine(GetNetSetFolder(), "values.csv");
        byte[] isi;
        // A read failure returns before any pad is touched, so the old values stay.
        try { isi = File.ReadAllBytes(jalur); }
        catch (Exception ex)
        {
            SetStatusText("values.csv could not be read: " + ex.Message);
            return;
        }
        // All four measurement fields are blanked on every pad first, so pads missing from the
        // file end up empty instead of keeping old values.
        foreach (var pad in boardData.Pads) pad.Dioda = pad.Tegangan = pad.Resistansi = pad.Kapasitor = "";
        // The loader returns the number of matched pins, which the status message reports.
        int cocok = BoardLoader.MuatNilaiUkur(boardData, new MemoryStream(isi));
        ShowBoardCounts(boardData);
        SetStatusText(cocok + " pins loaded from " + jalur);
        boardCanvas.Invalidate();
    }

    /// <summary>
    /// Simpan net terpilih sebagai set net CSV di folder "Net Set" (baris pertama: tanda set, merek,
    /// tipe, sidik papan), lalu buka berkasnya.
    /// </summary>
    async void OnExportClickedAsync(object? sender, EventArgs e)
    {
        var nets = boardDrawable.NetTerpilih;
        // Nothing is written when there is no board or no net is selected.
        if (boardData is null || nets.Count == 0)
        {
            await DisplayAlert("Nothing to export", "Select one or more nets on the board first (SHIFT+click adds a net).", "OK");
            return;
        }
        var sb = new StringBuilder();
        // Header line: the set marker, the CSV-escaped brand and type, and the board hash, which
        // is written without escaping.
        sb.AppendLine(string.Join(",", NetSetKey, EscapeCsvField(CurrentBoardBrand()), EscapeCsvField(CurrentBoardType()), ComputeBoardHash()));
        sb.AppendLine("net,pads,component,diode,volt,ohm");
        for (int i = 0; i < nets.Count; i++)
        {
            // Each selected net becomes one row built by BuildNetRow, with its position in the
            // selection passed as the second argument.
            var b = BuildNetRow(nets[i], i);
            sb.AppendLine(string.Join(",", EscapeCsvField(b.Nama), b.JumlahPad.ToString(), EscapeCsvField(b.Komponen),
                EscapeCsvField(b.Dioda), EscapeCsvField(b.Volt), EscapeCsvField(b.Ohm)));
        }
        try
        {
            // The file name is sanitized and given a .csv extension, and File.WriteAllTextAsync
            // replaces any existing file of that name.
            var jalur = Path.Combine(GetNetSetFolder(), SanitizeFileName(BuildExportFileName()) + ".csv");
            await File.WriteAllTextAsync(jalur, sb.ToString());
            SetStatusText("Net set saved: " + jalur);
            OpenFileInShell(jalur);
        }
        catch (Exception ex)
        {
            await DisplayAlert("Net set not saved", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Gambar latar papan: pilih PNG, simpan ke <see cref="JalurLatar"/> dan nyalakan; bila sudah
    /// ada gambar, tawarkan melepasnya.
    /// </summary>
    async void ChooseBackgroundPictureAsync(object? sender, EventArgs e)
    {
        // If a background already exists, the user is only offered removal; cancelling leaves it
        // in place.
        if (boardDrawable.LatarGambar is not null)
        {
            if (!await DisplayAlert("Board background", "Remove the picture behind the board?", "REMOVE", "CANCEL")) return;
            // Clears the stored flag and drops the drawable's picture before repainting.
            Preferences.Default.Set(BackgroundAssetKey, false);
            boardDrawable.LatarGambar = null;
            boardCanvas.Invalidate();
            return;
        }
        try
        {
            var pilih = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Board background picture", FileTypes = FilePickerFileType.Png });
            // The picker returns null when the user cancels, and then nothing changes.
            if (pilih is null) return;
            // File.Create overwrites any earlier picture at JalurLatar.
            using (var masuk = await pilih.OpenReadAsync())
            using (var keluar = File.Create(JalurLatar))
                await masuk.CopyToAsync(keluar);
            // The flag is set before LoadBackgroundImage runs, then the canvas is repainted.
            Preferences.Default.Set(BackgroundAssetKey, true);
            LoadBackgroundImage();
            boardCanvas.Invalidate();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Background not set", ex.Message, "OK");
        }
    }
}
