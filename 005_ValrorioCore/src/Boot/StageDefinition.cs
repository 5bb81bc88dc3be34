namespace Valrorio.Core.Boot;

/// <summary>
/// The reference's own choice of how one stage's boundary is drawn.
/// </summary>
public sealed class StageDefinition
{
    /// <summary>Identifier of the stage this defines; matches <see cref="StageSignature.StageKey"/>.</summary>
    public string StageKey { get; set; }

    /// <summary>Position in the expected boot-flow order.</summary>
    public int Ordinal { get; set; }

    /// <summary>Display-name identifier, not a literal.</summary>
    public string DisplayNameId { get; set; }

    public BoundaryKind BoundaryKind { get; set; }

    /// <summary>Boundary threshold, in mA.</summary>
    public double BoundaryThresholdMilliAmps { get; set; }

    /// <summary>Required slope magnitude, in mA per ms.</summary>
    public double BoundarySlopeMilliAmpsPerMs { get; set; }

    /// <summary>Minimum time the condition must hold, in ms.</summary>
    public double BoundaryMinHoldMs { get; set; }

    /// <summary>
    /// Whether the absence of this stage can be told apart in a measured boot.
    /// </summary>
    public bool AbsenceDiscriminable { get; set; }

    public StageDefinition()
    {
        // RisingEdge with a 5 ms hold is the default boundary until a definition sets another.
        BoundaryKind = BoundaryKind.RisingEdge;
        BoundaryMinHoldMs = 5;
        // False by default, so a stage's absence is not treated as detectable unless the
        // definition says so.
        AbsenceDiscriminable = false;
    }
}
