using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Valrorio.Lite.App.Multilayer;

/// <summary>
/// <para>Gizmo orientasi (<i>ViewCube</i>): kubus kecil yang diproyeksikan dengan sudut pandang (yaw/pitch) <see cref="BoardView"/>.
/// Sisi ATAS diberi warna lebih pekat, wajah yang disorot memakai warna aksen.</para>
/// <para><b>Interaksi</b>: klik dekat titik sudut kubus memicu <see cref="IsoPicked"/>; klik di wajah kubus memicu
/// <see cref="FacePicked"/> dengan sisi yang diklik.</para>
/// </summary>
public sealed class ViewCube : SKCanvasView
{
    // Delapan sudut kubus dalam ruang benda
    private static readonly (float x, float y, float z)[] Vert = new[]
    {
        (-1f, -1f, -1f), (1f, -1f, -1f), (1f, 1f, -1f), (-1f, 1f, -1f),
        (-1f, -1f, 1f), (1f, -1f, 1f), (1f, 1f, 1f), (-1f, 1f, 1f)
    };

    // Wajah = {View3D tujuan klik, titik index, normal, label di kubus}
    private static readonly (View3D face, int[] idx, (float x, float y, float z) n, string label)[] Faces = new[]
    {
        (View3D.Top, new[]{4,5,6,7}, (0f,0f,1f), "TOP"),
        (View3D.Bottom, new[]{0,1,2,3}, (0f,0f,-1f), "BOT"),
        (View3D.Front, new[]{0,1,5,4}, (0f,-1f,0f), "FRONT"),
        (View3D.Back, new[]{3,2,6,7}, (0f,1f,0f), "BACK"),
        (View3D.Left, new[]{0,3,7,4}, (-1f,0f,0f), "LEFT"),
        (View3D.Right, new[]{1,2,6,5}, (1f,0f,0f), "RIGHT"),
    };

    public BoardView? Source { get; private set; }

    public event Action<View3D>? FacePicked;
    public event Action? IsoPicked;

    private readonly SKPoint[] _ps = new SKPoint[8];
    private readonly List<(View3D face, SKPath path)> _piksel = new();
    private int _sorot = -1;           // index wajah yang DISOROT
    private int _tekanSorot = -1;      // index titik kubus

    public ViewCube()
    {
        EnableTouchEvents = true;
        Touch += KetikaEvSentuh;
    }

    public void Attach(BoardView board)
    {
        // Re-attaching the same board returns early so Painted3D is never subscribed twice; the
        // old board is unsubscribed before switching.
        if (ReferenceEquals(Source, board)) return;
        if (Source != null) Source.Painted3D -= RefreshView;
        Source = board;
        if (board != null) board.Painted3D += RefreshView;
        InvalidateSurface();
    }

