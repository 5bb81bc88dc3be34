/*
 * Finds where each macro stage of a boot starts and ends in a measured current trace, and flags a
 * boot that stalls on a long flat tail. Detect runs halt detection first, then walks the profile's
 * stages in order. For each stage it searches a window around the expected start for samples
 * matching the stage's boundary kind and keeps the one nearest the expected time; any lateness
 * shifts the expected starts of later stages. Stages whose window holds no boundary are given a
 * reason for being missing. Intervals are then closed against the next observed start or a nominal
 * duration, and the halt is tied to the last stage started before it.
 */
using System;
using System.Collections.Generic;
using Valrorio.Core.Config;

namespace Valrorio.Core.Boot
{
    public sealed class StageDetector
    {
        /// <summary>
        /// The search window reaches this many times a stage's start MAD on each side, but never
        /// less than SearchWindowFloorMs; a MAD of 20 ms gives 4 × 20 = 80 ms, while a MAD of 5 ms
        /// gives the 50 ms floor.
        /// </summary>
        public double SearchWindowMadMultiple = 4.0;
        public double SearchWindowFloorMs = 50.0;
        /// <summary>
        /// A later stage may start no earlier than this many milliseconds after the previous
        /// observed start.
        /// </summary>
        public double MinimumStageGapMs = 2.0;
        /// <summary>
        /// Length of the recording's tail whose median sets the resting level for halt detection;
        /// at 1000 samples per second this is 300 samples.
        /// </summary>
        public double HaltWindowMs = 300.0;
        /// <summary>
        /// A tail sample counts as flat while it stays within this many milliamps of that median.
        /// </summary>
        public double HaltToleranceMilliAmps = 8.0;
        /// <summary>
        /// A flat tail shorter than this is not reported as a halt.
        /// </summary>
        public double MinimumHaltMs = 400.0;
        // These feed the detection confidence heuristic.
        public double ConfidenceCandidatePenalty = 0.35;
        public double ConfidenceOffsetPenalty = 0.2;
        public int ConfidenceThinReferenceUnits = 10;
        public double ConfidenceThinReferenceBase = 0.6;
        public double ConfidenceThinReferenceStep = 0.04;
        public double ConfidenceNotIntactFactor = 0.5;

        /// <summary>
        /// Overwrites every tuning field from the configuration keys below; a null config leaves
        /// the current values in place.
        /// </summary>
        public void ApplyConfig(ValrorioConfig config)
        {
            if (config == null)
            {
                return;
            }
            SearchWindowMadMultiple = config.Get("detect.search_window_mad_multiple");
            SearchWindowFloorMs = config.Get("detect.search_window_floor_ms");
            MinimumStageGapMs = config.Get("detect.minimum_stage_gap_ms");
            HaltWindowMs = config.Get("halt.window_ms");
            HaltToleranceMilliAmps = config.Get("halt.tolerance_ma");
            MinimumHaltMs = config.Get("halt.minimum_ms");
            ConfidenceCandidatePenalty = config.Get("confidence.candidate_penalty");
            ConfidenceOffsetPenalty = config.Get("confidence.offset_penalty");
            ConfidenceThinReferenceUnits = config.GetInt("confidence.thin_reference_units");
            ConfidenceThinReferenceBase = config.Get("confidence.thin_reference_base");
            ConfidenceThinReferenceStep = config.Get("confidence.thin_reference_step");
            ConfidenceNotIntactFactor = config.Get("confidence.not_intact_factor");
        }

