using System;
using System.Collections.Generic;
using Valrorio.Core.Config;
using Valrorio.Core.Model;
using Valrorio.Core.Reference;

namespace Valrorio.Core.Similarity
{
    /// <summary>
    /// One reason a capture was refused, with the observed and required values when they apply.
    /// </summary>
    public sealed class ComparabilityRejection
    {
        public ComparabilityRejectionReason Reason { get; set; }

        public string ObservedValue { get; set; }

        public string RequiredValue { get; set; }

        public ComparabilityRejection(ComparabilityRejectionReason reason)
        {
            Reason = reason;
        }

        public ComparabilityRejection(ComparabilityRejectionReason reason, string observed, string required)
        {
            Reason = reason;
            ObservedValue = observed;
            RequiredValue = required;
        }
    }

    /// <summary>
    /// The outcome of the comparability gate: every rejection found, plus grid coverage counts.
    /// </summary>
    public sealed class ComparabilityVerdict
    {
        /// <summary>
        /// Derived rather than stored, so any rejection added after construction flips the verdict
        /// to incomparable.
        /// </summary>
        public bool IsComparable { get { return Rejections.Count == 0; } }

        public List<ComparabilityRejection> Rejections { get; private set; }

        public int MeasuredGridPoints { get; set; }

        public int InterpolatedGridPoints { get; set; }

        public ComparabilityVerdict()
        {
            Rejections = new List<ComparabilityRejection>();
        }

        public void Reject(ComparabilityRejectionReason reason)
        {
            Rejections.Add(new ComparabilityRejection(reason));
        }

        public void Reject(ComparabilityRejectionReason reason, string observed, string required)
        {
            Rejections.Add(new ComparabilityRejection(reason, observed, required));
        }
    }

    /// <summary>
    /// The facts a comparator brings to the comparability gate. <see cref="TestConditions"/> is
    /// reused from Valrorio.Core.Model rather than redefined, so one vocabulary flows from the test
    /// pipeline into score comparison unchanged.
    /// </summary>
    /// <remarks>
    /// The gate never reads a time series or a capture's internals; only these facts cross the
    /// boundary.
    /// </remarks>
    public sealed class ComparabilityInput
    {
        /// <summary>
        /// Probe hardware revision identifier (e.g. "C3-INA219"); null when the device does not
        /// expose one, which the gate treats as an unqualifiable probe.
        /// </summary>
        public string ProbeHardwareRevision { get; set; }

        /// <summary>Probe aperture in microseconds.</summary>
        public int ApertureMicroseconds { get; set; }

        /// <summary>Resolved sample rate in samples per second; zero or less when unknown.</summary>
        public int SampleRateSps { get; set; }

        /// <summary>Recorded span in seconds, derived from the delivered time series by the comparator.</summary>
        public double RecordedDurationSeconds { get; set; }

        /// <summary>
        /// True when the delivered data carries integer raw counts. A capture that carries none
        /// cannot be shown to be uncorrected, so the comparator reports false.
        /// </summary>
        public bool HasRawCounts { get; set; }

        /// <summary>The comparator's own integrity declaration for the capture.</summary>
        public SessionIntegrity Integrity { get; set; }

        /// <summary>
        /// Measured capture jitter (p99) in microseconds, as reported by the device, never
        /// recomputed from the delivered series.
        /// Null when no jitter figure is available; the gate treats that as unverifiable and
        /// refuses the comparison rather than treating timing quality as a pass.
        /// </summary>
        public int? JitterP99Microseconds { get; set; }

        /// <summary>
        /// Comparison-relevant operating conditions the comparator could determine. Every unset
        /// value is one the capture did not establish.
        /// </summary>
        public TestConditions Conditions { get; set; }

        /// <summary>
        /// Defaults read as an Ok capture with no conditions stated, so a profile that names
        /// tolerances will be refused until the caller fills Conditions in.
        /// </summary>
        public ComparabilityInput()
        {
            Conditions = new TestConditions();
            Integrity = SessionIntegrity.Ok;
        }
    }

    /// <summary>
    /// The fail-closed decision applied to a pair of captures before their waves are scored against
    /// each other.
    /// </summary>
    /// <remarks>
    /// A capture whose reliability, precision or conditions are outside what the compared reference
    /// was built from is refused rather than scored with weakened confidence.
    ///
    /// The profile's conditions are refused on whether the capture STATED each one, not only on
    /// whether the stated value fell inside tolerance, so a condition left unknown never reads as
    /// satisfied.
    /// </remarks>
    public static class ComparabilityGate
    {
        /// <summary>
        /// Applies the fail-closed decision, collecting every rejection rather than stopping at the
        /// first so a refusal reports the whole cause.
        /// </summary>
        /// <param name="input">The capture's comparability facts.</param>
        /// <param name="profile">The reference wave; null means no reference was designated.</param>
        public static ComparabilityVerdict Evaluate(ComparabilityInput input, WaveReferenceProfile profile)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            var verdict = new ComparabilityVerdict();

