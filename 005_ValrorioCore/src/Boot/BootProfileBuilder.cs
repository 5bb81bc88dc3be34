/*
 * Turns a set of annotated normal-unit boot captures into a validated BootProfile. Build checks
 * the inputs and that every unit shares unit 0's sample rate and aperture. It then fills the
 * profile header, fingerprints the sorted feature parameters and calls BuildStage once per stage
 * definition, in the order given. BuildStage gathers each unit's start time, duration, resampled
 * current window and extracted features for that stage, and hands the curves to BuildCurve and the
 * features to BuildFeatures. All the statistics rest on Median, MedianAbsoluteDeviation and
 * Percentile, which interpolate between ranks of a sorted array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Valrorio.Core.Acquisition;
using Valrorio.Core.Config;

namespace Valrorio.Core.Boot
{
    /// <summary>
    /// Builds a boot profile from normal-unit captures, using the same feature
    /// pipeline the live matcher uses.
    ///
    /// A profile may only be built from NORMAL units, and every unit must mark
    /// every stage of the skeleton; an incomplete unit is rejected.
    /// </summary>
    public static class BootProfileBuilder
    {
        /// <summary>A profile under this is an opinion, not a reference.</summary>
        public const int MinimumUnitsForEarlyProfile = 5;

        /// <summary>
        /// Ten is the workable floor for a normal distribution per step, not a
        /// statistical proof.
        /// </summary>
        public const int MinimumUnitsForFullProfile = 10;

        /// <summary>
        /// Throws before building anything when the unit list, options or stage skeleton are
        /// missing or a floor setting is unusable. After that, an incomplete unit or a stage with
        /// too few usable curves throws from BuildStage, and the finished profile must still pass
        /// Validate, so a profile that is returned has already been checked.
        /// </summary>
        public static BootProfile Build(IList<AnnotatedBootRun> normalUnits, BootProfileBuildOptions options)
        {
            if (normalUnits == null || normalUnits.Count == 0)
                throw new ArgumentException("No normal units.", nameof(normalUnits));
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            if (options.Definitions == null || options.Definitions.Count == 0)
                throw new ArgumentException(
                    "A stage skeleton is required: the profile cannot guess the boot order.",
                    nameof(options));

            if (options.BandFloorMilliAmps <= 0)
                throw new ArgumentException(
                    "BandFloorMilliAmps must be > 0.", nameof(options));

            // Both floors zero makes every feature z-score infinite.
            if (options.FeatureMadFloorAbsolute <= 0 &&
                options.FeatureMadFloorFraction <= 0)
                throw new ArgumentException(
                    "Absolute MAD floor (profile.feature_mad_floor_absolute) and relative MAD floor " +
                    "(profile.feature_mad_floor_fraction) must not both be zero: a zero floor makes " +
                    "every feature z-score infinite, and the profile will never pass validation. " +
                    "Set one of them.",
                    nameof(options));

            // Unit 0 is checked on its own because its rate and aperture are the reference every
            // later unit is compared against in the loop below.
            if (normalUnits[0] == null || normalUnits[0].Run == null)
                throw new ArgumentException("Unit 0 has no capture.", nameof(normalUnits));

            // The rate tolerance is half a sample per second: 1000.3 Sps against 1000.0 passes,
            // while 1001 against 1000 throws. Aperture must match exactly.
            for (int i = 1; i < normalUnits.Count; i++)
            {
                if (normalUnits[i] == null || normalUnits[i].Run == null)
                    throw new ArgumentException("Unit " + i + " has no capture.", nameof(normalUnits));

                // A reference built at a different rate is not internally consistent.
                if (Math.Abs(normalUnits[i].Run.GridRateSps - normalUnits[0].Run.GridRateSps) > 0.5)
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Unit {0} was captured at {1:F0} Sps while unit 0 was at {2:F0} Sps. The sample rate " +
                        "sets how many samples fall inside one stage, so the references from the two units " +
                        "are not the same quantity.",
                        i, normalUnits[i].Run.GridRateSps, normalUnits[0].Run.GridRateSps));

                // References must not be averaged across an aperture change.
                if (normalUnits[i].Run.ApertureMicroseconds !=
                    normalUnits[0].Run.ApertureMicroseconds)
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Unit {0} was captured with aperture {1} us while unit 0 used {2} us. Aperture sets " +
                        "the anti-alias filtering, so the two units see a different waveform from the same " +
                        "board.",
                        i, normalUnits[i].Run.ApertureMicroseconds,
                        normalUnits[0].Run.ApertureMicroseconds));
            }

            // Rate and aperture are taken from unit 0, which the loop above has shown stand for
            // every unit. The rate is rounded to an integer, so 999.8 Sps is stored as 1000.
            var profile = new BootProfile
            {
                DeviceId = options.DeviceId,
                Platform = options.Platform,
                Scenario = options.Scenario,
                ProbeHardwareRevisionMin = options.ProbeHardwareRevisionMin,
                PackVersion = options.PackVersion,
                UnitCount = normalUnits.Count,
                GridRateSps = (int)Math.Round(normalUnits[0].Run.GridRateSps),
                ApertureMicroseconds = normalUnits[0].Run.ApertureMicroseconds,
                ValidatedAtUtc = DateTime.UtcNow,
            };

            // The same options, or the defaults when none are given, are passed to the extractor
            // in BuildStage, so the recorded parameters describe the features actually stored.
            var featureOptions = options.Features ?? FeatureOptions.Default();
            profile.FeatureParameters = featureOptions.ToParameters();

            // The probe's signal conditioning changes every stage curve the
            // matcher compares against. It goes in by name, never positionally.
            var conditioning = options.SignalConditioning ??
                               SignalConditioningSettings.None();
            profile.FeatureParameters.AddRange(conditioning.ToFeatureParameters());
            // Sorting by ordinal key makes the fingerprint independent of the order in which
            // feature and conditioning parameters were added, so two builds with the same settings
            // fingerprint alike.
            profile.FeatureParameters.Sort((a, b) =>
                string.CompareOrdinal(a.Key, b.Key));

            profile.FeatureFingerprint = ValrorioConfig.FingerprintOf(profile.FeatureParameters);
            profile.ConfigFingerprint = options.ConfigFingerprint;

            // Total duration is the mean over units, not a median: for runs of 1200, 1250 and 1300
            // ms it is 1250 ms.
            double totalMs = 0;
            for (int i = 0; i < normalUnits.Count; i++) totalMs += normalUnits[i].Run.DurationMs;
            profile.TotalDurationMs = totalMs / normalUnits.Count;

            // Stages are appended in the order of options.Definitions; a failure in any one stage
            // aborts the whole build.
            for (int s = 0; s < options.Definitions.Count; s++)
                profile.Stages.Add(BuildStage(normalUnits, options, options.Definitions[s]));

            profile.Validate();
            return profile;
        }

        /// <summary>
        /// Builds one stage's signature from every unit. Each unit must carry an audit mark for the
        /// stage key, or the build throws. The mark's start time and duration feed the timing
        /// medians, its window of current samples is resampled to options.CurvePoints, and the
        /// stage's features are extracted from the same window.
        /// </summary>
        static StageSignature BuildStage(IList<AnnotatedBootRun> units,
                                         BootProfileBuildOptions options,
                                         StageDefinition definition)
        {
            var stage = new StageSignature
            {
                StageKey = definition.StageKey,
                Ordinal = definition.Ordinal,
                DisplayNameId = definition.DisplayNameId,
                IsMacro = true,
                BoundaryKind = definition.BoundaryKind,
                BoundaryThresholdMilliAmps = definition.BoundaryThresholdMilliAmps,
                BoundarySlopeMilliAmpsPerMs = definition.BoundarySlopeMilliAmpsPerMs,
                BoundaryMinHoldMs = definition.BoundaryMinHoldMs,
                AbsenceDiscriminable = definition.AbsenceDiscriminable,
                BandFloorMilliAmps = options.BandFloorMilliAmps,
            };

            var timings = new List<double>();
            var durations = new List<double>();
            var curves = new List<double[]>();
            var perUnitFeatures = new List<List<MeasuredFeature>>();
            var skipReasons = new List<string>();

            for (int u = 0; u < units.Count; u++)
            {
                var unit = units[u];
                var audit = unit.Find(definition.StageKey);

                if (audit == null)
                    throw new InvalidOperationException(
                        "Unit " + u + " does not mark stage " + definition.StageKey +
                        ". A profile may only be built from complete units.");

                // Duration is end minus start of the marked window, so a mark from 120 to 180 ms
                // adds 60 ms.
                timings.Add(audit.TStartMs);
                durations.Add(audit.TEndMs - audit.TStartMs);

                // The resampled window runs from the start index to the sample before the end
                // index; end - start is the sample count reported if resampling returns nothing.
                int start = unit.Run.IndexAtMs(audit.TStartMs);
                int end = unit.Run.IndexAtMs(audit.TEndMs);

                var window = ConstrainedDtw.ResampleToLength(
                    unit.Run.CurrentMilliAmps, start, end - 1, options.CurvePoints);
                if (window.Length == 0)
                    // An empty curve leaves this unit out of the band, so the
                    // reason is recorded for the error below.
                    skipReasons.Add(string.Format(CultureInfo.InvariantCulture,
                        "unit {0}: {1} samples in the {2:F1}–{3:F1} ms window",
                        u, end - start, audit.TStartMs, audit.TEndMs));

                // An empty window is still appended so that curves stays aligned with units by
                // index; BuildCurve skips it.
                curves.Add(window);

                // The observation carries the same indices and times as the curve window, so
                // features and curve describe the same samples.
                var observation = new StageObservation
                {
                    StartIndex = start,
                    EndIndex = end,
                    TStartMs = audit.TStartMs,
                    TEndMs = audit.TEndMs,
                    TStartOffsetMs = 0, // profiles are built from complete runs
                };

                perUnitFeatures.Add(StageFeatureExtractor.Extract(
                    unit.Run, observation, options.Features ?? FeatureOptions.Default()));
            }

            stage.UnitCount = units.Count;
            // Start and duration are summarised by median and MAD rather than mean and standard
            // deviation. With starts of 100, 102 and 130 ms the median is 102 and the MAD is 2, so
            // the one late unit barely moves either.
            stage.TStartMedianMs = Median(timings);
            stage.TStartMadMs = MedianAbsoluteDeviation(timings, stage.TStartMedianMs);
            stage.DurationMedianMs = Median(durations);
            stage.DurationMadMs = MedianAbsoluteDeviation(durations, stage.DurationMedianMs);

            // BuildCurve sets CurveUnitCount, which the check below reads, so it must run first.
            BuildCurve(stage, curves, options);

            // With under two usable units the band is built from a single
            // curve and carries no spread. Better to say so.
            if (stage.CurveUnitCount < BootProfile.MinimumCurveUnits)
                throw new InvalidOperationException(
                    "Stage " + definition.StageKey + " is left with only " + stage.CurveUnitCount +
                    " units with a valid curve out of " + units.Count + " units. A stage window holding " +
                    "fewer than two samples cannot be turned into a curve: " + string.Join("; ", skipReasons) + ".");

            // Features are built only after the curve check passes, so a stage that throws there
            // never reaches feature statistics.
            BuildFeatures(stage, perUnitFeatures, options);

            return stage;
        }

        /// <summary>
        /// Median curve, and the LowPercentile/HighPercentile band, taken per
        /// sample over the units whose curve reaches that sample.
        /// </summary>
        static void BuildCurve(StageSignature stage, List<double[]> curves,
                               BootProfileBuildOptions options)
        {
            // Each output array has exactly CurvePoints entries, one per resampled position.
            int n = options.CurvePoints;
            stage.MedianCurveMilliAmps = new double[n];
            stage.BandLowMilliAmps = new double[n];
            stage.BandHighMilliAmps = new double[n];

            // One buffer is reused for every sample position; it is sized for the case where every
            // unit contributes.
            var columnBuffer = new double[curves.Count];   // per-sample selection buffer
            // usable ends as the smallest number of contributing units seen at any position. If
            // one of ten curves is empty, every position has nine, usable is 9 and
            // CurveSkippedUnitCount becomes 1.
            int usable = curves.Count;

            for (int i = 0; i < n; i++)
            {
                int count = 0;
                for (int u = 0; u < curves.Count; u++)
                {
                    // Units with an empty or short curve are skipped here and
                    // reported once as CurveSkippedUnitCount below.
                    if (curves[u] == null || curves[u].Length <= i) continue;
                    columnBuffer[count++] = curves[u][i];
                }

                if (count < usable) usable = count;

                // Right-sized before sorting: the buffer may be longer than
                // count, and sorting the stale tail as well would shift every
                // percentile.
                var column = new double[count];
                Array.Copy(columnBuffer, column, count);
                Array.Sort(column);
                // With no contributing units Percentile returns 0, so a position that no curve
                // reaches is stored as 0 mA in all three arrays.
                stage.MedianCurveMilliAmps[i] = Percentile(column, 0.5);
                // For example, with five sorted values and LowPercentile 0.1 the rank is 0.4,
                // giving the lowest value plus 0.4 of the gap to the next one.
                stage.BandLowMilliAmps[i] = Percentile(column, options.LowPercentile);
                stage.BandHighMilliAmps[i] = Percentile(column, options.HighPercentile);
            }

            stage.CurveUnitCount = usable;
            stage.CurveSkippedUnitCount = curves.Count - usable;
        }

        /// <summary>
        /// Collects every available feature value by name across units and turns each name into a
        /// reference holding a median, a MAD and a MAD floor, provided every unit supplied a value.
        /// </summary>
        static void BuildFeatures(StageSignature stage,
                                  List<List<MeasuredFeature>> perUnitFeatures,
                                  BootProfileBuildOptions options)
        {
            // A feature some unit could not produce receives no reference; it
            // is listed as dropped instead.
            var byName = new Dictionary<string, List<double>>(System.StringComparer.Ordinal);

            for (int u = 0; u < perUnitFeatures.Count; u++)
            {
                var features = perUnitFeatures[u];
                for (int f = 0; f < features.Count; f++)
                {
                    var feature = features[f];
                    // Unavailable features are not counted, so a single unit lacking one is enough
                    // to drop that name below.
                    if (!feature.Available) continue;

                    List<double> values;
                    if (!byName.TryGetValue(feature.Name, out values))
                    {
                        values = new List<double>();
                        byName[feature.Name] = values;
                    }
                    values.Add(feature.Value);
                }
            }

            foreach (var pair in byName)
            {
                // A name with fewer values than units is recorded as name|values/units, so 8
                // values from 10 units ends in 8/10, and it gets no reference.
                if (pair.Value.Count != perUnitFeatures.Count)
                {
                    stage.DroppedFeatures.Add(string.Format(CultureInfo.InvariantCulture,
                        "{0}|{1}/{2}", pair.Key, pair.Value.Count, perUnitFeatures.Count));
                    continue;
                }

                var reference = new FeatureReference
                {
                    Name = pair.Key,
                    Median = Median(pair.Value),
                };
                reference.Mad = MedianAbsoluteDeviation(pair.Value, reference.Median);
                // The floor is the larger of the absolute floor and a fraction of the median's
                // magnitude. With an absolute floor of 0.1, a fraction of 0.05 and a median of 40,
                // the floor is 2.0. Build refuses options where both are zero.
                reference.MadFloor = Math.Max(options.FeatureMadFloorAbsolute,
                                              Math.Abs(reference.Median) * options.FeatureMadFloorFraction);

                // The stage's start-time spread is a floor under the start
                // offset feature.
                if (string.Equals(reference.Name, "t_start_offset_ms", StringComparison.Ordinal))
                    reference.MadFloor = Math.Max(reference.MadFloor, stage.TStartMadMs);

                stage.Features.Add(reference);
            }

            // Sorted so the dropped list, and the file written from it, do not depend on
            // dictionary enumeration order.
            stage.DroppedFeatures.Sort(StringComparer.Ordinal);
        }

        /// <summary>
        /// Sorts a copy so the caller's list keeps its order; an empty list yields 0 through
        /// Percentile.
        /// </summary>
        static double Median(List<double> values)
        {
            var copy = values.ToArray();
            Array.Sort(copy);
            return Percentile(copy, 0.5);
        }

        /// <summary>
        /// Takes each value's deviation from the given centre, then the median of those deviations.
        /// Values 10, 12 and 15 around 12 give deviations 0, 2 and 3 and a MAD of 2.
        /// </summary>
        static double MedianAbsoluteDeviation(List<double> values, double around)
        {
            var deviations = new double[values.Count];
            for (int i = 0; i < values.Count; i++) deviations[i] = Math.Abs(values[i] - around);
            Array.Sort(deviations);
            return Percentile(deviations, 0.5);
        }

        // Linear interpolation between closest ranks.
        static double Percentile(double[] sorted, double fraction)
        {
            // Expects an array already sorted ascending. An empty array gives 0, and a single
            // value gives itself whatever the fraction.
            if (sorted.Length == 0) return 0;
            if (sorted.Length == 1) return sorted[0];

            // The rank runs from 0 to Length - 1. For four values and fraction 0.5 it is 1.5, so
            // the result lies halfway between the second and third values: 2.5 for 1, 2, 3, 4.
            double rank = fraction * (sorted.Length - 1);
            int lower = (int)Math.Floor(rank);
            int upper = (int)Math.Ceiling(rank);
            // A whole rank hits a sample exactly, as with fraction 0.5 over five values, which
            // gives rank 2.
            if (lower == upper) return sorted[lower];

            double weight = rank - lower;
            return sorted[lower] + (sorted[upper] - sorted[lower]) * weight;
        }
    }
}
