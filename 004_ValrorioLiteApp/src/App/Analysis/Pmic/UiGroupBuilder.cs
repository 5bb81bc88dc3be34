/*
 * Turns one or more BlockUi interfaces that share a group key into drawable items, and then into a
 * NetGraph. Build walks each block's power, control and data entries. It looks each net up in that
 * block's Jalur plan to find its IC, source and series path, then appends DiagramItem rows to
 * Entries; control signals and bus nets that share an IC may be merged into one item. ToNetGraph
 * must run after Build: it creates groups in first-seen order, sorts Entries by group id and
 * origin priority, and adds one node per item, picking a free net name for merged items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valrorio.Lite.App;
using static Valrorio.Lite.App.Analysis.BerkasPmic;
using PmicDiagram;

namespace App.Analysis.Pmic;

/// <summary>Terjemahkan rencana jalur UI ke graf gambar skema.</summary>
internal sealed class UiGroupBuilder
{
    /// <summary>Satu komponen gambar.</summary>
    public sealed class DiagramItem
    {
        /// <summary>
        /// Id doubles as the group title in the graph, and Origin is the IC ref used both to order
        /// pins and as the node's detail text.
        /// </summary>
        public string? Id;
        public string? Net;
        public string? Label;
        public string? Origin;
        public string? Kind;
        public string? Tooltip;
        /// <summary>
        /// Nets is set only for merged items, whose Net stays null until ToNetGraph picks an unused
        /// name from it; Targets then holds one source per net in the same order.
        /// </summary>
        public List<string>? Nets;
        public List<string>? Paths;
        public bool IsOutgoing;
        public List<string> Targets = new List<string>();
        /// <summary>
        /// Weight counts the nets an item stands for: 1 for a single item, the member count for a
        /// merged one.
        /// </summary>
        public int Weight = 1;
    }

    public readonly List<BlockUi> Elements;      // beberapa antarmuka seri digabung jadi satu grup
    public readonly List<DiagramItem> Entries = new List<DiagramItem>();
    public readonly string? GroupKey;
    public readonly string? NodeKey;
    public int Revision;

    public UiGroupBuilder(List<BlockUi> blocks)
    {
        this.Elements = blocks;
        // blocks needs at least one element, because the key comes from blocks[0] and an empty
        // list makes the indexer throw; NodeKey is that key with a k: prefix.
        this.GroupKey = KeyOf(blocks[0]);
        this.NodeKey = "k:" + this.GroupKey;
    }

    /// <summary>Kunci grup: ref konektor pertama yang berisi, atau Jenis|Slot.</summary>
    public static string? KeyOf(BlockUi block) => block.Konektor?.FirstOrDefault(k => k != null && DiagramLayout.HasText(k.Ref))?.Ref ?? (block.Jenis + "|" + block.Slot);

    /// <summary>
    /// Example: Jenis USB with Slot C1 gives USB C1; with no Slot text it gives just USB.
    /// </summary>
    public static string DisplayName(BlockUi block) => block.Jenis + (DiagramLayout.HasText(block.Slot) ? " " + block.Slot : "");

    /// <summary>
    /// Treats an empty series list like a missing one, so Paths stays null unless there is at least
    /// one entry.
    /// </summary>
    private static List<string>? NonEmpty(List<string>? list) => list is { Count: > 0 } ? list : null;

    /// <summary>Membangun baris-baris komponen gambar.</summary>
    public UiGroupBuilder Build()
    {
        bool isCombined = this.Elements.Count > 1; // gabungan: beri label tiap antarmuka
        foreach (BlockUi ui in this.Elements)
        {
            // The prefix keeps combined interfaces apart, since Id becomes the group title: USB C1
            // · POWER for one of several blocks versus plain POWER for a single block.
            string idPrefix = isCombined ? DisplayName(ui) + " · " : "";
            // Only plan entries with both a net and an IC are kept; for a repeated net, the first
            // entry wins.
            var jalurByNet = new Dictionary<string, UiJalur>(StringComparer.Ordinal);
            if (ui.Jalur is not null)
                foreach (UiJalur ij in ui.Jalur)
                    if (ij is not null && DiagramLayout.HasText(ij.Net) && DiagramLayout.HasText(ij.Ic) && !jalurByNet.ContainsKey(ij.Net)) jalurByNet[ij.Net] = ij;

            if (ui.Daya is not null)
            {
                foreach (UiDaya daya in ui.Daya)
                {
                    string net = daya?.Net;
                    if (!DiagramLayout.HasText(net)) continue;
                    (string? ic, string? sumber, List<string>? seri) = this.ResolveSource(net, daya.Dari, jalurByNet);
                    string origin = ic;
                    if (DiagramLayout.HasText(daya.Dari) && daya.Dari != this.GroupKey) origin = daya.Dari; // aksi terkait tetap dari rail ini
                    string? railLabel = DiagramLayout.FormatRailLabel(daya.Nilai);
                    // A power item points at its plan source, or at the net itself when no source
                    // is known.
                    this.Entries.Add(new DiagramItem
                    {
                        Id = idPrefix + "POWER",
                        Net = net,
                        Label = net,
                        Origin = origin,
                        Targets = new List<string> { DiagramLayout.HasText(sumber) ? sumber! : net },
                        Paths = seri,
                        IsOutgoing = false,
                        Kind = "daya",
                        Weight = 1,
                        Tooltip = net + (railLabel != null ? " · " + railLabel : ""),
                    });
                }
            }

            // sinyal kendali dikelompokkan per (fungsi, IC, asal grup)
            var signalGroups = new Dictionary<(string fungsi, string? ic, bool isOutgoing), List<(string net, string? sumber, List<string>? seri)>>();
            // Signals are grouped by function, IC and direction; a null IC is a valid part of the
            // key, so unresolved signals of one function share a group.
            var signalKeys = new List<(string fungsi, string? ic, bool isOutgoing)>();
            if (ui.Kendali is not null)
            {
                foreach (UiSinyal s in ui.Kendali)
                {
                    string net = s?.Net;
                    if (!DiagramLayout.HasText(net)) continue;
                    // A signal whose Dari equals this group's own key is drawn as outgoing.
                    bool isOutgoing = s.Dari == this.GroupKey;
                    string? ic, sumber;
                    List<string>? seri;
                    // The plan lookup comes first. Without a plan entry, an outgoing signal keeps
                    // no IC, source or path, while an incoming one goes through ResolveSource,
                    // which may use Dari as its IC.
                    if (jalurByNet.TryGetValue(net, out UiJalur? jalur))
                    {
                        ic = jalur.Ic; sumber = DiagramLayout.HasText(jalur.Asal) ? jalur.Asal : net; seri = NonEmpty(jalur.Seri);
                    }
                    else if (isOutgoing) { ic = null; sumber = null; seri = null; }
                    else { (ic, sumber, seri) = this.ResolveSource(net, s.Dari, jalurByNet); }
                    string fungsi = s.Fungsi ?? "";
                    var key = (fungsi, ic, isOutgoing);
                    // signalKeys keeps the order in which keys were first seen, so output does not depend
                    // on dictionary enumeration.
                    if (!signalGroups.TryGetValue(key, out var members)) { signalGroups[key] = members = new List<(string, string?, List<string>?)>(); signalKeys.Add(key); }
                    members.Add((net, sumber, seri));
                }
            }
            foreach (var key in signalKeys)
            {
                List<(string net, string? sumber, List<string>? seri)> members = signalGroups[key];
                (string fungsi, string? ic, bool isOutgoing) = key;
                string label = DiagramLayout.HasText(fungsi) ? fungsi : "Sinyal";
                // Example: four EN signals resolved to the same IC and direction become one item
                // labelled EN · 4, with Weight 4 and Net left null; two such signals stay as two
                // separate items.
                if (members.Count >= 3)
                {
                    // tiga sinyal atau lebih → satu simbol gabungan
                    this.Entries.Add(new DiagramItem
                    {
                        Id = idPrefix + "KENDALI",
                        Net = null,
                        Nets = members.Select(t => t.net).ToList(),
                        Label = label + " · " + members.Count,
                        Origin = ic,
                        Targets = members.Select(t => DiagramLayout.HasText(t.sumber) ? t.sumber! : t.net).ToList(),
                        Paths = null,
                        IsOutgoing = isOutgoing,
                        Kind = "kendali",
                        Weight = members.Count,
                        Tooltip = label + ": " + string.Join(", ", members.Select(t => t.net)),
                    });
                }
                else
                {
                    // Each of one or two members becomes its own item, with its source as the
                    // single target.
                    foreach ((string net, string? sumber, List<string>? seri) in members)
                    {
                        this.Entries.Add(new DiagramItem
                        {
                            Id = idPrefix + "KENDALI",
                            Net = net,
                            Label = net,
                            Origin = ic,
                            Targets = new List<string> { DiagramLayout.HasText(sumber) ? sumber! : net },
                            Paths = seri,
                            IsOutgoing = isOutgoing,
                            Kind = "kendali",
                            Weight = 1,
                            Tooltip = label + " · " + net,
                        });
                    }
                }
            }

            // bus berlabel → satu simbol per IC asal
            if (ui.Data is not null)
            {
                foreach (UiBus b in ui.Data)
                {
                    // Blank nets are dropped before grouping, and a bus with none left produces no
                    // item.
                    var nets = b?.Net?.Where(DiagramLayout.HasText).ToList();
                    if (nets is null || nets.Count == 0) continue;
                    bool isOutgoing = b!.Dari == this.GroupKey;
                    var netsByIc = new Dictionary<string, List<(string net, string? sumber, List<string>? seri)>>(StringComparer.Ordinal);
                    var icOrder = new List<string>();
                    foreach (string net in nets)
                    {
                        UiJalur? jalur;
                        jalurByNet.TryGetValue(net, out jalur);
                        // Without a plan entry, a net's IC is the bus's Dari when that names
                        // another group, else null.
                        string? ic = jalur != null ? jalur.Ic : (DiagramLayout.HasText(b.Dari) && b.Dari != this.GroupKey ? b.Dari : null);
                        string sumber = jalur != null ? (DiagramLayout.HasText(jalur.Asal) ? jalur.Asal : net) : net;
                        // Dictionary keys cannot be null, so the \0 key stands for "no IC" and is
                        // mapped back to null below; icOrder keeps the first-seen IC order for
                        // output.
                        string icKey = ic ?? "\0";
                        if (!netsByIc.ContainsKey(icKey)) { netsByIc[icKey] = new List<(string, string?, List<string>?)>(); icOrder.Add(icKey); }
                        netsByIc[icKey].Add((net, sumber, jalur != null ? NonEmpty(jalur.Seri) : null));
                    }
                    string busName = DiagramLayout.HasText(b.Nama) ? b.Nama! : "Data";
                    foreach (string icKey in icOrder)
                    {
                        var members = netsByIc[icKey];
                        string? ic = icKey == "\0" ? null : icKey;
                        // Per IC, a single net is drawn by its own name, while more than one
                        // becomes a merged item labelled with the bus name and count, such as Data
                        // · 2.
                        if (members.Count == 1)
                        {
                            this.Entries.Add(new DiagramItem { Id = idPrefix + "BUS", Net = members[0].net, Label = members[0].net, Origin = ic, Targets = new List<string> { members[0].sumber! }, Paths = members[0].seri, IsOutgoing = isOutgoing, Kind = "data", Weight = 1, Tooltip = busName + " · " + members[0].net });
                        }
                        else
                        {
                            this.Entries.Add(new DiagramItem { Id = idPrefix + "BUS", Net = null, Nets = members.Select(t => t.net).ToList(), Label = busName + " · " + members.Count, Origin = ic, Targets = members.Select(t => t.sumber!).ToList(), Paths = null, IsOutgoing = isOutgoing, Kind = "data", Weight = members.Count, Tooltip = busName + ": " + string.Join(", ", members.Select(t => t.net)) });
                        }
                    }
                }
            }
        }

        // Returning this lets the caller chain ToNetGraph.
        return this;
    }

    /// <summary>
    /// Susun graf: buat kelompok simbol, urutkan per kelompok dan prioritas asal, lalu tambahkan simpulnya.
    /// </summary>
    public NetGraph ToNetGraph(float width, IList<string>? originOrder = null)
    {
        // The graph title is the display name when the key came from Jenis|Slot (it contains |),
        // otherwise the connector ref; the subtitle joins every interface's display name.
        var graph = new NetGraph(
            this.NodeKey!,
            this.GroupKey!.Contains("|") ? DisplayName(this.Elements[0]) : this.GroupKey,
            string.Join(" · ", this.Elements.Select(DisplayName)),
            null,
            width);
        // IC refs from all blocks, de-duplicated in first-seen order, form the caption; with none,
        // the caption falls back to the translated word for connector.
        var ics = new List<string>();
        foreach (BlockUi ui in this.Elements)
            if (ui.Ic is not null)
                foreach (string ic in ui.Ic)
                    if (ic is not null && !ics.Contains(ic)) ics.Add(ic);

        graph.Caption = ics.Count > 0 ? "IC " + string.Join(" ", ics) : Bahasa.Translate("konektor");
        // Maps an IC ref to its index in originOrder; a lower index sorts earlier.
        var priorityByIc = new Dictionary<string, int>(StringComparer.Ordinal);
        if (originOrder is not null)
        {
            for (int index = 0; index < originOrder.Count; index++)
            {
                // Position in originOrder sets the origin priority. For a repeated IC, the later index wins.
                if (originOrder[index] is not null) priorityByIc[originOrder[index]] = index;
            }
        }
        // Groups are created in first-seen Id order before any sorting, so group order follows
        // Build's output while pin order within a group follows the sort below.
        foreach (DiagramItem entry in this.Entries)
            graph.FindOrAddGroup(entry.Id!);
        // Sort key is Id, then origin priority (a listed IC by its index, an unlisted IC 999, no
        // origin 1000), then original position. Example: with originOrder U1,U2, items from U2,
        // from U7 and with no origin, all sharing one Id, come out U2, U7, none.
        foreach ((DiagramItem item, _) in this.Entries
            .Select((t, i) => (t, i))
            .OrderBy(x => x.t.Id, StringComparer.Ordinal)
            .ThenBy(x => !DiagramLayout.HasText(x.t.Origin) ? 1000 : (priorityByIc.TryGetValue(x.t.Origin!, out int r) ? r : 999))
            .ThenBy(x => x.i)) // urutan alir DETERMINISTIK (kelompok simbol, pin berprioritas dulu)
        {
            // A merged item takes the first of its nets that is not yet a node; if all are taken
            // the item is skipped, so it never duplicates an earlier node.
            if (item.Net is null) item.Net = graph.FirstUnusedName(item.Nets!);
            if (item.Net is null) continue;
            // Detail is the first two path entries via JoinFirstTwo, followed by the origin IC
            // after a · separator.
            string detail = DiagramLayout.JoinFirstTwo(item.Paths);
            if (DiagramLayout.HasText(item.Origin)) detail = (detail.Length > 0 ? detail + " · " : "") + item.Origin;
            // Origin is passed both as origin and as resolved, so it becomes the node's label and
            // its resolved target.
            graph.AddNode(item.Id!, item.Net, item.Label, detail, item.Tooltip, false, item.Origin, item.Nets, null, null, item.Origin);
        }
        return graph;
    }

    /// <summary>
    /// Order of lookup: the plan entry for the net (its IC, its Asal or else the net, its non-empty
    /// series); else a Dari that names another group becomes the IC, with the net as source; else
    /// all three are null.
    /// </summary>
    private (string? ic, string? sumber, List<string>? seri) ResolveSource(string net, string? asal, Dictionary<string, UiJalur> peta)
    {
        if (peta.TryGetValue(net, out UiJalur? t))
            return (t.Ic, DiagramLayout.HasText(t.Asal) ? t.Asal : net, NonEmpty(t.Seri));

        if (DiagramLayout.HasText(asal) && asal != this.GroupKey)
            return (asal, net, null);
        return (null, null, null);
    }
}
