/*
 * Scores comparison evidence from two factors, the share of points inside the band and a shape fit
 * of one minus the clamped normalized RMSE. These are mixed by two weights that must be
 * non-negative and sum to 1. Every constructor ends in the weight-checking one, which also records
 * the weights in the descriptor. ScoreSegment gives each segment a 0–100 score, and Combine
 * averages set segment scores weighted by points compared.
 */
using System;
using System.Collections.Generic;
using Valrorio.Core.Config;

namespace Valrorio.Core.Similarity;

/// <summary>
/// Kaalutud skoor: ribasse jäävate punktide osakaal ja kuju sobivus (normaliseeritud RMSE).
/// </summary>
public sealed class WeightedBandScoreModel : IWaveScoreModel
{
    public const string ModelId = "weighted_band";
    public const string ModelVersion = "0.1.0";

    private readonly decimal _inBandWeight;
    private readonly decimal _shapeWeight;
    private readonly ScoreModelDescriptor _descriptor;

    public WeightedBandScoreModel()
        : this(0.6m, 0.4m)
    {
    }

    public WeightedBandScoreModel(ValrorioConfig config)
        : this(
            GetWeight(config, "compare.wave_in_band_weight", 0.6m),
            GetWeight(config, "compare.wave_shape_weight", 0.4m))
    {
    }

    private static decimal GetWeight(ValrorioConfig config, string key, decimal constant)
        => config != null ? (decimal)config.Get(key) : constant;

    public WeightedBandScoreModel(decimal inBandWeight, decimal shapeWeight)
    {
        if (inBandWeight < 0 || shapeWeight < 0)
            throw new ArgumentOutOfRangeException(nameof(inBandWeight), "Weights must not be negative.");
        decimal sum = inBandWeight + shapeWeight;
        // The 0.000001 tolerance allows slight rounding slack, but 0.7 and 0.4 sum to 1.1 and
        // throw.
        if (Math.Abs(sum - 1m) > 0.000001m)
            throw new ArgumentException(
                $"Weights must sum to exactly 1. Currently {sum}.", nameof(inBandWeight));

        _inBandWeight = inBandWeight;
        _shapeWeight = shapeWeight;

        _descriptor = new ScoreModelDescriptor(ModelId, ModelVersion);
        _descriptor.Parameters["w_in_band"] = inBandWeight;
        _descriptor.Parameters["w_shape"] = shapeWeight;
    }

    public ScoreModelDescriptor Descriptor => _descriptor;

    /// <summary>
    /// Ühe segmendi tõendist arvutatakse skoor 0–100. Teguriteks on
    /// <c>in_band_ratio</c> ja <c>1 - clamp01(normalized_rmse)</c>.
    /// </summary>
    public decimal ScoreSegment(SegmentEvidence evidence)
    {
        if (evidence == null) throw new ArgumentNullException(nameof(evidence));
        // A segment with no compared points scores 0 without its ratios being read.
        if (evidence.PointsCompared <= 0) return 0m;

        // Num maps NaN to the fallback and clamps to 0..1 before the decimal cast, which would
        // throw on NaN or infinity; a NaN RMSE falls back to 1, giving a shape fitness of 0.
        decimal inBand = Clamp01((decimal)Num(evidence.InBandRatio, 0.0));
        decimal rmseFitness = 1m - Clamp01((decimal)Num(evidence.NormalizedRmse, 1.0));

        // For example, in-band 0.9 and RMSE 0.2 with the default weights give 100 × (0.6 × 0.9 +
        // 0.4 × 0.8) = 86.
        decimal score = 100m * (_inBandWeight * inBand + _shapeWeight * rmseFitness);
        return ClampScore(score);
    }

    public decimal Combine(IList<SegmentEvidence> segments)
    {
        if (segments == null) throw new ArgumentNullException(nameof(segments));

        decimal weighted = 0m;
        decimal totalWeight = 0m;
        for (int i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            // Segments with no points, no score or non-positive duration are skipped. The rest are
            // weighted by PointsCompared, so 80 over 100 points and 50 over 300 points combine to
            // 57.5.
            if (seg.PointsCompared <= 0) continue;

            if (!seg.Score.HasValue) continue;
            decimal s = seg.Score.Value;
            if ((decimal)seg.DurationSeconds <= 0m) continue;

            decimal w = seg.PointsCompared;
            weighted += s * w;
            totalWeight += w;
        }
        // If no segment qualifies the result is 0, and the average is not rounded here.
        if (totalWeight <= 0m) return 0m;
        return ClampScore(weighted / totalWeight);
    }

    private static double Num(double value, double fallback)
    {
        if (double.IsNaN(value)) return fallback;
        return value < 0.0 ? 0.0 : (value > 1.0 ? 1.0 : value);
    }

    private static decimal Clamp01(decimal v) => v < 0m ? 0m : (v > 1m ? 1m : v);

    private static decimal ClampScore(decimal v) => v < 0m ? 0m : (v > 100m ? 100m : v);
}
