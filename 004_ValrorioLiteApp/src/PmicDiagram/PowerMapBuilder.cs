/*
 * Builds an SVG power map for a board document whose Mesin starts with "lapis" and which lists a
 * SoC; any other document goes to PmicRenderer.RenderBoard. BoardIndex reads the document once
 * into lookup tables: refs and their column kinds, rails and segment aliases, SoC-tab rows, SoC
 * power groups, control/clock net groups and bus groups. BuildDiagram places one card per ref in
 * fixed columns, wires pins whose cards sit in different columns, and writes the header and
 * legend. BuildSvg runs BuildDiagram three times on one index, feeding each pass's layout results
 * to the next as hints.
 */
namespace PmicDiagram;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Valrorio.Lite.App.Analysis;
using Valrorio.Lite.App;
using Microsoft.Maui.Graphics;
internal static class PowerMapBuilder
{
    /// <summary>
    /// The six wire colours. BuildSvg passes them to RenderSvg, and the legend lists them in this
    /// same order, so a new wire colour has to be added in both places.
    /// </summary>
    private const string ColorSupply = "#FF7A7A";
    private const string ColorCharging = "#FFB454";
    private const string ColorControl = "#FFA8DC";
    private const string ColorBus = "#8CC6FF";
    private const string ColorClock = "#C3C9D4";
    private const string ColorMemoryBus = "#7BE3A6";
    /// <summary>
    /// Accent used only for cards whose kind is "soc" or "pmic"; regulators sit in the pmic column
    /// but do not get it.
    /// </summary>
    private const string ColorPmicAccent = "#AF44F0";
    /// <summary>
    /// Bucket names used by BuildChipGroups: SharedRail holds SoC nets claimed by three or more
    /// domains, Other holds nets no domain claims, and SocPower is the single group used when the
    /// template has no domain slots. They also pass through Bahasa.Translate as card group titles.
    /// </summary>
    private const string SharedRail = "RAIL BERSAMA";
    private const string SocPower = "DAYA SoC";
    private const string Other = "LAIN-LAIN";

    /// <summary>
    /// True only when Mesin starts with "lapis" (ordinal, so case-sensitive) and at least one IC
    /// has class SoC. A null document or a null Ic list gives false, which sends BuildSvg to the
    /// generic renderer.
    /// </summary>
    public static bool IsLapisWithSoc(BerkasPmic.BoardDocument doc)
    {
        if (doc?.Ic != null)
        {
            if ((doc.Mesin ?? "").StartsWith("lapis", StringComparison.Ordinal))
            {
                return doc.Ic.Any(ic => IsClass(ic, "SoC"));
            }
        }

        return false;
    }

