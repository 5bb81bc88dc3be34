/*
 * Turns the samples of one detected stage interval into named current features: duration, start
 * offset, peak, mean, RMS, trapezoid area, ripple, maximum slope, and rise and fall times between
 * two fractional levels. Extract reads the interval from StartIndex up to but not including
 * EndIndex. It adds the plain value features first, then the slope and edge features. A feature
 * that cannot be measured is recorded as unavailable with a reason instead of being dropped, so
 * every non-empty result carries the same ten names in the same order. FeatureOptions supplies the
 * thresholds, either from configuration or from defaults.
 */
using System;
using System.Collections.Generic;
using Valrorio.Core.Config;

namespace Valrorio.Core.Boot
{
    public sealed class MeasuredFeature
    {
        public string Name { get; set; }
        public double Value { get; set; }
        /// <summary>
        /// True by default; Fail sets it false and fills UnavailableReason, and Add does so for
        /// values that are not finite.
        /// </summary>
        public bool Available { get; set; }
        public string UnavailableReason { get; set; }

        public MeasuredFeature()
        {
            Available = true;
        }
    }

    // Feature extraction constants a caller may tune.
    public sealed class FeatureOptions
    {
        public int MinimumSamplesForSlopeFeatures { get; set; }
        public double EdgeExcursionNoiseMultiple { get; set; }
        public double EdgeLowFraction { get; set; }
        public double EdgeHighFraction { get; set; }

        /// <summary>
        /// These defaults equal the constants declared on StageFeatureExtractor.
        /// </summary>
        public static FeatureOptions Default()
        {
            return new FeatureOptions
            {
                MinimumSamplesForSlopeFeatures = 20,
                EdgeExcursionNoiseMultiple = 20.0,
                EdgeLowFraction = 0.1,
                EdgeHighFraction = 0.9
            };
        }

        public static FeatureOptions From(ValrorioConfig config)
        {
            if (config == null)
            {
                return Default();
            }
            return new FeatureOptions
            {
                MinimumSamplesForSlopeFeatures = config.GetInt("feature.minimum_samples_for_slope"),
                EdgeExcursionNoiseMultiple = config.Get("feature.edge_excursion_noise_multiple"),
                EdgeLowFraction = config.Get("feature.edge_low_fraction"),
                EdgeHighFraction = config.Get("feature.edge_high_fraction")
            };
        }

        /// <summary>
        /// Returns the four settings sorted by ordinal key, which gives the fixed order
        /// edge_excursion, edge_high, edge_low, minimum_samples; the integer setting is widened to
        /// double.
        /// </summary>
        public List<KeyValuePair<string, double>> ToParameters()
        {
            List<KeyValuePair<string, double>> p = new List<KeyValuePair<string, double>>
            {
                new KeyValuePair<string, double>("feature.minimum_samples_for_slope", MinimumSamplesForSlopeFeatures),
                new KeyValuePair<string, double>("feature.edge_excursion_noise_multiple", EdgeExcursionNoiseMultiple),
                new KeyValuePair<string, double>("feature.edge_low_fraction", EdgeLowFraction),
                new KeyValuePair<string, double>("feature.edge_high_fraction", EdgeHighFraction)
            };
            p.Sort(delegate(KeyValuePair<string, double> a, KeyValuePair<string, double> b)
            {
                return string.CompareOrdinal(a.Key, b.Key);
            });
            return p;
        }
    }

    public static class StageFeatureExtractor
    {
        // Below this many grid samples a derivative across neighbours is mostly differentiation
        // noise, so the slope and edge features fail instead of reporting a number that looks real.
        public const int MinimumSamplesForSlopeFeatures = 20;
        // An edge is only meaningful well past the sample-to-sample noise.
        public const double EdgeExcursionNoiseMultiple = 20.0;
        // Floor for the step-noise estimate: one quantization step of the current grid.
        public const double CurrentQuantizationMilliAmps = 1.0;
        public const double EdgeLowFraction = 0.1;
        public const double EdgeHighFraction = 0.9;

        /// <summary>
        /// Same as the overload below, using default options.
        /// </summary>
        public static List<MeasuredFeature> Extract(MeasuredBootRun run, StageObservation obs)
        {
            return Extract(run, obs, FeatureOptions.Default());
        }

