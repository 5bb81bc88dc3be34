/*
 * Draws a circuit board onto a MAUI canvas and maps between board and screen coordinates for
 * touch. Every point goes through Proyeksi, which mirrors, quarter-turns, yaws and pitches it
 * around the board centre (cx, cy). Layar then scales the result by Scale and adds the offset, and
 * ScreenToWorld undoes the same steps in reverse order. Setting Board clears all selection, flag
 * and highlight state, so assign the board before choosing nets or flags. The selected nets and
 * their parallel per-net lists share indices. PilihNet drops those lists, so the Patok methods
 * must be called again after each selection change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IImage = Microsoft.Maui.Graphics.IImage;

namespace Valrorio.Lite.App.BoardViewer;

/// <summary>
/// Gambar papan (<see cref="BoardData"/>) untuk GraphicsView: 2D dan 3D semu, uji sentuh, muat/zoom/geser,
/// sorot net (warna, solo, seri, sumber + animasi aliran), kedip, bendera, pil IC, kartu kaki, x-ray, cermin, putar.
/// Layar = titik papan (sesudah cermin/putar/yaw/pitch di sekitar tengah papan) × Scale + Offset.
/// </summary>
public sealed class BoardDrawable : IDrawable
{
    /// <summary>Warna net terpilih, berurutan menurut nomor warna.</summary>
    static readonly Color[] PaletNet =
    {
        Color.FromArgb("#FF3B30"), Color.FromArgb("#0A84FF"), Color.FromArgb("#30D158"), Color.FromArgb("#FF9F0A"),
        Color.FromArgb("#BF5AF2"), Color.FromArgb("#64D2FF"), Color.FromArgb("#FFD60A"), Color.FromArgb("#FF375F"),
        Color.FromArgb("#AC8E68"), Color.FromArgb("#5E5CE6"), Color.FromArgb("#66D4CF"), Color.FromArgb("#E5E5EA"),
    };

    /// <summary>Warna net ke-<paramref name="nomor"/>; berputar bila nomor melewati palet.</summary>
    public static Color WarnaNet(int nomor) => PaletNet[((nomor % PaletNet.Length) + PaletNet.Length) % PaletNet.Length];

    /// <summary>Golongan komponen dari awalan refdes: 1 kapasitor, 2 resistor/dioda, 3 induktor, 4 filter, 5 IC, 6 konektor, 0 lain.</summary>
    public static int ClassifyComponent(string nama)
    {
        // A null name is treated as empty, which falls through to class 0.
        nama ??= "";
        // Only the leading letters form the prefix. "RC12" gives "RC" (class 2) and "U3A" gives
        // "U" (class 5), while a name that starts with a digit gives an empty prefix and class 0.
        int n = 0;
        while (n < nama.Length && char.IsLetter(nama[n])) n++;
        return nama.Substring(0, n).ToUpperInvariant() switch
        {
            "C" => 1,
            "R" or "RD" or "RC" or "D" or "DZ" => 2,
            "L" or "Y" => 3,
            "FL" or "FD" => 4,
            "U" => 5,
            "J" or "CN" => 6,
            _ => 0,
        };
    }

    /// <summary>Bendera di atas satu komponen: jenis, label, sandi dan baris tambahan (judul, isi).</summary>
    public sealed record BenderaKomponen(ComponentInfo Komponen, string Jenis, string Label, string Sandi, List<(string, string)> Tambahan);

    BoardData? board;
    /// <summary>
    /// The board centre in board units is the fixed pivot for mirror, rotation and 3D projection.
    /// medianPad is the median of each pad's larger side.
    /// </summary>
    double cx, cy, medianPad;
    /// <summary>
    /// Index i here lines up with index i in nomorWarna, dalamSeri and padSumber.
    /// </summary>
    List<NetInfo> netTerpilih = new();
    /// <summary>
    /// Optional colour number per selected net. When this is null or shorter than the net list, the
    /// net's own index is used as its colour number.
    /// </summary>
    IReadOnlyList<int>? nomorWarna;
    /// <summary>
    /// A value above 0 for a net draws that net's lines thinner and fainter.
    /// </summary>
    IReadOnlyList<int>? dalamSeri;
    /// <summary>
    /// Source pad per net, or null when unknown. A null entry makes lines fan out from the net's
    /// first pad and turns off the flow dots for that net.
    /// </summary>
    IReadOnlyList<Pad?>? padSumber;
    /// <summary>
    /// Drawn only in 3D, with TampilSemuaBendera on and no spin running; benderaJalur below is
    /// drawn on every frame.
    /// </summary>
    readonly List<BenderaKomponen> benderaSemua = new();
    readonly List<BenderaKomponen> benderaJalur = new();
    (ComponentInfo Komp, string Label, string Sub)? pilIc;
    /// <summary>
    /// Drawn in the bottom-left corner when it is not empty.
    /// </summary>
    string keterangan = "";
    IImage? latar;

    public BoardData? Board
    {
        get => board;
        set
        {
            board = value;
            // Selections, highlights, flags and net colouring all refer to pads and components of
            // the previous board, so every one of them is reset here.
            SelectedPad = null; SelectedComponent = null; SelectedNet = null;
            KartuTerpaku = null; KomponenSorot = null; PosisiKursor = null; PadKedip = null; KomponenKedip = null;
            netTerpilih = new(); nomorWarna = null; dalamSeri = null; padSumber = null; NetSolo = -1;
            Bendera = null; benderaSemua.Clear(); benderaJalur.Clear(); pilIc = null;
            cx = value == null ? 0 : (value.MinX + value.MaxX) / 2;
            cy = value == null ? 0 : (value.MinY + value.MaxY) / 2;
            // Pads with zero or negative size are ignored. With sorted sizes 0.5, 1.2, 1.6 and
            // 2.0, Count / 2 = 2 picks 1.6, the upper middle for an even count. No board, or no
            // pad with a size, gives 0.
            var ukuran = value?.Pads.Select(p => Math.Max(p.Width, p.Height)).Where(u => u > 0).OrderBy(u => u).ToList();
            medianPad = ukuran is { Count: > 0 } ? ukuran[ukuran.Count / 2] : 0;
        }
    }

    public float Scale { get; set; } = 1f;
    public float OffsetX { get; set; }
    public float OffsetY { get; set; }
    /// <summary>Putaran (radian) di sekitar sumbu tegak papan.</summary>
    public double Yaw3D { get; set; }
    /// <summary>Kemiringan (radian) ke arah penonton.</summary>
    public double Pitch3D { get; set; }
    /// <summary>
    /// Any non-zero yaw or pitch switches on 3D mode. In that mode pads are drawn as ellipses, the
    /// photo is hidden, and bodies and the all-flags layer may be drawn.
    /// </summary>
    public bool Proyeksi3DAktif => Yaw3D != 0 || Pitch3D != 0;
    /// <summary>Laju putar (derajat/detik) yang dijalankan pemakai; selama berputar label dan kartu dilewati.</summary>
    public double LajuPutar { get; set; }
    /// <summary>Putaran seperempat (0..3, searah jarum jam).</summary>
    public int Putaran { get; set; }
    public bool Mirror { get; set; }
    /// <summary>0 = badan komponen pekat; makin besar makin tembus.</summary>
    public double Xray { get; set; }
    public bool ShowKomponen { get; set; }
    public bool ShowLabels { get; set; }
    public bool ShowNetLines { get; set; }
    /// <summary>Hanya konektor yang digambar dan bisa disentuh.</summary>
    public bool HanyaKonektor { get; set; }
    /// <summary>Warna ala penampil multilayer (latar gelap, kaki amber, GND perak).</summary>
    public bool GayaMultilayer { get; set; }
    /// <summary>Net terpilih diberi warna masing-masing; false = semuanya satu warna.</summary>
    public bool SorotWarnaNet { get; set; } = true;

    public Pad? SelectedPad { get; set; }
    public ComponentInfo? SelectedComponent { get; set; }
    public NetInfo? SelectedNet { get; set; }
    public IReadOnlyList<NetInfo> NetTerpilih => netTerpilih;
    /// <summary>Indeks di <see cref="NetTerpilih"/> yang ditonjolkan sendiri; -1 = tidak ada.</summary>
    public int NetSolo { get; set; } = -1;

    /// <summary>
    /// The pinned card is drawn only while no spin is running.
    /// </summary>
    public Pad? KartuTerpaku { get; set; }
    public bool TampilSemuaKartu { get; set; }
    public ComponentInfo? KomponenSorot { get; set; }
    public PointF? PosisiKursor { get; set; }
    public IReadOnlyList<Pad>? PadKedip { get; set; }
    public ComponentInfo? KomponenKedip { get; set; }
    /// <summary>
    /// Blink rings and boxes are drawn only while this is true, so the caller toggles it to make
    /// them flash.
    /// </summary>
    public bool KedipNyala { get; set; }

    /// <summary>
    /// Set only through PasangBendera and CabutBendera.
    /// </summary>
    public BenderaKomponen? Bendera { get; private set; }
    /// <summary>Semua bendera tampil (hanya di 3D).</summary>
    public bool TampilSemuaBendera { get; set; }

    /// <summary>Ada net terpilih yang kaki sumbernya diketahui — aliran bisa dianimasikan.</summary>
    public bool AdaAliran => padSumber != null && padSumber.Take(netTerpilih.Count).Any(p => p != null);
    /// <summary>
    /// When true, Draw runs the net-line pass even with ShowNetLines off. It then draws only moving
    /// dots, and only for nets whose source pad is known.
    /// </summary>
    public bool AliranNyala { get; set; }
    /// <summary>Fase aliran 0..1 dari sumber ke beban.</summary>
    public float FaseAliran { get; set; }

    /// <summary>Dipanggil bila gambar perlu diulang dari luar siklus gambar (latar, keterangan).</summary>
    public Action? MintaGambarUlang { get; set; }

    public string Keterangan
    {
        get => keterangan;
        // A null value is stored as an empty string so Draw can test its length.
        set { keterangan = value ?? ""; MintaGambarUlang?.Invoke(); }
    }

    /// <summary>Foto papan di bawah kaki-kaki, direntang selebar batas papan.</summary>
    public IImage? LatarGambar
    {
        get => latar;
        set { latar = value; MintaGambarUlang?.Invoke(); }
    }

    /// <summary>Median ukuran kaki (mm) di papan ini; 0 tanpa papan.</summary>
    public double MedianPadMm => medianPad;

    /// <summary>
    /// Extent of the board's corner box after projection, so a quarter turn swaps width and height
    /// and pitch shortens the height by cos(pitch).
    /// </summary>
    public double LebarPutar => Batas().Lebar;
    public double TinggiPutar => Batas().Tinggi;

    #region Pilihan net dan bendera

    public void PilihNet(IEnumerable<NetInfo> nets)
    {
        // Nulls and duplicates are removed, with Distinct using NetInfo's equality. The per-net
        // colour, series and source lists are cleared because they were indexed to the old order,
        // and solo is reset.
        netTerpilih = nets == null ? new() : nets.Where(n => n != null).Distinct().ToList();
        nomorWarna = null;
        dalamSeri = null;
        padSumber = null;
        NetSolo = -1;
    }

    /// <summary>Tambah net bila belum terpilih, lepas bila sudah.</summary>
    public void JungkitNet(NetInfo net)
    {
        if (net == null) return;
        // Remove returns false when the net was absent, and the net is then appended at the end.
        // Removing a net shifts later nets down one index, and either way PilihNet clears the
        // per-net lists.
        var baru = new List<NetInfo>(netTerpilih);
        if (!baru.Remove(net)) baru.Add(net);
        PilihNet(baru);
    }

    public void PatokNomorWarna(IReadOnlyList<int>? nomor) => nomorWarna = nomor;
    public void PatokDalamSeri(IReadOnlyList<int>? dalam) => dalamSeri = dalam;
    /// <summary>
    /// ToList takes a snapshot, so later index lookups in SumberNet read fixed positions.
    /// </summary>
    public void PatokPadSumber(IEnumerable<Pad?>? sumber) => padSumber = sumber?.ToList();

    /// <summary>
    /// Only one single flag is kept. A null component clears it, and null strings or lists become
    /// empty.
    /// </summary>
    public void PasangBendera(ComponentInfo komp, string jenis, string label, string sandi, List<(string, string)> tambahan) =>
        Bendera = komp == null ? null : new BenderaKomponen(komp, jenis ?? "", label ?? "", sandi ?? "", tambahan ?? new());

    public void CabutBendera() => Bendera = null;

    public void TambahBenderaSemua(ComponentInfo komp, string jenis, string label, string sandi, List<(string, string)> tambahan)
    {
        // A null component is ignored without error.
        if (komp != null) benderaSemua.Add(new BenderaKomponen(komp, jenis ?? "", label ?? "", sandi ?? "", tambahan ?? new()));
    }

    public void KosongkanBenderaSemua() => benderaSemua.Clear();

    /// <summary>Bendera sumber jalur: label di atas komponen, net di baris kedua.</summary>
    public void TambahBenderaJalur(ComponentInfo komp, string label, string net)
    {
        // The type is fixed to "SUMBER", and the net name goes into the code slot, so
        // GambarBendera prints it on the second line.
        if (komp != null) benderaJalur.Add(new BenderaKomponen(komp, "SUMBER", label ?? "", net ?? "", new()));
    }

    public void KosongkanBenderaJalur() => benderaJalur.Clear();

    /// <summary>
    /// A null component clears the pill instead of storing it.
    /// </summary>
    public void PasangPilIc(ComponentInfo komp, string label, string sub) => pilIc = komp == null ? null : (komp, label ?? "", sub ?? "");
    public void CabutPilIc() => pilIc = null;

    #endregion

    #region Proyeksi

    /// <summary>
    /// Returns to the flat 2D view; Putaran and Mirror are left as they are.
    /// </summary>
    public void Reset3D()
    {
        Yaw3D = 0;
        Pitch3D = 0;
        LajuPutar = 0;
    }

    /// <summary>Titik papan ke titik pandang (satuan papan), belum diskala.</summary>
    (double X, double Y) Proyeksi(double x, double y, double z = 0)
    {
        double dx = x - cx, dy = y - cy;
        // The mirror is applied first; BalikProyeksi undoes it last, so the two orders must stay
        // opposite.
        if (Mirror) dx = -dx;
        // Each step maps (dx, dy) to (-dy, dx), which is a clockwise quarter turn on a screen
        // where y grows downward, so (1, 0) becomes (0, 1). The double modulo keeps negative
        // values in 0..3, so -1 means 3 steps.
        for (int i = ((Putaran % 4) + 4) % 4; i > 0; i--) (dx, dy) = (-dy, dx);
        // Standard 2D rotation by the yaw angle around the board centre.
        double cyaw = Math.Cos(Yaw3D), syaw = Math.Sin(Yaw3D);
        double rx = dx * cyaw - dy * syaw;
        double ry = dx * syaw + dy * cyaw;
        // Pitch shortens y by cos(pitch) and raises points of height z by z·sin(pitch). For pitch
        // 0.5 rad, ry 10 and z 2 this gives 10·0.878 − 2·0.479 ≈ 7.82.
        ry = ry * Math.Cos(Pitch3D) - z * Math.Sin(Pitch3D);
        // The offsets are added back to the centre, so the centre itself never moves under any
        // projection.
        return (cx + rx, cy + ry);
    }

    (double X, double Y) BalikProyeksi(double vx, double vy)
    {
        // Inverts Proyeksi for points at height 0 in four steps: divide out the pitch, apply the
        // transposed yaw rotation, undo the quarter turns, then undo the mirror.
        double cp = Math.Cos(Pitch3D);
        // Miring hampir tegak lurus: dibatasi supaya pembagian tidak meledak.
        if (Math.Abs(cp) < 0.05) cp = cp < 0 ? -0.05 : 0.05;
        // The clamped divisor limits the vertical stretch to at most 20× near a 90° pitch.
        double rx = vx - cx, ry = (vy - cy) / cp;
        double cyaw = Math.Cos(Yaw3D), syaw = Math.Sin(Yaw3D);
        double dx = rx * cyaw + ry * syaw;
        double dy = -rx * syaw + ry * cyaw;
        // Each step maps (dx, dy) to (dy, -dx), the inverse of the turn in Proyeksi, repeated the
        // same number of times.
        for (int i = ((Putaran % 4) + 4) % 4; i > 0; i--) (dx, dy) = (dy, -dx);
        if (Mirror) dx = -dx;
        return (cx + dx, cy + dy);
    }

    PointF Layar(double x, double y, double z = 0)
    {
        var (vx, vy) = Proyeksi(x, y, z);
        return new PointF((float)(vx * Scale + OffsetX), (float)(vy * Scale + OffsetY));
    }

    public PointF WorldToScreen(double x, double y) => Layar(x, y);

    public (double, double) ScreenToWorld(float x, float y)
    {
        // A zero scale is replaced by 1 so the division cannot fail.
        float s = Scale == 0 ? 1 : Scale;
        return BalikProyeksi((x - OffsetX) / s, (y - OffsetY) / s);
    }

    /// <summary>Letakkan titik papan (x, y) di tengah kanvas selebar w × h.</summary>
    public void CenterOn(double x, double y, float w, float h) => TahanTitikDiLayar(x, y, w / 2f, h / 2f);

    /// <summary>Geser supaya titik papan (x, y) jatuh tepat di titik layar (sx, sy).</summary>
    public void TahanTitikDiLayar(double x, double y, float sx, float sy)
    {
        // Solves screen = view × Scale + Offset for Offset under the current projection. It must
        // therefore run after any change to Scale, as FitToView does.
        var (vx, vy) = Proyeksi(x, y);
        OffsetX = (float)(sx - vx * Scale);
        OffsetY = (float)(sy - vy * Scale);
    }

    /// <summary>Seluruh papan masuk ke kanvas w × h dengan tepi <paramref name="margin"/>.</summary>
    public void FitToView(float w, float h, float margin)
    {
        if (board == null || w <= 0 || h <= 0) return;
        var (lebar, tinggi) = Batas();
        // The usable area is the canvas minus the margin on each side, at least 1 pixel in each
        // direction.
        float ruangW = Math.Max(w - 2 * margin, 1), ruangH = Math.Max(h - 2 * margin, 1);
        // Papan satu titik (lebar 0) tetap diberi ukuran 1 supaya skalanya terbatas.
        Scale = (float)Math.Min(ruangW / Math.Max(lebar, 1e-3), ruangH / Math.Max(tinggi, 1e-3));
        // Projection pivots on the board centre, so centring it keeps a rotated board centred too.
        // Example: a 100 × 50 board on an 800 × 600 canvas with margin 20 gets Scale min(760/100,
        // 560/50) = 7.6.
        CenterOn(cx, cy, w, h);
    }

    (double Lebar, double Tinggi) Batas()
    {
        if (board == null) return (0, 0);
        // Projects the four corners of the raw bounding box and measures their spread. Height is
        // ignored, so raised 3D bodies can reach beyond this extent.
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach (var (x, y) in new[] { (board.MinX, board.MinY), (board.MaxX, board.MinY), (board.MinX, board.MaxY), (board.MaxX, board.MaxY) })
        {
            var (vx, vy) = Proyeksi(x, y);
            x0 = Math.Min(x0, vx); x1 = Math.Max(x1, vx);
            y0 = Math.Min(y0, vy); y1 = Math.Max(y1, vy);
        }
        return (x1 - x0, y1 - y0);
    }

    #endregion

    /// <summary>
    /// With HanyaKonektor on, only pads of components classed as connectors (class 6) count. Pads
    /// without a component are then hidden as well.
    /// </summary>
    bool Tampak(Pad p) => !HanyaKonektor || ClassifyComponent(p.Component?.Name ?? "") == 6;

    /// <summary>Kaki terdekat dalam <paramref name="radius"/> piksel (atau di dalam kakinya sendiri); null bila tak ada.</summary>
    public Pad? HitTest(float x, float y, float radius)
    {
        if (board == null) return null;
        Pad? terbaik = null;
        double jarakTerbaik = double.MaxValue;
        foreach (var p in board.Pads)
        {
            if (!Tampak(p)) continue;
            var l = Layar(p.X, p.Y);
            double d = Math.Sqrt((l.X - x) * (l.X - x) + (l.Y - y) * (l.Y - y));
            // A pad catches the touch within the given radius or within half its larger on-screen
            // side, whichever is bigger. Example: a 0.5 mm pad at Scale 100 has a half size of 25
            // px, which beats a 10 px radius.
            double batas = Math.Max(radius, Math.Max(p.Width, p.Height) * Scale / 2);
            // The nearest pad centre wins. On a tie the earlier pad in board.Pads is kept, because
            // the comparison is strict.
            if (d <= batas && d < jarakTerbaik)
            {
                jarakTerbaik = d;
                terbaik = p;
            }
        }
        return terbaik;
    }

    /// <summary>Komponen di titik layar (x, y): yang terkecil di antara yang kotak kakinya memuat titik itu; null bila tidak ada.</summary>
    public ComponentInfo? KomponenDi(float x, float y)
    {
        if (board == null) return null;
        // The test is done in board coordinates, so each component's box stays axis-aligned
        // whatever the rotation.
        var (wx, wy) = ScreenToWorld(x, y);
        ComponentInfo? terbaik = null;
        double luasTerbaik = double.MaxValue;
        foreach (var k in board.Components.Values)
        {
            if (k.Pads.Count == 0 || (HanyaKonektor && ClassifyComponent(k.Name) != 6)) continue;
            // Each box grows by two pad radii on each side, the same margin that Kotak draws.
            double tepi = k.PadRadius * 2;
            if (wx < k.MinX - tepi || wx > k.MaxX + tepi || wy < k.MinY - tepi || wy > k.MaxY + tepi) continue;
            double luas = (k.MaxX - k.MinX + 2 * tepi) * (k.MaxY - k.MinY + 2 * tepi);
            // The smallest padded area wins, so a small part inside a larger part's box can still
            // be picked. On a tie the first one found is kept.
            if (luas < luasTerbaik) { luasTerbaik = luas; terbaik = k; }
        }
        return terbaik;
    }

    #region Gambar

    static readonly Color WarnaLatarLayar = Color.FromArgb("#101418");
    static readonly Color WarnaPcb = Color.FromArgb("#1F3B2D");
    static readonly Color WarnaKaki = Color.FromArgb("#C9A227");
    static readonly Color WarnaGnd = Color.FromArgb("#8E9AA6");
    static readonly Color WarnaBadan = Color.FromArgb("#2B2F36");

    public void Draw(ICanvas canvas, RectF area)
    {
        canvas.FillColor = GayaMultilayer ? Color.FromArgb("#12161B") : WarnaLatarLayar;
        canvas.FillRectangle(area);
        if (board == null) return;

        Color pcb = WarnaPcb, kaki = WarnaKaki, gnd = WarnaGnd;
        // The multilayer style replaces the whole palette. Otherwise colours found for this board
        // name replace the defaults, and the default pad colour is kept when no pad colour is
        // given.
        if (GayaMultilayer) (pcb, kaki, gnd) = (Color.FromArgb("#1F4A36"), Color.FromArgb("#E8A838"), Color.FromArgb("#A8B0B8"));
        else if (WarnaPapan.Cari(board.Name, out var pcbAsli, out var padAsli)) { pcb = pcbAsli; kaki = padAsli ?? kaki; }

        GambarPapan(canvas, pcb);
        // The photo fills the screen box spanned by two opposite corners. It is skipped in 3D,
        // where the board is no longer drawn as a rectangle.
        if (latar != null && !Proyeksi3DAktif)
        {
            var a = Layar(board.MinX, board.MinY);
            var b = Layar(board.MaxX, board.MaxY);
            canvas.DrawImage(latar, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
        }

        // Kaki net terpilih digambar berwarna; yang lain redup bila ada pilihan.
        var warnaKaki = new Dictionary<Pad, Color>();
        // TryAdd keeps the first colour, so a pad shared by two selected nets takes the earlier
        // net's colour. With a solo index set, only that net is coloured.
        for (int i = 0; i < netTerpilih.Count; i++)
        {
            if (NetSolo >= 0 && NetSolo != i) continue;
            var w = WarnaNetKe(i);
            foreach (var p in netTerpilih[i].Pads) warnaKaki.TryAdd(p, w);
        }
        // The single selected net always uses colour 0 and only fills pads that are not already
        // coloured.
        if (SelectedNet != null)
            foreach (var p in SelectedNet.Pads) warnaKaki.TryAdd(p, WarnaNet(0));
        // Dimming starts as soon as any pad is coloured or a component is selected.
        bool redup = warnaKaki.Count > 0 || SelectedComponent != null;

        foreach (var p in board.Pads)
        {
            if (!Tampak(p)) continue;
            // Uncoloured pads get the ground or normal pad colour, at 35% alpha while dimming is
            // on.
            Color w = warnaKaki.TryGetValue(p, out var wn) ? wn
                : (p.Net?.IsGround == true ? gnd : kaki).WithAlpha(redup ? 0.35f : 1f);
            GambarKaki(canvas, p, w);
        }

        if (ShowKomponen && Proyeksi3DAktif) GambarBadan(canvas);
        if (ShowNetLines || AliranNyala) GambarGarisNet(canvas);

        // Outlines and rings are drawn after the pads so they stay on top of them.
        if (SelectedComponent != null) Kotak(canvas, SelectedComponent, Colors.White, 2);
        if (KomponenSorot != null) Kotak(canvas, KomponenSorot, Color.FromArgb("#64D2FF"), 1.5f);
        if (SelectedPad != null) Cincin(canvas, SelectedPad, Colors.White);
        if (KedipNyala)
        {
            if (PadKedip != null) foreach (var p in PadKedip) Cincin(canvas, p, Color.FromArgb("#FFD60A"));
            if (KomponenKedip != null) Kotak(canvas, KomponenKedip, Color.FromArgb("#FFD60A"), 2.5f);
        }

        // While a spin runs, labels, the all-flags layer and cards are skipped; the speed is
        // compared with exactly 0.
        bool diam = LajuPutar == 0;
        if (ShowLabels && diam) GambarLabelKaki(canvas, area);
        // Text layers are drawn in this order, so later ones cover earlier ones: pill, single
        // flag, path flags, all flags, cards, hover tip, caption.
        if (pilIc is { } pil) Papan(canvas, pil.Komp, pil.Label, pil.Sub, Color.FromArgb("#0A84FF"));
        if (Bendera != null) GambarBendera(canvas, Bendera);
        foreach (var b in benderaJalur) GambarBendera(canvas, b);
        if (TampilSemuaBendera && Proyeksi3DAktif && diam) foreach (var b in benderaSemua) GambarBendera(canvas, b);
        if (diam) GambarKartu(canvas);
        // The hover tip is offset 14 px down and right of the cursor.
        if (KomponenSorot != null && PosisiKursor is { } kursor)
            Tulisan(canvas, KomponenSorot.Name + "  ·  " + KomponenSorot.Pads.Count + " pin", kursor.X + 14, kursor.Y + 14, Color.FromArgb("#E0000000"), Colors.White);
        if (keterangan.Length > 0)
            Tulisan(canvas, keterangan, area.Left + 10, area.Bottom - 28, Color.FromArgb("#C0000000"), Colors.White);
    }

    void GambarPapan(ICanvas canvas, Color pcb)
    {
        canvas.FillColor = pcb;
        // Polygons with fewer than three points are skipped. Without any polygon, the projected
        // bounding box is filled instead.
        if (board!.OutlinePolygons.Count > 0)
        {
            foreach (var poli in board.OutlinePolygons)
            {
                if (poli.Count < 3) continue;
                var jalur = new PathF();
                jalur.MoveTo(Layar(poli[0].X, poli[0].Y));
                for (int i = 1; i < poli.Count; i++) jalur.LineTo(Layar(poli[i].X, poli[i].Y));
                jalur.Close();
                canvas.FillPath(jalur);
            }
        }
        else
        {
            var tepi = new PathF();
            tepi.MoveTo(Layar(board.MinX, board.MinY));
            tepi.LineTo(Layar(board.MaxX, board.MinY));
            tepi.LineTo(Layar(board.MaxX, board.MaxY));
            tepi.LineTo(Layar(board.MinX, board.MaxY));
            tepi.Close();
            canvas.FillPath(tepi);
        }
        canvas.StrokeColor = Color.FromArgb("#C8D0D8");
        canvas.StrokeSize = 1;
        // Outline lines are stroked over the fill.
        foreach (var ln in board.OutlineLines)
            canvas.DrawLine(Layar(ln.X1, ln.Y1), Layar(ln.X2, ln.Y2));
    }

    void GambarKaki(ICanvas canvas, Pad p, Color warna)
    {
        var l = Layar(p.X, p.Y);
        // Each side is kept at least 2 px so pads stay visible when zoomed far out.
        float w = (float)Math.Max(p.Width * Scale, 2), h = (float)Math.Max(p.Height * Scale, 2);
        // A pad without a size is drawn as a square box, or a circle in 3D, based on the
        // component's pad radius.
        if (p.Width <= 0 || p.Height <= 0) w = h = (float)Math.Max(p.Component.PadRadius * 2 * Scale, 2);
        canvas.FillColor = warna;
        // Shape 1, and every pad in 3D, is filled as an axis-aligned ellipse.
        if (p.Shape == 1 || Proyeksi3DAktif) canvas.FillEllipse(l.X - w / 2, l.Y - h / 2, w, h);
        else canvas.FillRectangle(l.X - w / 2, l.Y - h / 2, w, h);
    }

    void Cincin(ICanvas canvas, Pad p, Color warna)
    {
        var l = Layar(p.X, p.Y);
        // The ring radius is half the pad's larger on-screen side plus 3 px, and at least 6 px.
        float r = (float)Math.Max(Math.Max(p.Width, p.Height) * Scale / 2 + 3, 6);
        canvas.StrokeColor = warna;
        canvas.StrokeSize = 2;
        canvas.DrawEllipse(l.X - r, l.Y - r, 2 * r, 2 * r);
    }

    PathF Segi(ComponentInfo k, double z, double tepi)
    {
        // Projects the four corners of the component's box, grown by tepi at height z, so the box
        // becomes a quadrilateral under rotation and pitch.
        var jalur = new PathF();
        jalur.MoveTo(Layar(k.MinX - tepi, k.MinY - tepi, z));
        jalur.LineTo(Layar(k.MaxX + tepi, k.MinY - tepi, z));
        jalur.LineTo(Layar(k.MaxX + tepi, k.MaxY + tepi, z));
        jalur.LineTo(Layar(k.MinX - tepi, k.MaxY + tepi, z));
        jalur.Close();
        return jalur;
    }

    void Kotak(ICanvas canvas, ComponentInfo k, Color warna, float tebal)
    {
        // A component without pads has no box to draw.
        if (k.Pads.Count == 0) return;
        canvas.StrokeColor = warna;
        canvas.StrokeSize = tebal;
        canvas.DrawPath(Segi(k, 0, k.PadRadius * 2));
    }

    /// <summary>Badan komponen (3D): atap di ketinggian sesuai ukurannya, sisi lebih gelap; x-ray menembuskan.</summary>
    void GambarBadan(ICanvas canvas)
    {
        // Xray 0 gives opaque bodies, and alpha never falls below 0.08. Example: Xray 0.7 gives
        // alpha 0.3.
        float alfa = (float)Math.Clamp(1 - Xray, 0.08, 1);
        foreach (var k in board!.Components.Values)
        {
            // Parts with fewer than two pads get no body.
            if (k.Pads.Count < 2 || (HanyaKonektor && ClassifyComponent(k.Name) != 6)) continue;
            // The span includes one pad diameter. Example: on a 100-unit board a part with a
            // 10-unit span gets min(3.5, 4) = 3.5, and a part with a 20-unit span is capped at 4.
            double panjang = Math.Max(k.MaxX - k.MinX, k.MaxY - k.MinY) + k.PadRadius * 2;
            // Tall parts stay below 4% of the board's longer side, whatever unit the board uses.
            double tinggi = Math.Min(panjang * 0.35, Math.Max(board.Width, board.Height) * 0.04);
            // A darker footprint is filled at height 0 first, then the roof at its height over it,
            // so the uncovered part of the footprint reads as the sides. Capacitors get a
            // different roof colour.
            canvas.FillColor = WarnaBadan.WithLuminosity(0.12f).WithAlpha(alfa);
            canvas.FillPath(Segi(k, 0, k.PadRadius));
            canvas.FillColor = (ClassifyComponent(k.Name) == 1 ? Color.FromArgb("#B08A5A") : WarnaBadan).WithAlpha(alfa);
            canvas.FillPath(Segi(k, tinggi, k.PadRadius));
        }
    }

    /// <summary>
    /// With per-net colouring off, every net uses colour 0. Otherwise a pinned number is used if
    /// present, else the index itself, so nomorWarna [4] gives net 0 colour 4 and net 1 colour 1.
    /// </summary>
    Color WarnaNetKe(int i) => WarnaNet(!SorotWarnaNet ? 0 : nomorWarna != null && i < nomorWarna.Count ? nomorWarna[i] : i);

    /// <summary>
    /// Returns null for a missing list or an index past its end.
    /// </summary>
    Pad? SumberNet(int i) => padSumber != null && i < padSumber.Count ? padSumber[i] : null;

    /// <summary>Garis dari sumber (atau kaki pertama) ke tiap kaki net; aliran = titik yang berjalan menurut fase.</summary>
    void GambarGarisNet(ICanvas canvas)
    {
        for (int i = 0; i < netTerpilih.Count; i++)
        {
            if (NetSolo >= 0 && NetSolo != i) continue;
            var net = netTerpilih[i];
            var sumber = SumberNet(i);
            // Lines fan out from the source pad, or from the first pad when no source is known. A
            // net without pads is skipped.
            var asal = sumber ?? (net.Pads.Count > 0 ? net.Pads[0] : null);
            if (asal == null) continue;
            var w = WarnaNetKe(i);
            int dalam = dalamSeri != null && i < dalamSeri.Count ? dalamSeri[i] : 0;
            var a = Layar(asal.X, asal.Y);
            // Nets with a series value above 0 are drawn fainter and thinner.
            canvas.StrokeColor = w.WithAlpha(dalam > 0 ? 0.55f : 0.9f);
            canvas.StrokeSize = dalam > 0 ? 1 : 1.6f;
            foreach (var p in net.Pads)
            {
                // Reference comparison skips only the origin pad itself.
                if (ReferenceEquals(p, asal)) continue;
                var b = Layar(p.X, p.Y);
                if (ShowNetLines) canvas.DrawLine(a, b);
                // Flow dots need a known source, because the direction runs from source to load.
                if (AliranNyala && sumber != null)
                {
                    // Only the fractional part is kept, so an ever-growing phase loops. For
                    // example, 2.3 gives 0.3 and -0.25 gives 0.75.
                    float f = FaseAliran - MathF.Floor(FaseAliran);
                    canvas.FillColor = w;
                    canvas.FillCircle(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, 3);
                }
            }
        }
    }

    void GambarLabelKaki(ICanvas canvas, RectF area)
    {
        // Label kaki hanya bila cukup besar untuk dibaca.
        if (Scale < 60) return;
        // Each label is centred in a 40 × 12 px box on its pad.
        canvas.FontSize = 9;
        canvas.FontColor = Colors.White;
        foreach (var p in board!.Pads)
        {
            if (!Tampak(p)) continue;
            var l = Layar(p.X, p.Y);
            // Pads outside the visible area are not labelled.
            if (!area.Contains(l)) continue;
            canvas.DrawString(p.Pin, l.X - 20, l.Y - 6, 40, 12, HorizontalAlignment.Center, VerticalAlignment.Center);
        }
    }

    void GambarBendera(ICanvas canvas, BenderaKomponen b)
    {
        // The label, or the component name when the label is empty, comes first, then the code,
        // then one "title: content" line per extra item.
        var teks = b.Label.Length > 0 ? b.Label : b.Komponen.Name;
        if (b.Sandi.Length > 0) teks += "\n" + b.Sandi;
        foreach (var (judul, isi) in b.Tambahan) teks += "\n" + judul + ": " + isi;
        Papan(canvas, b.Komponen, teks, b.Jenis, Color.FromArgb("#FF9F0A"));
    }

    /// <summary>Papan nama di atas komponen dengan tiang ke pusatnya.</summary>
    void Papan(ICanvas canvas, ComponentInfo k, string teks, string sub, Color warna)
    {
        if (k.Pads.Count == 0) return;
        var pusat = Layar(k.CenterX, k.CenterY);
        var atas = Layar(k.CenterX, k.MinY);
        // The post's tip sits 30 px above whichever is higher on screen: the centre, or the
        // projected middle of the MinY edge.
        float y = Math.Min(pusat.Y, atas.Y) - 30;
        canvas.StrokeColor = warna;
        canvas.StrokeSize = 1.5f;
        canvas.DrawLine(pusat.X, pusat.Y, pusat.X, y);
        // The text box's left edge starts at the post tip, and the box sits 14 px above it.
        Tulisan(canvas, sub.Length > 0 ? teks + "\n" + sub : teks, pusat.X, y - 14, warna, Colors.White);
    }

    /// <summary>Kartu info kaki: yang dipaku, dan kaki sumber semua net bila semua kartu ditampilkan.</summary>
    void GambarKartu(ICanvas canvas)
    {
        // The pinned pad comes first. Known source pads are added only when all cards are shown,
        // and Contains keeps any pad from appearing twice.
        var kartu = new List<Pad>();
        if (KartuTerpaku != null) kartu.Add(KartuTerpaku);
        if (TampilSemuaKartu)
            for (int i = 0; i < netTerpilih.Count; i++)
                if (SumberNet(i) is { } s && !kartu.Contains(s)) kartu.Add(s);
        foreach (var p in kartu)
        {
            var l = Layar(p.X, p.Y);
            // Card lines are the pad label, then the net name if any, then the measured value if
            // it is not empty.
            var teks = p.Label + (p.Net != null ? "\n" + p.Net.Name : "") + (p.NilaiUkur.Length > 0 ? "\n" + p.NilaiUkur : "");
            Tulisan(canvas, teks, l.X + 10, l.Y - 10, Color.FromArgb("#E6202A33"), Colors.White);
        }
    }

    static void Tulisan(ICanvas canvas, string teks, float x, float y, Color latar, Color huruf)
    {
        var baris = teks.Split('\n');
        // The box size is estimated at 6.5 px per character and 13 px per line rather than
        // measured from the font. Example: two lines, the longest with 10 characters, give a 77 ×
        // 32 box.
        float lebar = baris.Max(b => b.Length) * 6.5f + 12, tinggi = baris.Length * 13 + 6;
        canvas.FillColor = latar;
        canvas.FillRoundedRectangle(x, y, lebar, tinggi, 4);
        canvas.FontSize = 10;
        canvas.FontColor = huruf;
        for (int i = 0; i < baris.Length; i++)
            canvas.DrawString(baris[i], x + 6, y + 3 + i * 13, lebar - 12, 13, HorizontalAlignment.Left, VerticalAlignment.Center);
    }

    #endregion
}
