/*
 * Builds an SVG page that maps a board's UI blocks (connectors) to the interface ICs and the
 * central SoC/PMIC chips that power, control or exchange data with them. RenderDiagram checks the
 * document, then BuildLayout groups UI blocks into connector graphs and turns power inputs,
 * control rows and connector entries into pins and connections. The result is pruned, placed into
 * five columns and routed. DiagramContext carries the shared node, edge and position maps through
 * those steps, and several of them only work if earlier steps have already filled those maps.
 * DrawHeader then writes a title, counts and a legend onto the rendered diagram.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Analysis.Pmic;
using Valrorio.Lite.App;
using static Valrorio.Lite.App.Analysis.BerkasPmic;

namespace PmicDiagram;

internal static partial class UiMapDiagramBuilder
{
    private static bool HasText(string text) => !string.IsNullOrEmpty(text);

    /// <summary>
    /// Each entry gives a title, the block kinds (Jenis values) it gathers and a side. The array
    /// index becomes a connector's Revision, so the order here fixes both sort order and headings.
    /// A kind found in no entry gets index UiGroups.Length, is titled "LAINNYA" and goes to
    /// "kanan".
    /// </summary>
    private static readonly (string Title, string[] Kinds, string Side)[] UiGroups = new (string, string[], string)[]
    {
        ("DISPLAY & TOUCH", ["Display", "Touch"], "kiri"),
        ("CAMERA & FLASH", ["Camera", "Flash"], "kiri"),
        ("AUDIO & HAPTIC", ["Speaker", "Receiver", "Microphone", "Headset", "Vibrator"], "kanan"),
        ("KEYS · SENSOR · FP · SD", ["Keys", "Sensor", "Fingerprint", "SD"], "kanan"),
    };

    /// <summary>
    /// Bagian values whose inbound, bidirectional or direction-less rows are treated as control
    /// links, alongside DATA rows whose Fungsi is "Control bus".
    /// </summary>
    private static readonly string[] ControlSections = ["ENABLE & CONTROL", "CLOCK"];

    /// <summary>
    /// Shortens a few row Fungsi names for control pin labels; the lookup is ordinal, so only exact
    /// matches are shortened.
    /// </summary>
    private static readonly Dictionary<string, string> FunctionLabels = new(StringComparer.Ordinal)
    {
        ["Interrupt & status"] = "Interrupt",
        ["Reset & power sequence"] = "Reset",
        ["Reference clock"] = "Clock",
    };

    /// <summary>
    /// Passed to RenderSvg; these are the same three colors used below for power, control and data
    /// connections and shown in the legend.
    /// </summary>
    private static readonly string[] MarkerColors = ["#FF7A7A", "#FFA8DC", "#8CC6FF"];

    /// <summary>
    /// Filled at the end of BuildLayout and read only by DrawHeader; Title holds the SoC's IC key,
    /// not display text.
    /// </summary>
    private sealed class DiagramSummary
    {
        public string Title;
        public int ConnectorCount;
        public int IcCount;
        public List<string> OtherIcs = new List<string>();
    }

    /// <summary>
    /// Connector graphs use ConnectorWidth, UI interface nodes InterfaceWidth and center chip nodes
    /// CenterWidth; the same values size the layout columns.
    /// </summary>
    private const float ConnectorWidth = 300f, InterfaceWidth = 300f, CenterWidth = 400f;
    /// <summary>
    /// A power net or signal reaching at least this many distinct targets is drawn as one shared
    /// pin fanning out to every target; below it, links are merged per source/target pair instead.
    /// </summary>
    private const int FanOutMin = 3;

    /// <summary>
    /// Returns HTML for either this UI map, another builder's diagram or an error page.
    /// </summary>
    public static string RenderDiagram(BoardDocument document)
    {
        // Documents that are not Lapis PMIC boards are drawn by the general PMIC diagram builder
        // instead.
        if (!BoardLayoutBuilder.IsLapisPmic(document))
        {
            return PmicDiagramBuilder.BuildDiagram(document);
        }
        // Requires at least one non-null UI block outside the "rf" tab, the same filter
        // BuildLayout uses, so the layout always has a connector to work from.
        if (document.Ui == null || !document.Ui.Any(ui => ui != null && ui.Tab != "rf"))
        {
            return PmicRenderer.BuildErrorPage(Bahasa.Translate("Papan ini belum punya uraian antarmuka. Bangun ulang .pmic.json-nya."));
        }
        // BuildLayout fills summary as a side effect, so DrawHeader must run after it; the header
        // is written into the rendered diagram's label buffer before the SVG is produced.
        DiagramSummary summary = new DiagramSummary();
        BoardDiagram diagram = DiagramLayout.RenderLayout(BuildLayout(document, summary));
        DrawHeader(diagram, document, summary);
        // The page title counts rendered boxes and cables, so pruned nodes and dropped connections
        // are not counted.
        return PmicRenderer.BuildPage(document.Tipe + " · UI · " + diagram.BoxesByName.Count + " " + Bahasa.Translate("kartu")
            + " · " + diagram.JumlahKabel + " " + Bahasa.Translate("kabel"), diagram.RenderSvg(MarkerColors));
    }
    
    // ── DATA ──────────────────────────────────────────────────────
    private static string FunctionLabel(string function)
    {
        // A null function is looked up as "" so TryGetValue never gets a null key. Unmapped
        // non-empty names pass through unchanged; null or empty falls back to "Sinyal". For
        // example, "Reference clock" gives "Clock" and "Enable" stays "Enable".
        if (!FunctionLabels.TryGetValue(function ?? "", out var label))
        {
            return HasText(function) ? function : "Sinyal";
        }
        return label;
    }



    // ── MODEL ─────────────────────────────────────────────────────
    private static int GroupIndexOf(BlockUi ui)
    {
        // Returns the first group whose Kinds list holds the block's Jenis. For example, "Touch"
        // gives 0 and "SD" gives 3, while an unlisted kind gives 4 (UiGroups.Length).
        for (int index = 0; index < UiGroups.Length; index++)
        {
            if (Array.IndexOf(UiGroups[index].Kinds, ui.Jenis) >= 0)
            {
                return index;
            }
        }
        return UiGroups.Length;
    }

    /// <summary>
    /// Connector node keys carry a "K:" prefix; this strips it for display and leaves IC refs
    /// untouched.
    /// </summary>
    private static string StripConnectorPrefix(string key) => key.StartsWith("K:", StringComparison.Ordinal) ? key.Substring(2) : key;

    /// <summary>
    /// Builds all nodes and connections in one pass. The steps run in this order: connectors,
    /// origin ICs, power and control rows, sides, edges, signals, control links, pruning,
    /// placement, pin ordering and routing. Each step reads maps the previous steps filled.
    /// </summary>
    private static DiagramLayout BuildLayout(BoardDocument document, DiagramSummary summary)
    {
        DiagramContext context = new DiagramContext();
        context.Layout = new DiagramLayout();
        context.IcByKey = DiagramLayout.IndexIcByRef(document);
        NetResolver resolver = new NetResolver(document);
        Dictionary<string, List<Baris>> rowsByNet = DiagramLayout.GroupRowsByNetname(document);
        // The first indexed IC whose class resolves to "SoC"; if there is none, FirstOrDefault
        // yields a default pair and socKey is null.
        string socKey = context.IcByKey.FirstOrDefault(chipEntry => DiagramLayout.ResolveIcClass(chipEntry.Value) == "SoC").Key;
        // Refs of ICs on the "ui" tab become UiKeys, which decides whether GetOrCreateNode builds
        // an interface node or a center node for a key.
        List<string> uiRefs = document.Ic?.Where(ic => ic != null && ic.Tab == "ui" && HasText(ic.Ref)).Select(ic => ic.Ref).ToList()
            ?? new List<string>();
        context.UiKeys = new HashSet<string>(uiRefs, StringComparer.Ordinal);
        context.Nodes = new Dictionary<string, NetGraph>(StringComparer.Ordinal);
        context.NodeKind = new Dictionary<string, string>(StringComparer.Ordinal);
        context.NodeSide = new Dictionary<string, string>(StringComparer.Ordinal);

        var uiByKey = new Dictionary<string, List<BlockUi>>(StringComparer.Ordinal);
        var uiKeyOrder = new List<string>();
        // Blocks are grouped by UiGroupBuilder.KeyOf, and uiKeyOrder keeps first-seen order so
        // connector order follows the document.
        if (document.Ui != null)
        {
            foreach (BlockUi ui in document.Ui)
            {
                if (ui == null || ui.Tab == "rf")
                {
                    continue;
                }
                string uiKey = UiGroupBuilder.KeyOf(ui);
                if (!uiByKey.ContainsKey(uiKey))
                {
                    uiByKey[uiKey] = new List<BlockUi>();
                    uiKeyOrder.Add(uiKey);
                }
                uiByKey[uiKey].Add(ui);
            }
        }

        context.GroupByKey = new Dictionary<string, UiGroupBuilder>(StringComparer.Ordinal);
        var connectors = new List<(string Key, UiGroupBuilder Group)>();
        foreach (string uiKey in uiKeyOrder)
        {
            // The "K:" prefix keeps connector keys apart from IC refs inside the shared Nodes map.
            string nodeKey = "K:" + uiKey;
            UiGroupBuilder group = new UiGroupBuilder(uiByKey[uiKey]).Build();
            // A connector holding several kinds takes the lowest group index among its blocks. For
            // example, Display plus Speaker gives 0, so the connector is titled "DISPLAY & TOUCH"
            // and sits on "kiri".
            int groupIndex = uiByKey[uiKey].Min(ui => GroupIndexOf(ui));
            group.Revision = groupIndex;
            context.GroupByKey[nodeKey] = group;
            connectors.Add((nodeKey, group));
            // A null placeholder reserves the key; the real graph is set after netOrder is known,
            // and NodeKind and NodeSide are needed by later lookups.
            context.Nodes[nodeKey] = null;
            context.NodeKind[nodeKey] = "kon";
            context.NodeSide[nodeKey] = groupIndex < UiGroups.Length ? UiGroups[groupIndex].Side : "kanan";
        }
        // Creates nodes for every IC that a connector entry names as its origin, skipping the
        // connector's own group key and refs missing from the IC index.
        foreach (var (_, group) in connectors)
        {
            foreach (UiGroupBuilder.DiagramItem item in group.Entries)
            {
                if (HasText(item.Origin) && item.Origin != group.GroupKey && context.IcByKey.ContainsKey(item.Origin))
                {
                    context.GetOrCreateNode(item.Origin);
                }
            }
        }

        // The SoC key comes first, then other non-connector node keys in ordinal order; ToNetGraph
        // receives this list when each connector graph is built.
        List<string> netOrder = new List<string> { socKey };
        netOrder.AddRange(context.Nodes.Keys
            .Where(nodeName => HasText(nodeName) && !nodeName.StartsWith("K:", StringComparison.Ordinal))
            .OrderBy(nodeName => nodeName, StringComparer.Ordinal));
        foreach (var (connectorKey, group) in connectors)
        {
            NetGraph graph = group.ToNetGraph(ConnectorWidth, netOrder);
            // Connector graphs share one fixed color for both Extra and Summary.
            graph.Extra = graph.Summary = "#2FB3C4";
            context.Nodes[connectorKey] = graph;
        }
        // The SoC always gets a center node, even if no connector entry points at it.
        if (HasText(socKey))
        {
            context.GetOrCreateNode(socKey);
        }

        var powerLinks = new List<(string Ic, string Source, string Net)>();
        var controlLinks = new List<(string Ic, string Source, string Function, string Net)>();
        // Only rows belonging to UI ICs with a net name are classified, into power links or
        // control links.
        if (document.Baris != null)
        {
            foreach (Baris row in document.Baris)
            {
                PowerSourceFilter filter = new PowerSourceFilter { Context = context };
                if (row == null || row.Ic == null || !context.UiKeys.Contains(row.Ic) || !HasText(row.Netname))
                {
                    continue;
                }
                filter.IcRef = row.Ic;
                string net = row.Netname;
                // Power inputs, excluding sense and reference pins, are resolved to a supplying IC
                // by NetResolver; a net the IC would supply to itself is skipped.
                if (row.Bagian == "POWER" && row.Arah == "in" && row.Fungsi != "Feedback & sense" && row.Fungsi != "Reference")
                {
                    string source = resolver.FindPowerSource(net);
                    if (HasText(source) && source != filter.IcRef)
                    {
                        powerLinks.Add((filter.IcRef, source, net));
                    }
                }
                else if ((ControlSections.Contains(row.Bagian) && (row.Arah == "in" || row.Arah == "bidirectional" || row.Arah == null))
                    || (row.Bagian == "DATA" && row.Fungsi == "Control bus" && (row.Arah == "in" || row.Arah == "bidirectional")))
                {
                    // Other rows on the same net are collected. The candidates are rows of other
                    // ICs that already exist as center ("pusat") nodes, so control drivers can
                    // only be center chips created earlier.
                    List<Baris> netRows = rowsByNet.TryGetValue(net, out var found) ? found : new List<Baris>();
                    ControlLineFilter outputs = new ControlLineFilter
                    {
                        OutputNodes = netRows.Where(filter.IsLoadOfSource).Select(netRow => netRow.Ic).ToList()
                    };
                    List<string> drivers = netRows.Where(outputs.IsOutputFromNodes).Select(netRow => netRow.Ic).ToList();
                    // A candidate whose own row direction is "out" is preferred; otherwise the
                    // first candidate is used. For example, rows from PMIC1 (bidirectional) and
                    // SoC (out) give SoC as the driver.
                    string driver = drivers.Count > 0 ? drivers[0] : outputs.OutputNodes.Count > 0 ? outputs.OutputNodes[0] : null;
                    if (HasText(driver))
                    {
                        controlLinks.Add((filter.IcRef, driver, FunctionLabel(row.Fungsi), net));
                    }
                }
            }
        }

        // A power load gets a node only if it already exists or if connectors.Any(matcher.UsesNet)
        // holds for the link; otherwise the link is later ignored.
        foreach (var link in powerLinks)
        {
            NetMatcher matcher = new NetMatcher { Net = link };
            if (context.Nodes.ContainsKey(link.Ic) || connectors.Any(matcher.UsesNet))
            {
                context.GetOrCreateNode(link.Ic);
            }
        }
        // Control links always create their load node, so a UI IC with only control inputs still
        // appears.
        foreach (var link in controlLinks)
        {
            context.GetOrCreateNode(link.Ic);
        }
        // Each UI node's side is set by counting, per side, the connector entries that
        // filter.HasNetName matches. Ties go to "kiri" only when the count is above zero. For
        // example, 2 left and 2 right gives "kiri", while 0 and 0 gives "kanan".
        foreach (string uiNode in context.Nodes.Keys.Where(context.IsUiNode).ToList())
        {
            NetNameFilter filter = new NetNameFilter { NetName = uiNode };
            int left = 0;
            int right = 0;
            foreach (var (connectorKey, group) in connectors)
            {
                int count = group.Entries.Count(filter.HasNetName);
                if (context.NodeSide[connectorKey] == "kiri")
                {
                    left += count;
                }
                else
                {
                    right += count;
                }
            }
            context.NodeSide[filter.NetName] = left >= right && left > 0 ? "kiri" : "kanan";
        }

        // EdgeTargets maps (source, net) to its distinct (target, target pin) pairs, and EdgeOrder
        // keeps first-seen order so output is deterministic.
        context.EdgeTargets = new Dictionary<(string, string), List<(string, string)>>();
        context.EdgeOrder = new List<(string, string)>();
        foreach (var (connectorKey, group) in connectors)
        {
            foreach (UiGroupBuilder.DiagramItem item in group.Entries)
            {
                // Power entries of a connector become edges from the origin chip's net Targets[0]
                // to the connector's pin item.Net, but only when the origin has a built node.
                if (item.Kind == "daya" && HasText(item.Origin) && context.Nodes.TryGetValue(item.Origin, out var supply) && supply != null)
                {
                    context.AddEdge(item.Origin, item.Targets[0], connectorKey, item.Net);
                }
            }
        }
        foreach (var link in powerLinks)
        {
            if (context.Nodes.TryGetValue(link.Ic, out var load) && load != null)
            {
                // The load always gets an IN pin for the net; an edge is added only when the
                // supplying IC is itself a node.
                load.AddNode("IN", link.Net, link.Net, link.Source, link.Net, false, link.Source, null, null, null, link.Source);
                if (context.Nodes.TryGetValue(link.Source, out var supply) && supply != null)
                {
                    context.AddEdge(link.Source, link.Net, link.Ic, link.Net);
                }
            }
        }

        var pairTargets = new Dictionary<(string, string), List<(string, string)>>();
        var pairOrder = new List<(string, string)>();
        foreach (var edge in context.EdgeOrder)
        {
            NetGraph source = context.Nodes[edge.Item1];
            List<(string, string)> targets = context.EdgeTargets[edge];
            // If a (source, net) edge reaches at least FanOutMin distinct targets, it gets one OUT
            // pin. That pin's label lists at most two names, and one red connection runs to each
            // target. For example, a rail feeding three connectors becomes a single pin with three
            // connections.
            if (targets.Select(target => target.Item1).Distinct().Count() >= FanOutMin)
            {
                List<string> names = targets.Select(target => StripConnectorPrefix(target.Item1)).ToList();
                string pin = source.AddNode("OUT", edge.Item2, edge.Item2, "→ " + DiagramLayout.JoinLimited(names, 2),
                    edge.Item2 + " → " + string.Join(", ", names), false, null, null, edge.Item2 + "\u0001*", targets[0].Item1, null);
                foreach (var target in targets)
                {
                    context.Layout.AddConnection(source.Key, pin, context.Nodes[target.Item1].Key, target.Item2, "#FF7A7A", 1, false, null,
                        edge.Item2, new string[] { edge.Item2, target.Item2 });
                }
                continue;
            }
            // Smaller edges are regrouped by (source, target), so several nets between the same
            // two nodes share one pin and one connection.
            foreach (var target in targets)
            {
                var pair = (edge.Item1, target.Item1);
                if (!pairTargets.ContainsKey(pair))
                {
                    pairTargets[pair] = new List<(string, string)>();
                    pairOrder.Add(pair);
                }
                pairTargets[pair].Add((edge.Item2, target.Item2));
            }
        }
        foreach (var pair in pairOrder)
        {
            NetGraph source = context.Nodes[pair.Item1];
            NetGraph target = context.Nodes[pair.Item2];
            List<string> nets = pairTargets[pair].Select(entry => entry.Item1).ToList();
            string targetName = StripConnectorPrefix(pair.Item2);
            string pin = source.AddNode("OUT", nets[0], string.Join(", ", nets), "→ " + targetName, string.Join(", ", nets), false, null,
                nets, nets[0] + "\u0001" + pair.Item2, pair.Item2, null);
            // The target pin is taken from FindConnectedName over the target-side names; when it
            // returns null, the source pin stays but no connection is drawn.
            string targetPin = target.FindConnectedName(pairTargets[pair].Select(entry => entry.Item2));
            if (targetPin != null)
            {
                context.Layout.AddConnection(source.Key, pin, target.Key, targetPin, "#FF7A7A", 1, false, null,
                    pair.Item1 + " → " + targetName + ": " + string.Join(", ", nets),
                    nets.Concat(pairTargets[pair].Select(entry => entry.Item2)));
            }
        }

        // Non-power entries are grouped by origin plus ordinally sorted targets, joined with
        // control characters. Entries naming the same targets in any order therefore fall into one
        // group.
        var signalGroups = new Dictionary<string, List<(string, UiGroupBuilder.DiagramItem)>>(StringComparer.Ordinal);
        var signalOrder = new List<(string Key, string Origin, List<string> Targets)>();
        foreach (var (connectorKey, group) in connectors)
        {
            foreach (UiGroupBuilder.DiagramItem item in group.Entries)
            {
                // Power entries were handled above; entries whose origin is unnamed or has no
                // built node are skipped.
                if (item.Kind == "daya" || !HasText(item.Origin) || !context.Nodes.TryGetValue(item.Origin, out var originNode) || originNode == null)
                {
                    continue;
                }
                List<string> targets = item.Targets.OrderBy(name => name, StringComparer.Ordinal).ToList();
                string signalKey = item.Origin + "\u0001" + string.Join("\u0002", targets);
                if (!signalGroups.ContainsKey(signalKey))
                {
                    signalGroups[signalKey] = new List<(string, UiGroupBuilder.DiagramItem)>();
                    signalOrder.Add((signalKey, item.Origin, targets));
                }
                signalGroups[signalKey].Add((connectorKey, item));
            }
        }

        var signalTargets = new Dictionary<(string, string), List<UiGroupBuilder.DiagramItem>>();
        var signalPairs = new List<(string, string)>();
        foreach (var signal in signalOrder)
        {
            List<(string, UiGroupBuilder.DiagramItem)> members = signalGroups[signal.Key];
            NetGraph origin = context.Nodes[signal.Origin];
            // Signal fan-out counts distinct connectors: one group reaching three or more
            // connectors gets a single pin on the origin chip.
            if (members.Select(member => member.Item1).Distinct().Count() >= FanOutMin)
            {
                UiGroupBuilder.DiagramItem first = members[0].Item2;
                // Connector keys always start with "K:", so Substring(2) yields the display name.
                List<string> names = members.Select(member => member.Item1.Substring(2)).ToList();
                // A weighted entry (Weight above 1) shows its Label; otherwise the first target
                // name is shown.
                string label = first.Weight > 1 ? first.Label : first.Targets[0];
                // Center chips put signal pins in their "SINYAL" group, UI interface nodes in
                // "OUT", matching the groups GetOrCreateNode creates.
                string pin = origin.AddNode(context.NodeKind[signal.Origin] == "pusat" ? "SINYAL" : "OUT", first.Targets[0], label,
                    "→ " + DiagramLayout.JoinLimited(names, 2), first.Tooltip, false, null, signal.Targets, first.Targets[0] + "\u0001*",
                    members[0].Item1, null);
                foreach (var (connectorKey, item) in members)
                {
                    // Data entries are drawn blue; all other signals pink.
                    string color = item.Kind == "data" ? "#8CC6FF" : "#FFA8DC";
                    List<string> nets = signal.Targets
                        .Concat(HasText(item.Net) ? new string[] { item.Net } : new string[0])
                        .Concat(item.Nets ?? new List<string>())
                        .ToList();
                    // Outgoing entries are drawn from the connector pin to the origin pin; all
                    // others run from the origin to the connector.
                    if (item.IsOutgoing)
                    {
                        context.Layout.AddConnection(context.Nodes[connectorKey].Key, item.Net, origin.Key, pin, color, 1, false, null, item.Tooltip, nets);
                    }
                    else
                    {
                        context.Layout.AddConnection(origin.Key, pin, context.Nodes[connectorKey].Key, item.Net, color, 1, false, null, item.Tooltip, nets);
                    }
                }
                continue;
            }
            foreach (var (connectorKey, item) in members)
            {
                var pair = (signal.Origin, connectorKey);
                if (!signalTargets.ContainsKey(pair))
                {
                    signalTargets[pair] = new List<UiGroupBuilder.DiagramItem>();
                    signalPairs.Add(pair);
                }
                signalTargets[pair].Add(item);
            }
        }
        foreach (var pair in signalPairs)
        {
            NetGraph origin = context.Nodes[pair.Item1];
            NetGraph connector = context.Nodes[pair.Item2];
            List<UiGroupBuilder.DiagramItem> items = signalTargets[pair];
            // All targets of the entries between this origin and connector feed one pin, and its
            // label joins each entry's Label or first target.
            List<string> targets = items.SelectMany(entry => entry.Targets).ToList();
            string labels = string.Join(", ", items.Select(entry => entry.Weight <= 1 ? entry.Targets[0] : entry.Label));
            string pin = origin.AddNode(context.NodeKind[pair.Item1] == "pusat" ? "SINYAL" : "OUT", targets[0], labels,
                "→ " + pair.Item2.Substring(2), labels, false, null, targets, targets[0] + "\u0001" + pair.Item2, pair.Item2, null);
            string connectorPin = connector.FindConnectedName(items.Select(entry => entry.Net));
            if (connectorPin != null)
            {
                bool isData = items.Any(entry => entry.Kind == "data");
                List<bool> directions = items.Select(entry => entry.IsOutgoing).Distinct().ToList();
                // The direction is 2 when entries disagree, -1 when all are outgoing and 1 when
                // all are incoming.
                int direction = directions.Count > 1 ? 2 : directions[0] ? -1 : 1;
                IEnumerable<string> extraNets = items.Where(entry => HasText(entry.Net)).Select(entry => entry.Net)
                    .Concat(items.SelectMany(entry => entry.Nets ?? new List<string>()));
                context.Layout.AddConnection(origin.Key, pin, connector.Key, connectorPin, isData ? "#8CC6FF" : "#FFA8DC", direction, false, null,
                    pair.Item1 + " → " + pair.Item2.Substring(2), targets.Concat(extraNets));
            }
        }

        // Control links are grouped by (load, driver) and then by function, and each function
        // keeps its distinct nets.
        var controlGroups = new Dictionary<(string, string), List<(string, List<string>)>>();
        var controlOrder = new List<(string, string)>();
        foreach (var link in controlLinks)
        {
            BusEntryFilter filter = new BusEntryFilter { Entry = link };
            var pair = (link.Ic, link.Source);
            if (!controlGroups.ContainsKey(pair))
            {
                controlGroups[pair] = new List<(string, List<string>)>();
                controlOrder.Add(pair);
            }
            (string, List<string>) functionEntry = controlGroups[pair].FirstOrDefault(filter.MatchesTarget);
            if (functionEntry.Item2 == null)
            {
                functionEntry = (link.Function, new List<string>());
                controlGroups[pair].Add(functionEntry);
            }
            if (!functionEntry.Item2.Contains(link.Net))
            {
                functionEntry.Item2.Add(link.Net);
            }
        }
        // Pins are only drawn when both the load and the driver survived as built nodes.
        foreach (var pair in controlOrder)
        {
            if (context.Nodes.TryGetValue(pair.Item1, out var load) && load != null
                && context.Nodes.TryGetValue(pair.Item2, out var driver) && driver != null)
            {
                List<string> labels = new List<string>();
                List<string> nets = new List<string>();
                List<string> pins = new List<string>();
                foreach (var (function, functionNets) in controlGroups[pair])
                {
                    // A function with one net is labeled by the net name; with more it becomes a
                    // count. For example, Reset on three nets gives "Reset · 3".
                    string label = functionNets.Count <= 1 ? functionNets[0] : function + " · " + functionNets.Count;
                    // Uses FirstUnusedName over the function's nets, falling back to the first
                    // net.
                    string pin = load.FirstUnusedName(functionNets) ?? functionNets[0];
                    load.AddNode("KENDALI", pin, label, "← " + pair.Item2, function + ": " + string.Join(", ", functionNets), false, null,
                        functionNets, null, null, pair.Item2);
                    labels.Add(label);
                    nets.AddRange(functionNets);
                    pins.Add(pin);
                }
                // The driver gets one SINYAL pin that summarises every function toward this load,
                // and one pink connection links it to the load pins.
                string driverPin = driver.AddNode("SINYAL", nets[0], string.Join(", ", labels), "→ " + pair.Item1, string.Join(", ", nets), false,
                    null, nets, nets[0] + "\u0001" + pair.Item1, pair.Item1, null);
                context.Layout.AddConnection(driver.Key, driverPin, load.Key, load.FindConnectedName(pins), "#FFA8DC", 1, false, null,
                    pair.Item2 + " → " + pair.Item1, nets);
            }
        }

        // Connectors are always kept, and other built nodes only if some group has pins. Null
        // placeholders and pinless nodes are removed. Removed UI nodes that had a graph are listed
        // in HiddenNodes.
        context.HiddenNodes = new List<string>();
        foreach (string nodeName in context.Nodes.Keys.ToList())
        {
            NetGraph node = context.Nodes[nodeName];
            if (node != null)
            {
                if (context.NodeKind[nodeName] == "kon")
                {
                    continue;
                }
                if (node.Groups.Any(componentGroup => componentGroup.Pins.Count > 0))
                {
                    continue;
                }
            }
            if (node != null && context.NodeKind[nodeName] == "ui")
            {
                context.HiddenNodes.Add(nodeName);
            }
            context.Nodes.Remove(nodeName);
        }
        // UI ICs that never became nodes are also hidden. IsUnlinked skips names already in
        // HiddenNodes, so none appears twice.
        context.HiddenNodes.AddRange(uiRefs.Where(context.IsUnlinked).ToList());
        // Connections refer to graph keys (the "i:", "p:" forms), so the set holds graph keys of
        // the surviving nodes, and any connection touching a removed node is dropped.
        context.ConnectedKeys = new HashSet<string>(context.Nodes.Values.Select(graph => graph.Key), StringComparer.Ordinal);
        context.Layout.Connections.RemoveAll(context.HasDanglingEdge);

        // Five columns run left to right, connectors outside and center chips in the middle; the
        // returned indices feed Positions as column * 1000 + row.
        int leftConnectors = context.Layout.AddColumn("KONEKTOR", ConnectorWidth);
        int leftInterfaces = context.Layout.AddColumn("IC ANTARMUKA", InterfaceWidth);
        int center = context.Layout.AddColumn("SoC · PMIC", CenterWidth);
        int rightInterfaces = context.Layout.AddColumn("IC ANTARMUKA", InterfaceWidth);
        int rightConnectors = context.Layout.AddColumn("KONEKTOR", ConnectorWidth);

        // Builds an undirected neighbour list per block key from the remaining connections, for
        // AverageColumn.
        context.Adjacency = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (DiagramLayout.Connection connection in context.Layout.Connections)
        {
            if (!context.Adjacency.TryGetValue(connection.FromBlock, out var fromList))
            {
                context.Adjacency[connection.FromBlock] = fromList = new List<string>();
            }
            if (!context.Adjacency.TryGetValue(connection.ToBlock, out var toList))
            {
                context.Adjacency[connection.ToBlock] = toList = new List<string>();
            }
            fromList.Add(connection.ToBlock);
            toList.Add(connection.FromBlock);
        }

        context.Positions = new Dictionary<string, int>(StringComparer.Ordinal);
        // The center column is placed first, ordered SoC, Main PMIC, Companion PMIC, then other
        // chips, then by name. Side columns sort by neighbour positions, so center positions must
        // exist before them.
        context.PlaceColumn(center, context.Nodes.Keys.Where(context.IsPmicNode).OrderBy(context.ColumnRank)
            .ThenBy(nodeName => nodeName, StringComparer.Ordinal).ToList());
        // On each side, connectors are ordered by group index, then neighbour average, then name,
        // and get group headings. Interfaces follow, ordered by neighbour average, after their
        // connectors are placed.
        foreach (var (side, connectorColumn, interfaceColumn) in new[] { ("kiri", leftConnectors, leftInterfaces), ("kanan", rightConnectors, rightInterfaces) })
        {
            PowerGroupFilter filter = new PowerGroupFilter { Context = context, GroupName = side };
            context.PlaceColumn(connectorColumn, context.Nodes.Keys.Where(filter.IsConnectorOf).OrderBy(context.GroupIndex)
                .ThenBy(context.AverageColumn).ThenBy(nodeName => nodeName, StringComparer.Ordinal).ToList(), context.GroupTitle);
            context.PlaceColumn(interfaceColumn, context.Nodes.Keys.Where(filter.IsUiOfGroup).OrderBy(context.AverageColumn)
                .ThenBy(nodeName => nodeName, StringComparer.Ordinal).ToList());
        }
        // The first connector in a non-empty side column gives that column its title, and its
        // subtitle is removed so the heading is not repeated.
        foreach (int columnIndex in new int[] { leftConnectors, rightConnectors })
        {
            NodeMatchFilter match = new NodeMatchFilter { Context = context };
            DiagramLayout.Column column = context.Layout.Columns[columnIndex];
            if (column.BlockIds.Count != 0)
            {
                match.Key = column.BlockIds[0];
                column.Title = context.GroupTitle(context.Nodes.Keys.First(match.IsSameNodeKey));
                column.Subtitles.Remove(match.Key);
            }
        }
        // Each group's pins are sorted by calculator.Cost after all positions are known.
        foreach (NetGraph graph in context.Nodes.Values)
        {
            CostCalculator calculator = new CostCalculator { Context = context, Node = graph };
            foreach (BoardDiagram.ComponentGroup componentGroup in graph.Groups)
            {
                componentGroup.Pins = componentGroup.Pins.OrderBy(calculator.Cost).ToList();
            }
        }
        // Columns taller than 2000 are split before routing.
        context.Layout.SplitTallColumns(2000);
        foreach (KeyValuePair<string, NetGraph> nodeEntry in context.Nodes)
        {
            // Sign is +1 on "kiri" and -1 otherwise. Connectors store it as Depth; UI nodes rank
            // IN and KENDALI with the sign and OUT with its opposite.
            int sign = context.NodeSide.TryGetValue(nodeEntry.Key, out var sideName) && sideName == "kiri" ? 1 : -1;
            if (context.NodeKind[nodeEntry.Key] == "kon")
            {
                nodeEntry.Value.Depth = sign;
            }
            else if (context.NodeKind[nodeEntry.Key] == "ui")
            {
                nodeEntry.Value.Ranks = new Dictionary<string, int>(StringComparer.Ordinal) { { "IN", sign }, { "KENDALI", sign }, { "OUT", -sign } };
            }
        }
        // Routing maps Nodes keys to graph keys through NodeKey, which returns null for removed
        // nodes.
        context.Layout.RouteConnections(context.NodeKey);
        summary.Title = socKey;
        summary.ConnectorCount = context.GroupByKey.Count;
        // Counts only surviving interface nodes; hidden ones are listed separately through
        // OtherIcs.
        summary.IcCount = context.Nodes.Keys.Count(context.IsUiKey);
        summary.OtherIcs = context.HiddenNodes;
        return context.Layout;
    }

    /// <summary>
    /// Holds the state shared across BuildLayout's steps. Keys are IC refs or "K:" connector keys,
    /// while graph Keys ("i:", "p:") are used for layout positions and connections.
    /// </summary>
    private sealed class DiagramContext
    {
        public Dictionary<string, NetGraph> Nodes;
        public HashSet<string> UiKeys;
        public Dictionary<string, ChipEntry> IcByKey;
        public Dictionary<string, string> NodeKind;
        /// <summary>
        /// Keyed by (source node, source net); each list holds distinct (target node, target pin)
        /// pairs.
        /// </summary>
        public Dictionary<(string Src, string Dst), List<(string Name, string Bagian)>> EdgeTargets;
        public List<(string Src, string Dst)> EdgeOrder;
        public List<string> HiddenNodes;
        public HashSet<string> ConnectedKeys;
        public Dictionary<string, int> Positions;
        public DiagramLayout Layout;
        public Dictionary<string, List<string>> Adjacency;
        public Dictionary<string, UiGroupBuilder> GroupByKey;
        public Dictionary<string, string> NodeSide;

        /// <summary>
        /// Returns an existing built node. Otherwise a UI ref gets an "i:" interface node with IN,
        /// KENDALI and OUT groups, and a known IC gets a "p:" center node with OUT and SINYAL
        /// groups. An unknown key returns null and registers nothing.
        /// </summary>
        public NetGraph GetOrCreateNode(string key)
        {
            if (key == null)
            {
                return null;
            }
            if (Nodes.TryGetValue(key, out var existing) && existing != null)
            {
                return existing;
            }
            if (UiKeys.Contains(key))
            {
                // A UI ref missing from the IC index still gets a node; its subtitle then falls
                // back from part to kind to "".
                IcByKey.TryGetValue(key, out var ic);
                NetGraph node = new NetGraph("i:" + key, key, HasText(ic?.Part) ? ic.Part : HasText(ic?.Jenis) ? ic.Jenis : "",
                    DiagramLayout.ResolveIcClass(ic) ?? "", InterfaceWidth, null);
                foreach (string groupName in new string[] { "IN", "KENDALI", "OUT" })
                {
                    node.FindOrAddGroup(groupName);
                }
                Nodes[key] = node;
                NodeKind[key] = "ui";
                return node;
            }
            if (!IcByKey.TryGetValue(key, out var chip))
            {
                return null;
            }
            string icClass = DiagramLayout.ResolveIcClass(chip);
            // SoC and PMIC classes get a highlight color; other center chips get none.
            NetGraph centerNode = new NetGraph("p:" + key, key, chip.Part ?? "", icClass ?? "", CenterWidth,
                icClass == "SoC" || icClass == "Main PMIC" || icClass == "Companion PMIC" ? "#AF44F0" : null);
            centerNode.FindOrAddGroup("OUT");
            centerNode.FindOrAddGroup("SINYAL");
            Nodes[key] = centerNode;
            NodeKind[key] = "pusat";
            return centerNode;
        }

        public bool IsUiNode(string key) => NodeKind[key] == "ui";

        public void AddEdge(string source, string net, string target, string targetNet)
        {
            (string, string) edge = (source, net);
            if (!EdgeTargets.ContainsKey(edge))
            {
                EdgeTargets[edge] = new List<(string, string)>();
                EdgeOrder.Add(edge);
            }
            if (!EdgeTargets[edge].Contains((target, targetNet)))
            {
                EdgeTargets[edge].Add((target, targetNet));
            }
        }

        /// <summary>
        /// True for a UI ref that has neither a node nor a hidden entry.
        /// </summary>
        public bool IsUnlinked(string key) => !Nodes.ContainsKey(key) && !HiddenNodes.Contains(key);

        /// <summary>
        /// Matches connections with either end outside the surviving graph keys; used to remove
        /// them.
        /// </summary>
        public bool HasDanglingEdge(DiagramLayout.Connection connection) => !ConnectedKeys.Contains(connection.FromBlock) || !ConnectedKeys.Contains(connection.ToBlock);

        /// <summary>
        /// Records each node's position as column * 1000 + row; for example, row 3 of column 2 is
        /// 2003. A heading is placed only when the title changes from the previous row, so a run of
        /// one group gets a single heading.
        /// </summary>
        public void PlaceColumn(int column, List<string> keys, Func<string, string> titleOf = null)
        {
            string previous = null;
            for (int index = 0; index < keys.Count; index++)
            {
                string key = keys[index];
                Positions[Nodes[key].Key] = column * 1000 + index;
                string title = titleOf?.Invoke(key);
                Layout.PlaceBlock(column, Nodes[key], HasText(title) && title != previous ? title : null);
                previous = title;
            }
        }

        /// <summary>
        /// Sort rank for the center column: 0 for SoC, 1 for Main PMIC, 2 for Companion PMIC and 3
        /// for any other or unknown class.
        /// </summary>
        public int ColumnRank(string key)
        {
            IcByKey.TryGetValue(key, out var chip);
            string icClass = DiagramLayout.ResolveIcClass(chip);
            if (!(icClass == "SoC"))
            {
                if (!(icClass == "Main PMIC"))
                {
                    if (!(icClass == "Companion PMIC"))
                    {
                        return 3;
                    }
                    return 2;
                }
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Mean position of neighbours that are already placed; for example, neighbours at 2000 and
        /// 2004 give 2002. A node with no neighbours, or none placed yet, gets 1000000 and sorts
        /// last.
        /// </summary>
        public double AverageColumn(string key)
        {
            if (!Adjacency.TryGetValue(Nodes[key].Key, out var neighbours))
            {
                return 1000000.0;
            }
            var positions = neighbours.Where(Positions.ContainsKey).Select(this.ColumnOf).ToList();
            if (positions.Count <= 0)
            {
                return 1000000.0;
            }
            return positions.Sum() / (double)positions.Count;
        }

        public int ColumnOf(string key) => Positions[key];

        /// <summary>
        /// Maps a connector's Revision to its group title, with "LAINNYA" for kinds outside
        /// UiGroups.
        /// </summary>
        public string GroupTitle(string key)
        {
            int index = GroupByKey[key].Revision;
            if (index >= UiGroups.Length)
            {
                return "LAINNYA";
            }
            return UiGroups[index].Title;
        }

        public bool IsPmicNode(string key) => NodeKind[key] == "pusat";

        public int GroupIndex(string key) => GroupByKey[key].Revision;

        /// <summary>
        /// Uses the pin's AltName or NetName to find a target node through node.Aliases. It returns
        /// 0 when there is no alias or no built target, 1000000 when the target has no position and
        /// the target's position otherwise.
        /// </summary>
        public double NetCost(NetGraph node, BoardDiagram.NetPin pin)
        {
            string name = HasText(pin.AltName) ? pin.AltName : pin.NetName;
            if (name == null || !node.Aliases.TryGetValue(name, out var target) || !HasText(target))
            {
                return 0.0;
            }
            if (!Nodes.TryGetValue(target, out var targetNode) || targetNode == null)
            {
                return 0.0;
            }
            if (!Positions.TryGetValue(targetNode.Key, out var position))
            {
                return 1000000.0;
            }
            return position;
        }

        /// <summary>
        /// Maps a Nodes key to its graph key, or null when the node was removed or never built.
        /// </summary>
        public string NodeKey(string key)
        {
            if (!Nodes.TryGetValue(key, out var node) || node == null)
            {
                return null;
            }
            return node.Key;
        }

        public bool IsUiKey(string key) => NodeKind[key] == "ui";
    }

    // ── CANVAS ────────────────────────────────────────────────────
    private sealed class PowerSourceFilter
    {
        /// <summary>
        /// Despite its name, IsLoadOfSource matches rows of other ICs that exist as center
        /// ("pusat") nodes; IcRef is set per row before use.
        /// </summary>
        public string IcRef;
        public DiagramContext Context;

        public bool IsLoadOfSource(Baris row)
        {
            return row.Ic != IcRef && Context.Nodes.TryGetValue(row.Ic, out var node) && node != null
                && Context.NodeKind[row.Ic] == "pusat";
        }
    }

    /// <summary>
    /// Among OutputNodes, matches only rows whose direction is "out", which picks the preferred
    /// control driver.
    /// </summary>
    private sealed class ControlLineFilter
    {
        public List<string> OutputNodes;

        public bool IsOutputFromNodes(Baris row)
        {
            return OutputNodes.Contains(row.Ic) && row.Arah == "out";
        }
    }

    /// <summary>
    /// Looks up the SoC again by summary.Title. The code line prefers the document map's Kode, then
    /// the SoC part, then "-", and the vendor falls back to "-". Text is placed at fixed canvas
    /// coordinates.
    /// </summary>
    private static void DrawHeader(BoardDiagram diagram, BoardDocument document, DiagramSummary summary)
    {
        ChipEntry soc = null;
        if (summary.Title != null)
        {
            DiagramLayout.IndexIcByRef(document).TryGetValue(summary.Title, out soc);
        }
        string code = HasText(document.Peta?.Kode) ? document.Peta.Kode : (soc?.Part ?? "");
        string vendor = HasText(document.Chipset?.Vendor) ? document.Chipset.Vendor : "-";
        PmicRenderer.AppendText(diagram.LabelBuffer, 160f, 44f, Bahasa.Translate("PETA UI") + " · " + vendor + " · " + (HasText(code) ? code : "-"),
            "var(--jdl)", 22f, "700", "start", 1.2f, false);
        PmicRenderer.AppendText(diagram.LabelBuffer, 160f, 68f, summary.ConnectorCount + " " + Bahasa.Translate("konektor") + "   ·   "
            + summary.IcCount + " " + Bahasa.Translate("IC antarmuka"),
            "var(--sub)", 12f, "700", "start", 0.4f, false);
        // The hidden-IC line is written only when some UI ICs got no card, and it names at most
        // eight of them through JoinLimited.
        if (summary.OtherIcs.Count > 0)
        {
            PmicRenderer.AppendText(diagram.LabelBuffer, 160f, 88f, Bahasa.Translate("IC lain di tab ini (tanpa kartu): ") + DiagramLayout.JoinLimited(summary.OtherIcs, 8),
                "var(--sub)", 10f, "600", "start", 0f, false);
        }
        // Legend entries use the same three colors as the power, control and data connections.
        DiagramLayout.DrawLegend(diagram, 860f, 44f, [("#FF7A7A", "catu", false), ("#FFA8DC", "kendali", false),
            ("#8CC6FF", "data / bus", false)]);
    }
}