        /// <summary>
        /// Returns an empty list for a null run or observation, for an observation without samples,
        /// or when the clipped interval holds fewer than two samples. A null options argument falls
        /// back to the defaults.
        /// </summary>
        public static List<MeasuredFeature> Extract(MeasuredBootRun run, StageObservation obs, FeatureOptions options)
        {
            if (options == null)
            {
                options = FeatureOptions.Default();
            }
            List<MeasuredFeature> features = new List<MeasuredFeature>();
            if (run == null || obs == null || !obs.HasSamples)
            {
                return features;
            }
            double[] c = run.CurrentMilliAmps;
            int from = obs.StartIndex;
            // EndIndex is exclusive, and the end is clipped to the last sample of the trace.
            int to = Math.Min(obs.EndIndex - 1, c.Length - 1);
            int n = to - from + 1;
            if (n < 2)
            {
                return features;
            }
            double sampleMs = 1000.0 / run.GridRateSps;

            double peak = double.MinValue;
            double trough = double.MaxValue;
            double sum = 0.0;
            double sumOfSquares = 0.0;
            for (int i = from; i <= to; i++)
            {
                double v = c[i];
                if (v > peak)
                {
                    peak = v;
                }
                if (v < trough)
                {
                    trough = v;
                }
                sum += v;
                sumOfSquares += v * v;
            }
            double mean = sum / n;
            double rms = Math.Sqrt(sumOfSquares / n);
            // Trapezoid rule between neighbours: samples of 10 and 20 mA, one millisecond apart,
            // add 15 mA·ms.
            double area = 0.0;
            for (int i = from; i < to; i++)
            {
                area += 0.5 * (c[i] + c[i + 1]) * sampleMs;
            }

            // The duration of the stage itself.
            Add(features, "duration_ms", obs.DurationMs);
            // An anchored stage has no predecessor, so its offset from its own expected start is
            // zero by construction rather than information; the feature is reported unavailable.
            if (obs.TStartIsAnchor)
            {
                Fail(features, "t_start_offset_ms", "t_start_is_anchor");
            }
            else
            {
                Add(features, "t_start_offset_ms", obs.TStartOffsetMs);
            }
            Add(features, "peak_ma", peak);
            Add(features, "mean_ma", mean);
            Add(features, "rms_ma", rms);
            Add(features, "area_ma_ms", area);

            // Population standard deviation around the mean, dividing by n rather than n − 1.
            double rippleVariance = 0.0;
            for (int i = from; i <= to; i++)
            {
                double d = c[i] - mean;
                rippleVariance += d * d;
            }
            Add(features, "ripple_in_band_ma", Math.Sqrt(rippleVariance / n));

            // Below the minimum, the three slope and edge features fail together, so the list
            // still carries every name.
            bool enough = n >= options.MinimumSamplesForSlopeFeatures;
            if (!enough)
            {
                Fail(features, "rise_time_ms", "insufficient_sample_rate");
                Fail(features, "fall_time_ms", "insufficient_sample_rate");
                Fail(features, "max_slope_ma_per_ms", "insufficient_sample_rate");
                return features;
            }

            double maxSlope = 0.0;
            for (int i = from; i < to; i++)
            {
                double slope = Math.Abs(c[i + 1] - c[i]) / sampleMs;
                if (slope > maxSlope)
                {
                    maxSlope = slope;
                }
            }
            Add(features, "max_slope_ma_per_ms", maxSlope);

            double amplitude = peak - trough;
            // Noise is the median absolute step between neighbours, never below one quantization
            // step. With a median step of 0.5 mA the 1 mA floor applies, so with the default
            // multiple of 20 the peak-to-trough span must reach 20 mA to count as an edge.
            double noise = Math.Max(MedianStep(c, from, to), CurrentQuantizationMilliAmps);
            bool realEdge = amplitude >= options.EdgeExcursionNoiseMultiple * noise;
            if (!realEdge)
            {
                Fail(features, "rise_time_ms", "no_significant_edge");
                Fail(features, "fall_time_ms", "no_significant_edge");
                return features;
            }
            // Example with the defaults: a trough of 100 mA and a peak of 300 mA give levels of
            // 120 and 280 mA.
            double low = trough + options.EdgeLowFraction * amplitude;
            double high = trough + options.EdgeHighFraction * amplitude;
            double riseMs = EdgeTransitTime(c, from, to, low, high, sampleMs, true);
            double fallMs = EdgeTransitTime(c, from, to, low, high, sampleMs, false);
            if (double.IsNaN(riseMs))
            {
                Fail(features, "rise_time_ms", "edge_not_crossed");
            }
            else
            {
                Add(features, "rise_time_ms", riseMs);
            }
            if (double.IsNaN(fallMs))
            {
                Fail(features, "fall_time_ms", "edge_not_crossed");
            }
            else
            {
                Add(features, "fall_time_ms", fallMs);
            }
            return features;
        }