            // Refusing here also keeps the later checks from dereferencing a null profile.
            if (profile == null)
            {
                // No baseline, so there is no aperture or rate to measure against and nothing
                // further to evaluate.
                verdict.Reject(ComparabilityRejectionReason.NoReferenceProfile);
                return verdict;
            }

            // Every check runs regardless of earlier failures, so the verdict lists all causes at
            // once; the order only sets the order of the rejections.
            EvaluateHardware(input, profile, verdict);
            EvaluateRate(input, profile, verdict);
            EvaluateIntegrity(input, verdict);
            EvaluateJitter(input, profile, verdict);
            EvaluateDuration(input, profile, verdict);
            EvaluateConditionValues(input, profile, verdict);

            return verdict;
        }

        /// <summary>
        /// Probe hardware and aperture: the profile's published minimum hardware revision and the
        /// aperture the curve was measured at.
        /// </summary>
        private static void EvaluateHardware(ComparabilityInput input, WaveReferenceProfile profile,
            ComparabilityVerdict verdict)
        {
            // A profile with no minimum skips the revision check, while a capture with a null or
            // unknown revision fails any published minimum.
            if (!string.IsNullOrEmpty(profile.ProbeHardwareRevisionMin) &&
                !HardwareRevision.MeetsMinimum(input.ProbeHardwareRevision, profile.ProbeHardwareRevisionMin))
            {
                verdict.Reject(ComparabilityRejectionReason.ProbeHardwareTooOld,
                    input.ProbeHardwareRevision, profile.ProbeHardwareRevisionMin);
            }

            // An aperture-blind baseline has none to enforce.
            if (profile.ApertureMicroseconds > 0 && input.ApertureMicroseconds != profile.ApertureMicroseconds)
            {
                verdict.Reject(ComparabilityRejectionReason.ApertureMismatch,
                    input.ApertureMicroseconds.ToString() + " us", profile.ApertureMicroseconds.ToString() + " us");
            }

            // Raw counts are required whatever the profile says; this rejection has no profile
            // switch.
            if (!input.HasRawCounts)
            {
                verdict.Reject(ComparabilityRejectionReason.RawCountsUnavailable);
            }
        }

        /// <summary>
        /// Sample rate: the rate the curve comes from. A capture at another rate is refused rather
        /// than resampled.
        /// </summary>
        private static void EvaluateRate(ComparabilityInput input, WaveReferenceProfile profile,
            ComparabilityVerdict verdict)
        {
            // An unknown rate on either side skips the check rather than refusing, unlike jitter
            // and conditions, which refuse when unstated.
            if (profile.GridRateSps <= 0 || input.SampleRateSps <= 0)
            {
                return;
            }

            if (input.SampleRateSps != profile.GridRateSps)
            {
                verdict.Reject(ComparabilityRejectionReason.GridRateMismatch,
                    input.SampleRateSps.ToString() + " Sps",
                    profile.GridRateSps.ToString() + " Sps");
            }
        }

        /// <summary>
        /// Integrity: any broken capture is refused wholesale.
        /// </summary>
        private static void EvaluateIntegrity(ComparabilityInput input, ComparabilityVerdict verdict)
        {
            if (input.Integrity != SessionIntegrity.Ok)
            {
                verdict.Reject(ComparabilityRejectionReason.SessionIntegrityBroken);
            }
        }

        /// <summary>
        /// Capture jitter. A profile asks for a constraint only when MaxJitterP99Microseconds is
        /// positive. A constraining profile paired with a capture that carries no jitter figure
        /// is refused as an unverifiable condition, matching how every other tolerance condition
        /// treats an unestablished input.
        /// </summary>
        private static void EvaluateJitter(ComparabilityInput input, WaveReferenceProfile profile,
            ComparabilityVerdict verdict)
        {
            if (profile.MaxJitterP99Microseconds <= 0)
            {
                return;
            }

            if (input.JitterP99Microseconds == null)
            {
                verdict.Reject(ComparabilityRejectionReason.RequiredConditionMissing,
                    "jitter not measured", "p99 <= " +
                    profile.MaxJitterP99Microseconds.ToString() + " us");
                return;
            }

            // The limit is inclusive: a p99 exactly equal to the maximum passes.
            if (input.JitterP99Microseconds.Value > profile.MaxJitterP99Microseconds)
            {
                verdict.Reject(ComparabilityRejectionReason.JitterTooHigh,
                    input.JitterP99Microseconds.Value.ToString() + " us",
                    "<= " + profile.MaxJitterP99Microseconds.ToString() + " us");
            }
        }

