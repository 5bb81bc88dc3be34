using System;
using System.Collections.Generic;

namespace Valrorio.Core.Acquisition
{
    /// <summary>
    /// The closed list of acquisition modes.
    ///
    /// Ported from the old app's acquisition profiles (PCFW1 Appendix Y.1; PCFW1 §9.1).
    /// The firmware never changes speed for a mode — sampling is fixed at
    /// 2000 Sps for the whole PC/FW contract version 3, and each mode only
    /// decides how the host conditions the series and which layers may produce
    /// a result from it.
    ///
    /// The catalog is closed. An id that is not in it is refused, because an
    /// unknown id would still be recorded and stamped onto results and
    /// comparison reports as a real analysis basis. Appendix AN.1.4 treats an
    /// unknown selector the same way: it stays inherited and is labelled, it is
    /// never silently mapped to another mode.
    /// </summary>
    public static class AcquisitionProfileCatalog
    {
        /// <summary>Bump this when the set of modes or any of their numbers change, so an exported result pins the catalog it was run against.</summary>
        public const string CatalogVersion = "1.0";

        /// <summary>All modes, in the order they are offered. Index 0 is <see cref="Default"/>; a config file written before the current key layout had no mode selector and therefore meant this one mode (§Y.18.35, AN.1.4).</summary>
        public static IEnumerable<AcquisitionProfile> All { get { return Profiles; } }

        /// <summary>How many modes there are.</summary>
        public static int Count { get { return Profiles.Count; } }

        /// <summary>The mode a config written before the mode list existed meant: boot-sequence capture with the reference pipeline. One place, so the default policy of one layer cannot diverge from that of another (AN.1.4).</summary>
        public static AcquisitionProfile Default { get { return Get("ACQ_POWER_BOOT_SEQUENCE"); } }

        /// <summary>
        /// Looks a mode up by id.
        ///
        /// Throws rather than returning a fallback: a silent substitution would
        /// still be recorded and stamped as a real analysis basis (AN.1.4). A
        /// caller that wants 'not found is fine' must ask
        /// <see cref="IsKnown"/> first.
        /// </summary>
        public static AcquisitionProfile Get(string profileId)
        {
            // Both null and empty are refused here, each with ArgumentNullException.
            if (string.IsNullOrEmpty(profileId))
            {
                throw new ArgumentNullException("profileId");
            }
            AcquisitionProfile found;
            // Lookup is ordinal and case-sensitive, the same as IsKnown and IndexOf.
            if (!ById.TryGetValue(profileId, out found))
            {
                throw new KeyNotFoundException("Acquisition mode not in catalog: " + profileId +
                    ". This catalog is closed; an id that is not in it must not be used to record or be stamped onto results.");
            }
            return found;
        }

        /// <summary>Whether the id names a mode this build knows. The boundary check the unknown-selector rule (AN.1.4) asks before it inherits or rejects.</summary>
        public static bool IsKnown(string profileId)
        {
            return !string.IsNullOrEmpty(profileId) && ById.ContainsKey(profileId);
        }

        /// <summary>The mode at this position, with an exception carrying the valid range instead of a bare ArgumentOutOfRange.</summary>
        public static AcquisitionProfile AtIndex(int index)
        {
            if (index < 0 || index >= Profiles.Count)
            {
                throw new ArgumentOutOfRangeException("index",
                    "Acquisition mode index " + index + " is outside the catalog (0.." + (Profiles.Count - 1) + ").");
            }
            return Profiles[index];
        }