    /// <summary>
    /// Class test goes through BerkasPmic.Baru and compares case-insensitively; a null chip never
    /// matches any class.
    /// </summary>
    static bool IsClass(BerkasPmic.ChipEntry chip, string kelas)
        => chip != null && string.Equals(BerkasPmic.Baru(chip.Kelas), kelas, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Template slot domains in display order. Index i pairs with DomainLabels[i], so both arrays
    /// must keep the same length and order.
    /// </summary>
    private static readonly string[] SocDomains = [
        "SoC · CPU Core", "SoC · GPU", "SoC · Logic domain CX/MX/CORE",
        "SoC · SRAM / Memory cell", "SoC · NPU / DSP", "SoC · Modem",
        "SoC · RF Baseband", "SoC · LPDDR / EBI", "SoC · Storage UFS/eMMC/SD",
        "SoC · IO / PX domain", "SoC · USB", "SoC · PCIe", "SoC · SIM / UIM",
        "SoC · eFuse / QFPROM", "SoC · Display / DSI", "SoC · Camera / CSI", "SoC · Audio",
        "SoC · WiFi / BT / GNSS", "SoC · Clock / XO / PLL / RTC", "SoC · Sensor / misc analog",
        "SoC · Analog AP umum"];
    /// <summary>
    /// Card group titles, one for each SocDomains entry at the same index.
    /// </summary>
    private static readonly string[] DomainLabels = ["CPU", "GPU", "CORE / LOGIC", "SRAM", "NPU / DSP", "MODEM",
        "RF BASEBAND", "LPDDR / EBI", "STORAGE", "IO", "USB", "PCIe", "SIM", "eFUSE",
        "DISPLAY", "CAMERA", "AUDIO", "WIFI / BT / GNSS", "CLOCK / PLL", "SENSOR", "ANALOG"
    ];
    /// <summary>
    /// The same domains as SocDomains, listed in matching priority. When a SoC net sits in two
    /// slots, the earlier entry here wins; for example, a net in both the GPU and CPU Core slots
    /// lands in CPU.
    /// </summary>
    private static readonly string[] DomainMatchOrder = [
        "SoC · CPU Core", "SoC · SRAM / Memory cell", "SoC · GPU", "SoC · NPU / DSP",
        "SoC · Modem", "SoC · LPDDR / EBI", "SoC · Storage UFS/eMMC/SD", "SoC · SIM / UIM",
        "SoC · USB", "SoC · PCIe", "SoC · eFuse / QFPROM", "SoC · Display / DSI",
        "SoC · Camera / CSI", "SoC · Audio", "SoC · WiFi / BT / GNSS", "SoC · RF Baseband",
        "SoC · Logic domain CX/MX/CORE", "SoC · Clock / XO / PLL / RTC", "SoC · Sensor / misc analog",
        "SoC · IO / PX domain", "SoC · Analog AP umum"];
    /// <summary>
    /// Only DATA rows with one of these functions form bus groups, and that function also becomes
    /// the bus kind.
    /// </summary>
    private static readonly string[] BusFunctions = ["Memory bus", "Control bus", "USB", "PCIe"];
    /// <summary>
    /// Columns run left to right. Role is the kind key from BoardIndex, with "regulator" refs
    /// placed under "pmic", and Width is the card width. A column with no refs is skipped entirely:
    /// it takes neither space nor a column index.
    /// </summary>
    private static readonly (string Role, string Title, float Width)[] Columns =
    [
        ("sumber", "SUMBER", 210), ("proteksi", "OVP & IC USB", 250),
            ("charging", "CHARGING", 290), ("pmic", "PMIC & REGULATOR", 330),
            ("soc", "SoC", 360), ("memori", "MEMORI", 300)
    ];

    public static string BuildSvg(BerkasPmic.BoardDocument doc)
    {
        // Anything that is not a lapis board with a SoC is drawn by the generic renderer on the
        // SoC tab.
        if (!IsLapisWithSoc(doc))
        {
            return PmicRenderer.RenderBoard(doc, "soc");
        }

        // One index serves all three passes; BuildDiagram reads it without changing it.
        var board = new BoardIndex(doc);
        // Layout runs three times. The first pass has no hints and yields SisiTerpakai, which the
        // second pass takes as SideHints. The second pass's column heights become
        // ColumnHeightHints for the third pass. Only the third pass's diagram and summary are
        // kept.
        var sides = BuildDiagram(doc, board, null, null, out _).SisiTerpakai;
        var heights = BuildDiagram(doc, board, null, sides, out _).GetColumnHeights();
        var diagram = BuildDiagram(doc, board, heights, sides, out var summary);
        return PmicRenderer.BuildPage(summary, diagram.RenderSvg(new[]
        {
            ColorSupply, ColorCharging, ColorControl, ColorBus, ColorClock, ColorMemoryBus
        }));
    }

    /// <summary>
    /// A null tab counts as the SoC tab, so rows and ICs with no Tab are kept.
    /// </summary>
    private static bool IsSocTab(string tab) => tab == null || tab == "soc";

    /// <summary>
    /// side becomes SideWeight. In this file's callers it is -1 for input pins, 1 for outputs, and
    /// 0 for control, bus and note pins.
    /// </summary>
    private static BoardDiagram.NetPin MakePin(string net, string label, string subtitle, string note, int side, bool dimmed = false)
        => new BoardDiagram.NetPin
        {
            NetName = net,
            Label = label,
            Subtitle = subtitle,
            Note = note,
            SideWeight = side,
            IsDimmed = dimmed
        };

    private static BoardDiagram.ComponentGroup MakeGroup(string title, IEnumerable<BoardDiagram.NetPin> pins, bool dashed = false)
    {
        var group = new BoardDiagram.ComponentGroup { Title = title, IsDashed = dashed };
        group.Pins.AddRange(pins);
        return group;
    }

    /// <summary>
    /// Joins the first two items and adds an ellipsis when more follow: [A,B,C] gives "A, B…", and
    /// an empty list gives "".
    /// </summary>
    private static string ShortList(List<string> items)
        => string.Join(", ", items.Take(2)) + (items.Count > 2 ? "…" : "");

    /// <summary>
    /// Invariant culture keeps the decimal point a dot regardless of device locale, so 87.5 stays
    /// "87.5".
    /// </summary>
    private static string FormatInvariant(double value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds one complete layout from the index. columnHeights and sides are hints from earlier
    /// passes and may be null. summary receives the page header line with card and wire counts.
    /// </summary>
    private static BoardDiagram BuildDiagram(BerkasPmic.BoardDocument doc, BoardIndex board, float[] columnHeights,
                                             Dictionary<string, (int, int)> sides, out string summary)
    {
        var diagram = new BoardDiagram { ColumnHeightHints = columnHeights, SideHints = sides, ShowPinLabels = true };
        // x is the left edge of the next column. column counts only columns that actually received
        // cards, and sheetOrder records that index per box id for AddConnection.
        var x = 160f;
        var column = 0;
        var sheetOrder = new Dictionary<string, int>(StringComparer.Ordinal);
        var byRole = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Groups refs by column role, keeping KindOrder order; regulators join the pmic column.
        foreach (var reference in board.KindOrder)
        {
            var roleOfRef = board.KindByRef[reference] == "regulator" ? "pmic" : board.KindByRef[reference];
            if (!byRole.TryGetValue(roleOfRef, out var roleRefs)) { byRole[roleOfRef] = roleRefs = []; }
            roleRefs.Add(reference);
        }

        // Ranks each SoC chip group by its position in ChipGroups. Regulators and SoC output
        // groups are then ordered the same way the SoC card lists its domains.
        var icOrder = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var i = 0; i < board.ChipGroups.Count; i++)
        {
            icOrder[board.ChipGroups[i].Name] = i;
        }

        // Orders the pmic column by SortKeyOf, where false sorts before true. Non-regulators come
        // first, a Main PMIC before other PMICs, then regulators by the earliest SoC group they
        // feed, and ref names break ties. Example keys: main PMIC (false,false,0), companion
        // (false,true,0), regulator feeding group 1 (true,true,1).
        if (byRole.TryGetValue("pmic", out var pmics))
        {
            // Keys are computed once per ref, so the comparer does not rescan the rails on every
            // compare.
            var sortKeys = pmics.ToDictionary(r => r, r => SortKeyOf(r), StringComparer.Ordinal);
            pmics.Sort((left, right) =>
            {
                var leftKey = sortKeys[left];
                var rightKey = sortKeys[right];
                var result = leftKey.Item1.CompareTo(rightKey.Item1);
                if (result == 0) { result = leftKey.Item2.CompareTo(rightKey.Item2); }
                if (result == 0) { result = leftKey.Item3.CompareTo(rightKey.Item3); }
                return result == 0 ? string.CompareOrdinal(left, right) : result;
            });
        }

        // Indexes net groups by each member IC so AddIcCard can list that IC's control and clock
        // pins. An IC with several pins in one group gets one entry per pin.
        var controlByIc = new Dictionary<string, List<(string, NetGroup)>>(StringComparer.Ordinal);
        foreach (var group in board.NetGroups)
        {
            foreach (var (pinIc, pinNet) in group.Pins)
            {
                if (!controlByIc.TryGetValue(pinIc, out var controlList)) { controlByIc[pinIc] = controlList = []; }
                controlList.Add((pinNet, group));
            }
        }

        // Keyed by IC ref, because BusGroup's NetA and NetB hold refs. Each bus is entered from
        // both ends with the far IC as peer. If that IC already has a bus with the same kind and
        // net list, the existing entry just gains another peer, so one pin covers that bus to
        // several ICs.
        var busGroupsByNet = new Dictionary<string, List<(BusGroup, List<string>)>>(StringComparer.Ordinal);
        foreach (var bus in board.BusGroups)
        {
            foreach (var (ic, peer) in new[] { (bus.NetA, bus.NetB), (bus.NetB, bus.NetA) })
            {
                if (!busGroupsByNet.TryGetValue(ic, out var busList)) { busGroupsByNet[ic] = busList = []; }
                var index = busList.FindIndex(e => e.Item1.Kind == bus.Kind && e.Item1.Nets.SequenceEqual(bus.Nets));
                if (index >= 0)
                {
                    busList[index].Item2.Add(peer);
                }
                else
                {
                    busList.Add((bus, new List<string> { peer }));
                }
            }
        }

        // Picks one net name per bus entry of an IC to serve as the card pin. It prefers a net not
        // already picked for that IC, so pins stay distinct: buses [A,B] and [A,C] get A and C. If
        // every net is taken, the bus's first net is reused.
        var busNetsByNet = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var entry in busGroupsByNet)
        {
            var seenNets = new HashSet<string>(StringComparer.Ordinal);
            var picked = new List<string>();
            foreach (var (bus, _) in entry.Value)
            {
                var chosen = bus.Nets.FirstOrDefault(n => !seenNets.Contains(n)) ?? bus.Nets[0];
                seenNets.Add(chosen);
                picked.Add(chosen);
            }
            busNetsByNet[entry.Key] = picked;
        }

        // Refs in the memori column. They are used to colour memory buses and to route PMIC
        // outputs into the MEMORI group.
        var memoryIcs = new HashSet<string>(byRole.TryGetValue("memori", out var memori) ? memori : new List<string>(),
            StringComparer.Ordinal);
        // Every ref that received a kind. Outputs that feed none of these refs are left off the
        // cards.
        var knownIcs = new HashSet<string>(board.KindByRef.Keys, StringComparer.Ordinal);
        foreach (var (role, title, width) in Columns)
        {
            if (!byRole.TryGetValue(role, out var refs) || refs.Count == 0) { continue; }
            diagram.AddTitle(x, 102f, Bahasa.Translate(title));
            var y = 120f + (role == "soc" ? 150 : 0);
            foreach (var reference in refs)
            {
                BoardDiagram.ComponentBox box;
                // An external object gets an external card when it is a source or when no IC
                // shares its ref. An OVP that is also listed as an IC therefore gets an IC card.
                if (board.LuarByRef.TryGetValue(reference, out var luar)
                    && (role == "sumber" || !board.IcByRef.ContainsKey(reference)))
                {
                    box = AddExternalCard(diagram, reference, luar.Item1, luar.Item2, x, y, width);
                }
                else
                {
                    box = AddIcCard(diagram, board, reference, role, x, y, width, icOrder, controlByIc, busGroupsByNet,
                        busNetsByNet, memoryIcs, knownIcs, doc);
                }
                // Records the column of each box; AddConnection drops wires whose ends are
                // unplaced or in the same column.
                sheetOrder[box.Id] = column;
                y += box.Height + 26f;
            }
            x += width + diagram.GetColumnHeight(column);
            column++;
        }

        // Rail wires. Each pin whose net is a rail, or a segment resolving to one, is tied to a
        // pin on the rail's Dari card. That pin carries the same net or a net resolving to the
        // same rail.
        foreach (var entry in diagram.BoxesByName.ToList())
        {
            // Drops the two-character card prefix, such as "p:", to get back the ref.
            var owner = entry.Key.Substring(2);
            foreach (var net in entry.Value.PinRects.Keys.ToList())
            {
                var source = board.RailSourceOf(net);
                // Skips nets with no rail source and rails the card drives itself.
                if (string.IsNullOrEmpty(source) || source == owner) { continue; }
                var sourceBox = diagram.FindBox(source, null);
                if (sourceBox == null) { continue; }
                var sourcePin = sourceBox.PinRects.ContainsKey(net) ? net
                    : sourceBox.PinRects.Keys.FirstOrDefault(k => board.ResolveNet(k) == board.ResolveNet(net));
                if (sourcePin == null) { continue; }
                // Rails coming from sumber, proteksi or charging refs are drawn in the charging
                // colour; all others use the supply colour.
                var color = board.KindByRef.TryGetValue(source, out var kind)
                    && (kind == "sumber" || kind == "proteksi" || kind == "charging") ? ColorCharging : ColorSupply;
                AddConnection(sourceBox, sourcePin, entry.Value, net, color, net, 1, false, null);
            }
        }

        // External wiring. Each pin of an external card is tied to every other card, except the
        // SoC card, that has the same net or one resolving to the same rail. Battery wires get
        // weight 2. The skip conditions mirror the card choice in the column loop, so only refs
        // drawn as external cards are visited.
        foreach (var reference in board.KindOrder)
        {
            if (!board.LuarByRef.ContainsKey(reference)) { continue; }
            if (board.KindByRef[reference] != "sumber" && board.IcByRef.ContainsKey(reference)) { continue; }
            var luarBox = diagram.FindBox(reference, null);
            if (luarBox == null) { continue; }
            foreach (var net in luarBox.PinRects.Keys.ToList())
            {
                foreach (var other in diagram.BoxesByName.ToList())
                {
                    if (ReferenceEquals(other.Value, luarBox) || other.Key.Substring(2) == board.SocNet) { continue; }
                    var target = other.Value.PinRects.ContainsKey(net) ? net
                        : other.Value.PinRects.Keys.FirstOrDefault(k => board.ResolveNet(k) == board.ResolveNet(net));
                    if (target != null)
                    {
                        AddConnection(luarBox, net, other.Value, target, ColorCharging, net,
                            board.LuarByRef[reference].Item1 == "baterai" ? 2 : 1, false, null);
                    }
                }
            }
        }

        // Control and clock wires form a star from one anchor pin: the driving IC's pin when the
        // group has an owner, otherwise the first pin. Pins on the anchor's own IC are not wired.
        // Shared (clock) groups use the clock colour, and ownerless groups get weight 2.
        foreach (var group in board.NetGroups)
        {
            var anchor = group.Pins.FirstOrDefault(p => p.Ic == group.Owner);
            // With no owner pin, FirstOrDefault returns the default tuple, whose Ic is null. Pins
            // always holds rows from at least two ICs, so Pins[0] exists.
            if (anchor.Ic == null) { anchor = group.Pins[0]; }
            foreach (var (pinIc, pinNet) in group.Pins)
            {
                if (pinIc == anchor.Ic) { continue; }
                AddConnection(diagram.FindBox(anchor.Ic, null), anchor.Net, diagram.FindBox(pinIc, null), pinNet,
                    group.IsShared ? ColorClock : ColorControl, anchor.Net, group.Owner != null ? 1 : 2, false, null);
            }
        }

        // Bus wires are drawn heavy with weight 2 between the per-IC pins chosen in busNetsByNet.
        // The caption holds the kind and net count, for example "Memory bus · 12". A memory IC at
        // either end switches the wire to the memory bus colour.
        foreach (var bus in board.BusGroups)
        {
            var netA = ResolveBusNet(bus.NetA, bus);
            var netB = ResolveBusNet(bus.NetB, bus);
            var color = memoryIcs.Contains(bus.NetA) || memoryIcs.Contains(bus.NetB) ? ColorMemoryBus : ColorBus;
            AddConnection(diagram.FindBox(bus.NetA, null), netA, diagram.FindBox(bus.NetB, null), netB, color, netA,
                2, true, bus.Kind + " · " + bus.Nets.Count);
        }

        // Header identity is the map code, or else the SoC part number, joined by " + " with the
        // first Main PMIC part found in KindOrder. It is "-" when both are missing.
        var chipset = doc.Chipset;
        var mainPmic = board.KindOrder.Where(r => IsMainPmicWithPart(r)).Select(r => PartOf(r)).FirstOrDefault();
        var code = doc.Peta?.Kode;
        if (string.IsNullOrEmpty(code) && board.SocNet != null && board.IcByRef.TryGetValue(board.SocNet, out var socChip))
        {
            code = socChip.Part;
        }
        var identity = string.Join(" + ", new[] { code, mainPmic }.Where(s => !string.IsNullOrEmpty(s)));
        if (identity.Length == 0) { identity = "-"; }
        PmicRenderer.AppendText(diagram.LabelBuffer, 160f, 44f,
            Bahasa.Translate("PETA KELUARGA") + " · " + (string.IsNullOrEmpty(chipset?.Vendor) ? "-" : chipset.Vendor) + " · " + identity,
            "var(--jdl)", 22f, "700", "start", 1.2f, false);

        // Fact line: chipset name, template source with its percentage (or "tanpa cetakan"), and
        // the quality percentage when present.
        var facts = new List<string>();
        if (!string.IsNullOrEmpty(chipset?.Nama)) { facts.Add(chipset.Nama); }
        var template = doc.Cetakan;
        if (template == null)
        {
            facts.Add(Bahasa.Translate("tanpa cetakan"));
        }
        else
        {
            facts.Add(Bahasa.Translate("cetakan ") + (string.IsNullOrEmpty(template.Sumber) ? "-" : template.Sumber)
                + (template.Persen.HasValue ? " " + FormatInvariant(template.Persen.Value) + "%" : ""));
        }
        if (doc.Mutu != null && doc.Mutu.Persen.HasValue)
        {
            facts.Add(Bahasa.Translate("mutu ") + FormatInvariant(doc.Mutu.Persen.Value) + "%");
        }
        PmicRenderer.AppendText(diagram.LabelBuffer, 160f, 68f, string.Join("   ·   ", facts), "var(--sub)", 12f, "700", "start", 0.4f, false);

        // Lists at most eight SoC-tab ICs that received no card; with 11 such ICs, eight names are
        // followed by " +3".
        if (board.UnassignedIcs.Count > 0)
        {
            PmicRenderer.AppendText(diagram.LabelBuffer, 160f, 88f,
                Bahasa.Translate("IC lain di tab ini (tanpa kartu): ") + string.Join(", ", board.UnassignedIcs.Take(8))
                + (board.UnassignedIcs.Count <= 8 ? "" : " +" + (board.UnassignedIcs.Count - 8)),
                "var(--sub)", 10f, "600", "start", 0f, false);
        }

        // Legend order matches the colour array BuildSvg passes to RenderSvg. The two bus entries
        // (i >= 4) draw a thicker sample line, matching the heavy bus wires.
        var legend = new (string Color, string Label)[]
        {
            (ColorSupply, "catu daya"), (ColorCharging, "jalur charging"), (ColorControl, "kendali"),
            (ColorClock, "clock"), (ColorBus, "bus"), (ColorMemoryBus, "bus memori")
        };
        for (var i = 0; i < legend.Length; i++)
        {
            var legendX = 1340f + i * 150;
            var thick = i >= 4;
            diagram.LabelBuffer.Append("<path d=\"M").Append(PmicRenderer.FormatNumber(legendX)).Append(" 40 L")
                .Append(PmicRenderer.FormatNumber(legendX + 26f)).Append(" 40\" stroke=\"").Append(legend[i].Color)
                .Append("\" stroke-width=\"").Append(thick ? "5" : "2").Append("\" opacity=\".85\" pointer-events=\"none\"/>");
            PmicRenderer.AppendText(diagram.LabelBuffer, legendX + 32f, 44f, Bahasa.Translate(legend[i].Label), "var(--sub)", 11f, "700", "start", 0f, false);
        }

        // Summary counts the boxes in BoxesByName and the diagram's JumlahKabel.
        summary = doc.Tipe + " · " + identity + " · " + diagram.BoxesByName.Count + " " + Bahasa.Translate("kartu")
            + " · " + diagram.JumlahKabel + " " + Bahasa.Translate("kabel");
        return diagram;

        // Unknown or null group names rank 99, after every real group.
        int IcSortRank(string name)
            => name != null && icOrder.TryGetValue(name, out var rank) ? rank : 99;

        // Returns the lowest group rank among the rails this ref drives, taken from each rail
        // net's group, or 99 when it drives none. A regulator whose rails land in groups 4 and 2
        // ranks 2.
        int RailSortRank(string reference)
        {
            var best = 99;
            foreach (var rail in doc.Rail ?? [])
            {
                if (rail != null && rail.Dari == reference && rail.Net != null)
                {
                    best = Math.Min(best, IcSortRank(board.GroupByRef.TryGetValue(rail.Net, out var groupName) ? groupName : null));
                }
            }
            return best;
        }

        (bool, bool, int) SortKeyOf(string reference)
            => (board.KindByRef[reference] == "regulator",
                !IsClass(board.IcByRef[reference], "Main PMIC"),
                board.KindByRef[reference] == "regulator" ? RailSortRank(reference) : 0);

        // Finds this bus's pin net on one IC. The bus's position in that IC's busGroupsByNet list
        // indexes the parallel busNetsByNet list. Null when the bus is absent, which makes
        // AddConnection skip the wire.
        string ResolveBusNet(string ic, BusGroup bus)
        {
            if (!busGroupsByNet.TryGetValue(ic, out var groupsOfIc)) { return null; }
            var position = groupsOfIc.FindIndex(e => e.Item1.Kind == bus.Kind && e.Item1.Nets.SequenceEqual(bus.Nets));
            if (position < 0) { return null; }
            return busNetsByNet[ic][position];
        }

        // Every wire passes this gate. It drops wires with a missing box, the same box at both
        // ends, a pin not on its card, a box without a column, or both ends in one column.
        void AddConnection(BoardDiagram.ComponentBox start, string startPin, BoardDiagram.ComponentBox end, string endPin,
                           string lineColor, string label, int weight = 1, bool heavy = false, string caption = null)
        {
            if (start == null || end == null || ReferenceEquals(start, end)) { return; }
            if (startPin == null || endPin == null || !start.PinRects.ContainsKey(startPin) || !end.PinRects.ContainsKey(endPin)) { return; }
            if (!sheetOrder.TryGetValue(start.Id, out var startColumn) || !sheetOrder.TryGetValue(end.Id, out var endColumn)
                || startColumn == endColumn) { return; }
            // Wires always run from the left column to the right. The ends and pins are swapped,
            // weights 1 and -1 trade places, and other weights stay unchanged.
            if (startColumn > endColumn)
            {
                (start, end) = (end, start);
                (startPin, endPin) = (endPin, startPin);
                weight = weight == 1 ? -1 : weight == -1 ? 1 : weight;
            }
            diagram.AddWire(start, start.GetPinCenterY(startPin), end, end.GetPinCenterY(endPin), lineColor, label, "", true,
                null, heavy, weight, caption, startPin, endPin, null);
        }

        // Only a Main PMIC with a non-empty part contributes to the identity line.
        bool IsMainPmicWithPart(string reference)
            => board.IcByRef.TryGetValue(reference, out var chip) && IsClass(chip, "Main PMIC") && !string.IsNullOrEmpty(chip.Part);

        string PartOf(string reference) => board.IcByRef[reference].Part;
    }