        /// <summary>Duration: a capture shorter than the reference is refused.</summary>
        private static void EvaluateDuration(ComparabilityInput input, WaveReferenceProfile profile,
            ComparabilityVerdict verdict)
        {
            if (profile.DurationSeconds <= 0)
            {
                return;
            }

            // A hair's allowance for the rounding in the persisted seconds figure.
            if (input.RecordedDurationSeconds + 1e-9 < profile.DurationSeconds)
            {
                verdict.Reject(ComparabilityRejectionReason.RecordingTooShort,
                    input.RecordedDurationSeconds.ToString("0.###") + " s",
                    profile.DurationSeconds.ToString("0.###") + " s");
            }
        }

        /// <summary>
        /// Every condition the profile's tolerance names: refusal when the stated value is outside
        /// its tolerance, and — distinctly — refusal again when the capture could not state what
        /// was required, so an absent measurement can never read as satisfied. The axes are
        /// matched in the vocabulary the reference side uses (BatteryConnected, BoardState).
        /// </summary>
        private static void EvaluateConditionValues(ComparabilityInput input, WaveReferenceProfile profile,
            ComparabilityVerdict verdict)
        {
            ReferenceTolerance tolerance = profile.Tolerance;
            if (tolerance == null)
            {
                return;
            }

            // A null Conditions is handled like an empty one, so every tolerance the profile names
            // is reported missing rather than causing a null dereference.
            TestConditions conditions = input.Conditions ?? new TestConditions();

            // A tolerance bounded on only one side still requires the value to be stated; the
            // missing bound is not checked.
            if (tolerance.SupplyMilliVoltsMin != null || tolerance.SupplyMilliVoltsMax != null)
            {
                if (conditions.SupplyMilliVolts == null)
                {
                    verdict.Reject(ComparabilityRejectionReason.RequiredConditionMissing,
                        "supply voltage not measured",
                        Range(tolerance.SupplyMilliVoltsMin, tolerance.SupplyMilliVoltsMax, "mV"));
                }
                else if (BelowInt(conditions.SupplyMilliVolts.Value, tolerance.SupplyMilliVoltsMin) ||
                    AboveInt(conditions.SupplyMilliVolts.Value, tolerance.SupplyMilliVoltsMax))
                {
                    verdict.Reject(ComparabilityRejectionReason.SupplyOutOfTolerance,
                        conditions.SupplyMilliVolts.Value.ToString() + " mV",
                        Range(tolerance.SupplyMilliVoltsMin, tolerance.SupplyMilliVoltsMax, "mV"));
                }
            }

            if (tolerance.AmbientTempCelsiusMin != null || tolerance.AmbientTempCelsiusMax != null)
            {
                if (conditions.AmbientTempCelsius == null)
                {
                    verdict.Reject(ComparabilityRejectionReason.RequiredConditionMissing,
                        "temperature not measured",
                        Range(tolerance.AmbientTempCelsiusMin, tolerance.AmbientTempCelsiusMax, "C"));
                }
                else if (BelowDouble(conditions.AmbientTempCelsius.Value, tolerance.AmbientTempCelsiusMin) ||
                    AboveDouble(conditions.AmbientTempCelsius.Value, tolerance.AmbientTempCelsiusMax))
                {
                    verdict.Reject(ComparabilityRejectionReason.AmbientTemperatureOutOfTolerance,
                        conditions.AmbientTempCelsius.Value.ToString("0.#") + " C",
                        Range(tolerance.AmbientTempCelsiusMin, tolerance.AmbientTempCelsiusMax, "C"));
                }
            }

            if (tolerance.RequiresBatteryConnected != null)
            {
                if (conditions.BatteryConnected == null)
                {
                    verdict.Reject(ComparabilityRejectionReason.RequiredConditionMissing,
                        "battery state not stated",
                        tolerance.RequiresBatteryConnected.Value ? "connected" : "not connected");
                }
                else if (conditions.BatteryConnected.Value != tolerance.RequiresBatteryConnected.Value)
                {
                    verdict.Reject(ComparabilityRejectionReason.BatteryStateMismatch,
                        conditions.BatteryConnected.Value ? "connected" : "not connected",
                        tolerance.RequiresBatteryConnected.Value ? "connected" : "not connected");
                }
            }

            // An empty allowed list imposes no constraint, the same as a null one.
            if (tolerance.AllowedBoardStates != null && tolerance.AllowedBoardStates.Count > 0)
            {
                // An empty board state string counts as not stated.
                if (string.IsNullOrEmpty(conditions.BoardState))
                {
                    verdict.Reject(ComparabilityRejectionReason.RequiredConditionMissing,
                        "board state not stated", string.Join(" | ", tolerance.AllowedBoardStates.ToArray()));
                }
                else if (!Contains(tolerance.AllowedBoardStates, conditions.BoardState))
                {
                    verdict.Reject(ComparabilityRejectionReason.BoardStateNotAllowed,
                        conditions.BoardState, string.Join(" | ", tolerance.AllowedBoardStates.ToArray()));
                }
            }
        }

