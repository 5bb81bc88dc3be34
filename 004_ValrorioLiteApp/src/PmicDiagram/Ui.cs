/*
 * Holds the assembled net graph for one symbol group and maps power nets to the IC refs that
 * supply them. NetGraph keeps groups of pins in insertion order. AddNode fills its name tables
 * (KnownNames, Seen, Mappings, Labels, Aliases, Resolved), which the lookup methods then read.
 * NetResolver builds its lookup tables from a BoardDocument once, in its constructor, and answers
 * FindPowerSource from them, following rail segments forward first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static Valrorio.Lite.App.Analysis.BerkasPmic;

namespace PmicDiagram;

/// <summary>Graf net hasil rakit: kelompok simbol beserta pin/simpulnya.</summary>
internal sealed class NetGraph
{
    public string Key;
    public string Label;
    public string Subtitle;
    public string? Caption;
    public string? Extra;
    public float Width;
    public string? Summary;
    public int Depth;
    public readonly List<BoardDiagram.ComponentGroup> Groups = new List<BoardDiagram.ComponentGroup>();
    /// <summary>
    /// Names that have a pin added without an alternative name; AddNode uses this set to skip
    /// duplicates, and FirstUnusedName uses it to pick free names.
    /// </summary>
    public readonly HashSet<string> KnownNames = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal);
    public readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal);
    /// <summary>
    /// Resolved holds, per name, the first of resolved, alias or origin that passes HasText.
    /// </summary>
    public readonly Dictionary<string, string> Resolved = new(StringComparer.Ordinal);
    public Dictionary<string, int> Ranks = new(StringComparer.Ordinal);
    /// <summary>
    /// Seen records every net handed to AddNode, including duplicates that get no new pin.
    /// </summary>
    public readonly HashSet<string> Seen = new(StringComparer.Ordinal);
    /// <summary>
    /// Mappings sends an alternative name to its net name and a plain name to itself; ResolveAlias
    /// reads it.
    /// </summary>
    public readonly Dictionary<string, string> Mappings = new(StringComparer.Ordinal);

    public NetGraph(string key, string label, string subtitle, string? caption, float width, string? extra = null)
    {
        this.Key = key;
        this.Label = label;
        this.Subtitle = subtitle;
        this.Caption = caption;
        this.Width = width;
        this.Extra = extra;
    }

    /// <summary>Kelompok bertajuk <paramref name="title"/>; dibuat kalau belum ada.</summary>
    public BoardDiagram.ComponentGroup FindOrAddGroup(string title)
    {
        // Linear scan by exact title; a new group is appended at the end, so groups keep their
        // creation order.
        foreach (BoardDiagram.ComponentGroup grup in this.Groups)
            if (grup.Title == title) return grup;

        var baru = new BoardDiagram.ComponentGroup { Title = title };
        this.Groups.Add(baru);
        return baru;
    }

    /// <summary>Tambahkan simpul ke kelompoknya; nama yang sudah ada tidak digandakan (kecuali dengan nama alternatif).</summary>
    public string? AddNode(string group, string? name, string? label, string? subtitle = null, string? note = null, bool dimmed = false,
        string? origin = null, IEnumerable<string>? nets = null, string? altName = null, string? alias = null, string? resolved = null)
    {
        // A non-empty nets list is recorded in Seen instead of name; name is recorded only when
        // nets is null or empty.
        List<string>? daftarnet = nets is not null ? nets.ToList() : null;
        if (daftarnet is not null && daftarnet.Count > 0)
        {
            foreach (string n in daftarnet)
                if (n is not null) this.Seen.Add(n);
        }
        else if (!string.IsNullOrEmpty(name))
        {
            this.Seen.Add(name);
        }

        // Example: resolved null, alias X and origin U3 give X; all three blank give null.
        string? tujuan = DiagramLayout.HasText(resolved) ? resolved : DiagramLayout.HasText(alias) ? alias : DiagramLayout.HasText(origin) ? origin : null;

        // With an alternative name, a pin is added and registered under that name even when the
        // net name is already known, and KnownNames is left unchanged.
        if (altName is not null)
        {
            this.FindOrAddGroup(group).Pins.Add(new BoardDiagram.NetPin
            {
                NetName = name,
                Label = label,
                Subtitle = subtitle,
                Note = note,
                IsDimmed = dimmed,
                AltName = altName,
            });
            this.Mappings[altName] = name!;
            if (alias is not null) this.Aliases[altName] = alias;
            if (tujuan is not null) this.Resolved[altName] = tujuan;
            return altName;
        }

        // A known plain name returns early: no second pin, and no table changes beyond Seen.
        if (!string.IsNullOrEmpty(name) && this.KnownNames.Contains(name)) return name;

        // A null or empty name still gets a pin, but it is registered in no table and is returned
        // as is.
        this.FindOrAddGroup(group).Pins.Add(new BoardDiagram.NetPin
        {
            NetName = name,
            Label = label,
            Subtitle = subtitle,
            Note = note,
            IsDimmed = dimmed,
        });
        if (!string.IsNullOrEmpty(name))
        {
            this.KnownNames.Add(name);
            this.Mappings[name] = name;
            // Labels keeps the origin so that FindNodeByLabel can find this node later.
            if (DiagramLayout.HasText(origin)) this.Labels[name] = origin!;
            if (alias is not null) this.Aliases[name] = alias;
            if (tujuan is not null) this.Resolved[name] = tujuan;
        }
        return name;
    }

    /// <summary>Nama simpul yang dipetakan ke <paramref name="name"/>, atau nama itu sendiri.</summary>
    public string? ResolveAlias(string? name)
    {
        // Unmapped or null names come back unchanged.
        if (name is null || !this.Mappings.TryGetValue(name, out string? hasil)) return name;
        return hasil;
    }

    /// <summary>Nama pertama yang belum menjadi simpul.</summary>
    public string? FirstUnusedName(IEnumerable<string> names)
    {
        // Order follows the input; null or empty entries are passed over, and null comes back when
        // every name is already a node.
        foreach (string n in names)
            if (!string.IsNullOrEmpty(n) && !this.KnownNames.Contains(n)) return n;
        return null;
    }

    /// <summary>Simpul (tanpa nama alternatif) yang berlabel <paramref name="label"/>.</summary>
    public string? FindNodeByLabel(string label)
    {
        foreach (BoardDiagram.ComponentGroup grup in this.Groups)
        {
            foreach (BoardDiagram.NetPin pin in grup.Pins)
            {
                // Matches only plain pins whose recorded origin label equals the given label
                // exactly; groups and pins are scanned in insertion order.
                if (pin.NetName is not null && pin.AltName is null && this.Labels.TryGetValue(pin.NetName, out string? l) && l == label)
                    return pin.NetName;
            }
        }
        return null;
    }

    /// <summary>Simpul pertama yang namanya ada di <paramref name="names"/>.</summary>
    public string? FindConnectedName(IEnumerable<string> names)
    {
        // The result follows pin order in the graph, not the order of names, and a pin's AltName
        // is matched in place of its NetName when set.
        var dicari = new HashSet<string>(names.Where(n => !string.IsNullOrEmpty(n)), StringComparer.Ordinal);
        foreach (BoardDiagram.ComponentGroup grup in this.Groups)
        {
            foreach (BoardDiagram.NetPin pin in grup.Pins)
            {
                string? nama = pin.AltName ?? pin.NetName;
                if (nama is not null && dicari.Contains(nama)) return nama;
            }
        }
        return null;
    }
}

/// <summary>Petakan net daya → ref IC yang menyuplainya.</summary>
internal sealed class NetResolver
{
    /// <summary>
    /// Rail by its own net; the first rail listed for a net wins, as in the other tables.
    /// </summary>
    private readonly Dictionary<string, Rail> jalurnet;
    private readonly Dictionary<string, string> penghantis = new(StringComparer.Ordinal);     // ruas rel → net rel asal
    private readonly Dictionary<string, string> outbound;   // net keluaran → ref IC regulatornya
    private readonly Dictionary<string, string> kontrak = new(StringComparer.Ordinal);        // jalur POWER keluar → IC pensupportnya

    public NetResolver(BoardDocument? skematik)
    {
        this.jalurnet = new Dictionary<string, Rail>(StringComparer.Ordinal);
        this.outbound = new Dictionary<string, string>(StringComparer.Ordinal);
        // A null document leaves all four tables empty, so FindPowerSource then returns null for
        // every net.
        if (skematik?.Rail is not null)
        {
            foreach (Rail r in skematik.Rail)
            {
                if (r is null || !DiagramLayout.HasText(r.Net)) continue;
                if (!this.jalurnet.ContainsKey(r.Net)) this.jalurnet[r.Net] = r;
                if (r.Ruas is not null)
                    foreach (string leg in r.Ruas)
                        if (leg is not null && !this.penghantis.ContainsKey(leg)) this.penghantis[leg] = r.Net;
            }
        }
        if (skematik?.Ic is not null)
        {
            foreach (ChipEntry ic in skematik.Ic)
                if (ic?.Keluar is not null)
                    foreach (string leg in ic.Keluar)
                        if (leg is not null && !this.outbound.ContainsKey(leg)) this.outbound[leg] = ic.Ref;
        }
        if (skematik?.Baris is not null)
        {
            foreach (Baris b in skematik.Baris)
            {
                // Only rows with section POWER and direction out, and with text in both net name
                // and IC, become fallback entries.
                if (b is null || b.Bagian != "POWER" || b.Arah != "out" || !DiagramLayout.HasText(b.Netname) || !DiagramLayout.HasText(b.Ic)) continue;
                if (!this.kontrak.ContainsKey(b.Netname)) this.kontrak[b.Netname] = b.Ic;
            }
        }
    }

    private string HulurutForward(string net)
    {
        // Follows segment-to-rail links for at most six steps, stopping when a net has no link or
        // links to itself; the cap ends loops. Example: links A→B and B→C turn A into C, and a
        // loop A→B→A stops after six steps back at A.
        for (int i = 0; i < 6; i++)
        {
            if (!this.penghantis.TryGetValue(net, out string? maju) || maju == net) break;
            net = maju;
        }
        return net;
    }

    /// <summary>Ref IC yang suppliesnya jalur <paramref name="net"/>, atau null kalau bukan jalur berucap.</summary>
    public string? FindPowerSource(string net)
    {
        if (net is null) return null;
        // The rail is looked up by the net itself first, then by where its segment chain ends.
        if (!this.jalurnet.TryGetValue(net, out Rail? r)) this.jalurnet.TryGetValue(this.HulurutForward(net), out r);
        // A rail without Dari text falls through to the regulator output table, which is keyed by
        // the original net rather than the forwarded one, and then to the POWER out rows.
        if (r is not null && DiagramLayout.HasText(r.Dari)) return r.Dari;
        if (this.outbound.TryGetValue(net, out string? iref) && DiagramLayout.HasText(iref)) return iref;
        return this.kontrak.TryGetValue(net, out string? k) && DiagramLayout.HasText(k) ? k : null;
    }
}
