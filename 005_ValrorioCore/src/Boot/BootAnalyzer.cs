using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Valrorio.Core.Acquisition;
using Valrorio.Core.Config;

namespace Valrorio.Core.Boot
{
    /// <summary>
    /// Turns one measured boot and a profile into a verdict.
    ///
    /// Order is: stage segmentation → per-stage scoring against the
    /// profile’s reference distribution → classification of any deviation →
    /// identification of the first one. The classification is derived here,
    /// per stage, from which features moved and how far, rather than being
    /// read off the percentage.
    /// </summary>
    public sealed class BootAnalyzer
    {
        /// <summary>Version of the analyzer algorithms themselves.</summary>
        public const string EngineVersion = "2.0.0-m1a";

        /// <summary>The configuration the analysis ran under; the embedded
        /// defaults when none was given. Kept so a report can quote exact numbers.</summary>
        public ValrorioConfig Config { get; private set; }

        /// <summary>The feature-extraction options taken from the configuration.</summary>
        public FeatureOptions Features { get; private set; }

        /// <summary>How the captured current was smoothed before segmentation —
        /// part of the configuration, so it is folded into the fingerprint.</summary>
        public SignalConditioningSettings Conditioning { get; private set; }

        /// <summary>Below this score a stage is counted as deviating.</summary>
        public double DeviatingScoreThreshold = 70.0;

        /// <summary>|z| above this is conclusive on its own, even if the percentage
        /// has not crossed the threshold.</summary>
        public double DeviatingHardZ = 4.0;

        /// <summary>Reference distance in MAD units at which a feature is named as
        /// the source of the classification rather than part of the general shape.</summary>
        public double ClassificationZ = 3.0;

        /// <summary>The stage detector — exposed so the UI can edit its thresholds.</summary>
        public StageDetector Detector = new StageDetector();

        /// <summary>The comparator — exposed so the UI can edit its thresholds.</summary>
        public StageComparator Comparator = new StageComparator();

        public BootAnalyzer() : this(null) { }

        public BootAnalyzer(ValrorioConfig config)
        {
            // A null configuration falls back to the embedded defaults, so Config is never null
            // after construction and every later Config.Get call can rely on it.
            Config = config ?? ValrorioConfig.Defaults();
            Features = FeatureOptions.From(Config);
            Conditioning = SignalConditioningSettings.FromConfig(Config);

            // These three overwrite the field initialisers, so the literal values above only
            // matter if the configuration supplies the same numbers; the configuration always
            // wins.
            DeviatingScoreThreshold = Config.Get("verdict.deviating_score_threshold");
            DeviatingHardZ          = Config.Get("verdict.deviating_hard_z");
            ClassificationZ         = Config.Get("verdict.classification_z");

            // Detector and Comparator keep their own copies of their thresholds; after this call,
            // edits made through the UI change what runs but not Config, which is why the
            // fingerprint reads from the objects.
            Detector.ApplyConfig(Config);
            Comparator.ApplyConfig(Config);
        }

        /// <summary>
        /// Whether the profile was built under the same feature-extraction
        /// parameters as the configuration this analyzer holds.
        ///
        /// Returns the refusal instead of throwing it because the two callers want
        /// the message in different places: Analyze throws it, a profile card wants
        /// to show it without selecting the profile.
        /// </summary>
        public ProfileConfigMismatchException CheckProfileCompatibility(BootProfile profile)
        {
            // A null profile is reported as compatible here; Analyze rejects null before calling,
            // so only the profile card can reach this path.
            if (profile == null) return null;

            List<FeatureParameterDifference> diffs = Config.CompareFeatureParameters(profile.FeatureParameters);
            if (diffs.Count == 0) return null;

            // An empty or missing parameter set means the profile predates recording, which gets
            // its own wording and flag rather than a list of differences.
            bool neverRecorded = profile.FeatureParameters == null || profile.FeatureParameters.Count == 0;

            StringBuilder body = new StringBuilder();
            if (neverRecorded)
            {
                body.Append("This profile was built before feature extraction parameters were recorded, so there is no way to confirm its references are comparable with measurements taken now. Rebuild the profile with the current configuration.");
            }
            else
            {
                body.Append("This profile was built with different feature extraction parameters. Its references were computed under the old rules, so comparing them against measurements taken now yields numbers that look valid but mean nothing.").Append(Environment.NewLine);
                for (int i = 0; i < diffs.Count; i++)
                {
                    body.Append(Environment.NewLine).Append("  - ").Append(diffs[i].Describe());
                }
                body.Append(Environment.NewLine).Append(Environment.NewLine).Append("Set those parameters back to the profile values, or rebuild the profile.");
            }

            return new ProfileConfigMismatchException(body.ToString(), diffs, neverRecorded);
        }

