using System;
using System.Collections.Generic;
using Valrorio.Core.Model;
using System.Linq;

namespace Valrorio.Core.Statistics
{
    /// <summary>
    /// Statistics computed over an observed (measured) recorded/current signal.
    /// This is an analysis/reporting result; it does not itself perform any compare logic.
    /// </summary>
    public sealed class SignalStatisticsResult
    {
        /// <summary>Largest measured sample value.</summary>
        public double Peak { get; set; }

        /// <summary>Smallest measured sample value.</summary>
        public double Min { get; set; }

        /// <summary>Arithmetic mean of all measured sample values.</summary>
        public double Average { get; set; }

        /// <summary>Root mean square (true RMS) of all measured sample values.</summary>
        public double Rms { get; set; }

        /// <summary>Peak-to-peak amplitude: <see cref="Peak"/> - <see cref="Min"/>.</summary>
        public double PeakToPeak { get; set; }

        /// <summary>
        /// In-band variation RMS: the RMS of the zero-mean (AC) component of the signal,
        /// i.e. sqrt(RMS^2 - Average^2). For a DC-dominated battery current, <see cref="Rms"/>
        /// is close to <see cref="Average"/> and carries little information about how much
        /// the device actually varies; this isolates the varying part.
        /// </summary>
        public double InBandVariationRms { get; set; }

        /// <summary>Number of sample values the metrics above were computed over (non-null, finite samples only).</summary>
        public int SampleCount { get; set; }

        /// <summary>
        /// Recorded duration in seconds: time of the last sample minus the first sample, or 0 if fewer
        /// than two samples (or time data is unavailable).
        /// </summary>
        public double Duration { get; set; }
    }

    /// <summary>Stateless signal statistics. Every method computes from its arguments only; no hidden state.</summary>
    public static class SignalStatistics
    {
        /// <summary>
        /// Computes peak, min, average, RMS, peak-to-peak and in-band variation RMS for a
        /// <see cref="SampleData"/> list, using each sample's current.
        /// Returns a zeroed <see cref="SignalStatisticsResult"/> (SampleCount = 0, Duration = 0) if
        /// <paramref name="samples"/> is null or empty rather than throwing.
        /// </summary>
        public static SignalStatisticsResult Analyze(System.Collections.Generic.IList<Valrorio.Core.Model.SampleData> samples)
        {
            // Every field stays at its zero default unless at least one finite current is found,
            // so callers can test SampleCount before reading the rest.
            var result = new SignalStatisticsResult();
            if (samples == null || samples.Count == 0)
            {
                return result;
            }

            // These sentinels are always replaced by the first finite sample, because a zero count
            // returns before Peak or Min is read.
            double min = double.MaxValue;
            double max = double.MinValue;
            double sum = 0.0;
            double sumSq = 0.0;
            int count = 0;

            for (int j = 0; j < samples.Count; j++)
            {
                var s = samples[j];
                // Null entries are skipped rather than counted, so SampleCount can be lower than
                // samples.Count.
                if (s == null)
                {
                    continue;
                }
                double c = s.Current;
                // Guard against NaN sentinels that device/export code may use for missing data.
                if (double.IsNaN(c) || double.IsInfinity(c))
                {
                    continue;
                }
                if (c < min) min = c;
                if (c > max) max = c;
                sum += c;
                sumSq += c * c;
                count++;
            }

            // All entries were null, NaN or infinite; returning here avoids dividing by a zero
            // count.
            if (count == 0)
            {
                return result;
            }

            double average = sum / count;
            double meanSq = sumSq / count;

            result.SampleCount = count;
            result.Peak = max;
            result.Min = min;
            result.Average = average;
            result.PeakToPeak = max - min;
            // A mean of squares cannot be negative, so this clamp only matters if a caller feeds
            // values whose squares round oddly.
            double rmsSq = meanSq;
            result.Rms = Math.Sqrt(rmsSq < 0 ? 0 : rmsSq);
            // Variance by E[x^2] - mean^2. For currents 10 and 12 the mean is 11, the mean square
            // is 122, so varSq is 1 and the in-band RMS is 1. Rounding can push a near-constant
            // signal slightly below zero, which the clamp turns into 0 rather than NaN.
            double varSq = meanSq - average * average;
            result.InBandVariationRms = Math.Sqrt(varSq < 0 ? 0 : varSq);

            // Duration: a NaN or non-positive time span leaves the duration at 0.
            if (samples.Count > 1)
            {
                // Duration uses the first and last list entries, not the first and last finite
                // samples, so a NaN current at either end does not shorten it. A null at either
                // end leaves the duration at 0.
                var first = samples[0];
                var last = samples[samples.Count - 1];
                if (first != null && last != null)
                {
                    // Times are not required to ascend; a reversed or equal pair gives dt <= 0 and
                    // the duration stays 0.
                    double dt = last.Time - first.Time;
                    if (!double.IsNaN(dt) && !double.IsInfinity(dt) && dt > 0)
                    {
                        result.Duration = dt;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Overload for callers that already have raw observed values but no <see cref="SampleData"/>
        /// wrapper.
        /// <paramref name="timesSeconds"/> is optional: pass null or an empty array to skip duration
        /// (<see cref="SignalStatisticsResult.Duration"/> then stays 0).
        /// </summary>
        public static SignalStatisticsResult Analyze(double[] values, double[] timesSeconds)
        {
            var result = new SignalStatisticsResult();
            if (values == null || values.Length == 0)
            {
                return result;
            }

            double min = double.MaxValue;
            double max = double.MinValue;
            double sum = 0.0;
            double sumSq = 0.0;
            int count = 0;

            // Same filtering and arithmetic as the SampleData overload, so both give identical
            // figures for the same values.
            for (int j = 0; j < values.Length; j++)
            {
                double c = values[j];
                if (double.IsNaN(c) || double.IsInfinity(c))
                {
                    continue;
                }
                if (c < min) min = c;
                if (c > max) max = c;
                sum += c;
                sumSq += c * c;
                count++;
            }

            if (count == 0)
            {
                return result;
            }

            double average = sum / count;
            double meanSq = sumSq / count;

            result.SampleCount = count;
            result.Peak = max;
            result.Min = min;
            result.Average = average;
            result.PeakToPeak = max - min;
            double rmsSq = meanSq;
            result.Rms = Math.Sqrt(rmsSq < 0 ? 0 : rmsSq);
            double varSq = meanSq - average * average;
            result.InBandVariationRms = Math.Sqrt(varSq < 0 ? 0 : varSq);

            // The time array need not match values in length; only its first and last entries are
            // read.
            if (timesSeconds != null && timesSeconds.Length > 1)
            {
                double dt = timesSeconds[timesSeconds.Length - 1] - timesSeconds[0];
                if (!double.IsNaN(dt) && !double.IsInfinity(dt) && dt > 0)
                {
                    result.Duration = dt;
                }
            }

            return result;
        }
    }
}