    /// <summary>
    /// Lookup tables built once from the document in the constructor. Call order there matters:
    /// kinds need the IC and external maps, chip groups need SocNet, and net and bus groups use
    /// only ICs that received a kind.
    /// </summary>
    private sealed class BoardIndex
    {
        public readonly BerkasPmic.BoardDocument Source;
        /// <summary>
        /// IC entries by ref; for a repeated ref, the last entry wins.
        /// </summary>
        public readonly Dictionary<string, BerkasPmic.ChipEntry> IcByRef = new(StringComparer.Ordinal);
        /// <summary>
        /// Rails by net name, keeping the first rail. NetToRail maps each segment name in Ruas to
        /// its rail's net, keeping the first mapping.
        /// </summary>
        public readonly Dictionary<string, BerkasPmic.Rail> RailByNet = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> NetToRail = new(StringComparer.Ordinal);
        /// <summary>
        /// SoC-tab rows per IC. IcOrder keeps the order in which each IC first appears among the
        /// rows.
        /// </summary>
        public readonly Dictionary<string, List<BerkasPmic.Baris>> BarisByIc
            = new(StringComparer.Ordinal);
        public readonly List<string> IcOrder = [];
        /// <summary>
        /// External objects by ref with their kind usb, baterai or ovp. The first ref wins in that
        /// order, and LuarOrder keeps insertion order.
        /// </summary>
        public readonly Dictionary<string, (string, BerkasPmic.Luar)> LuarByRef = new(StringComparer.Ordinal);
        public readonly List<string> LuarOrder = [];
        /// <summary>
        /// Column kind of each placed ref. KindOrder is the placement order BuildDiagram follows
        /// within each column.
        /// </summary>
        public readonly Dictionary<string, string> KindByRef = new(StringComparer.Ordinal);
        public readonly List<string> KindOrder = [];
        public readonly List<string> UnassignedIcs = [];
        /// <summary>
        /// Ref of the first SoC in KindOrder, or null.
        /// </summary>
        public string SocNet;
        /// <summary>
        /// SoC power groups in card order. GroupByRef maps each SoC net, and the rail it resolves
        /// to, to its group name.
        /// </summary>
        public readonly List<ChipGroup> ChipGroups = [];
        public readonly Dictionary<string, string> GroupByRef = new(StringComparer.Ordinal);
        public readonly List<NetGroup> NetGroups = [];
        public readonly List<BusGroup> BusGroups = [];
        public BoardIndex(BerkasPmic.BoardDocument doc)
        {
            Source = doc;
            foreach (var ic in doc.Ic)
            {
                if (!string.IsNullOrEmpty(ic?.Ref)) { IcByRef[ic.Ref] = ic; }
            }

            // Rail: hubungan antar IC yang disebutkan penulis, berarah, dengan "lewat ruas mana"-nya.
            foreach (var rail in doc.Rail ?? [])
            {
                if (string.IsNullOrEmpty(rail?.Net)) { continue; }
                if (!RailByNet.ContainsKey(rail.Net)) { RailByNet[rail.Net] = rail; }
                foreach (var segment in rail.Ruas ?? [])
                {
                    if (!string.IsNullOrEmpty(segment) && !NetToRail.ContainsKey(segment)) { NetToRail[segment] = rail.Net; }
                }
            }

            foreach (var row in doc.Baris ?? [])
            {
                // Rows need an IC and a net name and must be on the SoC tab; other rows are
                // ignored throughout.
                if (string.IsNullOrEmpty(row?.Ic) || string.IsNullOrEmpty(row.Netname) || !IsSocTab(row.Tab)) { continue; }
                if (!BarisByIc.TryGetValue(row.Ic, out var rows)) { BarisByIc[row.Ic] = rows = []; IcOrder.Add(row.Ic); }
                rows.Add(row);
            }

            // Luar: objek di luar dokumen.
            AddLuar("usb", doc.Luar?.Usb);
            AddLuar("baterai", doc.Luar?.Baterai);
            AddLuar("ovp", doc.Luar?.Ovp);

            // AssignKinds sets SocNet, which BuildChipGroups reads, so these calls must stay in
            // this order.
            AssignKinds();
            BuildChipGroups();
            // Also indexes each SoC net's group under the rail the net resolves to, without
            // overwriting existing entries. A PMIC output named after the rail then finds the same
            // group as the SoC's segment name. ToList lets the loop add to the dictionary it
            // walks.
            foreach (var entry in GroupByRef.ToList())
            {
                if (ResolveNet(entry.Key) is { } resolved && !GroupByRef.ContainsKey(resolved))
                {
                    GroupByRef[resolved] = entry.Value;
                }
            }
            BuildNetGroups();
            BuildBusGroups();
        }
        /// <summary>
        /// Empty and repeated refs are dropped, so a ref first seen under an earlier kind keeps
        /// that kind.
        /// </summary>
        void AddLuar(string kind, List<BerkasPmic.Luar> items)
        {
            if (items == null) { return; }
            foreach (var item in items)
            {
                if (string.IsNullOrEmpty(item?.Ref) || LuarByRef.ContainsKey(item.Ref)) { continue; }
                LuarByRef[item.Ref] = (kind, item); LuarOrder.Add(item.Ref);
            }
        }
        /// <summary>
        /// Never returns null: an IC without rows gives an empty list.
        /// </summary>
        public List<BerkasPmic.Baris> BarisOf(string ic)
            => ic != null && BarisByIc.TryGetValue(ic, out var rows) ? rows : [];
        /// <summary>
        /// Kinds are assigned in four passes that fix KindOrder: usb and baterai objects as sumber,
        /// ovp objects without a matching IC as proteksi, SoC-tab ICs by class, then External
        /// Regulators. A regulator counts only if one of its rails feeds a ref known before this
        /// last pass, so a regulator feeding only another regulator stays unassigned.
        /// </summary>
        void AssignKinds()
        {
            foreach (var reference in LuarOrder)
            {
                if (LuarByRef[reference].Item1 != "ovp") { KindByRef[reference] = "sumber"; KindOrder.Add(reference); }
            }

            foreach (var reference in LuarOrder)
            {
                if (LuarByRef[reference].Item1 == "ovp" && !IcByRef.ContainsKey(reference) && !KindByRef.ContainsKey(reference))
                {
                    KindByRef[reference] = "proteksi"; KindOrder.Add(reference);
                }
            }

            foreach (var ic in Source.Ic)
            {
                if (string.IsNullOrEmpty(ic?.Ref) || !IsSocTab(ic.Tab) || KindByRef.ContainsKey(ic.Ref)) { continue; }
                // Maps class to column. ICs of any other class are left for the regulator pass.
                var kind = IsClass(ic, "Source Power / IF PM") ? "charging"
                    : (IsClass(ic, "OVP / Load Switch") || IsClass(ic, "USB / Lightning Controller")) ? "proteksi"
                    : (IsClass(ic, "Main PMIC") || IsClass(ic, "Companion PMIC")) ? "pmic"
                    : IsClass(ic, "SoC") ? "soc"
                    : (IsClass(ic, "Flash") || IsClass(ic, "RAM")) ? "memori"
                    : null;
                if (kind != null) { KindByRef[ic.Ref] = kind; KindOrder.Add(ic.Ref); }
            }

            var known = new HashSet<string>(KindByRef.Keys, StringComparer.Ordinal);
            foreach (var ic in Source.Ic)
            {
                if (string.IsNullOrEmpty(ic?.Ref) || KindByRef.ContainsKey(ic.Ref) || !IsSocTab(ic.Tab)) { continue; }
                if (IsClass(ic, "External Regulator") && (Source.Rail ?? []).Any(rail
                    => rail != null && rail.Dari == ic.Ref && rail.Ke != null && rail.Ke.Any(target => target != null && known.Contains(target))))
                {
                    KindByRef[ic.Ref] = "regulator"; KindOrder.Add(ic.Ref);
                }
                else { UnassignedIcs.Add(ic.Ref); }
            }
            SocNet = KindOrder.FirstOrDefault(reference => KindByRef[reference] == "soc");
        }
        /// <summary>
        /// Follows segment-to-rail mappings up to six hops, stopping at a missing or self mapping;
        /// A→B and B→C give C for A. The hop limit also ends cyclic chains.
        /// </summary>
        public string ResolveNet(string net)
        {
            for (var step = 0; step < 6 && net != null; step++)
            {
                if (!NetToRail.TryGetValue(net, out var next) || next == net) { break; }
                net = next;
            }
            return net;
        }
        /// <summary>
        /// Finds the rail of a net directly, or else of the net it resolves to; null for a null or
        /// unknown net.
        /// </summary>
        BerkasPmic.Rail FindRail(string net)
            => net == null ? null
                : RailByNet.TryGetValue(net, out var rail) ? rail
                : (ResolveNet(net) is { } resolved && RailByNet.TryGetValue(resolved, out rail)) ? rail : null;
        public string RailSourceOf(string net) => FindRail(net)?.Dari;
        /// <summary>
        /// Returns the distinct non-null Ke targets of the net's rail as a fresh set, empty when
        /// there is no rail, so callers may change it.
        /// </summary>
        public HashSet<string> RailTargets(string net)
        {
            var targets = new HashSet<string>(StringComparer.Ordinal);
            if (FindRail(net)?.Ke is { } list) { foreach (var target in list) { if (target != null) { targets.Add(target); } } }
            return targets;
        }
        /// <summary>
        /// Sorts the SoC's power inputs into template domains. The inputs are POWER rows going in,
        /// excluding sense and reference pins, with each net taken once in row order.
        /// </summary>
        void BuildChipGroups()
        {
            var socNets = new List<string>();
            foreach (var row in BarisOf(SocNet))
            {
                if (row.Bagian == "POWER" && row.Arah == "in" && row.Fungsi != "Feedback & sense"
                    && row.Fungsi != "Reference" && !socNets.Contains(row.Netname))
                {
                    socNets.Add(row.Netname);
                }
            }

            // Only slots whose Ranah is a known domain count; a later slot for the same domain
            // replaces an earlier one.
            var slots = new Dictionary<string, BerkasPmic.CetakanSlot>(StringComparer.Ordinal);
            foreach (var slot in Source.Cetakan?.Slot ?? [])
            {
                if (slot?.Ranah != null && Array.IndexOf(SocDomains, slot.Ranah) >= 0)
                {
                    slots[slot.Ranah] = slot;
                }
            }

            // Without domain slots, all SoC inputs go into a single group.
            if (slots.Count == 0)
            {
                ChipGroups.Add(new ChipGroup { Name = SocPower, Members = socNets });
                foreach (var net in socNets)
                {
                    GroupByRef[net] = SocPower;
                }
                return;
            }

            var buckets = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var net in socNets)
            {
                // Matches are domains, in match priority, whose slot is not bersama and lists the
                // net. No match sends the net to LAIN-LAIN, three or more to RAIL BERSAMA, and one
                // or two to the first match.
                var matches = DomainMatchOrder.Where(domain => slots.TryGetValue(domain, out var slot)
                    && slot.Status != "bersama" && slot.Isi != null && slot.Isi.Contains(net)).ToList();
                var key = matches.Count == 0 ? Other
                    : matches.Count >= 3 ? SharedRail : matches[0];
                if (!buckets.TryGetValue(key, out var members)) { buckets[key] = members = []; }
                members.Add(net);
            }
            // Emits groups in SocDomains order. A domain with nets becomes a member group. An
            // empty slot marked kosong becomes a note with up to two reference examples
            // (ContohAcuan, else SumberAcuan, else "-"). Any other slot becomes a note of up to
            // three SoC nets it lists, or nothing if it lists none.
            for (var i = 0; i < SocDomains.Length; i++)
            {
                slots.TryGetValue(SocDomains[i], out var slot); buckets.TryGetValue(SocDomains[i], out var members);
                if (members != null && members.Count > 0)
                {
                    ChipGroups.Add(new ChipGroup { Name = DomainLabels[i], Members = members });
                    foreach (var member in members)
                    {
                        GroupByRef[member] = DomainLabels[i];
                    }
                }
                else if (slot != null && slot.Status == "kosong")
                {
                    var examples = (slot.ContohAcuan ?? []).Take(2).ToList();
                    if (examples.Count == 0)
                    {
                        examples = (slot.SumberAcuan ?? []).Take(2).ToList();
                    }
                    var text = string.Join(", ", examples.Where(e => !string.IsNullOrEmpty(e)));
                    ChipGroups.Add(new ChipGroup
                    {
                        Name = DomainLabels[i],
                        IsNote = true,
                        Note = Bahasa.Translate("kosong · acuan ") + (text.Length > 0 ? text : "-")
                    });
                }
                else if (slot != null)
                {
                    var shared = (slot.Isi ?? []).Where(socNets.Contains).Take(3).ToList();
                    if (shared.Count > 0) { ChipGroups.Add(new ChipGroup { Name = DomainLabels[i], IsNote = true, Note = Bahasa.Translate("bersama: ") + string.Join(", ", shared) }); }
                }
            }
            // The shared and unmatched buckets always come last, after all domains.
            foreach (var key in new[] { SharedRail, Other })
            {
                if (buckets.TryGetValue(key, out var members) && members.Count > 0)
                {
                    ChipGroups.Add(new ChipGroup { Name = key, Members = members });
                    foreach (var member in members) { GroupByRef[member] = key; }
                }
            }
        }