    private void RefreshView() => InvalidateSurface();

protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
    {
        base.OnPaintSurface(e);
        var c = e.Surface.Canvas;
        c.Clear(SKColors.Transparent);

        var l = new ViewTransform { viewWidth = e.Info.Width, viewHeight = e.Info.Height };
        var warTeks = Theme.Current.TextPrimary;
        var skWarnaTeks = new SKColor((byte)(warTeks.Red * 255), (byte)(warTeks.Green * 255), (byte)(warTeks.Blue * 255));
        var warAksen = Theme.Current.Accent;
        var skWarnaAksen = new SKColor((byte)(warAksen.Red * 255), (byte)(warAksen.Green * 255), (byte)(warAksen.Blue * 255));
        var skWarnaTengah = Theme.BidangTerang
            ? new SKColor(120, 140, 170)
            : new SKColor(70, 86, 110);
        // With no board attached, yaw -45 and pitch 54.74 give the isometric corner view, so the
        // cube still draws.
        var (yaw, pitch) = Source?.ViewAngles ?? (-45f, 54.74f);
        l.cosYaw = MathF.Cos(yaw * MathF.PI / 180f); l.sinYaw = MathF.Sin(yaw * MathF.PI / 180f);
        l.cosTilt = MathF.Cos(pitch * MathF.PI / 180f); l.sinTilt = MathF.Sin(pitch * MathF.PI / 180f);
        // The cube spans ±1, so its corners reach about 0.30·√3 ≈ 0.52 of the smaller side; on a
        // 100 px box that is about 52 px from the center.
        l.scale = Math.Min(l.viewWidth, l.viewHeight) * 0.30f;

        for (int i = 0; i < 8; i++)
            _ps[i] = Proy(Vert[i].x, Vert[i].y, Vert[i].z, ref l).sp;

        // Kedalaman pusat kubus [0,0,0] sebagai acuan wajah yang menghadap kamera
        l.depthOffset = Proy(0f, 0f, 0f, ref l).berp;

        using var pelapis = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        using var garis = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1.2f, l.viewWidth / 28f), StrokeJoin = SKStrokeJoin.Round, Color = skWarnaTeks };
        using var font = new SKFont { Size = Math.Max(8f, l.viewWidth * 0.12f), Embolden = true };
        using var warna = new SKPaint { IsAntialias = true };

        // Gambar hanya wajah yang menghadap kamera; path disimpan supaya klik tahu wajah mana.
        _piksel.Clear();
        foreach (var (fc, idx, n, lbl) in Faces)
        {
            // Only faces facing the camera are drawn, so no hidden face needs sorting or overdraw.
            if (!Hadapan(n, ref l)) continue;
            using var path = new SKPath();
            path.MoveTo(_ps[idx[0]]);
            for (int k = 1; k < 4; k++) path.LineTo(_ps[idx[k]]);
            path.Close();

            // Sorot : warna aksen; sisi atas lebih pekat dari sisi lain
            bool disorot = _sorot == (int)fc;
            pelapis.Color = disorot ? skWarnaAksen.WithAlpha(210)
                : fc == View3D.Top ? skWarnaTengah.WithAlpha(235) : skWarnaTengah.WithAlpha(185);
            c.DrawPath(path, pelapis);
            c.DrawPath(path, garis);

            // Label wajah untuk teks tengah kubus
            float rataX = (_ps[idx[0]].X + _ps[idx[1]].X + _ps[idx[2]].X + _ps[idx[3]].X) / 4f;
            float rataY = (_ps[idx[0]].Y + _ps[idx[1]].Y + _ps[idx[2]].Y + _ps[idx[3]].Y) / 4f;
            warna.Color = disorot ? SKColors.White : skWarnaTeks;
            float lebarLabel = font.MeasureText(lbl);
            c.DrawText(lbl, rataX - lebarLabel / 2f, rataY + font.Size * 0.35f, font, warna);

            // The drawn path is disposed when the loop step ends, so a copy is kept for
            // hit-testing.
            _piksel.Add((fc, new SKPath(path)));
        }

        // Titik sudut yang disorot
        if (_tekanSorot >= 0)
        {
            pelapis.Color = skWarnaAksen;
            c.DrawCircle(_ps[_tekanSorot], Math.Max(3f, l.viewWidth / 16f), pelapis);
        }
    }

    // MARK: Hit-test

    private int TitikTerdekat(SKPoint titik, float toleransi)
    {
        int idx = -1;
        float dek = toleransi * toleransi;
        for (int i = 0; i < 8; i++)
        {
            float dx = _ps[i].X - titik.X, dy = _ps[i].Y - titik.Y;
            float jarak = dx * dx + dy * dy;
            if (jarak < dek) { dek = jarak; idx = i; }
        }
        return idx;
    }

    /// <summary>
    /// Returns the first stored face whose path holds the point, as (int)View3D, or -1 when the
    /// point hits no face.
    /// </summary>
    private int IndexWajah(SKPoint titik)
    {
        foreach (var (fc, path) in _piksel)
            if (path.Contains(titik.X, titik.Y)) return (int)fc;
        return -1;
    }

    private void KetikaEvSentuh(object? sender, SKTouchEventArgs e)
    {
        var l = e.Location;
        switch (e.ActionType)
        {
            case SKTouchAction.Entered:
            case SKTouchAction.Moved:
                int titikTerdekat = TitikTerdekat(l, Math.Max(10f, (float)Width * 0.14f));
                // Corners take priority over faces: near a corner, no face is highlighted.
                int wajahTerdekat = titikTerdekat >= 0 ? -1 : IndexWajah(l);
                // The surface is redrawn only when the highlight changes, not on every move.
                if (titikTerdekat != _tekanSorot || wajahTerdekat != _sorot) { _tekanSorot = titikTerdekat; _sorot = wajahTerdekat; InvalidateSurface(); }
                break;
            case SKTouchAction.Released:
                // The same tolerance as hover, at least 10 px or 14% of the width, means a click
                // picks the corner the user saw highlighted.
                if (TitikTerdekat(l, Math.Max(10f, (float)Width * 0.14f)) >= 0) IsoPicked?.Invoke();   // klik dekat titik sudut = pandang isometrik
                else { int face = IndexWajah(l); if (face >= 0) FacePicked?.Invoke((View3D)face); }   // klik wajah = pandang ke sisi itu
                // The highlight is cleared after every release, whether or not anything was
                // picked.
                _sorot = _tekanSorot = -1; InvalidateSurface();
                break;
            case SKTouchAction.Cancelled:
            case SKTouchAction.Exited:
                if (_sorot != -1 || _tekanSorot != -1) { _sorot = _tekanSorot = -1; InvalidateSurface(); }
                break;
        }
        // Every touch is marked handled so the surface keeps receiving Moved and Released events.
        e.Handled = true;
    }

    // MARK: Proyeksi kubus, terpusat di kotak gizmo

    /// <summary>Konteks lokal (value type, tanpa alokasi) untuk satu kali gambar.</summary>
    private struct ViewTransform
    {
        public float cosYaw;
        public float sinYaw;
        public float viewWidth;
        public float scale;
        public float viewHeight;
        public float cosTilt;
        public float sinTilt;
        public float depthOffset;
    }

    /// <summary>Proyeksi titik ke layar, plus kedalamannya terhadap kamera.</summary>
    private static (SKPoint sp, float berp) Proy(float x, float y, float z, ref ViewTransform l)
    {
        // Rotates about the z axis by yaw, then tilts by pitch. Screen y grows downward, so ys is
        // subtracted.
        float cx = x * l.cosYaw - y * l.sinYaw;
        float cy = x * l.sinYaw + y * l.cosYaw;
        float ys = (cy * l.cosTilt + z * l.sinTilt) * l.scale;
        // The second value is depth along the view direction; a smaller value is closer to the
        // camera.
        return (new SKPoint(l.viewWidth / 2f + cx * l.scale, l.viewHeight / 2f - ys),
                cy * l.sinTilt - z * l.cosTilt);
    }

    /// <summary>Wajah menghadap kamera bila kedalaman normalnya lebih kecil dari kedalaman pusat kubus.</summary>
    private static bool Hadapan((float x, float y, float z) n, ref ViewTransform l)
        => Proy(n.x, n.y, n.z, ref l).berp - l.depthOffset < -0.001f;
}
