/*
 * Holds one parsed board and derives its bounds and filled outline shape, then traces chains of
 * nets linked through series components. Parse hands the bytes to the loader, and Rebuild computes
 * component bounds and a box from pads widened by outline lines. BuildOutlinePolygons draws the
 * outline lines onto a cell grid and flood-fills the outside from the border. Flood then marks
 * large pad-free pockets as outside, and the remaining cell edges are traced, smoothed, thinned,
 * mapped back and offset. JalurSeri walks outward from one net, breadth first, through two-, four-
 * or six-pad components, and reports the nets it reaches with their depth and entry pad.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrorio.Lite.App.Analysis;

namespace Valrorio.Lite.App.BoardViewer;

/// <summary>
/// 基板データ：部品・ネット・パッド・外形線・シルク線と円弧、および外形線から作った基板の多角形。
/// </summary>
public sealed class BoardData
{
    public string Name { get; init; } = "BOARD";
    /// <summary>
    /// Keys compare case-insensitively, so component names differing only in letter case share one
    /// entry.
    /// </summary>
    public Dictionary<string, ComponentInfo> Components { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<int, NetInfo> Nets { get; } = new();
    public List<Pad> Pads { get; } = new();
    public List<BoardLine> OutlineLines { get; } = new();
    public List<BoardLine> SilkLines { get; } = new();
    public List<BoardArc> SilkArcs { get; } = new();
    /// <summary>外形線から塗りつぶしで求めた基板の多角形（セル座標を基板座標に戻し、外向きにずらしたもの）。</summary>
    public List<List<(double X, double Y)>> OutlinePolygons { get; } = new();
    /// <summary>
    /// The four bounds are set only by Rebuild and stay 0 until it runs with at least one pad;
    /// Width and Height derive from them.
    /// </summary>
    public double MinX { get; private set; }
    public double MinY { get; private set; }
    public double MaxX { get; private set; }
    public double MaxY { get; private set; }
    public double Width => MaxX - MinX;
    public double Height => MaxY - MinY;

    /// <summary>Papan terakhir yang dibagikan ke halaman Board View, dengan kuncinya.</summary>
    public static BoardData? Terbagi { get; private set; }
    public static string IdTerbagi { get; private set; } = "";

    /// <summary>Urai board.json (byte) menjadi papan; tanpa isi = papan kosong bernama itu.</summary>
    public static BoardData Parse(byte[]? json, string nama)
    {
        // Null or empty bytes give a board with no parts and zero bounds; a null name falls back
        // to "BOARD" here and in the loader call.
        if (json == null || json.Length == 0) return new BoardData { Name = nama ?? "BOARD" };
        using var ms = new System.IO.MemoryStream(json, false);
        return BoardLoader.LoadBoardJson(ms, nama ?? "BOARD");
    }

    /// <summary>Bagikan papan ini ke halaman Board View supaya tidak diurai ulang.</summary>
    public void BagikanKeBoardView(string id)
    {
        Terbagi = this;
        IdTerbagi = id ?? "";
    }

    internal void Rebuild()
    {
        // Component bounds are computed even when there are no pads, because Seberang reads each
        // component's extent and centre.
        foreach (ComponentInfo c in Components.Values)
            c.ComputeBounds();
        // With no pads, neither the bounds nor OutlinePolygons are recomputed, so both keep
        // whatever they held before.
        if (Pads.Count == 0)
            return;
        MinX = Pads.Min(p => p.X);
        MinY = Pads.Min(p => p.Y);
        MaxX = Pads.Max(p => p.X);
        MaxY = Pads.Max(p => p.Y);
        foreach (BoardLine ln in OutlineLines)
        {
            // 外形線がパッドの範囲より外にあれば、範囲を外形線まで広げる。
            MinX = Math.Min(MinX, Math.Min(ln.X1, ln.X2));
            MaxX = Math.Max(MaxX, Math.Max(ln.X1, ln.X2));
            MinY = Math.Min(MinY, Math.Min(ln.Y1, ln.Y2));
            MaxY = Math.Max(MaxY, Math.Max(ln.Y1, ln.Y2));
        }
        BuildOutlinePolygons();
    }

    /// <summary>
    /// 基板の塗りつぶし: 外形線をセルの占有マスクに描き、外周から外側の空間を塗りつぶす。
    /// 外側に届かなかったセルの境界エッジをつないで多角形にし、平滑化・共線点の間引き・外向きのずらしを行う。
    /// </summary>
    private void BuildOutlinePolygons()
    {
        OutlinePolygons.Clear();
        if (OutlineLines.Count < 3 || Width <= 0 || Height <= 0)
            return;
        // The cell is about 1/550 of the longer side, never below 0.03; e.g. a 110 × 80 board
        // gives cell 0.2, cols 550+6 = 556 and rows 400+6 = 406, the +6 being a three-cell margin
        // on each side.
        double cell = Math.Max(0.03, Math.Max(Width, Height) / 550);
        int cols = (int)(Width / cell) + 6;
        int rows = (int)(Height / cell) + 6;
        // Grids under 8 cells on a side or over four million cells produce no polygons.
        if (cols < 8 || rows < 8 || (long)cols * rows > 4_000_000)
            return;
        var sealed_ = new bool[rows, cols];
        foreach (BoardLine ln in OutlineLines)
        {
            double span = Math.Sqrt((ln.X2 - ln.X1) * (ln.X2 - ln.X1) + (ln.Y2 - ln.Y1) * (ln.Y2 - ln.Y1));
            // Samples are spaced 0.7 cell apart so no cell along the line is skipped; e.g. span
            // 1.0 with cell 0.2 gives (int)(1/0.14) = 7 steps, i.e. 8 samples.
            int steps = Math.Max(1, (int)(span / (cell * 0.7)));
            for (int i = 0; i <= steps; i++)
            {
                double t = i / (double)steps;
                PaintBoardCell(ln.X1 + ((ln.X2 - ln.X1) * t), ln.Y1 + ((ln.Y2 - ln.Y1) * t));
            }
        }
        void PaintBoardCell(double x, double y)
        {
            // The +3 matches the margin, and painting a 3×3 block makes each wall about three
            // cells thick, closing small gaps between line ends. A painted index never reaches the
            // outermost row or column, so the border cells stay unpainted.
            int pc = (int)((x - MinX) / cell) + 3;
            int pr = (int)((y - MinY) / cell) + 3;
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                {
                    int row = pr + dr;
                    int col = pc + dc;
                    if (row >= 0 && row < rows && col >= 0 && col < cols)
                        sealed_[row, col] = true;
                }
        }

        // 外周のセルから、外形線に塞がれていない空間を外側として塗りつぶす。
        var openMask = new bool[rows, cols];
        // Every border cell seeds the fill, which spreads through 4-neighbours; walls stop it.
        var bfs = new Queue<(int R, int C)>();
        for (int c = 0; c < cols; c++) { Open(0, c); Open(rows - 1, c); }
        for (int r = 0; r < rows; r++) { Open(r, 0); Open(r, cols - 1); }
        while (bfs.Count > 0)
        {
            (int r, int c) = bfs.Dequeue();
            if (r + 1 < rows) Open(r + 1, c);
            if (r - 1 >= 0) Open(r - 1, c);
            if (c + 1 < cols) Open(r, c + 1);
            if (c - 1 >= 0) Open(r, c - 1);
        }
        // Painted and already-opened cells are skipped, so each cell is queued at most once.
        void Open(int r, int c)
        {
            if (sealed_[r, c] || openMask[r, c])
                return;
            openMask[r, c] = true;
            bfs.Enqueue((r, c));
        }
        // Flood turns large enclosed pockets without pads into outside cells too, so they later
        // become separate rings inside the board.
        Flood(sealed_, openMask, cols, rows, cell);
        // 外側でないセルの境界エッジを有向に集め、つないで閉じたループにする。
        bool Sealed(int r, int c) => r >= 0 && r < rows && c >= 0 && c < cols && !openMask[r, c];
        // Keys and values are grid corners as (column, row); each list holds the corners reached
        // by outgoing edges.
        var edgesOf = new Dictionary<(int, int), List<(int, int)>>();
        void AddDir((int, int) from, (int, int) to)
        {
            if (!edgesOf.TryGetValue(from, out List<(int, int)>? lst))
                edgesOf[from] = lst = new List<(int, int)>(1);
            lst.Add(to);
        }
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                if (openMask[r, c])
                    continue;
                // For each non-outside cell, a side that faces an outside cell or the grid edge is
                // added in a fixed turning order: top left→right, bottom right→left, left upward,
                // right downward. Sides shared by two board cells are never added, so only region
                // borders remain.
                if (!Sealed(r - 1, c)) AddDir((c, r), (c + 1, r));
                if (!Sealed(r + 1, c)) AddDir((c + 1, r + 1), (c, r + 1));
                if (!Sealed(r, c - 1)) AddDir((c, r + 1), (c, r));
                if (!Sealed(r, c + 1)) AddDir((c + 1, r), (c + 1, r + 1));
            }
        var loops = new List<List<(int X, int Y)>>();
        // Picks any corner with edges left, follows the last outgoing edge and removes it, and
        // drops a corner once its list is empty; the walk stops on returning to the start or when
        // no edge leads on.
        while (edgesOf.Count > 0)
        {
            (int, int) first = default;
            foreach (var k in edgesOf.Keys) { first = k; break; }
            var loop = new List<(int, int)> { first };
            (int, int) cur = first;
            while (edgesOf.TryGetValue(cur, out List<(int, int)>? outs) && outs.Count > 0)
            {
                (int, int) next = outs[outs.Count - 1];
                outs.RemoveAt(outs.Count - 1);
                if (outs.Count == 0)
                    edgesOf.Remove(cur);
                if (next == first)
                    break;
                loop.Add(next);
                cur = next;
            }
            // A ring needs at least four corners, the count for a single isolated cell.
            if (loop.Count >= 4)
                loops.Add(loop);
        }
        foreach (List<(int X, int Y)> loop in loops)
        {
            int n = loop.Count;
            var sx = new double[n]; var sy = new double[n];
            for (int i = 0; i < n; i++) { sx[i] = loop[i].X; sy[i] = loop[i].Y; }
            // セルの階段を5点移動平均で3回平滑化する。
            var tx = new double[n]; var ty = new double[n];
            // Each pass replaces a point by the circular mean of itself and two neighbours on each
            // side; the array swap keeps the latest result in sx/sy.
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < n; i++)
                {
                    double ax = 0, ay = 0;
                    for (int k = -2; k <= 2; k++)
                    {
                        int j = (i + k + n) % n;
                        ax += sx[j]; ay += sy[j];
                    }
                    tx[i] = ax / 5; ty[i] = ay / 5;
                }
                (sx, tx) = (tx, sx);
                (sy, ty) = (ty, sy);
            }
            // 前後の点を結ぶ線からの距離が許容値以下の点（共線点）を間引き、基板座標に戻す。
            double tol = cell * 0.15;
            var cleaned = new List<(double X, double Y)>(n / 2 + 8);
            for (int i = 0; i < n; i++)
            {
                int a = (i - 1 + n) % n;
                int b = (i + 1) % n;
                double abx = sx[b] - sx[a], aby = sy[b] - sy[a];
                double len = Math.Sqrt((abx * abx) + (aby * aby));
                double dev = len < 1e-9 ? 0 : Math.Abs(((sx[i] - sx[a]) * aby) - ((sy[i] - sy[a]) * abx)) / len;
                if (dev > tol)
                    cleaned.Add((MinX + ((sx[i] - 3) * cell), MinY + ((sy[i] - 3) * cell)));
            }
            if (cleaned.Count >= 3)
                OutlinePolygons.Add(OffsetRing(cleaned, 1.5 * cell));
        }
    }

    /// <summary>外側にも外形線にも属さない空間のうち、パッドを含まず十分に大きいものを外側として扱う。</summary>
    private void Flood(bool[,] mask, bool[,] open, int cols, int rows, double cell)
    {
        // パッドのあるセルを印す。
        var solid = new bool[rows, cols];
        // Pad cells use the same index mapping as the wall painting, so a pad lands in the cell
        // that holds its centre.
        foreach (Pad p in Pads)
        {
            int c = (int)((p.X - MinX) / cell) + 3;
            int r = (int)((p.Y - MinY) / cell) + 3;
            if (c >= 0 && c < cols && r >= 0 && r < rows)
                solid[r, c] = true;
        }
        // around counts cells that are neither outside nor wall: the board interior plus any
        // enclosed pockets.
        int around = 0;
        for (int rr = 0; rr < rows; rr++)
            for (int cc = 0; cc < cols; cc++)
                if (!open[rr, cc] && !mask[rr, cc])
                    around++;
        // A pocket needs max(30, 0.5% of around) cells to be reopened; e.g. around = 200000 gives
        // keep = 1000.
        int keep = Math.Max(30, (int)(around * 0.005));
        var gap = new bool[rows, cols];
        var comp = new Queue<(int R, int C)>();
        var members = new List<(int R, int C)>();
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                if (open[r, c] || mask[r, c] || gap[r, c])
                    continue;
                members.Clear();
                bool hit = false;
                gap[r, c] = true;
                comp.Enqueue((r, c));
                while (comp.Count > 0)
                {
                    (int rr, int cc) = comp.Dequeue();
                    members.Add((rr, cc));
                    if (solid[rr, cc])
                        hit = true;
                    for (int k = 0; k < 4; k++)
                    {
                        int nr = rr + (k == 0 ? 1 : (k == 1 ? -1 : 0));
                        int nc = cc + (k == 2 ? 1 : (k == 3 ? -1 : 0));
                        if (nr >= 0 && nr < rows && nc >= 0 && nc < cols && !open[nr, nc] && !mask[nr, nc] && !gap[nr, nc])
                        {
                            gap[nr, nc] = true;
                            comp.Enqueue((nr, nc));
                        }
                    }
                }
                // Only a 4-connected pocket with no pad cell and at least keep cells becomes
                // outside; smaller or pad-bearing ones stay part of the board.
                if (!hit && members.Count >= keep)
                    foreach ((int rr, int cc) in members)
                        open[rr, cc] = true;
            }
    }
    /// <summary>
    /// 各点を前後の点を結ぶ方向の法線に沿って距離 d だけずらす。
    /// </summary>
    private static List<(double X, double Y)> OffsetRing(List<(double X, double Y)> pts, double d)
    {
        int n = pts.Count;
        var res = new List<(double X, double Y)>(n);
        for (int i = 0; i < n; i++)
        {
            (double X, double Y) a = pts[(i - 1 + n) % n];
            (double X, double Y) b = pts[(i + 1) % n];
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len = Math.Sqrt((dx * dx) + (dy * dy));
            // When the two neighbours coincide there is no direction, so the point is kept
            // unmoved.
            if (len < 1e-12)
            {
                res.Add(pts[i]);
                continue;
            }
            // Moves the point by d along (−dy, dx)/len, the normal of the chord from the previous
            // to the next point; which side that is follows the ring's winding.
            res.Add((pts[i].X - (dy / len * d), pts[i].Y + (dx / len * d)));
        }
        return res;
    }
}

/// <summary>
/// 直列部品を介してネットをたどり、つながる先のネットを列挙する。
/// </summary>
public static class JalurSeri
{
    /// <summary>
    /// Default pad-count threshold, used when no catalog entry is found or its value is 0 or less.
    /// </summary>
    public const int AmbangRel = 24;
    /// <summary>
    /// Upper bound on the nets returned by one trace.
    /// </summary>
    public const int MaksNet = 32;

    /// <summary>選択中のソリューションファイルの設定でたどる。</summary>
    public static List<Sambungan> Lanjutan(BoardData papan, NetInfo awal)
    {
        // With no catalog match the chain text is empty, which RantaiAktif rejects, so the result
        // is an empty list.
        KatalogSolusi.Peran? cocok = KatalogSolusi.PeranBerkas(PilihanSolusi.Berkas);
        return Lanjutan(papan, awal,
            cocok is null ? "" : cocok.Rantai,
            cocok is null || cocok.AmbangRel <= 0 ? AmbangRel : cocok.AmbangRel,
            false);
    }

    /// <summary>
    /// 開始ネットから幅優先でたどる。パッド数が ambangRel 以上のネットは、インダクターを通す設定のとき以外は越えない。
    /// </summary>
    public static List<Sambungan> Lanjutan(BoardData papan, NetInfo awal, string rantai,
        int ambangRel, bool induktorLewatRel = false)
    {
        var hasil = new List<Sambungan>();
        if (papan is null || awal is null)
            return hasil;
        if (!RantaiAktif(rantai))
            return hasil;
        // The start net is visited from the outset, so it never appears among the results.
        var dikunjungi = new HashSet<int> { awal.Id };
        var antre = new Queue<Sambungan>();
        antre.Enqueue(new Sambungan(awal, 0));
        while (antre.Count > 0 && hasil.Count < MaksNet)
        {
            (NetInfo saat, int dalam) = antre.Dequeue();
            // When inductor passing is on and the current net has at least ambangRel pads, only
            // inductors are crossed out of it.
            bool lewatRel = induktorLewatRel && saat.Pads.Count >= ambangRel;
            foreach (Pad pad in saat.Pads)
            {
                ComponentInfo komp = pad.Component;
                if (!CocokKomp(komp.Name, rantai))
                    continue;
                // Class 3 is the value CocokKomp matches to the "induktor" token.
                bool induktor = induktorLewatRel && BoardDrawable.ClassifyComponent(komp.Name) == 3;
                if (lewatRel && !induktor)
                    continue;
                Pad? seberang = Seberang(komp, pad);
                if (seberang is null)
                    continue;
                NetInfo? lain = seberang.Net;
                if (lain is null || lain.Id == saat.Id)
                    continue;
                // A net is marked visited before the ground, NC and size checks, so a net rejected
                // once is not tried again by another path.
                if (!dikunjungi.Add(lain.Id))
                    continue;
                if (lain.IsGround || lain.IsNc)
                    continue;
                // Nets at or above the threshold are entered only through an inductor, and only
                // when inductor passing is on.
                if (lain.Pads.Count >= ambangRel && !induktor)
                    continue;
                // The same net is reported and queued with depth one more than its parent; Masuk
                // is the opposite pad, which sits on the reached net.
                hasil.Add(new Sambungan(lain, dalam + 1) { Masuk = seberang });
                antre.Enqueue(new Sambungan(lain, dalam + 1) { Masuk = seberang });
                // This inner break and the outer loop condition together cap the result at MaksNet
                // entries.
                if (hasil.Count >= MaksNet)
                    break;
            }
        }
        return hasil;
    }

    /// <summary>
    /// 部品の反対側のパッド。2端子はもう一方、4・6端子は部品の中心に対して反対側で最も近いパッド。
    /// </summary>
    public static Pad? Seberang(ComponentInfo komp, Pad pad)
    {
        int n = komp.Pads.Count;
        // Only 2, 4 or 6 pads qualify; odd counts and more than six give null.
        if (n < 2 || n > 6 || (n & 1) != 0)
            return null;
        if (n == 2)
            return ReferenceEquals(komp.Pads[0], pad) ? komp.Pads[1] : komp.Pads[0];
        // 部品の長辺方向に対して反対側の位置
        bool horizontal = komp.MaxX - komp.MinX >= komp.MaxY - komp.MinY;
        // The pad is mirrored through the centre across the long axis. E.g. a horizontal part with
        // centre Y 5 and a pad at (1, 4) gives target (1, 6), and the nearest other pad to that
        // point wins.
        double pasX = horizontal ? pad.X : (2 * komp.CenterX) - pad.X;
        double pasY = horizontal ? (2 * komp.CenterY) - pad.Y : pad.Y;
        Pad? sebrang = null;
        double terbaik = double.MaxValue;
        foreach (Pad q in komp.Pads)
        {
            if (ReferenceEquals(q, pad))
                continue;
            double ex = q.X - pasX;
            double ey = q.Y - pasY;
            double d = (ex * ex) + (ey * ey);
            if (d < terbaik)
            {
                terbaik = d;
                sebrang = q;
            }
        }
        return sebrang;
    }

    private static bool CocokKomp(string name, string rantai)
    {
        int k = BoardDrawable.ClassifyComponent(name);
        // Classes outside 1–4 are never crossed, whatever the chain text says.
        if (k < 1 || k > 4)
            return false;
        string r = (rantai ?? "").Trim().ToLowerInvariant();
        if (r == "semua")
            return true;
        bool adaToken = false;
        // Unknown tokens are ignored, and if no known token appears any class 1–4 passes. E.g.
        // "resistor+induktor" passes classes 2 and 3 but not 1, while "xyz" passes all four.
        foreach (string t in r.Split(rantaiPemisah, StringSplitOptions.RemoveEmptyEntries))
        {
            if (t == "semua")
                return true;
            int p = t switch
            {
                "resistor" => 2,
                "induktor" => 3,
                "filter" => 4,
                "kapasitor" or "capasitor" or "capacitor" => 1,
                _ => 0,
            };
            if (p != 0)
            {
                adaToken = true;
                if (p == k)
                    return true;
            }
        }
        return !adaToken;
    }

    private static bool RantaiAktif(string rantai)
    {
        string r = (rantai ?? "").Trim().ToLowerInvariant();
        // Empty text, "mati" or "false", after trimming and lower-casing, turns tracing off.
        return r.Length > 0 && r != "mati" && r != "false";
    }

    private static readonly char[] rantaiPemisah = new[] { ',', '+', ';', ' ', '|' };

    /// <summary>
    /// たどった先のネット1つ分。Dalam は開始ネットからの段数、Masuk はこのネットに入った側のパッド。
    /// </summary>
    public readonly record struct Sambungan(NetInfo Net, int Dalam)
    {
        public Pad? Masuk { get; init; }
    }
}