        /// <summary>
        /// Collects ENABLE &amp; CONTROL and CLOCK rows of ICs that have a kind, grouped by net,
        /// into the groups that become control and clock wires.
        /// </summary>
        void BuildNetGroups()
        {
            // Template control meanings by item name; the first meaning listed for an item wins.
            var settings = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var control in Source.Cetakan?.Kendali ?? [])
            {
                foreach (var item in control?.Isi ?? []) { if (item != null && !settings.ContainsKey(item)) { settings[item] = control.Makna; } }
            }

            var byNet = new Dictionary<string, List<BerkasPmic.Baris>>(StringComparer.Ordinal);
            var linked = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var ic in IcOrder)
            {
                if (!KindByRef.ContainsKey(ic)) { continue; }
                foreach (var row in BarisByIc[ic])
                {
                    if (row.Bagian is "ENABLE & CONTROL" or "CLOCK")
                    {
                        if (!byNet.TryGetValue(row.Netname, out var rows)) { byNet[row.Netname] = rows = []; }
                        rows.Add(row);
                        // A second Seri entry names the net on the far side of a series part. The
                        // two nets are linked both ways so they end up in one group.
                        if (row.Seri is { Count: > 1 } && !string.IsNullOrEmpty(row.Seri[1]))
                        {
                            LinkNets(row.Netname, row.Seri[1]); LinkNets(row.Seri[1], row.Netname);
                        }
                    }
                }
            }

            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Ordinal order keeps group order stable. A group is the net plus its direct partners
            // only; partners of partners are not pulled in.
            foreach (var net in byNet.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList())
            {
                if (seen.Contains(net)) { continue; }
                var members = new SortedSet<string>(StringComparer.Ordinal) { net };
                if (linked.TryGetValue(net, out var partners)) { members.UnionWith(partners); }
                seen.UnionWith(members);
                var rows = new List<BerkasPmic.Baris>();
                foreach (var member in members)
                {
                    if (byNet.TryGetValue(member, out var memberRows)) { rows.AddRange(memberRows); }
                }

                // Nets that touch only one IC need no wire and are dropped.
                if (rows.Select(r => r.Ic).Distinct(StringComparer.Ordinal).Count() < 2) { continue; }
                // Owner is the IC of the first out row, or null when no row drives the group. Role
                // prefers a template meaning, else the first row's Fungsi.
                var driver = rows.FirstOrDefault(r => r.Arah == "out");
                var setting = members.Where(settings.ContainsKey).Select(m => settings[m]).FirstOrDefault();
                var group = new NetGroup
                {
                    Owner = driver?.Ic,
                    Role = string.IsNullOrEmpty(setting) ? rows[0].Fungsi ?? "" : setting,
                    IsShared = rows.Any(r => r.Bagian == "CLOCK")
                };
                // Every row becomes a pin, so one IC can contribute several pins.
                foreach (var row in rows)
                {
                    group.Pins.Add((row.Ic, row.Netname));
                }
                NetGroups.Add(group);
            }

            void LinkNets(string from, string to)
            {
                if (!linked.TryGetValue(from, out var set))
                {
                    linked[from] = set = new HashSet<string>(StringComparer.Ordinal);
                }
                set.Add(to);
            }
        }

        /// <summary>
        /// Builds bus links from DATA rows with bus functions, keeping nets in first-seen order.
        /// </summary>
        void BuildBusGroups()
        {
            var byNet = new Dictionary<string, List<BerkasPmic.Baris>>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var ic in IcOrder)
            {
                if (!KindByRef.ContainsKey(ic)) { continue; }
                foreach (var row in BarisByIc[ic])
                {
                    if (row.Bagian != "DATA" || Array.IndexOf(BusFunctions, row.Fungsi) < 0) { continue; }
                    if (!byNet.TryGetValue(row.Netname, out var rows)) { byNet[row.Netname] = rows = []; order.Add(row.Netname); }
                    rows.Add(row);
                }
            }
            // Links are keyed by (lower ref, higher ref, kind) in ordinal order, so both
            // directions share one entry. The values collect the nets in sorted order.
            var links = new Dictionary<(string, string, string), SortedSet<string>>();
            foreach (var net in order)
            {
                var rows = byNet[net];
                var ics = rows.Select(r => r.Ic)
                    .Distinct(StringComparer.Ordinal).OrderBy(i => i, StringComparer.Ordinal).ToList();
                if (ics.Count < 2) { continue; }
                var kind = rows.Select(r => r.Fungsi)
                    .FirstOrDefault(f => !string.IsNullOrEmpty(f)) ?? "Bus";
                // Links form a star around a hub: the SoC when it is on the net, else the
                // ordinal-first IC. A net on SoC, PMIC and RAM yields SoC–PMIC and SoC–RAM links
                // but no PMIC–RAM link.
                var hub = SocNet != null && ics.Contains(SocNet) ? SocNet : ics[0];
                foreach (var other in ics)
                {
                    if (other == hub) { continue; }
                    var key = string.CompareOrdinal(hub, other) < 0 ? (hub, other, kind) : (other, hub, kind);
                    if (!links.TryGetValue(key, out var nets))
                    {
                        nets = new SortedSet<string>(StringComparer.Ordinal);
                        links[key] = nets;
                    }
                    nets.Add(net);
                }
            }
            // Sorting by both refs and then kind makes bus order, and with it pin order,
            // independent of row order.
            foreach (var entry in links.OrderBy(e => e.Key.Item1, StringComparer.Ordinal).ThenBy(e => e.Key.Item2, StringComparer.Ordinal).ThenBy(e => e.Key.Item3, StringComparer.Ordinal))
            {
                BusGroups.Add(new BusGroup { NetA = entry.Key.Item1, NetB = entry.Key.Item2, Kind = entry.Key.Item3, Nets = [.. entry.Value] });
            }
        }
    }

    /// <summary>
    /// Name is the group title and also a GroupByRef value. Note groups have no members and carry
    /// only Note text.
    /// </summary>
    private sealed class ChipGroup { public string Name; public string Note; public bool IsNote; public List<string> Members = []; }
    /// <summary>
    /// Owner is the driving IC or null, IsShared marks groups with a CLOCK row, and Pins lists (IC
    /// ref, net) for every row.
    /// </summary>
    private sealed class NetGroup { public string Owner; public string Role; public bool IsShared; public List<(string Ic, string Net)> Pins = []; }
    /// <summary>
    /// NetA and NetB hold the two IC refs in ordinal order, not nets; Nets holds the sorted shared
    /// net names.
    /// </summary>
    private sealed class BusGroup { public string NetA; public string NetB; public string Kind; public List<string> Nets; }

    /// <summary>
    /// Builds the card for an external object. Ground pads and pads without a net or role are
    /// skipped. The role text before " (" becomes the subtitle, so "VBUS (input)" gives "VBUS".
    /// </summary>
    static BoardDiagram.ComponentBox AddExternalCard(BoardDiagram diagram, string reference, string kind, BerkasPmic.Luar luar,
                    float x, float y, float width)
    {
        var power = new List<BoardDiagram.NetPin>(); var sense = new List<BoardDiagram.NetPin>();
        foreach (var pad in luar.Pad ?? [])
        {
            var role = pad?.Peran ?? "";
            if (string.IsNullOrEmpty(pad?.Net) || role.Length == 0 || role == "Ground") { continue; }
            var cut = role.IndexOf(" (", StringComparison.Ordinal);
            var shortRole = cut >= 0 ? role.Substring(0, cut) : role;
            // OVP input pads go on the left side and all other pads on the right. Pads that are
            // bidirectional or outputs, or whose role mentions VBUS or Battery +, go under POWER;
            // the rest go under SENSE.
            var side = kind == "ovp" && pad.Arah == "in" ? -1 : 1;
            (pad.Arah == "bidirectional" || pad.Arah == "out" || role.Contains("VBUS") || role.Contains("Battery +") ? power : sense)
                .Add(MakePin(pad.Net, pad.Net, shortRole, role, side));
        }

        var groups = new List<BoardDiagram.ComponentGroup> { MakeGroup("POWER", power), MakeGroup("SENSE", sense) };
        // With no usable pads, the card still gets one dimmed, dashed pin so it is not empty.
        if (power.Count == 0 && sense.Count == 0)
        {
            groups =
            [
                MakeGroup("POWER", [MakePin(null, Bahasa.Translate("pad tidak terurai"), null, null, 0, true)], true)
            ];
        }
        // OVP cards share the "c:" prefix with charging and proteksi IC cards; BuildDiagram strips
        // the prefix again when wiring.
        var prefix = kind == "ovp" ? "c:" : "k:";
        var title = kind == "usb" ? "USB" : kind == "baterai" ? "Battery" : "OVP";
        return diagram.AddComponent(prefix + reference, x, y, width, reference, title, luar.Jenis ?? "", groups, 12, null, null);
    }

    /// <summary>
    /// Builds the card for an IC in any column. Non-SoC cards show POWER inputs under IN and
    /// outputs grouped by where they lead. The SoC card instead shows one group per chip group.
    /// Every card ends with KENDALI &amp; CLOCK and BUS groups, which may be empty.
    /// </summary>
    static BoardDiagram.ComponentBox AddIcCard(BoardDiagram diagram, BoardIndex board, string reference, string role, float x, float y, float width,
                    Dictionary<string, int> icOrder, Dictionary<string, List<(string, NetGroup)>> kendaliIc, Dictionary<string, List<(BusGroup, List<string>)>> busIc, Dictionary<string, List<string>> busNets, HashSet<string> memoryIcs, HashSet<string> knownIcs,
                    BerkasPmic.BoardDocument doc)
    {
        board.IcByRef.TryGetValue(reference, out var ic);
        var rows = board.BarisOf(reference);
        var groups = new List<BoardDiagram.ComponentGroup>();
        var connected = new HashSet<string>(StringComparer.Ordinal);
        var inputs = new List<BoardDiagram.NetPin>();
        var controls = new List<BoardDiagram.NetPin>();
        var buses = new List<BoardDiagram.NetPin>();
        var outputs = new Dictionary<string, List<BoardDiagram.NetPin>>(StringComparer.Ordinal);
        var labelByKey = new Dictionary<string, string>(StringComparer.Ordinal);
        var orderByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            var net = row.Netname;
            // The SoC's power pins come from ChipGroups, not from its rows.
            if (row.Bagian != "POWER" || role == "soc") { continue; }
            if (row.Arah == "in" || row.Arah == "bidirectional")
            {
                // Sense and reference inputs are not supply pins. An input fed by the IC's own
                // rail, or already listed, is skipped. The pin subtitle is the rail source ref.
                if (row.Fungsi is "Feedback & sense" or "Reference") { continue; }
                var source = board.RailSourceOf(net);
                if (source == reference || inputs.Any(p => p.NetName == net)) { continue; }
                inputs.Add(MakePin(net, net, source ?? "", string.IsNullOrEmpty(row.Fungsi) ? "Input" : row.Fungsi, -1));
                connected.Add(net);
            }
            else if (row.Arah == "out")
            {
                var output = net;
                // A switching node with a second Seri entry is shown as that net. If the IC also
                // lists that net in a POWER output row, this row is dropped so the net appears
                // once.
                if (row.Fungsi == "Switching node" && row.Seri is { Count: > 1 } && !string.IsNullOrEmpty(row.Seri[1]))
                {
                    output = row.Seri[1];
                    if (rows.Any(r => r.Netname == output && r.Bagian == "POWER" && r.Arah == "out")) { continue; }
                }
                // Targets exclude the IC itself. The SoC domain is looked up by the output net
                // first, then by the rail it resolves to.
                var targets = board.RailTargets(output);
                targets.Remove(reference);
                var resolved = board.ResolveNet(output);
                var domain = board.GroupByRef.TryGetValue(output, out var direct) ? direct
                    : resolved != null && board.GroupByRef.TryGetValue(resolved, out var viaRail) ? viaRail : null;
                string key;
                string label;
                int order;
                // Outputs feeding the SoC with a known domain are grouped by domain and ranked by
                // chip-group index (90 if unranked), so GPU at index 1 sorts second. Otherwise
                // memory outputs rank 95 and outputs to any other placed IC rank 97. Outputs
                // leading to no known ref are not shown.
                if (board.SocNet != null && targets.Contains(board.SocNet) && domain != null)
                {
                    key = "s|" + domain;
                    label = "→ SoC · " + Bahasa.Translate(domain);
                    order = icOrder.TryGetValue(domain, out var rank) ? rank : 90;
                }
                else if (targets.Overlaps(memoryIcs))
                {
                    key = "m"; label = "→ " + Bahasa.Translate("MEMORI"); order = 95;
                }
                else if (targets.Overlaps(knownIcs)) { key = "l"; label = "→ " + Bahasa.Translate("IC LAIN"); order = 97; }
                else { continue; }
                if (!outputs.TryGetValue(key, out var pins)) { outputs[key] = pins = []; labelByKey[key] = label; orderByKey[key] = order; }
                // One pin per output net. When the row's net was replaced, the note also shows the
                // original net.
                if (!pins.Any(p => p.NetName == output))
                {
                    pins.Add(MakePin(output, output, null, output == net ? label : label + " · " + net, 1));
                }
                connected.Add(net); connected.Add(output);
            }
        }
        // Control pins get a note from this IC's view: "→" plus up to two targets when it drives
        // the group, "←" plus the owner when another IC drives it, and "↔" plus two members when
        // no IC drives it.
        if (kendaliIc.TryGetValue(reference, out var netGroups))
        {
            foreach (var (net, group) in netGroups)
            {
                var others = group.Pins.Select(p => p.Ic).Where(o => o != reference).Distinct(StringComparer.Ordinal)
                    .OrderBy(o => o, StringComparer.Ordinal).ToList();
                var note = group.Owner == reference ? "→ " + ShortList(others)
                    : group.Owner != null ? "← " + group.Owner : "↔ " + string.Join(", ", others.Take(2));
                controls.Add(MakePin(net, net, note, group.Role, 0));
                connected.Add(net);
            }
        }
        // One pin per bus entry, named by busNets at the same index. The label is "Kind · net
        // count" and the subtitle lists the peer ICs.
        if (busIc.TryGetValue(reference, out var busEntries))
        {
            for (var i = 0; i < busEntries.Count; i++)
            {
                var bus = busEntries[i].Item1;
                buses.Add(MakePin(busNets[reference][i], bus.Kind + " · " + bus.Nets.Count,
                    ShortList(busEntries[i].Item2), bus.Kind, 0));
                connected.UnionWith(bus.Nets);
            }
        }

        if (role == "soc")
        {
            foreach (var chipGroup in board.ChipGroups)
            {
                if (chipGroup.Members.Count > 0)
                {
                    // Member pins show their rail source, or "?" when no rail feeds them.
                    groups.Add(MakeGroup(Bahasa.Translate(chipGroup.Name), chipGroup.Members.Select(member => MakePin(member, member,
                        string.IsNullOrEmpty(board.RailSourceOf(member)) ? "?" : board.RailSourceOf(member), Bahasa.Translate(chipGroup.Name), -1))));
                    connected.UnionWith(chipGroup.Members);
                }
                else
                {
                    // A note group shows one dimmed, dashed pin holding the note text.
                    groups.Add(MakeGroup(Bahasa.Translate(chipGroup.Name), [MakePin(null, chipGroup.Note, null, null, 0, true)], true));
                }
            }
        }
        else
        {
            groups.Add(MakeGroup("IN", inputs));
            // Output groups are sorted by rank, then by label.
            foreach (var key in outputs.Keys.OrderBy(k => orderByKey[k]).ThenBy(k => labelByKey[k], StringComparer.Ordinal))
            {
                groups.Add(MakeGroup(labelByKey[key], outputs[key]));
            }
        }
        groups.Add(MakeGroup("KENDALI & CLOCK", controls));
        groups.Add(MakeGroup("BUS", buses));

        string subtitle;
        if (role != "soc")
        {
            // Regulators are labelled as external regulators and other cards show the IC class;
            // the SoC card shows the chipset name when known.
            subtitle = board.KindByRef[reference] == "regulator" ? Bahasa.Translate("Regulator luar") : ic?.Kelas ?? "";
        }
        else
        {
            subtitle = string.IsNullOrEmpty(doc.Chipset?.Nama) ? ic?.Kelas ?? "" : doc.Chipset.Nama;
        }
        // The id prefix depends on kind; BuildDiagram strips these two characters to recover the
        // ref.
        var prefix = board.KindByRef[reference] == "regulator"
            ? "r:" : role is "charging" or "proteksi" ? "c:"
            : role == "memori" ? "b:" : "p:";
        var accent = board.KindByRef[reference] is "soc" or "pmic" ? ColorPmicAccent : null;
        return diagram.AddComponent(prefix + reference, x, y, width, reference, ic?.Part ?? "", subtitle, groups, 60, accent, null);
    }
}
