using System;
using System.Collections.Generic;
using Valrorio.Core.Config;
using Valrorio.Core.Reference;

namespace Valrorio.Core.Similarity
{
    /// <summary>
    /// Scores a measured wave against a reference profile.
    /// </summary>
    /// <remarks>
    /// The score reads the gap between the measured value and the per-time reference band, in band
    /// widths.
    ///
    /// The timing search is deliberately small and fixed, so that it measures behavior rather than
    /// scheduling.
    /// </remarks>
    public sealed class WaveComparator
    {
        /// <summary>
        /// Engine identity, recorded in every result.
        /// </summary>
        public const string EngineVersion = "0.1.0";

        /// <summary>
        /// Fraction of the reference length that the timing search may shift a capture by, in either
        /// direction. Externalized to the
        /// <c>compare.wave_max_shift_fraction</c> configuration key (default 0.05).
        /// </summary>
        public const double MaxShiftFraction = 0.05;

        private readonly IWaveScoreModel _scoreModel;
        private readonly double _maxShiftFraction;

        public WaveComparator()
            : this(new WeightedBandScoreModel())
        {
        }

        public WaveComparator(IWaveScoreModel scoreModel)
            : this(scoreModel, MaxShiftFraction)
        {
        }

        /// <summary>
        /// Externalizes the comparator's named tunables through a ValrorioConfig handle. A null config
        /// falls back to this type's documented default.
        /// </summary>
        public WaveComparator(Valrorio.Core.Config.ValrorioConfig config)
            : this(new WeightedBandScoreModel(config), config == null ? MaxShiftFraction : config.Get("compare.wave_max_shift_fraction"))
        {
        }

        /// <summary>
        /// Scores with an explicit timing-search limit as well as an explicit score model.
        /// </summary>
        /// <param name="scoreModel">The score model; never null.</param>
        /// <param name="maxShiftFraction">
        /// Timing-search limit as a fraction of the reference length, in (0, 1].
        /// <see cref="MaxShiftFraction"/> is the published default.
        /// </param>
        public WaveComparator(IWaveScoreModel scoreModel, double maxShiftFraction)
        {
            if (scoreModel == null)
            {
                throw new ArgumentNullException("scoreModel");
            }
            // The NaN test is required because every comparison with NaN is false, so NaN would
            // pass the two range tests.
            if (maxShiftFraction <= 0 || maxShiftFraction > 1 || double.IsNaN(maxShiftFraction))
            {
                throw new ArgumentOutOfRangeException("maxShiftFraction",
                    "Shift search limit must be above 0 and at most 1.");
            }

            _scoreModel = scoreModel;
            _maxShiftFraction = maxShiftFraction;
        }

        /// <summary>
        /// The shift-search limit actually in force; recorded on every scored result's model
        /// descriptor and surfaced here so the applicable value is never a guess.
        /// </summary>
        public double EffectiveMaxShiftFraction { get { return _maxShiftFraction; } }

