using System;
using System.Collections.Generic;
using Valrorio.Core.Model;

namespace Valrorio.Core.Acquisition
{
    /// <summary>
    /// Gathers the samples (Time, Voltage, Current) that belong to the current capture.
    /// </summary>
    public sealed class CaptureRecorder
    {
        /// <summary>
        /// Set by the first sample of a capture, which becomes the time origin; cleared by Start,
        /// Clear and LoadImported so the next capture picks a fresh origin.
        /// </summary>
        private bool acquisitionStarted;
        private double firstAcquisitionTime;
        private double lastAcquisitionTime;

        public bool IsCapturing { get; private set; }
        public int CaptureSeconds { get; private set; }
        public DateTime StartedAtUtc { get; private set; }
        public List<SampleData> Samples { get; private set; }

        /// <summary>
        /// Count of samples whose acquisition time went backwards relative to the start of
        /// the capture; their time is clamped to zero.
        /// </summary>
        public int BackwardTimeJumps { get; private set; }

        /// <summary>Imported source file name (no extension) when the samples were loaded from a file instead of hardware.</summary>
        public string ImportedFileName { get; private set; }

        /// <summary>Sample rate stated in the imported file's metadata (sps), zero when the file does not state one.</summary>
        public double ImportedRateSps { get; private set; }

        /// <summary>True when the current samples were loaded from a file.</summary>
        public bool IsImported { get { return !string.IsNullOrEmpty(ImportedFileName); } }

        public CaptureRecorder()
        {
            // Room for 60000 samples is reserved up front so a typical capture does not regrow the
            // list while samples arrive.
            Samples = new List<SampleData>(60000);
        }

        /// <summary>
        /// Loads samples from a file instead of a capture. Time is expected to be already
        /// normalized by the reader (seconds from the first sample).
        /// </summary>
        public void LoadImported(IList<SampleData> samples, string fileName, double rateSps)
        {
            // A file load is refused while a capture runs, because it would replace samples the
            // capture is still adding to.
            if (IsCapturing)
            {
                throw new InvalidOperationException("Recording in progress; a file must not overwrite a recording that has not finished.");
            }

            Samples.Clear();
            // A null list still counts as an import when a file name is given: the samples end up
            // empty but IsImported can be true.
            if (samples != null)
            {
                for (int index = 0; index < samples.Count; index++)
                {
                    Samples.Add(samples[index]);
                }
            }

            acquisitionStarted = false;
            firstAcquisitionTime = 0;
            lastAcquisitionTime = 0;
            BackwardTimeJumps = 0;
            ImportedFileName = fileName;
            // A zero, negative or NaN rate is stored as 0, which this class uses to mean that the
            // file states no rate.
            ImportedRateSps = rateSps > 0 ? rateSps : 0;
        }

        /// <summary>How many samples have been recorded so far.</summary>
        public int SampleCount => Samples.Count;

        /// <summary>
        /// Seconds elapsed between the first sample of the capture and the most recent sample
        /// the device produced — or zero if no sample has been received yet.
        /// </summary>
        public double ElapsedSeconds => acquisitionStarted ? lastAcquisitionTime - firstAcquisitionTime : 0;

        /// <summary>
        /// Starts the recording. Empties the samples and resets the time origin and import state.
        /// </summary>
        public void Start(int seconds)
        {
            // Clamped to at least one second; with zero, IsFinished would report true as soon as
            // the capture started.
            if (seconds < 1)
            {
                seconds = 1;
            }

            CaptureSeconds = seconds;
            Samples.Clear();
            StartedAtUtc = DateTime.UtcNow;
            acquisitionStarted = false;
            firstAcquisitionTime = 0;
            lastAcquisitionTime = 0;
            BackwardTimeJumps = 0;
            ImportedFileName = null;
            ImportedRateSps = 0;
            IsCapturing = true;
        }

        /// <summary>
        /// Stops recording without emptying — useful to keep the samples already collected.
        /// </summary>
        public void Stop()
        {
            IsCapturing = false;
        }

        /// <summary>
        /// Empties the samples and resets the time origin and import state.
        /// </summary>
        public void Clear()
        {
            Samples.Clear();
            acquisitionStarted = false;
            firstAcquisitionTime = 0;
            lastAcquisitionTime = 0;
            BackwardTimeJumps = 0;
            ImportedFileName = null;
            ImportedRateSps = 0;
        }

        /// <summary>
        /// True when no capture is running, or when the elapsed time has reached the requested duration.
        /// </summary>
        public bool IsFinished()
        {
            if (!IsCapturing)
            {
                return true;
            }

            // ElapsedSeconds uses the raw device times, not the clamped sample times, so a
            // backward jump can make it shrink.
            return ElapsedSeconds >= CaptureSeconds;
        }

        /// <summary>
        /// Adds a sample in the units the device sends. <paramref name="acquisitionSeconds"/> is
        /// the instant the device reported for the sample.
        /// </summary>
        public void AddSample(int supplyMilliVolts, int currentMilliAmps, double acquisitionSeconds)
        {
            AddSample(supplyMilliVolts, (double)currentMilliAmps, acquisitionSeconds);
        }

        /// <summary>
        /// Adds a sample after the device conversion has been applied.
        /// </summary>
        public void AddSample(int supplyMilliVolts, double currentMilliAmps, double acquisitionSeconds)
        {
            // Samples that arrive after Stop, before Start or after a file load are dropped
            // without notice.
            if (!IsCapturing)
            {
                return;
            }

            // The first sample after Start defines time zero, so the device clock's absolute value
            // never reaches Samples.
            if (!acquisitionStarted)
            {
                firstAcquisitionTime = acquisitionSeconds;
                acquisitionStarted = true;
            }

            // Tracks the latest reported instant even when it lies before the origin, which is
            // what ElapsedSeconds measures.
            lastAcquisitionTime = acquisitionSeconds;
            double relativeTime = acquisitionSeconds - firstAcquisitionTime;

            // A clamped sample keeps its place in the list, so Time can fall back to 0 after
            // positive values and is then not increasing.
            if (relativeTime < 0)
            {
                relativeTime = 0;
                // A saturating count: it stops at int.MaxValue instead of wrapping to a negative
                // number.
                if (BackwardTimeJumps < int.MaxValue)
                {
                    BackwardTimeJumps++;
                }
            }

            // Millivolts and milliamps become volts and amps, e.g. 1500 mV gives 1.5 and 250 mA
            // gives 0.25.
            Samples.Add(new SampleData
            {
                Time = relativeTime,
                Voltage = supplyMilliVolts / 1000.0,
                Current = currentMilliAmps / 1000.0
            });
        }
    }
}
