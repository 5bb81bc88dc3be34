/*
 * Produces the display-ready waveform from a capture. Build reconstructs the timeline, drops
 * skipped and duplicate samples, converts raw shunt readings to milliamps, picks a time origin and
 * shifts every time so that origin becomes zero. The origin is the recorded trigger if it or a
 * later sample survives filtering. Failing that, it is a trigger found by TriggerDetector on the
 * cleaned data, and otherwise the first kept sample. ToSampleData then reshapes the result into
 * SampleData rows.
 */
using System;
using System.Collections.Generic;
using Valrorio.Core.Model;

namespace Valrorio.Core.Acquisition
{
    /// <summary>Clean waveform data ready for display and comparison.</summary>
    public sealed class Waveform
    {
        public double[] TimesSeconds { get; set; }
        public double[] CurrentMilliAmps { get; set; }
        public JitterMetrics Jitter { get; set; }

        /// <summary>
        /// When the module announced a conversion-clock lock, the timebase
        /// is that module's own conversion grid.
        /// </summary>
        public bool TimebaseIsConversionLocked { get; set; }
        /// <summary>
        /// Build sets this to first_sample, recorded_trigger or rediscovered_trigger, naming how
        /// the zero time was chosen.
        /// </summary>
        public string TimeOriginSource { get; set; }

        /// <summary>
        /// Derived from TimesSeconds alone; CurrentMilliAmps is expected to have the same length.
        /// </summary>
        public int Count { get { return TimesSeconds == null ? 0 : TimesSeconds.Length; } }
    }

    /// <summary>
    /// Turns a captured burst into the clean waveform that the rest of
    /// the application works with: calibrated, timebase-reconstructed,
    /// duplicate-free, and trigger-aligned.
    /// </summary>
    public static class WaveformBuilder
    {
        public static Waveform Build(CurrentWaveData data, TriggerSettings trigger)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            ReconstructedTimeline timeline = TimeReconstructor.Reconstruct(data);
            HashSet<int> unusable = TimeReconstructor.CollectUnusableIndices(data, timeline);

            // A missing calibration block and a missing shunt entry both fall back to
            // ChannelCalibration.Identity().
            ChannelCalibration calibration = data.Calibration == null
                ? ChannelCalibration.Identity()
                : data.Calibration.ShuntToMilliAmps;
            if (calibration == null) calibration = ChannelCalibration.Identity();

            int total = data.SampleCount;
            var times = new List<double>(total);
            var current = new List<double>(total);
            // Maps each raw index to its position in the kept arrays, or -1 when the sample is
            // dropped, so a raw trigger index can be translated after filtering.
            var indexMap = new int[total];

            for (int i = 0; i < total; i++)
            {
                if (unusable.Contains(i))
                {
                    indexMap[i] = -1;
                    continue;
                }
                indexMap[i] = times.Count;
                // Timeline values are in microseconds; dividing by 1e6 gives seconds.
                times.Add(timeline.TimeMicroseconds[i] / 1e6);
                current.Add(calibration.Apply(data.RawShunt[i]));
            }

            double[] t = times.ToArray();
            double[] c = current.ToArray();

            int triggerFound = -1;
            string origin = "first_sample";

            if (data.TriggerIndex >= 0 && data.TriggerIndex < total)
            {
                // A recorded trigger that lands on a dropped sample moves forward to the next kept
                // sample. If no kept sample follows, detection runs instead.
                for (int i = data.TriggerIndex; i < total; i++)
                {
                    if (indexMap[i] >= 0)
                    {
                        triggerFound = indexMap[i];
                        origin = "recorded_trigger";
                        break;
                    }
                }
            }

            if (triggerFound < 0)
            {
                // Detection runs on the calibrated, filtered arrays, so its threshold applies in
                // milliamps; a null settings argument uses the boot defaults.
                triggerFound = TriggerDetector.FindTrigger(t, c, trigger);
                if (triggerFound >= 0) origin = "rediscovered_trigger";
            }

            double origin0 = 0.0;
            if (triggerFound >= 0 && triggerFound < t.Length)
                origin0 = t[triggerFound];
            else
            {
                // Reached when no trigger was found. An empty waveform keeps an origin of 0.
                origin = "first_sample";
                if (t.Length > 0) origin0 = t[0];
            }

            // Samples before the origin get negative times. Example: kept times 0.010, 0.012 and
            // 0.015 s with the trigger at 0.012 become -0.002, 0 and 0.003.
            for (int i = 0; i < t.Length; i++) t[i] -= origin0;

            return new Waveform
            {
                TimesSeconds = t,
                CurrentMilliAmps = c,
                Jitter = timeline.Metrics,
                TimebaseIsConversionLocked = timeline.UsedPhaseLock,
                TimeOriginSource = origin
            };
        }

        /// <summary>
        /// A null waveform gives an empty list. Every row gets the same supply voltage, and its
        /// current is the milliamp value divided by 1000, which gives amperes.
        /// </summary>
        public static List<SampleData> ToSampleData(Waveform waveform, double supplyVolts)
        {
            var list = new List<SampleData>();
            if (waveform == null) return list;
            for (int i = 0; i < waveform.Count; i++)
                list.Add(new SampleData(waveform.TimesSeconds[i], supplyVolts, waveform.CurrentMilliAmps[i] / 1000.0));
            return list;
        }
    }
}