        /// <summary>
        /// Compares one measured wave against the reference. The profile is consulted only after the
        /// conditions match, because scoring an incomparable capture against its band would
        /// manufacture a match the data does not support.
        /// </summary>
        public WaveComparisonResult Compare(MeasuredWave measured, WaveReferenceProfile profile,
            ComparabilityInput comparabilityInput)
        {
            if (measured == null)
            {
                throw new ArgumentNullException("measured");
            }
            if (comparabilityInput == null)
            {
                throw new ArgumentNullException("comparabilityInput");
            }

            var result = new WaveComparisonResult();
            result.EngineVersion = EngineVersion;
            result.ScoreModel = DescribeScoreModel();

            // Recorded on every result, including refusals, so an incomparable capture's result
            // still names the reference it was refused against.
            if (profile != null)
            {
                result.DeviceId = profile.DeviceId;
                result.Scenario = profile.Scenario;
                result.ReferenceUnitCount = profile.UnitCount;
                result.ReferencePackVersion = profile.PackVersion;
            }

            // The gate runs before Validate, so a null profile returns a NoReferenceProfile
            // refusal instead of throwing.
            result.Comparability = ComparabilityGate.Evaluate(comparabilityInput, profile);
            if (!result.Comparability.IsComparable)
            {
                return result;
            }

            // Reached only when the profile is non-null, because a null profile always produces a
            // rejection above.
            profile.Validate();

            bool[] covered;
            int interpolatedGridPoints;
            double[] measuredMilliAmps = Align(measured, profile, out covered, out interpolatedGridPoints);

            int measuredGridPoints = 0;
            for (int i = 0; i < covered.Length; i++)
            {
                if (covered[i])
                {
                    measuredGridPoints++;
                }
            }

            result.Comparability.InterpolatedGridPoints = interpolatedGridPoints;
            // Covered points include the interpolated ones, so subtracting leaves only those
            // backed by a nearby real sample. With 1000 covered and 40 interpolated, 960 count as
            // measured.
            result.Comparability.MeasuredGridPoints = measuredGridPoints - interpolatedGridPoints;

            // Timing alignment runs first, and every segment is then scored on the same shifted series.
            bool shiftClamped;
            int shiftSamples = BestShift(measuredMilliAmps, covered, profile, _maxShiftFraction, out shiftClamped);
            // Shift in grid points over the grid rate gives seconds, e.g. 25 points at 1000 Sps is
            // 0.025 s. GridRateSps is assumed positive by this point, presumably ensured by
            // Validate.
            result.TimingShiftSeconds = (double)shiftSamples / profile.GridRateSps;
            result.TimingShiftClamped = shiftClamped;

            for (int i = 0; i < profile.Segments.Count; i++)
            {
                SegmentEvidence evidence = ScoreSegment(measuredMilliAmps, covered, shiftSamples, profile,
                    profile.Segments[i]);
                // A segment with no overlapping covered points keeps its default score and is
                // still added, so the segment list always matches the profile.
                if (evidence.PointsCompared > 0)
                {
                    evidence.Score = _scoreModel.ScoreSegment(evidence);
                }

                result.Segments.Add(evidence);
            }

            // Without any overlap the result stays comparable but carries no combined score.
            if (result.TotalPointsCompared == 0)
            {
                // The capture does not reach far enough to overlap the reference at all.
                return result;
            }

            result.Score = ScoreRounding.Round(_scoreModel.Combine(result.Segments));
            return result;
        }

        /// <summary>
        /// The model's descriptor with the comparator's own timing-search limit appended. The search
        /// changes every score, so its value is recorded rather than implied.
        /// </summary>
        private ScoreModelDescriptor DescribeScoreModel()
        {
            ScoreModelDescriptor modelDescriptor = _scoreModel.Descriptor;
            if (modelDescriptor == null)
            {
                return null;
            }

            var copy = new ScoreModelDescriptor(modelDescriptor.Id, modelDescriptor.Version);
            foreach (System.Collections.Generic.KeyValuePair<string, decimal> kv in modelDescriptor.Parameters)
            {
                copy.Parameters[kv.Key] = kv.Value;
            }

            // Parameters are copied into a new descriptor so appending this key never changes the
            // model's own descriptor.
            copy.Parameters["max_shift_fraction"] = (decimal)_maxShiftFraction;
            return copy;
        }