        /// <summary>
        /// Throws on a null profile or run, and calls profile.Validate before anything is read from
        /// the profile. Every pass of the loop adds exactly one observation, so the result lists
        /// one observation per macro stage in profile order. CloseStageIntervals relies on this
        /// when it indexes the stage list with an observation index.
        /// </summary>
        public StageDetectionResult Detect(BootProfile profile, MeasuredBootRun run)
        {
            if (profile == null)
            {
                throw new ArgumentNullException("profile");
            }
            if (run == null)
            {
                throw new ArgumentNullException("run");
            }
            profile.Validate();

            StageDetectionResult result = new StageDetectionResult();
            List<StageSignature> stages = profile.MacroStages();

            // The halt is found first because an empty window is classified partly by whether the
            // boot halted before it.
            result.Halt = DetectHalt(run, profile);

            // Sum of the start offsets of all observed stages so far; it shifts each later
            // expected start.
            double accumulatedOffsetMs = 0.0;
            // Index of the last observed start; it stays put across unobserved stages, so the gap
            // rule keeps measuring from the last real start.
            int previousStartIndex = 0;
            bool previousStageObserved = true;
            // Turns false after the first stage whose window held no candidate; every later empty
            // window is then reported as indeterminate rather than absent.
            bool earlierUncertaintyCarriesForward = true;

            for (int s = 0; s < stages.Count; s++)
            {
                StageSignature signature = stages[s];
                StageObservation observation = new StageObservation();
                observation.StageKey = signature.StageKey;
                observation.Ordinal = signature.Ordinal;

                // Example: a stage with a median start of 500 ms, following a stage that ran 30 ms
                // late, is expected at 530 ms.
                double expectedMs = signature.TStartMedianMs + accumulatedOffsetMs;
                double windowHalf = Math.Max(SearchWindowMadMultiple * signature.TStartMadMs, SearchWindowFloorMs);

                // Only the first stage can anchor. If its window would reach back to time zero, as
                // with a 30 ms median and the 50 ms floor, it is fixed at sample 0 with one
                // candidate and no offset instead of being searched.
                if (s == 0 && signature.TStartMedianMs - windowHalf <= 0.0)
                {
                    // the boot begins at the measurement origin; there is nothing to search for
                    observation.StartIndex = 0;
                    observation.TStartMs = 0.0;
                    observation.TStartOffsetMs = 0.0;
                    observation.TStartIsAnchor = true;
                    observation.BoundaryCandidates = 1;
                    observation.Status = StageStatus.Observed;
                    observation.DetectionConfidence = ComputeConfidence(observation, signature, run);
                    result.Stages.Add(observation);
                    previousStartIndex = 0;
                    previousStageObserved = true;
                    continue;
                }

                double windowStartMs = expectedMs - windowHalf;
                double windowEndMs = expectedMs + windowHalf;
                // Moves the window start past the previous start plus the minimum gap, so the
                // search cannot fall back onto or before the previous stage's start.
                double minimumStartMs = run.TimeAtMs(previousStartIndex) + MinimumStageGapMs;
                if (windowStartMs < minimumStartMs)
                {
                    windowStartMs = minimumStartMs;
                }

                // A window that starts at or after the end of the recording has nothing to
                // examine; the stage is indeterminate and the next stage sees its predecessor as
                // not observed.
                if (windowStartMs >= run.DurationMs)
                {
                    observation.Status = StageStatus.Indeterminate;
                    observation.Reason = "window_beyond_recording";
                    observation.DetectionConfidence = 0.0;
                    result.Stages.Add(observation);
                    previousStageObserved = false;
                    continue;
                }

                // Kept so that an empty window cut short by the end of the recording is not read
                // as proof that the boundary is absent.
                bool clampedToRecording = windowEndMs > run.DurationMs;
                if (clampedToRecording)
                {
                    windowEndMs = run.DurationMs;
                }

                int firstIndex = run.IndexAtMs(windowStartMs);
                int lastIndex = run.IndexAtMs(windowEndMs);
                List<int> candidates = FindCandidates(run, signature, firstIndex, lastIndex);
                observation.BoundaryCandidates = candidates.Count;

                // No boundary in the window: ClassifyUnobservedWindow picks the reason, and after
                // this no later empty window is trusted as an absence.
                if (candidates.Count == 0)
                {
                    ClassifyUnobservedWindow(observation, signature, run, result.Halt, windowStartMs,
                        clampedToRecording, previousStageObserved, earlierUncertaintyCarriesForward);
                    result.Stages.Add(observation);
                    earlierUncertaintyCarriesForward = false;
                    previousStageObserved = false;
                    continue;
                }

                int chosenIndex = ResolveCandidates(candidates, run, expectedMs, signature);
                observation.StartIndex = chosenIndex;
                observation.TStartMs = run.TimeAtMs(chosenIndex);
                observation.TStartOffsetMs = observation.TStartMs - expectedMs;
                // Because the boot runs in series, a stage that sits late carries that lateness
                // into the expected start of everything after it.
                accumulatedOffsetMs += observation.TStartOffsetMs;

                observation.Status = StageStatus.Observed;
                observation.DetectionConfidence = ComputeConfidence(observation, signature, run);
                result.Stages.Add(observation);
                previousStartIndex = chosenIndex;
                previousStageObserved = true;
            }

            // Intervals are closed only after all starts are known, because a stage ends where the
            // next observed stage starts.
            CloseStageIntervals(result, stages, run, accumulatedOffsetMs);
            AttributeHalt(result);
            return result;
        }