        /// <summary>
        /// Whether the capture was taken under the measurement conditions the
        /// profile was built under — the ADC aperture, which sets the
        /// anti-aliasing filtering, and the sample rate, which decides which
        /// features can be computed at all.
        ///
        /// A difference whose guard is switched off in the configuration is not
        /// refused but reported through <paramref name="ignored"/>.
        /// </summary>
        public string CheckMeasurementCompatibility(BootProfile profile, MeasuredBootRun run, out string ignored)
        {
            ignored = null;
            if (profile == null || run == null) return null;

            List<string> enforced = new List<string>();
            List<string> ignoredDiffs = new List<string>();

            // Zero or negative on either side means the aperture is unknown, and an unknown value
            // is never refused or reported, only a known mismatch is.
            if (profile.ApertureMicroseconds > 0 && run.ApertureMicroseconds > 0
                && profile.ApertureMicroseconds != run.ApertureMicroseconds)
            {
                string d = string.Format(CultureInfo.InvariantCulture,
                    "Aperture: profile {0} us, capture {1} us", profile.ApertureMicroseconds, run.ApertureMicroseconds);
                if (Config.GetBool("compat.enforce_aperture_match")) enforced.Add(d); else ignoredDiffs.Add(d);
            }
            // Rates within half a sample per second count as equal, so a capture at 9999.7 Sps
            // against a profile at 10000 passes, while 9999.4 is reported.
            if (profile.GridRateSps > 0 && run.GridRateSps > 0
                && Math.Abs(profile.GridRateSps - run.GridRateSps) > 0.5)
            {
                string d = string.Format(CultureInfo.InvariantCulture,
                    "Sample rate: profile {0} Sps, capture {1:F0} Sps", profile.GridRateSps, run.GridRateSps);
                if (Config.GetBool("compat.enforce_grid_rate_match")) enforced.Add(d); else ignoredDiffs.Add(d);
            }

            // Ignored differences are returned even when nothing is enforced, so a run can proceed
            // but still carry the override into its result.
            if (ignoredDiffs.Count > 0)
                ignored = "MEASUREMENT CONDITIONS DIFFER, guard switched off: " + string.Join("; ", ignoredDiffs.ToArray());

            if (enforced.Count == 0) return null;

            return "Capture measurement conditions differ from those the profile was built under:" + Environment.NewLine
                + "  - " + string.Join(Environment.NewLine + "  - ", enforced.ToArray()) + Environment.NewLine + Environment.NewLine
                + "Aperture sets the anti-alias filtering, and the sample rate sets which features can be computed. Comparing the two yields a score that means nothing." + Environment.NewLine + Environment.NewLine
                + "Match the probe settings in the Configuration tab, rebuild the profile, or switch this guard off in the Comparability group — the result will be flagged.";
        }

        public BootAnalysisResult Analyze(BootProfile profile, MeasuredBootRun run)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (run == null) throw new ArgumentNullException(nameof(run));

            /// A profile and a measurement are only comparable when both sides used
            /// the same feature extraction parameters and measurement conditions.
            ProfileConfigMismatchException tampered = CheckProfileCompatibility(profile);
            if (tampered != null) throw tampered;

            string conditionsIgnored;
            string conditionsRefusal = CheckMeasurementCompatibility(profile, run, out conditionsIgnored);
            // When the analysis is refused, the switched-off differences are appended to the
            // message so the operator sees every mismatch at once, not just the enforced ones.
            if (conditionsRefusal != null)
                throw new InvalidOperationException(string.IsNullOrEmpty(conditionsIgnored)
                    ? conditionsRefusal : conditionsRefusal + Environment.NewLine + Environment.NewLine + conditionsIgnored);

            // Validation runs only after both compatibility checks, so an incompatible profile is
            // reported even for a run that would also fail validation.
            run.Validate();

