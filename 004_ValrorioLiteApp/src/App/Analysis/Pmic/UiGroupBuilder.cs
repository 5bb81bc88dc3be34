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
        public string? Id;
        public string? Net;
        public string? Label;
        public string? Origin;
        public string? Kind;
        public string? Tooltip;
        public List<string>? Nets;
        public List<string>? Paths;
        public bool IsOutgoing;
        public List<string> Targets = new List<string>();
        public int Weight = 1;
    }

    public readonly List<BlockUi> Elements;      // beberapa antarmuka seri digabung jadi satu grup
    public readonly List<DiagramItem> Entries = new List<DiagramItem>();
    public readonly string? GroupKey;
    public readonly string? NodeKey;
    public int Revision;

    public UiGroupBuilder(List<BlockUi> c)
    {
        this.Elements = c;
        // Throws if the list is empty, so at least one block is required. The whole group is keyed
        // by its first block.
        this.GroupKey = KeyOf(c[0]);
        // Assumes a key is always produced. KeyOf falls back to "Jenis|Slot", which is never null.
        this.NodeKey = "k:" + this.GroupKey;
    }

    /// <summary>Kunci grup: ref konektor pertama yang berisi, atau Jenis|Slot.</summary>
    public static string? KeyOf(BlockUi c) => c.Konektor?.FirstOrDefault(k => k != null && DiagramLayout.HasText(k.Ref))?.Ref ?? (c.Jenis + "|" + c.Slot);

    public static string DisplayName(BlockUi c) => c.Jenis + (DiagramLayout.HasText(c.Slot) ? " " + c.Slot : "");

    private static List<string>? NonEmpty(List<string>? c) => c is { Count: > 0 } ? c : null;

    /// <summary>Membangun baris-baris komponen gambar.</summary>
    public UiGroupBuilder Build()
    {
        // When several blocks share a group, every Id gets the block name as a prefix. Their
        // symbols then land in separate groups.
        bool d = this.Elements.Count > 1; // gabungan: beri label tiap antarmuka
        foreach (BlockUi ui in this.Elements)
        {
            string e = d ? DisplayName(ui) + " · " : "";
            var f = new Dictionary<string, UiJalur>(StringComparer.Ordinal);
            if (ui.Jalur is not null)
                foreach (UiJalur ij in ui.Jalur)
                    if (ij is not null && DiagramLayout.HasText(ij.Net) && DiagramLayout.HasText(ij.Ic) && !f.ContainsKey(ij.Net)) f[ij.Net] = ij;

            if (ui.Daya is not null)
            {
                foreach (UiDaya d2 in ui.Daya)
                {
                    string g = d2?.Net;
                    if (!DiagramLayout.HasText(g)) continue;
                    (string? h, string? i, List<string>? j) = this.ResolveSource(g, d2.Dari, f);
                    string bservasi = h;
                    // An explicit "Dari" that is not this group overrides the resolved IC as the
                    // origin. The target and segments still come from the resolved path.
                    if (DiagramLayout.HasText(d2.Dari) && d2.Dari != this.GroupKey) bservasi = d2.Dari; // aksi terkait tetap dari rail ini
                    string? k = DiagramLayout.FormatRailLabel(d2.Nilai);
                    this.Entries.Add(new DiagramItem
                    {
                        Id = e + "POWER",
                        Net = g,
                        Label = g,
                        Origin = bservasi,
                        Targets = new List<string> { DiagramLayout.HasText(i) ? i! : g },
                        Paths = j,
                        IsOutgoing = false,
                        Kind = "daya",
                        Weight = 1,
                        Tooltip = g + (k != null ? " · " + k : ""),
                    });
                }
            }

            // sinyal kendali dikelompokkan per (fungsi, IC, asal grup)
            var g2 = new Dictionary<(string fungsi, string? ic, bool fungsipereskursampel), List<(string net, string? sumber, List<string>? seri)>>();
            var h2 = new List<(string fungsi, string? ic, bool fungsipereskursampel)>();
            if (ui.Kendali is not null)
            {
                foreach (UiSinyal s in ui.Kendali)
                {
                    string net = s?.Net;
                    if (!DiagramLayout.HasText(net)) continue;
                    // A signal that starts in this group is outgoing. With no planned path, it
                    // gets no IC and no source.
                    bool i3 = s.Dari == this.GroupKey;
                    string? j3, k3;
                    List<string>? l3;
                    if (f.TryGetValue(net, out UiJalur? jk3))
                    {
                        j3 = jk3.Ic; k3 = DiagramLayout.HasText(jk3.Asal) ? jk3.Asal : net; l3 = NonEmpty(jk3.Seri);
                    }
                    else if (i3) { j3 = null; k3 = null; l3 = null; }
                    else { (j3, k3, l3) = this.ResolveSource(net, s.Dari, f); }
                    string m3 = s.Fungsi ?? "";
                    // Outgoing and incoming signals with the same function and IC are kept apart
                    // because the flag is part of the key.
                    var n3 = (m3, j3, i3);
                    // h2 keeps the order in which keys were first seen, so output does not depend
                    // on dictionary enumeration.
                    if (!g2.TryGetValue(n3, out var o3)) { g2[n3] = o3 = new List<(string, string?, List<string>?)>(); h2.Add(n3); }
                    o3.Add((net, k3, l3));
                }
            }
            foreach (var n3 in h2)
            {
                List<(string net, string? sumber, List<string>? seri)> o3 = g2[n3];
                (string fungsi, string? ic, bool fungsipereskursampel) = n3;
                string p3 = DiagramLayout.HasText(fungsi) ? fungsi : "Sinyal";
                // Two signals stay separate symbols. Three or more become one symbol whose Weight
                // is the count; for example, 4 resets give the label "Reset · 4".
                if (o3.Count >= 3)
                {
                    // tiga sinyal atau lebih → satu simbol gabungan
                    this.Entries.Add(new DiagramItem
                    {
                        Id = e + "KENDALI",
                        Net = null,
                        Nets = o3.Select(t => t.net).ToList(),
                        Label = p3 + " · " + o3.Count,
                        Origin = ic,
                        Targets = o3.Select(t => DiagramLayout.HasText(t.sumber) ? t.sumber! : t.net).ToList(),
                        Paths = null,
                        IsOutgoing = fungsipereskursampel,
                        Kind = "kendali",
                        Weight = o3.Count,
                        Tooltip = p3 + ": " + string.Join(", ", o3.Select(t => t.net)),
                    });
                }
                else
                {
                    foreach ((string net, string? sumber, List<string>? seri) in o3)
                    {
                        this.Entries.Add(new DiagramItem
                        {
                            Id = e + "KENDALI",
                            Net = net,
                            Label = net,
                            Origin = ic,
                            Targets = new List<string> { DiagramLayout.HasText(sumber) ? sumber! : net },
                            Paths = seri,
                            IsOutgoing = fungsipereskursampel,
                            Kind = "kendali",
                            Weight = 1,
                            Tooltip = p3 + " · " + net,
                        });
                    }
                }
            }

            // bus berlabel → satu simbol per IC asal
            if (ui.Data is not null)
            {
                foreach (UiBus b in ui.Data)
                {
                    var h3 = b?.Net?.Where(DiagramLayout.HasText).ToList();
                    if (h3 is null || h3.Count == 0) continue;
                    bool i3 = b!.Dari == this.GroupKey;
                    var j3 = new Dictionary<string, List<(string net, string? sumber, List<string>? seri)>>(StringComparer.Ordinal);
                    var k3 = new List<string>();
                    foreach (string l3 in h3)
                    {
                        UiJalur? m3;
                        f.TryGetValue(l3, out m3);
                        string? n3 = m3 != null ? m3.Ic : (DiagramLayout.HasText(b.Dari) && b.Dari != this.GroupKey ? b.Dari : null);
                        string o3 = m3 != null ? (DiagramLayout.HasText(m3.Asal) ? m3.Asal : l3) : l3;
                        // "\0" is a dictionary key standing in for a null IC, since the key cannot
                        // be null. It is turned back into null below.
                        string p3 = n3 ?? "\0";
                        if (!j3.ContainsKey(p3)) { j3[p3] = new List<(string, string?, List<string>?)>(); k3.Add(p3); }
                        j3[p3].Add((l3, o3, m3 != null ? NonEmpty(m3.Seri) : null));
                    }
                    string l4 = DiagramLayout.HasText(b.Nama) ? b.Nama! : "Data";
                    foreach (string m3 in k3)
                    {
                        var n3 = j3[m3];
                        string? o3 = m3 == "\0" ? null : m3;
                        if (n3.Count == 1)
                        {
                            // A sumber is always set when nets are grouped, so the non-null
                            // assertion here always holds.
                            this.Entries.Add(new DiagramItem { Id = e + "BUS", Net = n3[0].net, Label = n3[0].net, Origin = o3, Targets = new List<string> { n3[0].sumber! }, Paths = n3[0].seri, IsOutgoing = i3, Kind = "data", Weight = 1, Tooltip = l4 + " · " + n3[0].net });
                        }
                        else
                        {
                            this.Entries.Add(new DiagramItem { Id = e + "BUS", Net = null, Nets = n3.Select(t => t.net).ToList(), Label = l4 + " · " + n3.Count, Origin = o3, Targets = n3.Select(t => t.sumber!).ToList(), Paths = null, IsOutgoing = i3, Kind = "data", Weight = n3.Count, Tooltip = l4 + ": " + string.Join(", ", n3.Select(t => t.net)) });
                        }
                    }
                }
            }
        }

        return this;
    }

    /// <summary>
    /// Susun graf: buat kelompok simbol, urutkan per kelompok dan prioritas asal, lalu tambahkan simpulnya.
    /// </summary>
    public NetGraph ToNetGraph(float c, IList<string>? d = null)
    {
        var g = new NetGraph(
            this.NodeKey!,
            this.GroupKey!.Contains("|") ? DisplayName(this.Elements[0]) : this.GroupKey,
            string.Join(" · ", this.Elements.Select(DisplayName)),
            null,
            c);
        var i = new List<string>();
        foreach (BlockUi ui in this.Elements)
            if (ui.Ic is not null)
                foreach (string ic in ui.Ic)
                    if (ic is not null && !i.Contains(ic)) i.Add(ic);

        g.Caption = i.Count > 0 ? "IC " + string.Join(" ", i) : Bahasa.Translate("konektor");
        var prioritisitem = new Dictionary<string, int>(StringComparer.Ordinal);
        if (d is not null)
        {
            for (int i2 = 0; i2 < d.Count; i2++)
            {
                // Position in d sets the origin priority. For a repeated IC, the later index wins.
                if (d[i2] is not null) prioritisitem[d[i2]] = i2;
            }
        }
        // All groups are created first, in the order Entries are listed, so group order does not
        // follow the sort below.
        foreach (DiagramItem n in this.Entries)
            g.FindOrAddGroup(n.Id!);
        foreach ((DiagramItem pl, _) in this.Entries
            .Select((t, i) => (t, i))
            .OrderBy(x => x.t.Id, StringComparer.Ordinal)
            .ThenBy(x => !DiagramLayout.HasText(x.t.Origin) ? 1000 : (prioritisitem.TryGetValue(x.t.Origin!, out int r) ? r : 999))
            .ThenBy(x => x.i)) // urutan alir DETERMINISTIK (kelompok simbol, pin berprioritas dulu)
        {
            // A combined symbol takes the first member name that is not yet a node. If every
            // member is already drawn, the symbol is dropped.
            if (pl.Net is null) pl.Net = g.FirstUnusedName(pl.Nets!);
            if (pl.Net is null) continue;
            string m = DiagramLayout.JoinFirstTwo(pl.Paths);
            if (DiagramLayout.HasText(pl.Origin)) m = (m.Length > 0 ? m + " · " : "") + pl.Origin;
            // The origin is passed as both origin and resolved, so it becomes the node's label and
            // its target.
            g.AddNode(pl.Id!, pl.Net, pl.Label, m, pl.Tooltip, false, pl.Origin, pl.Nets, null, null, pl.Origin);
        }
        return g;
    }

    private (string? ic, string? sumber, List<string>? seri) ResolveSource(string net, string? asal, Dictionary<string, UiJalur> peta)
    {
        // A planned path wins over the declared "Dari". A net with no path whose source is this
        // group resolves to nothing.
        if (peta.TryGetValue(net, out UiJalur? t))
            return (t.Ic, DiagramLayout.HasText(t.Asal) ? t.Asal : net, NonEmpty(t.Seri));

        if (DiagramLayout.HasText(asal) && asal != this.GroupKey)
            return (asal, net, null);
        return (null, null, null);
    }
}
