namespace Valrorio.Core.Boot
{
    /// <summary>
    /// The kind of boundary a candidate marks.
    /// </summary>
    public enum BoundaryKind
    {
        /// <summary>Level increase at a change point.</summary>
        RisingEdge,

        /// <summary>Level decrease at a change point.</summary>
        FallingEdge,

        /// <summary>Gradient increase: a ramp beginning.</summary>
        PlateauOnset,

        /// <summary>Distinctive local dip.</summary>
        Trough,

        /// <summary>Peak deviation above local level.</summary>
        Spike
    }
}