            BootAnalysisResult result = new BootAnalysisResult();
            result.ConfigFingerprint = ConfigFingerprint();
            /// The feature-extraction settings the run was actually scored under:
            /// the extractor options plus how the captured current was smoothed
            /// before it got there. Kept separate from ConfigFingerprint so two
            /// runs can be asked whether they were scored by the same comparator
            /// without caring which presentation or detection settings sat next to it.
            List<System.Collections.Generic.KeyValuePair<string, double>> feature = Features != null
                ? Features.ToParameters()
                : new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, double>>();
            // Conditioning settings are appended after the extractor options, so the order of this
            // list, and hence the fingerprint, is extractor first then smoothing.
            if (Conditioning != null) feature.AddRange(Conditioning.ToFeatureParameters());
            result.FeatureFingerprint     = ValrorioConfig.FingerprintOf(feature);
            // Null when every guard was enforced or nothing differed; non-null marks a result
            // scored despite differing measurement conditions.
            result.ComparabilityOverride  = conditionsIgnored;
            result.DeviceId       = profile.DeviceId;
            result.Platform       = profile.Platform;
            result.Scenario       = profile.Scenario;
            result.PackVersion    = profile.PackVersion;
            result.BootStateMachineVersion = profile.BootStateMachineVersion;
            result.ReferenceUnitCount      = profile.UnitCount;
            result.ScoreWeightsVersion     = Comparator.Weights.Version;

            /// Stages the detector could not evaluate are reported as
            /// indeterminate rather than given a percentage.
            StageDetectionResult detection = Detector.Detect(profile, run);
            result.Halt = detection.Halt;

            // Only macro stages are iterated, so sub-stages never appear in the result or take
            // part in classification and first-deviation search.
            List<StageSignature> stages = profile.MacroStages();
            for (int i = 0; i < stages.Count; i++)
            {
                StageSignature reference = stages[i];
                StageObservation observed = detection.Find(reference.StageKey);

                BootStageResult stageResult = new BootStageResult();
                stageResult.StageKey            = reference.StageKey;
                stageResult.DisplayNameId       = reference.DisplayNameId;
                stageResult.Ordinal             = reference.Ordinal;
                stageResult.ReferenceUnitCount  = reference.UnitCount;

                // A stage the detector returned nothing for gets no timing or comparison and is
                // later classified as None, not Absent, because its status is Indeterminate.
                if (observed == null)
                {
                    stageResult.Status = StageStatus.Indeterminate;
                    stageResult.Reason = "not_evaluated";
                    result.Stages.Add(stageResult);
                    continue;
                }

                stageResult.Status                = observed.Status;
                stageResult.Reason                = observed.Reason;
                stageResult.TStartMs              = observed.TStartMs;
                stageResult.TEndMs                = observed.TEndMs;
                stageResult.DurationMs            = observed.DurationMs;
                stageResult.DetectionConfidence   = observed.DetectionConfidence;
                stageResult.BoundaryCandidates    = observed.BoundaryCandidates;

                // Scoring needs both a found stage and samples inside it; a found stage with no
                // samples keeps the detector's status and has no Comparison.
                if (observed.Status == StageStatus.Observed && observed.HasSamples)
                {
                    List<MeasuredFeature> measured = StageFeatureExtractor.Extract(run, observed, Features);
                    StageComparison comparison = Comparator.Compare(run, observed, reference, measured);
                    // Warp is attached before the deviation test, so a warp |z| above the hard
                    // limit can make the stage deviate on its own.
                    AttachWarpFeature(comparison, reference);
                    stageResult.Comparison = comparison;

                    // Either condition suffices: with defaults, a score of 85 still deviates when
                    // one feature sits at |z| 4.5, and a score of 60 deviates with every |z|
                    // small.
                    if (comparison.Score < DeviatingScoreThreshold
                        || comparison.MaxAbsoluteZ > DeviatingHardZ)
                        stageResult.Status = StageStatus.Deviating;
                }

                result.Stages.Add(stageResult);
            }

            ClassifyDeviations(result);
            FindFirstDeviation(result);
            return result;
        }

        // ------------------------------------------------------------------
        // Configuration
        // ------------------------------------------------------------------

        /// <summary>
        /// A fingerprint of the values this analysis applied, one per key in the
        /// configuration catalog.
        ///
        /// <para>
        /// If the analyzer was constructed without a configuration, the
        /// embedded defaults stood in for it; the fingerprint then reflects those.
        /// </para>
        /// </summary>
        private string ConfigFingerprint()
        {
            // Every key the catalog describes, in order, against what this
            // analysis actually applied.
            //
            // A key whose value lives on Features, Detector or Comparator is read
            // from there; if that object is missing, or the key belongs to none
            // of them, the configuration supplies it.
            System.Collections.Generic.IList<ParamDescriptor> catalog = ValrorioConfig.Catalog;
            List<KeyValuePair<string, double>> effective = new List<KeyValuePair<string, double>>();
            for (int i = 0; i < catalog.Count; i++)
            {
                string key = catalog[i].Key;
                effective.Add(new KeyValuePair<string, double>(key, EffectiveValue(key)));
            }
            return ValrorioConfig.FingerprintOf(effective);
        }

