/*
 * Holds small predicates for LINQ queries in the diagram builder: each class keeps the values a
 * lambda would otherwise capture in public fields, and its methods test an item, entry or node key
 * against them. Callers set the fields before passing a method as a delegate.
 */
using System.Collections.Generic;
using System.Linq;
using App.Analysis.Pmic;
using static Valrorio.Lite.App.Analysis.BerkasPmic;

namespace PmicDiagram;

internal static partial class UiMapDiagramBuilder
{
    private sealed class NetMatcher
    {
        public (string Ic, string Source, string Net) Net;

        /// <summary>
        /// Matches a connector when any of its entries originates from this link's load chip.
        /// </summary>
        internal bool UsesNet((string, UiGroupBuilder) entry)
        {
            // A connector with no entries never matches.
            return entry.Item2.Entries.Any(MatchesNet);
        }

        /// <summary>
        /// Compares Origin with Net.Ic only, by ordinal string equality.
        /// </summary>
        internal bool MatchesNet(UiGroupBuilder.DiagramItem item) => item.Origin == Net.Ic;
    }

    private sealed class NetNameFilter
    {
        public string NetName;

        internal bool HasNetName(UiGroupBuilder.DiagramItem item) => item.Origin == NetName;
    }

    private sealed class BusEntryFilter
    {
        public (string Ic, string Source, string Function, string Net) Entry;

        internal bool MatchesTarget((string, List<string>) entry)
        {
            // Matches on the tuple's first element alone; the list is not read.
            return entry.Item1 == Entry.Function;
        }
    }

    private sealed class PowerGroupFilter
    {
        public string GroupName;
        public DiagramContext Context;

        /// <summary>
        /// Keys come from the node maps filled during layout, so NodeKind and NodeSide must hold
        /// every key in Nodes.
        /// </summary>
        internal bool IsConnectorOf(string key) => Context.NodeKind[key] == "kon" && Context.NodeSide[key] == GroupName;

        /// <summary>
        /// Same lookup as IsConnectorOf, but requires the "ui" kind tag.
        /// </summary>
        internal bool IsUiOfGroup(string key) => Context.NodeKind[key] == "ui" && Context.NodeSide[key] == GroupName;
    }

    private sealed class NodeMatchFilter
    {
        public string Key;
        public DiagramContext Context;

        /// <summary>
        /// Compares the Key of the node stored under the given key.
        /// </summary>
        internal bool IsSameNodeKey(string key) => Context.Nodes[key].Key == Key;
    }

    private sealed class CostCalculator
    {
        public NetGraph Node;
        public DiagramContext Context;

        /// <summary>
        /// Binds Node so the cost can serve as a one-argument selector over pins.
        /// </summary>
        internal double Cost(BoardDiagram.NetPin pin) => Context.NetCost(Node, pin);
    }
}
