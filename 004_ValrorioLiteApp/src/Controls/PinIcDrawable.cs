/*
 * Draws an IC package on a MAUI canvas: a rounded body, one filled pad per pin with an optional
 * label, selection and blink outlines, and a pin‑1 marker. Assigning a package resets the
 * selection, dim and blink arrays, stores the centre of the pin extent, records the diode range
 * and rebuilds the legend. WarnaUntuk reads category and status colours back from that legend, so
 * the package and ModeWarna setters must rebuild it. Every position goes through Proyeksi (mirror
 * and rotate about the stored centre) and then Layar (× Scale + Offset). Paskan and Fokus set
 * Scale and Offset from projected bounds, and PadDi hit‑tests with the same mapping.
 */
using Valrorio.Lite.App.Analysis;

namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Gambar kemasan IC dan pin-pinnya (dari <see cref="KemasanIc"/>): warna per kategori / dioda / status,
/// label pin, redup, kedip, cermin dan putar; paskan, fokus dan uji sentuh.
/// Layar = titik kemasan (sesudah cermin/putar di sekitar tengahnya) × Scale + Offset.
/// </summary>
public sealed class PinIcDrawable : IDrawable
{
    /// <summary>Warna lencana per kategori IC.</summary>
    public static readonly Dictionary<string, Color> WarnaIc = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Prosesor"] = Color.FromArgb("#5E5CE6"),
        ["PMIC"] = Color.FromArgb("#FF9F0A"),
        ["Charger"] = Color.FromArgb("#FF453A"),
        ["Audio"] = Color.FromArgb("#BF5AF2"),
        ["RF"] = Color.FromArgb("#0A84FF"),
        ["Memori"] = Color.FromArgb("#30D158"),
        ["Display"] = Color.FromArgb("#64D2FF"),
        ["Sensor"] = Color.FromArgb("#FFD60A"),
    };

    /// <summary>Warna pin per kategori pin.</summary>
    public static readonly Dictionary<string, Color> WarnaPin = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GND"] = Color.FromArgb("#6E7681"),
        ["Power"] = Color.FromArgb("#FF453A"),
        ["Daya"] = Color.FromArgb("#FF453A"),
        ["Clock"] = Color.FromArgb("#FFD60A"),
        ["I2C"] = Color.FromArgb("#30D158"),
        ["SPI"] = Color.FromArgb("#66D4CF"),
        ["GPIO"] = Color.FromArgb("#0A84FF"),
        ["USB"] = Color.FromArgb("#BF5AF2"),
        ["Audio"] = Color.FromArgb("#FF9F0A"),
        ["RF"] = Color.FromArgb("#64D2FF"),
        ["NC"] = Color.FromArgb("#3A3A3C"),
    };

    /// <summary>
    /// Used for an empty key, a key with no legend entry, and, in diode mode, a pin with no reading
    /// whose status is not "OL".
    /// </summary>
    public static readonly Color TanpaWarna = Color.FromArgb("#8E8E93");
    public static readonly Color WarnaOl = Color.FromArgb("#1C1C1E");

    /// <summary>Gradasi dioda: 0 = terendah (biru), 0.5 = hijau, 1 = tertinggi (merah).</summary>
    public static Color WarnaGradasi(double t)
    {
        // NaN becomes 0 (blue), and out‑of‑range values are clamped, so every input yields a
        // colour.
        t = double.IsNaN(t) ? 0 : Math.Clamp(t, 0, 1);
        // Two linear segments. For example, t = 0.75 takes the second segment with u = 0.5, giving
        // a colour halfway between green and red.
        var (a, b, u) = t < 0.5 ? (Color.FromArgb("#0A84FF"), Color.FromArgb("#30D158"), t * 2) : (Color.FromArgb("#30D158"), Color.FromArgb("#FF453A"), (t - 0.5) * 2);
        return new Color((float)(a.Red + (b.Red - a.Red) * u), (float)(a.Green + (b.Green - a.Green) * u), (float)(a.Blue + (b.Blue - a.Blue) * u));
    }

    /// <summary>
    /// Cycled in legend order for keys with no fixed colour. In status mode every non‑empty key
    /// takes its colour from here.
    /// </summary>
    static readonly Color[] PaletCadang =
    {
        Color.FromArgb("#5E5CE6"), Color.FromArgb("#FF9F0A"), Color.FromArgb("#30D158"), Color.FromArgb("#FF375F"),
        Color.FromArgb("#64D2FF"), Color.FromArgb("#AC8E68"), Color.FromArgb("#FFD60A"), Color.FromArgb("#BF5AF2"),
    };

    /// <summary>Satu butir legenda: warna, nilai ("(empty)" untuk nilai kosong) dan jumlah pin.</summary>
    public sealed record ButirLegenda(Color Warna, string Teks, int Jumlah);

    KemasanIc? kemasan;
    readonly List<ButirLegenda> legenda = new();
    WarnaPinIc modeWarna;
    /// <summary>
    /// Centre of the pads' bounding box in package units. It is the pivot for mirroring and
    /// rotation.
    /// </summary>
    double cx, cy;

    public KemasanIc? Kemasan
    {
        get => kemasan;
        set
        {
            kemasan = value;
            // Selection, dim and blink are per pin index, so they are cleared because they would
            // point at the old pins.
            Terpilih = -1;
            Redupkan = null;
            Kedip = null;
            var pins = value?.Pins ?? Array.Empty<PinIc>();
            // Midpoint between the outermost pad edges. For pins at X = 0 and X = 10, each with W
            // = 1, this is (−0.5 + 10.5) / 2 = 5.
            cx = pins.Length == 0 ? 0 : (pins.Min(p => p.X - p.W / 2) + pins.Max(p => p.X + p.W / 2)) / 2;
            cy = pins.Length == 0 ? 0 : (pins.Min(p => p.Y - p.H / 2) + pins.Max(p => p.Y + p.H / 2)) / 2;
            var dioda = pins.Where(p => p.Dioda.HasValue).Select(p => p.Dioda!.Value).ToList();
            // Stays NaN when no pin has a reading. WarnaUntuk never uses the range in that case,
            // because such pins return before it is read.
            DiodaBawah = dioda.Count > 0 ? dioda.Min() : double.NaN;
            DiodaAtas = dioda.Count > 0 ? dioda.Max() : double.NaN;
            SusunLegenda();
        }
    }

    public WarnaPinIc ModeWarna
    {
        get => modeWarna;
        // The legend must be rebuilt because pin colours are looked up from it.
        set { modeWarna = value; SusunLegenda(); }
    }

    public TeksPinIc ModeTeks { get; set; }
    public bool Cermin { get; set; }
    /// <summary>Putaran seperempat (0..3, searah jarum jam).</summary>
    public int Putaran { get; set; }
    /// <summary>Indeks pin terpilih; -1 = tidak ada.</summary>
    public int Terpilih { get; set; } = -1;
    /// <summary>Per indeks pin: true = digambar redup. Null = semua normal.</summary>
    public bool[]? Redupkan { get; set; }
    /// <summary>Per indeks pin: true = ikut berkedip.</summary>
    public bool[]? Kedip { get; set; }
    /// <summary>
    /// Blink phase. The yellow outline is drawn only while this is true, so toggling it between
    /// redraws makes the marked pins flash.
    /// </summary>
    public bool KedipNyala { get; set; }
    public float Scale { get; set; } = 1f;
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    /// <summary>Dioda terendah/tertinggi di kemasan ini; NaN bila tak ada nilai.</summary>
    public double DiodaBawah { get; private set; } = double.NaN;
    public double DiodaAtas { get; private set; } = double.NaN;
    /// <summary>Legenda kategori (atau status) beserta jumlahnya; kosong untuk mode dioda.</summary>
    public IReadOnlyList<ButirLegenda> Legenda => legenda;

    void SusunLegenda()
    {
        legenda.Clear();
        if (kemasan == null || modeWarna == WarnaPinIc.Dioda) return;
        int n = 0;
        // Groups come out in order of first appearance. The sort is stable, so equal counts keep
        // that order and palette colours stay the same for the same package.
        foreach (var g in kemasan.Pins.GroupBy(p => modeWarna == WarnaPinIc.Status ? p.Status : p.Kategori).OrderByDescending(g => g.Count()))
        {
            // A fixed colour is used only in category mode when WarnaPin knows the key. Otherwise
            // the next palette colour is taken, and n advances only then.
            var warna = g.Key.Length == 0 ? TanpaWarna
                : modeWarna == WarnaPinIc.Kategori && WarnaPin.TryGetValue(g.Key, out var w) ? w
                : PaletCadang[n++ % PaletCadang.Length];
            legenda.Add(new ButirLegenda(warna, g.Key.Length == 0 ? "(empty)" : g.Key, g.Count()));
        }
    }

    Color WarnaUntuk(PinIc pin)
    {
        if (modeWarna == WarnaPinIc.Dioda)
        {
            if (!pin.Dioda.HasValue) return pin.Status == "OL" ? WarnaOl : TanpaWarna;
            double rentang = DiodaAtas - DiodaBawah;
            // Normalises against the package's range. With a range of 0.3 to 0.7, a reading of 0.5
            // gives t = 0.5 (green). If every reading is equal, the range is 0 and all pins get
            // 0.5.
            return WarnaGradasi(rentang > 0 ? (pin.Dioda.Value - DiodaBawah) / rentang : 0.5);
        }
        string kunci = modeWarna == WarnaPinIc.Status ? pin.Status : pin.Kategori;
        string teks = kunci.Length == 0 ? "(empty)" : kunci;
        // Matches on the displayed legend text, which is why an empty key is looked up as
        // "(empty)".
        foreach (var b in legenda) if (b.Teks == teks) return b.Warna;
        return TanpaWarna;
    }

    (double X, double Y) Proyeksi(double x, double y)
    {
        double dx = x - cx, dy = y - cy;
        if (Cermin) dx = -dx;
        // The mirror is applied before rotation. Each step maps (dx, dy) to (−dy, dx), so (1, 0)
        // becomes (0, 1), which is clockwise with y pointing down. The double modulo turns −1 into
        // 3.
        for (int i = ((Putaran % 4) + 4) % 4; i > 0; i--) (dx, dy) = (-dy, dx);
        return (dx, dy);
    }

    PointF Layar(double x, double y)
    {
        var (vx, vy) = Proyeksi(x, y);
        // The package centre lands at (OffsetX, OffsetY).
        return new PointF((float)(vx * Scale + OffsetX), (float)(vy * Scale + OffsetY));
    }

    /// <summary>Batas (sesudah cermin/putar) pin terpilih, atau semua pin bila <paramref name="indeks"/> null.</summary>
    RectF? Batas(IEnumerable<int>? indeks)
    {
        if (kemasan == null || kemasan.Pins.Length == 0) return null;
        // Out‑of‑range indices are dropped silently. If none remain, the method returns null.
        var pins = indeks == null ? kemasan.Pins : indeks.Where(i => i >= 0 && i < kemasan.Pins.Length).Select(i => kemasan.Pins[i]).ToArray();
        if (pins.Length == 0) return null;
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        // Mirroring and quarter turns keep rectangles axis‑aligned, so projecting two opposite
        // corners of each pad is enough.
        foreach (var p in pins)
            foreach (var (x, y) in new[] { (p.X - p.W / 2, p.Y - p.H / 2), (p.X + p.W / 2, p.Y + p.H / 2) })
            {
                var (vx, vy) = Proyeksi(x, y);
                x0 = Math.Min(x0, vx); x1 = Math.Max(x1, vx);
                y0 = Math.Min(y0, vy); y1 = Math.Max(y1, vy);
            }
        // The rectangle is in projected, unscaled units around the origin, not in screen pixels.
        return new RectF((float)x0, (float)y0, (float)(x1 - x0), (float)(y1 - y0));
    }

    /// <summary>Skala yang memuat seluruh kemasan di kanvas w × h (tepi 24); 1 tanpa kemasan.</summary>
    public float SkalaPas(float w, float h)
    {
        if (Batas(null) is not { } b || w <= 0 || h <= 0) return 1f;
        // Subtracts 24 px of margin per side, and the smaller ratio makes the longer side fit. For
        // a 448×248 canvas and 40×10 bounds, the ratios are 400/40 = 10 and 200/10 = 20, so the
        // result is 10. The 1e‑3 floor avoids dividing by zero for zero‑size bounds.
        return Math.Min((w - 48) / Math.Max(b.Width, 1e-3f), (h - 48) / Math.Max(b.Height, 1e-3f));
    }

    /// <summary>Seluruh kemasan di tengah kanvas.</summary>
    public void Paskan(float w, float h)
    {
        if (Batas(null) is not { } b) return;
        // SkalaPas goes negative on a canvas narrower than 48 px, so the scale is floored.
        Scale = Math.Max(SkalaPas(w, h), 1e-3f);
        // Places the centre of the bounds at the middle of the canvas.
        OffsetX = w / 2 - b.Center.X * Scale;
        OffsetY = h / 2 - b.Center.Y * Scale;
    }

    /// <summary>Perbesar ke pin-pin <paramref name="indeks"/> (paling besar 8× skala pas).</summary>
    public void Fokus(IEnumerable<int> indeks, float w, float h)
    {
        if (Batas(indeks) is not { } b || w <= 0 || h <= 0) return;
        float pas = SkalaPas(w, h);
        // Aims to make the selection fill half the canvas on each axis, clamped between the fit
        // scale and 8× that. With a fit scale of 10, 2×2 bounds and a 448×248 canvas, the target
        // is min(112, 62) = 62, which stays within [10, 80].
        Scale = Math.Clamp(Math.Min(w * 0.5f / Math.Max(b.Width, 1e-3f), h * 0.5f / Math.Max(b.Height, 1e-3f)), pas, pas * 8);
        OffsetX = w / 2 - b.Center.X * Scale;
        OffsetY = h / 2 - b.Center.Y * Scale;
    }

    /// <summary>Indeks pin di titik layar (x, y); pin terdekat dalam 6 px di luar padnya, -1 bila tidak ada.</summary>
    public int PadDi(float x, float y)
    {
        if (kemasan == null) return -1;
        int terbaik = -1;
        double jarak = double.MaxValue;
        for (int i = 0; i < kemasan.Pins.Length; i++)
        {
            var p = kemasan.Pins[i];
            var l = Layar(p.X, p.Y);
            double d = Math.Sqrt((l.X - x) * (l.X - x) + (l.Y - y) * (l.Y - y));
            // The hit area is a circle around the pad centre, with radius half the longer pad side
            // plus 6 px. Because it is round, rotation does not affect it. When hit areas overlap,
            // the closest centre wins.
            if (d <= Math.Max(p.W, p.H) * Scale / 2 + 6 && d < jarak) { jarak = d; terbaik = i; }
        }
        return terbaik;
    }

    /// <summary>
    /// Paints the body first, then pins in index order (later pins over earlier ones), then the
    /// pin‑1 marker on top.
    /// </summary>
    public void Draw(ICanvas canvas, RectF area)
    {
        if (kemasan == null || kemasan.Pins.Length == 0) return;
        if (Batas(null) is { } b)
        {
            // Badan kemasan sedikit lebih besar dari sebaran pinnya.
            float tepi = 0.3f * Scale;
            canvas.FillColor = Color.FromArgb("#22262B");
            // The body extends 0.3 package units beyond the pads on every side.
            canvas.FillRoundedRectangle(b.X * Scale + OffsetX - tepi, b.Y * Scale + OffsetY - tepi, b.Width * Scale + 2 * tepi, b.Height * Scale + 2 * tepi, 6);
        }
        // Falls back to the first pin when no pin's number equals Pin1.
        var pin1 = kemasan.Pins.FirstOrDefault(p => p.Pin == kemasan.Pin1) ?? kemasan.Pins[0];
        for (int i = 0; i < kemasan.Pins.Length; i++)
        {
            var p = kemasan.Pins[i];
            var l = Layar(p.X, p.Y);
            bool putar = Putaran % 2 == 1;
            // Odd quarter turns swap width and height. A 2 px minimum keeps tiny pads visible.
            float w = (float)Math.Max((putar ? p.H : p.W) * Scale, 2), h = (float)Math.Max((putar ? p.W : p.H) * Scale, 2);
            // Dim and blink arrays shorter than the pin list leave the remaining pins normal.
            bool redup = Redupkan != null && i < Redupkan.Length && Redupkan[i];
            canvas.FillColor = WarnaUntuk(p).WithAlpha(redup ? 0.2f : 1f);
            if (kemasan.Bulat) canvas.FillEllipse(l.X - w / 2, l.Y - h / 2, w, h);
            else canvas.FillRectangle(l.X - w / 2, l.Y - h / 2, w, h);
            bool kedip = KedipNyala && Kedip != null && i < Kedip.Length && Kedip[i];
            if (i == Terpilih || kedip)
            {
                // When a pin is both selected and blinking, the white selection outline takes
                // precedence.
                canvas.StrokeColor = i == Terpilih ? Colors.White : Color.FromArgb("#FFD60A");
                canvas.StrokeSize = 2;
                canvas.DrawRectangle(l.X - w / 2 - 2, l.Y - h / 2 - 2, w + 4, h + 4);
            }
            string teks = ModeTeks switch
            {
                TeksPinIc.Nama => p.Nama,
                TeksPinIc.Nomor => p.Pin,
                TeksPinIc.Dioda => p.Dioda?.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) ?? (p.Status == "OL" ? "OL" : ""),
                _ => "",
            };
            // Label hanya bila padnya cukup besar untuk dibaca.
            if (teks.Length > 0 && w >= 18 && h >= 10)
            {
                // Font size is 40% of the pad height, kept between 7 and 14.
                canvas.FontSize = Math.Clamp(h * 0.4f, 7, 14);
                canvas.FontColor = redup ? Colors.Gray : Colors.White;
                canvas.DrawString(teks, l.X - w / 2, l.Y - h / 2, w, h, HorizontalAlignment.Center, VerticalAlignment.Center);
            }
        }
        // Penanda pin 1.
        var t1 = Layar(pin1.X, pin1.Y);
        canvas.FillColor = Colors.White;
        // A radius‑3 dot placed 5 px up and to the left of pin 1's pad corner. The offset uses the
        // unswapped W and H.
        canvas.FillCircle(t1.X - (float)(pin1.W * Scale / 2) - 5, t1.Y - (float)(pin1.H * Scale / 2) - 5, 3);
    }
}
