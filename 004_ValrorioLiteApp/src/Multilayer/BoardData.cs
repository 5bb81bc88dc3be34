using System.Globalization;
using System.Text;

namespace Valrorio.Lite.App.Multilayer;

/// <summary>
/// Papan multilayer dari <c>pins.csv</c> + <c>traces.csv</c> (dan <c>nets.csv</c> bila ada), satuan mm.
/// Baris pertama tiap berkas adalah kepala kolom (nama kolom tidak peka huruf, urutan bebas).
/// <list type="bullet">
/// <item><c>pins.csv</c>: refdes, footprint, side (top/bottom/both), pin, net, x, y, w, h, source, shape (rect/round), angle, meas.</item>
/// <item><c>traces.csv</c>: kind, layer, x1, y1, x2, y2, width, net, to. kind: <c>T</c> jalur (bawaan), <c>V</c> via di (x1, y1)
/// ukuran width dari lapisan layer sampai to, <c>E</c> ruas tepi papan (layer = nomor loop), <c>W</c> lipatan
/// (x1..x2 × y1..y2, width = ToMinX, layer = loop), <c>O</c> ruas garis badan komponen (net = refdes).</item>
/// <item><c>nets.csv</c>: net, desc.</item>
/// </list>
/// Lapisan tembaga bernomor 1..98 (1 = atas); lapisan <see cref="NomorPerisai"/> adalah kaleng perisai.
/// </summary>
public sealed class BoardData
{
    /// <summary>Nomor lapisan jalur kaleng perisai.</summary>
    public const int NomorPerisai = 99;

