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
        try { await LoadBoardAsync(); }
        catch (Exception) { }
    }

    /// <summary>Potret kanvas papan seperti tampil; null bila platform tak bisa memotretnya.</summary>
    async Task<IImage?> CaptureImageAsync()
    {
        try
        {
            var hasil = await boardCanvas.CaptureAsync();
            if (hasil is null) return null;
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
        var jawab = new TaskCompletionSource<bool?>();
        var lembar = new ContentPage { BackgroundColor = Theme.Current.PageBg.WithAlpha(0.92f) };
        async void Tutup(bool? nilai)
        {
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
        isi.Add(new Label { Text = message, FontSize = 14, TextColor = Theme.Current.TextMuted, FontFamily = monoMessage ? "Consolas" : null });
        isi.Add(tombol);
        lembar.Content = isi;
        try { _ = Navigation.PushModalAsync(lembar, false); }
        catch (Exception) { jawab.TrySetResult(null); }
        return jawab.Task;
    }

    /// <summary>
    /// Simpan net terpilih sebagai set net CSV di folder "Net Set" (baris pertama: tanda set, merek,
    /// tipe, sidik papan), lalu buka berkasnya.
    /// </summary>
    async void OnExportClickedAsync(object? sender, EventArgs e)
    {
        var nets = boardDrawable.NetTerpilih;
        if (boardData is null || nets.Count == 0)
        {
            await DisplayAlert("Nothing to export", "Select one or more nets on the board first (SHIFT+click adds a net).", "OK");
            return;
        }
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(",", NetSetKey, EscapeCsvField(CurrentBoardBrand()), EscapeCsvField(CurrentBoardType()), ComputeBoardHash()));
        sb.AppendLine("net,pads,component,diode,volt,ohm");
        for (int i = 0; i < nets.Count; i++)
        {
            var b = BuildNetRow(nets[i], i);
            sb.AppendLine(string.Join(",", EscapeCsvField(b.Nama), b.JumlahPad.ToString(), EscapeCsvField(b.Komponen),
                EscapeCsvField(b.Dioda), EscapeCsvField(b.Volt), EscapeCsvField(b.Ohm)));
        }
        try
        {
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
    async void OnPageAppearingAsync(object? sender, EventArgs e)
    {
        if (boardDrawable.LatarGambar is not null)
        {
            if (!await DisplayAlert("Board background", "Remove the picture behind the board?", "REMOVE", "CANCEL")) return;
            Preferences.Default.Set(BackgroundAssetKey, false);
            boardDrawable.LatarGambar = null;
            boardCanvas.Invalidate();
            return;
        }
        try
        {
            var pilih = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Board background picture", FileTypes = FilePickerFileType.Png });
            if (pilih is null) return;
            using (var masuk = await pilih.OpenReadAsync())
            using (var keluar = File.Create(JalurLatar))
                await masuk.CopyToAsync(keluar);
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