        /// <summary>
        /// The match is ordinal and case-sensitive, unlike hardware revisions, so "Idle" does not
        /// satisfy "idle".
        /// </summary>
        private static bool Contains(List<string> values, string candidate)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (string.Equals(values[i], candidate, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null bound never rejects, so each side of a range is optional on its own.
        /// </summary>
        private static bool BelowInt(int value, int? min) { return min != null && value < min.Value; }
        private static bool AboveInt(int value, int? max) { return max != null && value > max.Value; }
        private static bool BelowDouble(double value, double? min) { return min != null && value < min.Value; }
        private static bool AboveDouble(double value, double? max) { return max != null && value > max.Value; }

        /// <summary>
        /// An open side prints as "-", e.g. min 3300 with no max gives "3300..- mV".
        /// </summary>
        private static string Range(int? min, int? max, string unit)
        {
            string lo = min != null ? min.Value.ToString() : "-";
            string hi = max != null ? max.Value.ToString() : "-";
            return lo + ".." + hi + " " + unit;
        }

        private static string Range(double? min, double? max, string unit)
        {
            string lo = min != null ? min.Value.ToString("0.#") : "-";
            string hi = max != null ? max.Value.ToString("0.#") : "-";
            return lo + ".." + hi + " " + unit;
        }
    }

    /// <summary>
    /// Probe hardware revisions ordered by a fixed list ("C3-INA226" is later than "C3-INA219");
    /// case-insensitive so a capture's "c3-ina219" still qualifies. The actual revision must be
    /// present, since ordering a revision the capture failed to report is worse than refusing.
    /// </summary>
    public static class HardwareRevision
    {
        private static readonly string[] Ordering = new string[] { "C3-INA219", "C3-INA226" };

        /// <summary>
        /// True when the actual revision is at or above the required minimum. Unrecognized values
        /// cannot be ordered and are treated as not qualifying.
        /// </summary>
        public static bool MeetsMinimum(string actual, string minimum)
        {
            // The gate only calls this with a non-empty minimum, so this branch serves other
            // callers.
            if (string.IsNullOrEmpty(minimum))
            {
                // No constraint published, so any reported revision qualifies.
                return true;
            }

            if (string.IsNullOrEmpty(actual))
            {
                return false;
            }

            // An exact match qualifies even when the revision is missing from the ordering list.
            if (string.Equals(actual, minimum, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // The position in Ordering is the rank, so adding a revision means inserting it in age
            // order.
            int actualOrder = OrderOf(actual);
            int minimumOrder = OrderOf(minimum);
            if (actualOrder < 0 || minimumOrder < 0)
            {
                return false;
            }

            return actualOrder >= minimumOrder;
        }

        private static int OrderOf(string revision)
        {
            for (int i = 0; i < Ordering.Length; i++)
            {
                if (string.Equals(Ordering[i], revision, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }
    }

    /// <summary>
    /// An observed waveform in physical units.
    /// </summary>
    public sealed class MeasuredWave
    {
        /// <summary>Seconds, ascending; one entry per current sample.</summary>
        public double[] TimeSeconds { get; set; }

        /// <summary>Terminal current in milliamperes.</summary>
        public double[] CurrentMilliAmps { get; set; }

        public MeasuredWave()
        {
            TimeSeconds = new double[0];
            CurrentMilliAmps = new double[0];
        }

        public int SampleCount { get { return CurrentMilliAmps == null ? 0 : CurrentMilliAmps.Length; } }

        /// <summary>
        /// Assumes ascending times; a reversed series gives a negative duration. Uses TimeSeconds
        /// alone, so it can disagree with SampleCount when the arrays differ in length.
        /// </summary>
        public double DurationSeconds
        {
            get
            {
                if (TimeSeconds == null || TimeSeconds.Length < 2)
                {
                    return 0;
                }

                return TimeSeconds[TimeSeconds.Length - 1] - TimeSeconds[0];
            }
        }
    }
}
