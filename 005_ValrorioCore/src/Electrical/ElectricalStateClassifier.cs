/*
 * Decides which electrical state a current capture shows. Classify validates the capture, derives
 * an ElectricalMetrics set from the samples, then tries four shape rules in a fixed order:
 * immediate high draw, repeating protection cycle, flat elevated draw and boot attempt. The first
 * rule that matches sets the state. Every threshold is read from the shared configuration by key
 * each time it is needed. A matching rule's confidence is the smallest of its per-condition
 * margins, each a clamped relative distance past its threshold, and Assign scales it by an
 * observability factor and clamps it to 0..1. Captures that match nothing end as Unknown with zero
 * confidence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Valrorio.Core.Config;

namespace Valrorio.Core.Electrical
{
    /// <summary>
    /// Classifies a current capture into one of the known electrical states of the board.
    /// </summary>
    public sealed class ElectricalStateClassifier
    {
        public const string Version = "1.0";

        /// <summary>
        /// Only read here, through Get and GetInt by key; no threshold is cached in this class.
        /// </summary>
        private readonly ValrorioConfig config;

        public ElectricalStateClassifier(ValrorioConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            this.config = config;
        }

        /// <summary>
        /// Returns NotClassified with reasons for an invalid or too-short capture. Otherwise the
        /// first rule in the order below that matches decides the state, so a capture meeting two
        /// rules gets the earlier one.
        /// </summary>
        public ElectricalStateResult Classify(ElectricalCapture capture)
        {
            if (capture == null)
            {
                throw new ArgumentNullException("capture");
            }

            ElectricalStateResult result = new ElectricalStateResult();
            // Set before validation so that rejected results carry the fingerprint too.
            result.ConfigFingerprint = config.ConfigFingerprint();
            result.ObservedTimeFraction = capture.ObservedTimeFraction;

            // Any validation error stops here, before metrics are computed, leaving Metrics at the
            // all-default object the result constructor created.
            List<string> validationErrors = capture.Validate();
            if (validationErrors.Count > 0)
            {
                result.State = ElectricalState.NotClassified;
                result.RejectionReasons.AddRange(validationErrors);
                return result;
            }

            ElectricalMetrics metrics = ComputeMetrics(capture);
            result.Metrics = metrics;

            // EarlyMedianMilliAmps is NaN only when ExtractWindow found the capture shorter than
            // two windows. For example, a 200 ms window at 1000 samples per second needs 400
            // samples, so a 350-sample capture stops here.
            if (double.IsNaN(metrics.EarlyMedianMilliAmps))
            {
                double windowMs = config.Get("elec.boot_onset_window_ms");
                result.State = ElectricalState.NotClassified;
                result.RejectionReasons.Add("Capture is only " + FormatMs(capture.DurationMilliseconds) + " ms, less than twice the early window of " + FormatMs(windowMs) + " ms. Without an early window that is really early, the direction of the current change cannot be tested — a board powering up and one shutting down cannot be told apart. Capture at least " + FormatMs(2d * windowMs) + " ms.");
                return result;
            }

            // The observability factor stays 1 for a well observed capture. When the fraction is
            // zero or negative, or below the warning fraction, the factor comes from configuration
            // and later multiplies the matched rule's confidence in Assign.
            double observedFraction = capture.ObservedTimeFraction;
            double warnFraction = config.Get("elec.observability_warn_fraction");
            double observabilityFactor = 1d;
            if (observedFraction <= 0d)
            {
                result.AmplitudeIsLowerBound = true;
                observabilityFactor = config.Get("elec.low_observability_factor");
                result.Remarks.Add("Aperture or sample rate not recorded, so the observed time fraction cannot be computed. Reported amplitude is a lower bound.");
            }
            else if (observedFraction < warnFraction)
            {
                result.AmplitudeIsLowerBound = true;
                observabilityFactor = config.Get("elec.low_observability_factor");
                result.Remarks.Add("Only " + FormatPercent(observedFraction) + " of each sample window is actually observed by the ADC. Surges shorter than the read period can be missed, and any surge that is caught has been averaged over the aperture — the peak current figures below are a LOWER BOUND.");
            }

            double confidence;
            // Each rule returns on its first match, so later rules are only tried on captures that
            // every earlier rule rejected.
            if (MatchesImmediateHighDraw(metrics, capture, out confidence))
            {
                Assign(result, ElectricalState.ImmediateHighDraw, confidence, observabilityFactor);
                return result;
            }

            if (MatchesRepeatingProtectionCycle(metrics, capture, out confidence))
            {
                // A cycle seen only a few times is discounted by event count. For example, 3
                // surges against a full-confidence count of 6 give 0.5, which halves the
                // confidence and adds the remark below.
                double eventFactor = CycleEventConfidence(metrics.ExcursionCount);
                if (eventFactor < 1d)
                {
                    result.Remarks.Add("Only " + metrics.ExcursionCount.ToString(CultureInfo.InvariantCulture) + " surges observed. The interval between surges is consistent, but this few is not enough to tell a repeating pattern from coincidence — capture longer if you can.");
                }
                Assign(result, ElectricalState.RepeatingProtectionCycle, confidence * eventFactor, observabilityFactor);
                return result;
            }

            if (MatchesFlatElevatedDraw(metrics, capture, out confidence))
            {
                Assign(result, ElectricalState.FlatElevatedDraw, confidence, observabilityFactor);
                return result;
            }

            if (MatchesBootAttempt(metrics, capture, out confidence))
            {
                // The gate compares the raw rule confidence, before the observability factor, with
                // a configured minimum. A weak match falls through to Unknown with a remark
                // instead of being assigned.
                double minimumMargin = config.Get("elec.boot_minimum_margin");
                if (confidence >= minimumMargin)
                {
                    Assign(result, ElectricalState.BootAttempt, confidence, observabilityFactor);
                    return result;
                }
                result.Remarks.Add("The shape meets every Boot Attempt condition, but all of them sit right at the threshold, so nothing is actually distinguished. Gate closed; force the boot analysis if you have reason to.");
            }

            // Metrics remain filled in here, so a caller can still inspect why no rule matched.
            result.State = ElectricalState.Unknown;
            result.CauseId = "ELEC_UNKNOWN";
            result.Confidence = 0d;
            result.Remarks.Add("Current shape matches none of the known patterns. This is a statement about the limits of the classifier, not about the board — the boot analysis can be forced if you have reason to, and the result will be flagged.");
            return result;
        }

        // ------------------------------------------------------------------
        // State rules
        // ------------------------------------------------------------------

        private bool MatchesImmediateHighDraw(ElectricalMetrics metrics, ElectricalCapture capture, out double confidence)
        {
            // Requires three things: the median at or above the high-draw level, that level first
            // reached no later than the onset limit, and at least the sustained fraction of
            // samples at or above it. Confidence is the weakest of the three margins.
            confidence = 0d;
            double highDrawMa = config.Get("elec.high_draw_ma");
            double onsetMaxMs = config.Get("elec.high_draw_onset_ms");
            double sustainedFraction = config.Get("elec.high_draw_sustained_fraction");

            if (metrics.MedianMilliAmps < highDrawMa)
            {
                return false;
            }
            if (double.IsNaN(metrics.HighDrawOnsetMilliseconds))
            {
                return false;
            }
            if (metrics.HighDrawOnsetMilliseconds > onsetMaxMs)
            {
                return false;
            }
            if (metrics.HighDrawFraction < sustainedFraction)
            {
                return false;
            }

            // Example with a margin span of 0.5: a 600 mA median against a 500 mA threshold gives
            // (600 - 500) / 500 / 0.5 = 0.2 / 0.5 = 0.4.
            confidence = Min3(
                MarginAbove(metrics.MedianMilliAmps, highDrawMa),
                MarginBelow(metrics.HighDrawOnsetMilliseconds, onsetMaxMs),
                MarginAbove(metrics.HighDrawFraction, sustainedFraction));
            return true;
        }

        private bool MatchesRepeatingProtectionCycle(ElectricalMetrics metrics, ElectricalCapture capture, out double confidence)
        {
            // Matches a baseline at or under the idle ceiling broken by short excursions at a
            // steady spacing. Every condition below must hold, and confidence uses only the
            // margins for interval variation, duty and baseline.
            confidence = 0d;
            double idleCeilingMa = config.Get("elec.idle_ceiling_ma");
            int minimumEvents = config.GetInt("elec.cycle_minimum_events");
            double eventMaxMs = config.Get("elec.cycle_event_max_ms");
            double intervalMinMs = config.Get("elec.cycle_interval_min_ms");
            double intervalMaxMs = config.Get("elec.cycle_interval_max_ms");
            double variationMax = config.Get("elec.cycle_interval_variation_max");
            double maxDuty = config.Get("elec.cycle_max_duty");

            if (metrics.BaselineMilliAmps > idleCeilingMa)
            {
                return false;
            }
            if (metrics.ExcursionCount < minimumEvents)
            {
                return false;
            }
            // IntervalVariation stays NaN unless at least three excursions were found and their
            // median interval is positive. So two excursions never pass here, whatever the minimum
            // event count.
            if (double.IsNaN(metrics.MedianIntervalMilliseconds) || double.IsNaN(metrics.IntervalVariation))
            {
                return false;
            }
            if (double.IsNaN(metrics.MedianExcursionMilliseconds) || metrics.MedianExcursionMilliseconds > eventMaxMs)
            {
                return false;
            }
            // The median interval must lie inside the configured band, bounds included.
            if (metrics.MedianIntervalMilliseconds < intervalMinMs || metrics.MedianIntervalMilliseconds > intervalMaxMs)
            {
                return false;
            }
            if (metrics.IntervalVariation > variationMax)
            {
                return false;
            }
            if (metrics.ExcursionDutyFraction > maxDuty)
            {
                return false;
            }

            // Event count and excursion duration only gate the rule. The count lowers confidence
            // later, in Classify, through CycleEventConfidence.
            confidence = Min3(
                MarginBelow(metrics.IntervalVariation, variationMax),
                MarginBelow(metrics.ExcursionDutyFraction, maxDuty),
                MarginBelow(metrics.BaselineMilliAmps, idleCeilingMa));
            return true;
        }

        private bool MatchesFlatElevatedDraw(ElectricalMetrics metrics, ElectricalCapture capture, out double confidence)
        {
            // Matches a draw between the flat minimum and the high-draw level that is first
            // reached early and varies little relative to its median.
            confidence = 0d;
            double flatMinMa = config.Get("elec.flat_draw_min_ma");
            double highDrawMa = config.Get("elec.high_draw_ma");
            double variationMax = config.Get("elec.flat_draw_variation_max");
            double onsetMaxMs = config.Get("elec.flat_draw_onset_ms");

            if (metrics.MedianMilliAmps < flatMinMa)
            {
                return false;
            }
            // The upper bound keeps this band below the one MatchesImmediateHighDraw tests. A
            // capture whose median is at high-draw level but failed that rule is therefore not
            // taken as flat.
            if (metrics.MedianMilliAmps >= highDrawMa)
            {
                return false;
            }
            if (metrics.RelativeVariation > variationMax)
            {
                return false;
            }

            // Onset is the time of the first sample at or above the flat minimum; NaN means it was
            // never reached.
            double onsetMs = metrics.FlatDrawOnsetMilliseconds;
            if (double.IsNaN(onsetMs) || onsetMs > onsetMaxMs)
            {
                return false;
            }

            confidence = Min3(
                MarginAbove(metrics.MedianMilliAmps, flatMinMa),
                MarginBelow(metrics.RelativeVariation, variationMax),
                MarginBelow(onsetMs, onsetMaxMs));
            return true;
        }

        private bool MatchesBootAttempt(ElectricalMetrics metrics, ElectricalCapture capture, out double confidence)
        {
            // A boot attempt must start at or under the idle ceiling, change enough, not be
            // periodic, have steps small against its overall change, and stay above the excursion
            // threshold long enough. Each check below rejects one way of failing that.
            confidence = 0d;
            double idleCeilingMa = config.Get("elec.boot_idle_ceiling_ma");
            double minimumPeakMa = config.Get("elec.boot_minimum_peak_ma");
            double minimumVariation = config.Get("elec.boot_minimum_variation");
            double minimumActivityMs = config.Get("elec.boot_minimum_activity_ms");
            double minimumDetrendedVariation = config.Get("elec.boot_minimum_detrended_variation");
            double maximumRoughness = config.Get("elec.boot_maximum_roughness");
            int periodicityMinEvents = config.GetInt("elec.boot_periodicity_min_events");
            double periodicityVariationMax = config.Get("elec.boot_periodicity_variation_max");
            double minimumSustainedRiseMa = config.Get("elec.boot_minimum_sustained_rise_ma");

            if (metrics.BaselineMilliAmps > idleCeilingMa)
            {
                return false;
            }
            // A NaN early median skips this check and later counts as full margin.
            if (!double.IsNaN(metrics.EarlyMedianMilliAmps) && metrics.EarlyMedianMilliAmps > idleCeilingMa)
            {
                return false;
            }
            // A capture with enough excursions at a steady interval is treated as periodic and
            // rejected. This keeps cycle-like captures out of this rule even when the cycle rule
            // itself failed.
            if (metrics.ExcursionCount >= periodicityMinEvents && !double.IsNaN(metrics.IntervalVariation) && metrics.IntervalVariation <= periodicityVariationMax)
            {
                return false;
            }
            // A high ratio means step-to-step changes are large compared with the spread and drift
            // of the capture.
            if (metrics.RoughnessRatio > maximumRoughness)
            {
                return false;
            }
            if (metrics.PeakMilliAmps < minimumPeakMa)
            {
                return false;
            }
            // Detrended variation removes a straight-line trend first, so a plain ramp scores zero
            // here even when its relative variation is large.
            if (metrics.DetrendedVariation < minimumDetrendedVariation)
            {
                return false;
            }

            // The change can come either from wide spread or from a sustained rise from the early
            // to the late window. Only an upward rise counts, so a falling capture must pass on
            // spread alone.
            bool variesEnough = metrics.RelativeVariation >= minimumVariation;
            double rise = double.NaN;
            if (!double.IsNaN(metrics.EarlyMedianMilliAmps) && !double.IsNaN(metrics.LateMedianMilliAmps))
            {
                rise = metrics.LateMedianMilliAmps - metrics.EarlyMedianMilliAmps;
            }
            bool risesEnough = !double.IsNaN(rise) && rise >= minimumSustainedRiseMa;
            if (!variesEnough && !risesEnough)
            {
                return false;
            }
            if (metrics.ActiveMilliseconds < minimumActivityMs)
            {
                return false;
            }

            double earlyMargin = double.IsNaN(metrics.EarlyMedianMilliAmps) ? 1d : MarginBelow(metrics.EarlyMedianMilliAmps, idleCeilingMa);
            double variationMargin = variesEnough ? MarginAbove(metrics.RelativeVariation, minimumVariation) : 0d;
            double riseMargin = risesEnough ? MarginAbove(rise, minimumSustainedRiseMa) : 0d;
            // The stronger of the two change signals sets the margin, and a signal that failed its
            // test contributes 0.
            double changeMargin = variationMargin > riseMargin ? variationMargin : riseMargin;

            // MinCapped keeps confidence at or below 1; the margins passed here are all in 0..1
            // already.
            confidence = MinCapped(new double[]
            {
                MarginAbove(metrics.PeakMilliAmps, minimumPeakMa),
                changeMargin,
                MarginAbove(metrics.ActiveMilliseconds, minimumActivityMs),
                MarginBelow(metrics.RoughnessRatio, maximumRoughness),
                earlyMargin
            });
            return true;
        }

        // ------------------------------------------------------------------
        // Metrics
        // ------------------------------------------------------------------

        private ElectricalMetrics ComputeMetrics(ElectricalCapture capture)
        {
            // The sorted copy feeds the percentile-based figures, while samples stays in time
            // order for windows, trend, steps, excursions and onsets.
            double[] samples = capture.CurrentMilliAmps;
            double[] sorted = new double[samples.Length];
            Array.Copy(samples, sorted, samples.Length);
            Array.Sort(sorted);

            ElectricalMetrics metrics = new ElectricalMetrics();
            double quantizationFloorMa = config.Get("elec.quantization_floor_ma");
            double baselinePercentile = config.Get("elec.baseline_percentile");

            metrics.BaselineMilliAmps = Percentile(sorted, baselinePercentile);
            metrics.MedianMilliAmps = Percentile(sorted, 0.5);
            // PeakMilliAmps takes the last sorted sample, so the sample array must not be empty.
            metrics.PeakMilliAmps = sorted[sorted.Length - 1];

            double spread = MedianAbsoluteDeviation(sorted, metrics.MedianMilliAmps);
            // Scale is the median's magnitude, floored at the quantization floor so that a
            // near-zero median cannot inflate the ratios. For example, a 0.2 mA median with a 1 mA
            // floor divides by 1.
            double scale = Math.Max(Math.Abs(metrics.MedianMilliAmps), quantizationFloorMa);
            metrics.RelativeVariation = spread / scale;
            metrics.DetrendedVariation = DetrendedVariation(samples, scale);
            metrics.EarlyMedianMilliAmps = WindowMedian(capture, true);
            metrics.LateMedianMilliAmps = WindowMedian(capture, false);

            double drift = 0d;
            if (!double.IsNaN(metrics.EarlyMedianMilliAmps) && !double.IsNaN(metrics.LateMedianMilliAmps))
            {
                drift = Math.Abs(metrics.LateMedianMilliAmps - metrics.EarlyMedianMilliAmps);
            }
            // Roughness is judged against the largest of early-to-late drift, overall spread and
            // the floor, so a capture with a large overall change tolerates larger steps.
            double roughnessScale = Math.Max(Math.Max(drift, spread), quantizationFloorMa);
            metrics.RoughnessRatio = RoughnessRatio(samples, roughnessScale);

            // If the early window sits below the percentile baseline, it becomes the baseline.
            // This runs after the variation and roughness figures but before the excursion
            // threshold, which, like the cycle and boot rules, uses the lowered value.
            if (!double.IsNaN(metrics.EarlyMedianMilliAmps) && metrics.EarlyMedianMilliAmps < metrics.BaselineMilliAmps)
            {
                metrics.BaselineMilliAmps = metrics.EarlyMedianMilliAmps;
            }

            // Noise is estimated from the early window only, floored at the quantization floor;
            // without a window the floor alone is used.
            double[] earlyWindow = ExtractWindow(samples, capture, true);
            if (earlyWindow == null)
            {
                metrics.BaselineNoiseMilliAmps = quantizationFloorMa;
            }
            else
            {
                Array.Sort(earlyWindow);
                double earlyMedian = Percentile(earlyWindow, 0.5);
                double earlySpread = MedianAbsoluteDeviation(earlyWindow, earlyMedian);
                metrics.BaselineNoiseMilliAmps = Math.Max(earlySpread, quantizationFloorMa);
            }

            double noiseMultiple = config.Get("elec.excursion_noise_multiple");
            double excursionFloorMa = config.Get("elec.excursion_floor_ma");
            // Example: baseline 10 mA, noise 2 mA, multiple 4 and floor 5 mA give 10 + max(8, 5) =
            // 18 mA. DetectExcursions below depends on this value being set first.
            metrics.ExcursionThresholdMilliAmps = metrics.BaselineMilliAmps + Math.Max(noiseMultiple * metrics.BaselineNoiseMilliAmps, excursionFloorMa);
            DetectExcursions(capture, metrics);

            double highDrawMa = config.Get("elec.high_draw_ma");
            // Both onsets are measured in milliseconds from the first sample.
            metrics.HighDrawOnsetMilliseconds = FirstCrossingMilliseconds(capture, highDrawMa);
            metrics.FlatDrawOnsetMilliseconds = FirstCrossingMilliseconds(capture, config.Get("elec.flat_draw_min_ma"));

            int highDrawCount = 0;
            for (int index = 0; index < samples.Length; index++)
            {
                if (samples[index] >= highDrawMa)
                {
                    highDrawCount++;
                }
            }
            // Counts every sample at or above the high-draw level, whether or not those samples
            // are contiguous.
            metrics.HighDrawFraction = (double)highDrawCount / samples.Length;
            return metrics;
        }

        private void DetectExcursions(ElectricalCapture capture, ElectricalMetrics metrics)
        {
            // Groups above-threshold samples into excursions, bridging short dips, then derives
            // the count, active time, duty, median duration and the start-to-start interval
            // statistics.
            double[] samples = capture.CurrentMilliAmps;
            double samplePeriodMs = 1000d / capture.SampleRateSps;
            // Dips up to this many samples long are bridged. A 3 ms merge time at 1000 samples per
            // second gives 3, and a merge time shorter than one sample period gives 0, so any dip
            // then ends the excursion.
            int mergeGapSamples = (int)Math.Floor(config.Get("elec.excursion_merge_ms") / samplePeriodMs);

            List<int> starts = new List<int>();
            List<int> lengths = new List<int>();
            int index = 0;
            while (index < samples.Length)
            {
                // Samples exactly at the threshold count as quiet.
                if (samples[index] <= metrics.ExcursionThresholdMilliAmps)
                {
                    index++;
                    continue;
                }

                int start = index;
                int quietRun = 0;
                int lastAbove = index;
                for (; index < samples.Length; index++)
                {
                    if (samples[index] > metrics.ExcursionThresholdMilliAmps)
                    {
                        lastAbove = index;
                        quietRun = 0;
                    }
                    else
                    {
                        // The run ends once the dip grows longer than the merge gap, and the outer
                        // loop resumes at that quiet sample.
                        quietRun++;
                        if (quietRun > mergeGapSamples)
                        {
                            break;
                        }
                    }
                }
                starts.Add(start);
                // Length runs to the last sample above the threshold, so trailing quiet samples
                // are dropped while bridged interior dips are counted.
                lengths.Add(lastAbove - start + 1);
            }

            metrics.ExcursionCount = starts.Count;

            int activeSamples = 0;
            for (int i = 0; i < lengths.Count; i++)
            {
                activeSamples += lengths[i];
            }
            // Active time and duty include the bridged dips inside excursions.
            metrics.ActiveMilliseconds = activeSamples * samplePeriodMs;
            metrics.ExcursionDutyFraction = samples.Length == 0 ? 0d : (double)activeSamples / samples.Length;

            if (lengths.Count > 0)
            {
                double[] durations = new double[lengths.Count];
                for (int i = 0; i < lengths.Count; i++)
                {
                    durations[i] = lengths[i] * samplePeriodMs;
                }
                Array.Sort(durations);
                metrics.MedianExcursionMilliseconds = Percentile(durations, 0.5);
            }

            if (starts.Count >= 2)
            {
                double[] intervals = new double[starts.Count - 1];
                for (int i = 1; i < starts.Count; i++)
                {
                    // Intervals are measured from start to start, not from the end of one
                    // excursion to the start of the next.
                    intervals[i - 1] = (starts[i] - starts[i - 1]) * samplePeriodMs;
                }

                double[] sortedIntervals = new double[intervals.Length];
                Array.Copy(intervals, sortedIntervals, intervals.Length);
                Array.Sort(sortedIntervals);
                double medianInterval = Percentile(sortedIntervals, 0.5);
                metrics.MedianIntervalMilliseconds = medianInterval;

                // Variation needs at least two intervals, and so at least three excursions;
                // otherwise IntervalVariation stays NaN.
                if (intervals.Length >= 2 && medianInterval > 0d)
                {
                    double intervalSpread = MedianAbsoluteDeviation(sortedIntervals, medianInterval);
                    metrics.IntervalVariation = intervalSpread / medianInterval;
                }
            }
        }

        /// <summary>
        /// Returns the median absolute step between consecutive samples plus the median absolute
        /// deviation of those steps, divided by scale. For 10, 12, 10, 12 the steps are 2, 2, 2,
        /// giving (2 + 0) / scale. Fewer than two samples or a non-positive scale give 0.
        /// </summary>
        private static double RoughnessRatio(double[] samples, double scale)
        {
            if (samples.Length < 2 || scale <= 0d)
            {
                return 0d;
            }

            double[] steps = new double[samples.Length - 1];
            for (int i = 1; i < samples.Length; i++)
            {
                steps[i - 1] = Math.Abs(samples[i] - samples[i - 1]);
            }
            Array.Sort(steps);
            double medianStep = Percentile(steps, 0.5);
            double stepSpread = MedianAbsoluteDeviation(steps, medianStep);
            return (medianStep + stepSpread) / scale;
        }

        /// <summary>
        /// Median of the first or last window of the capture, or NaN when the capture is shorter
        /// than two windows.
        /// </summary>
        private double WindowMedian(ElectricalCapture capture, bool early)
        {
            double[] window = ExtractWindow(capture.CurrentMilliAmps, capture, early);
            if (window == null)
            {
                return double.NaN;
            }
            Array.Sort(window);
            return Percentile(window, 0.5);
        }

        /// <summary>
        /// Window length is the configured onset window in whole samples, at least 1. Requiring two
        /// windows to fit keeps the early and late windows from overlapping. The result is a new
        /// array, so callers can sort it without reordering the capture.
        /// </summary>
        private double[] ExtractWindow(double[] samples, ElectricalCapture capture, bool early)
        {
            double windowMs = config.Get("elec.boot_onset_window_ms");
            double samplePeriodMs = 1000d / capture.SampleRateSps;
            int windowSamples = (int)Math.Floor(windowMs / samplePeriodMs);
            if (windowSamples < 1)
            {
                windowSamples = 1;
            }
            if (windowSamples * 2 > samples.Length)
            {
                return null;
            }

            double[] window = new double[windowSamples];
            Array.Copy(samples, early ? 0 : samples.Length - windowSamples, window, 0, windowSamples);
            return window;
        }

        /// <summary>
        /// Returns the time of the first sample at or above the threshold, as index times sample
        /// period, or NaN when no sample reaches it.
        /// </summary>
        private static double FirstCrossingMilliseconds(ElectricalCapture capture, double thresholdMa)
        {
            double[] samples = capture.CurrentMilliAmps;
            double samplePeriodMs = 1000d / capture.SampleRateSps;
            for (int i = 0; i < samples.Length; i++)
            {
                if (samples[i] >= thresholdMa)
                {
                    return i * samplePeriodMs;
                }
            }
            return double.NaN;
        }

        // ------------------------------------------------------------------
        // Confidence
        // ------------------------------------------------------------------

        private void Assign(ElectricalStateResult result, ElectricalState state, double confidence, double observabilityFactor)
        {
            // Sets state, cause id and confidence together. The observability factor is applied
            // here, after any rule-specific scaling, and the product is clamped to 0..1.
            result.State = state;
            result.CauseId = ElectricalCauseIds.ForState(state);
            double value = confidence * observabilityFactor;
            if (value < 0d)
            {
                value = 0d;
            }
            if (value > 1d)
            {
                value = 1d;
            }
            result.Confidence = value;
        }

        /// <summary>
        /// Scales confidence by how many excursions were seen, reaching 1 at the configured count.
        /// A configured count of zero or less turns the scaling off.
        /// </summary>
        private double CycleEventConfidence(int eventCount)
        {
            int fullConfidenceEvents = config.GetInt("elec.cycle_confidence_events");
            if (fullConfidenceEvents <= 0)
            {
                return 1d;
            }
            double ratio = (double)eventCount / fullConfidenceEvents;
            if (!(ratio > 1d))
            {
                return ratio;
            }
            return 1d;
        }

        /// <summary>
        /// Margin is the relative distance past the threshold as a fraction of the configured span,
        /// clamped to 0..1. With span 0.5, threshold 100 and value 125 it is 0.25 / 0.5 = 0.5. A
        /// zero threshold or a non-positive span gives full margin.
        /// </summary>
        private double MarginAbove(double value, double threshold)
        {
            double span = config.Get("elec.confidence_margin_span");
            if (span <= 0d)
            {
                return 1d;
            }
            double magnitude = Math.Abs(threshold);
            if (magnitude <= 0d)
            {
                return 1d;
            }
            return Clamp01((value - threshold) / magnitude / span);
        }

        /// <summary>
        /// Mirror of MarginAbove for upper limits: the margin grows as the value falls below the
        /// threshold.
        /// </summary>
        private double MarginBelow(double value, double threshold)
        {
            double span = config.Get("elec.confidence_margin_span");
            if (span <= 0d)
            {
                return 1d;
            }
            double magnitude = Math.Abs(threshold);
            if (magnitude <= 0d)
            {
                return 1d;
            }
            return Clamp01((threshold - value) / magnitude / span);
        }

        /// <summary>
        /// NaN maps to 0, so an undefined margin counts as no margin.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (double.IsNaN(value))
            {
                return 0d;
            }
            if (value < 0d)
            {
                return 0d;
            }
            if (value > 1d)
            {
                return 1d;
            }
            return value;
        }

        /// <summary>
        /// Returns the smallest of three values. Every caller passes margins from Clamp01, so no
        /// NaN reaches it.
        /// </summary>
        private static double Min3(double first, double second, double third)
        {
            double smaller = first < second ? first : second;
            if (!(smaller < third))
            {
                return third;
            }
            return smaller;
        }

        /// <summary>
        /// Starting at 1 caps the result at 1, and a NaN entry never replaces the minimum.
        /// </summary>
        private static double MinCapped(params double[] values)
        {
            double minimum = 1d;
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] < minimum)
                {
                    minimum = values[i];
                }
            }
            return minimum;
        }

        // ------------------------------------------------------------------
        // Statistics
        // ------------------------------------------------------------------

        private static double DetrendedVariation(double[] samples, double scale)
        {
            // Fits a least-squares line over the sample index, subtracts it, and returns the
            // median absolute deviation of the residuals over scale. A steady ramp such as 0, 1,
            // 2, 3 leaves residuals of 0 and scores 0. Fewer than three samples or a non-positive
            // scale give 0.
            int count = samples.Length;
            if (count < 3 || scale <= 0d)
            {
                return 0d;
            }

            // Centering the index makes the fitted line pass through the mean at the center, so no
            // separate intercept is needed.
            double centerIndex = (count - 1) / 2d;
            double mean = 0d;
            for (int i = 0; i < count; i++)
            {
                mean += samples[i];
            }
            mean /= count;

            double covariance = 0d;
            double variance = 0d;
            for (int i = 0; i < count; i++)
            {
                double offset = i - centerIndex;
                covariance += offset * (samples[i] - mean);
                variance += offset * offset;
            }
            double slope = variance <= 0d ? 0d : covariance / variance;

            double[] residuals = new double[count];
            for (int i = 0; i < count; i++)
            {
                residuals[i] = samples[i] - (mean + slope * (i - centerIndex));
            }
            Array.Sort(residuals);
            double residualMedian = Percentile(residuals, 0.5);
            return MedianAbsoluteDeviation(residuals, residualMedian) / scale;
        }

        /// <summary>
        /// Interpolates linearly between the neighbours of an ascending array at fraction × (length
        /// − 1). For 1, 2, 3, 4 at 0.5 the position is 1.5, giving 2 + 0.5 × (3 − 2) = 2.5. A
        /// fraction of 1 returns the last element.
        /// </summary>
        private static double Percentile(double[] sorted, double fraction)
        {
            if (sorted.Length == 1)
            {
                return sorted[0];
            }
            double position = fraction * (sorted.Length - 1);
            int lower = (int)Math.Floor(position);
            int upper = lower + 1;
            if (upper >= sorted.Length)
            {
                return sorted[sorted.Length - 1];
            }
            double weight = position - lower;
            return sorted[lower] + weight * (sorted[upper] - sorted[lower]);
        }

        /// <summary>
        /// Median of the absolute deviations from the given center, not rescaled to a standard
        /// deviation; the input need not be sorted.
        /// </summary>
        private static double MedianAbsoluteDeviation(double[] values, double center)
        {
            double[] deviations = new double[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                deviations[i] = Math.Abs(values[i] - center);
            }
            Array.Sort(deviations);
            return Percentile(deviations, 0.5);
        }

        private static string FormatMs(double value)
        {
            // Invariant culture keeps a dot as the decimal separator in messages whatever the
            // machine locale.
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static string FormatPercent(double fraction)
        {
            return (fraction * 100d).ToString("0.0", CultureInfo.InvariantCulture) + "%";
        }
    }
}
