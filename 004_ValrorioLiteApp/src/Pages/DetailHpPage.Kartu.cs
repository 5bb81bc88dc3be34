/*
 * Lets the user drag the floating card (bannerBorder) inside detailGrid, either with a MAUI pan
 * gesture or with WinUI pointer events. Both paths call PindahKartu, which keeps the card inside
 * the grid. Pointer drags run press, then moves, then release or cancel, sharing the start
 * translation, press point and kartuDiseret flag. Download progress is marshalled to the main
 * thread and shown on whichever progress displays are visible. Small handler classes each carry
 * the page plus one value, so tap and wheel events reach the right page method.
 */
using Valrorio.App.Konten;
using Valrorio.Lite.App.Analysis;

namespace Valrorio.Lite.App.Pages;

/// <summary>Kartu alat ukur yang bisa diseret, kabar unduhan, dan penangan ketukan halaman.</summary>
public sealed partial class DetailHpPage
{
    // Posisi kartu saat seret dimulai, dan titik penunjuk awalnya (seret penunjuk WinUI).
    private double kartuAwalX, kartuAwalY, kartuTitikX, kartuTitikY;
    /// <summary>
    /// Set only by OnPointerPressed; pointer moves do nothing while it is false.
    /// </summary>
    private bool kartuDiseret;

    /// <summary>Ketuk chip perangkat: buka form alat di shell.</summary>
    private void SiklusParitBebanKetuk(object? sender, TappedEventArgs e)
    {
        (Shell.Current as AppShell)?.MintaBukaFormAlat();
    }

    /// <summary>Seret kepala kartu (gestur geser MAUI): kartu ikut bergeser.</summary>
    private void KartuSeret(object? sender, PanUpdatedEventArgs e)
    {
        // TotalX and TotalY are cumulative since Started, so they are added to the translation
        // saved at the start, not to the current one.
        if (bannerBorder == null) return;
        if (e.StatusType == GestureStatus.Started)
        {
            kartuAwalX = bannerBorder.TranslationX;
            kartuAwalY = bannerBorder.TranslationY;
        }
        else if (e.StatusType == GestureStatus.Running)
        {
            PindahKartu(kartuAwalX + e.TotalX, kartuAwalY + e.TotalY);
        }
    }

    /// <summary>Letakkan kartu, dijepit agar tetap di dalam halaman.</summary>
    private void PindahKartu(double x, double y)
    {
        if (bannerBorder == null) return;
        // maksX and maksY are the free room left beside the card. For example, with a grid 800
        // wide and a card 300 wide, x is kept within 0..500, so a request of 650 gives 500. If the
        // card is wider than the grid, only the 0 floor applies.
        double maksX = detailGrid.Width - bannerBorder.Width;
        double maksY = detailGrid.Height - bannerBorder.Height;
        bannerBorder.TranslationX = maksX > 0 ? Math.Clamp(x, 0, maksX) : Math.Max(0, x);
        bannerBorder.TranslationY = maksY > 0 ? Math.Clamp(y, 0, maksY) : Math.Max(0, y);
    }

    /// <summary>
    /// Press and move positions are both measured against the grid's native view, so their
    /// difference is a true offset.
    /// </summary>
    private Microsoft.UI.Xaml.UIElement? AkarNatif => detailGrid.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;