        /// <summary>
        /// Values that the UI may have edited are read from the live objects rather than Config, so
        /// the fingerprint matches what actually ran; unlisted keys fall to the configuration.
        /// </summary>
        private double EffectiveValue(string key)
        {
            switch (key)
            {
                case "verdict.deviating_score_threshold":       return DeviatingScoreThreshold;
                case "verdict.deviating_hard_z":                return DeviatingHardZ;
                case "verdict.classification_z":                return ClassificationZ;

                case "feature.minimum_samples_for_slope":          return Features != null ? Features.MinimumSamplesForSlopeFeatures : Config.Get(key);
                case "feature.edge_excursion_noise_multiple":      return Features != null ? Features.EdgeExcursionNoiseMultiple : Config.Get(key);
                case "feature.edge_low_fraction":                  return Features != null ? Features.EdgeLowFraction : Config.Get(key);
                case "feature.edge_high_fraction":                 return Features != null ? Features.EdgeHighFraction : Config.Get(key);

                case "detect.search_window_mad_multiple":          return Detector != null ? Detector.SearchWindowMadMultiple : Config.Get(key);
                case "detect.search_window_floor_ms":              return Detector != null ? Detector.SearchWindowFloorMs : Config.Get(key);
                case "detect.minimum_stage_gap_ms":                return Detector != null ? Detector.MinimumStageGapMs : Config.Get(key);
                case "halt.window_ms":                             return Detector != null ? Detector.HaltWindowMs : Config.Get(key);
                case "halt.tolerance_ma":                          return Detector != null ? Detector.HaltToleranceMilliAmps : Config.Get(key);
                case "halt.minimum_ms":                            return Detector != null ? Detector.MinimumHaltMs : Config.Get(key);
                case "confidence.candidate_penalty":               return Detector != null ? Detector.ConfidenceCandidatePenalty : Config.Get(key);
                case "confidence.offset_penalty":                  return Detector != null ? Detector.ConfidenceOffsetPenalty : Config.Get(key);
                case "confidence.thin_reference_units":            return Detector != null ? Detector.ConfidenceThinReferenceUnits : Config.Get(key);
                case "confidence.thin_reference_base":             return Detector != null ? Detector.ConfidenceThinReferenceBase : Config.Get(key);
                case "confidence.thin_reference_step":             return Detector != null ? Detector.ConfidenceThinReferenceStep : Config.Get(key);
                case "confidence.not_intact_factor":               return Detector != null ? Detector.ConfidenceNotIntactFactor : Config.Get(key);

                case "compare.dtw_band_fraction":                  return Comparator != null ? Comparator.DtwBandFraction : Config.Get(key);
                case "compare.feature_z_scale":                    return Comparator != null ? Comparator.FeatureZScale : Config.Get(key);
                case "compare.weight_shape":                       return Comparator != null && Comparator.Weights != null ? Comparator.Weights.Shape : Config.Get(key);
                case "compare.weight_band":                        return Comparator != null && Comparator.Weights != null ? Comparator.Weights.Band : Config.Get(key);
                case "compare.weight_feature":                     return Comparator != null && Comparator.Weights != null ? Comparator.Weights.Feature : Config.Get(key);

                default: return Config.Get(key);
            }
        }

        // ------------------------------------------------------------------
        // Scoring
        // ------------------------------------------------------------------

        /// <summary>
        /// Warp is computed by the comparator, but it is a feature like any other
        /// and is reported alongside them so the operator sees one list.
        /// </summary>
        private void AttachWarpFeature(StageComparison comparison, StageSignature reference)
        {
            FeatureComparison warp = new FeatureComparison();
            warp.Name = "warp_amount";
            warp.MeasuredValue = comparison.WarpAmount;

            FeatureReference r = reference.FindFeature("warp_amount");
            if (r == null)
            {
                /// No reference for warp. Still reported, but it is not compared.
                warp.Compared = false;
                warp.SkipReason = "no_reference";
            }
            else
            {
                warp.ReferenceMedian = r.Median;
                warp.ReferenceMad = r.EffectiveMad;
                warp.ZScore = r.ZScore(comparison.WarpAmount);
                warp.Compared = true;

                /// Warp can be the feature furthest from its reference, so it
                /// competes for the name reported alongside the largest |z|.
                double az = Math.Abs(warp.ZScore);
                // Only a strictly larger |z| takes over, so on a tie the feature already named by
                // the comparator keeps the name.
                if (az > comparison.MaxAbsoluteZ)
                {
                    comparison.MaxAbsoluteZ = az;
                    comparison.MaxAbsoluteZFeature = warp.Name;
                }
            }

            comparison.Features.Add(warp);
        }