        /// <summary>
        /// Resamples the measured wave onto the reference grid by linear interpolation. A grid point
        /// the capture does not straddle is left at zero and flagged false in the coverage mask
        /// rather than being filled with an edge value, which would invent data for the part the
        /// capture never recorded.
        /// </summary>
        private static double[] Align(MeasuredWave measured, WaveReferenceProfile profile,
            out bool[] covered, out int interpolatedGridPoints)
        {
            double[] result = new double[profile.PointCount];
            covered = new bool[profile.PointCount];
            interpolatedGridPoints = 0;

            double[] times = measured.TimeSeconds;
            double[] currents = measured.CurrentMilliAmps;
            // Mismatched or too-short arrays leave every grid point uncovered, which later yields
            // zero compared points instead of an index error.
            if (times == null || currents == null || times.Length < 2 || times.Length != currents.Length)
            {
                return result;
            }

            // Half a grid step: at 1000 Sps a point is counted as measured only when a real sample
            // lies within 0.5 ms.
            double step = profile.GridRateSps > 0 ? 0.5 / profile.GridRateSps : 0;
            int segment = 0;
            int last = times.Length - 1;

            for (int point = 0; point < profile.PointCount; point++)
            {
                double target = profile.TimeAt(point);
                // Points outside the recorded span are left uncovered, never extrapolated.
                if (target < times[0] || target > times[last])
                {
                    continue;
                }

                // The segment index only moves forward, which relies on grid times and capture
                // times both ascending; this keeps the whole pass linear.
                while (segment < last - 1 && times[segment + 1] < target)
                {
                    segment++;
                }

                double t0 = times[segment];
                double t1 = times[segment + 1];
                double c0 = currents[segment];
                double c1 = currents[segment + 1];
                double span = t1 - t0;

                // Duplicate timestamps would divide by zero; the earlier sample's value is used
                // instead.
                if (span <= 0)
                {
                    result[point] = c0;
                }
                else
                {
                    double fraction = (target - t0) / span;
                    if (fraction < 0)
                    {
                        fraction = 0;
                    }
                    else if (fraction > 1)
                    {
                        fraction = 1;
                    }

                    result[point] = c0 + (c1 - c0) * fraction;
                }

                double gap = Math.Min(target - t0, t1 - target);
                if (gap > step)
                {
                    // The nearest capture sample is more than half a grid step away, so the value
                    // is interpolated rather than measured.
                    interpolatedGridPoints++;
                }

                covered[point] = true;
            }

            return result;
        }

        /// <summary>
        /// The sample shift (reference point n is compared against aligned measured point n plus the
        /// shift) minimizing the mean squared difference from the median curve over the overlap,
        /// scanned inside <paramref name="maxShiftFraction"/> of the reference.
        ///
        /// If the best shift sits on the search boundary it was bounded by the limit, not chosen on
        /// its merits, so the clamp is reported.
        ///
        /// Ties are broken toward the smaller shift.
        /// </summary>
        private static int BestShift(double[] measuredMilliAmps, bool[] covered, WaveReferenceProfile profile,
            double maxShiftFraction, out bool clamped)
        {
            // For 2000 points at 0.05 the search covers -100..+100 points. A tiny profile can
            // round to 0 and skip the search.
            int maxShift = (int)Math.Round(profile.PointCount * maxShiftFraction);
            clamped = false;
            if (maxShift <= 0 || profile.PointCount == 0)
            {
                return 0;
            }

            int best = 0;
            double bestError = double.MaxValue;

            // Scan the smaller shifts first so a tie keeps the smaller one.
            for (int magnitude = 0; magnitude <= maxShift; magnitude++)
            {
                for (int sign = 0; sign < 2; sign++)
                {
                    if (magnitude == 0 && sign == 1)
                    {
                        continue;
                    }

                    int shift = sign == 0 ? magnitude : -magnitude;
                    double squaredError = 0;
                    int overlap = 0;

                    for (int point = 0; point < profile.PointCount; point++)
                    {
                        int index = point + shift;
                        // Only covered indices enter the error, so a shift is judged by its
                        // overlap alone and not penalised for the zero-filled gaps.
                        if (index < 0 || index >= profile.PointCount || !covered[index])
                        {
                            continue;
                        }

                        double difference = measuredMilliAmps[index] - profile.MedianCurveMilliAmps[point];
                        squaredError += difference * difference;
                        overlap++;
                    }

                    if (overlap == 0)
                    {
                        continue;
                    }

                    // The mean, not the sum, so shifts that overlap fewer points are not favoured
                    // simply for summing fewer errors.
                    squaredError /= overlap;
                    // The strict less-than keeps the first, smaller-magnitude shift on a tie, and
                    // the positive shift before the negative one of equal size.
                    if (squaredError < bestError)
                    {
                        bestError = squaredError;
                        best = shift;
                    }
                }
            }

            // A best shift of exactly ±maxShift means the true optimum may lie beyond the limit.
            if (best == maxShift || best == -maxShift)
            {
                clamped = true;
            }

            return best;
        }

