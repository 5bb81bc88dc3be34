/*
 * Assembles one self-contained HTML page for the block diagram: the SVG drawn from the model, a
 * JSON object assigned to DATA, CSS variables and a WARNA palette taken from the active theme,
 * then a fixed stylesheet and the interaction script. Bangun is the entry point and writes the
 * pieces in a fixed order. DataJson gathers roles from the model, boot-ladder stations from
 * RantaiBoot with states from HasilAnalisa.Keadaan, blocks from BlockDiagram.Rumah, and reference
 * text through IlmuJson. Strings placed in the JSON pass through Esc, and states pass through
 * Nama, so the classes the script adds match the CSS selectors. The script finds boxes through SVG
 * element ids of the form peran-… and rumah-….
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Membangun halaman HTML diagram blok. Isinya: SVG dari <see cref="RantaiGambar"/>, data
/// keadaan tiap peran, anak tangga boot, dan rumah sebagai JSON, gaya halaman menurut tema
/// aktif, serta skrip interaksinya (pewarnaan, tooltip keterangan, geser, zoom, dan 3D).
///
/// Keadaan diberikan sebagai kelas pada setiap kotak:
///   valrorio-proven  : terbukti sehat
///   valrorio-suspect : penyebab yang dituduhkan
///   valrorio-imbas   : gagal hanya karena bergantung pada yang rusak
///   valrorio-untest  : tidak dievaluasi
///   valrorio-nomeas  : belum diukur
/// </summary>
public static class BlockDiagramHtml
{
    /// <summary>
    /// Delegates with an empty polaPaksa; the next overload then supplies the tooltip and zoom
    /// defaults.
    /// </summary>
    public static string Bangun(BlockDiagramModel? m, CaptureMeta meta)
        => Bangun(m, meta, "");

    /// <summary>
    /// Supplies the starting defaults of the page: tooltip cards switched on and zoom at 100
    /// percent.
    /// </summary>
    public static string Bangun(BlockDiagramModel? m, CaptureMeta meta, string polaPaksa)
        => Bangun(m, meta, polaPaksa, true, 100);

    /// <summary>
    /// infoNyala and zoom reach the page only as DATA.info and DATA.zoom, which the script reads
    /// once when it loads, so changing either means building the page again.
    /// </summary>
    public static string Bangun(BlockDiagramModel? m, CaptureMeta meta, string polaPaksa,
        bool infoNyala, int zoom)
    {
        // The nullable model is passed on unchanged; DataJson checks m for null itself and still
        // writes every array, so the script always finds peran, tangga and rumah.
        string svg = RantaiGambar.Svg(m);

        // The page is built as one string by plain appends, so the order below is also the order
        // of elements in the HTML.
        var s = new StringBuilder();
        // Declares UTF-8 because the title, translated labels and tooltip separators contain
        // non-ASCII characters.
        s.Append("<!DOCTYPE html><html lang=\"id\"><head><meta charset=\"utf-8\">");
        s.Append("<title>VALRORIO — Block Diagram</title><style>");
        // TemaCSS defines the :root custom properties that every var(--…) in CSS() reads; both are
        // written into the same style element.
        s.Append(TemaCSS());
        s.Append(CSS());
        s.Append("</style></head><body>");
        // The script transforms these three nested elements: wrap clips the view and receives
        // wheel and pointer events, pentas carries the pan-and-zoom transform, and panggung
        // carries the 3D rotation. The SVG sits inside panggung.
        s.Append("<div id=\"wrap\"><div id=\"pentas\"><div id=\"panggung\">");
        s.Append(svg);
        s.Append("</div></div></div>");
        // Overlay for the leader line from the tooltip to the hovered box. The script finds its
        // path, its ring (.cn) and its dot (.tk) by these exact selectors, so the three child
        // elements must stay.
        s.Append("<svg id=\"benang\"><path/><circle class=\"cn\"/><circle class=\"tk\"/></svg>");
        // Empty tooltip container; on hover the script fills it through innerHTML and positions it
        // with a translate transform.
        s.Append("<div id=\"tip\"></div>");
        // DATA is written as a JSON object literal and must come before TemaJS and SkripJS. Code
        // at the top level of the script reads DATA.info, DATA.zoom and WARNA as soon as the
        // script runs.
        s.Append("<script>var DATA=");
        // The JSON is embedded directly in script text, which is why Esc rewrites "</" inside
        // string values.
        s.Append(DataJson(m, infoNyala, zoom));
        s.Append(";");
        // The newline separates the DATA statement from the var WARNA statement that TemaJS
        // begins.
        s.Append('\n');
        s.Append(TemaJS());
        // SkripJS ends by calling warnai. Because this script element follows the SVG, the peran-
        // and rumah- elements already exist when warnai looks them up.
        s.Append(SkripJS());
        s.Append("</script></body></html>");
        // Returns the whole page. Nothing is cached, so each call reads the current theme and the
        // current analysis again.
        return s.ToString();
    }

    /// <summary>
    /// Writes the DATA object with the keys peran, tangga, rumah, ilmu, ilmuRumah, info and zoom,
    /// appending the text by hand. With a null model, peran and rumah are empty arrays, but tangga
    /// and ilmu are still filled, because they come from RantaiBoot, HasilAnalisa and the
    /// BlockDiagram catalogue rather than from m.
    /// </summary>
    private static string DataJson(BlockDiagramModel? m, bool infoNyala, int zoom)
    {
        var s = new StringBuilder();
        s.Append("{\"peran\":[");
        if (m != null && m.Peran != null)
        {
            // The comma is written before every element except the first, so an empty role list
            // gives [].
            for (int i = 0; i < m.Peran.Count; i++)
            {
                var p = m.Peran[i];
                if (i > 0) s.Append(',');
                // The id is the suffix the script appends to peran- to find this box in the SVG,
                // so it must match the SVG element ids exactly.
                s.Append("{\"id\":\"").Append(Esc(p.Id)).Append('"');
                // TanpaNomor strips the numbering from the label, so this label matches the one in
                // the ilmu entries.
                s.Append(",\"label\":\"").Append(Esc(KatalogSolusi.TanpaNomor(p.Label))).Append('"');
                // Here rumah is the raw block key, whereas the ilmu entries carry the block's
                // display label.
                s.Append(",\"rumah\":\"").Append(Esc(p.Rumah)).Append('"');
                // Garis yields tegangan, kendali or data. The tooltip accent tables in the script
                // have no kendali key, so kendali lines use the ruasLain and lencanaLain colours.
                s.Append(",\"garis\":\"").Append(Esc(Garis(p.Garis))).Append('"');
                // This value becomes the class suffix "valrorio-" + state. It must be one of the
                // words Nama produces, because the script's bersih removes only that fixed list
                // and the CSS styles only those names.
                s.Append(",\"state\":\"").Append(Esc(Nama(p.State))).Append('"');
                // fase is written without quotes, so it becomes a JSON number taken straight from
                // p.Phase.
                s.Append(",\"fase\":").Append(p.Phase);
                s.Append(",\"ukur\":[");
                // Measure is dereferenced without a null check, so every role needs a non-null
                // array. Each entry is written as a quoted, escaped string.
                var u = p.Measure;
                for (int j = 0; j < u.Length; j++)
                {
                    if (j > 0) s.Append(',');
                    s.Append('"').Append(Esc(u[j])).Append('"');
                }
                s.Append("]}");
            }
        }
        // Anak tangga boot: hanya stasiun berjenis Tangga, keadaannya dari hasil analisa terakhir.
        s.Append("],\"tangga\":[");
        // The latest analysis result may be null. In that case every ladder step is reported as
        // unknown.
        KeadaanDiagram? k = HasilAnalisa.Keadaan;
        // Walks every stage, every group inside it and every station inside the group, in that
        // order. Only stations of kind Tangga are written, so the output order follows the boot
        // chain.
        TahapRantai[] rantai = RantaiBoot.Semua();
        bool pertama = true;
        for (int u = 0; u < rantai.Length; u++)
        {
            for (int ko = 0; ko < rantai[u].Kelompok.Count; ko++)
            {
                var isiRantai = rantai[u].Kelompok[ko].Isi;
                for (int si = 0; si < isiRantai.Count; si++)
                {
                    var sta = isiRantai[si];
                    if (sta.Jenis != JenisStasiun.Tangga) continue;

                    // The state stays Unknown only when there is no analysis or no Tangga map.
                    // When a map exists, whatever TryGetValue leaves in state is used, because its
                    // true or false result is not checked.
                    BlockState state = BlockState.Unknown;
                    if (k?.Tangga != null)
                    {
                        k.Tangga.TryGetValue(sta.Id, out state);
                    }
                    // Uses the pertama flag instead of the loop indices: skipped non-ladder
                    // stations would otherwise put a comma before the first written element.
                    if (!pertama) s.Append(',');
                    pertama = false;
                    s.Append("{\"id\":\"").Append(Esc(sta.Id)).Append('"');
                    // A ladder step carries only an id and a state. The script finds it through
                    // the same peran- prefix as a role and colours it with the same class names.
                    s.Append(",\"state\":\"").Append(Esc(Nama(state))).Append("\"}");
                }
            }
        }
        s.Append("],\"rumah\":[");
        // Block summaries come from BlockDiagram.Rumah for this model. A null model gives an empty
        // list, so an empty array is still written.
        var rumah = m == null ? new List<RumahBlok>() : BlockDiagram.Rumah(m);
        for (int i = 0; i < rumah.Count; i++)
        {
            if (i > 0) s.Append(',');
            // The block id becomes the suffix of the rumah- element that warnai colours and that
            // the tooltip identifies.
            s.Append("{\"id\":\"").Append(Esc(rumah[i].Id)).Append('"');
            s.Append(",\"label\":\"").Append(Esc(rumah[i].Label)).Append('"');
            // Blocks use the same Nama suffixes as roles, so the same valrorio-* fill rules apply
            // to them.
            s.Append(",\"state\":\"").Append(Esc(Nama(rumah[i].State))).Append('"');
            // Written as the literal true or false because bool.ToString gives True or False,
            // which is not valid JSON.
            s.Append(",\"sebagian\":").Append(rumah[i].Sebagian ? "true" : "false");
            s.Append('}');
        }
        // Closes the rumah array and adds the separating comma, because IlmuJson begins its first
        // member without one.
        s.Append("],");
        s.Append(IlmuJson());
        // Keadaan awal tooltip dan zoom ikut dikirim sebagai data halaman.
        s.Append(",\"info\":").Append(infoNyala ? "true" : "false");
        // Invariant culture keeps the number in JSON form. The script reads DATA.zoom || 100, so a
        // zoom of 0 falls back to 100.
        s.Append(",\"zoom\":").Append(zoom.ToString(CultureInfo.InvariantCulture));
        s.Append('}');
        // The closing brace ends the object that Bangun assigns to DATA.
        return s.ToString();
    }

    // Keterangan baku tiap peran untuk kartu tooltip, plus nama tampilan tiap rumah.
    private static string IlmuJson()
    {
        // Emits the two members "ilmu":{…},"ilmuRumah":{…} without outer braces, for DataJson to
        // embed. Entries come from the full BlockDiagram.Peran() catalogue and are keyed by role
        // id. A repeated id would produce a duplicate key, and JavaScript keeps the last one.
        var s = new StringBuilder();
        s.Append("\"ilmu\":{");
        var Peran = BlockDiagram.Peran();
        // Maps block key to display label, pairing the two arrays by index. The bound takes the
        // shorter array, so surplus keys or labels are ignored.
        var rumahLabel = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < BlockDiagram.RumahKeys.Length && i < BlockDiagram.RumahLabels.Length; i++)
            rumahLabel[BlockDiagram.RumahKeys[i]] = BlockDiagram.RumahLabels[i];
        bool pertama = true;
        // Walks the catalogue rather than the model, so a tooltip card exists for every catalogue
        // role whether or not the current board uses it.
        for (int i = 0; i < Peran.Length; i++)
        {
            var p = Peran[i];
            if (!pertama) s.Append(',');
            pertama = false;
            // Shows the display label when the key is known, the raw key otherwise, and an empty
            // string for a null Rumah. The script's block tooltip lists roles whose rumah equals
            // the block's ilmuRumah label, so both must use the same label text.
            string rl = rumahLabel.TryGetValue(p.Rumah ?? "", out var l) ? l : (p.Rumah ?? "");
            // The key is the escaped role id, which the script looks up with the id that follows
            // peran- on the hovered element.
            s.Append('"').Append(Esc(p.Id)).Append("\":{");
            s.Append("\"label\":\"").Append(Esc(KatalogSolusi.TanpaNomor(p.Label))).Append('"');
            s.Append(",\"rumah\":\"").Append(Esc(rl)).Append('"');
            s.Append(",\"fase\":").Append(p.Phase);
            // Gol is written as the text of its ToString() and shown in the card's GOL row.
            s.Append(",\"gol\":\"").Append(p.Gol.ToString()).Append('"');
            s.Append(",\"garis\":\"").Append(Esc(Garis(p.Garis))).Append('"');
            // Missing hints become empty strings. tipBaris skips empty values, so a role without
            // either hint shows no dashed measurement section.
            s.Append(",\"pasif\":\"").Append(Esc(p.UkurPasif ?? "")).Append('"');
            s.Append(",\"aktif\":\"").Append(Esc(p.UkurAktif ?? "")).Append('"');
            // Reference text from PeranIlmu takes precedence; the rail map is consulted only when
            // it has no entry.
            PeranIlmu.Ilmu? apa = PeranIlmu.Untuk(p.Id);
            if (apa != null)
            {
                s.Append(",\"apa\":\"").Append(Esc(apa.Description)).Append('"');
                s.Append(",\"fungsi\":\"").Append(Esc(apa.Fungsi)).Append('"');
                s.Append(",\"khas\":\"").Append(Esc(apa.Khas)).Append('"');
                s.Append(",\"gagal\":\"").Append(Esc(apa.Gagal)).Append('"');
            }
            else
            {
                // Tanpa keterangan baku: titik sambungan dari peta rel diterangkan lewat
                // sumber dan bebannya.
                ItemPeta? plat = RailPeta.Untuk(p.Id);
                // A role found in neither source gets no apa, fungsi, khas or gagal keys. Its card
                // then shows only the header rows and any measurement hints.
                if (plat != null)
                {
                    // A rail-map point gets a generated description in apa and its net vocabulary
                    // in khas, but no fungsi or gagal rows.
                    s.Append(",\"apa\":\"").Append(Esc(KeteranganTitik(plat))).Append('"');
                    s.Append(",\"khas\":\"").Append(Esc(RailPeta.KosakataNet(plat))).Append('"');
                }
            }
            s.Append('}');
        }
        // ilmuRumah maps each block key to its label, with the same index pairing and
        // shorter-array bound as rumahLabel. The script looks it up with the id that follows
        // rumah-.
        s.Append("},\"ilmuRumah\":{");
        pertama = true;
        for (int i = 0; i < BlockDiagram.RumahKeys.Length && i < BlockDiagram.RumahLabels.Length; i++)
        {
            if (!pertama) s.Append(',');
            pertama = false;
            s.Append('"').Append(Esc(BlockDiagram.RumahKeys[i])).Append("\":\"");
            s.Append(Esc(BlockDiagram.RumahLabels[i])).Append('"');
        }
        s.Append('}');
        // Closes only the ilmuRumah object. DataJson appends the info and zoom members after it.
        return s.ToString();
    }

    /// <summary>
    /// Describes a connection point from its source and its loads, each labelled through
    /// RailGambar.LabelKotak and worded through Bahasa.Translate. Example: source A with loads B
    /// and C fills the second template with {0} = A and {1} = "B, C".
    /// </summary>
    private static string KeteranganTitik(ItemPeta plat)
    {
        string dari = RailGambar.LabelKotak(plat.Sumber);

        // A null or empty load list uses the one-argument template with the source alone.
        if (plat.Beban == null || plat.Beban.Length == 0)
            return string.Format(Bahasa.Translate("Titik colok antara {0}."), dari);

        var sb = new StringBuilder();
        // Loads are joined with ", " in array order. A single load gives just its label, with no
        // separator.
        for (int i = 0; i < plat.Beban.Length; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(RailGambar.LabelKotak(plat.Beban[i]));
        }
        return string.Format(Bahasa.Translate("Titik colok antara {0} dan {1}."), dari, sb.ToString());
    }

    // Kosakata jenis jalur yang dibaca halaman (tooltip dan warna aksen).
    private static string Garis(GarisAlur garis) => garis switch
    {
        GarisAlur.Tegangan => "tegangan",
        GarisAlur.Kendali => "kendali",
        _ => "data",
    };

    // Akhiran kelas CSS "valrorio-*" untuk tiap keadaan.
    private static string Nama(BlockState state) => state switch
    {
        BlockState.Proven => "proven",
        BlockState.Suspect => "suspect",
        BlockState.Imbas => "imbas",
        BlockState.Untested => "untest",
        BlockState.NotMeasured => "nomeas",
        _ => "unknown",
    };

    // Isi string JSON di dalam <script>: "</" ditulis sebagai \u003c/ supaya tidak menutup tagnya.
    private static string Esc(string? s)
    {
        // Null and empty both return an empty string, so a missing value appears in the JSON as
        // "".
        if (string.IsNullOrEmpty(s)) return "";

        // The capacity is only an estimate; escaped output may grow past it.
        var b = new StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                // Quote and backslash must be escaped, or the value would end or corrupt its JSON
                // string.
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                // Newline and tab use their JSON escapes. Carriage return is dropped, so CRLF text
                // ends up as \n.
                case '\n': b.Append("\\n"); break;
                case '\r': break;
                case '\t': b.Append("\\t"); break;
                default:
                    if (c == '<' && i + 1 < s.Length && s[i + 1] == '/') b.Append("\\u003c");
                    else if (c < ' ') b.Append(' ');
                    else b.Append(c);
                    break;
            }
        }
        // The result is only the inside of a string literal; callers add the surrounding quotes.
        return b.ToString();
    }

    // Teks yang disisipkan ke dalam string JavaScript berkutip tunggal.
    private static string EscJs(string s) =>
        Esc(s).Replace("'", "\\'");

    /// <summary>
    /// Reads Theme.Current and Theme.Diagram on every call, so the page reflects whichever theme is
    /// active when Bangun runs, and a later theme change needs a rebuilt page. Solid colours become
    /// #RRGGBB through W(c); the tooltip background and shadow use the rgba form with an explicit
    /// alpha.
    /// </summary>
    private static string TemaCSS()
    {
        // Variabel warna CSS dari tema yang sedang aktif.
        var s = new StringBuilder();
        s.Append("\n:root{\n");
        // Each property name here is read through var(--name) in CSS(). Renaming one side leaves
        // the matching rules without a value.
        s.Append("  --bg:").Append(W(Theme.Current.PageBg)).Append(";\n");
        s.Append("  --panel:").Append(W(Theme.Current.Surface)).Append(";\n");
        s.Append("  --panel2:").Append(W(Theme.Current.Control)).Append(";\n");
        s.Append("  --quiet:").Append(W(Theme.Current.ControlQuiet)).Append(";\n");
        s.Append("  --garis:").Append(W(Theme.Current.SurfaceStroke)).Append(";\n");
        s.Append("  --garis2:").Append(W(Theme.Current.Divider)).Append(";\n");
        s.Append("  --ink:").Append(W(Theme.Current.TextPrimary)).Append(";\n");
        s.Append("  --ink2:").Append(W(Theme.Current.TextSecondary)).Append(";\n");
        s.Append("  --ink3:").Append(W(Theme.Current.TextMuted)).Append(";\n");
        s.Append("  --ink4:").Append(W(Theme.Current.TextDim)).Append(";\n");
        s.Append("  --ink5:").Append(W(Theme.Current.TextGhost)).Append(";\n");
        s.Append("  --ink6:").Append(W(Theme.Current.TextFaint)).Append(";\n");
        s.Append("  --aks:").Append(W(Theme.Current.Accent)).Append(";\n");
        s.Append("  --aksDalam:").Append(W(Theme.Current.AccentDeep)).Append(";\n");
        s.Append("  --aksTerang:").Append(W(Theme.Current.AccentText)).Append(";\n");
        s.Append("  --pilih:").Append(W(Theme.Current.Selected)).Append(";\n");
        s.Append("  --awas:").Append(W(Theme.Current.WarnAccent)).Append(";\n");
        s.Append("  --awasBg:").Append(W(Theme.Current.WarnBg)).Append(";\n");
        s.Append("  --awasTeks:").Append(W(Theme.Current.WarnBody)).Append(";\n");
        // Surface at 0.94 alpha. For example, a white surface gives rgba(255,255,255,0.94), so the
        // diagram shows faintly through the tooltip.
        s.Append("  --tipBg:").Append(W(Theme.Current.Surface, 0.94f)).Append(";\n");
        // On a light theme the shadow uses the ghost text colour at 40 percent alpha; otherwise it
        // uses black at the same alpha.
        s.Append("  --tipBayang:").Append(Theme.BidangTerang ? W(Theme.Current.TextGhost, 0.40f) : "rgba(0,0,0,.40)").Append(";\n");
        s.Append("  --pvFill:").Append(W(Theme.Diagram.ProvenFill)).Append(";\n");
        s.Append("  --pvTepi:").Append(W(Theme.Diagram.ProvenStroke)).Append(";\n");
        s.Append("  --spFill:").Append(W(Theme.Diagram.SuspectFill)).Append(";\n");
        s.Append("  --spTepi:").Append(W(Theme.Diagram.SuspectStroke)).Append(";\n");
        s.Append("  --spSentuh:").Append(W(Theme.Diagram.SuspectHover)).Append(";\n");
        s.Append("  --imFill:").Append(W(Theme.Diagram.ImbasFill)).Append(";\n");
        s.Append("  --imTepi:").Append(W(Theme.Diagram.ImbasStroke)).Append(";\n");
        s.Append("  --imSentuh:").Append(W(Theme.Diagram.ImbasHover)).Append(";\n");
        // Tiap baris kartu penjelasan punya aksennya sendiri.
        s.Append("  --lbFungsi:").Append(W(Theme.Diagram.LabelFungsi)).Append(";\n");
        s.Append("  --lbKhas:").Append(W(Theme.Diagram.LabelKhas)).Append(";\n");
        s.Append("  --lbGagal:").Append(W(Theme.Diagram.LabelGagal)).Append(";\n");
        s.Append("  --lbUkur:").Append(W(Theme.Diagram.LabelUkur)).Append(";\n");
        s.Append("  --tbKhas:").Append(W(Theme.Diagram.BodyKhas)).Append(";\n");
        s.Append("  --tbGagal:").Append(W(Theme.Diagram.BodyGagal)).Append(";\n");
        s.Append("}\n");
        // Produces a single :root rule; the stylesheet in CSS() follows it directly.
        return s.ToString();
    }

    /// <summary>
    /// The alpha is formatted with at most two decimals under invariant culture, so 0.40 prints as
    /// 0.4 with a dot on any system locale. The colour's own alpha is not used.
    /// </summary>
    static string W(Microsoft.Maui.Graphics.Color c, float a)
        => string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3:0.##})",
            UnitChannelToByte(c.Red), UnitChannelToByte(c.Green), UnitChannelToByte(c.Blue), a);

    /// <summary>
    /// Writes WARNA as a JavaScript object of single-quoted hex colours. TIP_AKSEN, TIP_LENCANA and
    /// the tooltip code read it when the script loads, so keys such as ruasCatu and lencanaData
    /// must match those lookups. The first keys repeat the TemaCSS colours; the ruas and lencana
    /// keys exist only here.
    /// </summary>
    private static string TemaJS()
    {
        // Palet yang sama untuk skrip halaman (pita kartu, lencana, benang penunjuk).
        var s = new StringBuilder();
        s.Append("var WARNA={bg:'").Append(W(Theme.Current.PageBg)).Append("',panel:'").Append(W(Theme.Current.Surface)).Append("',panel2:'")
         .Append(W(Theme.Current.Control)).Append("',quiet:'").Append(W(Theme.Current.ControlQuiet)).Append("',garis:'").Append(W(Theme.Current.SurfaceStroke)).Append("',garis2:'")
         .Append(W(Theme.Current.Divider)).Append("',ink:'").Append(W(Theme.Current.TextPrimary)).Append("',ink2:'").Append(W(Theme.Current.TextSecondary)).Append("',ink3:'")
         .Append(W(Theme.Current.TextMuted)).Append("',ink4:'").Append(W(Theme.Current.TextDim)).Append("',ink5:'").Append(W(Theme.Current.TextGhost)).Append("',ink6:'")
         .Append(W(Theme.Current.TextFaint)).Append("',aks:'").Append(W(Theme.Current.Accent)).Append("',aksDalam:'").Append(W(Theme.Current.AccentDeep)).Append("',aksTerang:'")
         .Append(W(Theme.Current.AccentText)).Append("',pilih:'").Append(W(Theme.Current.Selected)).Append("',awas:'").Append(W(Theme.Current.WarnAccent)).Append("',awasBg:'")
         .Append(W(Theme.Current.WarnBg)).Append("',awasTeks:'").Append(W(Theme.Current.WarnBody)).Append("',ruasCatu:'").Append(W(Theme.Diagram.RuasCatu)).Append("',ruasData:'")
         .Append(W(Theme.Diagram.RuasData)).Append("',ruasClock:'").Append(W(Theme.Diagram.RuasClock)).Append("',ruasLain:'")
         .Append(W(Theme.Diagram.RuasLain)).Append("',lencanaCatu:'").Append(W(Theme.Diagram.LencanaCatu)).Append("',lencanaData:'")
         .Append(W(Theme.Diagram.LencanaData)).Append("',lencanaClock:'").Append(W(Theme.Diagram.LencanaClock)).Append("',lencanaLain:'")
         .Append(W(Theme.Diagram.LencanaLain)).Append("'};\n");
        // The statement ends with a newline so the script that follows starts on a fresh line.
        return s.ToString();
    }

    /// <summary>
    /// Example: channels 1.0, 0.5 and 0.0 become 255, 128 and 0, giving #FF8000.
    /// </summary>
    static string W(Microsoft.Maui.Graphics.Color c)
        => string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", UnitChannelToByte(c.Red), UnitChannelToByte(c.Green), UnitChannelToByte(c.Blue));

    /// <summary>
    /// Scales a 0..1 channel to a byte, rounding to nearest with midpoints going to even, then
    /// clamping, so out-of-range inputs end at 0 or 255. Example: 0.5 × 255 = 127.5, which rounds
    /// to 128.
    /// </summary>
    internal static int UnitChannelToByte(float c) => Math.Clamp((int)Math.Round(c * 255f), 0, 255);

    /// <summary>
    /// The state fills use !important so they win over the fill attributes written into the SVG.
    /// The valrorio-* names must match the suffixes produced by Nama.
    /// </summary>
    private static string CSS() => @"
*{box-sizing:border-box}
html,body{margin:0;padding:0;background:var(--bg);color:var(--ink2);font-family:Consolas,'Cascadia Mono',monospace;font-size:13px}
.warn{margin:10px;padding:8px 10px;border:1px solid var(--awas);background:var(--awasBg);color:var(--awasTeks);font-size:11px;border-radius:3px;line-height:1.5}
#wrap{position:absolute;top:0;right:0;bottom:0;left:0;overflow:hidden;padding:0;touch-action:none;user-select:none;-webkit-user-select:none}
#pentas{position:absolute;left:0;top:0;transform-origin:0 0;will-change:transform}
#panggung{position:absolute;left:0;top:0;width:100%;height:100%;transform-origin:50% 50%;transform-style:preserve-3d;transition:transform .28s ease-out}
.lapis{position:absolute;left:0;top:0;width:100%;height:100%;transform-style:preserve-3d;transition:transform .28s ease-out;pointer-events:none}
.lapis>svg{display:block;width:100%;height:100%;pointer-events:none}
body.orbit #panggung,body.orbit .lapis{transition:none}
#wrap svg{display:block;width:100%;height:100%;max-width:none}
#wrap svg{font-family:system-ui,'Segoe UI',Roboto,Arial,sans-serif}
.valrorio-proven {fill:var(--pvFill) !important;stroke:var(--pvTepi) !important}
.valrorio-suspect{fill:var(--spFill) !important;stroke:var(--spTepi) !important;cursor:pointer}
.valrorio-suspect:hover{fill:var(--spSentuh) !important}
.valrorio-imbas  {fill:var(--imFill) !important;stroke:var(--imTepi) !important;cursor:pointer}
.valrorio-imbas:hover{fill:var(--imSentuh) !important}
.valrorio-untest {fill:var(--quiet) !important;stroke:var(--garis) !important}
.valrorio-nomeas {fill:var(--bg) !important;stroke:var(--garis2) !important}
.valrorio-sorot  {fill:var(--aksDalam) !important;stroke:var(--aksTerang) !important;stroke-width:2.5 !important;vector-effect:non-scaling-stroke !important}
#wrap svg [id^=""peran-""],#wrap svg [id^=""rumah-""]{pointer-events:all}
#wrap svg text{pointer-events:none}
@keyframes valrorioTunjuk{0%,49%{opacity:1}50%,100%{opacity:.62}}
.valrorio-tunjuk:not(.valrorio-sorot){animation:valrorioTunjuk .62s steps(1,end) infinite}
@keyframes valrorioLangkah{0%,49%{opacity:1}50%,100%{opacity:.45}}
.valrorio-langkah,.valrorio-sorot.valrorio-langkah{animation:valrorioLangkah .5s steps(1,end) infinite}
#benang{position:fixed;left:0;top:0;width:100%;height:100%;z-index:8;pointer-events:none;display:none;overflow:visible}
#benang path{fill:none;stroke-width:1.4}
#benang .cn{fill:none;stroke-width:1.6}
#tip{position:fixed;left:0;top:0;z-index:9;width:344px;display:none;background:var(--tipBg);border:1px solid var(--garis);border-radius:7px;padding:0 0 9px;pointer-events:none;box-shadow:0 6px 22px var(--tipBayang);line-height:1.5;font-size:12px}
#tip .pita{height:3px;margin:1px 6px 0;border-radius:2px}
#tip .isi{padding:9px 12px 0}
#tip .kep{display:flex;align-items:center;gap:8px}
#tip .jt{font-size:14.5px;font-weight:bold;flex:1;min-width:0;overflow:hidden;text-overflow:ellipsis;white-space:nowrap}
#tip .len{font-size:9px;letter-spacing:.8px;padding:2px 6px;border-radius:3px;white-space:nowrap;flex:none}
#tip .mt{color:var(--ink5);font-size:10.5px;letter-spacing:.4px;margin-top:2px}
#tip .gr{height:1px;background:var(--garis2);margin:7px 0}
#tip .br{display:flex;align-items:baseline;min-height:16px}
#tip .lb2{width:58px;flex:none;color:var(--ink5);font-size:9px;letter-spacing:.6px;white-space:nowrap;padding-right:6px;box-sizing:border-box}
#tip .nl{color:var(--ink);font-size:11.5px;flex:1;min-width:0;word-break:break-word}
#tip .ct{color:var(--ink6);font-size:9px;margin-top:7px}
#tip .lb{font-size:9.5px;letter-spacing:1.1px;margin-top:8px;color:var(--aks)}
#tip p{margin:1px 0 0;color:var(--ink2)}
#tip .lb-apa   {color:var(--aks)}
#tip .lb-fungsi{color:var(--lbFungsi)}
#tip .lb-khas  {color:var(--lbKhas)}
#tip .lb-gagal {color:var(--lbGagal)}
#tip .lb-ukur  {color:var(--lbUkur)}
#tip .kh{color:var(--tbKhas)}
#tip .gg{color:var(--tbGagal)}
#tip .ur{margin-top:9px;padding-top:7px;border-top:1px dashed var(--garis)}
#tip .ur .lb{margin-top:5px}
#tip .ur .lb:first-child{margin-top:0}
";

    // Skrip halaman: pewarnaan keadaan, ketukan kotak, tooltip keterangan dengan benang
    // penunjuk, geser/zoom/cubit, dan tampilan 3D berlapis.
    private static string SkripJS()
    {
        // This raw string uses three dollar signs, so only {{{…}}} is interpolated and the
        // script's own braces stay literal; each interpolation puts translated text through EscJs
        // into a single-quoted string. On load the script takes the zoom from DATA and fits the
        // width to #wrap. Where the pointer can hover it adds tooltips, and it adds wheel and
        // pinch zoom clamped to 50–300 percent around the pointer. Dragging pans the view and
        // swallows the click that follows; a middle-button drag orbits in 3D. Finally warnai
        // colours the boxes by state and alirkan marks the lines.
        return $$$"""

var sorot = '';

var PUNYA_HOVER = (function(){
  try { return !!(window.matchMedia && window.matchMedia('(hover: hover)').matches); }
  catch(e){ return false; }
})();

function bersih(el){
  ['valrorio-proven','valrorio-suspect','valrorio-imbas','valrorio-untest','valrorio-nomeas','valrorio-unknown',
   'valrorio-sorot','valrorio-tunjuk','valrorio-langkah']
    .forEach(function(k){ el.classList.remove(k); });
}

function cari(id){ return document.getElementById('peran-' + id); }

function bersihSorot(){
  var s = document.querySelectorAll('.valrorio-sorot');

  for(var i = 0; i < s.length; i++) s[i].classList.remove('valrorio-sorot');
}

function warnai(){
  bersihSorot();

  DATA.peran.forEach(function(p){
    var el = cari(p.id);
    if(!el) return;

    bersih(el);
    el.classList.add('valrorio-' + p.state);

    if(!el.dataset.valrorioPasang){
      el.dataset.valrorioPasang = '1';
      el.addEventListener('click', function(){ ketuk(p.id); });
    }

    if(!PUNYA_HOVER){
      var judul = el.querySelector('title');
      if(!judul){
        judul = document.createElementNS('http://www.w3.org/2000/svg','title');
        el.appendChild(judul);
      }
      judul.textContent = p.label + '{{{EscJs(Bahasa.Translate("  —  ketuk untuk arahan pengukuran"))}}}';
    }
  });

  (DATA.tangga || []).forEach(function(t){
    var el = cari(t.id);
    if(!el) return;

    bersih(el);
    el.classList.add('valrorio-' + t.state);

    if(!el.dataset.valrorioPasang){
      el.dataset.valrorioPasang = '1';
      el.addEventListener('click', function(){ ketuk(t.id); });
    }

    if(!PUNYA_HOVER){
      var jd = el.querySelector('title');
      if(!jd){
        jd = document.createElementNS('http://www.w3.org/2000/svg','title');
        el.appendChild(jd);
      }
      jd.textContent = '{{{EscJs(Bahasa.Translate("Anak tangga boot — ketuk untuk membuka BOOT STAGE"))}}}';
    }
  });

  DATA.rumah.forEach(function(r){
    var el = document.getElementById('rumah-' + r.id);
    if(!el) return;
    bersih(el);
    el.classList.add('rmh');
    el.classList.add('valrorio-' + r.state);
  });

  alirkan();
}

function alirkan(){
  var st = {};

  (DATA.peran || []).forEach(function(p){ st[p.id] = p.state; });

  var w = document.querySelectorAll('#lapis-rantai .w');

  for(var i = 0; i < w.length; i++){
    var g = w[i];
    var s = st[g.getAttribute('data-p')];
    var rusak = s === 'suspect';
    var mati = false;

    if(!rusak){
      if(s === 'imbas') mati = true;
      else if(s !== 'proven'){
        var h = (g.getAttribute('data-hulu') || '').split(' ');

        for(var j = 0; j < h.length; j++){
          var sh = st[h[j]];
          if(sh === 'suspect' || sh === 'imbas'){ mati = true; break; }
        }
      }
    }

    if(rusak) g.classList.add('rusak'); else g.classList.remove('rusak');
    if(mati) g.classList.add('mati'); else g.classList.remove('mati');
  }
}

function lapor(jalan){
  if(!jalan || jalan.indexOf('peran/') !== 0) return;

  window.location.href = 'https://valrorio.local/' + jalan;
}

function terangPeran(el){
  return !!el;
}

function ketuk(id){
  if(sunting) return;

  var el = cari(id);

  if(!terangPeran(el)) return;

  if(sorot === id){
    sorot = '';
    warnai();
    lapor('tutup');
  } else {
    sorot = id;
    warnai();

    if(el){ bersih(el); el.classList.add('valrorio-sorot'); }
  }

  lapor('peran/' + id);
}

var zoomKini = 100;

var geserX = 0, geserY = 0;
var skala = 1;
var fitSkala = 1;
var tigaNyala = 0;

function elPentas(){ return document.getElementById('pentas'); }

function ukurPentas(){
  var w = document.getElementById('wrap');
  var p = elPentas();
  var s = document.querySelector('#wrap svg');

  if(!w || !p || !s) return 0;

  var vb = s.viewBox && s.viewBox.baseVal;
  var lebar  = vb && vb.width  ? vb.width  : 1200;
  var tinggi = vb && vb.height ? vb.height : 800;

  p.style.width  = lebar + 'px';
  p.style.height = tinggi + 'px';

  fitSkala = (w.clientWidth - 16) / lebar;
  if(!(fitSkala > 0)) fitSkala = 1;

  return 1;
}

function terapkanPentas(){
  var p = elPentas();
  if(!p) return;

  p.style.transform = 'translate(' + geserX + 'px,' + geserY + 'px) scale(' + skala + ')';
}

function pasKan(){
  var w = document.getElementById('wrap');
  var p = elPentas();

  if(!w || !p) return;

  ukurPentas();

  skala = fitSkala * zoomKini / 100;

  var lebar = parseFloat(p.style.width) || 0;

  geserX = (w.clientWidth - lebar * skala) / 2;
  geserY = 8;

  terapkanPentas();
}

function zoomKe(persen, ax, ay){
  var w = document.getElementById('wrap');
  if(!w) return zoomKini;

  if(persen < 50) persen = 50;
  if(persen > 300) persen = 300;
  if(persen === zoomKini) return zoomKini;

  if(!(fitSkala > 0)) ukurPentas();

  var baru = fitSkala * persen / 100;
  var k = skala > 0 ? baru / skala : 1;

  geserX = ax - k * (ax - geserX);
  geserY = ay - k * (ay - geserY);

  skala = baru;
  zoomKini = persen;

  terapkanPentas();
  tutupTip();

  return persen;
}

function geserKe(dx, dy){
  geserX += dx;
  geserY += dy;
  terapkanPentas();
}

function valrorioZoom(persen){
  var w = document.getElementById('wrap');
  if(!w) return 0;
  return zoomKe(persen, w.clientWidth / 2, w.clientHeight / 2);
}

var sunting = 0;

var kotakWrap = null;

function lupakanKotakWrap(){ kotakWrap = null; }

function keGambar(e){
  var w = document.getElementById('wrap');

  if(!w) return null;

  if(!kotakWrap) kotakWrap = w.getBoundingClientRect();

  var s = skala > 0 ? skala : 1;

  return [ (e.clientX - kotakWrap.left - geserX) / s,
           (e.clientY - kotakWrap.top - geserY) / s ];
}

var TEBAL_BAWAAN = { rumah: 12, panel: 8, peran: 22, pita: 6, tangan: 6 };

var tebal = { rumah: 12, panel: 8, peran: 22, pita: 6, tangan: 6 };

var KEPING = 5;

function kepingTerap(daftarBadan){
  for(var q = 0; q < daftarBadan.length; q++){
    var nama = daftarBadan[q][0];
    var alas = daftarBadan[q][1];
    var teb  = daftarBadan[q][2];

    var cetakan = document.querySelector(
      '.lapis[data-lapis="' + nama + '"]:not([data-klon])');

    if(!cetakan) continue;

    var klon = document.querySelectorAll(
      '.lapis[data-lapis="' + nama + '"][data-klon]');

    if(!tigaNyala){
      for(var b = 0; b < klon.length; b++)
        if(klon[b].parentNode) klon[b].parentNode.removeChild(klon[b]);

      cetakan.style.transform = '';
      continue;
    }

    var sesudah = cetakan;

    for(var t = klon.length + 1; t < KEPING; t++){
      var salin = cetakan.cloneNode(true);

      salin.setAttribute('data-klon', '1');
      salin.setAttribute('data-tingkat', String(t));
      sesudah.parentNode.insertBefore(salin, sesudah.nextSibling);
      sesudah = salin;
    }

    var semua = document.querySelectorAll('.lapis[data-lapis="' + nama + '"]');

    for(var r = 0; r < semua.length; r++){
      var tingkat = parseInt(semua[r].getAttribute('data-tingkat'), 10) || 0;

      semua[r].style.transform =
        'translateZ(' + (alas + teb * tingkat / KEPING) + 'px)';
    }
  }
}

function tebalTerap(){
  function tb(nama){
    var v = tebal[nama];

    if(typeof v === 'number' && isFinite(v)) return v;

    return TEBAL_BAWAAN[nama] || 0;
  }

  var aRumah = 0;
  var aPanel = aRumah + tb('rumah');
  var aPeran = aRumah + tb('rumah');
  var aPita  = aPeran + tb('peran');
  var aJalur = aPita  + tb('pita');

  var peta = [ ['alas', -8],
               ['rumah', aRumah + tb('rumah')],
               ['gambar', aRumah + tb('rumah')],
               ['teks', aPita + tb('pita')],
               ['panel', aPanel + tb('panel')],
               ['peran', aPeran + tb('peran')],
               ['peran-pita',  aPita  + tb('pita')],
               ['jalur',        aJalur + tb('tangan')],
               ['jalur-tangan', aJalur + tb('tangan') * 2] ];

  for(var i = 0; i < peta.length; i++){
    var el = document.querySelector('.lapis[data-lapis="' + peta[i][0] + '"]');

    if(!el) continue;

    el.style.transform = tigaNyala ? ('translateZ(' + peta[i][1] + 'px)') : '';
  }

  kepingTerap([ ['rumah-bawah', aRumah, tb('rumah')],
                ['panel-bawah', aPanel, tb('panel')],
                ['peran-bawah', aPeran, tb('peran')] ]);

  var bawah = document.querySelectorAll(
    '.lapis[data-lapis$="-bawah"],.lapis[data-lapis="peran-pita"]');

  for(var k = 0; k < bawah.length; k++) bawah[k].style.display = tigaNyala ? '' : 'none';

}

var SUDUT_YAW = -35, SUDUT_PITCH = 38;
var PITCH_MAKS = 70;

var yaw3D = SUDUT_YAW, pitch3D = SUDUT_PITCH;

function panggungTerap(){
  var g = document.getElementById('panggung');

  if(!g) return;

  g.style.transform = tigaNyala
    ? ('perspective(1600px) rotateX(' + pitch3D + 'deg) rotateZ(' + yaw3D + 'deg)')
    : '';
}

function valrorio3D(on){
  tigaNyala = on ? 1 : 0;

  if(tigaNyala){ yaw3D = SUDUT_YAW; pitch3D = SUDUT_PITCH; }

  document.body.classList.toggle('tiga', !!tigaNyala);

  var pg = document.getElementById('panggung');
  if(pg) pg.style.transformOrigin = '50% 50%';

  panggungTerap();
  tebalTerap();

  lupakanSasaran();
  tutupTip();

  return tigaNyala;
}

function valrorio3DKeadaan(){ return tigaNyala; }

function valrorioInfo(on){
  tipNyala = !!on;

  if(!tipNyala) tutupTip();

  return tipNyala ? 1 : 0;
}

var tip = document.getElementById('tip');
var tipKini = '';

var tipNyala = (DATA.info !== false);

function tipEsc(s){
  return String(s == null ? '' : s)
    .replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;');
}

function indukBerId(n){
  while(n && n !== document){
    if(n.id){
      if(n.id.indexOf('peran-') === 0) return { jenis:'peran', id:n.id.substring(6) };
      if(n.id.indexOf('rumah-') === 0) return { jenis:'rumah', id:n.id.substring(6) };
    }
    n = n.parentNode;
  }
  return null;
}

function sasaranDi(x, y, bawaan){
  var langsung = indukBerId(bawaan);

  if(langsung) return langsung;

  var tumpuk = null;

  try { if(document.elementsFromPoint) tumpuk = document.elementsFromPoint(x, y); }
  catch(e){ tumpuk = null; }

  if(!tumpuk || !tumpuk.length) return null;

  for(var i = 0; i < tumpuk.length; i++){
    var t = indukBerId(tumpuk[i]);
    if(t) return t;
  }

  return null;
}

function tipBaris(judul, isi, kelas, kelasJudul){
  if(!isi) return '';
  return '<div class="lb ' + (kelasJudul || '') + '">' + judul + '</div>'
       + '<p class="' + (kelas || '') + '">' + tipEsc(isi) + '</p>';
}

var TIP_AKSEN = { catu:WARNA.ruasCatu, tegangan:WARNA.ruasCatu,
                  data:WARNA.ruasData, clock:WARNA.ruasClock };

var TIP_LENCANA = { catu:WARNA.lencanaCatu, tegangan:WARNA.lencanaCatu,
                    data:WARNA.lencanaData, clock:WARNA.lencanaClock };

function tipAksen(garis){
  return TIP_AKSEN[String(garis || '').toLowerCase()] || WARNA.ruasLain;
}

function tipLencana(garis){
  return TIP_LENCANA[String(garis || '').toLowerCase()] || WARNA.lencanaLain;
}

function tipKepala(judul, lencana, aksen, latar){
  return '<div class="pita" style="background:' + aksen + '"></div>'
       + '<div class="isi">'
       + '<div class="kep">'
       + '<div class="jt" style="color:' + aksen + '">' + tipEsc(judul) + '</div>'
       + (lencana
          ? '<div class="len" style="color:' + aksen + ';background:' + latar + '">'
            + tipEsc(lencana) + '</div>'
          : '')
       + '</div>';
}

function tipTutup(catatan){
  return (catatan ? '<div class="ct">' + tipEsc(catatan) + '</div>' : '') + '</div>';
}

function tipNilai(label, nilai){
  var ada = !(nilai === null || nilai === undefined || nilai === '');

  return '<div class="br"><span class="lb2">' + label + '</span>'
       + '<span class="nl"' + (ada ? '' : ' style="color:' + WARNA.ink6 + '"') + '>'
       + tipEsc(ada ? nilai : '—') + '</span></div>';
}

function isiTip(t){
  if(t.jenis === 'rumah'){
    var nr = (DATA.ilmuRumah || {})[t.id];
    if(!nr) return '';

    var isi = [], k;
    for(k in DATA.ilmu){
      if(DATA.ilmu.hasOwnProperty(k) && DATA.ilmu[k].rumah === nr) isi.push(DATA.ilmu[k].label);
    }

    var ar = WARNA.ink3;

    return tipKepala(nr, '{{{EscJs(Bahasa.Translate("BLOK"))}}}', ar, WARNA.panel2)
         + '<div class="gr"></div>'
         + tipNilai('{{{EscJs(Bahasa.Translate("ISI"))}}}', isi.length ? isi.length + '{{{EscJs(Bahasa.Translate(" sub sistem"))}}}' : '')
         + (isi.length
            ? '<div class="lb lb-apa">' + '{{{EscJs(Bahasa.Translate("ISINYA"))}}}' + '</div><p>' + tipEsc(isi.join('  ·  ')) + '</p>'
            : '')
         + tipTutup('{{{EscJs(Bahasa.Translate("pengelompokan gambar, bukan rangkaian"))}}}');
  }

  var d = (DATA.ilmu || {})[t.id];
  if(!d) return '';

  var a = tipAksen(d.garis);
  var jenis = String(d.garis || '').toUpperCase();

  var h = tipKepala(d.label, jenis, a, tipLencana(d.garis))
        + '<div class="gr"></div>'
        + tipNilai('{{{EscJs(Bahasa.Translate("RUMAH"))}}}', d.rumah)
        + tipNilai('{{{EscJs(Bahasa.Translate("FASE"))}}}', d.fase)
        + tipNilai('{{{EscJs(Bahasa.Translate("GOL"))}}}', d.gol)
        + tipNilai('{{{EscJs(Bahasa.Translate("JALUR"))}}}', jenis);

  h += tipBaris('{{{EscJs(Bahasa.Translate("APA INI"))}}}', d.apa, '', 'lb-apa');
  h += tipBaris('{{{EscJs(Bahasa.Translate("FUNGSINYA"))}}}', d.fungsi, '', 'lb-fungsi');
  h += tipBaris('{{{EscJs(Bahasa.Translate("YANG KHAS"))}}}', d.khas, 'kh', 'lb-khas');
  h += tipBaris('{{{EscJs(Bahasa.Translate("KALAU RUSAK"))}}}', d.gagal, 'gg', 'lb-gagal');

  var u = tipBaris('{{{EscJs(Bahasa.Translate("UKUR PASIF · PAPAN MATI"))}}}', d.pasif, '', 'lb-ukur')
        + tipBaris('{{{EscJs(Bahasa.Translate("UKUR AKTIF · PAPAN HIDUP"))}}}', d.aktif, '', 'lb-ukur');

  if(u) h += '<div class="ur">' + u + '</div>';

  return h + tipTutup('{{{EscJs(Bahasa.Translate("keterangan baku peran — bukan hasil ukur papan ini"))}}}');
}

var tipW = 0, tipH = 0;

var benang = document.getElementById('benang');

var benangJalur = benang ? benang.querySelector('path') : null;
var benangCincin = benang ? benang.querySelector('.cn') : null;
var benangTitik = benang ? benang.querySelector('.tk') : null;

var benangX = 0, benangY = 0, benangAda = 0;

function benangSiapkan(el, warna){
  benangAda = 0;

  if(!benang || !el || !el.getBoundingClientRect) return;

  var r = el.getBoundingClientRect();

  if(!r || (!r.width && !r.height)) return;

  benangX = r.left + r.width / 2;
  benangY = r.top + r.height / 2;
  benangAda = 1;

  if(benangJalur) benangJalur.setAttribute('stroke', warna);
  if(benangCincin) benangCincin.setAttribute('stroke', warna);
  if(benangTitik) benangTitik.setAttribute('fill', warna);
}

function benangTutup(){
  benangAda = 0;

  if(benang) benang.style.display = 'none';
}

function benangGambar(kiri, atas){
  if(!benang) return;

  if(!benangAda){ benang.style.display = 'none'; return; }

  var px = Math.min(Math.max(benangX, kiri), kiri + tipW);
  var py = Math.min(Math.max(benangY, atas), atas + tipH);

  var bx = benangX - px, by = benangY - py;

  if(bx * bx + by * by < 42 * 42){ benang.style.display = 'none'; return; }

  var ruas = 24;
  var sx = px, sy = py;

  if(Math.abs(bx) >= Math.abs(by)) sx = px + (bx < 0 ? -ruas : ruas);
  else                             sy = py + (by < 0 ? -ruas : ruas);

  if(benangJalur)
    benangJalur.setAttribute('d', 'M' + px + ' ' + py + 'L' + sx + ' ' + sy
                                + 'L' + benangX + ' ' + benangY);

  if(benangCincin){
    benangCincin.setAttribute('cx', benangX);
    benangCincin.setAttribute('cy', benangY);
    benangCincin.setAttribute('r', 7);
  }

  if(benangTitik){
    benangTitik.setAttribute('cx', px);
    benangTitik.setAttribute('cy', py);
    benangTitik.setAttribute('r', 2.5);
  }

  benang.style.display = 'block';
}

function tipWarna(t){
  if(t.jenis === 'rumah') return WARNA.ink3;

  var d = (DATA.ilmu || {})[t.id];

  return d ? tipAksen(d.garis) : WARNA.ink3;
}

function letakkanTip(x, y){
  var m = 8;
  var simpangX = 96, simpangY = 72;

  var kiri = x + simpangX;
  if(kiri + tipW > window.innerWidth - m) kiri = x - simpangX - tipW;

  var atas = y - simpangY - tipH;
  if(atas < m) atas = y + simpangY;

  if(kiri + tipW > window.innerWidth - m) kiri = window.innerWidth - m - tipW;
  if(kiri < m) kiri = m;

  if(atas + tipH > window.innerHeight - m) atas = window.innerHeight - m - tipH;
  if(atas < m) atas = m;

  tip.style.transform = 'translate(' + kiri + 'px,' + atas + 'px)';

  benangGambar(kiri, atas);
}

var tunjukEl = null;

function lepasTunjuk(){
  if(!tunjukEl) return;
  try { tunjukEl.classList.remove('valrorio-tunjuk'); } catch(e){}
  tunjukEl = null;
}

function pasangTunjuk(el){
  if(!el || el.classList.contains('valrorio-tunjuk')) return;

  lepasTunjuk();

  el.classList.add('valrorio-tunjuk');
  tunjukEl = el;
}

function tutupTip(){
  lepasTunjuk();
  benangTutup();

  if(!tipKini) return;
  tipKini = '';
  tip.style.display = 'none';
}

function lupakanSasaran(){
  tikSasaran = null;
  tikXHitung = -9999;
  tikYHitung = -9999;
}

var tikX = 0, tikY = 0;
var tikSimpul = null;
var tikSasaran = null;
var tikXHitung = -9999, tikYHitung = -9999;
var tikMinta = false;

var RAF = (function(){
  try { return window.requestAnimationFrame ? function(f){ window.requestAnimationFrame(f); }
                                            : function(f){ f(); }; }
  catch(e){ return function(f){ f(); }; }
})();

function tikKerjakan(){
  tikMinta = false;

  if(!tipNyala || sunting){ tutupTip(); return; }

  var jauh = (tikX - tikXHitung) * (tikX - tikXHitung)
           + (tikY - tikYHitung) * (tikY - tikYHitung) > 144;

  if(jauh || tikSasaran === null){
    tikSasaran = sasaranDi(tikX, tikY, tikSimpul) || false;
    tikXHitung = tikX;
    tikYHitung = tikY;
  }

  var t = tikSasaran;

  if(!t){ tutupTip(); return; }

  var kunci = t.jenis + ':' + t.id;

  if(kunci !== tipKini){
    var isi = isiTip(t);

    if(!isi){ tutupTip(); return; }

    tipKini = kunci;
    tip.innerHTML = isi;
    tip.style.display = 'block';

    tipW = tip.offsetWidth;
    tipH = tip.offsetHeight;
  }

  var el = document.getElementById(t.jenis + '-' + t.id);

  pasangTunjuk(el);

  benangSiapkan(el, tipWarna(t));

  letakkanTip(tikX, tikY);
}

if(PUNYA_HOVER && tip){
  document.addEventListener('mousemove', function(e){
    tikX = e.clientX;
    tikY = e.clientY;

    if(e.target !== tikSimpul){
      tikSimpul = e.target;
      tikSasaran = null;
    }

    if(tikMinta) return;

    tikMinta = true;
    RAF(tikKerjakan);
  }, true);

  document.addEventListener('mouseleave', function(){ lupakanSasaran(); tutupTip(); }, true);
  window.addEventListener('blur', function(){ lupakanSasaran(); tutupTip(); });
}

zoomKini = DATA.zoom || 100;
pasKan();

window.addEventListener('resize', function(){
  lupakanSasaran();
  tutupTip();
  lupakanKotakWrap();
  pasKan();
});

(function(){
  var w = document.getElementById('wrap');
  if(!w) return;

  var laporTunda = null;
  function laporZoom(n){
    if(laporTunda) clearTimeout(laporTunda);
    laporTunda = setTimeout(function(){ lapor('zoom/' + n); }, 250);
  }

  w.addEventListener('wheel', function(e){
    e.preventDefault();

    var r = w.getBoundingClientRect();
    var baru = Math.round(zoomKini * (e.deltaY < 0 ? 1.15 : 1 / 1.15));

    baru = zoomKe(baru, e.clientX - r.left, e.clientY - r.top);
    laporZoom(baru);
  }, { passive: false });

  var seret = false, adaGerak = false, sx = 0, sy = 0;

  var orbit = false, oyaw = 0, opitch = 0, ox0 = 0, oy0 = 0;

  w.addEventListener('pointerdown', function(e){
    if(sunting || e.pointerType !== 'mouse' || e.button !== 1) return;

    if(!tigaNyala){
      tigaNyala = 1;
      yaw3D = 0;
      pitch3D = 0;

      document.body.classList.add('tiga');
      tebalTerap();
    }

    var pg = document.getElementById('panggung');
    var p0 = keGambar(e);

    if(pg && p0) pg.style.transformOrigin = p0[0] + 'px ' + p0[1] + 'px';

    orbit = true;
    oyaw = yaw3D;
    opitch = pitch3D;
    ox0 = e.clientX;
    oy0 = e.clientY;

    document.body.classList.add('orbit');

    lupakanSasaran();
    tutupTip();

    e.preventDefault();
    e.stopPropagation();
  }, true);

  window.addEventListener('pointermove', function(e){
    if(!orbit) return;

    yaw3D = oyaw + (e.clientX - ox0) * 0.55;
    pitch3D = opitch + (e.clientY - oy0) * 0.55;

    if(pitch3D > PITCH_MAKS) pitch3D = PITCH_MAKS;
    if(pitch3D < -PITCH_MAKS) pitch3D = -PITCH_MAKS;

    panggungTerap();
  });

  window.addEventListener('pointerup', function(){
    if(!orbit) return;

    orbit = false;
    document.body.classList.remove('orbit');
  });

  var jari = {};
  var cubit = false, jarakAwal = 0, zoomAwalCubit = 100;

  function jumlahJari(){ var n = 0; for(var k in jari) n++; return n; }

  w.addEventListener('pointerdown', function(e){
    if(e.pointerType === 'mouse' && e.button !== 0) return;

    jari[e.pointerId] = { x: e.clientX, y: e.clientY };

    if(jumlahJari() >= 2){
      var ps = []; for(var k in jari) ps.push(jari[k]);
      var ddx = ps[0].x - ps[1].x, ddy = ps[0].y - ps[1].y;
      jarakAwal = Math.sqrt(ddx * ddx + ddy * ddy) || 1;
      zoomAwalCubit = zoomKini;
      cubit = true; seret = false;
      lupakanSasaran(); tutupTip();
      return;
    }

    seret = true; adaGerak = false; sx = e.clientX; sy = e.clientY;
  });

  window.addEventListener('pointermove', function(e){
    if(jari[e.pointerId]){ jari[e.pointerId].x = e.clientX; jari[e.pointerId].y = e.clientY; }

    if(cubit && jumlahJari() >= 2){
      var ps = []; for(var k in jari) ps.push(jari[k]);
      var ddx = ps[0].x - ps[1].x, ddy = ps[0].y - ps[1].y;
      var jarak = Math.sqrt(ddx * ddx + ddy * ddy) || 1;

      var r = w.getBoundingClientRect();
      var cx = (ps[0].x + ps[1].x) / 2 - r.left;
      var cy = (ps[0].y + ps[1].y) / 2 - r.top;

      var baru = zoomKe(Math.round(zoomAwalCubit * jarak / jarakAwal), cx, cy);
      laporZoom(baru);
      return;
    }

    if(!seret) return;

    var dx = e.clientX - sx, dy = e.clientY - sy;

    if(!adaGerak && dx * dx + dy * dy < 25) return;

    adaGerak = true;

    geserKe(dx, dy);

    lupakanSasaran();
    tutupTip();

    sx = e.clientX; sy = e.clientY;
  });

  function lepasJari(e){
    if(jari[e.pointerId]) delete jari[e.pointerId];

    if(cubit && jumlahJari() < 2){
      cubit = false;
      if(jumlahJari() === 1){
        for(var k in jari){ sx = jari[k].x; sy = jari[k].y; }
        seret = true; adaGerak = false;
      }
    }

    if(jumlahJari() === 0) seret = false;
  }

  window.addEventListener('pointerup', lepasJari);
  window.addEventListener('pointercancel', lepasJari);

  w.addEventListener('click', function(e){
    if(adaGerak){
      e.stopPropagation();
      e.preventDefault();
      adaGerak = false;
    }
  }, true);
})();

warnai();

""";
    }
}