        // ------------------------------------------------------------------
        // Classification
        // ------------------------------------------------------------------

        private void ClassifyDeviations(BootAnalysisResult result)
        {
            for (int i = 0; i < result.Stages.Count; i++)
            {
                BootStageResult stage = result.Stages[i];

                // NotObserved maps to Absent before the Comparison check, since such stages never
                // have a comparison.
                if (stage.Status == StageStatus.NotObserved)
                {
                    stage.Deviation = DeviationClass.Absent;
                    continue;
                }
                if (stage.Status != StageStatus.Deviating || stage.Comparison == null)
                {
                    stage.Deviation = DeviationClass.None;
                    continue;
                }

                stage.Deviation = ClassifyOne(stage, result);
            }
        }

        private DeviationClass ClassifyOne(BootStageResult stage, BootAnalysisResult result)
        {
            StageComparison c = stage.Comparison;
            double zDuration = ZOf(c, "duration_ms");
            double zPeak     = ZOf(c, "peak_ma");
            double zMean     = ZOf(c, "mean_ma");
            double zOffset   = ZOf(c, "t_start_offset_ms");
            double zRipple   = ZOf(c, "ripple_in_band_ma");
            double zWarp     = ZOf(c, "warp_amount");

            // The end bound is widened by 1 ms so a halt stamped just after the stage's recorded
            // end still counts as inside it.
            bool haltCoincides = result.Halt != null && result.Halt.Halted
                && result.Halt.TMs >= stage.TStartMs
                && result.Halt.TMs <= stage.TEndMs + 1.0;

            // Ending well before the profile says it should, while the firmware
            // halts inside the stage, is a truncation.
            if (zDuration <= -ClassificationZ && haltCoincides)
                return DeviationClass.Truncated;

            // Amplitude is decided before any timing verdict.
            if (Math.Max(Math.Abs(zPeak), Math.Abs(zMean)) >= ClassificationZ)
                return (Math.Abs(zPeak) >= Math.Abs(zMean) ? zPeak : zMean) > 0 ? DeviationClass.OverCurrent : DeviationClass.UnderCurrent;

            if (Math.Abs(zRipple) >= ClassificationZ || Math.Abs(zWarp) >= ClassificationZ)
                return DeviationClass.Unstable;

            // Slow is tested before Fast, so a long duration with an early start offset is
            // reported as Slow.
            if (zDuration >= ClassificationZ || zOffset >= ClassificationZ) return DeviationClass.Slow;
            if (zDuration <= -ClassificationZ || zOffset <= -ClassificationZ) return DeviationClass.Fast;

            // Reached when the stage deviated on score or a feature outside these six, with none
            // of them at ClassificationZ.
            return DeviationClass.ShapeOnly;
        }

        private static double ZOf(StageComparison c, string name)
        {
            FeatureComparison fc = c.Find(name);
            // A missing or uncompared feature reads as zero, so it can never trigger a class on
            // its own.
            return fc != null && fc.Compared ? fc.ZScore : 0.0;
        }

        // ------------------------------------------------------------------
        // First deviation
        // ------------------------------------------------------------------

        /// <summary>
        /// Exactly one stage is marked as the first deviation; every stage
        /// after it is marked as downstream of it.
        /// </summary>
        private static void FindFirstDeviation(BootAnalysisResult result)
        {
            int j = -1;
            for (int i = 0; i < result.Stages.Count; i++)
            {
                BootStageResult st = result.Stages[i];
                // NotObserved counts as a deviation here even though ClassifyDeviations gives it
                // its own class; Indeterminate stages are passed over.
                if (st.Status == StageStatus.Deviating || st.Status == StageStatus.NotObserved)
                { j = i; result.FirstDeviatingStageKey = st.StageKey; break; }
            }
            // With no deviating stage, FirstDeviatingStageKey stays untouched and no stage is
            // marked downstream.
            if (j < 0) return;
            for (int k = j + 1; k < result.Stages.Count; k++)
                result.Stages[k].DownstreamOfFirstDeviation = true;
        }
    }
}
