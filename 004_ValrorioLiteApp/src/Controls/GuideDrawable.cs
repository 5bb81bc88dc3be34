/*
 * Draws board photos on a canvas, with component labels, a connector pin map, traced paths and an
 * animated highlight. SusunAdegan lays the chosen side photos side by side in a strip 1000 scene
 * units tall. HitungAdegan sizes that strip for the current quarter-turn, and Proyeksi maps any
 * photo point into the rotated scene. SusunLabel and SusunKonektor each clear both overlays and
 * build one of them, so they must be rerun after the scene or rotation changes. Paskan or
 * PaskanKonektor then set Scale and the offsets, and Draw paints every layer through that same
 * scene-to-screen mapping.
 */
using System.Numerics;
using System.Text.RegularExpressions;
using static Valrorio.Lite.App.Analysis.BerkasGuide;
using Microsoft.Maui.Graphics;
using IImage = Microsoft.Maui.Graphics.IImage;
using Microsoft.Maui.Graphics.Text;

namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Menggambar foto papan per sisi beserta label komponen, denah konektor,
/// jalur yang ditelusuri, dan sorotan komponen.
///
/// Lembar foto dijajar mendatar dari kiri dan dapat diputar per 90 derajat
/// searah jarum jam; seluruh koordinat memakai satuan adegan.
/// </summary>
public sealed class GuideDrawable : IDrawable
{
    /// <summary>Tinggi tiap lembar foto, dalam satuan adegan.</summary>
    public const float TinggiAdegan = 1000f;

    /// <summary>
    /// Screen-pixel gap kept around the scene by SkalaPas, so at fit scale the strip never touches
    /// the view edge.
    /// </summary>
    private const float Margin = 12f;
    /// <summary>
    /// Path and endpoint sizes are screen pixels: they are assigned to StrokeSize and radii without
    /// multiplying by Scale, so they stay constant while zooming.
    /// </summary>
    private const float JalurLebar = 2.5f;
    private const float JalurPutih = 1.4f;
    private const float JalurLingkar = 4.5f;
    private const float JalurGaris = 1.2f;
    /// <summary>
    /// Floor for the label font in scene units, so a tiny requested size still gives boxes big
    /// enough to be separated.
    /// </summary>
    private const float MinHurufAdegan = 4f;

    /// <summary>
    /// Scene sheets plus the two overlays; the overlays hold rotated scene coordinates and are
    /// cleared whenever sheets or rotation change.
    /// </summary>
    private readonly List<SceneEntry> daftarAdegan = new();
    private readonly List<LabelBox> daftarLabel = new();
    private readonly List<ConnectorLine> daftarKonektor = new();
    /// <summary>
    /// Connector map metrics in scene units, set by SusunKonektor: row height, font size and the
    /// widths of the value and name columns.
    /// </summary>
    private float tinggiBaris;
    private float hurufKonektor;
    private float lebarNilai;
    private float lebarNama;
    /// <summary>
    /// Map bounds in scene units, including the title; PaskanKonektor fits the view to them.
    /// </summary>
    private float batasKiri;
    private string teksJudul = "";
    /// <summary>
    /// Rotated scene size, kept in step with panjangAdegan and putaran by HitungAdegan.
    /// </summary>
    private float tinggiTotal = 1000f;
    /// <summary>
    /// Length of the unrotated strip along its sheets, which is the extent Proyeksi mirrors for
    /// rotations 2 and 3.
    /// </summary>
    private float panjangAdegan = 1f;
    /// <summary>
    /// Label font in scene units, stored by SusunLabel so GambarLabel can scale it by Scale.
    /// </summary>
    private float hurufLabel = 14f;

    private float batasAtas;
    private float batasKanan;
    private float batasBawah;
    private float judulX;
    private float judulY;
    private float lebarJudul;
    private float tinggiJudul;
    private float lebarAdegan;
    private int putaran;

    /// <summary>Pergeseran tata letak, dalam piksel layar.</summary>
    public float OffsetX;
    /// <summary>
    /// Screen X is OffsetX + sceneX × Scale (and likewise Y); Paskan and PaskanKonektor overwrite
    /// all three values.
    /// </summary>
    public float OffsetY;
    /// <summary>Faktor skala gambar: piksel layar per satuan adegan.</summary>
    public float Scale = 1f;
    /// <summary>Komponen yang disorot.</summary>
    public Titik? Sorot;
    /// <summary>Fase denyut animasi, bernilai 0-1.</summary>
    public float Fase;
    /// <summary>Jalur yang ditelusuri.</summary>
    public IList<Jalur> Jalur = new List<Jalur>();

    /// <summary>Apakah denah konektor sedang tersusun.</summary>
    public bool AdaKonektor => daftarKonektor.Count > 0;

    /// <summary>Lebar adegan sesudah diputar, dalam satuan adegan.</summary>
    public float LebarAdegan
    {
        get => lebarAdegan;
        private set => lebarAdegan = value;
    }

    /// <summary>Tinggi adegan sesudah diputar, dalam satuan adegan.</summary>
    public float TinggiTotal
    {
        get => tinggiTotal;
        private set => tinggiTotal = value;
    }

    /// <summary>Jumlah putaran 90 derajat searah jarum jam (0-3).</summary>
    public int Putaran
    {
        get => putaran;
        private set => putaran = value;
    }

    /// <summary>Apakah ada sorotan atau jalur yang perlu dianimasikan.</summary>
    public bool PerluAnimasi => Sorot != null || Jalur != null && Jalur.Count > 0;

    /// <summary>Susun lembar foto untuk sisi-sisi yang diminta.</summary>
    public void SusunAdegan(Isi isi, IList<string> sisi, Func<string, IImage> ambilGambar)
    {
        // Overlays are dropped together with the sheets because their coordinates depend on sheet
        // offsets.
        daftarAdegan.Clear();
        daftarLabel.Clear();
        daftarKonektor.Clear();
        LebarAdegan = 1f;
        // With null input the scene stays empty and Draw paints only the white background; putaran
        // is left as it was.
        if (isi == null || sisi == null)
        {
            return;
        }

        foreach (string nama in sisi)
        {
            // Sides without a photo entry are skipped, so the order of sisi sets the left-to-right
            // order of the sheets that exist.
            if (isi.Foto.TryGetValue(nama, out Foto foto))
            {
                daftarAdegan.Add(new SceneEntry
                {
                    Side = nama,
                    SourceWidth = foto.W,
                    SourceHeight = foto.H,
                    ScaledWidth = foto.W / foto.H * TinggiAdegan,
                    Image = ambilGambar?.Invoke(foto.Berkas),
                });
            }
        }

        HitungAdegan();
    }

    /// <summary>Putar adegan 90 derajat searah jarum jam.</summary>
    public void PutarSearahJarum()
    {
        // Wraps 3 back to 0, so four calls return to the unrotated view.
        Putaran = (Putaran + 1) % 4;
        // Labels and connectors hold coordinates from the old rotation; the caller must rebuild
        // them with SusunLabel or SusunKonektor.
        daftarLabel.Clear();
        daftarKonektor.Clear();
        HitungAdegan();
    }

