/*
 * Lets the user pick one entry from a list of labels paired with numbers, showing a caption, a
 * dial drawn on a GraphicsView and the chosen label. SetDomain supplies the lists and the starting
 * index. Dragging, tapping either half of the dial and the mouse wheel all go through PindahKe,
 * which clamps the index and raises ValueChanged only when the index changes. Perbarui turns the
 * index into a sweep fraction for KnobDrawable, which draws a 270-degree track, the filled part
 * and a pointer.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Controls;

/// <summary>Kenop pemilih nilai dari sebuah daftar: diseret, diketuk di sisi kanan/kirinya,
/// atau diputar dengan roda mouse untuk maju/mundur satu langkah. Judulnya Label di atas,
/// kenopnya digambar di GraphicsView, dan label nilai terpilih ada di bawah.</summary>
public sealed class Knob : ContentView
{
    private readonly Label labelJudul = new() { FontSize = 10, CharacterSpacing = 1, TextColor = Theme.Current.TextFaint,
        HorizontalTextAlignment = TextAlignment.Center };
    private readonly Label labelNilai = new() { FontSize = 15, FontAttributes = FontAttributes.Bold,
        TextColor = Theme.Current.TextPrimary, HorizontalTextAlignment = TextAlignment.Center };
    private readonly GraphicsView kanvas = new() { HeightRequest = 78, WidthRequest = 78,
        HorizontalOptions = LayoutOptions.Center };
    private readonly KnobDrawable gambarKenop = new();

    /// <summary>
    /// Drag distance needed for each one-entry step of the selection.
    /// </summary>
    private const double LangkahSeret = 22;
    private string[] label = Array.Empty<string>();
    private double[] angka = Array.Empty<double>();
    private int indeks;
    private double jarakSeret;
    /// <summary>
    /// Index when the drag began; drag offsets are applied to this index, not to the current one.
    /// </summary>
    private int indeksAwal;
    private EventHandler? nilaiBerubah;

    public Knob()
    {
        kanvas.Drawable = gambarKenop;
        PanGestureRecognizer seret = new();
        seret.PanUpdated += SaatDiseret;
        kanvas.GestureRecognizers.Add(seret);
        TapGestureRecognizer amat = new();
        amat.Tapped += SaatDiketuk;
        kanvas.GestureRecognizers.Add(amat);
        HandlerChanged += SaatHandlerBerubah;

        Content = new VerticalStackLayout
        {
            Spacing = 1,
            Padding = new Thickness(2, 3),
            Children = { labelJudul, kanvas, labelNilai },
        };
    }

    /// <summary>
    /// Raised only from PindahKe, that is, by drag, tap or wheel; SetDomain and RevertTo change the
    /// index without raising it.
    /// </summary>
    public event EventHandler ValueChanged
    {
        add => nilaiBerubah = (EventHandler?)Delegate.Combine(nilaiBerubah, value);
        remove => nilaiBerubah = (EventHandler?)Delegate.Remove(nilaiBerubah, value);
    }

    private void SambungkanRoda()
    {
        // Roda mouse diambil dari PointerWheelChanged milik tampilan Windows di bawahnya.
        if (Handler is not IElementHandler h || h.PlatformView is not Microsoft.UI.Xaml.UIElement view) return;
        // Removing the handler before adding it keeps a single subscription if the handler is
        // attached again to the same platform view.
        view.PointerWheelChanged -= SaatRodaBerputar;
        view.PointerWheelChanged += SaatRodaBerputar;
    }

    private void SaatRodaBerputar(object? sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (angka.Length == 0) return;
        if (sender is not Microsoft.UI.Xaml.UIElement view) return;
        // A positive delta (wheel forward) moves up one entry and a negative one moves down,
        // whatever the size of the delta.
        int arah = e.GetCurrentPoint(view).Properties.MouseWheelDelta;
        if (arah == 0) return;
        // Marks the wheel event handled so it is not passed on to parent elements such as a
        // scrolling container.
        e.Handled = true;
        PindahKe(indeks + (arah > 0 ? 1 : -1));
    }

    /// <summary>Mengganti daftar label dan nilainya; jumlah keduanya harus sama dan tak
    /// boleh kosong. Indeks awal dijepit ke dalam rentang daftar.</summary>
    public void SetDomain(string caption, string[] labels, double[] numbers, int startIndex)
    {
        if (labels is null || numbers is null) { throw new ArgumentNullException(nameof(labels)); }
        if (labels.Length != numbers.Length)
            throw new ArgumentException(
                "Label count (" + labels.Length + ") and value count (" + numbers.Length + ") must match.",
                nameof(numbers));
        if (labels.Length == 0) throw new ArgumentException("List must not be empty.", nameof(labels));
        labelJudul.Text = caption;
        label = labels;
        angka = numbers;
        // An out-of-range start is clamped, e.g. 9 with four labels becomes 3, and -2 becomes 0.
        indeks = startIndex < 0 ? 0 : startIndex >= labels.Length ? labels.Length - 1 : startIndex;
        Perbarui();
    }

    /// <summary>Nilai numerik pilihan sekarang, yang bisa berbeda dari teks labelnya.</summary>
    public double Value => angka.Length != 0 ? angka[indeks] : 0d;
    /// <summary>Indeks pilihan sekarang.</summary>
    public int SelectedIndex => indeks;
    /// <summary>Memilih indeks tanpa memicu ValueChanged.</summary>
    public void RevertTo(int newIndex)
    {
        if (angka.Length == 0) return;
        indeks = newIndex < 0 ? 0 : newIndex >= angka.Length ? angka.Length - 1 : newIndex;
        Perbarui();
    }

    private void SaatDiseret(object? sender, PanUpdatedEventArgs e)
    {
        if (angka.Length == 0) return;
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                jarakSeret = 0;
                indeksAwal = indeks;
                break;
            case GestureStatus.Running:
                // Diukur dari awal seretan; ke kanan atau ke atas menaikkan pilihan.
                jarakSeret = e.TotalX - e.TotalY;
                // The division truncates toward zero, so 70 moves 3 steps and anything under 22 in
                // either direction moves none.
                int geser = (int)(jarakSeret / LangkahSeret);
                PindahKe(indeksAwal + geser);
                break;
        }
    }

    private void SaatDiketuk(object? sender, TappedEventArgs e)
    {
        if (angka.Length == 0) return;
        // Ketukan di separuh kanan maju, di separuh kiri mundur.
        Microsoft.Maui.Graphics.Point? titik = e.GetPosition(kanvas);
        bool kanan = true;
        // When the tap has no position, or the canvas has no width yet, the tap counts as forward.
        if (titik.HasValue && kanvas.Width > 0) { kanan = titik.Value.X >= kanvas.Width / 2; }
        PindahKe(indeks + (kanan ? 1 : -1));
    }

    private void PindahKe(int tujuan)
    {
        // Clamping at both ends, followed by the equality check, means going past the first or
        // last entry raises no event.
        int baru = tujuan < 0 ? 0 : tujuan >= angka.Length ? angka.Length - 1 : tujuan;
        if (baru == indeks) return;
        indeks = baru;
        Perbarui();
        nilaiBerubah?.Invoke(this, EventArgs.Empty);
    }

    private void Perbarui()
    {
        if (label.Length == 0) return;
        labelNilai.Text = label[indeks];
        // The sweep is the index divided by the last index, e.g. index 2 of 5 labels gives 0.5; a
        // single label is drawn centred at 0.5.
        gambarKenop.sweepFraction = label.Length <= 1 ? 0.5f : (float)indeks / (float)(label.Length - 1);
        gambarKenop.TickCount = label.Length;
        kanvas.Invalidate();
    }

    private void SaatHandlerBerubah(object? sender, EventArgs e) => SambungkanRoda();

    private sealed class KnobDrawable : IDrawable
    {
        public float sweepFraction;
        public int TickCount = 1;

        /// <summary>Sudut awal busur (kiri bawah) dan lebar sapuannya searah jarum jam,
        /// dalam derajat.</summary>
        private const float SudutAwal = 225, Sapuan = 270;
        public void Draw(ICanvas canvas, RectF rect)
        {
            if (rect.Width < 8 || rect.Height < 8) { return; }
            float ge = Math.Min(rect.Width, rect.Height);
            float x = rect.Center.X, y = rect.Center.Y;
            // The track radius is 42% of the smaller side; the inner disc uses 72% of it and the
            // pointer 62%, so the pointer ends inside the disc.
            float jejari = ge * 0.42f;

            canvas.StrokeSize = 4;
            canvas.StrokeColor = Theme.Current.Control;
            GambarBusur(canvas, x, y, jejari, SudutAwal, Sapuan);
            canvas.StrokeColor = Theme.Current.Accent;
            // Draws the accent part over the background track from the same start, covering the
            // selected fraction of the 270 degrees.
            GambarBusur(canvas, x, y, jejari, SudutAwal, Sapuan * sweepFraction);

            canvas.FillColor = Theme.Current.Surface;
            canvas.FillCircle(x, y, jejari * 0.72f);
            canvas.StrokeSize = 1;
            canvas.StrokeColor = Theme.Current.SurfaceStroke;
            canvas.DrawCircle(x, y, jejari * 0.72f);

            // Pointer angle in math degrees, with y flipped by subtracting: fraction 0 points at
            // 225 (lower left), 0.5 at 90 (straight up), 1 at -45 (lower right).
            double sudut = (SudutAwal - Sapuan * sweepFraction) * Math.PI / 180;
            float kx = x + (float)(Math.Cos(sudut) * jejari * 0.62f);
            float ky = y - (float)(Math.Sin(sudut) * jejari * 0.62f);
            canvas.StrokeSize = 3.5f;
            canvas.StrokeColor = Theme.Current.Accent;
            canvas.DrawLine(x, y, kx, ky);
        }

        /// <summary>Busur dari 24 ruas garis lurus, mulai di sudut awal dan menyapu searah
        /// jarum jam.</summary>
        private static void GambarBusur(ICanvas canvas, float cx, float cy, float jejari, float awal, float sapuan)
        {
            // Near-zero sweeps are skipped, so the first entry shows no accent arc.
            if (sapuan <= 0.01f) { return; }
            float xLalu = 0, yLalu = 0;
            // Twenty-five points give 24 segments; each segment joins the previous point to the
            // current one.
            for (int langkah = 0; langkah <= 24; langkah++)
            {
                float t = langkah / 24f;
                double sudut = (awal - sapuan * t) * Math.PI / 180;
                float px = cx + (float)(Math.Cos(sudut) * jejari);
                float py = cy - (float)(Math.Sin(sudut) * jejari);
                if (langkah > 0) { canvas.DrawLine(xLalu, yLalu, px, py); }
                xLalu = px;
                yLalu = py;
            }
        }
    }
}
