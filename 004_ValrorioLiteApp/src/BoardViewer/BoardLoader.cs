/*
 * Reads a board into one BoardData model, either from three or four CSV tables or from a
 * board.json document, and writes that model back out as board.json. Both readers load nets first,
 * then pads. They create components on demand, link each pad to its net when the id is known, and
 * finish with Rebuild on the filled board. Files carry micrometres and the model keeps metres, so
 * the writer multiplies back and rounds to whole micrometres. CSV text goes through a lazy reader
 * that skips the header and splits quoted fields. JSON goes through tolerant helpers that turn
 * missing or mistyped values into zero or empty text.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Valrorio.Lite.App.BoardViewer;

/// <summary>
/// Muat papan dari CSV (komponen, nets, pads + nilai_ukur opsional) atau dari board.json
/// ke [BoardData], dan tulis board kembali sebagai board.json.
/// </summary>
public static class BoardLoader
{
    /// <summary>
    /// Every coordinate and size read from a file is multiplied by this, because files hold
    /// micrometres and the model holds metres.
    /// </summary>
    private const double UmKeMeter = 1e-6;
    private const double MeterKeUm = 1e6;

    /// <summary>
    /// Muat board contoh yang disertakan dalam paket aplikasi ({prefix}__*.csv).
    /// File nilai_ukur.csv bersifat opsional.
    /// </summary>
    public static async Task<BoardData> LoadEmbeddedAsync(string prefix = "SUB")
    {
        // The three required tables are opened without a guard, so any exception from opening a
        // missing one propagates and the whole load fails.
        using var komponenStream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(prefix + "__komponen.csv");
        using var netsStream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(prefix + "__nets.csv");
        using var padsStream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(prefix + "__pads.csv");

        // nilai_ukur.csv opsional; tidak ada = hanya nilai dari Pads.csv.
        Stream? nilaiUkurStream = null;
        // Any failure while opening the memo file is swallowed and leaves the stream null, which
        // Load treats as having no memo.
        try { nilaiUkurStream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(prefix + "__nilai_ukur.csv"); }
        catch { }
        // The board takes the prefix as its name, for example "SUB".
        try { return Load(komponenStream, netsStream, padsStream, prefix, nilaiUkurStream); }
        finally { nilaiUkurStream?.Dispose(); }
    }

    /// <summary>
    /// nilai_ukur.csv = memo nilai terukur per pin, dicocokkan lewat nama komponen + nama pin
    /// tanpa membedakan huruf besar/kecil. Memo hanya mengisi kolom yang masih kosong di Pads.csv.
    /// </summary>
    /// <param name="nilaiUkurCsv">Stream [nilai_ukur.csv]; null = tanpa memo.</param>
    public static BoardData Load(Stream komponenCsv, Stream netsCsv, Stream padsCsv, string name, Stream? nilaiUkurCsv = null)
    {
        var b = new BoardData { Name = name };

        // Nets are read first so that pads read later can be linked to them; a repeated id
        // replaces the earlier entry.
        foreach (var row in BacaBarisCsv(netsCsv))
        {
            if (row.Length < 2) continue;
            int netId = ToInt(row[0]);
            // ToInt returns 0 for text it cannot parse, so net 0 is only accepted when the cell
            // literally reads "0"; a cell such as "abc" is skipped.
            if (netId == 0 && row[0].Trim() != "0") continue; // id net bukan angka dilewati
            b.Nets[netId] = new NetInfo { Id = netId, Name = row[1].Trim() };
        }

        foreach (var row in BacaBarisCsv(komponenCsv))
        {
            if (row.Length < 1 || string.IsNullOrWhiteSpace(row[0])) continue;
            string refDes = row[0].Trim();
            // Column 3 holds the declared pin count, and a row with three or fewer cells gets 0. A
            // repeated reference designator replaces the earlier component.
            int declared = row.Length > 3 ? ToInt(row[3]) : 0;
            b.Components[refDes] = new ComponentInfo { Name = refDes, DeclaredPinCount = declared };
        }

        foreach (var row in BacaBarisCsv(padsCsv))
        {
            // A pad row needs ten columns: component, pin, pin name, X and Y in µm, four measured
            // values, and the net id in column 9.
            if (row.Length < 10 || string.IsNullOrWhiteSpace(row[0])) continue;
            string compName = row[0].Trim();
            // The component is registered before the coordinate check, so it stays on the board
            // even when this row is then skipped.
            if (!b.Components.TryGetValue(compName, out var comp))
            {
                comp = new ComponentInfo { Name = compName }; // komponen cuma ada di Pads.csv
                b.Components[compName] = comp;
            }

            // A row whose X or Y is not an invariant-culture number is dropped entirely.
            if (!double.TryParse(row[3], CultureInfo.InvariantCulture, out double xUm)
                || !double.TryParse(row[4], CultureInfo.InvariantCulture, out double yUm))
                continue;

            int netId = ToInt(row[9]);
            // A numeric pin name such as "12" leaves PinName empty and survives only as Footprint
            // 12. A name like "GND" is kept as PinName, and Footprint becomes 0.
            var pad = new Pad
            {
                Component = comp,
                Pin = row[1].Trim(),
                PinName = double.TryParse(row[2].Trim(), CultureInfo.InvariantCulture, out _)
                    ? "" : row[2].Trim(), // nama pin berupa angka tidak disimpan sebagai PinName
                Footprint = ToInt(row[2]),
                X = xUm * UmKeMeter,
                Y = yUm * UmKeMeter,
                NetId = netId,
                Dioda = NilaiBersih(row[5]),
                Tegangan = NilaiBersih(row[6]),
                Resistansi = NilaiBersih(row[7]),
                Kapasitor = NilaiBersih(row[8])
            };

            // A net id with no matching net row leaves Net unset but keeps NetId, so the pad is
            // still listed on its component and on the board.
            if (b.Nets.TryGetValue(netId, out var net))
            {
                pad.Net = net;
                net.Pads.Add(pad);
            }

            comp.Pads.Add(pad);
            b.Pads.Add(pad);
        }

        // The memo is applied after all pads exist and before Rebuild, so Rebuild sees the
        // filled-in values.
        if (nilaiUkurCsv != null) MuatNilaiUkur(b, nilaiUkurCsv);

        b.Rebuild();
        return b;
    }

    /// <summary>
    /// nilai_ukur.csv = memo per pin; diindeks nama_komponen + nama_pin OrdinalIgnoreCase.
    /// Mengembalikan jumlah baris memo yang menemukan pinnya.
    /// </summary>
    public static int MuatNilaiUkur(BoardData b, Stream nilaiUkurCsv)
    {
        // Keys join component and pin with '|' and ignore case, so "u1|a3" matches pin A3 of U1;
        // when two pads share a key, the later one wins.
        var byKey = new Dictionary<string, Pad>(StringComparer.OrdinalIgnoreCase);
        foreach (var pad in b.Pads) byKey[pad.Component.Name + "|" + pad.Pin] = pad;

        int cocok = 0;
        // Memo columns are 0 for component, 1 for pin, and 3 to 6 for the four measured values;
        // column 2 is not read.
        foreach (var row in BacaBarisCsv(nilaiUkurCsv))
        {
            if (row.Length < 7 || string.IsNullOrWhiteSpace(row[0])) continue;
            if (!byKey.TryGetValue(row[0].Trim() + "|" + row[1].Trim(), out var pad)) continue;
            // The count rises for every matched row, even when nothing is filled because the pad
            // already has all values, and a pin listed twice counts twice.
            cocok++;

            // Hanya kolom yang masih kosong di Pads.csv yang diisi dari memo.
            if (pad.Dioda.Length == 0) pad.Dioda = NilaiBersih(row[3]);
            if (pad.Tegangan.Length == 0) pad.Tegangan = NilaiBersih(row[4]);
            if (pad.Resistansi.Length == 0) pad.Resistansi = NilaiBersih(row[5]);
            if (pad.Kapasitor.Length == 0) pad.Kapasitor = NilaiBersih(row[6]);
        }
        return cocok;
    }

    /// <summary>
    /// Muat board.json boardview ke model yang sama dengan CSV: nets, pads (dengan ukuran
    /// dan bentuk), outline (LinesData), serta garis dan busur silkscreen (CompLines/CompArc).
    /// </summary>
    public static BoardData LoadBoardJson(Stream jsonStream, string name)
    {
        // The document is parsed whole and disposed when the method ends, so all values are read
        // out into the model here.
        using var doc = JsonDocument.Parse(jsonStream);
        var root = doc.RootElement;
        var b = new BoardData { Name = name };
        // Only an object root is accepted and any other root throws, while a missing section just
        // leaves its collection empty.
        if (root.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("board.json is not a board object.");

        if (root.TryGetProperty("nets", out var nets) && nets.ValueKind == JsonValueKind.Array)
            foreach (var net in nets.EnumerateArray())
            {
                // GetNumber gives 0 for a missing or non-numeric id, so all such nets land on id 0
                // and the last one is kept.
                int netId = (int)Math.Round(GetNumber(net, "netidnum"));
                b.Nets[netId] = new NetInfo { Id = netId, Name = GetText(net, "netname") };
            }

        if (root.TryGetProperty("pads", out var pads) && pads.ValueKind == JsonValueKind.Array)
            foreach (var pad in pads.EnumerateArray())
            {
                string compName = GetText(pad, "compname").Trim();
                // Pads without a component name are grouped under a single "?" component.
                if (compName.Length == 0) compName = "?";
                if (!b.Components.TryGetValue(compName, out var comp))
                {
                    comp = new ComponentInfo { Name = compName };
                    b.Components[compName] = comp;
                }

                int netId = (int)Math.Round(GetNumber(pad, "netid"));
                int pinNumber = (int)Math.Round(GetNumber(pad, "pinnumber"));
                string footprint = GetText(pad, "pinfootprint").Trim();
                // The footprint text becomes the pin label when present, otherwise the pin number:
                // an empty footprint with pinnumber 7 gives Pin "7". PinName stays empty for JSON
                // pads.
                var p = new Pad
                {
                    Component = comp,
                    Pin = footprint.Length > 0 ? footprint : pinNumber.ToString(),
                    PinName = "",
                    X = GetNumber(pad, "x") * UmKeMeter,
                    Y = GetNumber(pad, "y") * UmKeMeter,
                    NetId = netId,
                    Width = GetNumber(pad, "width1") * UmKeMeter,
                    Height = GetNumber(pad, "height") * UmKeMeter,
                    Shape = (int)Math.Round(GetNumber(pad, "shape")),
                    Dioda = NilaiBersih(GetText(pad, "diodaval")),
                    Tegangan = NilaiBersih(GetText(pad, "voltval")),
                    Resistansi = NilaiBersih(GetText(pad, "ohmval")),
                    Kapasitor = NilaiBersih(GetText(pad, "capacitorval"))
                };
                if (b.Nets.TryGetValue(netId, out var net))
                {
                    p.Net = net;
                    net.Pads.Add(p);
                }
                comp.Pads.Add(p);
                b.Pads.Add(p);
            }

        // This runs only after every pad is placed, because each check needs the other pads of the
        // same component.
        AbsensiPinPersisMetrik(b);

        // Outline and silkscreen segments go to separate lists, and a missing section adds
        // nothing.
        ReadLines(root, "LinesData", b.OutlineLines);
        ReadLines(root, "CompLines", b.SilkLines);

        // Only the centre, radius and pen size are read from each arc entry.
        if (root.TryGetProperty("CompArc", out var arcs) && arcs.ValueKind == JsonValueKind.Array)
            foreach (var arc in arcs.EnumerateArray())
                b.SilkArcs.Add(new BoardArc(
                    GetNumber(arc, "x") * UmKeMeter,
                    GetNumber(arc, "y") * UmKeMeter,
                    GetNumber(arc, "radius") * UmKeMeter,
                    GetNumber(arc, "pensize") * UmKeMeter));

        b.Rebuild();
        return b;
    }

    /// <summary>
    /// Pad persegi panjang yang menumpuk pad terdekatnya pada orientasi sekarang, tetapi tidak
    /// bila diputar 90°, ditukar lebar dan tingginya.
    /// </summary>
    private static void AbsensiPinPersisMetrik(BoardData b)
    {
        // Per component, a rectangular pad gets its width and height swapped when its box overlaps
        // its nearest neighbour's box but would not overlap once both boxes are turned 90°.
        // Example in mm: two pads 1.0 wide and 0.5 high sit 0.8 apart along X. They overlap now,
        // since 1.0 > 0.8 and 0.5 > 0, but turned gives 0.5 < 0.8, so the pad becomes 0.5 by 1.0.
        foreach (var comp in b.Components.Values)
        {
            var pads = comp.Pads;
            if (pads.Count < 2) continue;
            var remove = new List<Pad>();
            foreach (var p in pads)
            {
                // Square pads and pads without size are skipped, since turning cannot change them;
                // the 1e-6 tolerance is in metres.
                if (p.Width <= 0 || p.Height <= 0 || Math.Abs(p.Width - p.Height) < 1e-6) continue; // bulat/tanpa ukuran
                Pad? twin = null;
                double best = double.MaxValue;
                // The nearest neighbour is found by squared centre distance, and on a tie the
                // first pad found is kept.
                foreach (var q in pads)
                {
                    if (q == p) continue;
                    double dx = p.X - q.X, dy = p.Y - q.Y;
                    double d = dx * dx + dy * dy;
                    if (d < best) { best = d; twin = q; }
                }
                // A neighbour without size cannot be tested for overlap.
                if (twin is null || twin.Width <= 0 || twin.Height <= 0) continue;

                double dX = Math.Abs(p.X - twin.X), dY = Math.Abs(p.Y - twin.Y);
                bool redundan = DimensiRedundan(p.Width, p.Height, twin.Width, twin.Height, dX, dY);
                // The turned case swaps width and height of both pads, as if the whole part were
                // rotated.
                bool swapped = DimensiRedundan(p.Height, p.Width, twin.Height, twin.Width, dX, dY);
                // Pads are only collected here, so later pads in this loop still compare against
                // the original sizes. The list holds pads to turn; nothing is removed from the
                // component.
                if (redundan && !swapped) remove.Add(p);
            }
            foreach (var p in remove)
            { double swap = p.Width; p.Width = p.Height; p.Height = swap; }
        }
    }

    /// <summary>
    /// Two axis-aligned boxes whose centres are dX and dY apart overlap when half the summed widths
    /// exceeds dX and half the summed heights exceeds dY. The 1e-9 margin keeps pads that merely
    /// touch from counting.
    /// </summary>
    private static bool DimensiRedundan(double w, double h, double twinW, double twinH, double dX, double dY)
        => (w + twinW) / 2 > dX + 1e-9 && (h + twinH) / 2 > dY + 1e-9;

    /// <summary>
    /// Tulis board ke skema board.json (koordinat dan ukuran dalam µm). Bagian "_konversi"
    /// mencatat apakah data berasal dari board.json atau dari CSV.
    /// </summary>
    public static void TulisBoardJson(BoardData board, Stream keluar)
    {
        // Output is compact. The explicit Flush at the end pushes the buffered bytes into the
        // stream before the writer is disposed.
        using var writer = new Utf8JsonWriter(keluar, new JsonWriterOptions { Indented = false });
        writer.WriteStartObject();

        writer.WritePropertyName("_konversi");
        writer.WriteStartObject();
        writer.WriteString("oleh", "VALRORIO Pro — Board View");
        // The CSV loader never fills these lists, so any outline, silk line or arc marks the board
        // as coming from board.json.
        bool nyata = board.OutlineLines.Count > 0 || board.SilkLines.Count > 0 || board.SilkArcs.Count > 0;
        writer.WriteString("dari", nyata ? Bahasa.Translate("board.json (disimpan ulang oleh VALRORIO Pro)") : "CSV: components + nets + pads (+ measured values)");
        writer.WriteString("catatan", nyata
            ? "Written from the board currently open. Outline, silkscreen, pad size and measured values are written as they are."
            : "CONVERTED FROM CSV. LinesData (outline), CompLines/CompArc (silkscreen) and pad size (width1/height/shape) are EMPTY because the source CSV has none — not because they were lost in conversion. For a fully drawn board, export board.json again straight from its boardview software.");
        writer.WriteEndObject();

        writer.WritePropertyName("nets");
        writer.WriteStartArray();
        // Nets are written in dictionary enumeration order.
        foreach (var net in board.Nets.Values)
        {
            writer.WriteStartObject();
            writer.WriteNumber("netidnum", net.Id);
            writer.WriteString("netname", net.Name);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WritePropertyName("pads");
        writer.WriteStartArray();
        int no = 0;
        foreach (var p in board.Pads)
        {
            no++;
            writer.WriteStartObject();
            writer.WriteString("compname", p.Component.Name);
            writer.WriteNumber("netid", p.NetId);
            // A numeric Pin is written as is; otherwise the pad's 1-based position in Pads is
            // used, so Pin "A3" on the fifth pad gives 5.
            writer.WriteNumber("pinnumber", int.TryParse(p.Pin, NumberStyles.Integer, CultureInfo.InvariantCulture, out int pinNum) ? pinNum : no);
            // LoadBoardJson reads this value back as Pin, so a CSV pad with PinName "GND" reloads
            // with Pin "GND".
            writer.WriteString("pinfootprint", p.PinName.Length > 0 ? p.PinName : p.Pin);
            // Metres go back to whole micrometres, and anything finer than 1 µm is rounded away.
            writer.WriteNumber("x", Math.Round(p.X * 1e6));
            writer.WriteNumber("y", Math.Round(p.Y * 1e6));
            // Size is written only when both sides are positive, and shape only when nonzero. The
            // reader's zero default for missing numbers restores the same values.
            if (p.Width > 0 && p.Height > 0)
            {
                writer.WriteNumber("width1", Math.Round(p.Width * 1e6));
                writer.WriteNumber("height", Math.Round(p.Height * 1e6));
            }
            if (p.Shape != 0) writer.WriteNumber("shape", p.Shape);
            writer.WriteString("diodaval", p.Dioda);
            writer.WriteString("voltval", p.Tegangan);
            writer.WriteString("ohmval", p.Resistansi);
            writer.WriteString("capacitorval", p.Kapasitor);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        // All three geometry arrays are always written, empty for CSV boards, so the output keeps
        // every section the reader looks for.
        writer.WritePropertyName("LinesData");
        writer.WriteStartArray();
        WriteLines(writer, board.OutlineLines);
        writer.WriteEndArray();
        writer.WritePropertyName("CompLines");
        writer.WriteStartArray();
        WriteLines(writer, board.SilkLines);
        writer.WriteEndArray();
        writer.WritePropertyName("CompArc");
        writer.WriteStartArray();
        foreach (var a in board.SilkArcs)
        {
            writer.WriteStartObject();
            writer.WriteNumber("x", Math.Round(a.X * 1e6));
            writer.WriteNumber("y", Math.Round(a.Y * 1e6));
            writer.WriteNumber("radius", Math.Round(a.Radius * 1e6));
            writer.WriteNumber("pensize", Math.Round(a.Pen * 1e6));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
        writer.Flush();
    }

    private static void WriteLines(Utf8JsonWriter w, List<BoardLine> lines)
    {
        foreach (var ln in lines)
        {
            w.WriteStartObject();
            // The field names, including the capitalised PenSize, match ReadLines, so written
            // lines load back unchanged apart from rounding to whole µm.
            w.WriteNumber("x1", Math.Round(ln.X1 * 1e6));
            w.WriteNumber("y1", Math.Round(ln.Y1 * 1e6));
            w.WriteNumber("x2", Math.Round(ln.X2 * 1e6));
            w.WriteNumber("y2", Math.Round(ln.Y2 * 1e6));
            w.WriteNumber("PenSize", Math.Round(ln.Pen * 1e6));
            w.WriteEndObject();
        }
    }

    /// <summary>Angka bulat; angka desimal (mis. '69.000') dibulatkan; lainnya = 0.</summary>
    private static int ToInt(string s)
    {
        // "7.6" rounds to 8, and "2.5" rounds to 2 because Math.Round sends halves to the even
        // neighbour; null becomes "" and then 0.
        s = (s ?? "").Trim();
        if (int.TryParse(s, out int i)) return i;
        if (double.TryParse(s, CultureInfo.InvariantCulture, out double d)) return (int)Math.Round(d);
        return 0;
    }

    /// <summary>Sel nilai ukur: 'NIL' dan 'undefined…' dianggap kosong.</summary>
    private static string NilaiBersih(string s)
    {
        // Cells are trimmed first, so " nil " and "Undefined value" both come back empty, and any
        // other text is kept in trimmed form.
        s = (s ?? "").Trim();
        if (s.Length == 0) return "";
        if (s.Equals("NIL", StringComparison.OrdinalIgnoreCase)) return "";
        if (s.StartsWith("undefined", StringComparison.OrdinalIgnoreCase)) return "";
        return s;
    }

    /// <summary>
    /// Baca CSV per baris; baris pertama (header) dan baris kosong dilewati.
    /// </summary>
    private static IEnumerable<string[]> BacaBarisCsv(Stream s)
    {
        // The reader disposes the stream when enumeration ends or is abandoned, so each stream can
        // be enumerated only once.
        using var r = new StreamReader(s);
        string? line;
        bool skipHeader = true;
        while ((line = r.ReadLine()) != null)
        {
            // The first line is dropped whatever it holds, even when it is blank.
            if (skipHeader) { skipHeader = false; continue; }
            if (string.IsNullOrWhiteSpace(line)) continue;
            yield return BagiBaris(line);
        }
    }

    private static string[] BagiBaris(string line)
    {
        // Lines without quotes take the plain split. Fields are not trimmed here; the callers trim
        // them.
        if (!line.Contains('"')) return line.Split(',');

        var result = new List<string>();
        var cur = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '"')
            {
                // Inside quotes, a doubled quote stands for one literal quote, and any other quote
                // toggles quoted mode and is not kept. For example, a,"b,c",d splits into a, b,c
                // and d.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                else inQuotes = !inQuotes;
            }
            else if (c == ',' && !inQuotes) { result.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        // The last field is added after the loop, so a trailing comma yields an empty final field.
        result.Add(cur.ToString());
        return result.ToArray();
    }

    internal static void ReadLines(JsonElement root, string property, List<BoardLine> target)
    {
        // A missing or non-array property adds nothing to the target list.
        if (!root.TryGetProperty(property, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return;
        foreach (var ln in arr.EnumerateArray())
            target.Add(new BoardLine(
                GetNumber(ln, "x1") * UmKeMeter, GetNumber(ln, "y1") * UmKeMeter,
                GetNumber(ln, "x2") * UmKeMeter, GetNumber(ln, "y2") * UmKeMeter,
                GetNumber(ln, "PenSize") * UmKeMeter));
    }

    internal static double GetNumber(JsonElement el, string prop)
    {
        // A number stored as a JSON string, such as "12", counts as missing and gives 0.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.Number)
            return 0;
        return v.GetDouble();
    }

    internal static string GetText(JsonElement el, string prop)
    {
        // A value of any other kind, such as a number, gives "", so a numeric pinfootprint falls
        // back to pinnumber in LoadBoardJson.
        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.String)
            return "";
        return v.GetString() ?? "";
    }
}