        /// <summary>
        /// Scans from the sample after firstIndex, because the edge tests look back one sample,
        /// through lastIndex, and collects every sample that matches the signature's boundary kind.
        /// hold converts the signature's minimum hold time to samples, with at least one; at 1000
        /// samples per second a 5 ms hold is 5 samples. A missing trace or an empty range returns
        /// an empty list.
        /// </summary>
        private static List<int> FindCandidates(MeasuredBootRun run, StageSignature s, int firstIndex, int lastIndex)
        {
            List<int> found = new List<int>();
            double[] current = run.CurrentMilliAmps;
            if (current == null || lastIndex <= firstIndex)
            {
                return found;
            }
            int hold = (int)Math.Round(s.BoundaryMinHoldMs * run.GridRateSps / 1000.0);
            if (hold < 1)
            {
                hold = 1;
            }
            double sampleMs = 1000.0 / run.GridRateSps;

            for (int i = firstIndex + 1; i <= lastIndex && i < current.Length; i++)
            {
                bool hit = false;
                switch (s.BoundaryKind)
                {
                    // A rising edge needs the previous sample below the threshold, this one at or
                    // above it, and the level held for the next hold samples; a falling edge
                    // mirrors this.
                    case BoundaryKind.RisingEdge:
                        hit = current[i - 1] < s.BoundaryThresholdMilliAmps
                            && current[i] >= s.BoundaryThresholdMilliAmps
                            && HoldsAbove(current, i, hold, s.BoundaryThresholdMilliAmps);
                        break;
                    case BoundaryKind.FallingEdge:
                        hit = current[i - 1] > s.BoundaryThresholdMilliAmps
                            && current[i] <= s.BoundaryThresholdMilliAmps
                            && HoldsBelow(current, i, hold, s.BoundaryThresholdMilliAmps);
                        break;
                    case BoundaryKind.PlateauOnset:
                        hit = RampsThenPlateaus(current, i, hold, sampleMs, s.BoundarySlopeMilliAmpsPerMs);
                        break;
                    // Troughs need no threshold, but a spike must also reach the threshold.
                    case BoundaryKind.Trough:
                        hit = IsLocalExtremum(current, i, hold, false);
                        break;
                    case BoundaryKind.Spike:
                        hit = IsLocalExtremum(current, i, hold, true)
                            && current[i] >= s.BoundaryThresholdMilliAmps;
                        break;
                }
                if (hit)
                {
                    found.Add(i);
                }
            }
            return found;
        }