    public List<Component> Components { get; } = new();
    public List<Pad> Pads { get; } = new();
    public List<Via> Vias { get; } = new();
    public List<Trace> Traces { get; } = new();
    public List<Fold> Folds { get; } = new();
    /// <summary>Loop tepi papan, titik berurutan.</summary>
    public List<List<(float, float)>> EdgeLoops { get; } = new();
    public Dictionary<string, List<Pad>> Nets { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> NetDesc { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, List<Trace>> NetTraces { get; } = new(StringComparer.Ordinal);
    public Dictionary<int, List<Trace>> TracesByLayer { get; } = new();
    public Dictionary<string, List<Pad>> PadsBySource { get; } = new(StringComparer.Ordinal);
    /// <summary>Lapisan tembaga berurutan dari atas ke bawah.</summary>
    public List<int> CopperLayers { get; } = new();
    public int? ShieldLayer { get; private set; }
    /// <summary>Lapisan tembaga terluar (atas dan bawah).</summary>
    public List<int> SurfaceLayers { get; } = new();
    public bool HasCopper => CopperLayers.Count > 0;

    public string LayerName(int layer)
    {
        if (layer == ShieldLayer) return "SHIELD";
        if (CopperLayers.Count > 0 && layer == CopperLayers[0]) return "TOP";
        if (CopperLayers.Count > 1 && layer == CopperLayers[^1]) return "BOT";
        return "L" + layer.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Muat dari <paramref name="path"/> (pins.csv atau foldernya); traces.csv dan nets.csv dicari di folder yang sama.</summary>
    public static BoardData Load(string path)
    {
        string folder = Directory.Exists(path) ? path : Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        return Load(nama =>
        {
            string berkas = Path.Combine(folder, nama);
            return File.Exists(berkas) ? File.ReadAllBytes(berkas) : null;
        });
    }

    /// <summary>Muat dari penyedia isi berkas menurut nama (mis. isi paket); null = berkas tidak ada.</summary>
    public static BoardData Load(Func<string, byte[]?> ambil)
    {
        byte[] pins = ambil("pins.csv") ?? throw new FileNotFoundException("pins.csv tidak ada.", "pins.csv");
        byte[] traces = ambil("traces.csv") ?? throw new FileNotFoundException("traces.csv tidak ada.", "traces.csv");
        var board = new BoardData();
        board.BacaPins(Baris(pins));
        board.BacaTraces(Baris(traces));
        if (ambil("nets.csv") is { } nets)
        {
            foreach (var r in Baris(nets))
                if (r.Teks("net") is { Length: > 0 } net) board.NetDesc[net] = r.Teks("desc");
        }
        board.Susun();
        return board;
    }

    void BacaPins(IEnumerable<BarisCsv> baris)
    {
        var perRef = new Dictionary<string, Component>(StringComparer.Ordinal);
        foreach (var r in baris)
        {
            string refDes = r.Teks("refdes");
            if (!perRef.TryGetValue(refDes, out var komp))
            {
                komp = new Component { RefDes = refDes, Footprint = r.Teks("footprint"), Side = Sisi(r.Teks("side")) };
                perRef[refDes] = komp;
                Components.Add(komp);
            }
            var pad = new Pad
            {
                Number = r.Teks("pin"),
                Net = r.Teks("net"),
                X = r.Angka("x"),
                Y = r.Angka("y"),
                SizeA = r.Angka("w"),
                SizeB = r.Angka("h"),
                Source = r.Teks("source") is { Length: > 0 } s ? s : "?",
                Shape = r.Teks("shape").Equals("round", StringComparison.OrdinalIgnoreCase) ? PadShape.Round : PadShape.Rect,
                Angle = r.Angka("angle"),
                Meas = r.Teks("meas"),
                Owner = komp,
            };
            komp.Pads.Add(pad);
            Pads.Add(pad);
        }
    }

    static BoardSide Sisi(string s) => s.Trim().ToLowerInvariant() switch
    {
        "top" or "t" => BoardSide.Top,
        "bottom" or "bot" or "b" => BoardSide.Bottom,
        "both" => BoardSide.Both,
        _ => BoardSide.Unknown,
    };

    void BacaTraces(IEnumerable<BarisCsv> baris)
    {
        var loops = new SortedDictionary<int, List<(float, float)>>();
        var perRef = Components.GroupBy(c => c.RefDes).ToDictionary(g => g.Key, g => g.First());
        foreach (var r in baris)
        {
            string kind = r.Teks("kind").ToUpperInvariant();
            int layer = (int)r.Angka("layer");
            float x1 = r.Angka("x1"), y1 = r.Angka("y1"), x2 = r.Angka("x2"), y2 = r.Angka("y2"), width = r.Angka("width");
            switch (kind)
            {
                case "V":
                    Vias.Add(new Via { X = x1, Y = y1, Size = width, Net = r.Teks("net"), From = layer, To = (int)r.Angka("to") });
                    break;
                case "E":
                    if (!loops.TryGetValue(layer, out var titik)) loops[layer] = titik = new() { (x1, y1) };
                    // Segments chain end to start, so each adds only its end point.
                    titik.Add((x2, y2));
                    break;
                case "W":
                    Folds.Add(new Fold(x1, x2, y1, y2, width, layer));
                    break;
                case "O":
                    if (perRef.TryGetValue(r.Teks("net"), out var komp)) komp.Outline.Add((x1, y1, x2, y2));
                    break;
                default:
                    Traces.Add(new Trace { Layer = layer, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Width = width, Net = r.Teks("net") });
                    break;
            }
        }
        foreach (var titik in loops.Values)
        {
            // A closed loop repeats its start point at the end; the repeat is dropped.
            if (titik.Count > 1 && titik[0] == titik[^1]) titik.RemoveAt(titik.Count - 1);
            EdgeLoops.Add(titik);
        }
    }

    void Susun()
    {
        foreach (var komp in Components)
        {
            komp.UpdateCenter();
            komp.UpdateBody();
        }
        foreach (var pad in Pads)
        {
            if (pad.Net.Length > 0) Tambah(Nets, pad.Net, pad);
            Tambah(PadsBySource, pad.Source, pad);
        }
        foreach (var t in Traces)
        {
            Tambah(TracesByLayer, t.Layer, t);
            if (t.Net.Length > 0) Tambah(NetTraces, t.Net, t);
        }
        CopperLayers.AddRange(TracesByLayer.Keys.Concat(Vias.SelectMany(v => new[] { v.From, v.To }))
            .Where(l => l >= 1 && l < NomorPerisai).Distinct().OrderBy(l => l));
        if (TracesByLayer.ContainsKey(NomorPerisai)) ShieldLayer = NomorPerisai;
        if (CopperLayers.Count > 0) SurfaceLayers.Add(CopperLayers[0]);
        if (CopperLayers.Count > 1) SurfaceLayers.Add(CopperLayers[^1]);
    }

    static void Tambah<TKunci, TNilai>(Dictionary<TKunci, List<TNilai>> peta, TKunci kunci, TNilai nilai) where TKunci : notnull
    {
        if (!peta.TryGetValue(kunci, out var daftar)) peta[kunci] = daftar = new();
        daftar.Add(nilai);
    }

    /// <summary>Satu baris CSV dengan akses menurut nama kolom kepala.</summary>
    sealed class BarisCsv(Dictionary<string, int> kolom, List<string> sel)
    {
        public string Teks(string nama) => kolom.TryGetValue(nama, out int i) && i < sel.Count ? sel[i].Trim() : "";

        public float Angka(string nama) =>
            float.TryParse(Teks(nama), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
    }

    static IEnumerable<BarisCsv> Baris(byte[] isi)
    {
        using var pembaca = new StreamReader(new MemoryStream(isi), Encoding.UTF8, true);
        string? kepala = pembaca.ReadLine();
        if (kepala == null) yield break;
        var kolom = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var nama = Pisah(kepala);
        for (int i = 0; i < nama.Count; i++) kolom.TryAdd(nama[i].Trim(), i);
        string? baris;
        while ((baris = pembaca.ReadLine()) != null)
            if (baris.Trim().Length > 0) yield return new BarisCsv(kolom, Pisah(baris));
    }

    /// <summary>Pisah satu baris CSV; sel berkutip boleh memuat koma dan "" untuk kutip.</summary>
    static List<string> Pisah(string baris)
    {
        var hasil = new List<string>();
        var sel = new StringBuilder();
        bool kutip = false;
        for (int i = 0; i < baris.Length; i++)
        {
            char c = baris[i];
            if (kutip)
            {
                if (c == '"' && i + 1 < baris.Length && baris[i + 1] == '"') { sel.Append('"'); i++; }
                else if (c == '"') kutip = false;
                else sel.Append(c);
            }
            else if (c == '"') kutip = true;
            else if (c == ',') { hasil.Add(sel.ToString()); sel.Clear(); }
            else sel.Append(c);
        }
        hasil.Add(sel.ToString());
        return hasil;
    }
}
