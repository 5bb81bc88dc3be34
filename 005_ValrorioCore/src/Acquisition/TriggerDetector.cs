using System;
using Valrorio.Core.Model;

namespace Valrorio.Core.Acquisition
{
    /// <summary>
    /// Threshold is in milliamps and hold in milliseconds. Boot defaults are 30 mA held for 20 ms.
    /// </summary>
    public sealed class TriggerSettings
    {
        public double ThresholdMilliAmps { get; set; }
        public double HoldMilliseconds { get; set; }

        public static TriggerSettings BootDefault()
        {
            return new TriggerSettings
            {
                ThresholdMilliAmps = 30.0,
                HoldMilliseconds = 20.0
            };
        }
    }

    /// <summary>
    /// Finds where the boot event begins: the first moment the current
    /// rises above the threshold and stays above it for the required
    /// hold time. The whole waveform is then rebased to that moment.
    /// </summary>
    public static class TriggerDetector
    {
        /// <summary>
        /// Returns the index of the first sample of the qualifying run, or −1. Times must be in
        /// seconds and ascending.
        /// </summary>
        public static int FindTrigger(double[] timesSeconds, double[] currentMilliAmps, TriggerSettings settings)
        {
            if (timesSeconds == null) throw new ArgumentNullException(nameof(timesSeconds));
            if (currentMilliAmps == null) throw new ArgumentNullException(nameof(currentMilliAmps));
            // A null settings object falls back to the boot defaults.
            if (settings == null) settings = TriggerSettings.BootDefault();

            // When the arrays differ in length, only their shared prefix is scanned.
            int n = Math.Min(timesSeconds.Length, currentMilliAmps.Length);
            if (n == 0) return -1;

            double holdSeconds = settings.HoldMilliseconds / 1000.0;
            int riseStart = -1;

            for (int i = 0; i < n; i++)
            {
                if (currentMilliAmps[i] >= settings.ThresholdMilliAmps)
                {
                    if (riseStart < 0) riseStart = i;
                    // Hold is measured from the run's first sample. Example: with a 20 ms hold, a
                    // run starting at 0.100 s qualifies at the first sample at or after 0.120 s.
                    double stableFor = timesSeconds[i] - timesSeconds[riseStart];
                    if (stableFor >= holdSeconds) return riseStart;
                }
                else
                {
                    // Any sample below threshold restarts the run.
                    riseStart = -1;
                }
            }
            // A run still shorter than the hold when the data ends counts as not found.
            return -1;
        }
    }
}
