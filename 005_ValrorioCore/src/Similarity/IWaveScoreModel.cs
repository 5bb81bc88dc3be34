namespace Valrorio.Core.Similarity;

/// <summary>
/// A versioned score model.
/// </summary>
public interface IWaveScoreModel
{
    /// <summary>Identity, weights, thresholds and score bands.</summary>
    ScoreModelDescriptor Descriptor { get; }

    /// <summary>Weighted wave score of one segment.</summary>
    decimal ScoreSegment(SegmentEvidence evidence);

    /// <summary>
    /// Weighted session score over the given segments.
    /// </summary>
    decimal Combine(IList<SegmentEvidence> segments);
}
