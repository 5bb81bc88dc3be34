/*
 * Two plain data holders with no methods: one records a numbered text, whether it was found, and
 * where, and the other records a phase's segment range and its start and end times.
 */
using System.Text.Json;
using Valrorio.Core;
using SkiaSharp;
using ScottPlot;
using System.Collections.Concurrent;
using Valrorio.Reference;

namespace Valrorio.Lite.App.Analysis;

public sealed class PhaseAnchor
{
    public int Number;
    public string Text;
    public bool Found;
    public string Label = "";
    /// <summary>
    /// Defaults of -1 here and NaN on the doubles keep unset values distinct from segment 0 or time
    /// 0.
    /// </summary>
    public int Segment = -1;
    public double AtMilliseconds = double.NaN;
    public string Evidence = "";
    public double DataranMulaiMs = double.NaN;
    public double ArasMa = double.NaN;
    public double ArasSebelumMa = double.NaN;
}

public sealed class PhaseSpan
{
    public int Phase;
    public string Name;
    public int FirstSegment;
    public int LastSegment;
    public double StartMilliseconds;
    public double EndMilliseconds;
}
