/*
 * Builds the layered block-diagram markup as one HTML string of five div layers: background, house
 * rectangles, text, role boxes, and the rail chain with extra layout paths. Every layer holds its
 * own SVG with the same viewBox, so the layers stack exactly. Positions come first from the
 * TataKeluarga layout for the model's platform. Houses missing from it are placed left to right in
 * columns, and roles missing from it are stacked inside their house. The chain then links the
 * Alpha roles in boot-rank order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// SVG diagram blok berlapis untuk BlockDiagramHtml: tiap lapis satu &lt;div class="lapis"
/// data-lapis="…"&gt; berisi SVG. Rumah ber-id "rumah-…", peran ber-id "peran-…", kabel rantai
/// rail di lapis "jalur" (#lapis-rantai, tiap kabel .w dengan data-p dan data-hulu). Letak dari
/// tata-blok.json (TataBlok) bila ada, selain itu kolom per rumah.
/// </summary>
public static class RantaiGambar
{
    /// <summary>
    /// Fallback geometry in SVG user units: house column width, role box height, vertical pitch
    /// between roles, and the margin around houses and the canvas.
    /// </summary>
    private const double LebarRumah = 170, TinggiPeran = 24, JarakPeran = 30, Tepi = 20;

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark in SVG attributes, and "0.##" trims
    /// trailing zeros: 20 gives "20", 34.5 gives "34.5", and 1.236 gives "1.24".
    /// </summary>
    private static string F(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Escapes the four characters that would break attribute values or element text. &amp; is
    /// replaced first, so the entities added after it are not escaped twice.
    /// </summary>
    private static string Esc(string s) =>
        string.IsNullOrEmpty(s) ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    public static string Svg(BlockDiagramModel m)
    {
        // With no model, or a model without roles, the default roles from BlockDiagram.Peran are
        // drawn instead.
        List<PeranBlok> peran = m != null && m.Peran.Count > 0 ? m.Peran : new List<PeranBlok>(BlockDiagram.Peran());
        TataKeluarga tata = TataBlok.Untuk(m?.PlatformName);

        // Letak rumah dan peran: tata berkas lebih dulu, sisanya kolom per rumah.
        var kotakRumah = new Dictionary<string, LetakKotak>(StringComparer.Ordinal);
        var kotakPeran = new Dictionary<string, LetakKotak>(StringComparer.Ordinal);
        // x is the next free column position; lebar and tinggi grow to the far edge of the
        // furthest house plus one margin.
        double x = Tepi, lebar = 0, tinggi = 0;
        // Houses are visited in RumahKeys order, which fixes the column order of fallback houses
        // and the drawing order of every house layer. A house with no roles is skipped and takes
        // no column.
        foreach (string kunci in BlockDiagram.RumahKeys)
        {
            var anggota = peran.FindAll(p => p != null && p.Rumah == kunci);
            if (anggota.Count == 0) continue;
            if (!tata.Rumah.TryGetValue(kunci, out var r))
            {
                // A fallback house is 34 high plus one pitch per role, so 3 roles give 34 + 90 =
                // 124. Only fallback houses advance x, so a house placed by the layout leaves no
                // gap in the columns.
                r = new LetakKotak { X = x, Y = Tepi, Width = LebarRumah, Height = 34 + anggota.Count * JarakPeran };
                x += LebarRumah + Tepi;
            }
            kotakRumah[kunci] = r;
            // A role with no layout box sits 10 in from its house's sides and 30 below its top,
            // one pitch per index. In a house at (20, 20) that is 170 wide, role 1 lands at (30,
            // 80) with width 150. A role Id seen twice overwrites its earlier box.
            for (int i = 0; i < anggota.Count; i++)
                kotakPeran[anggota[i].Id] = tata.Peran.TryGetValue(anggota[i].Id, out var k) ? k
                    : new LetakKotak { X = r.X + 10, Y = r.Y + 30 + i * JarakPeran, Width = r.Width - 20, Height = TinggiPeran };
            // The canvas extent follows every drawn house, whether placed by the layout or by
            // fallback.
            lebar = Math.Max(lebar, r.X + r.Width + Tepi);
            tinggi = Math.Max(tinggi, r.Y + r.Height + Tepi);
        }
        // A canvas size from the layout replaces the computed extent, even when some boxes then
        // lie outside it.
        if (tata.KanvasW > 0) lebar = tata.KanvasW;
        if (tata.KanvasH > 0) tinggi = tata.KanvasH;
        // One shared opening tag, reused by every layer so all layers scale the same way.
        string buka = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 " + F(lebar) + " " + F(tinggi) + "\">";

        var s = new StringBuilder();
        // Background layer: one rect filling the whole canvas with the page background variable.
        s.Append("<div class=\"lapis\" data-lapis=\"alas\">").Append(buka)
            .Append("<rect width=\"").Append(F(lebar)).Append("\" height=\"").Append(F(tinggi)).Append("\" fill=\"var(--bg)\"/></svg></div>");

        s.Append("<div class=\"lapis\" data-lapis=\"rumah\">").Append(buka);
        var labelRumah = new Dictionary<string, string>(StringComparer.Ordinal);
        // Labels pair with keys by index, and bounding by both arrays keeps the loop within the
        // shorter one.
        for (int i = 0; i < BlockDiagram.RumahKeys.Length && i < BlockDiagram.RumahLabels.Length; i++)
            labelRumah[BlockDiagram.RumahKeys[i]] = BlockDiagram.RumahLabels[i];
        // House rects get ids "rumah-" plus their key, and the translated house name goes into a
        // title child.
        foreach (var r in kotakRumah)
            s.Append("<rect id=\"rumah-").Append(Esc(r.Key)).Append("\" x=\"").Append(F(r.Value.X)).Append("\" y=\"").Append(F(r.Value.Y))
                .Append("\" width=\"").Append(F(r.Value.Width)).Append("\" height=\"").Append(F(r.Value.Height)).Append("\" rx=\"10\"><title>")
                .Append(Esc(Bahasa.Translate(labelRumah[r.Key]))).Append("</title></rect>");
        s.Append("</svg></div>");

        s.Append("<div class=\"lapis\" data-lapis=\"teks\">").Append(buka);
        // A heading label from the layout wins over the translated default; layout labels are used
        // as given, without translation.
        foreach (var r in kotakRumah)
            s.Append("<text x=\"").Append(F(r.Value.X + 10)).Append("\" y=\"").Append(F(r.Value.Y + 19)).Append("\" font-size=\"11\" font-weight=\"700\">")
                .Append(Esc(string.IsNullOrEmpty(r.Value.Label) ? Bahasa.Translate(labelRumah[r.Key]) : r.Value.Label)).Append("</text>");
        // Free text items from the layout. y adds t.Ukuran, so t.Y acts as the top of the text
        // rather than the SVG baseline. An item with no size is drawn at size 11.
        foreach (var t in tata.Teks.Values)
            s.Append("<text x=\"").Append(F(t.X)).Append("\" y=\"").Append(F(t.Y + t.Ukuran)).Append("\" font-size=\"").Append(F(t.Ukuran > 0 ? t.Ukuran : 11))
                .Append("\" fill=\"").Append(Esc(string.IsNullOrEmpty(t.Warna) ? "var(--ink)" : t.Warna)).Append("\">").Append(Esc(t.Isi)).Append("</text>");
        s.Append("</svg></div>");

        s.Append("<div class=\"lapis\" data-lapis=\"peran\">").Append(buka);
        foreach (var p in peran)
        {
            // Roles whose Rumah is not one of RumahKeys never got a box and are not drawn; null
            // entries are skipped too.
            if (p == null || !kotakPeran.TryGetValue(p.Id, out var k)) continue;
            // The label sits 6 in from the left with its baseline at mid-height plus 4. For a
            // 24-high box at y 80, that baseline is at 96.
            s.Append("<g id=\"peran-").Append(Esc(p.Id)).Append("\"><rect x=\"").Append(F(k.X)).Append("\" y=\"").Append(F(k.Y))
                .Append("\" width=\"").Append(F(k.Width)).Append("\" height=\"").Append(F(k.Height)).Append("\" rx=\"5\"/><text x=\"").Append(F(k.X + 6))
                .Append("\" y=\"").Append(F(k.Y + k.Height / 2 + 4)).Append("\" font-size=\"9\">").Append(Esc(string.IsNullOrEmpty(k.Label) ? p.Label : k.Label))
                .Append("</text></g>");
        }
        s.Append("</svg></div>");

        // Rantai rail: tiap rail (golongan Alpha) menerima daya dari rail sebelumnya pada urutan boot.
        s.Append("<div class=\"lapis\" id=\"lapis-rantai\" data-lapis=\"jalur\">").Append(buka);
        // Only Alpha roles that have a box can join the chain, because each wire needs both of its
        // end boxes.
        var rantai = peran.FindAll(p => p != null && p.Gol == GolonganPeran.Alpha && kotakPeran.ContainsKey(p.Id));
        // List.Sort is not stable, so roles with equal boot rank may come out in either order.
        rantai.Sort((a, b) => BlockDiagram.PangkatBoot(a.Id).CompareTo(BlockDiagram.PangkatBoot(b.Id)));
        // hulu accumulates every earlier chain member, so each wire lists all its upstream roles,
        // not only the previous one. For chain A, B, C, the wire into C carries data-hulu "A B".
        var hulu = new List<string>();
        for (int i = 1; i < rantai.Count; i++)
        {
            hulu.Add(rantai[i - 1].Id);
            var a = kotakPeran[rantai[i - 1].Id];
            var b = kotakPeran[rantai[i].Id];
            // Each wire runs straight from the right edge at mid-height of the previous box to the
            // left edge at mid-height of the next. A chain of n roles gives n−1 wires, and none
            // when it has 0 or 1 roles.
            s.Append("<g class=\"w\" data-p=\"").Append(Esc(rantai[i].Id)).Append("\" data-hulu=\"").Append(Esc(string.Join(" ", hulu)))
                .Append("\"><path d=\"M").Append(F(a.X + a.Width)).Append(',').Append(F(a.Y + a.Height / 2)).Append(" L").Append(F(b.X))
                .Append(',').Append(F(b.Y + b.Height / 2)).Append("\" fill=\"none\" stroke-width=\"1.5\"/></g>");
        }
        // Extra paths from the layout share the chain's layer and are drawn after it; a path with
        // fewer than two points is skipped.
        foreach (var j in tata.Jalur)
        {
            if (j.Titik.Count < 2) continue;
            var d = new StringBuilder();
            // Points with fewer than two coordinates are left out; the remaining points form an
            // M/L polyline.
            for (int i = 0; i < j.Titik.Count; i++)
                if (j.Titik[i] != null && j.Titik[i].Length >= 2) d.Append(i == 0 ? "M" : " L").Append(F(j.Titik[i][0])).Append(',').Append(F(j.Titik[i][1]));
            // The path id is "ruas-" plus the layout id, and its class carries the layout's Jenis.
            s.Append("<path id=\"ruas-").Append(Esc(j.Id)).Append("\" class=\"").Append(Esc(j.Jenis)).Append("\" d=\"").Append(d).Append("\" fill=\"none\"/>");
        }
        s.Append("</svg></div>");
        return s.ToString();
    }
}