    private void OnPointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Only a left-button press starts a drag.
        if (bannerBorder == null || !e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;
        var titik = e.GetCurrentPoint(AkarNatif).Position;
        kartuDiseret = true;
        kartuTitikX = titik.X;
        kartuTitikY = titik.Y;
        kartuAwalX = bannerBorder.TranslationX;
        kartuAwalY = bannerBorder.TranslationY;
        (sender as Microsoft.UI.Xaml.UIElement)?.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!kartuDiseret) return;
        var titik = e.GetCurrentPoint(AkarNatif).Position;
        // The offset since the press is added to the start translation. For example, a start of
        // 100,50 with a press at 400,300 and a move to 430,280 requests 130,30.
        PindahKartu(kartuAwalX + titik.X - kartuTitikX, kartuAwalY + titik.Y - kartuTitikY);
        e.Handled = true;
    }

    private void OnPointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!kartuDiseret) return;
        kartuDiseret = false;
        (sender as Microsoft.UI.Xaml.UIElement)?.ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void OnPointerCanceled(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // A cancel only ends the drag; the card stays where the last move put it.
        kartuDiseret = false;
    }

    /// <summary>Kabar unduhan paket (0..1 dan pesan) ke bilah sibuk dan overlay skema.</summary>
    private void OnProgressChanged(double bagian, string pesan)
    {
        // The callback may arrive off the UI thread, so every control update is posted to the main
        // thread.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            double p = Math.Clamp(bagian, 0, 1);
            if (busyBar.IsVisible)
            {
                // For example, a download fraction of 0.5 fills the busy bar to 0.375.
                busyBar.Progress = p * 0.75;   // 0.75 = tahap menyusun halaman
                if (!string.IsNullOrEmpty(pesan)) hintLabel.Text = Bahasa.Translate(pesan);
            }
            if (loadingOverlay != null && loadingOverlay.IsVisible)
            {
                // The overlay bar shows the full fraction, unlike the busy bar.
                if (loadingBar != null) loadingBar.Progress = p;
                if (progressLabel != null && !string.IsNullOrEmpty(pesan)) progressLabel.Text = Bahasa.Translate(pesan);
            }
        });
    }

    /// <summary>Ambil paket papan merek/tipe dari layanan konten tanpa memasangnya sebagai papan aktif.</summary>
    private async Task<PaketPapan> LoadRemotePackageAsync(string merek, string tipe)
    {
        // Returns null when no content service is set. ConfigureAwait(true) resumes on the
        // captured context, so the caller continues on the UI thread.
        LayananKonten layanan = SumberKonten.Layanan;
        if (layanan == null) return null;
        return await layanan.AmbilPaketLepasAsync(merek, tipe, CancellationToken.None, OnProgressChanged)
            .ConfigureAwait(true);
    }

    /// <summary>Susun indeks SoC untuk katalog <see cref="catalog"/> di latar belakang.</summary>
    private sealed class SocIndexJob
    {
        public object catalog;

        internal void Run()
        {
            IndeksSoc.Susun(catalog, SumberKonten.TeksDaftarSoc(), KatalogPapan.JalurPapan());
        }
    }

    /// <summary>Tab papan: ketuk tab mengaktifkannya, ketuk ✕ menutupnya.</summary>
    private sealed class ItemTapHandler
    {
        /// <summary>
        /// Each tab gets its own instance, so its two handlers act on that tab's entry.
        /// </summary>
        public DetailHpPage page;
        public BoardEntry state;

        internal void OnSelected(object sender, TappedEventArgs e) => page.ActivateTab(state);

        internal void OnDeselected(object sender, TappedEventArgs e) => page.CloseTab(state);
    }

    /// <summary>Tab tampilan (diagram / boardview / skema).</summary>
    private sealed class IndexTapHandler
    {
        public DetailHpPage page;
        public int index;

        internal void OnTapped(object sender, TappedEventArgs e) => page.SetViewMode(index);
    }

    /// <summary>Chip berkas skema: muat dan tampilkan skemanya.</summary>
    private sealed class SchematicChipTapHandler
    {
        public DetailHpPage page;
        public NetEntry entry;

        /// <summary>
        /// The task is discarded, so the tap returns at once while the schematic loads.
        /// </summary>
        internal void OnTapped(object sender, TappedEventArgs e) => _ = page.LoadSchematicChipAsync(entry);
    }

    /// <summary>Roda mouse di atas papan: zoom di titik kursor, satu takik (120) = ×ScaleFactor.</summary>
    private sealed class WheelHandlerContext
    {
        public DetailHpPage page;
        public Microsoft.UI.Xaml.UIElement element;

        internal void OnWheel(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            var titik = e.GetCurrentPoint(element);
            int takik = titik.Properties.MouseWheelDelta;
            // A zero delta, or no board loaded, leaves the event unhandled and the zoom unchanged.
            if (takik == 0 || page.boardData == null) return;
            // For example, a delta of 120 multiplies the scale by ScaleFactor, and -240 multiplies
            // it by ScaleFactor to the power -2. The zoom is centred at the cursor, measured in
            // the element's coordinates.
            double faktor = Math.Pow(ScaleFactor, takik / 120d);
            page.ZoomAt((float)titik.Position.X, (float)titik.Position.Y, page.boardDrawable.Scale * (float)faktor);
            e.Handled = true;
        }
    }

    private sealed class MenuClickHandlers
    {
        /// <summary>
        /// The handler holds no state, so one shared instance serves every subscriber.
        /// </summary>
        public static readonly MenuClickHandlers Instance = new();

        internal void OnBackTapped(object? sender, EventArgs e) => AppShell.KembaliKePilihan();
    }
}
