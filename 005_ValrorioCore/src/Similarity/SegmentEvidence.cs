/*
 * Holds the outcome of a wave comparison: per-segment evidence with measured and reference figures
 * and a score, a descriptor naming the score model and its parameters, and an overall result that
 * gathers the segments. Duration, peak and mean deltas, the point total and the worst segment are
 * computed from the stored fields on each read rather than kept.
 */
using System;
using System.Collections.Generic;

namespace Valrorio.Core.Similarity;

/// <summary>
/// Ühe segmendi võrdluse tulemus. See on audit-kirje, mitte üks skalaar:
/// kui skoor väheneb, peab sellest näha olema, KUS mõõdetud kõver viitest kõrvale kaldus.
/// </summary>
public sealed class SegmentEvidence
{
    public string SegmentId { get; set; }
    public string Label { get; set; }
    public double StartSeconds { get; set; }
    public double EndSeconds { get; set; }
    /// <summary>
    /// This is derived on every read and comes out negative if EndSeconds is below StartSeconds.
    /// </summary>
    public double DurationSeconds { get { return EndSeconds - StartSeconds; } }
    public int PointsCompared { get; set; }
    public double InBandRatio { get; set; }
    public double NormalizedRmse { get; set; }
    public double DeviationFromBandEdge { get; set; }
    public DeviationDirection DeviationDirection { get; set; }
    public double PeakMeasuredMilliAmps { get; set; }
    public double PeakReferenceMilliAmps { get; set; }
    public double MeanMeasuredMilliAmps { get; set; }
    public double MeanReferenceMilliAmps { get; set; }
    public decimal? Score { get; set; }
    /// <summary>
    /// The delta is positive when the measurement exceeds the reference, e.g. peaks of 120 and 100
    /// mA give +20.
    /// </summary>
    public double PeakDeltaMilliAmps { get { return PeakMeasuredMilliAmps - PeakReferenceMilliAmps; } }
    public double MeanDeltaMilliAmps { get { return MeanMeasuredMilliAmps - MeanReferenceMilliAmps; } }
}

/// <summary>
/// Skoori tekitanud mudeli id, versioon ja parameetrid, et skoori saaks reprodutseerida.
/// </summary>
public sealed class ScoreModelDescriptor
{
    public string Id { get; set; }
    public string Version { get; set; }
    /// <summary>
    /// The setter is private, so the dictionary object is fixed at construction, but its entries
    /// can be added or changed; keys compare ordinally, so case matters.
    /// </summary>
    public Dictionary<string, decimal> Parameters { get; private set; }

    public ScoreModelDescriptor(string id, string version)
    {
        Id = id;
        Version = version;
        Parameters = new Dictionary<string, decimal>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Renders as id, a space, 'v' and the version, e.g. "weighted_band v0.1.0".
    /// </summary>
    public override string ToString() => $"{Id} v{Version}";
}

public sealed class WaveComparisonResult
{
    public ComparabilityVerdict Comparability { get; set; }

    /// <summary>
    /// Üldskoor 0..100. NULL, kui võrdlust ei saanud teha — mitte 0.
    /// </summary>
    public decimal? Score { get; set; }

    public ScoreModelDescriptor ScoreModel { get; set; }
    public List<SegmentEvidence> Segments { get; private set; }

    public double TimingShiftSeconds { get; set; }
    public bool TimingShiftClamped { get; set; }

    public int ReferenceUnitCount { get; set; }

    public string ReferencePackVersion { get; set; }

    public string DeviceId { get; set; }
    public string Scenario { get; set; }
    public string EngineVersion { get; set; }

    /// <summary>
    /// Comparability and Segments start non-null, so callers can read or append to them without
    /// checks.
    /// </summary>
    public WaveComparisonResult()
    {
        Comparability = new ComparabilityVerdict();
        Segments = new List<SegmentEvidence>();
    }

    public bool IsScored { get { return Score.HasValue; } }

    public int TotalPointsCompared
    {
        get
        {
            int total = 0;
            for (int i = 0; i < Segments.Count; i++) total += Segments[i].PointsCompared;
            return total;
        }
    }

    /// <summary>
    /// Suurima kõrvalekaldega segment — keskendab analüüsi (triage) kohe sinna.
    /// </summary>
    public SegmentEvidence WorstSegment()
    {
        // Segments within the band never count. Among the rest the largest DeviationFromBandEdge
        // wins, and because the comparison is strict a tie keeps the earlier segment. Null is
        // returned when the list is empty or every segment is within band.
        SegmentEvidence worst = null;
        for (int i = 0; i < Segments.Count; i++)
        {
            SegmentEvidence s = Segments[i];
            if (s.DeviationDirection == DeviationDirection.WithinBand) continue;
            if (worst == null || s.DeviationFromBandEdge > worst.DeviationFromBandEdge) worst = s;
        }
        return worst;
    }
}