        /// <summary>
        /// True when every sample from at through at + hold, clipped to the end of the trace, stays
        /// at or above the level; HoldsBelow is the mirror image.
        /// </summary>
        private static bool HoldsAbove(double[] c, int at, int hold, double levelMilliAmps)
        {
            int end = Math.Min(c.Length - 1, at + hold);
            for (int i = at; i <= end; i++)
            {
                if (c[i] < levelMilliAmps)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool HoldsBelow(double[] c, int at, int hold, double levelMilliAmps)
        {
            int end = Math.Min(c.Length - 1, at + hold);
            for (int i = at; i <= end; i++)
            {
                if (c[i] > levelMilliAmps)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Matches a sample reached by a step at least as steep as rampSlope, followed by hold
        /// samples whose steps are all flatter. With 1 ms samples and a 2 mA/ms slope, a 5 mA jump
        /// into at followed by 0.5 mA steps qualifies. A slope of zero or less, an index below 2,
        /// or no sample after at makes it fail.
        /// </summary>
        private static bool RampsThenPlateaus(double[] c, int at, int hold, double sampleMs, double rampSlope)
        {
            if (at < 2 || rampSlope <= 0.0)
            {
                return false;
            }
            if (Math.Abs(c[at] - c[at - 1]) / sampleMs < rampSlope)
            {
                return false;
            }
            int end = Math.Min(c.Length - 1, at + hold);
            for (int i = at + 1; i <= end; i++)
            {
                if (Math.Abs(c[i] - c[i - 1]) / sampleMs >= rampSlope)
                {
                    return false;
                }
            }
            return end > at;
        }

        /// <summary>
        /// Compares at with up to hold samples on each side, clipped to the trace, and needs at
        /// least three samples in that span. Equal neighbours do not disqualify a sample, so every
        /// sample of a flat top or floor becomes a candidate.
        /// </summary>
        private static bool IsLocalExtremum(double[] c, int at, int hold, bool wantMaximum)
        {
            int lo = Math.Max(0, at - hold);
            int hi = Math.Min(c.Length - 1, at + hold);
            if (hi - lo < 2)
            {
                return false;
            }
            for (int i = lo; i <= hi; i++)
            {
                if (i == at)
                {
                    continue;
                }
                if (wantMaximum && c[i] > c[at])
                {
                    return false;
                }
                if (!wantMaximum && c[i] < c[at])
                {
                    return false;
                }
            }
            return true;
        }

        // Picks the candidate nearest the expected start, measured in units of the signature's spread.
        private static int ResolveCandidates(List<int> candidates, MeasuredBootRun run, double expectedMs, StageSignature s)
        {
            // The spread is floored at 1 ms, so a zero MAD cannot cause a division by zero.
            double scale = Math.Max(s.TStartMadMs, 1.0);
            int best = candidates[0];
            double bestScore = double.MaxValue;
            for (int i = 0; i < candidates.Count; i++)
            {
                double distance = Math.Abs(run.TimeAtMs(candidates[i]) - expectedMs) / scale;
                // Only a strictly smaller distance replaces the best, so ties go to the earlier
                // candidate.
                if (distance < bestScore)
                {
                    bestScore = distance;
                    best = candidates[i];
                }
            }
            return best;
        }

        /// <summary>
        /// Picks the reason for an empty window. The checks run in a fixed order and the first
        /// match wins: broken recording, earlier gap, halt at or before the window start, window
        /// cut by the end of the recording, unseen predecessor, and a signature whose absence
        /// cannot be told apart. Only when none applies is the stage NotObserved. Confidence is
        /// zero in every case.
        /// </summary>
        private static void ClassifyUnobservedWindow(
            StageObservation observation,
            StageSignature signature,
            MeasuredBootRun run,
            BootHaltObservation halt,
            double windowStartMs,
            bool clampedToRecording,
            bool previousStageObserved,
            bool earlierUncertaintyCarriesForward)
        {
            observation.DetectionConfidence = 0.0;
            if (!run.Intact)
            {
                observation.Status = StageStatus.Indeterminate;
                observation.Reason = "recording_integrity_broken";
                return;
            }
            if (!earlierUncertaintyCarriesForward)
            {
                observation.Status = StageStatus.Indeterminate;
                observation.Reason = "timeline_untrustworthy_after_earlier_gap";
                return;
            }
            if (halt != null && halt.Halted && halt.TMs <= windowStartMs)
            {
                observation.Status = StageStatus.Indeterminate;
                observation.Reason = "boot_halted_before_window";
                return;
            }
            if (clampedToRecording)
            {
                observation.Status = StageStatus.Indeterminate;
                observation.Reason = "recording_ended_inside_window";
                return;
            }
            if (!previousStageObserved)
            {
                observation.Status = StageStatus.Indeterminate;
                observation.Reason = "previous_stage_not_observed";
                return;
            }
            if (!signature.AbsenceDiscriminable)
            {
                observation.Status = StageStatus.Indeterminate;
                observation.Reason = "absence_not_discriminable";
                return;
            }
            observation.Status = StageStatus.NotObserved;
            observation.Reason = "boundary_absent_in_covered_window";
        }

        /// <summary>
        /// Takes the median of the tail as the resting level, then walks back from the last sample
        /// while samples stay within tolerance of it; the flat run starts one sample after the
        /// first sample that strays. At 1000 samples per second a flat run of 600 samples lasts 600
        /// ms, which passes the 400 ms minimum. Traces under four samples, a rate that is not
        /// positive, or a median window as long as the trace return the default observation.
        /// </summary>
        private BootHaltObservation DetectHalt(MeasuredBootRun run, BootProfile profile)
        {
            BootHaltObservation halt = new BootHaltObservation();
            double[] current = run.CurrentMilliAmps;
            if (current == null || current.Length < 4 || run.GridRateSps <= 0.0)
            {
                return halt;
            }
            int window = (int)Math.Round(HaltWindowMs * run.GridRateSps / 1000.0);
            if (window < 2)
            {
                window = 2;
            }
            if (window >= current.Length)
            {
                return halt;
            }
            double tailLevel = TailMedian(current, current.Length - window, current.Length - 1);
            int cutoff = current.Length - 1;
            while (cutoff > 0 && Math.Abs(current[cutoff] - tailLevel) <= HaltToleranceMilliAmps)
            {
                cutoff--;
            }
            int haltedFrom = cutoff + 1;
            double heldMs = (current.Length - haltedFrom) * 1000.0 / run.GridRateSps;
            if (heldMs < MinimumHaltMs)
            {
                return halt;
            }
            // A flat tail that begins once the last stage could already have started is the
            // settled end of the boot, not a halt.
            List<StageSignature> stages = profile == null ? null : profile.MacroStages();
            if (stages != null && stages.Count > 0)
            {
                StageSignature last = stages[stages.Count - 1];
                // The same window arithmetic Detect uses, applied to the last stage's median
                // start, gives the earliest time that stage could begin.
                double earliestPossibleEndMs = last.TStartMedianMs
                    - Math.Max(SearchWindowMadMultiple * last.TStartMadMs, SearchWindowFloorMs);
                if (run.TimeAtMs(haltedFrom) >= earliestPossibleEndMs)
                {
                    return halt;
                }
            }
            halt.Halted = true;
            halt.TMs = run.TimeAtMs(haltedFrom);
            halt.LevelMilliAmps = tailLevel;
            return halt;
        }

        /// <summary>
        /// Median of c[start..end] inclusive, taken from a sorted copy so the trace keeps its
        /// order; an even count averages the middle two values.
        /// </summary>
        private static double TailMedian(double[] c, int start, int end)
        {
            int n = end - start + 1;
            if (n <= 0)
            {
                return 0.0;
            }
            double[] sorted = new double[n];
            Array.Copy(c, start, sorted, 0, n);
            Array.Sort(sorted);
            if (n % 2 == 1)
            {
                return sorted[n / 2];
            }
            return 0.5 * (sorted[n / 2 - 1] + sorted[n / 2]);
        }

        /// <summary>
        /// Only Observed or Deviating stages get an interval. The code indexes the stage list with
        /// the observation index, which lines up because Detect adds one observation per stage.
        /// </summary>
        private static void CloseStageIntervals(
            StageDetectionResult result,
            List<StageSignature> stages,
            MeasuredBootRun run,
            double accumulatedOffsetMs)
        {
            for (int i = 0; i < result.Stages.Count; i++)
            {
                StageObservation obs = result.Stages[i];
                if (obs.Status != StageStatus.Observed && obs.Status != StageStatus.Deviating)
                {
                    continue;
                }
                // A stage closes where the next observed stage begins. Where no later stage was
                // observed the interval falls back to the committed nominal duration, and is
                // capped at a halt and at the end of the recording.
                int nextStart = -1;
                for (int j = i + 1; j < result.Stages.Count; j++)
                {
                    StageObservation later = result.Stages[j];
                    if (later.Status == StageStatus.Observed || later.Status == StageStatus.Deviating)
                    {
                        nextStart = later.StartIndex;
                        break;
                    }
                }
                if (nextStart > obs.StartIndex)
                {
                    obs.EndIndex = nextStart;
                }
                else
                {
                    // Example: a start at 1200 ms with a 300 ms nominal duration ends at 1500 ms,
                    // or earlier if a halt falls strictly between the two.
                    double endMs = obs.TStartMs + stages[i].DurationMedianMs;
                    if (result.Halt != null && result.Halt.Halted && result.Halt.TMs > obs.TStartMs && result.Halt.TMs < endMs)
                    {
                        endMs = result.Halt.TMs;
                    }
                    if (endMs > run.DurationMs)
                    {
                        endMs = run.DurationMs;
                    }
                    obs.EndIndex = run.IndexAtMs(endMs);
                }
                // An end that is not after the start is moved one sample past it, limited to the
                // last sample of the run.
                if (obs.EndIndex <= obs.StartIndex)
                {
                    obs.EndIndex = Math.Min(obs.StartIndex + 1, run.SampleCount - 1);
                }
                obs.TEndMs = run.TimeAtMs(obs.EndIndex);
            }
        }

        /// <summary>
        /// Records the key of the latest Observed or Deviating stage that started at or before the
        /// halt, or null when no stage qualifies.
        /// </summary>
        private static void AttributeHalt(StageDetectionResult result)
        {
            if (result.Halt == null || !result.Halt.Halted)
            {
                return;
            }
            string lastKey = null;
            for (int i = 0; i < result.Stages.Count; i++)
            {
                StageObservation obs = result.Stages[i];
                if ((obs.Status == StageStatus.Observed || obs.Status == StageStatus.Deviating) && obs.TStartMs <= result.Halt.TMs)
                {
                    lastKey = obs.StageKey;
                }
            }
            result.Halt.LastObservedStageKey = lastKey;
        }

        // Confidence is lowered by several possible boundaries in the window, by a start far from
        // the expected instant, by a thinly covered reference and by a recording that is not intact.
        private double ComputeConfidence(StageObservation obs, StageSignature signature, MeasuredBootRun run)
        {
            // Example: three candidates give 1/(1 + 0.35 × 2) ≈ 0.588. A 40 ms offset with a MAD
            // of 20 ms is z = 2, giving 1/(1 + 0.2 × 2) ≈ 0.714. A reference of 5 units gives 0.6
            // + 0.04 × 5 = 0.8. Together these make about 0.336, halved to about 0.168 on a
            // recording that is not intact.
            double c = 1.0;
            if (obs.BoundaryCandidates > 1)
            {
                c *= 1.0 / (1.0 + ConfidenceCandidatePenalty * (obs.BoundaryCandidates - 1));
            }
            double scale = Math.Max(signature.TStartMadMs, 1.0);
            double offsetZ = Math.Abs(obs.TStartOffsetMs) / scale;
            c *= 1.0 / (1.0 + ConfidenceOffsetPenalty * offsetZ);
            if (signature.UnitCount < ConfidenceThinReferenceUnits)
            {
                c *= ConfidenceThinReferenceBase + ConfidenceThinReferenceStep * signature.UnitCount;
            }
            if (!run.Intact)
            {
                c *= ConfidenceNotIntactFactor;
            }
            // Clamped into [0, 1], since tuned factors could push the product outside that range.
            return c < 0.0 ? 0.0 : (c > 1.0 ? 1.0 : c);
        }
    }
}
