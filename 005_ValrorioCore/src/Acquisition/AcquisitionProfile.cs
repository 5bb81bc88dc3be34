using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valrorio.Core.Acquisition
{
    /// <summary>
    /// The acquisition mode, built from every setting involved in capture.
    ///
    /// A value object: it only declares what the pipeline should do and why.
    /// The method that builds the pipeline from it and the method that reads
    /// the device back live on <see cref="AcquisitionProfileSettings"/>, so
    /// this type has no dependency on the configuration store, on capture, or
    /// on the device.
    ///
    /// The firmware is fixed at 2000 Sps for the whole PC/FW contract version
    /// 3, so nothing here changes the device's own speed. Each mode decides
    /// how the host conditions the series it receives: which filters run, and
    /// which downstream layers may produce a result from this series at all.
    /// A mode whose <see cref="IsAvailable"/> is false says so in
    /// <see cref="UnavailableReason"/> rather than being silently remapped
    /// to another rate.
    /// </summary>
    public sealed class AcquisitionProfile
    {
        /// <summary>Shortest recording worth keeping. Below this the capture buffer holds only a handful of points and every per-stage layer downstream reports 'indeterminate' without the difference between the device and a sane floor (PCFW1 §9.3.1).</summary>
        public const double MinimumDurationSeconds = 0.1;

        /// <summary>Longest recording any mode may ask for. An uncapped value is a mis-click that becomes a multi-gigabyte capture buffer; nothing in the boot sequence approaches this bound, and the ceiling is checked again on the Core side when the capture request is applied.</summary>
        public const double MaximumDurationSeconds = 3600d;

        /// <summary>Sample-rate floor. Below this the command is already at its limit and what comes back is not a trace.</summary>
        public const double MinimumSampleRate = 1d;

        /// <summary>Sample-rate ceiling: the microsecond read period the protocol command can express. Above this there is nothing left to capture — the INA226 stops producing new conversions around 7100 Sps whatever is asked.</summary>
        public const double MaximumSampleRate = 1000000d;

        /// <summary>Largest median window any mode may use. Beyond a few tens of samples a median no longer removes a spike; it replaces the series with a different, slower curve.</summary>
        public const int MaximumMedianWindow = 101;

        /// <summary>
        /// A median wider than this fraction of the recording no longer removes
        /// single-sample spikes, it erases the structure being measured: a window
        /// a few times wider than the stage under study compresses the very
        /// features this back end exists to find. Stated as a fraction rather
        /// than an absolute span so a 1-s boot capture and a 10-s capture are
        /// held to the same relative rule.
        /// </summary>
        public const double MaximumMedianSpanFraction = 0.05;

        /// <summary>A mode whose layers answer nothing real must say so out loud, or an 'indeterminate' built from it is indistinguishable from a device that booted cleanly (PCFW1 §9.3.1).</summary>
        public const bool RuntimeAnalyzerImplemented = false;
        /// <summary>
        /// Stays false while no Rule Engine layer exists; every catalog mode keeps EnableRuleEngine
        /// off to match.
        /// </summary>
        public const bool RuleEngineImplemented = false;

        // ----- identity -----
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        // ----- capture -----
        public double DurationSeconds { get; set; }
        public double SampleRateSps { get; set; }
        public TriggerSettings Trigger { get; set; }
        public double TimeoutSeconds { get; set; }

        // ----- conditioning -----
        public bool MedianEnabled { get; set; }
        public int MedianWindow { get; set; }
        public bool LowPassEnabled { get; set; }
        public double LowPassAlpha { get; set; }
        public bool BaselineRemoval { get; set; }
        public double BaselinePercentile { get; set; }
        /// <summary>
        /// Normalization deliberately destroys the unit (peak = 1), so it is
        /// paired with the comparability gate and a mode that turns it on must
        /// not also ask the feature layer for amplitude features that no longer
        /// mean anything (PCFW1 §9.3.1).
        /// </summary>
        public bool Normalize { get; set; }

        // ----- analysis policy for this mode -----

        /// <summary>
        /// Per-sample INA226 flag classification. The idle-versus-load
        /// thresholds are still labelled provisional floors (PCFW1 §5.1) and a
        /// 2000 Sps recording reads them on nearly every sample, so a mode that
        /// cannot tolerate a 'provisional' stamp leaves this off — otherwise a
        /// Busy result on a resting machine would say physics and mean a number
        /// somebody guessed.
        /// </summary>
        public bool EnableElectricalStateClassifier { get; set; }

        /// <summary>
        /// The comparability gate. A mode that ships a reference profile
        /// must leave this on: without it
        /// the same file can be judged against two profiles and two different
        /// sample rates can both be waved through as comparable, which is
        /// what stamp provenance onto the profile itself exists to prevent.
        /// </summary>
        public bool EnableComparabilityGate { get; set; }
        public bool EnableBootTimeline { get; set; }
        public bool EnableStageDetection { get; set; }
        public bool EnableDtw { get; set; }
        public bool EnableFeatureExtraction { get; set; }

        /// <summary>
        /// Whether the Runtime Analyzer layer runs for this mode
        /// (PCFW1 Appendix Y.1; PCFW1 §9.1). Declared per mode rather than per
        /// build so that two modes on the same firmware can make different
        /// analysis promises, and so the promise lives in the one object that
        /// states the mode's identity.
        /// </summary>
        public bool EnableRuntimeAnalyzer { get; set; }

        /// <summary>
        /// Whether the Rule Engine layer runs for this mode
        /// (PCFW1 Appendix Y.4; PCFW1 v1.27 §Y.4.1). Synchrony is not an equal
        /// input: a mode whose window is wide enough that asynchronous noise
        /// dominates the score must keep this off, or 'anomaly' is issued from
        /// a measurement that no longer answers that question.
        /// </summary>
        public bool EnableRuleEngine { get; set; }

        // ----- availability -----
        public bool IsAvailable { get; set; }
        public string UnavailableReason { get; set; }
        public double MinimumSampleRateSps { get; set; }

        /// <summary>
        /// A mode is blocked when its capture cannot resolve what it is meant to
        /// resolve: an event whose width is dozens of microseconds to
        /// milliseconds, separated physically across a board or a signal path,
        /// does not fit into a window made of one sample every 500 us. Such a
        /// mode is declared unavailable rather than run progressively faster
        /// until it appears to work — pushing the sample rate harder compresses
        /// the x-axis and squashes the peaks, and the result still looks like a
        /// measurement while telling nobody anything (PCFW1 §9.3.1).
        /// </summary>
        public AcquisitionProfile()
        {
            // A window of 1 keeps each sample as it is, so a mode that never sets a median window
            // passes samples through unchanged.
            MedianWindow = 1;
            // Alpha 1 copies each input to the output, so an unset low-pass does no smoothing.
            LowPassAlpha = 1d;
            // Defaults to the 10th percentile, inside the [0, 0.5] range Validate enforces when
            // baseline removal is on.
            BaselinePercentile = 0.1d;
            // A new mode is unavailable until it declares otherwise, so a half-built profile can
            // never be applied; Validate then demands an UnavailableReason.
            IsAvailable = false;
        }

        /// <summary>
        /// The sample-rate command this mode asks the device for, in
        /// microseconds per read (PCFW1 Appendix W.6). Derived rather than
        /// stored, so the app can never hold a rate and a period that
        /// disagree. 0 means SampleRateSps is not a valid rate, so the caller
        /// must not send a command at all.
        /// </summary>
        public int ReadPeriodMicroseconds
        {
            get
            {
                // Zero, negative and NaN rates land here or below; a NaN rate makes the division
                // NaN and the int cast gives no usable period, so callers should run Validate
                // first.
                if (SampleRateSps <= 0d) return 0;
                // 1 000 000 us divided by the rate: 2000 Sps gives 500 us, 200 Sps gives 5000 us,
                // 5000 Sps gives 200 us. Rounding away from zero settles exact halves upward.
                return (int)Math.Round(MaximumSampleRate / SampleRateSps, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>
        /// Samples one recording of this mode will contain. Derived from the two
        /// numbers the mode actually defines — duration and rate — instead of
        /// being set separately, because a separately-set count is exactly what
        /// produced "2 s x 20 kSps = 40 000 samples" in the ADC spec: the count
        /// is 40 000 and the 80 000 figure would be a byte count (2 bytes per
        /// sample). A capacity means array entries, never bytes of frame data
        /// (PCFW1 v1.28 §8.3.4).
        /// </summary>
        public int ExpectedSampleCount
        {
            get
            {
                // An empty or nonsensical duration or rate yields a count of 0 rather than a
                // negative array size.
                if (SampleRateSps <= 0d || DurationSeconds <= 0d) return 0;
                // 3 s at 200 Sps gives 600 samples; 3 s at 2000 Sps gives 6000.
                double raw = DurationSeconds * SampleRateSps;
                // Saturates instead of overflowing the int cast; 3600 s at 1 000 000 Sps would be
                // 3.6e9 entries.
                if (raw > int.MaxValue) return int.MaxValue;
                return (int)Math.Round(raw, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>
        /// The single-pole IIR's time constant, derived from the mode's own
        /// alpha and rate (PCFW1 Appendix Y.8.1; PCFW1 §9.3.1).
        ///
        /// One of the two quantities that are only physically true as a consequence:
        /// a step is not delayed, it is smeared into a slope with this time
        /// constant, everywhere across a stage boundary. Reporting a stage
        /// duration without it presents a filter artifact as a device property.
        /// </summary>
        public double LowPassTimeConstantSeconds
        {
            get
            {
                // NaN, not 0, when the filter is off, so a disabled filter never looks like an
                // ideal one with zero delay.
                if (!LowPassEnabled) return double.NaN;
                return SignalConditioner.TimeConstantSeconds(LowPassAlpha, SampleRateSps);
            }
        }

        /// <summary>
        /// The step response's 10% -> 90% rise time of the filter this mode
        /// runs, in seconds. Non-zero whenever the filter is on, because the
        /// filter is the thing that makes a step visibly a slope at all.
        /// </summary>
        public double LowPassRiseTime1090Seconds
        {
            get
            {
                // Same NaN convention as the time constant: no filter means no rise time, which is
                // different from an instantaneous one.
                if (!LowPassEnabled) return double.NaN;
                return SignalConditioner.RiseTime1090Seconds(LowPassAlpha, SampleRateSps);
            }
        }

        /// <summary>An independent copy. A mode is a value, and the one on the instrument must not be the same object as the one the catalog still holds.</summary>
        public AcquisitionProfile Clone()
        {
            AcquisitionProfile copy = new AcquisitionProfile();
            copy.Id = Id;
            copy.Name = Name;
            copy.Description = Description;
            copy.DurationSeconds = DurationSeconds;
            copy.SampleRateSps = SampleRateSps;
            copy.TimeoutSeconds = TimeoutSeconds;
            // A null trigger stays null in the copy. That is how a mode says it starts at once,
            // with no wait for current.
            if (Trigger != null)
            {
                // A fresh TriggerSettings, so changing the copy's threshold or hold time never
                // reaches the catalog's instance.
                TriggerSettings t = new TriggerSettings();
                t.ThresholdMilliAmps = Trigger.ThresholdMilliAmps;
                t.HoldMilliseconds = Trigger.HoldMilliseconds;
                copy.Trigger = t;
            }
            copy.MedianEnabled = MedianEnabled;
            copy.MedianWindow = MedianWindow;
            copy.LowPassEnabled = LowPassEnabled;
            copy.LowPassAlpha = LowPassAlpha;
            copy.BaselineRemoval = BaselineRemoval;
            copy.BaselinePercentile = BaselinePercentile;
            copy.Normalize = Normalize;
            copy.EnableElectricalStateClassifier = EnableElectricalStateClassifier;
            copy.EnableComparabilityGate = EnableComparabilityGate;
            copy.EnableBootTimeline = EnableBootTimeline;
            copy.EnableStageDetection = EnableStageDetection;
            copy.EnableDtw = EnableDtw;
            copy.EnableFeatureExtraction = EnableFeatureExtraction;
            copy.EnableRuntimeAnalyzer = EnableRuntimeAnalyzer;
            copy.EnableRuleEngine = EnableRuleEngine;
            copy.IsAvailable = IsAvailable;
            copy.UnavailableReason = UnavailableReason;
            copy.MinimumSampleRateSps = MinimumSampleRateSps;
            return copy;
        }

        /// <summary>
        /// The analysis layers this mode asks for, by display name, that the
        /// mode itself declares as switched on. Empty when the mode asks for
        /// neither the Runtime Analyzer nor the Rule Engine.
        /// </summary>
        public List<string> UnimplementedLayers()
        {
            List<string> layers = new List<string>();
            if (EnableRuntimeAnalyzer)
            {
                layers.Add("Runtime Analyzer");
            }
            if (EnableRuleEngine)
            {
                layers.Add("Rule Engine");
            }
            return layers;
        }

        /// <summary>
        /// Checks every numeric fact the mode carries against values that can
        /// physically hold. Each finding is one actionable sentence, stated in
        /// end-user terms rather than as a named rule, because the /validate
        /// gate renders them to a person who did not write them
        /// (PCFW1 §9.3.1).
        ///
        /// An empty list is not 'the mode is good enough': it is only the
        /// statement that no rule fired. Whether a mode is runnable is
        /// <see cref="IsAvailable"/>, which is an explicit declaration rather
        /// than something quietly derived from which checks passed.
        /// </summary>
        public List<string> Validate()
        {
            List<string> problems = new List<string>();

            // Id is what WriteTo looks up in the catalog and what gets stamped on results, so an
            // empty one is reported before anything else.
            if (string.IsNullOrEmpty(Id))
            {
                problems.Add("An acquisition mode with no id cannot be stamped onto results.");
            }

            // NaN fails every ordered comparison, so it has to be tested explicitly or it would
            // pass the range check.
            if (double.IsNaN(DurationSeconds) || double.IsInfinity(DurationSeconds)
                || DurationSeconds < MinimumDurationSeconds
                || DurationSeconds > MaximumDurationSeconds)
            {
                problems.Add(string.Format(CultureInfo.InvariantCulture,
                    "Duration {0} s is outside the sane range {1}–{2} s.",
                    DurationSeconds, MinimumDurationSeconds, MaximumDurationSeconds));
            }

            if (double.IsNaN(SampleRateSps) || double.IsInfinity(SampleRateSps)
                || SampleRateSps < MinimumSampleRate
                || SampleRateSps > MaximumSampleRate)
            {
                problems.Add(string.Format(CultureInfo.InvariantCulture,
                    "Sample rate {0} Sps is outside the sane range {1}–{2} Sps.",
                    SampleRateSps, MinimumSampleRate, MaximumSampleRate));
            }

            // An infinite timeout is refused here together with zero and negative values; the
            // ordering check below runs only on a finite positive timeout.
            if (double.IsNaN(TimeoutSeconds) || double.IsInfinity(TimeoutSeconds)
                || TimeoutSeconds <= 0d)
            {
                problems.Add("Timeout must be a number greater than zero. An infinite timeout means the instrument waits forever on a device that never draws current.");
            }
            else if (TimeoutSeconds < DurationSeconds)
            {
                problems.Add(string.Format(CultureInfo.InvariantCulture,
                    "Timeout {0} s is shorter than the {1} s recording duration, so the recording can never finish before it gives up.",
                    TimeoutSeconds, DurationSeconds));
            }

            if (Trigger != null)
            {
                // Infinity is not refused here; only NaN and values up to zero are.
                if (double.IsNaN(Trigger.ThresholdMilliAmps) || Trigger.ThresholdMilliAmps <= 0d)
                {
                    problems.Add("Trigger threshold must be greater than zero.");
                }
                if (double.IsNaN(Trigger.HoldMilliseconds) || Trigger.HoldMilliseconds < 0d)
                {
                    problems.Add("Trigger hold time must not be negative.");
                }
            }

            if (MedianEnabled)
            {
                // The window is checked only while the median is on, so a disabled median may
                // carry any window value.
                if (MedianWindow < 1)
                {
                    problems.Add("Median window must be at least 1.");
                }
                else if (MedianWindow % 2 == 0)
                {
                    // An even window has no centre sample, so the filter's output is
                    // offset half a sample from the input and the recording's own
                    // time axis no longer means what the rest of the profile says it
                    // means. "Three" is the smallest window that actually removes a
                    // one-sample spike, which is what these modes are here for
                    // (PCFW1 Appendix Y.8.1).
                    problems.Add(string.Format(CultureInfo.InvariantCulture,
                        "Median window {0} is even. An even window has no centre sample, so the output shifts half a sample against the recording time axis. Use an odd number.",
                        MedianWindow));
                }
                // Not an else: a window that is both even and too wide gets two findings.
                if (MedianWindow > MaximumMedianWindow)
                {
                    problems.Add(string.Format(CultureInfo.InvariantCulture,
                        "Median window {0} exceeds the {1} limit.",
                        MedianWindow, MaximumMedianWindow));
                }

                // Guards the division below against a zero or negative rate; those have already
                // been reported by the range checks.
                if (SampleRateSps > 0d && DurationSeconds > 0d && MedianWindow > 0)
                {
                    double spanSeconds = MedianWindow / SampleRateSps;
                    // 3 s at 200 Sps with window 3 spans 0.015 s, under the 0.15 s limit. The same
                    // window at 2 Sps would span 1.5 s and be reported.
                    if (spanSeconds > MaximumMedianSpanFraction * DurationSeconds)
                    {
                        problems.Add(string.Format(CultureInfo.InvariantCulture,
                            "Median window covers {0:F3} s of a {1} s recording. A window this wide no longer removes spikes but erases the shape being measured.",
                            spanSeconds, DurationSeconds));
                    }
                }
            }

            if (LowPassEnabled)
            {
                // Alpha exactly 1 is allowed and means the filter passes the input unchanged.
                if (double.IsNaN(LowPassAlpha) || LowPassAlpha <= 0d || LowPassAlpha > 1d)
                {
                    problems.Add(string.Format(CultureInfo.InvariantCulture,
                        "Low-pass alpha {0} must be within (0, 1]. Zero freezes the output at the first sample; above 1 makes the filter ring instead of smoothing.",
                        LowPassAlpha));
                }
            }

            if (BaselineRemoval)
            {
                if (double.IsNaN(BaselinePercentile) || BaselinePercentile < 0d || BaselinePercentile > 0.5d)
                {
                    // Above the median, what is subtracted is no longer the idle
                    // level; it is part of the event being measured
                    // (PCFW1 Appendix Y.8.1).
                    problems.Add(string.Format(CultureInfo.InvariantCulture,
                        "Baseline percentile {0} must be within [0, 0.5]. Above the median, what is subtracted is no longer the idle level but part of the event itself.",
                        BaselinePercentile));
                }
            }

            // These three dependency checks each add their own finding, so a mode with Stage
            // Detection off can get up to three.
            if (EnableDtw && !EnableStageDetection)
            {
                problems.Add("DTW is on but Stage Detection is off. DTW compares shape within detected stages; with no stage detection there is not one segment to compare, and the result is an analysis with no shape score that never says it is empty.");
            }
            if (EnableBootTimeline && !EnableStageDetection)
            {
                problems.Add("Boot Timeline is on but Stage Detection is off. The timeline renders detected stages; with no detector every row becomes indeterminate, and that page still reads as a result.");
            }
            if (EnableFeatureExtraction && !EnableStageDetection)
            {
                problems.Add("Feature extraction is on but Stage Detection is off. Features are computed per observed stage; with no stages not one feature can be computed.");
            }

            if (Normalize)
            {
                // Normalization only counts as a problem alongside comparison or amplitude
                // features; with both off it is allowed.
                if (EnableComparabilityGate || EnableFeatureExtraction)
                {
                    problems.Add("Normalization is on together with comparison. Normalization divides the whole series by its own peak so amplitude loses its unit, while the band and the amplitude features in the profile are in mA. They are no longer the same quantity.");
                }
            }

            // A mode that is available may leave its reason empty; only a refusal has to explain
            // itself.
            if (!IsAvailable && string.IsNullOrEmpty(UnavailableReason))
            {
                problems.Add("A mode declared unavailable must state its reason. A refusal with no explanation is not actionable by anyone (§9.3).");
            }

            // A MinimumSampleRateSps of 0 or below turns this check off. Unavailable modes are
            // exempt, so a blocked mode may sit below its own minimum.
            if (MinimumSampleRateSps > 0d
                && IsAvailable
                && SampleRateSps < MinimumSampleRateSps)
            {
                problems.Add(string.Format(CultureInfo.InvariantCulture,
                    "Mode is declared available at {0} Sps while it requires at least {1} Sps.",
                    SampleRateSps, MinimumSampleRateSps));
            }

            return problems;
        }
    }
}
