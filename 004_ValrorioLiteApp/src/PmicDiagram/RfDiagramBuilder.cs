/*
 * Builds an SVG page for a board's RF section. RF blocks from the RF file, and RF-tab chips, SoC
 * rows and UI blocks from the PMIC document, are laid out in columns from left to right and then
 * wired together. RenderRfDiagram runs BuildLayout three times. Side assignments from the first
 * pass and column heights from the second are fed back as diagram hints, so the final pass places
 * pins and spacing from measured results. BuildLayout places every box before drawing any wire,
 * because DrawLinks, FindNode and the PMIC helpers find boxes by name in BoxesByName. The section
 * and pin helpers are shared internal utilities that drop entries without a label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;

namespace PmicDiagram;

/// <summary>
/// Diagram RF: blok RF/PMIC beserta jalur net RF, kendali, clock, catu, dan IQ.
/// Kolom dari kiri: catu RF, baseband & konektivitas, transceiver, PA/FEM,
/// switch/coupler, lalu antena.
/// </summary>
internal static class RfDiagramBuilder
{
    /// <summary>
    /// Wire colours by signal kind. The first four are also passed to RenderSvg, ahead of the row
    /// palette.
    /// </summary>
    private const string TxColor = "#FFB454";
    private const string RxColor = "#5BD1D7";
    private const string NeutralColor = "#C3C9D4";
    private const string IqColor = "#A78BFA";
    private const string PowerColor = "#FF7A7A";
    private const string ControlColor = "#FFA8DC";
    private const float BlockWidth = 340f; // lebar kolom blok IC

    /// <summary>
    /// Columns after the baseband column follow this order. A block whose Kelas matches none of
    /// these kinds and is not already placed goes to the connectivity column instead.
    /// </summary>
    private static readonly (string Title, string[] Kinds)[] Groups = new[]
    {
        ("Transceiver", new[] { "Transceiver" }),
        ("PA / FEM", new[] { "PA / FEM" }),
        ("Switch / Coupler", new[] { "Antenna Switch / Tuner", "RF" })
    };

    /// <summary>
    /// Returns a full page string. It returns an error page when there are no RF blocks, no RF-tab
    /// UI blocks and no RF SoC/PMIC rows.
    /// </summary>
    public static string RenderRfDiagram(BerkasRf.Isi? rf, BerkasPmic.BoardDocument? pmic)
    {
        // Blocks without a Ref are dropped here, so later code can dereference Ref with the
        // null-forgiving operator and use it as a dictionary key.
        List<BerkasRf.Blok> blocks = rf?.Blok?.Where(b => b != null && !string.IsNullOrEmpty(b.Ref)).ToList()
            ?? new List<BerkasRf.Blok>();
        List<BerkasPmic.BlockUi> uis = pmic?.Ui?.Where(u => u != null && u.Tab == "rf").ToList()
            ?? new List<BerkasPmic.BlockUi>();
        if (blocks.Count == 0 && uis.Count == 0
            && PmicRowDiagramBuilder.CollectRows(pmic, "rf").Count == 0)
        {
            return PmicRenderer.BuildErrorPage(Bahasa.Translate("Papan ini belum punya uraian RF."));
        }

        // Tiga lintasan: sisi terpakai, tinggi kolom, lalu gambar akhir.
        Dictionary<string, (int A, int B)> sides = BuildLayout(rf, pmic, blocks, uis, null, null, out _).SisiTerpakai;
        // Each pass builds a new diagram and only the hints carry over. This pass reuses the first
        // pass's sides, so the heights are measured with the same pin sides the final pass uses.
        float[] heights = BuildLayout(rf, pmic, blocks, uis, null, sides, out _).GetColumnHeights();
        // Only this last pass supplies the title and the drawing that gets rendered.
        BoardDiagram diagram = BuildLayout(rf, pmic, blocks, uis, heights, sides, out string title);
        return PmicRenderer.BuildPage(title, diagram.RenderSvg(
            new[] { TxColor, RxColor, NeutralColor, IqColor }
                .Concat(PmicRowDiagramBuilder.ColorPalette)));
    }

    /// <summary>
    /// Lays out every column and draws all wires on a new diagram. The heights and sides arguments
    /// are null on the early passes and become ColumnHeightHints and SideHints.
    /// </summary>
    private static BoardDiagram BuildLayout(
        BerkasRf.Isi? rf,
        BerkasPmic.BoardDocument? pmic,
        List<BerkasRf.Blok> blocks,
        List<BerkasPmic.BlockUi> uis,
        float[]? heights,
        Dictionary<string, (int A, int B)>? sides,
        out string title)
    {
        List<BerkasPmic.ChipEntry> chips = pmic?.Ic?.Where(c => c != null && c.Tab == "rf").ToList()
            ?? new List<BerkasPmic.ChipEntry>();
        BoardDiagram diagram = new BoardDiagram { ColumnHeightHints = heights, SideHints = sides };
        // x is the left edge of the current column, and column is the index passed to
        // GetColumnHeight when x advances.
        float x = 160f;
        int column = 0;

        string? basebandRef = rf?.Baseband?.Ref;
        // Stays null when the named ref has no matching block, which sends the code to the
        // Baseband-record box further down.
        BerkasRf.Blok? baseband = string.IsNullOrEmpty(basebandRef) ? null : blocks.FirstOrDefault(b => b.Ref == basebandRef);
        List<PmicRowDiagramBuilder.ConnectionRow> rows = PmicRowDiagramBuilder.CollectRows(pmic, "rf");
        HashSet<string> placed = new HashSet<string>(StringComparer.Ordinal);

        // The baseband ref is excluded even if its class is BB PMIC, so that block is drawn only
        // once, in the baseband column.
        List<BerkasRf.Blok> pmicBlocks = blocks
            .Where(b => b.Kelas == "BB PMIC" && b.Ref != basebandRef)
            .ToList();
        // The supply column starts at y 90. When SoC rows exist they are drawn first, and the PMIC
        // blocks continue 40 units below their bottom.
        float supplyY = rows.Count > 0
            ? PmicRowDiagramBuilder.DrawSocBlocks(diagram, pmic, rows, x, 90f, BlockWidth) + 40f
            : 90f;

        if (chips.Count > 0 || pmicBlocks.Count > 0)
        {
            diagram.AddTitle(x, supplyY - 16f, Bahasa.Translate("Catu RF"));
            foreach (BerkasRf.Blok block in pmicBlocks)
            {
                supplyY = DrawRfBlock(diagram, block, x, supplyY) + 22f;
                placed.Add(block.Ref!);
            }
            foreach (BerkasPmic.ChipEntry chip in chips)
            {
                // Each chip box is keyed "c:" plus its ref. OUT pins get side weight 1 and IN pins
                // -1, and the next box starts 24 units lower.
                supplyY += diagram.AddComponent(
                    "c:" + chip.Ref,
                    x,
                    supplyY,
                    BlockWidth,
                    chip.Ref,
                    chip.Jenis ?? "",
                    chip.Part ?? chip.Kelas,
                    new List<BoardDiagram.ComponentGroup>
                    {
                        CreateSection("OUT", (chip.Keluar ?? new List<string>()).Select(net => CreateItem(net, net, null, chip.Ref + " → " + net, 1))),
                        CreateSection("IN", (chip.Masuk ?? new List<string>()).Select(net => CreateItem(net, net, null, net + " → " + chip.Ref, -1)))
                    },
                    80,
                    null,
                    null).Height + 24f;
            }
        }

        // supplyY is still 90 only when nothing was drawn, so an empty supply column takes no
        // horizontal space.
        if (supplyY > 90f)
        {
            // The step is the block width plus whatever GetColumnHeight returns for this column
            // index.
            x += BlockWidth + diagram.GetColumnHeight(column++);
        }

        float basebandY = 90f;
        if (baseband != null)
        {
            diagram.AddTitle(x, 74f, "Baseband");
            // DrawRfBlock returns the block's bottom edge, so the connectivity entries start 40
            // units below it.
            basebandY = DrawRfBlock(diagram, baseband, x, 90f) + 40f;
            // Stores the block's "r:" box under the "b:" key as well, so a lookup by either key
            // finds the same box.
            diagram.BoxesByName["b:" + basebandRef] = diagram.BoxesByName["r:" + basebandRef];
            placed.Add(basebandRef!);
        }
        else if (!string.IsNullOrEmpty(basebandRef))
        {
            // The baseband is named but has no block, so a box is drawn from the Baseband record
            // alone, holding only its power nets. Its kind reads SoC when Terpadu is set,
            // otherwise Modem. basebandY is the top of 90 plus the box height plus a 40-unit gap,
            // matching the other branch.
            List<BoardDiagram.ComponentGroup> groups = new List<BoardDiagram.ComponentGroup>
            {
                CreateSection("POWER", (rf!.Baseband!.Daya ?? new List<BerkasRf.Daya>()).Where(d => d != null).Select(d => CreateItem(d.Net, d.Net, FormatVoltage(d.Nilai), FormatSource(d.Dari), -1))),
            };
            diagram.AddTitle(x, 74f, "Baseband");
            basebandY = diagram.AddComponent(
                    "b:" + basebandRef,
                    x,
                    90f,
                    BlockWidth,
                    basebandRef,
                    rf.Baseband.Terpadu
                        ? "SoC"
                        : "Modem",
                    rf.Baseband.Catatan,
                    groups,
                    80,
                    null,
                    null).Height
                + 90f + 40f;
        }

        // Collects every block that is neither placed yet nor of a Groups kind, including one
        // whose Kelas is null.
        List<BerkasRf.Blok> connectivity = blocks
            .Where(b => !placed.Contains(b.Ref!) && !Groups.Any(g => Array.IndexOf(g.Kinds, b.Kelas) >= 0))
            .ToList();
        // Connectivity blocks and RF-tab UI blocks share the baseband column, stacked below the
        // baseband box with 22-unit gaps.
        if (connectivity.Count > 0 || uis.Count > 0)
        {
            diagram.AddTitle(x, basebandY - 16f, Bahasa.Translate("Konektivitas & SIM"));
            foreach (BerkasRf.Blok block in connectivity)
            {
                basebandY = DrawRfBlock(diagram, block, x, basebandY) + 22f;
                placed.Add(block.Ref!);
            }
            foreach (BerkasPmic.BlockUi ui in uis)
            {
                basebandY += PmicDiagramBuilder.DrawBlock(diagram, ui, x, basebandY).Height + 22f;
            }
        }

        // As with the supply column, x advances only when something was drawn in this column.
        if (basebandY > 90f)
        {
            x += BlockWidth + diagram.GetColumnHeight(column++);
        }

        // Each group with at least one unplaced block gets its own column starting at y 90. Empty
        // groups are skipped without advancing x.
        foreach ((string Title, string[] Kinds) group in Groups)
        {
            List<BerkasRf.Blok> list = blocks
                .Where(b => !placed.Contains(b.Ref!) && Array.IndexOf(group.Kinds, b.Kelas) >= 0)
                .ToList();
            if (list.Count == 0) continue;
            diagram.AddTitle(x, 74f, group.Title);
            float y = 90f;
            foreach (BerkasRf.Blok block in list)
            {
                y = DrawRfBlock(diagram, block, x, y) + 22f;
                placed.Add(block.Ref!);
            }
            x += BlockWidth + diagram.GetColumnHeight(column++);
        }

        List<BerkasRf.Antena> antennas = rf?.Antena?.Where(a => a != null && !string.IsNullOrEmpty(a.Net)).ToList()
            ?? new List<BerkasRf.Antena>();
        if (antennas.Count > 0)
        {
            diagram.AddTitle(x, 74f, Bahasa.Translate("Antena"));
            // All antenna nets go into one 240-wide box keyed "ant", with side weight 0. FindNode
            // maps the peer name ANT to this key.
            diagram.AddComponent("ant", x, 90f, 240f, "ANT", antennas.Count + " net", null,
                new List<BoardDiagram.ComponentGroup> { CreateSection("ANT", antennas.Select(a => CreateItem(a.Net, a.Net, null, "ANT", 0))) },
                80, null, null);
        }

        // Wires are drawn only after all boxes exist, since every wire endpoint is found by box
        // lookup.
        DrawLinks(diagram, blocks, basebandRef);
        PmicRowDiagramBuilder.DrawConnections(diagram, pmic, rows);
        foreach (BerkasPmic.BlockUi ui in uis)
        {
            if (diagram.BoxesByName.TryGetValue(PmicDiagramBuilder.GetBlockId(ui), out BoardDiagram.ComponentBox? box))
                PmicDiagramBuilder.DrawTraces(diagram, ui, box);
        }

        // Counts all RF blocks plus UI blocks, but not chips.
        int count = blocks.Count + uis.Count;
        // For example, Tipe X with 7 blocks, 3 antennas and 4 rows gives "X · RF · 7 blok · 3 net
        // antena · 4 net SoC/PMIC", before translation.
        title = OrEmpty(rf?.Tipe ?? pmic?.Tipe) + " · RF · " + count + " " + Bahasa.Translate("blok") + " · " + antennas.Count + " " + Bahasa.Translate("net antena") + " · " + rows.Count + " net SoC/PMIC";
        return diagram;
    }

    // ── blok RF ────────────────────────────────────────────────────────────

    private static float DrawRfBlock(BoardDiagram diagram, BerkasRf.Blok block, float x, float y)
    {
        // Draws one RF block keyed "r:" plus its ref and returns its bottom y. Outgoing RF and IQ
        // ports (those with Ke), CONTROL pins with Arah "out" and CLOCK pins with no source get
        // side weight 1, the rest -1. Power pins always get -1.
        List<BoardDiagram.ComponentGroup> groups = new List<BoardDiagram.ComponentGroup>
        {
            CreateSection("POWER", (block.Daya ?? new List<BerkasRf.Daya>()).Where(d => d != null).Select(d => CreateItem(d.Net, d.Net, FormatVoltage(d.Nilai), FormatSource(d.Dari), -1))),
            CreateSection("RF", (block.Rf ?? new List<BerkasRf.Port>()).Where(p => p != null).Select(p => CreateItem(p.Net, p.Net, DirectionLabel(p.Arah) + BandSuffix(p.Band), DirectionLabel(p.Arah) + BandSuffix(p.Band), !string.IsNullOrEmpty(p.Ke) ? 1 : -1))),
            CreateSection("IQ", (block.Iq ?? new List<BerkasRf.Iq>()).Where(q => q != null).Select(q => CreateItem(q.Net, q.Net, q.Arah, "IQ " + q.Arah, !string.IsNullOrEmpty(q.Ke) ? 1 : -1))),
            CreateSection("CONTROL", (block.Kendali ?? new List<BerkasRf.Kendali>()).Where(k => k != null).Select(k => CreateItem(k.Net, k.Net, k.Fungsi, k.Fungsi + FormatSource(k.Dari), k.Arah == "out" ? 1 : -1))),
            CreateSection("CLOCK", (block.Clock ?? new List<BerkasRf.Clock>()).Where(c => c != null).Select(c => CreateItem(c.Net, c.Net, c.Fungsi, c.Fungsi + FormatSource(c.Dari), string.IsNullOrEmpty(c.Dari) ? 1 : -1)))
        };
        // Up to ten bands form the subtitle. With no bands, the block's Peran is shown instead.
        string? bands = block.Band == null || block.Band.Count == 0 ? null : string.Join(" ", block.Band.Take(10));
        BoardDiagram.ComponentBox box = diagram.AddComponent("r:" + block.Ref, x, y, BlockWidth, block.Ref, block.Part ?? block.Kelas, bands ?? block.Peran, groups, 80, null, null);
        return y + box.Height;
    }

    // ── simpul target jalur ────────────────────────────────────────────────

    private static BoardDiagram.ComponentBox? FindNode(BoardDiagram diagram, string? name, string? pin = null)
    {
        // The peer name ANT maps only to the antenna box, never to an RF block.
        if (name == "ANT") return diagram.BoxesByName.TryGetValue("ant", out BoardDiagram.ComponentBox? antenna) ? antenna : null;
        // The "r:" box is used only when no pin is asked for or the box actually has that pin.
        // Otherwise the name and pin go to the diagram's own FindBox.
        if (name != null && diagram.BoxesByName.TryGetValue("r:" + name, out BoardDiagram.ComponentBox? box) && (pin == null || box.PinRects.ContainsKey(pin))) return box;
        return diagram.FindBox(name, pin);
    }

    /// <summary>
    /// Finds the port on the peer block that forms the other end of port. Only candidates pointing
    /// back at fromRef count: their Dari when the link is outgoing, their Ke when it is incoming.
    /// </summary>
    private static BerkasRf.Port? FindPartnerPort(BerkasRf.Blok? block, string? fromRef, BerkasRf.Port port, bool outgoing)
    {
        if (block?.Rf == null) return null;
        // Seri is reversed because each end lists its series parts from its own side. For example,
        // a port with Seri [R1, C2] matches a partner whose Seri is [C2, R1].
        List<string>? reversed = port.Seri == null ? null : port.Seri.AsEnumerable().Reverse().ToList();
        // berbagi: net sama; berantai: seri terbalik.
        BerkasRf.Port? fallback = null;
        foreach (BerkasRf.Port candidate in block.Rf)
        {
            if (candidate == null || (outgoing ? candidate.Dari : candidate.Ke) != fromRef) continue;
            // A shared net is returned at once, even over a fallback found earlier.
            if (candidate.Net == port.Net) return candidate;
            if (reversed != null && reversed.Count > 0 && candidate.Seri != null && candidate.Seri.SequenceEqual(reversed)) return candidate;
            // A fallback is only taken when both ports lack Seri. One such candidate is returned,
            // but two such candidates leave null.
            if (port.Seri == null && candidate.Seri == null) fallback = fallback == null ? candidate : null;
        }
        return fallback;
    }

    // ── jalur net keluarga ─────────────────────────────────────────────────

    private static void DrawLinks(BoardDiagram diagram, List<BerkasRf.Blok> blocks, string? basebandRef)
    {
        // Maps Ref to block. A duplicate ref keeps the last block.
        Dictionary<string, BerkasRf.Blok> byRef = new Dictionary<string, BerkasRf.Blok>(StringComparer.Ordinal);
        foreach (BerkasRf.Blok block in blocks)
        {
            byRef[block.Ref!] = block;
        }

        // Keys of links already drawn, so a link declared on both of its ends is drawn once.
        HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (BerkasRf.Blok block in blocks)
        {
            if (block.Rf == null) continue;
            foreach (BerkasRf.Port port in block.Rf)
            {
                if (port == null || string.IsNullOrEmpty(port.Net)) continue;
                // A port with Ke is the sending end; otherwise its Dari names the sender. Ports
                // with neither are skipped.
                bool outgoing = !string.IsNullOrEmpty(port.Ke);
                string? peer = outgoing ? port.Ke : port.Dari;
                if (string.IsNullOrEmpty(peer)) continue;

                // from and to follow signal direction, no matter which end declares the port.
                string? from = outgoing ? block.Ref : peer;
                string? to = outgoing ? peer : block.Ref;
                BoardDiagram.ComponentBox? fromBox = FindNode(diagram, from);
                BoardDiagram.ComponentBox? toBox = FindNode(diagram, to);
                if (fromBox == null || toBox == null) continue;

                string? peerNet;
                if (peer == "ANT")
                {
                    peerNet = port.Net;
                }
                else
                {
                    // peerBlock is null when the peer is not an RF block, and FindPartnerPort then
                    // returns null.
                    byRef.TryGetValue(peer, out BerkasRf.Blok? peerBlock);
                    peerNet = FindPartnerPort(peerBlock, block.Ref, port, outgoing)?.Net;
                }
                string? fromNet = outgoing ? port.Net : peerNet;
                string? toNet = outgoing ? peerNet : port.Net;
                // A missing net becomes "?" in the key. For example, A's port out to B on net N,
                // matched by B's port in from A on net N, gives "A>B|N|N" from both sides.
                if (!seen.Add(from + ">" + to + "|" + (fromNet ?? "?") + "|" + (toNet ?? "?"))) continue;

                // Via satu link digambar mengikuti arah sinyal untuk menjaga
                // urutan Via 1..n.
                List<string>? via = port.Seri == null || port.Seri.Count == 0 ? null
                    : outgoing ? port.Seri : port.Seri.AsEnumerable().Reverse().ToList();
                string tooltip = port.Net + " · " + DirectionLabel(port.Arah) + BandSuffix(port.Band) + (via == null ? "" : " · " + string.Join(" → ", via));
                diagram.AddWire(fromBox, fromBox.GetPinCenterY(fromNet), toBox, toBox.GetPinCenterY(toNet), DirectionColor(port.Arah), port.Net, tooltip,
                    true, via, false, 1, null, null, null, null);
            }
        }

        // This pass draws control, clock and power wires from each named source box to the block.
        // A source that resolves to no box leaves no wire.
        foreach (BerkasRf.Blok block in blocks)
        {
            BoardDiagram.ComponentBox? node = FindNode(diagram, block.Ref);
            if (node == null) continue;
            if (block.Kendali != null)
                foreach (BerkasRf.Kendali control in block.Kendali)
                    if (control != null) Link(control.Net, control.Dari, ControlColor,
                        control.Arah != "bidirectional", control.Net + " · " + control.Fungsi + FormatSource(control.Dari));
            if (block.Clock != null)
                foreach (BerkasRf.Clock clock in block.Clock)
                    if (clock != null) Link(clock.Net, clock.Dari, NeutralColor, true, clock.Net + " · " + clock.Fungsi + FormatSource(clock.Dari));
            if (block.Daya != null)
                foreach (BerkasRf.Daya power in block.Daya)
                    if (power != null) Link(power.Net, power.Dari, PowerColor, true, power.Net + " · " + FormatVoltage(power.Nilai) + FormatSource(power.Dari));

            // Local function that captures node. Both ends use the same net name to pick their pin
            // heights.
            void Link(string? net, string? source, string color, bool directed, string tooltip)
            {
                if (string.IsNullOrEmpty(net) || string.IsNullOrEmpty(source)) return;
                // The net is passed as the pin, so an RF block lacking that net falls through to
                // FindBox.
                BoardDiagram.ComponentBox? sourceBox = FindNode(diagram, source, net);
                if (sourceBox == null) return;
                diagram.AddWire(sourceBox, sourceBox.GetPinCenterY(net), node!, node!.GetPinCenterY(net), color, net, tooltip,
                    directed, null, false, 1, null, null, null, null);
            }
        }

        // Net IQ → terminal IQ pada SoC/modem.
        BoardDiagram.ComponentBox? basebandBox = FindNode(diagram, basebandRef);
        // IQ wires need a baseband box; without one, none are drawn.
        if (basebandBox == null) return;
        foreach (BerkasRf.Blok block in blocks.Where(b => b.Iq != null && b.Iq.Count > 0))
        {
            BoardDiagram.ComponentBox? box = FindNode(diagram, block.Ref);
            // Skips the baseband box itself so it is never wired to itself.
            if (box == null || ReferenceEquals(box, basebandBox)) continue;
            // When PinOffsets has an IQ entry, the wire lands 8 units below that offset. Otherwise
            // it lands 40 units below the box top.
            float pinY = box.PinOffsets.TryGetValue("IQ", out float offset) ? (offset + 8f) : (box.Y + 40f);
            diagram.AddWire(basebandBox, basebandBox.Y + 40f, box, pinY, IqColor,
                block.Iq![0].Net, "IQ " + block.Iq.Count + " net", true, null, false, 1, null, null, null, null);
            // One wire per block stands for all of its IQ nets and is named after the first one.
            // The count appears as an end-anchored label just left of the box.
            diagram.AddLabel(box.X - 6f, pinY - 3f, "IQ ×" + block.Iq.Count, IqColor, "end");
        }
    }

    /// <summary>
    /// TX and TX_in use the TX colour, and RX, PRX and DRX use the RX colour. Anything else,
    /// including null, gets the neutral colour.
    /// </summary>
    private static string DirectionColor(string? direction)
        => direction switch
        {
            "TX" or "TX_in" => TxColor,
            "RX" or "PRX" or "DRX" => RxColor,
            _ => NeutralColor
        };
    /// <summary>
    /// Only TX_in and coupler are reworded. Other values pass through unchanged, and null becomes
    /// an empty string.
    /// </summary>
    private static string DirectionLabel(string? direction) => direction switch { "TX_in" => "TX in", "coupler" => "Coupler", _ => direction ?? "" };
    /// <summary>
    /// Keeps at most three bands, so [B1, B3, B7, B40] gives " · B1 B3 B7".
    /// </summary>
    private static string BandSuffix(List<string>? bands) => bands == null || bands.Count == 0 ? "" : " · " + string.Join(" ", bands.Take(3));

    /// <summary>
    /// For example, "1.8" becomes "1.8 V" and "var" stays as is. Empty or null input yields null.
    /// </summary>
    internal static string? FormatVoltage(string? value) => string.IsNullOrEmpty(value) ? null : (value == "var" ? "var" : value + " V");
    /// <summary>
    /// Returns an empty string when there is no source, so callers can always append the result.
    /// </summary>
    internal static string FormatSource(string? source) => string.IsNullOrEmpty(source) ? "" : " · " + Bahasa.Translate("dari") + " " + source;

    internal static BoardDiagram.ComponentGroup CreateSection(string title, IEnumerable<BoardDiagram.NetPin> items)
    {
        BoardDiagram.ComponentGroup group = new BoardDiagram.ComponentGroup { Title = title };
        // Null items from CreateItem are filtered out here, which is how pins without a label
        // disappear.
        group.Pins.AddRange(items.Where(item => item != null));
        return group;
    }

    /// <summary>
    /// Returns null when label is empty, so results must go through CreateSection, which drops
    /// them.
    /// </summary>
    internal static BoardDiagram.NetPin CreateItem(string? net, string? label, string? subtitle, string note, int side = 0)
        => string.IsNullOrEmpty(label) ? null! : new BoardDiagram.NetPin { NetName = net, Label = label, Subtitle = subtitle, Note = note, SideWeight = side };

    private static string OrEmpty(string? value) => value ?? "";
}
