namespace Valrorio.Lite.App.Multilayer;

// BoardSide: one declaration, in PcbModel.cs (this copy repeated it without Unknown and Both).

/// <summary>A placed component — a RefDes, its footprint, and the pads that belong to it.</summary>
public sealed class Component
{
    /// <summary>body area, in square millimetres, above which a component counts as a big body</summary>
    public const float BigBodyMm2 = 2f;

    /// <summary>
    /// Internal marker with no meaning in the shown code.
    /// </summary>
    internal bool flagged;

    public string RefDes { get; internal set; } = "";
    public string Footprint { get; internal set; } = "";
    public BoardSide Side { get; internal set; } = BoardSide.Top;

    /// <summary>this component's pads</summary>
    public List<Pad> Pads { get; } = new List<Pad>();

    /// <summary>
    /// The footprint's declared body outline (its <c>OUTLINE</c> element) — segments in millimetres, on
    /// the side the component sits.  Empty when the footprint declared no outline worth reading.
    /// </summary>
    public List<(float x1, float y1, float x2, float y2)> Outline { get; } = new List<(float x1, float y1, float x2, float y2)>();

    /// <summary>bounding box of <see cref="Outline"/>, or unset when the footprint declared none</summary>
    public (float x1, float y1, float x2, float y2)? Body { get; private set; }

    /// <summary>this is a large flat body — recognised by body area alone</summary>
    public bool BigBody { get; private set; }

    internal void UpdateBody()
    {
        // Without segments the min/max seeds would survive, so Body and BigBody stay at their
        // previous values rather than being cleared.
        if (Outline.Count == 0)
        {
            return;
        }

        // Seeds make the first endpoint win every comparison; each segment contributes both ends,
        // so diagonal lines are covered.
        float x1 = float.MaxValue, y1 = float.MaxValue, x2 = float.MinValue, y2 = float.MinValue;
        foreach ((float ax, float ay, float bx, float by) in Outline)
        {
            x1 = Math.Min(x1, Math.Min(ax, bx));
            x2 = Math.Max(x2, Math.Max(ax, bx));
            y1 = Math.Min(y1, Math.Min(ay, by));
            y2 = Math.Max(y2, Math.Max(ay, by));
        }

        Body = (x1, y1, x2, y2);

        // Compares against a literal 2 rather than BigBodyMm2, so changing the constant alone
        // leaves this test unchanged. A 2 × 1.5 outline gives 3 mm² and counts as big.
        BigBody = ((x2 - x1) * (y2 - y1) > 2);
    }

    /// <summary>centroid of this component's pads (mm, board coordinates)</summary>
    public float CenterX { get; private set; }

    /// <summary>centroid of this component's pads (mm, board coordinates)</summary>
    public float CenterY { get; private set; }

    /// <summary>largest pad-to-centroid distance in millimetres — small for an integrated circuit, large for a socket</summary>
    public float Spread { get; private set; }

    /// <summary>refdes, or a placeholder for the few components a model leaves unnamed</summary>
    public string DisplayName => string.IsNullOrEmpty(RefDes) ? "(no refdes)" : RefDes;

    internal void UpdateCenter(float? ox = null, float? oy = null)
    {
        // An empty component takes the supplied origin, or 0 when none is given, and Spread keeps
        // its previous value because Max would throw on an empty list.
        if (Pads.Count == 0)
        {
            CenterX = ox.GetValueOrDefault();
            CenterY = oy.GetValueOrDefault();
            return;
        }

        // CenterX and CenterY must be set before Spread, which measures from them.
        CenterX = Pads.Average(p => p.X);
        CenterY = Pads.Average(p => p.Y);
        // A single pad gives 0; pads at (0,0) and (4,0) give centre (2,0) and spread 2.
        Spread = Pads.Max(p => MathF.Sqrt((p.X - CenterX) * (p.X - CenterX) + (p.Y - CenterY) * (p.Y - CenterY)));
    }
}