        /// <summary>The position of a mode in <see cref="All"/>, or -1 when this build does not know the id.</summary>
        public static int IndexOf(string profileId)
        {
            // A linear scan over Profiles is enough for six entries, and it returns the same
            // position that the saved index means.
            for (int i = 0; i < Profiles.Count; i++)
            {
                // A null id never matches a catalog mode, so it gives -1 instead of throwing.
                if (string.Equals(Profiles[i].Id, profileId, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Profiles has to be built before ById. Static fields initialize in textual order, and
        /// ById reads Profiles.
        /// </summary>
        private static readonly List<AcquisitionProfile> Profiles = BuildProfiles();
        private static readonly Dictionary<string, AcquisitionProfile> ById = IndexById(Profiles);

        private static Dictionary<string, AcquisitionProfile> IndexById(List<AcquisitionProfile> list)
        {
            Dictionary<string, AcquisitionProfile> index =
                new Dictionary<string, AcquisitionProfile>(StringComparer.Ordinal);
            // A duplicate in the list is a programming error and must fail at
            // the first use of the catalog, not surface later as a different
            // mode under the same id.
            for (int i = 0; i < list.Count; i++)
            {
                // Dictionary.Add throws ArgumentException on a repeated id, and a null id throws
                // too. Either one fails the type initializer, so the catalog cannot be used at
                // all.
                index.Add(list[i].Id, list[i]);
            }
            return index;
        }

        /// <summary>
        /// The order is persisted: acq.active_profile_index stores a position in this list.
        /// Inserting or reordering entries would silently change what existing configs select. The
        /// new 2 kSps mode is therefore appended at the end.
        /// </summary>
        private static List<AcquisitionProfile> BuildProfiles()
        {
            return new List<AcquisitionProfile>
            {
                BootSequence(),
                RuntimeSystem(),
                MemoryAccess(),
                PeripheralInit(),
                KernelLoad(),
                BootSequence2Ksps()
            };
        }

        /// <summary>
        /// The reference mode: a fresh power-on through boot completion, compared
        /// against a profile built under the same mode (PCFW1 Appendix Y.8.1).
        ///
        /// 200 Sps was the old app's reference rate; a 3-s boot recording at
        /// that rate captures the whole sequence.
        /// </summary>
        private static AcquisitionProfile BootSequence()
        {
            // Get and AtIndex hand out these shared instances directly; a caller that intends to
            // change one should Clone it first.
            return new AcquisitionProfile
            {
                Id = "ACQ_POWER_BOOT_SEQUENCE",
                Name = "Power Boot Sequence",
                Description =
                    "Records current from power-on until the boot sequence completes, then compares its shape against a known-good device profile. " +
                    "This is the only mode that produces a full comparison: electrical state classification, comparability gate, boot timeline, stage detection, DTW, and feature extraction. " +
                    "Median 3 and low-pass alpha 0.15 are on in this mode; at 200 Sps the two of them put the smallest reportable rise time at around 68 ms. " +
                    "The reference profile MUST be built under the same mode — a profile built with no filtering is not the same quantity, and the comparability gate will reject it.",

                DurationSeconds = 3d,
                SampleRateSps = 200d,
                TimeoutSeconds = 15d,
                Trigger = TriggerSettings.BootDefault(),

                // Kept from the old app: filtering has to be part of the
                // identity of a profile that is compared against.
                MedianEnabled = true,
                MedianWindow = 3,
                LowPassEnabled = true,
                LowPassAlpha = 0.15d,
                BaselineRemoval = false,
                Normalize = false,

                EnableElectricalStateClassifier = true,
                EnableComparabilityGate = true,
                EnableBootTimeline = true,
                EnableStageDetection = true,
                EnableDtw = true,
                EnableFeatureExtraction = true,

                // No Runtime Analyzer / Rule Engine layer exists yet, so
                // the mode must not promise it.
                EnableRuntimeAnalyzer = false,
                EnableRuleEngine = false,

                IsAvailable = true,
                MinimumSampleRateSps = 200d
            };
        }

        /// <summary>
        /// The same boot-sequence capture at the firmware's real ceiling
        /// (PCFW1 Appendix Y.8.1).
        ///
        /// At 2000 Sps the INA226 produces a fresh conversion 94% of the time
        /// instead of 9%, so a transient that fell between two samples
        /// at 200 Sps is captured here: a PMIC power-up stage lasting 1–20 ms goes
        /// from two or three points to dozens.
        ///
        /// The cost is computational, not mechanical — 6000 points per channel
        /// per second through the DSP and the comparison — and it is only paid
        /// when asked for. This mode IS PLL-locked (capture refuses it and
        /// names the ALERT wire when the line is not there), so any difference
        /// between this mode and the 200 Sps one is the mode, not a
        /// conversion-time ambiguity.
        ///
        /// A profile to compare against must be built under this mode too: a
        /// profile built at 200 Sps is not the same quantity, and the
        /// comparability gate will refuse it rather than waving it through
        /// (PCFW1 §9.3).
        /// </summary>
        private static AcquisitionProfile BootSequence2Ksps()
        {
            return new AcquisitionProfile
            {
                Id = "ACQ_POWER_BOOT_SEQUENCE_2K",
                Name = "Power Boot Sequence 2 kSps",
                Description =
                    "Same as Power Boot Sequence, but at 2000 Sps. At this rate the INA226 measures 94% of the time instead of 9%, " +
                    "so transients that used to fall between two samples are captured: a PMIC power-up stage lasting 1–20 ms goes from two or three points to dozens. " +
                    "Median 3 and low-pass alpha 0.15 stay on, and at this rate the two of them put the smallest reportable rise time at around 6.8 ms — ten times faster than the 200 Sps mode. " +
                    "Requires the INA226 ALERT line wired to GPIO10: without phase lock the real conversion time drifts up to 92% of a period against the read schedule, and the time axis becomes a guess almost one full sample wide. " +
                    "The reference profile MUST be built under this mode — a profile from the 200 Sps mode is not the same quantity and the comparability gate will reject it.",

                DurationSeconds = 3d,
                SampleRateSps = 2000d,
                TimeoutSeconds = 15d,
                Trigger = TriggerSettings.BootDefault(),

                // Kept from the 200 Sps mode: filtering is part of the identity
                // of a profile that is compared against.
                MedianEnabled = true,
                MedianWindow = 3,
                LowPassEnabled = true,
                LowPassAlpha = 0.15d,
                BaselineRemoval = false,
                Normalize = false,

                EnableElectricalStateClassifier = true,
                EnableComparabilityGate = true,
                EnableBootTimeline = true,
                EnableStageDetection = true,
                EnableDtw = true,
                EnableFeatureExtraction = true,

                // No Runtime Analyzer / Rule Engine layer exists yet, so
                // the mode must not promise it.
                EnableRuntimeAnalyzer = false,
                EnableRuleEngine = false,

                IsAvailable = true,
                MinimumSampleRateSps = 2000d
            };
        }

        /// <summary>
        /// Records an already-running device and makes no comparison at all
        /// (PCFW1 Appendix Y.8.1).
        ///
        /// There is no reference to compare a steady draw
        /// against, so the gate, the timeline, stage detection, and DTW are
        /// off: what comes out is measurement, and a measurement must not be
        /// able to report 'normal' or 'boot_failure' because no such
        /// comparison was ever made.
        ///
        /// The Runtime Analyzer layer that will interpret this recording is
        /// not implemented in Core yet, so the mode produces a recording and
        /// its statistics, not an interpretation.
        /// </summary>
        private static AcquisitionProfile RuntimeSystem()
        {
            return new AcquisitionProfile
            {
                Id = "ACQ_RUNTIME_SYSTEM",
                Name = "Runtime / System",
                Description =
                    "Records current on an already-running device for 30 s at 50 Sps to see steady draw, periodic pulses, and electrical state. " +
                    "THIS MODE COMPARES NOTHING: the comparability gate, boot timeline, stage detection, and DTW are all off, so no number here says this device is normal or deviant. " +
                    "What comes out is measurement — and because there is no comparison, its 50 Sps sample rate never touches any profile. " +
                    "The Runtime Analyzer layer that will interpret this recording does not exist in Core yet; until it does, this mode produces a recording and its statistics, not an interpretation.",

                DurationSeconds = 30d,
                SampleRateSps = 50d,
                TimeoutSeconds = 40d,

                // No trigger: this is a capture the user starts deliberately on a
                // running device, not one that should wait for things to move.
                Trigger = null,

                MedianEnabled = true,
                MedianWindow = 7,
                LowPassEnabled = false,
                BaselineRemoval = false,
                Normalize = false,

                EnableElectricalStateClassifier = true,
                EnableComparabilityGate = false,
                EnableBootTimeline = false,
                EnableStageDetection = false,
                EnableDtw = false,
                EnableFeatureExtraction = false,
                EnableRuntimeAnalyzer = true,
                EnableRuleEngine = false,

                IsAvailable = true,
                MinimumSampleRateSps = 50d
            };
        }

        /// <summary>
        /// Blocked: a memory training or access transaction is a handful of
        /// back-to-back SPI/DDR command bursts whose individual commands land
        /// microseconds apart, and at the probe's 2000 Sps they would all fall
        /// inside one 500 us read period (PCFW1 Appendix Y.8.1; PCFW1 Appendix T.2).
        /// </summary>
        private static AcquisitionProfile MemoryAccess()
        {
            return new AcquisitionProfile
            {
                Id = "ACQ_MEMORY_ACCESS",
                Name = "Memory Access",
                Description = "Highlights current during memory training and access — the short pulses early in boot that separate a healthy memory module from one that fails training.",

                DurationSeconds = 2d,
                SampleRateSps = 20000d,
                TimeoutSeconds = 10d,
                Trigger = TriggerSettings.BootDefault(),

                MedianEnabled = false,
                LowPassEnabled = false,
                BaselineRemoval = false,
                Normalize = false,

                EnableElectricalStateClassifier = true,
                EnableComparabilityGate = true,
                EnableBootTimeline = true,
                EnableStageDetection = true,
                EnableDtw = true,
                EnableFeatureExtraction = true,
                EnableRuntimeAnalyzer = false,
                EnableRuleEngine = false,

                // Blocked, not disabled by preference: the capture cannot resolve
                // the event it is meant to find (PCFW1 §9.3.1; PCFW1 Appendix T.2).
                IsAvailable = false,
                MinimumSampleRateSps = 20000d,
                UnavailableReason =
                    "Memory access events run on the order of 50–500 microseconds. " +
                    "Resolving them needs at least 20000 Sps (50 us read period), while the probe runs at 2000 Sps (500 us read period) — " +
                    "still ten times too slow, and this time not because of firmware but because of the INA226: its fastest conversion is 140 us, so 20000 Sps is impossible on this sensor however fast the firmware gets. " +
                    "This mode needs a different sensor, not different settings. Running it at 2000 Sps would produce a trace that still looks like a measurement while every event falls between two samples."
            };
        }

        /// <summary>
        /// Blocked: display, touch, camera, and radio each power up over
        /// several milliseconds and several of them land inside one 500 us
        /// period, so the interesting feature is the simultaneity of their
        /// surges rather than the height of any one of them (PCFW1 Appendix Y.8.1).
        /// </summary>
        private static AcquisitionProfile PeripheralInit()
        {
            return new AcquisitionProfile
            {
                Id = "ACQ_PERIPHERAL_INIT",
                Name = "Peripheral Initialization",
                Description = "Highlights current as peripherals power up and initialize one by one — display, touch, camera, radio — to find the peripheral that never draws its current.",

                DurationSeconds = 3d,
                SampleRateSps = 10000d,
                TimeoutSeconds = 15d,
                Trigger = TriggerSettings.BootDefault(),

                MedianEnabled = false,
                LowPassEnabled = false,
                BaselineRemoval = false,
                Normalize = false,

                EnableElectricalStateClassifier = true,
                EnableComparabilityGate = true,
                EnableBootTimeline = true,
                EnableStageDetection = true,
                EnableDtw = true,
                EnableFeatureExtraction = true,
                EnableRuntimeAnalyzer = false,
                EnableRuleEngine = false,

                IsAvailable = false,
                MinimumSampleRateSps = 10000d,
                UnavailableReason =
                    "One peripheral powers up over 100 microseconds to a few milliseconds, and several peripherals come up almost together. " +
                    "Separating them needs at least 10000 Sps (100 us read period), while the probe runs at 2000 Sps (500 us read period), so that power-up order folds into a handful of samples. " +
                    "The INA226 reaches about 7100 Sps at its fastest conversion (140 us), so 10000 Sps stays out of reach for this sensor — and at that rate the voltage channel is already gone, so a brown-out during peripheral power-up is exactly what stops being visible."
            };
        }

        /// <summary>
        /// Blocked: the bootloader-to-kernel handover is a short, sharp edge —
        /// the first jump and the scheduler surge right after it — that sits
        /// between two samples at 2 kSps. Resolving it needs a 5000 Sps
        /// floor (PCFW1 Appendix Y.8.1); what keeps it out of reach is the
        /// supply voltage channel, which a 200 us period trades away entirely
        /// rather than keeping at reduced accuracy.
        /// </summary>
        private static AcquisitionProfile KernelLoad()
        {
            return new AcquisitionProfile
            {
                Id = "ACQ_KERNEL_LOAD",
                Name = "Kernel Load",
                Description = "Highlights current as the kernel is loaded and started — the bootloader-to-kernel handover, where devices that fail to boot most often stop.",

                DurationSeconds = 10d,
                SampleRateSps = 5000d,
                TimeoutSeconds = 30d,
                Trigger = TriggerSettings.BootDefault(),

                MedianEnabled = false,
                LowPassEnabled = false,
                BaselineRemoval = false,
                Normalize = false,

                EnableElectricalStateClassifier = true,
                EnableComparabilityGate = true,
                EnableBootTimeline = true,
                EnableStageDetection = true,
                EnableDtw = true,
                EnableFeatureExtraction = true,
                EnableRuntimeAnalyzer = false,
                EnableRuleEngine = false,

                IsAvailable = false,
                MinimumSampleRateSps = 5000d,
                UnavailableReason =
                    "The bootloader-to-kernel handover and the first scheduler surge run on the order of 200 microseconds to a few milliseconds. " +
                    "Marking their boundary needs at least 5000 Sps (200 us read period), while the probe runs at 2000 Sps (500 us read period) — the boundary still falls inside one sample interval and its position becomes a 500 us guess. " +
                    "UNLIKE THE OTHER TWO DISABLED MODES, this rate IS NOW REACHABLE: the firmware accepts a 200 us period and the INA226 can convert in 140 us. It is the price that keeps it disabled — below a 500 us period the sensor switches to shunt-only mode and the supply voltage channel is lost entirely, so a device whose rail sags while the kernel loads is exactly what can no longer be identified. Turning this mode on is a decision to accept that trade-off, not unfinished firmware work."
            };
        }
    }
}
