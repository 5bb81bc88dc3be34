/*
 * Turns a captured burst's slot indices into microsecond timestamps and flags reads that add
 * nothing new. Reconstruct builds a per-sample jitter offset table. It then either snaps each read
 * onto the phase-locked conversion grid, counting repeated and skipped conversions, or keeps the
 * raw read time. CollectUnusableIndices merges the duplicate flags with the module's skipped
 * indices, and WaveformBuilder calls the two methods in that order.
 */
using System;
using System.Collections.Generic;
using Valrorio.Core.Model;

namespace Valrorio.Core.Acquisition
{
    /// <summary>
    /// Converts raw slot indices into time using the exact protocol resolution.
    ///
    /// No hidden smoothing: the only adjustment applied is the optional
    /// phase lock anchoring that was announced before the burst. When the
    /// module reports a jitter exception, that slot's reported offset is
    /// used instead of assuming perfect spacing.
    /// </summary>
    public static class TimeReconstructor
    {
        /// <summary>
        /// Every array in the returned timeline is SampleCount long and indexed by raw sample
        /// position, so a caller can look up any sample by its capture index.
        /// </summary>
        public static ReconstructedTimeline Reconstruct(CurrentWaveData data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            data.Validate();

            int n = data.SampleCount;
            var timeline = new ReconstructedTimeline
            {
                TimeMicroseconds = new long[n],
                ConversionIndex = new long[n],
                IsDuplicate = new bool[n],
                Metrics = new JitterMetrics(),
                UsedPhaseLock = data.HasPhaseLock
            };

            // An empty burst returns zero-length arrays and default metrics without building the
            // jitter table.
            if (n == 0) return timeline;

            int[] deltaForIndex = BuildDeltaLookup(data, n);
            double P = data.ConversionPeriodMicroseconds;
            // A non-positive period cannot define a grid, so such data takes the unlocked path
            // even when a lock was announced.
            bool lockUsable = data.HasPhaseLock && P > 0;

            // long.MinValue marks that no earlier conversion exists, so the first sample is never
            // counted as a duplicate or a gap.
            long previousConversion = long.MinValue;
            int duplicates = 0;
            int gaps = 0;

            for (int i = 0; i < n; i++)
            {
                // The index is widened to long before multiplying so long bursts cannot overflow
                // int arithmetic; the jitter offset is added on top of the ideal spacing.
                long firstRead = data.FirstReadTimeMicroseconds
                                 + (long)i * data.ReadPeriodMicroseconds
                                 + deltaForIndex[i];

                if (lockUsable)
                {
                    // Floor rather than truncation keeps reads before the lock on negative
                    // indices. Example: lock at 1000 µs, P = 250, a read at 1600 gives floor(2.4)
                    // = 2 and time 1000 + 500 = 1500; a read at 1700 also gives 2 and is a
                    // duplicate; a read at 2300 gives 5, adding 2 skipped conversions.
                    long conversion = (long)Math.Floor((firstRead - data.PhaseLockTimeMicroseconds) / P);
                    timeline.ConversionIndex[i] = conversion;
                    timeline.TimeMicroseconds[i] =
                        data.PhaseLockTimeMicroseconds + (long)Math.Round(conversion * P);

                    if (previousConversion != long.MinValue)
                    {
                        if (conversion == previousConversion)
                        {
                            timeline.IsDuplicate[i] = true;
                            duplicates++;
                        }
                        else if (conversion > previousConversion + 1)
                        {
                            // Each step's gap is clamped to int range before it is added. A
                            // conversion that moves backwards counts as neither a duplicate nor a
                            // gap.
                            gaps += (int)Math.Min(int.MaxValue,
                                conversion - previousConversion - 1);
                        }
                    }
                    previousConversion = conversion;
                }
                else
                {
                    // Continuous read pacing carries all timing meaning.
                    timeline.ConversionIndex[i] = i;
                    timeline.TimeMicroseconds[i] = firstRead;
                }
            }

            timeline.Metrics.DuplicateReads = duplicates;
            timeline.Metrics.SkippedConversions = gaps;
            // Both statistics use every sample's offset, with zero for samples that had no
            // exception, so they describe the whole burst.
            timeline.Metrics.MaxMicroseconds = MaxAbsolute(deltaForIndex);
            timeline.Metrics.P99Microseconds = Percentile(deltaForIndex, 0.99);

            return timeline;
        }

        private static int[] BuildDeltaLookup(CurrentWaveData data, int n)
        {
            var lookup = new int[n];
            if (data.JitterExceptions == null) return lookup;

            // When two exceptions name the same index the later one wins; indices outside 0..n-1
            // are ignored.
            for (int i = 0; i < data.JitterExceptions.Count; i++)
            {
                JitterException jx = data.JitterExceptions[i];
                if (jx.SampleIndex >= 0 && jx.SampleIndex < n)
                    lookup[jx.SampleIndex] = jx.DeltaMicroseconds;
            }
            return lookup;
        }

        private static int MaxAbsolute(int[] values)
        {
            int max = 0;
            for (int i = 0; i < values.Length; i++)
            {
                int magnitude = values[i] < 0 ? -values[i] : values[i];
                if (magnitude > max) max = magnitude;
            }
            return max;
        }

        /// <summary>
        /// Nearest rank on sorted magnitudes without interpolation. With 200 values the index is
        /// floor(0.99 × 199) = 197, which is the 198th smallest.
        /// </summary>
        private static int Percentile(int[] values, double p)
        {
            if (values.Length == 0) return 0;
            var magnitudes = new int[values.Length];
            for (int i = 0; i < values.Length; i++)
                magnitudes[i] = values[i] < 0 ? -values[i] : values[i];
            Array.Sort(magnitudes);
            int idx = (int)Math.Floor(p * (magnitudes.Length - 1));
            // These clamps cover p values outside 0..1.
            if (idx < 0) idx = 0;
            if (idx >= magnitudes.Length) idx = magnitudes.Length - 1;
            return magnitudes[idx];
        }

        /// <summary>
        /// Samples that should never be drawn as real data or used for
        /// grid correction: module-reported skips plus duplicates.
        /// </summary>
        public static HashSet<int> CollectUnusableIndices(CurrentWaveData data, ReconstructedTimeline timeline)
        {
            // A null data or timeline argument contributes nothing. Skipped indices are added
            // without a range check, and the set keeps a single entry for an index that is both
            // skipped and duplicate.
            var unusable = new HashSet<int>();
            if (data != null && data.SkippedIndices != null)
                for (int i = 0; i < data.SkippedIndices.Count; i++) unusable.Add(data.SkippedIndices[i]);
            if (timeline != null && timeline.IsDuplicate != null)
                for (int i = 0; i < timeline.IsDuplicate.Length; i++)
                    if (timeline.IsDuplicate[i]) unusable.Add(i);
            return unusable;
        }
    }
}