    /// <summary>Tempatkan lembar berjajar dan hitung ukuran adegan sesuai putaran.</summary>
    private void HitungAdegan()
    {
        // Each sheet starts 12 units after the previous one ends: widths 1500 and 750 give offsets
        // 0 and 1512.
        float posisi = 0f;
        foreach (SceneEntry lembar in daftarAdegan)
        {
            lembar.Offset = posisi;
            posisi += lembar.ScaledWidth + 12f;
        }

        // Removes the trailing gap: 1500+12+750+12−12 = 2262. An empty scene would give −12, so
        // the length is floored at 1.
        panjangAdegan = Math.Max(1f, posisi - 12f);
        // Odd turns stand the strip upright: 2262 long becomes 1000 wide and 2262 tall.
        bool tegak = Putaran % 2 == 1;
        LebarAdegan = tegak ? TinggiAdegan : panjangAdegan;
        TinggiTotal = tegak ? panjangAdegan : TinggiAdegan;
    }

    /// <summary>Apakah sisi tersebut memiliki lembar di adegan.</summary>
    public bool AdaSisi(string sisi)
    {
        foreach (SceneEntry lembar in daftarAdegan)
        {
            // Side names compare ordinally, so case must match the keys used in SusunAdegan.
            if (string.Equals(lembar.Side, sisi, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Ubah koordinat foto suatu sisi ke koordinat adegan yang telah diputar.</summary>
    private bool Proyeksi(string sisi, float x, float y, out float hasilX, out float hasilY)
    {
        // Outputs are zero when the side has no sheet; every caller checks the return value and
        // skips such points.
        hasilX = 0f;
        hasilY = 0f;
        foreach (SceneEntry lembar in daftarAdegan)
        {
            if (!string.Equals(lembar.Side, sisi, StringComparison.Ordinal))
            {
                continue;
            }

            // Photo x is scaled to the sheet's width and shifted by its offset: x=600 on a
            // 3000-wide source with width 1500 and offset 1512 gives 1812.
            float sepanjang = lembar.Offset + x / lembar.SourceWidth * lembar.ScaledWidth;
            // Photo y is scaled to the fixed height 1000 in the same way.
            float melintang = y / lembar.SourceHeight * TinggiAdegan;
            // Each case rotates the strip clockwise within the scene box. At turn 1, along=300 and
            // across=200 map to (800, 300): the strip's top edge moves to the right.
            switch (Putaran)
            {
            case 1:
                hasilX = TinggiAdegan - melintang;
                hasilY = sepanjang;
                break;
            case 2:
                // Half turn mirrors both axes over the strip length and height.
                hasilX = panjangAdegan - sepanjang;
                hasilY = TinggiAdegan - melintang;
                break;
            case 3:
                hasilX = melintang;
                hasilY = panjangAdegan - sepanjang;
                break;
            default:
                hasilX = sepanjang;
                hasilY = melintang;
                break;
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Scene-to-screen conversion shared by hit testing and every overlay layer; the sheets use the
    /// same values inside a transform.
    /// </summary>
    private float KeLayarX(float x) => OffsetX + x * Scale;

    private float KeLayarY(float y) => OffsetY + y * Scale;

    /// <summary>Skala gambar yang memuat seluruh tata letak.</summary>
    /// <param name="lebar">Lebar bidang gambar, dalam piksel tampilan.</param>
    /// <param name="tinggi">Tinggi bidang gambar, dalam piksel tampilan.</param>
    public float SkalaPas(float lebar, float tinggi)
    {
        // Below 50 px, subtracting the margins could give a zero or negative scale, so 1 is
        // returned instead.
        if (lebar < 50f || tinggi < 50f)
        {
            return 1f;
        }

        // The smaller axis ratio wins. For 800×600 and a 2262×1000 scene: (800−24)/2262 ≈ 0.343
        // beats 576/1000. The floor keeps Scale positive, which Draw and TitikDi need.
        return Math.Max(0.0001f,
            Math.Min((lebar - 2 * Margin) / LebarAdegan, (tinggi - 2 * Margin) / TinggiTotal));
    }

    /// <summary>Muat seluruh tata letak, terpusat.</summary>
    public void Paskan(float lebar, float tinggi)
    {
        // Tiny views leave the previous Scale and offsets unchanged.
        if (lebar < 50f || tinggi < 50f)
        {
            return;
        }

        Scale = SkalaPas(lebar, tinggi);
        // Centres the scene: 400 − 1131×0.343 ≈ 12, which equals the margin on the limiting axis.
        OffsetX = lebar / 2f - (LebarAdegan / 2f) * Scale;
        OffsetY = tinggi / 2f - (TinggiTotal / 2f) * Scale;
    }

    /// <summary>
    /// Hitung label komponen: tiap label dicarikan tempat di sekitar
    /// komponennya yang tak bertumpuk dengan titik dan label lain, lalu
    /// dihubungkan ke komponennya dengan garis.
    /// </summary>
    public void SusunLabel(IList<Titik> titik, string mode, float hurufAdegan)
    {
        // Clearing connectors too means only one overlay exists at a time.
        daftarLabel.Clear();
        daftarKonektor.Clear();
        if (titik == null || titik.Count == 0)
        {
            return;
        }

        hurufLabel = Math.Max(MinHurufAdegan, hurufAdegan);
        float huruf = hurufLabel;
        // Box sizes are estimated from the font: 14 gives 8.4 per character, height 21, padding
        // 6.3 and a dot radius of 6.3.
        float lebarHuruf = huruf * 0.6f;
        float tinggiKotak = huruf * 1.5f;
        float padding = huruf * 0.45f;
        float jariTitik = huruf * 0.45f;

        // Komponen yang dapat digambar: punya kedudukan di lembar-nya.
        List<Titik> tampak = new();
        List<float> posX = new();
        List<float> posY = new();
        // Points on sides with no sheet are left out; tampak, posX and posY stay index-aligned.
        for (int i = 0; i < titik.Count; i++)
        {
            if (Proyeksi(titik[i].Sisi, titik[i].X, titik[i].Y, out float x, out float y))
            {
                tampak.Add(titik[i]);
                posX.Add(x);
                posY.Add(y);
            }
        }
        if (tampak.Count == 0)
        {
            return;
        }

        // Obstacles start as small squares over every dot, so no label covers any component. Each
        // placed label is appended, and later labels avoid it too.
        List<float[]> kotak = new();
        for (int i = 0; i < tampak.Count; i++)
        {
            kotak.Add(new float[] { posX[i] - jariTitik, posY[i] - jariTitik, posX[i] + jariTitik, posY[i] + jariTitik });
        }

        int[] urutan = new int[tampak.Count];
        int[] kerapat = new int[tampak.Count];
        // Density counts neighbours within six font heights, including the point itself, since its
        // distance is 0.
        float jariKerapat = huruf * 6f;
        for (int i = 0; i < tampak.Count; i++)
        {
            urutan[i] = i;
            int hitung = 0;
            for (int j = 0; j < tampak.Count; j++)
            {
                float dx = posX[j] - posX[i];
                float dy = posY[j] - posY[i];
                // Compares squared distances, which avoids a square root.
                if (dx * dx + dy * dy < jariKerapat * jariKerapat)
                {
                    hitung++;
                }
            }
            kerapat[i] = hitung;
        }
        // Komponen paling rapat lebih dulu mencari tempat (penempatan tamak).
        Array.Sort(urutan, (a, b) => kerapat[b].CompareTo(kerapat[a]));

        // Eight candidate directions: four diagonals, then left/right, then straight up/down. The
        // list order is the preference order at each distance.
        float[] arahDx = { 1f, -1f, 1f, -1f, 1f, -1f, 0f, 0f };
        float[] arahDy = { -1f, -1f, 1f, 1f, 0f, 0f, -1f, 1f };
        // Distances in font heights, tried from near to far; the vertical offset is shortened by
        // 0.8.
        float[] jarak = { 2.5f, 4f, 6f, 8.5f, 12f, 16f };

        foreach (int i in urutan)
        {
            Titik t = tampak[i];
            // In resistance mode, a part whose value only repeats its name is shown as RESISTOR.
            string namaKotak = string.Equals(mode, "resistance", StringComparison.Ordinal) && t.Nilai == t.Nama
                ? "RESISTOR" : t.Nama;
            // Value is shown only when it is non-empty and differs from the name.
            string nilaiKotak = t.Nilai.Length > 0 && t.Nilai != t.Nama ? t.Nilai : "";
            if (!t.Pasti)
            {
                namaKotak += " ?";
            }
            // Name, a one-character gap and the value: "R12" plus "10k" at font 14 gives
            // 7×8.4+12.6 = 71.4.
            float lebarKotak = (namaKotak.Length + (nilaiKotak.Length > 0 ? nilaiKotak.Length + 1 : 0)) * lebarHuruf + padding * 2;
            float[] terpilih = null;
            // Coba tiap arah pada jarak yang makin jauh hingga tak bertumpuk.
            foreach (float lanjut in jarak)
            {
                for (int k = 0; k < arahDx.Length; k++)
                {
                    float gx = posX[i] + arahDx[k] * lanjut * huruf;
                    float gy = posY[i] + arahDy[k] * lanjut * huruf * 0.8f;
                    // Rightward boxes start at the guide point, leftward boxes end there, and
                    // vertical ones are centred on it.
                    float tx = arahDx[k] > 0 ? gx : arahDx[k] < 0 ? gx - lebarKotak : gx - lebarKotak / 2f;
                    float[] calon = new float[] { tx, gy - tinggiKotak / 2f, tx + lebarKotak, gy + tinggiKotak / 2f };
                    // Every earlier label and every dot square is checked; the first free spot
                    // wins.
                    if (!Bertumpuk(kotak, calon))
                    {
                        terpilih = calon;
                        break;
                    }
                }
                if (terpilih != null)
                {
                    break;
                }
            }
            if (terpilih == null)
            {
                // Tak ada tempat kosong: letakkan di kanan atas komponen.
                float x = posX[i] + 2.5f * huruf;
                float y = posY[i] - 2f * huruf;
                terpilih = new float[] { x, y - tinggiKotak / 2f, x + lebarKotak, y + tinggiKotak / 2f };
            }
            // The fallback box is added even if it overlaps, so later labels still avoid it.
            kotak.Add(terpilih);
            // The leader ends on the box's middle height, with its x clamped into the box span. A
            // box right of the dot therefore gets the line at its left edge.
            daftarLabel.Add(new LabelBox
            {
                AnchorX = posX[i],
                AnchorY = posY[i],
                BoxX = terpilih[0],
                BoxY = terpilih[1],
                BoxWidth = lebarKotak,
                BoxHeight = tinggiKotak,
                LineEndX = Math.Max(terpilih[0], Math.Min(posX[i], terpilih[2])),
                LineEndY = (terpilih[1] + terpilih[3]) / 2f,
                Name = namaKotak,
                Value = nilaiKotak,
            });
        }
    }

    /// <summary>
    /// Susun denah konektor: proyeksikan tiap pin, kelompokkan per baris,
    /// lalu tarik garis keluar ke kotak nama dan nilai yang berjajar.
    /// </summary>
    public void SusunKonektor(IList<Titik> titik, string judul)
    {
        daftarLabel.Clear();
        daftarKonektor.Clear();
        // Clearing labels too means only one overlay exists at a time.
        if (titik == null || titik.Count == 0)
        {
            return;
        }

        // Only pins on sheets in the scene take part.
        List<ProjectedPin> terproyeksi = new();
        for (int n = 0; n < titik.Count; n++)
        {
            if (Proyeksi(titik[n].Sisi, titik[n].X, titik[n].Y, out float x, out float y))
            {
                terproyeksi.Add(new ProjectedPin { Pin = titik[n], ProjectedX = x, ProjectedY = y });
            }
        }
        if (terproyeksi.Count == 0)
        {
            return;
        }

        // Arah sebar bawaan dari sebaran seluruh pin: deretan tegak disebar
        // mendatar, deretan mendatar disebar ke atas.
        float minX = terproyeksi.Min(p => p.ProjectedX), maxX = terproyeksi.Max(p => p.ProjectedX);
        float minY = terproyeksi.Min(p => p.ProjectedY), maxY = terproyeksi.Max(p => p.ProjectedY);
        int arahBawaanX = 0, arahBawaanY = 0;
        // A single pin has no spread, so both default directions stay 0.
        if (terproyeksi.Count >= 2)
        {
            // A column at least twice as tall as wide fans right. A row at least twice as wide as
            // tall fans up. Anything squarer keeps (0,0).
            if (maxY - minY > (maxX - minX) * 2f)
            {
                arahBawaanX = 1;
            }
            else if (maxX - minX > (maxY - minY) * 2f)
            {
                arahBawaanY = -1;
            }
        }

        // Kelompokkan pin per sisi dan arah sebar; golongan "... ROW"
        // menentukan arahnya sendiri.
        List<string> urutanBaris = new();
        // urutanBaris keeps first-seen order, because dictionary order is not relied on.
        Dictionary<string, List<ProjectedPin>> baris = new(StringComparer.Ordinal);
        foreach (ProjectedPin p in terproyeksi)
        {
            if (!ArahGolongan(p.Pin.Golongan, out int arahX, out int arahY))
            {
                (arahX, arahY) = (arahBawaanX, arahBawaanY);
            }
            // Key is side|dx|dy and is parsed back later. Pins with equal side and direction form
            // one row.
            string kunci = p.Pin.Sisi + "|" + arahX + "|" + arahY;
            if (!baris.TryGetValue(kunci, out List<ProjectedPin> anggota))
            {
                anggota = new List<ProjectedPin>();
                baris[kunci] = anggota;
                urutanBaris.Add(kunci);
            }
            anggota.Add(p);
        }

        // Jarak terkecil antarpin di sepanjang tiap baris menentukan ukuran denah.
        float spasi = float.MaxValue;
        foreach (string kunci in urutanBaris)
        {
            // When dx is non-zero the lines run sideways and pins are spaced along Y; otherwise
            // along X, which covers the (0,0) case too.
            bool mendatar = kunci.Split('|')[1] != "0";
            List<float> posisi = new();
            foreach (ProjectedPin p in baris[kunci])
            {
                posisi.Add(mendatar ? p.ProjectedY : p.ProjectedX);
            }
            posisi.Sort();
            for (int i = 1; i < posisi.Count; i++)
            {
                // Gaps of 0.5 or less count as duplicates and do not set the spacing.
                if (posisi[i] - posisi[i - 1] > 0.5f)
                {
                    spasi = Math.Min(spasi, posisi[i] - posisi[i - 1]);
                }
            }
        }
        // Rows of one pin give no gap, so 8 is used.
        if (spasi == float.MaxValue)
        {
            spasi = 8f;
        }
        // Spacing drives all map sizes: at spacing 10, rows are 8.2 tall, the font is about 6.07
        // and a character is about 3.64 wide.
        spasi = Math.Clamp(spasi, 3f, 20f);
        tinggiBaris = spasi * 0.82f;
        hurufKonektor = tinggiBaris * 0.74f;
        float lebarHuruf = hurufKonektor * 0.60f, padding = hurufKonektor * 0.5f;

        // Columns are at least 3 and 4 characters wide, and grow to the longest value and name
        // text.
        int panjangNilai = 3, panjangNama = 4;
        foreach (ProjectedPin p in terproyeksi)
        {
            panjangNilai = Math.Max(panjangNilai, Ekor(p.Pin).Length);
            panjangNama = Math.Max(panjangNama, Kepala(p.Pin).Length);
        }
        lebarNilai = panjangNilai * lebarHuruf + padding * 2;
        lebarNama = panjangNama * lebarHuruf + padding * 2;

        // First elbow step outward, 2.2 spacings from the row edge.
        float stagger = spasi * 2.2f;
        foreach (string kunci in urutanBaris)
        {
            List<ProjectedPin> urut = baris[kunci];
            string[] bagian = kunci.Split('|');
            int arahX = int.Parse(bagian[1]), arahY = int.Parse(bagian[2]);
            // (0,0) rows also take this branch, with arah 1.
            if (arahY == 0)
            {
                // Sebar mendatar: garis keluar ke arah X, diratakan pada pin terluar.
                int arah = arahX < 0 ? -1 : 1;
                // Finds the outermost pin in the fan direction, so all elbows line up in one
                // column past it.
                float tepi = urut[0].ProjectedX;
                foreach (ProjectedPin p in urut)
                {
                    tepi = arah < 0 ? Math.Min(tepi, p.ProjectedX) : Math.Max(tepi, p.ProjectedX);
                }
                foreach (ProjectedPin p in urut)
                {
                    // For (0,0) rows each line is stubbed from its own pin rather than a shared
                    // edge.
                    float sikuX = (arahX == 0 ? p.ProjectedX : tepi) + arah * stagger;
                    Tambah(p, sikuX, p.ProjectedY, arah);
                }
                continue;
            }
            // Sebar tegak: pin diurutkan mendatar, separuh kiri menghadap ke kiri
            // dan separuh kanan ke kanan, berjenjang menjauhi baris.
            urut.Sort(static (satu, dua) => satu.ProjectedX.CompareTo(dua.ProjectedX));
            // tepiY is the outermost pin in the fan direction, so every elbow clears the row.
            float tepiY = urut[0].ProjectedY;
            foreach (ProjectedPin p in urut)
            {
                tepiY = arahY < 0 ? Math.Min(tepiY, p.ProjectedY) : Math.Max(tepiY, p.ProjectedY);
            }
            int jumlah = urut.Count;
            float tengah = jumlah / 2f;
            for (int n = 0; n < jumlah; n++)
            {
                // Left half fans left and right half fans right. Tiers grow toward the middle:
                // five pins get tiers 0,1,2,1,0, so lines do not cross.
                bool bagianKiri = n < tengah;
                int tingkat = bagianKiri ? n : jumlah - 1 - n;
                // Each tier moves one spacing further out. Rows 0.82 spacing tall thus leave a gap
                // between boxes.
                float sikuY = tepiY + arahY * (stagger + tingkat * spasi);
                Tambah(urut[n], urut[n].ProjectedX, sikuY, bagianKiri ? -1 : 1);
            }
        }

        // Rentang denah dari garis dan kotaknya.
        batasKiri = float.MaxValue; batasKanan = float.MinValue;
        batasAtas = float.MaxValue; batasBawah = float.MinValue;
        float minDasarX = float.MaxValue, maxDasarX = float.MinValue;
        foreach (ConnectorLine garis in daftarKonektor)
        {
            // Outer end of the two boxes, on the side given by Direction.
            float ujung = garis.ElbowX + garis.Direction * (lebarNilai + lebarNama);
            batasKiri = Math.Min(batasKiri, Math.Min(Math.Min(garis.ElbowX, ujung), garis.BaseX));
            batasKanan = Math.Max(batasKanan, Math.Max(Math.Max(garis.ElbowX, ujung), garis.BaseX));
            // Vertical extent includes half a row above and below each elbow, and the pin base.
            batasAtas = Math.Min(batasAtas, Math.Min(garis.ElbowY - tinggiBaris / 2f, garis.BaseY));
            batasBawah = Math.Max(batasBawah, Math.Max(garis.ElbowY + tinggiBaris / 2f, garis.BaseY));
            minDasarX = Math.Min(minDasarX, garis.BaseX);
            maxDasarX = Math.Max(maxDasarX, garis.BaseX);
        }
        teksJudul = judul ?? "";
        float hurufJudul = tinggiBaris * 1.5f;
        tinggiJudul = hurufJudul * 1.6f;
        lebarJudul = teksJudul.Length * hurufJudul * 0.6f + hurufJudul * 1.4f;
        // Title is centred over the span of pin bases, not of the boxes.
        judulX = (minDasarX + maxDasarX) / 2f - lebarJudul / 2f;
        judulY = batasAtas - tinggiJudul - tinggiBaris; // judul di atas denah
        // Top bound moves up to the title; the bottom bound is unaffected.
        batasAtas = judulY;
        batasKiri = Math.Min(batasKiri, judulX);
        batasKanan = Math.Max(batasKanan, judulX + lebarJudul);
    }

    /// <summary>Catat satu garis konektor beserta kotak nama dan nilainya.</summary>
    private void Tambah(ProjectedPin p, float sikuX, float sikuY, int arah)
    {
        string kepala = Kepala(p.Pin), ekor = Ekor(p.Pin);
        daftarKonektor.Add(new ConnectorLine
        {
            Pin = p.Pin,
            BaseX = p.ProjectedX,
            BaseY = p.ProjectedY,
            ElbowX = sikuX,
            ElbowY = sikuY,
            Direction = arah,
            NameText = kepala,
            ValueText = ekor,
            PinColor = WarnaPinDari(p.Pin.Nama)
        });
    }

    /// <summary>Kepala: nama pin, diberi " ?" bila belum pasti.</summary>
    private static string Kepala(Titik t) => t.Pasti ? t.Nama : t.Nama + " ?";

    /// <summary>Ekor: nilai tertulis; tanpa nilai, "-".</summary>
    private static string Ekor(Titik t) => t.Nilai.Length > 0 && t.Nilai != t.Nama ? t.Nilai : "-";

    /// <summary>
    /// Petakan golongan "... ROW" ke arah sebar lalu putar sesuai putaran
    /// adegan.
    /// </summary>
    private bool ArahGolongan(string golongan, out int arahX, out int arahY)
    {
        arahX = 0;
        arahY = 0;
        // A null group is treated as empty and does not match.
        Match cocok = PolaBaris.Match(golongan ?? "");
        if (!cocok.Success)
        {
            return false;
        }

        // Group is upper-cased because the pattern ignores case. RIGHT reaches the default, giving
        // dx=1.
        switch (cocok.Groups[1].Value.ToUpperInvariant())
        {
        case "TOP":
            arahY = -1;
            break;
        case "BOTTOM":
            arahY = 1;
            break;
        case "LEFT":
            arahX = -1;
            break;
        default:
            arahX = 1;
            break;
        }

        // Each step turns the direction a quarter clockwise, like Proyeksi: TOP (0,−1) at turn 1
        // becomes (1,0), to the right.
        for (int p = 0; p < Putaran; p++)
        {
            (arahX, arahY) = (-arahY, arahX);
        }

        return true;
    }

    /// <summary>Warna seragam untuk satu nama pin.</summary>
    private static Color WarnaPinDari(string nama)
    {
        // Polynomial hash of the name, wrapping on overflow in an unchecked context, so a given
        // name always gets the same colour.
        uint hash = 0u;
        string teks = nama ?? "";
        for (int i = 0; i < teks.Length; i++)
        {
            char huruf = teks[i];
            hash = hash * 31u + huruf;
        }

        // Distinct names may share one of the twelve colours.
        return WarnaPin[(int)(hash % (uint)WarnaPin.Length)];
    }

    /// <summary>
    /// Muat seluruh denah konektor ke tampilan, dibatasi antara setengah dan
    /// empat puluh kali skala adegan, lalu terpusat.
    /// </summary>
    /// <param name="lebar">Lebar bidang gambar, dalam piksel tampilan.</param>
    /// <param name="tinggi">Tinggi bidang gambar, dalam piksel tampilan.</param>
    public void PaskanKonektor(float lebar, float tinggi)
    {
        if (daftarKonektor.Count == 0 || lebar < 50f || tinggi < 50f)
        {
            return;
        }

        // Floors avoid division by zero for a map that collapses to a line.
        float lebarDenah = Math.Max(1f, batasKanan - batasKiri), tinggiDenah = Math.Max(1f, batasBawah - batasAtas);
        float skalaPas = SkalaPas(lebar, tinggi);
        // Map fills 90% of the width or 86% of the height, limited to 0.5–40× the fit scale. For
        // an 800×600 view and a 200×120 map: 3.6 beats 4.3.
        Scale = Math.Clamp(Math.Min(0.9f * lebar / lebarDenah, 0.86f * tinggi / tinggiDenah), skalaPas * 0.5f, skalaPas * 40f);
        // Centres the midpoint of the map bounds rather than of the scene.
        OffsetX = lebar / 2f - ((batasKiri + batasKanan) / 2f) * Scale;
        OffsetY = tinggi / 2f - ((batasAtas + batasBawah) / 2f) * Scale;
    }

    /// <summary>Apakah kotak bertumpang tindih dengan salah satu kotak dalam daftar.</summary>
    private static bool Bertumpuk(List<float[]> daftar, float[] calon)
    {
        foreach (float[] o in daftar)
        {
            // Boxes are [left, top, right, bottom]. Strict comparisons mean boxes that only touch
            // do not overlap.
            if (calon[0] < o[2] && calon[2] > o[0] && calon[1] < o[3] && calon[3] > o[1])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Cari titik komponen terdekat dari titik layar; -1 jika tak ada.</summary>
    /// <param name="titik">Semua titik guide.</param>
    /// <param name="sx">Koordinat X layar yang diperiksa.</param>
    /// <param name="sy">Koordinat Y layar yang diperiksa.</param>
    public int TitikDi(IList<Titik> titik, float sx, float sy)
    {
        if (titik == null || Scale <= 0)
        {
            return -1;
        }

        // Hit radius is 14 screen pixels, and it shrinks to the best distance found so far.
        float batas = 14f * 14f;
        int terdekat = -1;
        for (int i = 0; i < titik.Count; i++)
        {
            if (!Proyeksi(titik[i].Sisi, titik[i].X, titik[i].Y, out float x, out float y))
            {
                continue;
            }

            float dx = KeLayarX(x) - sx;
            float dy = KeLayarY(y) - sy;
            float jarakKuadrat = dx * dx + dy * dy;
            // Using <= lets a later point at equal distance win. The result indexes the full titik
            // list.
            if (jarakKuadrat <= batas)
            {
                batas = jarakKuadrat;
                terdekat = i;
            }
        }

        return terdekat;
    }

    /// <inheritdoc/>
    public void Draw(ICanvas kanvas, RectF bidang)
    {
        // Background is painted before the early return, so an empty scene still shows white.
        kanvas.FillColor = Colors.White;
        kanvas.FillRectangle(bidang);
        if (daftarAdegan.Count == 0 || Scale <= 0)
        {
            return;
        }

        // Layer order: sheets, paths, connector map, labels, then highlight on top.
        GambarLembar(kanvas);
        GambarJalur(kanvas);
        GambarKonektor(kanvas);
        GambarLabel(kanvas);
        GambarSorot(kanvas);
    }

    /// <summary>Gambar lembar foto, berputar dan digeser.</summary>
    private void GambarLembar(ICanvas kanvas)
    {
        kanvas.SaveState();
        // Rotation then translation: sheets laid out around the origin are turned and moved to the
        // rotated scene's centre on screen, where Proyeksi places points.
        kanvas.ConcatenateTransform(Matrix3x2.CreateRotation(Putaran * MathF.PI / 2f)
            * Matrix3x2.CreateTranslation(KeLayarX(LebarAdegan / 2f), KeLayarY(TinggiTotal / 2f)));
        // Unrotated strip, centred on the origin before the transform applies.
        float kiri = -(panjangAdegan / 2f) * Scale;
        float atas = -(TinggiAdegan / 2f) * Scale;
        foreach (SceneEntry lembar in daftarAdegan)
        {
            float x = kiri + lembar.Offset * Scale;
            float lebar = lembar.ScaledWidth * Scale;
            float tinggi = TinggiAdegan * Scale;
            if (lembar.Image != null)
            {
                kanvas.DrawImage(lembar.Image, x, atas, lebar, tinggi);
            }
            else
            {
                // Foto tak tersedia: isi dengan bidang polos.
                kanvas.FillColor = Theme.Current.ControlQuiet;
                kanvas.FillRectangle(x, atas, lebar, tinggi);
            }
        }
        kanvas.RestoreState();
    }

    /// <summary>
    /// Gambar jalur yang ditelusuri: tiap ruas berupa garis terbuka, diberi
    /// warna, titik ujung, dan label per jalur.
    /// </summary>
    private void GambarJalur(ICanvas kanvas)
    {
        if (Jalur == null || Jalur.Count == 0)
        {
            return;
        }

        // Canvas stroke settings are not restored here, so later layers set what they need.
        kanvas.StrokeLineCap = LineCap.Butt;
        kanvas.StrokeLineJoin = LineJoin.Round;
        foreach (Jalur jalur in Jalur)
        {
            Color warna = WarnaJalur(jalur);
            PathF garis = new();
            bool adaGaris = false;
            bool ruasAktif = false; // Apakah ruas sebelumnya tergambar
            float akhirX = 0f, akhirY = 0f; // Akhir ruas sebelumnya
            foreach (Ruas ruas in jalur.Ruas)
            {
                // Shared buffer, cleared per segment to reuse one list across segments.
                titikRuas.Clear();
                for (int i = 0; i < ruas.X.Length; i++)
                {
                    if (Proyeksi(ruas.Sisi, ruas.X[i], ruas.Y[i], out float x, out float y))
                    {
                        titikRuas.Add(new PointF(KeLayarX(x), KeLayarY(y)));
                    }
                }
                // A segment with no visible points breaks continuation for the next one.
                if (titikRuas.Count == 0)
                {
                    ruasAktif = false;
                    continue;
                }
                // Ruas yang bersambung dilanjutkan dari akhir ruas sebelumnya.
                bool sambung = ruas.Sambung && ruasAktif;
                // A joined segment starts at the previous end and lines to every point. A fresh
                // one moves to its first point.
                if (sambung)
                {
                    garis.MoveTo(akhirX, akhirY);
                }
                else
                {
                    garis.MoveTo(titikRuas[0].X, titikRuas[0].Y);
                }
                for (int i = sambung ? 0 : 1; i < titikRuas.Count; i++)
                {
                    garis.LineTo(titikRuas[i].X, titikRuas[i].Y);
                }
                // Ruas satu titik tak membentuk garis.
                if (sambung || titikRuas.Count >= 2)
                {
                    adaGaris = true;
                }
                // Remembers the last projected point for a following joined segment.
                akhirX = titikRuas[titikRuas.Count - 1].X;
                akhirY = titikRuas[titikRuas.Count - 1].Y;
                ruasAktif = true;
            }
            // Solid coloured stroke first, then a white dashed stroke on top.
            if (adaGaris)
            {
                // Garis berwarna dengan putus-putus putih yang bergerak sesuai fase.
                kanvas.StrokeColor = warna;
                kanvas.StrokeSize = JalurLebar;
                kanvas.StrokeDashPattern = null;
                kanvas.DrawPath(garis);
                kanvas.StrokeColor = Colors.White.WithAlpha(0.7f);
                kanvas.StrokeSize = JalurPutih;
                kanvas.StrokeDashPattern = PolaJalur;
                // Dash period is 2+4 = 6, so moving the offset by 6 over a full phase loops
                // without a jump.
                kanvas.StrokeDashOffset = -Fase * 6f;
                kanvas.DrawPath(garis);
                kanvas.StrokeDashPattern = null;
                kanvas.StrokeDashOffset = 0;
            }
            kanvas.FillColor = warna;
            kanvas.StrokeSize = JalurLebar;
            // Endpoints are filled in the path colour with a thin white rim.
            foreach (Noktah noktah in jalur.Ujung)
            {
                if (!Proyeksi(noktah.Sisi, noktah.X, noktah.Y, out float x, out float y))
                {
                    continue;
                }

                kanvas.FillColor = warna;
                kanvas.FillCircle(KeLayarX(x), KeLayarY(y), JalurLingkar);
                kanvas.StrokeColor = Colors.White;
                kanvas.StrokeSize = JalurGaris;
                kanvas.DrawCircle(KeLayarX(x), KeLayarY(y), JalurLingkar);
            }
            // Label jalur di sebelah kanan titiknya.
            foreach (Noktah noktah in jalur.Label)
            {
                if (!Proyeksi(noktah.Sisi, noktah.X, noktah.Y, out float x, out float y))
                {
                    continue;
                }

                // Path name, plus its pin after two spaces when one exists.
                string teks = jalur.Pin.Length > 0 ? jalur.Nama + "  " + jalur.Pin : jalur.Nama;
                GambarKotakTeks(kanvas, KeLayarX(x) + 8f, KeLayarY(y), teks, "", warna, 12f);
            }
        }
    }

    /// <summary>
    /// Projected screen points of the current segment, reused by GambarJalur.
    /// </summary>
    private readonly List<PointF> titikRuas = new();

    private static Color WarnaJalur(Jalur jalur)
    {
        // No colour text falls back to the theme accent.
        if (jalur.Warna.Length == 0)
        {
            return Theme.Current.Accent;
        }

        // Unparseable colour text also falls back to the accent.
        try
        {
            return Color.FromArgb(jalur.Warna);
        }
        catch (Exception)
        {
            return Theme.Current.Accent;
        }
    }

    /// <summary>
    /// Gambar label komponen: lingkaran pada komponen, lalu garis ke kotak
    /// label berisi nama dan nilai bila huruf cukup besar.
    /// </summary>
    private void GambarLabel(ICanvas kanvas)
    {
        if (daftarLabel.Count == 0)
        {
            return;
        }

        // Label font in screen pixels; text is hidden below 6 px, leaving only dot circles.
        float huruf = hurufLabel * Scale;
        // Teks hanya digambar bila hurufnya cukup besar untuk dibaca.
        bool tampilTeks = huruf >= 6f;
        kanvas.FontSize = huruf;
        foreach (LabelBox label in daftarLabel)
        {
            // Dot circles have a fixed 4 px radius at any zoom.
            float px = KeLayarX(label.AnchorX), py = KeLayarY(label.AnchorY);
            kanvas.StrokeColor = Theme.Current.Accent;
            kanvas.StrokeSize = 1.5f;
            kanvas.DrawCircle(px, py, 4f);
            if (!tampilTeks)
            {
                continue;
            }

            kanvas.StrokeColor = Theme.Current.Accent;
            // Leader width grows with zoom but never goes below 0.8 px.
            kanvas.StrokeSize = Math.Max(0.8f, hurufLabel * 0.12f * Scale);
            kanvas.DrawLine(px, py, KeLayarX(label.LineEndX), KeLayarY(label.LineEndY));
            float x = KeLayarX(label.BoxX);
            float y = KeLayarY(label.BoxY);
            float lebar = label.BoxWidth * Scale;
            float tinggi = label.BoxHeight * Scale;
            kanvas.FillColor = Theme.Current.Surface.WithAlpha(0.94f);
            kanvas.StrokeColor = Theme.Current.Accent;
            kanvas.StrokeSize = 1f;
            kanvas.FillRoundedRectangle(x, y, lebar, tinggi, huruf * 0.25f);
            kanvas.DrawRoundedRectangle(x, y, lebar, tinggi, huruf * 0.25f);
            kanvas.FontColor = Theme.Current.TextPrimary;
            // Name sits at the left with padding and the value at the right edge of the same box.
            kanvas.DrawString(label.Name, x + huruf * 0.45f, y, lebar, tinggi,
                HorizontalAlignment.Left, VerticalAlignment.Center);
            if (label.Value.Length > 0)
            {
                kanvas.FontColor = Theme.Current.Accent;
                kanvas.DrawString(label.Value, x, y, lebar - huruf * 0.45f, tinggi,
                    HorizontalAlignment.Right, VerticalAlignment.Center);
            }
        }
    }

    /// <summary>
    /// Denah konektor: garis dari tiap pin ke kotak berwarna berisi nilai dan
    /// nama, serta judul denah di atasnya.
    /// </summary>
    private void GambarKonektor(ICanvas kanvas)
    {
        if (daftarKonektor.Count == 0)
        {
            return;
        }

        // All map sizes scale from scene units to screen pixels.
        float skala = Scale;
        float huruf = tinggiBaris * skala;
        float ukuranTeks = hurufKonektor * skala;
        float lebarKolomNilai = lebarNilai * skala;
        float lebarKolomNama = lebarNama * skala;
        // When the highlighted point is one of the pins, other pins are faded.
        bool adaSorot = false;
        foreach (ConnectorLine garis in daftarKonektor)
        {
            if (ReferenceEquals(garis.Pin, Sorot))
            {
                adaSorot = true;
            }
        }
        // Text is skipped below 4 px; lines and boxes are still drawn.
        bool tampilTeks = ukuranTeks >= 4f;

        // Set here and reset at the end, because later layers change only the font size.
        kanvas.Font = new Microsoft.Maui.Graphics.Font("Consolas", 700);
        kanvas.FontSize = ukuranTeks;
        foreach (ConnectorLine garis in daftarKonektor)
        {
            bool disorot = ReferenceEquals(garis.Pin, Sorot);
            // Others drop to 35% alpha only while some pin is highlighted.
            float alfa = adaSorot && !disorot ? 0.35f : 1f; // Pin yang tak disorot dipudarkan
            Color warna = garis.PinColor.WithAlpha(alfa);
            float dasarX = KeLayarX(garis.BaseX), dasarY = KeLayarY(garis.BaseY);
            float sikuX = KeLayarX(garis.ElbowX), sikuY = KeLayarY(garis.ElbowY);
            kanvas.StrokeColor = warna;
            kanvas.StrokeSize = Math.Max(1f, huruf * 0.16f);
            kanvas.DrawLine(dasarX, dasarY, sikuX, sikuY);
            kanvas.FillColor = warna;
            kanvas.FillCircle(dasarX, dasarY, huruf * 0.30f);
            kanvas.StrokeColor = HitamPapan.WithAlpha(alfa);
            kanvas.StrokeSize = Math.Max(0.5f, huruf * 0.06f);
            kanvas.DrawCircle(dasarX, dasarY, huruf * 0.30f);
            kanvas.FillColor = HitamPapan.WithAlpha(alfa);
            kanvas.FillCircle(sikuX, sikuY, huruf * 0.22f);
            // Kotak nilai di dekat siku, kotak nama di ujung luar.
            float kotakX = garis.Direction > 0 ? sikuX : sikuX - lebarKolomNilai - lebarKolomNama;
            float nilaiX = garis.Direction > 0 ? sikuX : sikuX - lebarKolomNilai;
            float namaX = garis.Direction > 0 ? sikuX + lebarKolomNilai : sikuX - lebarKolomNilai - lebarKolomNama;
            float kotakY = sikuY - huruf / 2f;
            kanvas.FillColor = warna;
            kanvas.FillRectangle(kotakX, kotakY, lebarKolomNilai + lebarKolomNama, huruf);
            // Darkens the value column over the pin colour.
            kanvas.FillColor = Colors.Black.WithAlpha(0.3f * alfa);
            kanvas.FillRectangle(nilaiX, kotakY, lebarKolomNilai, huruf);
            if (tampilTeks)
            {
                kanvas.FontColor = Colors.White.WithAlpha(alfa);
                kanvas.DrawString(garis.ValueText, nilaiX, kotakY, lebarKolomNilai, huruf,
                    HorizontalAlignment.Center, VerticalAlignment.Center);
                kanvas.DrawString(garis.NameText, namaX, kotakY, lebarKolomNama, huruf,
                    HorizontalAlignment.Center, VerticalAlignment.Center);
            }
            // White outline marks the highlighted pin's box.
            if (disorot)
            {
                kanvas.StrokeColor = Colors.White;
                kanvas.StrokeSize = Math.Max(1.5f, huruf * 0.12f);
                kanvas.DrawRectangle(kotakX, kotakY, lebarKolomNilai + lebarKolomNama, huruf);
            }
        }

        float judX = KeLayarX(judulX), judY = KeLayarY(judulY);
        float lebarJud = lebarJudul * skala, tinJud = tinggiJudul * skala;
        kanvas.FillColor = Color.FromArgb("#f39a2e");
        kanvas.FillRoundedRectangle(judX, judY, lebarJud, tinJud, tinJud / 2f);
        // Title text is drawn only when at least 5 px; the pill is always drawn.
        if (tinggiBaris * 1.5f * skala >= 5f)
        {
            kanvas.Font = Microsoft.Maui.Graphics.Font.DefaultBold;
            kanvas.FontSize = tinggiBaris * 1.5f * skala;
            kanvas.FontColor = HitamPapan;
            kanvas.DrawString(teksJudul, judX, judY, lebarJud, tinJud,
                HorizontalAlignment.Center, VerticalAlignment.Center);
        }
        // Restores the default font for the label layer, which sets only FontSize.
        kanvas.Font = Microsoft.Maui.Graphics.Font.Default;
    }

    /// <summary>Animasi komponen yang disorot: denyutan, lingkaran putus-putus, dan kursor.</summary>
    private void GambarSorot(ICanvas kanvas)
    {
        if (Sorot == null)
        {
            return;
        }

        // Points on sides with no sheet get no highlight.
        if (!Proyeksi(Sorot.Sisi, Sorot.X, Sorot.Y, out float x, out float y))
        {
            return;
        }

        float sx = KeLayarX(x), sy = KeLayarY(y);
        // Di denah konektor, sorotan cukup berupa denyut pada pin-nya.
        foreach (ConnectorLine garis in daftarKonektor)
        {
            // Map pins get only a white ring growing from 8 to 22 px and fading as Fase rises.
            if (ReferenceEquals(garis.Pin, Sorot))
            {
                kanvas.StrokeColor = Colors.White.WithAlpha(1 - Fase);
                kanvas.StrokeSize = 2f;
                kanvas.DrawCircle(sx, sy, 8 + Fase * 14);
                return;
            }
        }
        // Elsewhere an accent ring grows from 12 to 28 px and fades, around a dashed ring of fixed
        // radius 16.
        kanvas.StrokeColor = Theme.Current.Accent.WithAlpha(1 - Fase);
        kanvas.StrokeSize = 2f;
        kanvas.DrawCircle(sx, sy, 12 + Fase * 16);
        kanvas.StrokeColor = Theme.Current.Accent;
        kanvas.StrokeSize = 2f;
        kanvas.StrokeDashPattern = PolaSorot;
        kanvas.StrokeDashOffset = Fase * 6;
        kanvas.DrawCircle(sx, sy, 16);
        kanvas.StrokeDashPattern = null;
        kanvas.StrokeDashOffset = 0;
        kanvas.StrokeSize = JalurGaris;
        // Kursor silang pendek.
        kanvas.DrawLine(sx - 24, sy, sx - 8, sy);
        // Crosshair arms run from 8 to 24 px, leaving the centre dot clear.
        kanvas.DrawLine(sx + 8, sy, sx + 24, sy);
        kanvas.DrawLine(sx, sy - 24, sx, sy - 8);
        kanvas.DrawLine(sx, sy + 8, sx, sy + 24);
        kanvas.FillColor = Theme.Current.Accent;
        kanvas.FillCircle(sx, sy, 3.5f);
        // Highlight box uses the same " ?" marker as labels and connectors when the point is
        // uncertain.
        string teksSorot = Sorot.Nama + (Sorot.Pasti ? "" : " ?");
        GambarKotakTeks(kanvas, sx + 26, sy - 26, teksSorot, Sorot.Nilai, Theme.Current.Accent, 13f);
    }

    /// <summary>
    /// Draws a rounded text box with its top-left at (x, y) in screen pixels, name left and
    /// optional value right in the given colour.
    /// </summary>
    private static void GambarKotakTeks(ICanvas kanvas, float x, float y, string nama, string nilai, Color warna, float ukuran)
    {
        kanvas.FontSize = ukuran;
        float padding = ukuran * 0.5f, tinggi = ukuran * 1.7f;
        // Width is estimated at 0.6×size per character, with two extra for the gap. "U3" and "5V"
        // at 13 give 6×7.8+13 = 59.8.
        float lebar = (nama.Length + (nilai.Length > 0 ? nilai.Length + 2 : 0)) * ukuran * 0.6f + padding * 2f;
        kanvas.FillColor = Theme.Current.Surface.WithAlpha(0.94f);
        kanvas.StrokeColor = warna;
        kanvas.StrokeSize = 1f;
        kanvas.FillRoundedRectangle(x, y, lebar, tinggi, 4f);
        kanvas.DrawRoundedRectangle(x, y, lebar, tinggi, 4f);
        kanvas.FontColor = Theme.Current.TextPrimary;
        kanvas.DrawString(nama, x + padding, y, lebar, tinggi, HorizontalAlignment.Left, VerticalAlignment.Center);
        if (nilai.Length == 0)
        {
            return;
        }
        kanvas.FontColor = warna;
        kanvas.DrawString(nilai, x, y, lebar - padding, tinggi, HorizontalAlignment.Right, VerticalAlignment.Center);
    }

    /// <summary>
    /// Matches a group ending in LEFT/RIGHT/TOP/BOTTOM ROW, with optional trailing spaces.
    /// </summary>
    private static readonly Regex PolaBaris = new(@"(LEFT|RIGHT|TOP|BOTTOM)\s+ROW\s*$", RegexOptions.IgnoreCase);
    private static readonly Color[] WarnaPin = {
        Color.FromArgb("#6aa84f"), Color.FromArgb("#b8962e"), Color.FromArgb("#e8862a"),
        Color.FromArgb("#d8343a"), Color.FromArgb("#c2185b"), Color.FromArgb("#8e44ad"),
        Color.FromArgb("#5b3cc4"), Color.FromArgb("#2f5bb7"), Color.FromArgb("#4a7bbd"),
        Color.FromArgb("#2a9d8f"), Color.FromArgb("#2ba6c4"), Color.FromArgb("#9c5a2a"),
    };
    /// <summary>
    /// Dash and gap for the moving white overlay on paths.
    /// </summary>
    private static readonly float[] PolaJalur = { 2f, 4f };
    private static readonly Color HitamPapan = Color.FromArgb("#111111");
    /// <summary>
    /// Fine dashes for the fixed highlight ring.
    /// </summary>
    private static readonly float[] PolaSorot = { 1.5f, 1.5f };

    /// <summary>Satu lembar foto sisi papan di adegan.</summary>
    private sealed class SceneEntry
    {
        /// <summary>
        /// Start of the sheet along the unrotated strip, in scene units.
        /// </summary>
        public float Offset;
        public float ScaledWidth;
        /// <summary>
        /// Source dimensions define the coordinate space of photo points for this side.
        /// </summary>
        public float SourceWidth;
        public float SourceHeight;
        public IImage? Image;
        public string Side = "";
    }

    /// <summary>Kotak label komponen beserta titik sandarnya.</summary>
    private sealed class LabelBox
    {
        /// <summary>
        /// Anchor is the component's scene point; the box is positioned and sized in scene units.
        /// </summary>
        public float AnchorX;
        public float AnchorY;
        public float BoxX;
        public float BoxY;
        public float BoxWidth;
        public float BoxHeight;
        /// <summary>
        /// Scene point where the leader meets the box.
        /// </summary>
        public float LineEndX;
        public float LineEndY;
        public string Name = "";
        public string Value = "";
    }

    /// <summary>Garis konektor dari pin ke kotak nama dan nilainya.</summary>
    private sealed class ConnectorLine
    {
        /// <summary>
        /// Pin is compared by reference with Sorot to detect the highlight.
        /// </summary>
        public Titik Pin;
        public float BaseX;
        public float BaseY;
        public float ElbowX;
        public float ElbowY;
        /// <summary>
        /// +1 when the boxes extend right of the elbow, −1 when they extend left.
        /// </summary>
        public int Direction;
        public Color PinColor;
        public string NameText = "";
        public string ValueText = "";
    }

    /// <summary>Pin yang telah diproyeksikan ke koordinat adegan.</summary>
    private sealed class ProjectedPin
    {
        /// <summary>
        /// Pin with its position in the rotated scene.
        /// </summary>
        public Titik Pin;
        public float ProjectedX;
        public float ProjectedY;
    }
}