        /// <summary>
        /// Evidence for one profile segment. Window edges are rounded to whole grid points, the
        /// shift is applied, and the direction of the worst out-of-band excursion is kept.
        /// </summary>
        private static SegmentEvidence ScoreSegment(double[] aligned, bool[] covered, int shift,
            WaveReferenceProfile profile, WaveSegment segment)
        {
            var evidence = new SegmentEvidence();
            evidence.SegmentId = segment.Id;
            evidence.Label = segment.Label;
            evidence.StartSeconds = segment.StartSeconds;
            evidence.EndSeconds = segment.EndSeconds;

            // With segment 1.2345 s to 2.0 s at 1000 Sps, first is 1235 (rounded from 1234.5 by
            // banker's rounding), last is 2000, and the end point is excluded.
            int first = (int)Math.Round(segment.StartSeconds * profile.GridRateSps);
            int last = (int)Math.Round(segment.EndSeconds * profile.GridRateSps);
            if (first < 0)
            {
                first = 0;
            }
            if (last > profile.PointCount)
            {
                last = profile.PointCount;
            }

            int compared = 0;
            int inBand = 0;
            double squaredRatio = 0;
            double worstExcess = 0;
            DeviationDirection direction = DeviationDirection.WithinBand;
            double peakMeasured = double.MinValue;
            double peakReference = double.MinValue;
            double sumMeasured = 0;
            double sumReference = 0;

            for (int point = first; point < last; point++)
            {
                int index = point + shift;
                if (index < 0 || index >= aligned.Length || !covered[index])
                {
                    continue;
                }

                double value = aligned[index];
                double centre = profile.MedianCurveMilliAmps[point];
                double low = profile.BandLowMilliAmps[point];
                double high = profile.BandHighMilliAmps[point];

                // The effective width, not high minus low, divides every ratio, so a zero-width
                // band is left to the profile's definition.
                double width = profile.EffectiveBandWidthAt(point);

                compared++;
                sumMeasured += value;
                sumReference += centre;
                if (value > peakMeasured)
                {
                    peakMeasured = value;
                }
                if (centre > peakReference)
                {
                    peakReference = centre;
                }

                // The RMSE counts every compared point, including those inside the band, measured
                // from the median in band widths.
                double ratio = (value - centre) / width;
                squaredRatio += ratio * ratio;

                if (value >= low && value <= high)
                {
                    inBand++;
                    continue;
                }

                double excess = value > high ? value - high : low - value;
                double excessWidths = excess / width;
                // Only a strictly larger excess replaces the worst, so the earliest point keeps
                // the direction on a tie.
                if (excessWidths > worstExcess)
                {
                    worstExcess = excessWidths;
                    direction = value > high ? DeviationDirection.AboveBand : DeviationDirection.BelowBand;
                }
            }

            evidence.PointsCompared = compared;
            if (compared == 0)
            {
                evidence.DeviationDirection = DeviationDirection.WithinBand;
                return evidence;
            }

            evidence.InBandRatio = (double)inBand / compared;
            evidence.NormalizedRmse = Math.Sqrt(squaredRatio / compared);
            evidence.DeviationFromBandEdge = worstExcess;
            evidence.DeviationDirection = direction;
            evidence.PeakMeasuredMilliAmps = peakMeasured;
            evidence.PeakReferenceMilliAmps = peakReference;
            evidence.MeanMeasuredMilliAmps = sumMeasured / compared;
            evidence.MeanReferenceMilliAmps = sumReference / compared;
            return evidence;
        }
    }
}
