/*
 * Builds the HTML pages that show PMIC diagrams. PmicRenderer supplies the SVG and XML helpers,
 * the themed page wrapper with its click script, and the per-tab board map. PmicRowDiagramBuilder
 * turns the .pmic.json rows of one tab into IC cards grouped into class columns, then draws wires
 * from output pins to matching input pins of other ICs. PmicDiagramBuilder does the same for UI
 * blocks, plus the soc rows that feed them. Both builders place every box on a BoardDiagram before
 * adding wires, because wires look up boxes that are already placed. HtmlPmic gives the order of
 * IC class names, with legacy names added for older file forms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Valrorio.Lite.Tests")]

namespace PmicDiagram;

/// <summary>
/// Potongan SVG/HTML bersama untuk semua diagram PMIC: angka, teks, kotak, penanda panah,
/// halaman pembungkus (gaya tema + skrip klik net/IC), dan peta PMIC umum per tab.
/// </summary>
internal static class PmicRenderer
{
    /// <summary>Angka SVG: titik desimal, paling banyak dua angka di belakang koma.</summary>
    public static string FormatNumber(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Karakter khusus XML diganti entitasnya; null jadi kosong.</summary>
    public static string EscapeXml(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // & diganti lebih dulu supaya entitas sesudahnya tidak terganti dua kali.
        return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
    }

    /// <summary>Potong teks ke <paramref name="max"/> karakter, yang terpotong berakhir "…".</summary>
    public static string Truncate(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // A max of 1 or less returns the text unchanged, since there is no room for a character
        // plus the ellipsis; 'REGULATOR' with max 5 gives 'REGU…', five characters in total.
        if (max <= 1 || text.Length <= max) return text;
        return text.Substring(0, max - 1) + "…";
    }

    /// <summary>Satu elemen &lt;text&gt; SVG.</summary>
    public static void AppendText(StringBuilder output, float x, float y, string text, string fill, float size, string weight, string anchor, float spacing, bool mono)
    {
        // Empty text emits nothing, so a label with no text leaves no empty element behind.
        if (string.IsNullOrEmpty(text)) return;
        output.Append("<text x=\"").Append(FormatNumber(x)).Append("\" y=\"").Append(FormatNumber(y))
            .Append("\" fill=\"").Append(fill).Append("\" font-size=\"").Append(FormatNumber(size))
            .Append("\" font-weight=\"").Append(weight).Append("\" text-anchor=\"").Append(anchor).Append('"');
        // Letter spacing and font family are written only when requested.
        if (spacing != 0f) output.Append(" letter-spacing=\"").Append(FormatNumber(spacing)).Append('"');
        if (mono) output.Append(" font-family=\"ui-monospace,Consolas,monospace\"");
        // pointer-events none lets clicks on a label fall through to the shape beneath it, where
        // the click script looks for data attributes.
        output.Append(" pointer-events=\"none\">").Append(EscapeXml(text)).Append("</text>");
    }

    /// <summary>Satu &lt;rect&gt; bersudut bulat; stroke null = tanpa garis tepi.</summary>
    public static string RectMarkup(float x, float y, float width, float height, int radius, string fill, string stroke, string extra)
    {
        var sb = new StringBuilder(160);
        sb.Append("<rect x=\"").Append(FormatNumber(x)).Append("\" y=\"").Append(FormatNumber(y))
            .Append("\" width=\"").Append(FormatNumber(width)).Append("\" height=\"").Append(FormatNumber(height))
            .Append("\" rx=\"").Append(radius).Append("\" fill=\"").Append(fill).Append('"');
        if (stroke != null) sb.Append(" stroke=\"").Append(stroke).Append('"');
        // extra is appended raw after a space, so it must already be well-formed attribute text.
        if (!string.IsNullOrEmpty(extra)) sb.Append(' ').Append(extra);
        return sb.Append("/>").ToString();
    }

    /// <summary>Penanda panah ujung kabel; id "m" + warna tanpa '#', seperti dipakai AppendWirePath.</summary>
    public static string MarkerDef(string color)
    {
        // The first character is dropped, so '#FF7A7A' yields id 'mFF7A7A'; a null or empty colour
        // yields plain 'm'.
        string id = string.IsNullOrEmpty(color) ? "" : color.Substring(1);
        // auto-start-reverse lets one marker serve both ends of a path, flipped at the start.
        return "<marker id=\"m" + id + "\" viewBox=\"0 0 10 10\" refX=\"9\" refY=\"5\" markerUnits=\"strokeWidth\" markerWidth=\"4\" markerHeight=\"4\" orient=\"auto-start-reverse\"><path d=\"M0,0 L10,5 L0,10 z\" style=\"fill:" + color + "\"/></marker>";
    }

    private static string Hex(Microsoft.Maui.Graphics.Color w) =>
        string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", BoardviewPage.ToByte(w.Red), BoardviewPage.ToByte(w.Green), BoardviewPage.ToByte(w.Blue));

    /// <summary>Variabel warna halaman mengikuti tema aktif.</summary>
    private static string Style()
    {
        var p = Theme.Current;
        // Colours are read from Theme.Current on every call, so a page built after a theme change
        // gets the new values.
        return ":root{--bg:" + Hex(BoardviewPage.PageBackground()) + ";--die:" + Hex(p.Surface) + ";--dieS:" + Hex(p.SurfaceStroke)
            + ";--sec-bg:" + Hex(p.ControlQuiet) + ";--sec-s:" + Hex(p.SurfaceStroke) + ";--sec:" + Hex(p.TextDim)
            + ";--leaf:" + Hex(p.Control) + ";--leafS:" + Hex(p.SurfaceStroke) + ";--ink:" + Hex(p.TextPrimary)
            + ";--jdl:" + Hex(p.Accent) + ";--sub:" + Hex(p.TextDim) + ";}"
            + "html,body{margin:0;background:var(--bg);color:var(--ink);font-family:system-ui,Segoe UI,Roboto,Arial,sans-serif}"
            + "h1{font-size:14px;margin:10px 14px;color:var(--sub)}.wr{cursor:pointer}.wr:hover{opacity:1!important;stroke-width:3}"
            + ".lf{cursor:pointer}.cari,.semua{cursor:pointer}.cb,.sb{fill:var(--die);stroke:var(--jdl)}.cr,.sr{fill:none;stroke:var(--jdl);stroke-width:1.5}.cd{fill:var(--jdl)}"
            + ".pesan{margin:40px;padding:18px;border:1px solid var(--sec-s);border-radius:10px;background:var(--die)}";
    }

    /// <summary>Klik kabel/pin → valrorio.local/net/…, penanda IC → valrorio.local/ic/….</summary>
    private const string Script =
        "<script>document.addEventListener('click',function(e){var t=e.target.closest('[data-net],[data-nt],[data-ic]');if(!t)return;" +
        "var n=t.getAttribute('data-net')||t.getAttribute('data-nt');if(n){location.href='https://valrorio.local/net/'+encodeURIComponent(n);return;}" +
        "var i=t.getAttribute('data-ic');if(i)location.href='https://valrorio.local/ic/'+encodeURIComponent(i);});</script>";

    /// <summary>Halaman HTML lengkap: judul + SVG diagram.</summary>
    public static string BuildPage(string title, string svg)
    {
        // The title is escaped for both the title and h1 elements, while svg and Script are
        // inserted raw, so svg must already be valid markup.
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + EscapeXml(title) + "</title><style>" + Style()
            + "</style></head><body><h1>" + EscapeXml(title) + "</h1>" + svg + Script + "</body></html>";
    }

    /// <summary>Halaman pesan bila diagram tidak bisa disusun.</summary>
    public static string BuildErrorPage(string message)
    {
        // The error page shares the theme styles but carries no script, so nothing on it reacts to
        // clicks.
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>" + Style() + "</style></head><body><div class=\"pesan\">"
            + EscapeXml(message) + "</div></body></html>";
    }

    /// <summary>Peta PMIC umum satu tab ("soc", "rf", "ui"): kartu IC per baris pin + kabel antarnet.</summary>
    public static string RenderBoard(BerkasPmic.BoardDocument doc, string tab)
    {
        // A null document and a tab without rows each give an error page instead of an empty
        // diagram.
        if (doc == null) return BuildErrorPage(Bahasa.Translate("Berkas PMIC tidak terbaca."));
        var rows = PmicRowDiagramBuilder.CollectRows(doc, tab);
        if (rows.Count == 0) return BuildErrorPage(Bahasa.Translate("Papan ini belum punya baris PMIC untuk tab ini."));
        var diagram = new BoardDiagram();
        // chips maps each IC reference to its entry and supplies the class used to pick each row's
        // column.
        var chips = DiagramLayout.IndexIcByRef(doc);
        // Columns are placed left to right from x 160, each 480 further (card width 340 plus a 140
        // gap); if only columns 0 and 2 occur, they land at 160 and 640, so a column with no rows
        // leaves no gap.
        float x = 160f;
        // Satu kolom per golongan kelas, dari sumber daya ke beban.
        foreach (var kolom in rows.GroupBy(r => PmicRowDiagramBuilder.ColumnOf(BerkasPmic.Baru(chips.TryGetValue(r.Ic, out var c) ? c.Kelas : null))).OrderBy(g => g.Key))
        {
            // Each column's cards stack downward from y 90 at width 340.
            PmicRowDiagramBuilder.DrawSocBlocks(diagram, doc, kolom.ToList(), x, 90f, 340f);
            x += 340f + 140f;
        }
        // Wires are added after every column is drawn, since DrawConnections finds both ends among
        // the boxes already on the diagram.
        PmicRowDiagramBuilder.DrawConnections(diagram, doc, rows);
        // Distinct IC references are counted with ordinal comparison, e.g. four ICs over 27 rows
        // give "4 IC · 27" followed by the translated row word.
        int ics = rows.Select(r => r.Ic).Distinct(StringComparer.Ordinal).Count();
        string title = (doc.Tipe ?? "") + " · " + tab.ToUpperInvariant() + " · " + ics + " IC · " + rows.Count + " " + Bahasa.Translate("baris");
        return BuildPage(title, diagram.RenderSvg(PmicRowDiagramBuilder.ColorPalette));
    }
}

/// <summary>Kartu IC dari baris .pmic.json satu tab, disusun per kolom kelas, dan kabel antarnet.</summary>
internal static class PmicRowDiagramBuilder
{
    /// <summary>Warna kabel: daya, kendali, clock, data, lain.</summary>
    public static readonly string[] ColorPalette = { "#FF7A7A", "#FFA8DC", "#C3C9D4", "#8CC6FF", "#E2E6EE" };

    /// <summary>Satu baris pin yang ikut digambar.</summary>
    public sealed class ConnectionRow
    {
        public string Ic;
        public string Net;
        /// <summary>
        /// Direction text, trimmed and passed through BerkasPmic.Baru; only "out" is special,
        /// putting the pin on the right and making the row a wire source.
        /// </summary>
        public string Arah;
        /// <summary>
        /// Taken from the row's Blok when present, else its Bagian; it names the card group and
        /// picks the wire colour.
        /// </summary>
        public string Bagian;
        public string Fungsi;
        /// <summary>
        /// Shown under the pin label with " V" appended.
        /// </summary>
        public string Nilai;
        public string Dari;
    }

    /// <summary>
    /// A row without a tab belongs to "soc", or to an empty requested tab; otherwise tabs match
    /// case-insensitively, so "RF" matches "rf".
    /// </summary>
    private static bool IsTab(string rowTab, string tab) =>
        string.IsNullOrEmpty(rowTab) ? string.IsNullOrEmpty(tab) || tab == "soc" : string.Equals(rowTab, tab, StringComparison.OrdinalIgnoreCase);

    /// <summary>Baris berIC dan bernet milik tab itu; dokumen null memberi daftar kosong.</summary>
    public static List<ConnectionRow> CollectRows(BerkasPmic.BoardDocument pmic, string tab)
    {
        var rows = new List<ConnectionRow>();
        if (pmic?.Baris == null) return rows;
        foreach (var b in pmic.Baris)
        {
            // Rows missing an IC or a net name are skipped, because cards and wires are keyed by
            // both.
            if (b == null || string.IsNullOrEmpty(b.Ic) || string.IsNullOrEmpty(b.Netname) || !IsTab(b.Tab, tab)) continue;
            rows.Add(new ConnectionRow
            {
                Ic = b.Ic, Net = b.Netname, Arah = BerkasPmic.Baru((b.Arah ?? "").Trim()), Bagian = string.IsNullOrEmpty(b.Blok) ? b.Bagian : b.Blok,
                Fungsi = b.Fungsi, Nilai = b.Nilai, Dari = b.Dari,
            });
        }
        return rows;
    }

    /// <summary>Warna kabel menurut bagian baris.</summary>
    public static string ColorOf(string bagian) => bagian switch
    {
        "POWER" => ColorPalette[0],
        "ENABLE & CONTROL" => ColorPalette[1],
        "CLOCK" => ColorPalette[2],
        "DATA" => ColorPalette[3],
        _ => ColorPalette[4],
    };

    /// <summary>
    /// Kartu IC ("c:REF") satu per IC baris, bertumpuk dalam satu kolom mulai (x, y); pin keluaran
    /// di kanan, masukan di kiri. Mengembalikan bawah kartu terakhir.
    /// </summary>
    public static float DrawSocBlocks(BoardDiagram diagram, BerkasPmic.BoardDocument pmic, List<ConnectionRow> rows, float x, float y, float width)
    {
        // An IC absent from chips still gets a card, with an empty part and a null class.
        var chips = DiagramLayout.IndexIcByRef(pmic);
        var order = new List<string>();
        // order holds each IC once, in order of first appearance, so cards stack in row order.
        foreach (var r in rows) if (!order.Contains(r.Ic)) order.Add(r.Ic);
        foreach (var ic in order)
        {
            chips.TryGetValue(ic, out var chip);
            var groups = new List<BoardDiagram.ComponentGroup>();
            // Rows without a part name go into a "LAIN" group; groups keep the order in which
            // their parts first occur.
            foreach (var part in rows.Where(r => r.Ic == ic).GroupBy(r => string.IsNullOrEmpty(r.Bagian) ? "LAIN" : r.Bagian))
            {
                var group = new BoardDiagram.ComponentGroup { Title = part.Key };
                foreach (var r in part)
                    group.Pins.Add(new BoardDiagram.NetPin
                    {
                        NetName = r.Net, Label = r.Net, Subtitle = string.IsNullOrEmpty(r.Nilai) ? null : r.Nilai + " V",
                        Note = r.Fungsi ?? "", SideWeight = r.Arah == "out" ? 1 : -1,
                    });
                groups.Add(group);
            }
            // Each card id is "c:" plus the IC reference; y advances by the card height plus 22,
            // e.g. a 180-tall card starting at 90 moves y to 292.
            y += diagram.AddComponent("c:" + ic, x, y, width, ic, chip?.Part ?? "", chip?.Kelas, groups, 40, null, null).Height + 22f;
        }
        return y;
    }

    /// <summary>Kolom peta umum menurut kelas IC: sumber daya, PMIC, SoC, lainnya.</summary>
    public static int ColumnOf(string kelas) => kelas switch
    {
        "Source Power / IF PM" or "OVP / Load Switch" or "USB / Lightning Controller" => 0,
        "Main PMIC" or "Companion PMIC" or "External Regulator" or "BB PMIC" => 1,
        "SoC" or "Baseband" => 2,
        _ => 3,
    };

    /// <summary>Kabel dari pin keluaran satu IC ke pin masukan net yang sama di IC lain.</summary>
    public static void DrawConnections(BoardDiagram diagram, BerkasPmic.BoardDocument pmic, List<ConnectionRow> rows)
    {
        // seen keys each wire as "source>target|net", so one IC pair on one net gets a single wire
        // even when rows repeat.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Only output rows start wires; any non-"out" row of another IC on the same net, including
        // one with an empty direction, is a target.
        foreach (var src in rows.Where(r => r.Arah == "out"))
        {
            var from = diagram.FindBox(src.Ic, src.Net);
            if (from == null) continue;
            foreach (var dst in rows.Where(r => r.Net == src.Net && r.Ic != src.Ic && r.Arah != "out"))
            {
                var to = diagram.FindBox(dst.Ic, dst.Net);
                // A missing target, a target on the same box, or an already-seen key skips the
                // wire; seen.Add comes last, so skipped boxes do not reserve a key.
                if (to == null || ReferenceEquals(from, to) || !seen.Add(src.Ic + ">" + dst.Ic + "|" + src.Net)) continue;
                diagram.AddWire(from, from.GetPinCenterY(src.Net), to, to.GetPinCenterY(dst.Net), ColorOf(src.Bagian), src.Net,
                    src.Ic + " → " + dst.Ic, true, null, false, 1, null, src.Net, dst.Net, null);
            }
        }
    }
}

/// <summary>Diagram blok UI umum (papan tanpa mesin "lapis"): kartu modul + kabel ke IC asal.</summary>
internal static class PmicDiagramBuilder
{
    /// <summary>Kunci kotak satu blok UI: "k:" + jenis (+ slot).</summary>
    public static string GetBlockId(BerkasPmic.BlockUi ui) =>
        "k:" + (ui?.Jenis ?? "") + (string.IsNullOrEmpty(ui?.Slot) ? "" : " " + ui.Slot);

    /// <summary>Kartu satu blok UI: daya, kendali, data, jalur.</summary>
    public static BoardDiagram.ComponentBox DrawBlock(BoardDiagram diagram, BerkasPmic.BlockUi ui, float x, float y)
    {
        // All four groups are created even when empty, and every pin sits on the input side
        // (SideWeight -1), since wires arrive at blocks from their sources.
        var daya = new BoardDiagram.ComponentGroup { Title = "POWER" };
        foreach (var d in ui.Daya ?? new List<BerkasPmic.UiDaya>())
            if (d != null && !string.IsNullOrEmpty(d.Net))
                daya.Pins.Add(new BoardDiagram.NetPin { NetName = d.Net, Label = d.Net, Subtitle = d.Nilai, Note = d.Dari ?? "", SideWeight = -1 });
        var kendali = new BoardDiagram.ComponentGroup { Title = "CONTROL" };
        foreach (var s in ui.Kendali ?? new List<BerkasPmic.UiSinyal>())
            if (s != null && !string.IsNullOrEmpty(s.Net))
                kendali.Pins.Add(new BoardDiagram.NetPin { NetName = s.Net, Label = s.Net, Subtitle = s.Fungsi, Note = s.Dari ?? "", SideWeight = -1 });
        var data = new BoardDiagram.ComponentGroup { Title = "DATA" };
        // A data bus contributes one pin per non-empty net, each labelled with the bus name.
        foreach (var b in ui.Data ?? new List<BerkasPmic.UiBus>())
            foreach (var n in b?.Net ?? new List<string>())
                if (!string.IsNullOrEmpty(n))
                    data.Pins.Add(new BoardDiagram.NetPin { NetName = n, Label = n, Subtitle = b.Nama, Note = b.Dari ?? "", SideWeight = -1 });
        var jalur = new BoardDiagram.ComponentGroup { Title = "JALUR" };
        foreach (var j in ui.Jalur ?? new List<BerkasPmic.UiJalur>())
            if (j != null && !string.IsNullOrEmpty(j.Net))
                jalur.Pins.Add(new BoardDiagram.NetPin { NetName = j.Net, Label = j.Net, Subtitle = j.Seri == null ? null : string.Join(" → ", j.Seri), Note = j.Asal ?? "", SideWeight = -1 });
        // Only the first connector's reference is shown; with no connector the part label is
        // empty.
        string konektor = ui.Konektor != null && ui.Konektor.Count > 0 ? ui.Konektor[0]?.Ref : null;
        string judul = (ui.Jenis ?? "") + (string.IsNullOrEmpty(ui.Slot) ? "" : " " + ui.Slot);
        // The id from GetBlockId lets BuildDiagram find this box again in BoxesByName; the class
        // line joins all IC names with commas.
        return diagram.AddComponent(GetBlockId(ui), x, y, 340f, judul, konektor ?? "", ui.Ic == null ? null : string.Join(", ", ui.Ic),
            new List<BoardDiagram.ComponentGroup> { daya, kendali, data, jalur }, 40, null, null);
    }

    /// <summary>Kabel dari kotak IC asal (Dari/Asal) ke pin blok.</summary>
    public static void DrawTraces(BoardDiagram diagram, BerkasPmic.BlockUi ui, BoardDiagram.ComponentBox box)
    {
        void Kabel(string dari, string net, string warna)
        {
            if (string.IsNullOrEmpty(dari) || string.IsNullOrEmpty(net)) return;
            // The source box is looked up by name and net first, then by name alone when that
            // lookup returns null.
            var from = diagram.FindBox(dari, net) ?? diagram.FindBox(dari);
            // A wire that would start and end on this same box is skipped.
            if (from == null || ReferenceEquals(from, box)) return;
            diagram.AddWire(from, from.GetPinCenterY(net), box, box.GetPinCenterY(net), warna, net, dari + " → " + (ui.Jenis ?? ""), true,
                null, false, 1, null, null, net, null);
        }
        foreach (var d in ui.Daya ?? new List<BerkasPmic.UiDaya>()) if (d != null) Kabel(d.Dari, d.Net, PmicRowDiagramBuilder.ColorPalette[0]);
        foreach (var s in ui.Kendali ?? new List<BerkasPmic.UiSinyal>()) if (s != null) Kabel(s.Dari, s.Net, PmicRowDiagramBuilder.ColorPalette[1]);
        foreach (var b in ui.Data ?? new List<BerkasPmic.UiBus>())
            if (b?.Net != null) foreach (var n in b.Net) Kabel(b.Dari, n, PmicRowDiagramBuilder.ColorPalette[3]);
        // Route entries prefer their own IC name and fall back to Asal; they take the last palette
        // colour.
        foreach (var j in ui.Jalur ?? new List<BerkasPmic.UiJalur>()) if (j != null) Kabel(j.Ic ?? j.Asal, j.Net, PmicRowDiagramBuilder.ColorPalette[4]);
    }

    /// <summary>Peta UI umum: IC SoC/PMIC kolom kiri, kartu modul (bukan tab rf) di kanan.</summary>
    public static string BuildDiagram(BerkasPmic.BoardDocument document)
    {
        // Blocks on the rf tab and null entries are dropped; a missing list counts as empty and
        // gives an error page.
        var uis = document?.Ui?.Where(u => u != null && u.Tab != "rf").ToList() ?? new List<BerkasPmic.BlockUi>();
        if (uis.Count == 0) return PmicRenderer.BuildErrorPage(Bahasa.Translate("Papan ini belum punya uraian antarmuka. Bangun ulang .pmic.json-nya."));
        var diagram = new BoardDiagram();
        // Baris tab ui, ditambah baris IC asal (Dari/Asal) yang netnya dipakai blok.
        var rows = PmicRowDiagramBuilder.CollectRows(document, "ui");
        var asal = new HashSet<string>(StringComparer.Ordinal);
        var net = new HashSet<string>(StringComparer.Ordinal);
        foreach (var ui in uis)
        {
            foreach (var d in ui.Daya ?? new List<BerkasPmic.UiDaya>()) { if (d?.Dari != null) asal.Add(d.Dari); if (d?.Net != null) net.Add(d.Net); }
            foreach (var k in ui.Kendali ?? new List<BerkasPmic.UiSinyal>()) { if (k?.Dari != null) asal.Add(k.Dari); if (k?.Net != null) net.Add(k.Net); }
            foreach (var b in ui.Data ?? new List<BerkasPmic.UiBus>()) { if (b?.Dari != null) asal.Add(b.Dari); foreach (var n in b?.Net ?? new List<string>()) net.Add(n); }
            foreach (var j in ui.Jalur ?? new List<BerkasPmic.UiJalur>()) { if (j?.Asal != null) asal.Add(j.Asal); if (j?.Net != null) net.Add(j.Net); }
        }
        // A soc row is added only when its IC is named as a source and its net is used by some
        // block; a source row on a net no block uses stays out.
        rows.AddRange(PmicRowDiagramBuilder.CollectRows(document, "soc").Where(r => asal.Contains(r.Ic) && net.Contains(r.Net)));
        float x = 160f;
        // With source cards present, blocks start 160 to the right of MaxRight; otherwise they
        // start at x 160.
        if (rows.Count > 0)
        {
            PmicRowDiagramBuilder.DrawSocBlocks(diagram, document, rows, x, 90f, 340f);
            x = diagram.MaxRight + 160f;
        }
        float y = 90f;
        // Blocks stack from y 90 with a 22 gap, independent of the source column's height.
        foreach (var ui in uis) y += DrawBlock(diagram, ui, x, y).Height + 22f;
        // Row wires and block traces are added only after all boxes exist, so both ends can be
        // found.
        PmicRowDiagramBuilder.DrawConnections(diagram, document, rows);
        foreach (var ui in uis)
            if (diagram.BoxesByName.TryGetValue(GetBlockId(ui), out var box)) DrawTraces(diagram, ui, box);
        return PmicRenderer.BuildPage((document.Tipe ?? "") + " · UI · " + uis.Count + " " + Bahasa.Translate("blok"),
            diagram.RenderSvg(PmicRowDiagramBuilder.ColorPalette));
    }
}

/// <summary>Urutan kelas IC pada peta menurut bentuk berkas.</summary>
internal static class HtmlPmic
{
    /// <summary>
    /// Order of the IC classes on the map; for forms below 2, KelasUntuk follows each name with
    /// whatever NamaLama returns for it, keeping this order.
    /// </summary>
    private static readonly string[] Kelas =
    {
        "Source Power / IF PM", "OVP / Load Switch", "USB / Lightning Controller", "Main PMIC", "Companion PMIC",
        "External Regulator", "SoC", "Flash", "RAM", "BB PMIC", "Baseband",
    };

    /// <summary>Bentuk 2 ke atas memakai nama baru saja; bentuk lama ikut membawa nama lamanya.</summary>
    public static string[] KelasUntuk(int bentuk) =>
        bentuk >= 2 ? Kelas : Kelas.SelectMany(k => new[] { k }.Concat(BerkasPmic.NamaLama(k))).ToArray();
}
