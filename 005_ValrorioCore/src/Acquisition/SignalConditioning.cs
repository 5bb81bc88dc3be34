using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valrorio.Core.Acquisition
{
    /// <summary>
    /// Signal conditioning parameters applied to the current series. All steps are off by
    /// default and every parameter defaults to a no-op value.
    /// </summary>
    public sealed class SignalConditioningSettings
    {
        /// <summary>signal.median_enabled (bool, default false).</summary>
        public bool MedianEnabled { get; set; }

        /// <summary>signal.median_window (int >= 1, default 1; window 1 is no-op).</summary>
        public int MedianWindow { get; set; }

        /// <summary>signal.lowpass_enabled (bool, default false).</summary>
        public bool LowPassEnabled { get; set; }

        /// <summary>signal.lowpass_alpha (double in (0, 1], default 1; alpha 1 is no-op).</summary>
        public double LowPassAlpha { get; set; }

        /// <summary>signal.baseline_removal (bool, default false).</summary>
        public bool BaselineRemoval { get; set; }

        /// <summary>signal.baseline_percentile (double in [0, 0.5], default 0.1).</summary>
        public double BaselinePercentile { get; set; }

        /// <summary>signal.normalize (bool, default false).</summary>
        public bool Normalize { get; set; }

        /// <summary>
        /// These defaults make every step a no-op even if its flag is later switched on.
        /// </summary>
        public SignalConditioningSettings()
        {
            MedianWindow = 1;
            LowPassAlpha = 1;
            BaselinePercentile = 0.1;
        }

        /// <summary>
        /// Conditioning disabled: disabled flags and no-op parameters. It is the identity
        /// of the pipeline — the samples come out of Apply() exactly as they came in.
        /// </summary>
        public static SignalConditioningSettings None()
        {
            return new SignalConditioningSettings();
        }

        /// <summary>
        /// Copies the settings out of an <see cref="AcquisitionProfile"/>.
        /// </summary>
        public static SignalConditioningSettings FromProfile(AcquisitionProfile profile)
        {
            // A null profile means no conditioning rather than an error.
            if (profile == null) return SignalConditioningSettings.None();
            return new SignalConditioningSettings
            {
                MedianEnabled = profile.MedianEnabled,
                MedianWindow = profile.MedianWindow,
                LowPassEnabled = profile.LowPassEnabled,
                LowPassAlpha = profile.LowPassAlpha,
                BaselineRemoval = profile.BaselineRemoval,
                BaselinePercentile = profile.BaselinePercentile,
                Normalize = profile.Normalize
            };
        }

        /// <summary>
        /// Reads the seven parameters out of a resolved <see cref="Valrorio.Core.Config.ValrorioConfig"/> — the same
        /// keys <see cref="ToFeatureParameters"/> declares.
        /// </summary>
        public static SignalConditioningSettings FromConfig(Valrorio.Core.Config.ValrorioConfig config)
        {
            if (config == null) return SignalConditioningSettings.None();
            return new SignalConditioningSettings
            {
                MedianEnabled = config.GetBool("signal.median_enabled"),
                MedianWindow = config.GetInt("signal.median_window"),
                LowPassEnabled = config.GetBool("signal.lowpass_enabled"),
                LowPassAlpha = config.Get("signal.lowpass_alpha"),
                BaselineRemoval = config.GetBool("signal.baseline_removal"),
                BaselinePercentile = config.Get("signal.baseline_percentile"),
                Normalize = config.GetBool("signal.normalize")
            };
        }

        /// <summary>True when at least one conditioning step is enabled, regardless of whether
        /// its parameter turns it into a no-op.</summary>
        public bool AnyEnabled
        {
            get { return MedianEnabled || LowPassEnabled || BaselineRemoval || Normalize; }
        }

        /// <summary>True when an enabled median is effective (enabled and window above 1).</summary>
        public bool MedianEffective { get { return MedianEnabled && MedianWindow > 1; } }

        /// <summary>True when an enabled low-pass is effective (enabled and alpha below 1).</summary>
        public bool LowPassEffective { get { return LowPassEnabled && !double.IsNaN(LowPassAlpha) && LowPassAlpha > 0 && LowPassAlpha < 1; } }

        /// <summary>
        /// True when <paramref name="key"/> is one of the seven signal.* conditioning parameters.
        /// </summary>
        public static bool IsConditioningParameter(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            return string.Equals(key, "signal.median_enabled", StringComparison.Ordinal)
                || string.Equals(key, "signal.median_window", StringComparison.Ordinal)
                || string.Equals(key, "signal.lowpass_enabled", StringComparison.Ordinal)
                || string.Equals(key, "signal.lowpass_alpha", StringComparison.Ordinal)
                || string.Equals(key, "signal.baseline_removal", StringComparison.Ordinal)
                || string.Equals(key, "signal.baseline_percentile", StringComparison.Ordinal)
                || string.Equals(key, "signal.normalize", StringComparison.Ordinal);
        }

        /// <summary>
        /// The conditioning parameters the features file records, sorted in ordinal key order
        /// so the output is stable across runs. Only effective conditioning is declared: an
        /// enabled parameter that is a no-op produces exactly the same signal as a disabled one.
        /// </summary>
        public List<KeyValuePair<string, double>> ToFeatureParameters()
        {
            List<KeyValuePair<string, double>> parameters = new List<KeyValuePair<string, double>>();

            // A median with window 1 is left out because its output equals a disabled median.
            if (MedianEffective)
            {
                parameters.Add(new KeyValuePair<string, double>("signal.median_enabled", 1));
                parameters.Add(new KeyValuePair<string, double>("signal.median_window", MedianWindow));
            }

            if (LowPassEffective)
            {
                parameters.Add(new KeyValuePair<string, double>("signal.lowpass_enabled", 1));
                parameters.Add(new KeyValuePair<string, double>("signal.lowpass_alpha", LowPassAlpha));
            }

            // Baseline removal is declared whenever it is enabled, since Apply always subtracts
            // the percentile when the flag is set.
            if (BaselineRemoval)
            {
                parameters.Add(new KeyValuePair<string, double>("signal.baseline_removal", 1));
                parameters.Add(new KeyValuePair<string, double>("signal.baseline_percentile", BaselinePercentile));
            }

            if (Normalize)
            {
                // NORMALIZE has no numeric parameter — the flag alone is the record.
                parameters.Add(new KeyValuePair<string, double>("signal.normalize", 1));
            }

            // Ordinal order puts, e.g., signal.baseline_* before signal.lowpass_* whatever the
            // host culture.
            parameters.Sort(delegate(KeyValuePair<string, double> a, KeyValuePair<string, double> b)
            {
                return string.CompareOrdinal(a.Key, b.Key);
            });

            return parameters;
        }
    }

    /// <summary>
    /// Outcome of conditioning the current series, together with a record of what was
    /// actually applied.
    /// </summary>
    public sealed class ConditionedSignal
    {
        /// <summary>The conditioned series itself, one value per input sample.</summary>
        public double[] Samples { get; set; }

        /// <summary>How many samples the series had before conditioning.</summary>
        public int InputSampleCount { get; set; }

        /// <summary>Sample rate in samples per second — needed to turn alpha into a time constant and cut-off.</summary>
        public double SampleRateSps { get; set; }

        /// <summary>True when the median actually ran (enabled and window above 1).</summary>
        public bool MedianApplied { get; set; }

        /// <summary>The window that was applied — zero when the median did not run.</summary>
        public int MedianWindowApplied { get; set; }

        /// <summary>True when the low-pass actually ran (enabled and alpha below 1).</summary>
        public bool LowPassApplied { get; set; }

        /// <summary>The alpha that was applied.</summary>
        public double LowPassAlphaApplied { get; set; }

        /// <summary>
        /// Time constant tau of the first order discrete filter at the acquisition rate,
        /// in seconds. NaN when the low-pass is off.
        /// </summary>
        public double LowPassTimeConstantSeconds { get; set; }

        /// <summary>
        /// 10–90% rise time of the same filter (2.1972 * tau), in seconds. NaN when the
        /// low-pass is off.
        /// </summary>
        public double LowPassRiseTime1090Seconds { get; set; }

        /// <summary>
        /// Equivalent -3 dB cut-off frequency of the same filter, in Hz.
        /// NaN when the low-pass is off.
        /// </summary>
        public double LowPassCutoffHz { get; set; }

        /// <summary>True when the baseline was actually subtracted (enabled).</summary>
        public bool BaselineApplied { get; set; }

        /// <summary>The baseline value in mA that was subtracted — NaN when it did not run.</summary>
        public double BaselineMilliAmps { get; set; }

        /// <summary>True when the normalization actually ran (enabled and peak above zero).</summary>
        public bool NormalizeApplied { get; set; }

        /// <summary>The divisor in mA applied by the normalization — NaN when it did not run.</summary>
        public double NormalizationDivisor { get; set; }

        /// <summary>True when normalization was enabled but skipped because the peak was zero.</summary>
        public bool NormalizeSkippedZeroPeak { get; set; }

        /// <summary>Human-readable summary of what was actually applied, in the order applied.</summary>
        public string AppliedConditioning { get; set; }

        /// <summary>True when at least one step ran and changed the signal.</summary>
        public bool AnyConditioningApplied
        {
            get { return MedianApplied || LowPassApplied || BaselineApplied || NormalizeApplied; }
        }

        /// <summary>Settings that were asked for.</summary>
        public SignalConditioningSettings Settings { get; set; }

        /// <summary>The effective conditioning parameters derived from <see cref="Settings"/>.</summary>
        public List<KeyValuePair<string, double>> Parameters()
        {
            // Without settings the result reports no parameters, the same as disabled
            // conditioning.
            SignalConditioningSettings settings = Settings ?? SignalConditioningSettings.None();
            return settings.ToFeatureParameters();
        }
    }

    /// <summary>
    /// Conditioning of the current series — median to remove impulsive noise spikes,
    /// first order low-pass to smooth it, baseline removal to centre it at zero, and
    /// normalization to scale it onto [-1, 1].
    /// </summary>
    public static class SignalConditioner
    {
        // ln(9): the step response of a first order filter reaches a fraction p at
        // -tau * ln(1 - p), so rise_time_10_90 = tau * ln(0.9 / 0.1).
        private const double Ln9 = 2.1972245773362196;

        /// <summary>
        /// Time constant tau (seconds) of the discrete first order filter
        /// y[n] = y[n-1] + alpha * (x[n] - y[n-1]) of a sampled signal, in continuous-time
        /// terms (tau = -(1 / rate) / ln(1 - alpha)).
        ///
        /// alpha = 1 is no filter at all and gives tau = 0; NaN for alpha or rate out of
        /// range.
        /// </summary>
        public static double TimeConstantSeconds(double alpha, double sampleRateSps)
        {
            // Alpha outside (0, 1] or a missing rate has no time constant; NaN lets callers print
            // "not recorded".
            if (double.IsNaN(alpha) || alpha <= 0 || alpha > 1) return double.NaN;
            if (double.IsNaN(sampleRateSps) || sampleRateSps <= 0) return double.NaN;
            // At alpha 1 the formula would take ln(0), so the no-filter case is answered as 0
            // directly.
            if (alpha == 1) return 0;

            // Example: alpha 0.5 at 1000 sps gives tau = 0.001 / 0.693 = 1.443 ms, a 10–90% rise
            // time of 3.17 ms and a cut-off of 110.3 Hz.
            return -(1.0 / sampleRateSps) / Math.Log(1 - alpha);
        }

        /// <summary>
        /// 10–90% rise time of the same filter (2.1972 * tau). NaN under the same conditions as
        /// <see cref="TimeConstantSeconds"/>.
        /// </summary>
        public static double RiseTime1090Seconds(double alpha, double sampleRateSps)
        {
            double tau = TimeConstantSeconds(alpha, sampleRateSps);
            if (double.IsNaN(tau)) return double.NaN;
            return tau * Ln9;
        }

        /// <summary>
        /// Equivalent -3 dB cut-off frequency of a first order discrete filter at the given
        /// sample rate, in Hz (f_c = 1 / (2π τ)).
        /// +Infinity for alpha = 1 (tau = 0, no filtering at all); NaN under the same
        /// conditions as <see cref="TimeConstantSeconds"/>.
        /// </summary>
        public static double CutoffHz(double alpha, double sampleRateSps)
        {
            double tau = TimeConstantSeconds(alpha, sampleRateSps);
            if (double.IsNaN(tau)) return double.NaN;
            // tau = 0 would divide by zero; no filter passes every frequency, so +Infinity is
            // returned.
            if (tau == 0) return double.PositiveInfinity;
            return 1.0 / (2.0 * Math.PI * tau);
        }

        /// <summary>
        /// Applies the conditioning steps enabled by <paramref name="settings"/> to
        /// <paramref name="currentMilliAmps"/>, in a fixed order (median, low-pass, baseline
        /// removal, normalization), and returns the result together with a record of what was
        /// actually applied — <see cref="ConditionedSignal"/>.
        /// </summary>
        public static ConditionedSignal Apply(double[] currentMilliAmps, SignalConditioningSettings settings, double sampleRateSps)
        {
            if (currentMilliAmps == null) throw new ArgumentNullException(nameof(currentMilliAmps));
            // Null settings make Apply an identity that only validates and copies the input.
            if (settings == null) settings = SignalConditioningSettings.None();

            ConditionedSignal result = new ConditionedSignal();
            result.Settings = settings;
            result.InputSampleCount = currentMilliAmps.Length;
            result.SampleRateSps = sampleRateSps;
            // NaN marks the figures of steps that did not run; only steps that actually run
            // overwrite them.
            result.LowPassTimeConstantSeconds = double.NaN;
            result.LowPassRiseTime1090Seconds = double.NaN;
            result.LowPassCutoffHz = double.NaN;
            result.BaselineMilliAmps = double.NaN;
            result.NormalizationDivisor = double.NaN;

            List<string> steps = new List<string>();

            // Fail-closed input check, ahead of any filter arithmetic: a single non-finite
            // value would propagate through the low-pass into every later sample.
            double[] series = new double[currentMilliAmps.Length];
            for (int index = 0; index < currentMilliAmps.Length; index++)
            {
                double value = currentMilliAmps[index];
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    throw new ArgumentException("Current series holds a non-numeric value at index "
                        + index.ToString(CultureInfo.InvariantCulture)
                        + ". Conditioning refuses to run on it: one NaN entering the low-pass makes every sample after it NaN, and what is left on screen is a trace that stops with no explanation. Check the recording first.",
                        nameof(currentMilliAmps));
                }
                series[index] = value;
            }

            // The check for empty input comes after validation and before every step, because the
            // low-pass seed and the percentile both read index 0.
            if (series.Length == 0)
            {
                result.Samples = series;
                result.AppliedConditioning = "No samples.";
                return result;
            }

            // Sliding-window median for impulsive noise — runs first, on the raw series,
            // so the low-pass below filters already-cleaned samples.
            if (settings.MedianEnabled)
            {
                int window = settings.MedianWindow;
                // An even window has no centre sample, so the output would shift half a sample
                // against the recording time axis; it is refused.
                if (window < 1) throw new ArgumentException("Median window must be at least 1.", nameof(settings));
                if (window % 2 == 0) throw new ArgumentException("Median window " + window.ToString(CultureInfo.InvariantCulture) + " is even. An even window has no centre sample, so the output shifts half a sample against the recording time axis — a systematic offset that goes straight into the t_start of every stage.", nameof(settings));

                // Window 1 is accepted but only noted in the summary; MedianApplied stays false.
                if (window > 1)
                {
                    series = Median(series, window);
                    result.MedianApplied = true;
                    result.MedianWindowApplied = window;
                    steps.Add("median window " + window.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    steps.Add("median requested with window 1 — no effect, not applied");
                }
            }

            // First order low-pass: y[n] = y[n-1] + alpha * (x[n] - y[n-1]), seeded with x[0].
            if (settings.LowPassEnabled)
            {
                double alpha = settings.LowPassAlpha;
                if (double.IsNaN(alpha) || alpha <= 0 || alpha > 1)
                {
                    throw new ArgumentException(
                        "Low-pass alpha " + Describe(alpha) + " must be within (0, 1]. Zero freezes the output at the first sample; above 1 makes the filter ring instead of smoothing.",
                        nameof(settings));
                }

                if (alpha < 1)
                {
                    double[] filtered = new double[series.Length];
                    // Seeding with the first sample avoids a start-up ramp from zero that would
                    // look like a real rise in current.
                    filtered[0] = series[0];
                    for (int index = 1; index < series.Length; index++)
                    {
                        // The sample rate plays no part in the filter itself; it is used only for
                        // the tau, rise-time and cut-off figures reported with it.
                        filtered[index] = filtered[index - 1] + (alpha * (series[index] - filtered[index - 1]));
                    }
                    series = filtered;
                    result.LowPassApplied = true;
                    result.LowPassAlphaApplied = alpha;
                    // With a rate of zero or below, these three figures are NaN and the summary
                    // prints "not recorded".
                    result.LowPassTimeConstantSeconds = TimeConstantSeconds(alpha, sampleRateSps);
                    result.LowPassRiseTime1090Seconds = RiseTime1090Seconds(alpha, sampleRateSps);
                    result.LowPassCutoffHz = CutoffHz(alpha, sampleRateSps);
                    steps.Add("low-pass alpha " + Describe(alpha)
                        + " (tau " + DescribeMilliseconds(result.LowPassTimeConstantSeconds)
                        + ", rise time 10-90% " + DescribeMilliseconds(result.LowPassRiseTime1090Seconds)
                        + ", cutoff " + DescribeHz(result.LowPassCutoffHz) + ")");
                }
                else
                {
                    steps.Add("low-pass requested with alpha 1 — no effect, not applied");
                }
            }

            // Baseline removal: subtract a low percentile of the series (interpolated over the
            // sorted values) — centres the signal without assuming it ever rests at zero.
            if (settings.BaselineRemoval)
            {
                double percentile = settings.BaselinePercentile;
                if (double.IsNaN(percentile) || percentile < 0 || percentile > 0.5)
                {
                    throw new ArgumentException(
                        "Baseline percentile " + Describe(percentile) + " must be within [0, 0.5]. Above the median, what is subtracted is no longer the idle level but part of the event being measured.",
                        nameof(settings));
                }

                // A sorted copy is used so the series keeps its time order.
                double[] sorted = new double[series.Length];
                Array.Copy(series, sorted, series.Length);
                Array.Sort(sorted);

                // Example: sorted [1, 2, 3, 4, 5] at percentile 0.1 gives position 0.4, so the
                // baseline is 1.4 mA.
                double baseline = PercentileSorted(sorted, percentile);
                double[] centred = new double[series.Length];
                for (int index = 0; index < series.Length; index++)
                {
                    centred[index] = series[index] - baseline;
                }
                series = centred;
                result.BaselineApplied = true;
                result.BaselineMilliAmps = baseline;
                steps.Add("baseline percentile " + Describe(percentile) + " (" + Describe(baseline) + " mA) removed");
            }

            // Normalization: scale onto [-1, 1] by dividing by the absolute peak.
            // A flat-at-zero signal has no peak to divide by, so the step is skipped and logged.
            if (settings.Normalize)
            {
                double peak = 0;
                for (int index = 0; index < series.Length; index++)
                {
                    double magnitude = Math.Abs(series[index]);
                    if (magnitude > peak) peak = magnitude;
                }

                // After baseline removal the peak is zero only when every sample is equal, so a
                // non-zero constant can still be normalized.
                if (peak > 0)
                {
                    double[] normalized = new double[series.Length];
                    for (int index = 0; index < series.Length; index++)
                    {
                        normalized[index] = series[index] / peak;
                    }
                    series = normalized;
                    result.NormalizeApplied = true;
                    result.NormalizationDivisor = peak;
                    steps.Add("normalized to peak " + Describe(peak) + " mA");
                }
                else
                {
                    result.NormalizeSkippedZeroPeak = true;
                    steps.Add("normalization SKIPPED — zero peak, series flat at zero");
                }
            }

            result.Samples = series;
            // Steps are joined in the order they ran, so the text also records the order applied.
            result.AppliedConditioning = steps.Count == 0 ? "No conditioning — raw samples as-is." : string.Join(" -> ", steps.ToArray());
            return result;
        }

        /// <summary>
        /// Sliding-window median with a neutral edge policy: near an edge the window shrinks
        /// symmetrically to the samples available on both sides, so the median is never
        /// pulled toward padding values.
        /// </summary>
        private static double[] Median(double[] source, int window)
        {
            int length = source.Length;
            double[] result = new double[length];
            double[] buffer = new double[window];
            // Integer division; windows are odd here, so window 5 gives half 2.
            int half = window / 2;

            for (int index = 0; index < length; index++)
            {
                // Example with window 5: at index 1, left becomes 1 and only samples 0–2 are used;
                // at the last index, left is 0 and the sample is kept as it is.
                int left = half;
                if (left > index) left = index;
                if (length - 1 - index < left) left = length - 1 - index;
                int windowLength = 2 * left + 1;

                for (int offset = 0; offset < windowLength; offset++)
                {
                    buffer[offset] = source[index - left + offset];
                }
                // Only the filled part of the reused buffer is sorted, so values left over from a
                // wider window earlier never count.
                Array.Sort(buffer, 0, windowLength);
                // The window length is always odd, so index left is its exact middle.
                result[index] = buffer[left];
            }

            return result;
        }

        /// <summary>Linear interpolation over a pre-sorted array for a fraction in [0, 1].</summary>
        private static double PercentileSorted(double[] sorted, double fraction)
        {
            // Empty arrays never get here because Apply returns first for an empty series.
            if (sorted.Length == 1) return sorted[0];

            double position = fraction * (sorted.Length - 1);
            int lower = (int)Math.Floor(position);
            int upper = lower + 1;
            // A fraction of 1 lands on the last index, which has no upper neighbour.
            if (upper >= sorted.Length)
            {
                return sorted[sorted.Length - 1];
            }
            double weight = position - lower;
            return sorted[lower] + (weight * (sorted[upper] - sorted[lower]));
        }

        private static string Describe(double value)
        {
            // Non-finite values print as a dash so the summary never shows "NaN" or "∞".
            if (double.IsNaN(value) || double.IsInfinity(value)) return "—";
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // Seconds → milliseconds at fixed precision, always in InvariantCulture so the
        // decimal separator does not depend on the host culture.
        private static string DescribeMilliseconds(double valueInSeconds)
        {
            if (double.IsNaN(valueInSeconds) || double.IsInfinity(valueInSeconds)) return "not recorded";
            return (valueInSeconds * 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + " ms";
        }

        private static string DescribeHz(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return "not recorded";
            return value.ToString("0.00", CultureInfo.InvariantCulture) + " Hz";
        }
    }
}
