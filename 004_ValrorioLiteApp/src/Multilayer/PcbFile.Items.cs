namespace Valrorio.Lite.App.Multilayer;

public sealed class Pad
{
    public string Number { get; init; } = "";

    /// <summary>net name; empty when un-netted</summary>
    public string Net { get; init; } = "";

    /// <summary>
    /// Board coordinates in millimetres, matching the pad centroid the owning Component computes
    /// from these values.
    /// </summary>
    public float X { get; init; }
    public float Y { get; init; }

    /// <summary>first size axis; the SMD pad occupies SizeA · SizeB</summary>
    public float SizeA { get; init; }
    public float SizeB { get; init; }

    /// <summary>graphic file-name; <c>"?"</c> means Mentor's empty-shape placeholder</summary>
    public string Source { get; init; } = "?";

    /// <summary>
    /// Left null until assigned, so a Pad created without an Owner throws on first dereference.
    /// </summary>
    public Component Owner { get; init; } = null!;
    public PadShape Shape { get; init; }

    /// <summary>degrees, lifted from the X-file field 7 shape-index line</summary>
    public float Angle { get; init; }

    /// <summary>ref-point Meas string — the diode drop as "D:x.xxx  R:y.yy", or "" when not measured</summary>
    public string Meas { get; init; } = "";

    /// <summary>
    /// Set and read only inside this assembly; the shown code never touches them.
    /// </summary>
    internal int pinOrder;
    internal int pinGroup;

    /// <summary>diode forward drop in volts, or <c>""</c> when this ref-point was not measured</summary>
    public string Dioda
    {
        get
        {
            // Any Meas not starting with "D:" gives "", so a resistance-only reading counts as
            // unmeasured here.
            if (!Meas.StartsWith("D:"))
            {
                return "";
            }

            // Takes the text between "D:" and the first double space, so "D:0.512  R:3.40" gives
            // "0.512"; with no double space the whole remainder is returned.
            string dv = Meas.Substring(2).Split("  ")[0];
            return dv;
        }
    }

    /// <summary>This pad is a ground probe point — net <c>GND</c> or its <c>GND_n</c> variants.</summary>
    public bool IsGnd => Net == "GND" || Net.StartsWith("GND_");
}

/// <summary>
/// One copper segment.
/// </summary>
public sealed class Trace
{
    /// <summary>1-based copper-layer number</summary>
    public int Layer { get; init; }

    /// <summary>
    /// Endpoints are unordered; a segment may run either way.
    /// </summary>
    public float X1 { get; init; }
    public float Y1 { get; init; }
    public float X2 { get; init; }
    public float Y2 { get; init; }

    /// <summary>line width in millimetres</summary>
    public float Width { get; init; }
    public string Net { get; init; } = "";
}

/// <summary>
/// Through-hole — or blind/buried — via, read from a Mentor X-file <c>V:</c> record.
/// </summary>
public sealed class Via
{
    /// <summary>position of the drill centre (the X-file stores the outermost-layer position)</summary>
    public float X { get; init; }
    /// <summary>
    /// Same frame as pad positions, so vias and pads can be matched by coordinate.
    /// </summary>
    public float Y { get; init; }

    /// <summary>outer copper-point diameter in millimetres</summary>
    public float Size { get; init; }
    public string Net { get; init; } = "";

    /// <summary>first copper layer the barrel connects (1-based)</summary>
    public int From { get; init; }

    /// <summary>last copper layer the barrel connects (1-based)</summary>
    public int To { get; init; }

    /// <summary>True when the barrel spans <paramref name="layer"/>; a <see cref="From"/> of 0 spans every layer.</summary>
    public bool Spans(int layer)
    {
        // From == 0 is a wildcard that ignores To, so a via with From 0 and To 3 still spans layer
        // 8.
        return (From == 0) || (layer >= From && layer <= To);
    }
}

/// <summary>
/// One drill hole, from the X-file <c>H:</c> records.
/// </summary>
/// <param name="X">position of the hole centre</param>
/// <param name="Y">position of the hole centre</param>
/// <param name="Outer">outer diameter, in millimetres</param>
/// <param name="Inner">inner diameter, in millimetres (0 when none)</param>
public sealed record Hole(float X, float Y, float Outer, float Inner);

/// <summary>
/// One 90° hinge fold across the primary view: the X-file <c>W:</c> rectangle <c>MinX,MaxX,MinY,MaxY</c>
/// is where the panel lies flat when the fold is left closed, and <c>ToMinX</c> is the new position of the
/// rectangle's left edge once the fold has opened — the section is mirrored about the line
/// x = ToMinX + (MaxX − x), taking X ToMinX..ToMinX+width, while Y is unchanged.
/// <c>Loop</c> stamps the panes of a repeated section.
/// </summary>
public sealed record Fold(float MinX, float MaxX, float MinY, float MaxY, float ToMinX, int Loop)
{
    /// <summary>pad-centre tolerance in millimetres — a true fold line sits inside the folded pads</summary>
    private const float Tol = 0.2f;

    /// <summary>This point lies within the folded-closed rectangle.</summary>
    public bool Contains(float x, float y) => (x >= MinX - Tol && x <= MaxX + Tol && y >= MinY - Tol && y <= MaxY + Tol);

    /// <summary>Where <paramref name="x"/> lands once this fold has opened (the X mirror above).</summary>
    public float MapX(float x) => ToMinX + (MaxX - x);

    /// <summary>This point lies within the folded-OPEN rectangle — the region the repeat lands on.</summary>
    public bool ContainsTop(float x, float y) =>
        (x >= ToMinX - Tol && x <= ToMinX + (MaxX - MinX) + Tol && y >= MinY - Tol && y <= MaxY + Tol);
}
