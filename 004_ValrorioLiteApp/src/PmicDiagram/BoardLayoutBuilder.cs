/*
 * Builds the RF map page for a board. When the PMIC document's engine string starts with "lapis",
 * it lays out cards for RF blocks, baseband and SoC, supply sources, SIM groups and antenna nets;
 * otherwise it hands off to RfDiagramBuilder. BuildLayout fills one LayoutState with cards, roles
 * and banks keyed by reference, then derives power, control, clock, IQ, RF, antenna and SIM wires,
 * drops empty blocks and dangling wires, and finally assigns columns and orders cards and pins.
 * ComputeLevels turns RF port directions into a level per block, which picks its column.
 * DrawHeader reads the Summary filled by BuildLayout, so it must run after the layout is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Analysis.Pmic;
using Valrorio.Lite.App;
using Valrorio.Lite.App.Analysis;

// PETA RF — layout kartu yang diberi net antena dan jalur RF/catu/IQ/kendali/clock/SIM, palet
// netnya, dan halaman (header + legenda) di atasnya.
namespace PmicDiagram;

internal static class BoardLayoutBuilder
{
    /// <summary>
    /// Widths handed to cards and columns. SupplyWidth is used for battery, PMIC, BB PMIC and SIM
    /// cards and for the supply column. CardWidth is used for RF and baseband cards. ColumnWidth is
    /// used for the baseband and level columns. AntennaWidth is used for the antenna card and its
    /// column.
    /// </summary>
    private const float SupplyWidth = 300f;
    private const float ColumnWidth = 320f;
    private const float CardWidth = 320f;
    private const float AntennaWidth = 250f;
    private const int FanOutMin = 3;   // jumlah penerima minimum agar satu pin OUT dipakai bersama

    /// <summary>
    /// Classes that SubgroupOf gathers under a "KONEKTIVITAS" subtitle, but only when such a block
    /// sits in the first level column.
    /// </summary>
    private static readonly string[] ConnectivityClasses = { "WiFi / BT", "GNSS", "NFC", "UWB", "mmWave" };

    // Lapis awal per kelas blok — transceiver di muka, PA di tengah, switch di belakang.
    private static readonly Dictionary<string, int> LevelByClass = new(StringComparer.Ordinal)
    {
        ["Transceiver"] = 0, ["WiFi / BT"] = 0, ["GNSS"] = 0, ["NFC"] = 0, ["UWB"] = 0, ["mmWave"] = 0,
        ["PA / FEM"] = 1, ["Antenna Switch / Tuner"] = 2, ["RF"] = 2,
    };

    /// <summary>
    /// Column titles by block class. A class not listed here counts as "PA / FEM" when titles are
    /// chosen, and on the first level "TRANSCEIVER" wins whenever any block there maps to it.
    /// </summary>
    private static readonly Dictionary<string, string> ColumnByClass = new(StringComparer.Ordinal)
    {
        ["Transceiver"] = "TRANSCEIVER", ["PA / FEM"] = "PA / FEM", ["Antenna Switch / Tuner"] = "SWITCH / TUNER", ["RF"] = "COUPLER / RF",
        ["WiFi / BT"] = "KONEKTIVITAS", ["GNSS"] = "KONEKTIVITAS", ["NFC"] = "KONEKTIVITAS", ["UWB"] = "KONEKTIVITAS", ["mmWave"] = "KONEKTIVITAS",
    };

    // Arah port yang membalik arah kabel (port menerima dari pihak lain).
    private static readonly string[] ReverseDirections = { "PRX", "DRX", "RX", "coupler" };

    /// <summary>
    /// Control nets are grouped by these short names. For example, a "RFFE clock" net and a "RFFE
    /// data" net become one group with two nets when they have the same source and the same target
    /// set.
    /// </summary>
    private static readonly Dictionary<string, string> FunctionShortNames = new(StringComparer.Ordinal)
    {
        ["RF control (BSI)"] = "BSI", ["RF control (BPI/GRFC)"] = "BPI / GRFC", ["RF control (GPIO)"] = "RF GPIO",
        ["RFFE clock"] = "RFFE", ["RFFE data"] = "RFFE", ["Connectivity bus (CONN)"] = "CONN", ["DigRF (BB - transceiver)"] = "DigRF",
        ["PA ramp / bias control"] = "PA ramp", ["Interrupt & status"] = "Interrupt", ["Interrupt / wake"] = "Wake",
    };

    // Urutan vertikal bank pin di dalam kartu.
    private static readonly Dictionary<string, int> BankOrder = new(StringComparer.Ordinal)
    { ["POWER"] = 0, ["IN"] = 0, ["OUT"] = 1, ["KENDALI"] = 2, ["CLOCK"] = 3, ["IQ"] = 4, ["SIM"] = 5, ["TX"] = 10, ["RX"] = 11, ["CPL"] = 12, ["RF"] = 13, ["→ ANT"] = 20 };

    /// <summary>
    /// Passed to the SVG renderer. Its entries are the same colour strings that the legend in
    /// DrawHeader assigns to TX, RX, RF/coupler, IQ, supply, control, clock and SIM.
    /// </summary>
    private static readonly string[] Palette = { "#FFB454", "#5BD1D7", "#E2E6EE", "#A78BFA", "#FF7A7A", "#FFA8DC", "#C3C9D4", "#8CC6FF" };

    private static bool HasText(string value) => !string.IsNullOrEmpty(value);

    /// <summary>
    /// A null document or a null engine string gives false, because the engine string is coalesced
    /// to "" before the ordinal, case-sensitive prefix test.
    /// </summary>
    public static bool IsLapisPmic(BerkasPmic.BoardDocument pmic) => (pmic?.Mesin ?? "").StartsWith("lapis", StringComparison.Ordinal);

    /// <summary>
    /// Returns one rendered page string. A non-lapis or null PMIC document is passed whole to the
    /// older RF renderer; otherwise the page is built from this file's layout, headed by the board
    /// type and the counts of cards and wires.
    /// </summary>
    public static string BuildRfSummary(BerkasRf.Isi rf, BerkasPmic.BoardDocument pmic)
    {
        if (!IsLapisPmic(pmic))
        {
            return RfDiagramBuilder.RenderRfDiagram(rf, pmic);
        }

        // A page needs either at least one RF block with a reference or at least one PMIC UI entry
        // on the "rf" tab. With neither, an error page is returned instead of an empty map.
        bool hasBlocks = rf?.Blok != null && rf.Blok.Any(b => b != null && HasText(b.Ref));
        bool hasUi = pmic.Ui != null && pmic.Ui.Any(ui => ui != null && ui.Tab == "rf");
        if (!hasBlocks && !hasUi)
        {
            return PmicRenderer.BuildErrorPage(Bahasa.Translate("Papan ini belum punya uraian RF."));
        }

        var summary = new Summary();
        // A null RF document is replaced by an empty one so BuildLayout can read its lists without
        // null checks. The same Summary instance is filled by BuildLayout and then read by
        // DrawHeader.
        var diagram = DiagramLayout.RenderLayout(BuildLayout(rf ?? new BerkasRf.Isi(), pmic, summary));
        DrawHeader(diagram, rf, pmic, summary);
        // The type shown prefers the PMIC document's Tipe and falls back to the RF Tipe, then to
        // "". The card count comes from the rendered diagram, so it reflects cards left after
        // empty blocks were dropped.
        return PmicRenderer.BuildPage($"{(HasText(pmic.Tipe) ? pmic.Tipe : rf?.Tipe ?? "")} · RF · {diagram.BoxesByName.Count} {Bahasa.Translate("kartu")} · {diagram.JumlahKabel} {Bahasa.Translate("kabel")}", diagram.RenderSvg(Palette));
    }

    /// <summary>
    /// Lookup uses "" for null. Unmapped non-empty names pass through unchanged, so "Debug" stays
    /// "Debug" and BuildLayout skips it. An empty or null function becomes "Sinyal".
    /// </summary>
    private static string ShortFunction(string function) => FunctionShortNames.TryGetValue(function ?? "", out var shortName) ? shortName : HasText(function) ? function : "Sinyal";

    /// <summary>
    /// Maps a port direction to its pin bank: "TX" and "TX_in" give TX; "PRX", "DRX" and "RX" give
    /// RX; "coupler" gives CPL; null or anything else gives RF. These titles match the TX/RX/CPL/RF
    /// entries of BankOrder.
    /// </summary>
    private static string BankOf(string direction) => direction == "TX" || direction == "TX_in" ? "TX" : direction == "PRX" || direction == "DRX" || direction == "RX" ? "RX" : direction == "coupler" ? "CPL" : "RF";
    /// <summary>
    /// Only TX and RX get their own legend colours; CPL and RF both fall to the "RF / coupler"
    /// colour.
    /// </summary>
    private static string ColorOf(string bank) => bank == "TX" ? "#FFB454" : bank == "RX" ? "#5BD1D7" : "#E2E6EE";

    private static bool IsEmpty(List<string> list) => list == null || list.Count == 0;

    // Arah kabel sebuah port sebagai (dari, ke); port penerima dan coupler dibalik.
    private static (string, string)? Orient(string owner, BerkasRf.Port port)
    {
        string other;
        bool outgoing;
        // When a port names both Ke and Dari, Ke wins and the port is treated as outgoing. A port
        // naming neither yields no edge.
        if (HasText(port.Ke))
        {
            other = port.Ke;
            outgoing = true;
        }
        else if (HasText(port.Dari))
        {
            other = port.Dari;
            outgoing = false;
        }
        else
        {
            return null;
        }

        // Worked example. Block T with a port whose Ke is "PA1" and Arah is "TX" gives outgoing
        // true and reversed false, so the edge is (T, PA1). A port on T with Ke "SW1" and Arah
        // "PRX" gives outgoing true and reversed true, so the edge is (SW1, T). Received signals
        // thus point from the peer toward the owner.
        var reversed = Array.IndexOf(ReverseDirections, port.Arah) >= 0;
        return outgoing != reversed ? (owner, other) : (other, owner);
    }

    // Port pada blok lawan yang menanggung kabel yang sama: net sama, seri terbalik, atau satu-satunya
    // port tanpa seri ke arah blok pemanggil.
    private static BerkasRf.Port FindPeerPort(BerkasRf.Blok peer, string owner, BerkasRf.Port port, bool outgoing)
    {
        // A peer that is not a known block, or that lists no ports, gives null. The caller then
        // draws the wire to a placeholder pin marked as undescribed.
        if (peer?.Rf == null)
        {
            return null;
        }

        // The peer lists its passive chain from its own side. Our series ["L1", "C2"] therefore
        // matches a peer series of ["C2", "L1"].
        var reversedSeries = IsEmpty(port.Seri) ? null : Enumerable.Reverse(port.Seri).ToList();
        BerkasRf.Port single = null;
        int singleCount = 0;
        foreach (var candidate in peer.Rf)
        {
            // First pass: only candidates pointing back at the owner in the opposite role count.
            // If our port is outgoing through Ke, the candidate must name the owner in Dari, and
            // the other way round.
            if (candidate == null || (outgoing ? candidate.Dari : candidate.Ke) != owner)
            {
                continue;
            }

            // A matching net or a mirrored series returns at once, so the first such candidate in
            // the peer's list wins.
            if (candidate.Net == port.Net)
            {
                return candidate;
            }

            if (reversedSeries != null && !IsEmpty(candidate.Seri) && candidate.Seri.SequenceEqual(reversedSeries))
            {
                return candidate;
            }

            // Candidates without a series are kept only as a fallback when our port also has none.
            // With two such candidates the match is ambiguous and neither is used.
            if (IsEmpty(port.Seri) && IsEmpty(candidate.Seri))
            {
                single = candidate;
                singleCount++;
            }
        }

        if (singleCount == 1)
        {
            return single;
        }

        // Second pass relaxes the direction check: the candidate may name the owner in either Ke
        // or Dari, but it still needs the same net or a mirrored series.
        foreach (var candidate in peer.Rf)
        {
            if (candidate != null && (candidate.Ke == owner || candidate.Dari == owner) && (candidate.Net == port.Net || (reversedSeries != null && !IsEmpty(candidate.Seri) && candidate.Seri.SequenceEqual(reversedSeries))))
            {
                return candidate;
            }
        }

        return null;
    }

    // Lapis per kartu — longest path dari sumber, berangkat dari lapis kelasnya. Kabel hanya menunjuk
    // ke arah turun lapis; siklus diputus saat penelusuran.
    private static Dictionary<string, int> ComputeLevels(List<BerkasRf.Blok> blocks)
    {
        // Nodes are the RF blocks' references. Edges to names outside this list, such as ANT or
        // the baseband, are ignored, so those names never influence levels.
        var graph = new LevelGraph();
        graph.BaseLevel = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var block in blocks)
        {
            // A class missing from LevelByClass, or a null class, starts at level 1.
            graph.BaseLevel[block.Ref] = LevelByClass.TryGetValue(block.Kelas ?? "", out var level) ? level : 1;
        }

        // Both ends of a cable may describe it, so each unordered pair collects direction votes.
        // The pair key is held in ordinal order, with +1 for first→second and -1 for the reverse.
        // Example: A lists two ports toward B and B lists one port toward A, so the pair (A, B)
        // scores +1 and becomes A→B.
        var balance = new Dictionary<(string, string), int>();
        foreach (var block in blocks)
        {
            if (block.Rf == null)
            {
                continue;
            }

            foreach (var port in block.Rf)
            {
                if (port == null)
                {
                    continue;
                }

                var edge = Orient(block.Ref, port);
                // Self-loops and edges whose other end is not one of these blocks are dropped
                // before voting.
                if (edge == null || edge.Value.Item1 == edge.Value.Item2 || !graph.BaseLevel.ContainsKey(edge.Value.Item1) || !graph.BaseLevel.ContainsKey(edge.Value.Item2))
                {
                    continue;
                }

                var forward = string.CompareOrdinal(edge.Value.Item1, edge.Value.Item2) < 0;
                var pair = forward ? (edge.Value.Item1, edge.Value.Item2) : (edge.Value.Item2, edge.Value.Item1);
                balance.TryGetValue(pair, out var count);
                balance[pair] = count + (forward ? 1 : -1);
            }
        }

        graph.Edges = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var node in graph.BaseLevel.Keys)
        {
            graph.Edges[node] = new List<string>();
        }

        // Pairs are walked in ordinal order so edge lists, and therefore the traversal, come out
        // the same on every run.
        foreach (var (pair, weight) in balance.OrderBy(x => x.Key.Item1, StringComparer.Ordinal).ThenBy(x => x.Key.Item2, StringComparer.Ordinal))
        {
            var first = pair.Item1;
            var second = pair.Item2;
            // A tie is settled by base level, lower to higher. A tie between equal base levels
            // adds no edge at all.
            if (weight > 0 || (weight == 0 && graph.BaseLevel[first] < graph.BaseLevel[second]))
            {
                graph.Edges[first].Add(second);
            }
            else if (weight < 0 || (weight == 0 && graph.BaseLevel[second] < graph.BaseLevel[first]))
            {
                graph.Edges[second].Add(first);
            }
        }

        graph.State = new Dictionary<string, int>(StringComparer.Ordinal);
        graph.Order = new List<string>();
        // Roots are visited by base level and then by name, so traversal starts from
        // transceiver-class blocks. Visit drops edges back to nodes still on the stack, which
        // leaves an acyclic graph.
        foreach (var node in graph.BaseLevel.Keys.OrderBy(graph.LevelOf).ThenBy(x => x, StringComparer.Ordinal).ToList())
        {
            if (!graph.State.ContainsKey(node))
            {
                graph.Visit(node);
            }
        }

        var levels = new Dictionary<string, int>(graph.BaseLevel, StringComparer.Ordinal);
        // Order holds post-order, so walking it backwards is a topological order and each node is
        // final before its successors are raised. Example: two PA blocks P1→P2, both at base level
        // 1, give P2 level 2. A level never drops below its base.
        for (int i = graph.Order.Count - 1; i >= 0; i--)
        {
            foreach (var next in graph.Edges[graph.Order[i]])
            {
                levels[next] = Math.Max(levels[next], levels[graph.Order[i]] + 1);
            }
        }

        return levels;
    }

    // Susun layout seluruh peta RF: blok RF per lapis, baseband/modem/SoC, sumber catu, kartu SIM, antena,
    // lalu kabel catu/kendali/clock/IQ/RF/SIM dan urutan kartu di tiap kolom.
    private static DiagramLayout BuildLayout(BerkasRf.Isi rf, BerkasPmic.BoardDocument pmic, Summary summary)
    {
        // LayoutState carries every dictionary keyed by reference that the helper predicates and
        // sort keys below read.
        var state = new LayoutState();
        var layout = new DiagramLayout();
        state.IcByRef = DiagramLayout.IndexIcByRef(pmic);
        state.Resolver = new NetResolver(pmic);
        var rowsByNet = DiagramLayout.GroupRowsByNetname(pmic);
        // Blocks without a reference are dropped. If two blocks share a reference, the later one
        // wins in the dictionaries, though both remain in this list.
        var blocks = rf.Blok?.Where(x => x != null && HasText(x.Ref)).ToList() ?? new List<BerkasRf.Blok>();
        state.Blocks = new Dictionary<string, BerkasRf.Blok>(StringComparer.Ordinal);
        foreach (var block in blocks)
        {
            state.Blocks[block.Ref] = block;
        }

        var baseband = rf.Baseband;
        state.BasebandRef = baseband?.Ref;
        bool integrated = baseband != null && baseband.Terpadu;
        // The SoC is the first IC whose resolved class is "SoC", in IcByRef's enumeration order.
        // With none, the default pair's Key is null.
        state.SocRef = state.IcByRef.FirstOrDefault(x => DiagramLayout.ResolveIcClass(x.Value) == "SoC").Key;
        var basebandBlock = state.BasebandRef != null && state.Blocks.TryGetValue(state.BasebandRef, out var basebandFound) ? basebandFound : null;
        // Three disjoint sets, none of which includes the block carrying the main baseband
        // reference. Levels are computed from RF blocks only, so baseband and BB PMIC blocks never
        // shift columns.
        var rfBlocks = blocks.Where(state.IsRfBlock).ToList();
        var extraBasebands = blocks.Where(state.IsExtraBaseband).ToList();
        var bbPmics = blocks.Where(state.IsBbPmic).ToList();
        state.Levels = ComputeLevels(rfBlocks);
        state.Cards = new Dictionary<string, NetGraph>(StringComparer.Ordinal);
        state.Roles = new Dictionary<string, string>(StringComparer.Ordinal);
        state.Banks = new Dictionary<string, string>(StringComparer.Ordinal);
        state.CardLevel = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var block in rfBlocks)
        {
            // Card keys carry a prefix by kind: "r:" RF, "p:" baseband or SoC, "c:" supply,
            // "k:BAT" battery and "ant" antenna. Connections and Positions use these keys, while
            // state.Cards is keyed by the plain reference.
            state.Cards[block.Ref] = CreateBlockCard(block, "r:" + block.Ref, CardWidth);
            if (block.Kelas == "PA / FEM")
            {
                var card = state.Cards[block.Ref];
                // PA/FEM cards get both colour fields set to the same colour string, unlike other
                // RF cards.
                card.Summary = card.Extra = "#E0973A";
            }

            // Role "blok" means the card is dropped later if it ends with no pins, and it gets its
            // own control pins. Bank "lapis" sends it to the column of its computed level.
            state.Roles[block.Ref] = "blok";
            state.Banks[block.Ref] = "lapis";
            state.CardLevel[block.Ref] = state.Levels[block.Ref];
        }

        if (basebandBlock != null)
        {
            state.Cards[state.BasebandRef] = CreateBlockCard(basebandBlock, "p:" + state.BasebandRef, CardWidth, "#AF44F0", "Baseband");
            state.Roles[state.BasebandRef] = "blok";
        }
        else if (HasText(state.BasebandRef))
        {
            // A baseband known only by reference gets a card from the matching IC's part. Failing
            // that, it is labelled "SoC" or "Modem" depending on Terpadu. Its role "sumber" keeps
            // it even without pins.
            state.IcByRef.TryGetValue(state.BasebandRef, out var basebandIc);
            var card = new NetGraph("p:" + state.BasebandRef, state.BasebandRef, HasText(basebandIc?.Part) ? basebandIc.Part : integrated ? "SoC" : "Modem", integrated ? Bahasa.Translate("SoC · modem terpadu") : "Modem", CardWidth, "#AF44F0");
            card.FindOrAddGroup("POWER");
            state.Cards[state.BasebandRef] = card;
            state.Roles[state.BasebandRef] = "sumber";
        }

        // Whichever way its card was made, a baseband reference places that card in the baseband
        // column.
        if (HasText(state.BasebandRef))
        {
            state.Banks[state.BasebandRef] = "bb";
        }

        foreach (var block in extraBasebands)
        {
            state.Cards[block.Ref] = CreateBlockCard(block, "p:" + block.Ref, CardWidth);
            state.Roles[block.Ref] = "blok";
            state.Banks[block.Ref] = "bb";
        }

        foreach (var block in bbPmics)
        {
            // BB PMIC blocks go to the supply column with their class as subtitle.
            state.Cards[block.Ref] = CreateBlockCard(block, "c:" + block.Ref, SupplyWidth, "#AF44F0", block.Kelas);
            state.Roles[block.Ref] = "blok";
            state.Banks[block.Ref] = "catu";
        }

        // Kartu SIM/konektor dari UI PMIC di tab rf.
        var simGroups = new List<(string, UiGroupBuilder)>();
        var uiByKey = new Dictionary<string, List<BerkasPmic.BlockUi>>(StringComparer.Ordinal);
        if (pmic.Ui != null)
        {
            foreach (var ui in pmic.Ui)
            {
                if (ui == null || ui.Tab != "rf")
                {
                    continue;
                }

                // PMIC UI entries on the "rf" tab are grouped by UiGroupBuilder's key, and each
                // key becomes one card with id "SIM:" plus the key.
                var key = UiGroupBuilder.KeyOf(ui);
                if (!uiByKey.TryGetValue(key, out var list))
                {
                    uiByKey[key] = list = new List<BerkasPmic.BlockUi>();
                }

                list.Add(ui);
            }
        }

        foreach (var entry in uiByKey)
        {
            var group = new UiGroupBuilder(entry.Value).Build();
            var simId = "SIM:" + entry.Key;
            state.Cards[simId] = group.ToNetGraph(SupplyWidth, null);
            var card = state.Cards[simId];
            card.Summary = card.Extra = "#2FB3C4";
            // Role "kon" keeps SIM cards out of the POWER/IN pin step below. Power wires reach
            // them only through pins their group already has.
            state.Roles[simId] = "kon";
            state.Banks[simId] = "sim";
            simGroups.Add((simId, group));
        }

        // Kabel catu: pemakai ⇐ sumber.
        state.PowerLinks = new List<(string Sink, string Source, string Net, string Pin, string Note)>();
        foreach (var block in rfBlocks.Concat(extraBasebands).Concat(bbPmics))
        {
            // Each block's supply rows become (sink, source, net, pin, note) links. The source pin
            // is named by the net.
            state.AddPowerRows(block.Ref, block.Daya);
        }

        if (basebandBlock != null)
        {
            state.AddPowerRows(state.BasebandRef, basebandBlock.Daya);
        }
        else if (HasText(state.BasebandRef))
        {
            // This branch is reached only when the baseband reference has text, which implies the
            // baseband object itself is present.
            state.AddPowerRows(state.BasebandRef, baseband.Daya);
        }

        foreach (var (simId, group) in simGroups)
        {
            foreach (var item in group.Entries)
            {
                if (item.Kind == "daya" && HasText(item.Origin))
                {
                    // The UI origin "Battery" is renamed "BAT" so it meets the battery card id
                    // that EnsureSource creates. The source pin is the item's first target.
                    state.PowerLinks.Add((simId, item.Origin == "Battery" ? "BAT" : item.Origin, item.Net, item.Targets[0], item.Tooltip));
                }
            }
        }

        foreach (var link in state.PowerLinks.ToList())
        {
            if (HasText(link.Source) && !state.Cards.ContainsKey(link.Source))
            {
                // Sources named by power links get a card made on demand. An id that is neither
                // BAT, the SoC nor a known IC yields no card, and its links are filtered out when
                // OUT pins are built.
                state.EnsureSource(link.Source);
            }
        }

        // Rantai catu antar sumber: input POWER sebuah PMIC yang disuplai kartu lain.
        foreach (var id in state.Cards.Keys.Where(state.IsSupplySource).ToList())
        {
            // Without PMIC rows there is nothing to chain, so the whole loop stops.
            if (pmic.Baris == null)
            {
                break;
            }

            foreach (var row in pmic.Baris)
            {
                // Only POWER inputs of the supply card's own IC count; feedback/sense and
                // reference rows are not supply feeds.
                if (row == null || row.Ic != id || row.Bagian != "POWER" || row.Arah != "in" || row.Fungsi == "Feedback & sense" || row.Fungsi == "Reference")
                {
                    continue;
                }

                var net = row.Netname;
                var source = state.Resolver.FindPowerSource(net);
                // A chain link is added only when the feeding card already exists, so this step
                // never creates cards. Example: a companion PMIC input fed by a main PMIC rail
                // yields a main→companion link.
                if (HasText(source) && source != id && state.Cards.ContainsKey(source))
                {
                    state.PowerLinks.Add((id, source, net, net, net));
                }
            }
        }

        // Kendali: net yang sama digabung per sumber, fungsi, dan himpunan tujuan.
        var controlByNet = new Dictionary<string, List<(string, BerkasRf.Kendali)>>(StringComparer.Ordinal);
        // Nets are kept in first-seen order so groups, pins and wires come out in a stable order.
        var controlNets = new List<string>();
        foreach (var block in blocks)
        {
            if (block.Kendali == null)
            {
                continue;
            }

            foreach (var control in block.Kendali)
            {
                if (control == null || !HasText(control.Net))
                {
                    continue;
                }

                if (!controlByNet.ContainsKey(control.Net))
                {
                    controlByNet[control.Net] = new List<(string, BerkasRf.Kendali)>();
                    controlNets.Add(control.Net);
                }

                controlByNet[control.Net].Add((block.Ref, control));
            }
        }

        var controlGroups = new Dictionary<string, ControlGroup>(StringComparer.Ordinal);
        var controlOrder = new List<string>();
        foreach (var net in controlNets)
        {
            var users = controlByNet[net];
            // The function comes from the first user with a non-empty Fungsi, shortened through
            // FunctionShortNames.
            var function = ShortFunction(users.Select(x => x.Item2.Fungsi).FirstOrDefault(HasText));
            if (function == "Debug")
            {
                continue;
            }

            var refs = users.Select(x => x.Item1).ToList();
            // The first user declaring Arah "out" is the driver, and all other users become
            // targets. When the driver's own Dari names a block not among the users, that block is
            // added as a target too.
            var drivers = users.Where(x => x.Item2.Arah == "out").ToList();
            var targets = new HashSet<string>(StringComparer.Ordinal);
            string source;
            if (drivers.Count > 0)
            {
                source = drivers[0].Item1;
                foreach (var user in refs)
                {
                    if (user != source)
                    {
                        targets.Add(user);
                    }
                }

                if (HasText(drivers[0].Item2.Dari) && !refs.Contains(drivers[0].Item2.Dari))
                {
                    targets.Add(drivers[0].Item2.Dari);
                }
            }
            else
            {
                // Without a driver, the source is the Dari most users name, ignoring
                // self-references. Example: two users say "BB" and one says "T1", so "BB" is the
                // source. With no such names the source is null and every user is a target.
                source = MostCommon(users.Where(x => HasText(x.Item2.Dari) && x.Item2.Dari != x.Item1).Select(x => x.Item2.Dari).ToList());
                foreach (var user in refs)
                {
                    if (user != source)
                    {
                        targets.Add(user);
                    }
                }
            }

            // A net whose only user is its source has no one to wire to and is skipped.
            if (targets.Count == 0)
            {
                continue;
            }

            var sortedTargets = targets.OrderBy(x => x, StringComparer.Ordinal).ToList();
            var groupKey = source + "\u0001" + function + "\u0001" + string.Join("\u0002", sortedTargets);
            if (!controlGroups.ContainsKey(groupKey))
            {
                controlGroups[groupKey] = new ControlGroup { Source = source ?? "", Function = function, Targets = sortedTargets };
                controlOrder.Add(groupKey);
            }

            controlGroups[groupKey].Nets.Add(net);
        }

        // Clock: sumber dari data RF, atau dari baris CLOCK keluaran di peta PMIC.
        var clockByNet = new Dictionary<string, List<(string, BerkasRf.Clock)>>(StringComparer.Ordinal);
        var clockNets = new List<string>();
        foreach (var block in blocks)
        {
            if (block.Clock == null)
            {
                continue;
            }

            foreach (var clock in block.Clock)
            {
                if (clock == null || !HasText(clock.Net))
                {
                    continue;
                }

                if (!clockByNet.ContainsKey(clock.Net))
                {
                    clockByNet[clock.Net] = new List<(string, BerkasRf.Clock)>();
                    clockNets.Add(clock.Net);
                }

                clockByNet[clock.Net].Add((block.Ref, clock));
            }
        }

        var clocks = new List<(string Net, string Function, string Source, List<string> Sinks)>();
        foreach (var net in clockNets)
        {
            var users = clockByNet[net];
            // The clock source is the most common Dari among users, as for control.
            var source = MostCommon(users.Where(x => HasText(x.Item2.Dari) && x.Item2.Dari != x.Item1).Select(x => x.Item2.Dari).ToList());
            // Without a named source, the first PMIC row for this net with bagian CLOCK and
            // direction out is taken, provided its IC has a card or is a known IC.
            if (source == null && rowsByNet.TryGetValue(net, out var rows))
            {
                foreach (var row in rows)
                {
                    if (row.Bagian == "CLOCK" && row.Arah == "out" && (state.Cards.ContainsKey(row.Ic) || state.IcByRef.ContainsKey(row.Ic)))
                    {
                        source = row.Ic;
                        break;
                    }
                }
            }

            var function = users.Select(x => x.Item2.Fungsi).FirstOrDefault(HasText) ?? "";
            // Sinks exclude the source and are de-duplicated and sorted. When no source was found,
            // every user is a sink.
            var sinks = users.Select(x => x.Item1).Where(x => x != source).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
            clocks.Add((net, function, source, sinks));
        }

        // Suppliers are ranked in their first appearance order in PowerLinks. SourceRank uses this
        // so each card's supply pins are grouped by supplier.
        state.SourceOrder = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var link in state.PowerLinks)
        {
            if (link.Source != null && !state.SourceOrder.ContainsKey(link.Source))
            {
                state.SourceOrder[link.Source] = state.SourceOrder.Count;
            }
        }

        var linksBySink = new Dictionary<string, List<(string Sink, string Source, string Net, string Pin, string Note)>>(StringComparer.Ordinal);
        foreach (var link in state.PowerLinks)
        {
            if (!linksBySink.TryGetValue(link.Sink, out var list))
            {
                linksBySink[link.Sink] = list = new List<(string Sink, string Source, string Net, string Pin, string Note)>();
            }

            list.Add(link);
        }

        foreach (var entry in linksBySink)
        {
            // Sinks without a card, and SIM cards, get no supply pins here.
            if (!state.Cards.TryGetValue(entry.Key, out var card) || state.Roles[entry.Key] == "kon")
            {
                continue;
            }

            // Supply-column sinks, namely PMICs, the battery and BB PMIC blocks, take their feeds
            // in the IN bank, matching the IN group EnsureSource pre-creates. All other sinks use
            // POWER. A null source is shown as "?".
            var bank = state.Banks.TryGetValue(entry.Key, out var cardBank) && cardBank == "catu" ? "IN" : "POWER";
            foreach (var link in entry.Value.OrderBy(state.SourceRank).ThenBy(x => x.Net, StringComparer.Ordinal))
            {
                card.AddNode(bank, link.Net, link.Net, link.Source ?? "?", link.Note, false, link.Source, null, null, null, null);
            }
        }

        // Pin OUT di sumber: satu pin bersama bila penerimanya banyak, selain itu satu pin per penerima.
        var bySource = new Dictionary<(string, string), List<(string, string)>>();
        var sourceKeys = new List<(string, string)>();
        foreach (var link in state.PowerLinks)
        {
            // Links whose source has no card, because EnsureSource returned null, or whose sink
            // has no card are dropped here, so they produce neither OUT pins nor wires.
            if (!HasText(link.Source) || !state.Cards.ContainsKey(link.Source) || !state.Cards.ContainsKey(link.Sink))
            {
                continue;
            }

            var key = (link.Source, link.Pin);
            if (!bySource.ContainsKey(key))
            {
                bySource[key] = new List<(string, string)>();
                sourceKeys.Add(key);
            }

            // The same sink fed twice on the same net from the same source pin is listed once.
            if (!bySource[key].Contains((link.Sink, link.Net)))
            {
                bySource[key].Add((link.Sink, link.Net));
            }
        }

        var byPair = new Dictionary<(string, string), List<(string, string)>>();
        var pairKeys = new List<(string, string)>();
        foreach (var key in sourceKeys)
        {
            var sourceCard = state.Cards[key.Item1];
            var sinks = bySource[key];
            // Counted in distinct sink cards. Example: rail VREG_A feeding T1, PA1 and SW1 gives
            // one shared OUT pin naming the first two, and one wire to each sink's net pin. With
            // only two sinks, the per-pair path below is used instead.
            if (sinks.Select(x => x.Item1).Distinct().Count() >= FanOutMin)
            {
                var names = sinks.Select(x => StripSim(x.Item1)).ToList();
                var pin = sourceCard.AddNode("OUT", key.Item2, key.Item2, "→ " + DiagramLayout.JoinLimited(names, 2), key.Item2 + " → " + string.Join(", ", names), false, null, null, key.Item2 + "\u0001*", sinks[0].Item1, null);
                foreach (var sink in sinks)
                {
                    layout.AddConnection(sourceCard.Key, pin, state.Cards[sink.Item1].Key, sink.Item2, "#FF7A7A", 1, false, null, key.Item2, new[] { key.Item2, sink.Item2 });
                }

                continue;
            }

            // Rails below the fan-out threshold are regrouped per (source, sink) pair, so one wire
            // can carry several rails between the same two cards.
            foreach (var sink in sinks)
            {
                var pair = (key.Item1, sink.Item1);
                if (!byPair.ContainsKey(pair))
                {
                    byPair[pair] = new List<(string, string)>();
                    pairKeys.Add(pair);
                }

                byPair[pair].Add((key.Item2, sink.Item2));
            }
        }

        foreach (var pair in pairKeys)
        {
            var sinkCard = state.Cards[pair.Item2];
            var sourceCard = state.Cards[pair.Item1];
            var pins = byPair[pair].Select(x => x.Item1).ToList();
            var sinkName = StripSim(pair.Item2);
            // One OUT pin per pair lists every rail. Example: PMIC1 feeding T1 with VDD1 and VDD2
            // gives a pin "VDD1, VDD2" labelled "→ T1".
            var outPin = sourceCard.AddNode("OUT", pins[0], string.Join(", ", pins), "→ " + sinkName, string.Join(", ", pins), false, null, pins, pins[0] + "\u0001" + pair.Item2, pair.Item2, null);
            var inPin = sinkCard.FindConnectedName(byPair[pair].Select(x => x.Item2));
            // When no sink pin matches any of the nets, the OUT pin stays on the source but no
            // wire is drawn.
            if (inPin != null)
            {
                layout.AddConnection(sourceCard.Key, outPin, sinkCard.Key, inPin, "#FF7A7A", 1, false, null, pair.Item1 + " → " + sinkName + ": " + string.Join(", ", pins), pins.Concat(byPair[pair].Select(x => x.Item2)));
            }
        }

        // Kabel kendali.
        var controlLinks = new Dictionary<(string, string), (List<string>, List<string>, List<string>)>();
        var controlLinkOrder = new List<(string, string)>();
        foreach (var key in controlOrder)
        {
            var group = controlGroups[key];
            var source = group.Source;
            var targets = group.Targets;
            var nets = group.Nets;
            // A single net is labelled by its own name; several are labelled by function and
            // count, for example "RFFE · 2". Nets is never empty, since a group is only created
            // just before its first net is added.
            var label = nets.Count <= 1 ? nets[0] : group.Function + " · " + nets.Count;
            var note = group.Function + ": " + string.Join(", ", nets);
            // FindCard creates the SoC card on first request, so control from the SoC gets a card
            // even when it supplies nothing.
            var sourceCard = state.FindCard(source);
            string sourcePin = null;
            // A block source gets one pin for the whole group. A non-block source, such as a PMIC
            // or the SoC, gets a shared pin only when it has three or more targets. Otherwise
            // sourcePin stays null and wires are collected per target below.
            if (sourceCard != null && state.Roles[source] == "blok")
            {
                sourcePin = sourceCard.FirstUnusedName(nets) ?? nets[0];
                sourceCard.AddNode("KENDALI", sourcePin, label, "→ " + DiagramLayout.JoinLimited(targets, 2), note, false, null, nets, null, null, targets[0]);
            }
            else if (sourceCard != null && targets.Count >= 3)
            {
                sourcePin = sourceCard.AddNode("KENDALI", nets[0], label, "→ " + DiagramLayout.JoinLimited(targets, 2), note, false, null, nets, nets[0] + "\u0001*", targets[0], null);
            }

            foreach (var target in targets)
            {
                state.Cards.TryGetValue(target, out var targetCard);
                if (targetCard == null && target == state.SocRef)
                {
                    targetCard = state.EnsureSource(target);
                }

                if (targetCard == null)
                {
                    continue;
                }

                string targetPin;
                // Block targets always get their own pin. Non-block targets get a pin only when
                // the source is a block, so two non-block cards are never joined by a control
                // wire.
                if (state.Roles[target] == "blok")
                {
                    targetPin = targetCard.FirstUnusedName(nets) ?? nets[0];
                    targetCard.AddNode("KENDALI", targetPin, label, HasText(source) ? "← " + source : "", note, false, null, nets, null, null, HasText(source) ? source : null);
                }
                else
                {
                    if (sourceCard == null || state.Roles[source] != "blok")
                    {
                        continue;
                    }

                    targetPin = targetCard.AddNode("KENDALI", nets[0], label, "← " + source, note, false, null, nets, nets[0] + "\u0001<" + source, source, null);
                }

                // A target of a source without a card keeps its pin but gets no wire.
                if (sourceCard == null)
                {
                    continue;
                }

                if (sourcePin != null)
                {
                    layout.AddConnection(sourceCard.Key, sourcePin, targetCard.Key, targetPin, "#FFA8DC", 1, false, null, note, nets);
                }
                else
                {
                    // Groups without a shared source pin are merged per (source, target) pair and
                    // drawn after this loop with one source pin per target.
                    var linkKey = (source, target);
                    if (!controlLinks.ContainsKey(linkKey))
                    {
                        controlLinks[linkKey] = (new List<string>(), new List<string>(), new List<string>());
                        controlLinkOrder.Add(linkKey);
                    }

                    controlLinks[linkKey].Item1.Add(label);
                    controlLinks[linkKey].Item2.AddRange(nets);
                    controlLinks[linkKey].Item3.Add(targetPin);
                }
            }
        }

        foreach (var linkKey in controlLinkOrder)
        {
            var sourceCard = state.Cards[linkKey.Item1];
            var targetCard = state.Cards[linkKey.Item2];
            var link = controlLinks[linkKey];
            var note = linkKey.Item1 + " → " + linkKey.Item2 + ": " + string.Join(", ", link.Item2);
            // Labels and nets of all merged groups are joined onto one source pin. The target end
            // is found among the pins collected for that pair; if none match, no wire is drawn.
            var outPin = sourceCard.AddNode("KENDALI", link.Item2[0], string.Join(", ", link.Item1), "→ " + linkKey.Item2, note, false, null, link.Item2, link.Item2[0] + "\u0001" + linkKey.Item2, linkKey.Item2, null);
            var inPin = targetCard.FindConnectedName(link.Item3);
            if (inPin != null)
            {
                layout.AddConnection(sourceCard.Key, outPin, targetCard.Key, inPin, "#FFA8DC", 1, false, null, note, link.Item2);
            }
        }

        // Kabel clock.
        foreach (var clock in clocks)
        {
            var sourceCard = state.FindCard(clock.Source);
            var note = clock.Function + " · " + clock.Net;
            if (sourceCard != null && clock.Sinks.Count > 0)
            {
                // The source pin is added only when there is at least one sink, and it names the
                // first sinks.
                sourceCard.AddNode("CLOCK", clock.Net, clock.Net, "→ " + DiagramLayout.JoinLimited(clock.Sinks, 2), note, false, null, null, null, null, clock.Sinks[0]);
            }

            foreach (var sink in clock.Sinks)
            {
                if (!state.Cards.TryGetValue(sink, out var sinkCard))
                {
                    continue;
                }

                // When the source is unknown, the sink pin shows the clock function instead, and
                // no wire is drawn because there is no source card.
                sinkCard.AddNode("CLOCK", clock.Net, clock.Net, HasText(clock.Source) ? "← " + clock.Source : clock.Function, note, false, null, null, null, null, clock.Source);
                if (sourceCard != null)
                {
                    layout.AddConnection(sourceCard.Key, clock.Net, sinkCard.Key, clock.Net, "#C3C9D4", 1, false, null, note, null);
                }
            }
        }

        // Kabel IQ, digabung per pasangan blok.
        foreach (var block in blocks)
        {
            var iqByPeer = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            if (block.Iq != null)
            {
                foreach (var iq in block.Iq)
                {
                    if (iq == null || !HasText(iq.Net))
                    {
                        continue;
                    }

                    // The IQ peer is taken from Dari, then Ke. An entry naming neither groups
                    // under "", which gets a pin but no wire, since FindCard returns null for
                    // empty text.
                    var peer = HasText(iq.Dari) ? iq.Dari : HasText(iq.Ke) ? iq.Ke : "";
                    if (!iqByPeer.TryGetValue(peer, out var peerNets))
                    {
                        iqByPeer[peer] = peerNets = new List<string>();
                    }

                    peerNets.Add(iq.Net);
                }
            }

            if (!state.Cards.TryGetValue(block.Ref, out var card))
            {
                continue;
            }

            foreach (var (peer, nets) in iqByPeer)
            {
                var label = "IQ · " + nets.Count;
                var pin = card.FirstUnusedName(nets) ?? nets[0];
                // All nets to one peer share one pin labelled by count, for example "IQ · 4".
                card.AddNode("IQ", pin, label, peer.Length > 0 ? "↔ " + peer : "", "IQ: " + string.Join(", ", nets), false, null, nets, null, null, peer.Length > 0 ? peer : null);
                var peerCard = state.FindCard(peer);
                if (peerCard == null)
                {
                    continue;
                }

                var peerPin = peerCard.FirstUnusedName(nets) ?? nets[0];
                peerCard.AddNode("IQ", peerPin, label, "↔ " + block.Ref, "IQ: " + string.Join(", ", nets), false, null, nets, null, null, block.Ref);
                // The wire runs from the peer to this block, drawn twice as wide as other wires.
                layout.AddConnection(peerCard.Key, peerPin, card.Key, pin, "#A78BFA", 2, false, null, "IQ " + block.Ref, nets);
            }
        }

        // Net antena dari data antena dan dari port RF yang menuju ANT.
        var antennaSinks = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var antennaNets = new List<string>();
        if (rf.Antena != null)
        {
            foreach (var antenna in rf.Antena)
            {
                if (antenna == null || !HasText(antenna.Net))
                {
                    continue;
                }

                if (!antennaSinks.ContainsKey(antenna.Net))
                {
                    antennaSinks[antenna.Net] = new HashSet<string>(StringComparer.Ordinal);
                    antennaNets.Add(antenna.Net);
                }

                // Antenna nets are kept in first-seen order, each with the set of blocks the
                // antenna data says it feeds.
                if (antenna.Ke != null)
                {
                    foreach (var to in antenna.Ke)
                    {
                        if (to != null)
                        {
                            antennaSinks[antenna.Net].Add(to);
                        }
                    }
                }
            }
        }

        // Kabel RF antar blok, digabung per pasangan blok, bank arah, dan arah kabel.
        var antennaPorts = new List<(BerkasRf.Blok, BerkasRf.Port)>();
        var rfLinks = new Dictionary<(string, string, string, bool), List<(BerkasRf.Port, BerkasRf.Port)>>();
        var rfLinkOrder = new List<(string, string, string, bool)>();
        var usedPorts = new HashSet<string>(StringComparer.Ordinal);
        // Blocks are walked by level and then by name, so the lower-level end of a cable claims it
        // and its matching peer port.
        foreach (var block in rfBlocks.OrderBy(state.LevelOf).ThenBy(x => x.Ref, StringComparer.Ordinal).ToList())
        {
            var card = state.Cards[block.Ref];
            if (block.Rf == null)
            {
                continue;
            }

            foreach (var port in block.Rf)
            {
                if (port == null || !HasText(port.Net) || usedPorts.Contains(block.Ref + "\u0001" + port.Net))
                {
                    continue;
                }

                // Unlike Orient, wire direction here follows only Ke versus Dari; Arah decides
                // just the bank and colour.
                bool outgoing = HasText(port.Ke);
                string other = HasText(port.Ke) ? port.Ke : port.Dari;
                if (!HasText(other))
                {
                    continue;
                }

                usedPorts.Add(block.Ref + "\u0001" + port.Net);
                // "ANT" is a reserved peer name. Such ports get a pin in the "→ ANT" bank,
                // register their net as an antenna net fed by this block, and are wired once the
                // antenna card exists.
                if (other == "ANT")
                {
                    var note = port.Net + " · " + (HasText(port.Arah) ? port.Arah : "-") + (IsEmpty(port.Seri) ? "" : " · " + string.Join(" → ", port.Seri));
                    card.AddNode("→ ANT", port.Net, port.Net, DiagramLayout.JoinFirstTwo(port.Seri), note, false, null, null, null, null, "ANT");
                    if (!antennaSinks.ContainsKey(port.Net))
                    {
                        antennaSinks[port.Net] = new HashSet<string>(StringComparer.Ordinal);
                        antennaNets.Add(port.Net);
                    }

                    antennaSinks[port.Net].Add(block.Ref);
                    antennaPorts.Add((block, port));
                }
                else
                {
                    state.Blocks.TryGetValue(other, out var peerBlock);
                    var peerPort = FindPeerPort(peerBlock, block.Ref, port, outgoing);
                    // A peer port already claimed by another cable is treated as unmatched.
                    if (peerPort != null && usedPorts.Contains(other + "\u0001" + peerPort.Net))
                    {
                        peerPort = null;
                    }

                    if (peerPort != null)
                    {
                        usedPorts.Add(other + "\u0001" + peerPort.Net);
                    }

                    // Links are keyed by pair, bank and direction, so TX and RX cables between the
                    // same two blocks get separate pins.
                    var linkKey = (block.Ref, other, BankOf(port.Arah), outgoing);
                    if (!rfLinks.ContainsKey(linkKey))
                    {
                        rfLinks[linkKey] = new List<(BerkasRf.Port, BerkasRf.Port)>();
                        rfLinkOrder.Add(linkKey);
                    }

                    rfLinks[linkKey].Add((port, peerPort));
                }
            }
        }

        foreach (var linkKey in rfLinkOrder)
        {
            var ports = rfLinks[linkKey];
            int count = ports.Count;
            var bands = new List<string>();
            foreach (var (port, _) in ports)
            {
                if (port.Band == null)
                {
                    continue;
                }

                foreach (var band in port.Band)
                {
                    if (!bands.Contains(band))
                    {
                        bands.Add(band);
                    }
                }
            }

            // At most three distinct bands are shown, plus the count of the rest. Example: B1 B3
            // B7 B20 B28 gives " · B1 B3 B7 +2".
            var bandText = bands.Count > 0 ? " · " + string.Join(" ", bands.Take(3)) + (bands.Count > 3 ? " +" + (bands.Count - 3) : "") : "";
            var nets = ports.Select(x => x.Item1.Net).ToList();
            var note = linkKey.Item3 + " " + (linkKey.Item4 ? "→" : "←") + " " + linkKey.Item2 + ": " + string.Join(", ", ports.Select(x => x.Item1.Net + (IsEmpty(x.Item1.Seri) ? "" : " (" + string.Join(" → ", x.Item1.Seri) + ")")));
            var card = state.Cards[linkKey.Item1];
            var pin = card.AddNode(linkKey.Item3, nets[0], count == 1 ? nets[0] : linkKey.Item3 + " · " + count, (linkKey.Item4 ? "→ " : "← ") + linkKey.Item2 + bandText, note, false, null, nets, null, null, linkKey.Item2);
            // A peer without a card, meaning a name that is not a block, leaves this side's pin
            // without a wire.
            if (!state.Cards.TryGetValue(linkKey.Item2, out var peerCard))
            {
                continue;
            }

            var peerNets = ports.Where(x => x.Item2 != null).Select(x => x.Item2.Net).ToList();
            string peerPin;
            if (peerNets.Count > 0)
            {
                peerPin = peerCard.FirstUnusedName(peerNets) ?? peerNets[0] + "\u0001" + linkKey.Item1;
                var peerLabel = count == 1 ? peerNets[0] : linkKey.Item3 + " · " + count;
                var peerText = (linkKey.Item4 ? "← " : "→ ") + linkKey.Item1 + bandText;
                // If that name is already taken on the peer, or is the fallback, the pin is added
                // through AddNode's returned name. Otherwise it is added under the chosen name
                // directly.
                if (peerCard.KnownNames.Contains(peerPin) || peerPin.Contains('\u0001'))
                {
                    peerPin = peerCard.AddNode(linkKey.Item3, peerNets[0], peerLabel, peerText, note, false, null, peerNets, peerNets[0] + "\u0001" + linkKey.Item1, null, linkKey.Item1);
                }
                else
                {
                    peerCard.AddNode(linkKey.Item3, peerPin, peerLabel, peerText, note, false, null, peerNets, null, null, linkKey.Item1);
                }
            }
            else
            {
                // With no matched peer port, the peer gets a placeholder pin flagged as
                // undescribed, so the wire still has an end.
                peerPin = peerCard.AddNode(linkKey.Item3, nets[0], linkKey.Item3 + " · " + count, (linkKey.Item4 ? "← " : "→ ") + linkKey.Item1 + " · " + Bahasa.Translate("port tidak terurai"), note, true, null, null, nets[0] + "\u0001" + linkKey.Item1, null, linkKey.Item1);
            }

            // A passive chain is drawn only when the link carries a single port. It is reversed
            // when the wire runs from the peer, so the chain reads in wire direction.
            var series = count == 1 && !IsEmpty(ports[0].Item1.Seri) ? ports[0].Item1.Seri : null;
            if (linkKey.Item4)
            {
                layout.AddConnection(card.Key, pin, peerCard.Key, peerPin, ColorOf(linkKey.Item3), 1, false, series, note, nets.Concat(peerNets));
            }
            else
            {
                layout.AddConnection(peerCard.Key, peerPin, card.Key, pin, ColorOf(linkKey.Item3), 1, false, series == null ? null : Enumerable.Reverse(series).ToList(), note, nets.Concat(peerNets));
            }
        }

        // Kartu antena dengan satu pin per net.
        if (antennaNets.Count > 0)
        {
            // The card's own key is "ant", but it is stored under "ANT" so that "ANT" peers and
            // RouteKey resolve to it. Each net's pin names its first sink.
            var antennaCard = new NetGraph("ant", Bahasa.Translate("ANTENA"), antennaNets.Count + " net", null, AntennaWidth, null);
            foreach (var net in antennaNets)
            {
                antennaCard.AddNode("ANT", net, net, DiagramLayout.JoinLimited(antennaSinks[net].OrderBy(x => x, StringComparer.Ordinal), 1), "ANT · " + net, false, null, null, null, null, null);
            }

            state.Cards["ANT"] = antennaCard;
            state.Roles["ANT"] = "ant";
            state.Banks["ANT"] = "ant";
            foreach (var (block, port) in antennaPorts)
            {
                // Each antenna port is wired to the antenna pin named by the same net, coloured by
                // its direction bank.
                layout.AddConnection(state.Cards[block.Ref].Key, port.Net, "ant", port.Net, ColorOf(BankOf(port.Arah)), 1, false, IsEmpty(port.Seri) ? null : port.Seri, port.Net, null);
            }
        }

        // Kabel dari kartu asal ke kartu SIM/konektor.
        foreach (var (simId, group) in simGroups)
        {
            var simCard = state.Cards[simId];
            var byOrigin = new Dictionary<string, List<UiGroupBuilder.DiagramItem>>(StringComparer.Ordinal);
            foreach (var item in group.Entries)
            {
                // Supply items were already turned into power links; the rest are grouped by
                // origin card.
                if (item.Kind == "daya" || !HasText(item.Origin))
                {
                    continue;
                }

                if (!byOrigin.TryGetValue(item.Origin, out var items))
                {
                    byOrigin[item.Origin] = items = new List<UiGroupBuilder.DiagramItem>();
                }

                items.Add(item);
            }

            foreach (var (origin, items) in byOrigin)
            {
                var originCard = state.FindCard(origin);
                if (originCard == null)
                {
                    continue;
                }

                // The rail name is the SIM card id without its "SIM:" prefix.
                var rail = simId.Substring(4);
                var nets = items.SelectMany(x => x.Targets).ToList();
                // Single-weight items show their first target; heavier items show their own label.
                var label = string.Join(", ", items.Select(x => x.Weight <= 1 ? x.Targets[0] : x.Label));
                var outPin = originCard.AddNode("SIM", nets[0], label, "→ " + rail, origin + " → " + rail + ": " + string.Join(", ", nets), false, null, nets, nets[0] + "\u0001" + simId, simId, null);
                // The SIM card's incoming pin is the one labelled with the origin's name; when
                // none exists, no wire is drawn.
                var inPin = simCard.FindNodeByLabel(origin);
                var extraNets = items.Where(x => HasText(x.Net)).Select(x => x.Net).Concat(items.SelectMany(x => x.Nets ?? new List<string>()));
                if (inPin != null)
                {
                    // A group containing any data item is coloured as SIM in the legend; otherwise
                    // it takes the control colour.
                    layout.AddConnection(originCard.Key, outPin, simCard.Key, inPin, items.Any(x => x.Kind == "data") ? "#8CC6FF" : "#FFA8DC", 1, false, null, origin + " → " + rail, nets.Concat(extraNets));
                }
            }
        }

        // Blok tanpa pin dibuang, begitu pula kabel yang kehilangan ujungnya.
        var emptyBlocks = state.Cards.Keys.Where(state.IsEmptyBlock).ToList();
        // Only cards with role "blok" and no pins in any group are dropped. Supply, SIM and
        // antenna cards stay even when empty. Dropped references are listed in the header as ICs
        // without a card.
        foreach (var id in emptyBlocks)
        {
            state.Cards.Remove(id);
            state.Banks.Remove(id);
        }

        // Wires are matched by card key, so any wire touching a dropped card is removed.
        state.KeptKeys = new HashSet<string>(state.Cards.Values.Select(x => x.Key), StringComparer.Ordinal);
        layout.Connections.RemoveAll(state.IsDangling);

        // Kolom: catu, baseband, satu per lapis RF, antena.
        state.LevelOrder = state.Banks.Where(x => x.Value == "lapis").Select(x => state.CardLevel[x.Key]).Distinct().OrderBy(x => x).ToList();
        // SIM cards live in the first level column. With SIM cards present and no block at level
        // 0, a level 0 column is added so they get a column of their own. Example: levels [1, 2]
        // become [0, 1, 2], and column 0 is titled "SIM".
        if (simGroups.Count > 0 && !state.LevelOrder.Contains(0))
        {
            state.LevelOrder.Insert(0, 0);
        }

        // Columns are added left to right: supply, baseband, each level in ascending order, then
        // antenna. The returned index is what ColumnOf hands back.
        state.SupplyColumn = layout.AddColumn("CATU RF", SupplyWidth);
        state.BasebandColumn = layout.AddColumn("BASEBAND", ColumnWidth);
        state.LevelColumns = new Dictionary<int, int>();
        foreach (var level in state.LevelOrder)
        {
            var kinds = new List<string>();
            foreach (var block in rfBlocks)
            {
                if (!state.Banks.TryGetValue(block.Ref, out var bank) || bank != "lapis" || state.CardLevel[block.Ref] != level)
                {
                    continue;
                }

                // Blocks dropped as empty have no bank entry and do not affect the titles.
                var kind = ColumnByClass.TryGetValue(block.Kelas ?? "", out var columnKind) ? columnKind : "PA / FEM";
                if (!kinds.Contains(kind))
                {
                    kinds.Add(kind);
                }
            }

            // The first level column is titled "TRANSCEIVER" if any of its blocks map there,
            // otherwise by its first kind, otherwise "SIM". Other level columns join their first
            // two kinds, or fall back to "RF".
            var title = level == state.LevelOrder[0] ? kinds.Contains("TRANSCEIVER") ? "TRANSCEIVER" : kinds.Count > 0 ? kinds[0] : "SIM" : kinds.Count > 0 ? string.Join(" · ", kinds.Take(2)) : "RF";
            state.LevelColumns[level] = layout.AddColumn(title, ColumnWidth);
        }

        state.AntennaColumn = layout.AddColumn("ANTENA", AntennaWidth);

        // Neighbour lists keep repeats, so a card joined by several wires weighs more in the
        // average.
        state.Neighbors = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var connection in layout.Connections)
        {
            if (!state.Neighbors.TryGetValue(connection.FromBlock, out var fromList))
            {
                state.Neighbors[connection.FromBlock] = fromList = new List<string>();
            }

            if (!state.Neighbors.TryGetValue(connection.ToBlock, out var toList))
            {
                state.Neighbors[connection.ToBlock] = toList = new List<string>();
            }

            fromList.Add(connection.ToBlock);
            toList.Add(connection.FromBlock);
        }

        // Urutan kartu per kolom: subgrup, rata-rata posisi tetangga yang sudah ditempatkan, lalu nama.
        state.Positions = new Dictionary<string, int>(StringComparer.Ordinal);
        // Columns are ordered by index, so each column sorts against positions already given to
        // columns on its left. A position is column × 1000 plus the card's index in it.
        foreach (var column in new[] { state.SupplyColumn, state.BasebandColumn, state.AntennaColumn }.Concat(state.LevelColumns.Values).Distinct().OrderBy(x => x))
        {
            // Sorting is by subgroup rank, then the mean position of placed neighbours, then name.
            // Cards without a placed neighbour sort after those with one.
            var ids = state.Cards.Keys.Where(x => state.ColumnOf(x) == column).ToList()
                .OrderBy(x => state.SubgroupOf(x).Item1).ThenBy(state.NeighborAverage).ThenBy(x => x, StringComparer.Ordinal).ToList();
            string lastGroup = null;
            for (int i = 0; i < ids.Count; i++)
            {
                var id = ids[i];
                state.Positions[state.Cards[id].Key] = column * 1000 + i;
                var subgroup = state.SubgroupOf(id).Item2;
                // A subgroup title is passed only on the first card of a new subgroup, so each
                // heading appears once.
                layout.PlaceBlock(column, state.Cards[id], subgroup != null && subgroup != lastGroup ? subgroup : null);
                lastGroup = subgroup;
            }
        }

        // Bank pin diurutkan tetap, pin di dalamnya mengikuti posisi kartu tujuannya.
        foreach (var card in state.Cards.Values)
        {
            // Groups whose title is not in BankOrder sort after all listed banks.
            var groups = card.Groups.OrderBy(x => BankOrder.TryGetValue(x.Title, out var order) ? order : 50).ToList();
            card.Groups.Clear();
            card.Groups.AddRange(groups);
            foreach (var group in card.Groups)
            {
                // Within a bank, pins follow the position of the card they point to, which keeps
                // wires from crossing.
                group.Pins = group.Pins.OrderBy(x => state.PinOrder(card, x)).ToList();
            }
        }

        layout.SplitTallColumns(2000);
        // Routing maps ids through RouteKey, so the "ANT" name resolves to the antenna card's
        // "ant" key.
        layout.RouteConnections(state.RouteKey);
        summary.SocRef = state.SocRef;
        summary.BasebandRef = state.BasebandRef;
        summary.Integrated = integrated;
        summary.BlockCount = blocks.Count;
        summary.AntennaNetCount = antennaNets.Count;
        // The count of RF blocks includes those later dropped as empty. The other-IC list joins
        // the dropped blocks with PMIC ICs on the "rf" tab that ended up without a card.
        summary.OtherIcs = emptyBlocks.Concat(pmic.Ic?.Where(state.IsOtherRfIc).Select(x => x.Ref) ?? Enumerable.Empty<string>()).ToList();
        return layout;
    }

    /// <summary>
    /// Returns the most frequent value, or null for an empty list. Values are tried in ascending
    /// ordinal order and only a strictly higher count replaces the best, so ties go to the
    /// smallest. Example: ["B", "A", "B", "A"] gives "A".
    /// </summary>
    private static string MostCommon(List<string> values)
    {
        string best = null;
        int bestCount = -1;
        foreach (var value in values.Distinct().OrderBy(x => x, StringComparer.Ordinal))
        {
            int count = values.Count(x => x == value);
            if (count > bestCount)
            {
                bestCount = count;
                best = value;
            }
        }

        return best;
    }

    private static string StripSim(string id) => id.StartsWith("SIM:", StringComparison.Ordinal) ? id.Substring(4) : id;

    private static void DrawHeader(BoardDiagram diagram, BerkasRf.Isi rf, BerkasPmic.BoardDocument pmic, Summary summary)
    {
        BerkasPmic.ChipEntry soc = null;
        if (summary.SocRef != null)
        {
            DiagramLayout.IndexIcByRef(pmic).TryGetValue(summary.SocRef, out soc);
        }

        // The part shown prefers the PMIC map code, then the SoC's part, then "-". The vendor
        // prefers the chipset vendor, then the RF dialect, then "-".
        var part = HasText(pmic.Peta?.Kode) ? pmic.Peta.Kode : soc?.Part ?? "";
        var vendor = HasText(pmic.Chipset?.Vendor) ? pmic.Chipset.Vendor : HasText(rf?.Dialek) ? rf.Dialek : "-";
        PmicRenderer.AppendText(diagram.LabelBuffer, 160f, 44f, Bahasa.Translate("PETA RF") + " · " + vendor + " · " + (HasText(part) ? part : "-"), "var(--jdl)", 22f, "700", "start", 1.2f, false);

        var sub = new List<string>();
        if (HasText(summary.BasebandRef)) sub.Add(Bahasa.Translate("baseband ") + summary.BasebandRef + (summary.Integrated ? Bahasa.Translate(" (terpadu di SoC)") : ""));
        sub.Add(summary.BlockCount + " " + Bahasa.Translate("blok RF"));
        sub.Add(summary.AntennaNetCount + " " + Bahasa.Translate("net antena"));
        PmicRenderer.AppendText(diagram.LabelBuffer, 160f, 68f, string.Join("   ·   ", sub), "var(--sub)", 12f, "700", "start", 0.4f, false);

        // The third line appears only when ICs without a card exist, and names at most eight of
        // them.
        if (summary.OtherIcs.Count > 0)
        {
            PmicRenderer.AppendText(diagram.LabelBuffer, 160f, 88f, Bahasa.Translate("IC lain di tab ini (tanpa kartu): ") + DiagramLayout.JoinLimited(summary.OtherIcs, 8), "var(--sub)", 10f, "600", "start", 0f, false);
        }

        // Legend colours are the same strings used for the wires above, so each entry names the
        // meaning of one wire colour.
        DiagramLayout.DrawLegend(diagram, 1020f, 44f, new (string, string, bool)[]
        {
            ("#FFB454", "TX", false), ("#5BD1D7", "RX", false), ("#E2E6EE", "RF / coupler", false), ("#A78BFA", "IQ", false),
            ("#FF7A7A", "catu", false), ("#FFA8DC", "kendali", false), ("#C3C9D4", "clock", false), ("#8CC6FF", "SIM", false),
        });
    }

    // Kartu RF — bank POWER/IN/KENDALI/CLOCK/IQ disiapkan kosong lebih dulu.
    internal static NetGraph CreateBlockCard(BerkasRf.Blok block, string id, float width, string color = null, string type = null)
    {
        // At most eight bands go into the subtitle. When a type is given it replaces the
        // class-and-bands subtitle, and a missing part falls back to the class.
        var bands = string.Join(" ", (block.Band ?? new List<string>()).Take(8));
        var card = new NetGraph(id, block.Ref, HasText(block.Part) ? block.Part : block.Kelas ?? "", HasText(type) ? type : block.Kelas + (bands.Length > 0 ? " · " + bands : ""), width, color);
        foreach (var bank in new[] { "POWER", "IN", "KENDALI", "CLOCK", "IQ" }) card.FindOrAddGroup(bank);
        return card;
    }

    /// <summary>
    /// Filled at the end of BuildLayout and read only by DrawHeader.
    /// </summary>
    private sealed class Summary
    {
        public string SocRef;                        // SoC (AP) di papan
        public string BasebandRef;                   // ref baseband
        public bool Integrated;                      // baseband terpadu di dalam SoC
        public int BlockCount;                       // jumlah blok RF
        public int AntennaNetCount;                  // jumlah net antena
        public List<string> OtherIcs = new();        // IC lain di tab ini yang tak punya kartu
    }

    /// <summary>
    /// One merged control wire set: the nets sharing one source, one short function and one sorted
    /// target list. Nets keep their first-seen order.
    /// </summary>
    private sealed class ControlGroup
    {
        public string Source;
        public string Function;
        public List<string> Targets;
        public List<string> Nets = new();
    }

    /// <summary>
    /// Working state for ComputeLevels. Edges are the voted directions, BaseLevel the class levels,
    /// and Order the post-order finish list that is walked backwards.
    /// </summary>
    private sealed class LevelGraph
    {
        /// <summary>
        /// 1 marks a node still on the traversal stack and 2 a finished node; absence means
        /// unvisited.
        /// </summary>
        public Dictionary<string, int> State;
        public Dictionary<string, List<string>> Edges;
        public List<string> Order;
        public Dictionary<string, int> BaseLevel;

        // Penelusuran kedalaman; sisi yang kembali ke simpul yang sedang dikunjungi dibuang.
        internal void Visit(string node)
        {
            State[node] = 1;
            // The sorted copy makes traversal order stable and lets edges be removed from the live
            // list while looping.
            foreach (var next in Edges[node].OrderBy(x => x, StringComparer.Ordinal).ToList())
            {
                if (State.TryGetValue(next, out var mark) && mark == 1)
                {
                    // An edge into a node still on the stack would close a cycle, so it is
                    // removed. This leaves a graph where the longest-path pass ends.
                    Edges[node].Remove(next);
                }
                else if (!State.ContainsKey(next))
                {
                    Visit(next);
                }
            }

            State[node] = 2;
            // A node is appended only after all its successors, which is why reversed Order is a
            // topological order.
            Order.Add(node);
        }

        internal int LevelOf(string node) => BaseLevel[node];
    }

    /// <summary>
    /// Shared across BuildLayout and the sort keys. Roles take "blok", "sumber", "kon" or "ant";
    /// Banks take "lapis", "bb", "catu", "sim" or "ant" and decide the column.
    /// </summary>
    private sealed class LayoutState
    {
        public string BasebandRef;
        public Dictionary<string, NetGraph> Cards;
        public string SocRef;
        public Dictionary<string, BerkasPmic.ChipEntry> IcByRef;
        public Dictionary<string, string> Roles;
        public Dictionary<string, string> Banks;
        public NetResolver Resolver;
        public List<(string Sink, string Source, string Net, string Pin, string Note)> PowerLinks;
        public Dictionary<string, int> SourceOrder;
        public Dictionary<string, int> Levels;
        public HashSet<string> KeptKeys;
        public Dictionary<string, int> CardLevel;
        public int SupplyColumn;
        public int BasebandColumn;
        public int AntennaColumn;
        public Dictionary<int, int> LevelColumns;
        public List<int> LevelOrder;
        public Dictionary<string, BerkasRf.Blok> Blocks;
        public Dictionary<string, List<string>> Neighbors;
        public Dictionary<string, int> Positions;

        /// <summary>
        /// The three predicates split blocks by class; any block carrying the main baseband
        /// reference is excluded from all three.
        /// </summary>
        internal bool IsRfBlock(BerkasRf.Blok block) => block.Kelas != "Baseband" && block.Kelas != "BB PMIC" && block.Ref != BasebandRef;

        internal bool IsExtraBaseband(BerkasRf.Blok block) => block.Kelas == "Baseband" && block.Ref != BasebandRef;

        internal bool IsBbPmic(BerkasRf.Blok block) => block.Kelas == "BB PMIC" && block.Ref != BasebandRef;

        // Kartu sumber (baterai, SoC, atau IC catu dari peta PMIC), dibuat bila belum ada.
        internal NetGraph EnsureSource(string id)
        {
            // Repeated calls return the existing card, so a source is never created twice.
            if (Cards.TryGetValue(id, out var existing))
            {
                return existing;
            }

            NetGraph card;
            string bank;
            if (id == "BAT")
            {
                card = new NetGraph("k:BAT", Bahasa.Translate("BATERAI"), "VBAT", Bahasa.Translate("langsung dari baterai"), SupplyWidth, null);
                bank = "catu";
            }
            else if (id == SocRef)
            {
                IcByRef.TryGetValue(id, out var soc);
                card = new NetGraph("p:" + id, id, HasText(soc?.Part) ? soc.Part : "SoC", "SoC (AP)", CardWidth, "#AF44F0");
                bank = "bb";
            }
            else
            {
                // Ids that are neither BAT, the SoC nor a known IC get no card; callers then skip
                // their wires.
                if (!IcByRef.TryGetValue(id, out var ic))
                {
                    return null;
                }

                var kind = DiagramLayout.ResolveIcClass(ic);
                // Main and companion PMICs get the highlight colour; other supply ICs get none.
                card = new NetGraph("c:" + id, id, ic.Part ?? "", kind ?? "", SupplyWidth, kind == "Main PMIC" || kind == "Companion PMIC" ? "#AF44F0" : null);
                bank = "catu";
            }

            // Supply cards start with an IN bank and the SoC with POWER, matching the bank used
            // for their incoming supply pins.
            card.FindOrAddGroup(bank == "catu" ? "IN" : "POWER");
            Cards[id] = card;
            Roles[id] = "sumber";
            Banks[id] = bank;
            return card;
        }

        /// <summary>
        /// Example: "Battery" gives "BAT"; any other Dari that is not the owner is used as is.
        /// Otherwise the net's power source is looked up, and a result equal to the owner gives
        /// null rather than a self-feed.
        /// </summary>
        internal string ResolveSupplier(string from, string net, string owner)
        {
            if (from == "Battery")
            {
                return "BAT";
            }

            if (HasText(from) && from != owner)
            {
                return from;
            }

            var found = Resolver.FindPowerSource(net);
            return found == owner ? null : found;
        }

        internal void AddPowerRows(string owner, List<BerkasRf.Daya> rows)
        {
            if (rows == null)
            {
                return;
            }

            foreach (var row in rows)
            {
                var net = row?.Net;
                // Rows without a net, and rows naming the owner itself as supplier, produce no
                // link.
                if (!HasText(net) || row.Dari == owner)
                {
                    continue;
                }

                var source = ResolveSupplier(row.Dari, net, owner);
                var value = DiagramLayout.FormatRailLabel(row.Nilai);
                // The note reads "net · value · active", each part present only when known.
                PowerLinks.Add((owner, source, net, net, net + (value != null ? " · " + value : "") + (HasText(row.Aktif) ? " · " + row.Aktif : "")));
            }
        }

        /// <summary>
        /// Cards on the supply bank made by EnsureSource, other than the battery, qualify. BB PMIC
        /// blocks have role "blok" and do not.
        /// </summary>
        internal bool IsSupplySource(string id) =>
            Roles.TryGetValue(id, out var role) && role == "sumber" && Banks.TryGetValue(id, out var bank) && bank == "catu" && id != "BAT";

        internal NetGraph FindCard(string id)
        {
            if (!HasText(id))
            {
                return null;
            }

            if (Cards.TryGetValue(id, out var card))
            {
                return card;
            }

            // Only the SoC is created on demand; any other unknown id gives null.
            return id == SocRef ? EnsureSource(id) : null;
        }

        internal int SourceRank((string Sink, string Source, string Net, string Pin, string Note) link)
        {
            if (!HasText(link.Source))
            {
                // Links without a supplier sort after every named one.
                return 999;
            }

            return SourceOrder.TryGetValue(link.Source, out var order) ? order : 99;
        }

        internal int LevelOf(BerkasRf.Blok block) => Levels[block.Ref];

        /// <summary>
        /// Only "blok" cards are ever dropped; source, SIM and antenna cards survive with no pins.
        /// </summary>
        internal bool IsEmptyBlock(string id) =>
            Roles.TryGetValue(id, out var role) && role == "blok" && !Cards[id].Groups.Any(x => x.Pins.Count > 0);

        internal bool IsDangling(DiagramLayout.Connection connection) => !KeptKeys.Contains(connection.FromBlock) || !KeptKeys.Contains(connection.ToBlock);

        internal int ColumnOf(string id)
        {
            if (!Banks.TryGetValue(id, out var bank))
            {
                return -1;
            }

            switch (bank)
            {
                case "catu":
                    return SupplyColumn;
                case "bb":
                    return BasebandColumn;
                case "ant":
                    return AntennaColumn;
                case "sim":
                    // SIM cards share the first level column. Every other bank, namely "lapis",
                    // uses the card's level.
                    return LevelColumns[LevelOrder[0]];
                default:
                    return LevelColumns[CardLevel[id]];
            }
        }

        // Urutan dan judul subgrup kartu di dalam kolomnya.
        internal (int, string) SubgroupOf(string id)
        {
            Banks.TryGetValue(id, out var bank);
            if (bank == "catu")
            {
                if (id == "BAT")
                {
                    return (0, null);
                }

                IcByRef.TryGetValue(id, out var ic);
                var kind = DiagramLayout.ResolveIcClass(ic);
                // Supply column order: battery, main PMIC, companion PMIC, BB PMIC blocks, then
                // other ICs, none with a heading.
                return (kind == "Main PMIC" ? 1 : kind == "Companion PMIC" ? 2 : Blocks.ContainsKey(id) ? 3 : 4, null);
            }

            if (bank == "bb")
            {
                // The SoC gets its own "AP / SoC" heading below the baseband, but only when it is
                // not the baseband itself.
                return id == SocRef && SocRef != BasebandRef ? (1, "AP / SoC") : (0, null);
            }

            if (bank == "sim")
            {
                return (2, "SIM");
            }

            if (Blocks.TryGetValue(id, out var block) && ConnectivityClasses.Contains(block.Kelas) && bank == "lapis" && CardLevel[id] == LevelOrder[0])
            {
                return (1, "KONEKTIVITAS");
            }

            return (0, null);
        }

        /// <summary>
        /// Returns the mean position of already placed neighbours, or 1e6 when there are none, so
        /// unconnected cards sort to the end. Example: neighbours at 1000 and 1004 give 1002.
        /// </summary>
        internal double NeighborAverage(string id)
        {
            if (!Neighbors.TryGetValue(Cards[id].Key, out var near))
            {
                return 1e6;
            }

            var placed = near.Where(Positions.ContainsKey).Select(x => Positions[x]).ToList();
            return placed.Count > 0 ? (double)placed.Sum() / placed.Count : 1e6;
        }

        /// <summary>
        /// A pin's alias names the card it points to. Pins without an alias sort first (0), pins
        /// pointing at a card with no position sort last (1e6), and the rest follow that card's
        /// position.
        /// </summary>
        internal double PinOrder(NetGraph card, BoardDiagram.NetPin pin)
        {
            if (!card.Aliases.TryGetValue(pin.AltName ?? pin.NetName ?? "", out var target))
            {
                return 0d;
            }

            if (!Cards.TryGetValue(target, out var other) || !Positions.TryGetValue(other.Key, out var position))
            {
                return 1e6;
            }

            return position;
        }

        internal string RouteKey(string id)
        {
            if (Cards.TryGetValue(id, out var card))
            {
                return card.Key;
            }

            // The antenna card is stored under "ANT" but keyed "ant", so both names resolve; any
            // other unknown id gives null.
            return id == "ANT" ? "ant" : null;
        }

        /// <summary>
        /// Lists PMIC ICs on the "rf" tab that got no card here, for the header's other-IC line.
        /// </summary>
        internal bool IsOtherRfIc(BerkasPmic.ChipEntry ic) => ic != null && ic.Tab == "rf" && !Cards.ContainsKey(ic.Ref ?? "");
    }
}