        /// <summary>
        /// Median of the absolute differences between consecutive samples in the range, built in a
        /// new array; zero when the range has no pair of samples.
        /// </summary>
        private static double MedianStep(double[] c, int from, int to)
        {
            int n = to - from;
            if (n < 1)
            {
                return 0.0;
            }
            double[] steps = new double[n];
            for (int i = 0; i < n; i++)
            {
                steps[i] = Math.Abs(c[from + i + 1] - c[from + i]);
            }
            Array.Sort(steps);
            if (n % 2 == 1)
            {
                return steps[n / 2];
            }
            return 0.5 * (steps[n / 2 - 1] + steps[n / 2]);
        }

        /// <summary>
        /// Returns NaN when either level is never crossed in order or both crossings fall on the
        /// same sample; the caller reports that as edge_not_crossed. Example: samples of 100, 150
        /// and 290 mA at 1 ms, with levels 120 and 280, give a rise from the second sample to the
        /// third, which is 1 ms.
        /// </summary>
        private static double EdgeTransitTime(double[] c, int from, int to, double low, double high, double sampleMs, bool rising)
        {
            // On a rise the span runs from the first sample at or above the low level to the next
            // at or above the high level; on a fall from the last sample at or above the high level
            // to the first one after it at or below the low level.
            int lowAt = -1;
            int highAt = -1;
            if (rising)
            {
                for (int i = from; i <= to; i++)
                {
                    if (lowAt < 0 && c[i] >= low)
                    {
                        lowAt = i;
                    }
                    if (lowAt >= 0 && c[i] >= high)
                    {
                        highAt = i;
                        break;
                    }
                }
            }
            else
            {
                for (int i = from; i <= to; i++)
                {
                    if (c[i] >= high)
                    {
                        lowAt = i;
                    }
                    else if (lowAt >= 0 && c[i] <= low)
                    {
                        highAt = i;
                        break;
                    }
                }
            }
            if (lowAt < 0 || highAt < 0 || highAt == lowAt)
            {
                return double.NaN;
            }
            return (highAt - lowAt) * sampleMs;
        }

        /// <summary>
        /// A NaN or infinite value is kept but marked unavailable with the reason not_finite.
        /// </summary>
        private static void Add(List<MeasuredFeature> features, string name, double value)
        {
            MeasuredFeature f = new MeasuredFeature();
            f.Name = name;
            f.Value = value;
            f.Available = !double.IsNaN(value) && !double.IsInfinity(value);
            if (!f.Available)
            {
                f.UnavailableReason = "not_finite";
            }
            features.Add(f);
        }

        /// <summary>
        /// Records the feature as unavailable, with value zero and the given reason.
        /// </summary>
        private static void Fail(List<MeasuredFeature> features, string name, string reason)
        {
            MeasuredFeature f = new MeasuredFeature();
            f.Name = name;
            f.Value = 0.0;
            f.Available = false;
            f.UnavailableReason = reason;
            features.Add(f);
        }

        /// <summary>
        /// Returns the first feature whose name matches ordinally, or null for a null list or when
        /// no name matches.
        /// </summary>
        public static MeasuredFeature Find(List<MeasuredFeature> features, string name)
        {
            if (features == null)
            {
                return null;
            }
            for (int i = 0; i < features.Count; i++)
            {
                if (string.Equals(features[i].Name, name, StringComparison.Ordinal))
                {
                    return features[i];
                }
            }
            return null;
        }
    }
}
