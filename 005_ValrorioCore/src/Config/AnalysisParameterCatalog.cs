/*
 * Declares the string keys and group titles for the analysis configuration, plus the kinds of
 * value a parameter can take. ParamKeys values follow a dotted prefix.name form, with unit
 * suffixes such as _ms, _ma and _us. ParamGroups holds display titles, and nothing here ties a key
 * to its group or kind. All of these are const, so their values are copied into every assembly
 * that references them, and changing a value means rebuilding those callers.
 */
using System;

namespace Valrorio.Core.Config
{
    /// <summary>
    /// Engine-facing configuration surface. Domain parameters are expressed
    /// in production engineering units (milliamperes, milliseconds).
    ///
    /// Key names are stable identifiers, so a key is never renamed once
    /// shipped.
    /// </summary>

    public static class ParamGroups
    {
        /// <summary>
        /// Titles are display text with spaces. The constant names do not always echo them: Verdict
        /// reads Deviation Thresholds, Compatibility reads Comparability and SignalProcessing reads
        /// Signal Conditioning.
        /// </summary>
        public const string Detection = "Stage Detection";
        public const string Halt = "Boot Halt Detection";
        public const string Features = "Feature Extraction";
        public const string Comparison = "Comparison";
        public const string Verdict = "Deviation Thresholds";
        public const string Confidence = "Detection Confidence";
        public const string Profile = "Profile Building";
        public const string Acquisition = "Acquisition";
        public const string SignalProcessing = "Signal Conditioning";
        public const string Compatibility = "Comparability";
        public const string Electrical = "Electrical State";
        public const string Quality = "Dataset Quality";
    }

    /// <summary>
    /// The C# member name can change freely; the string value is the identifier, so the value is
    /// the part that has to stay fixed.
    /// </summary>
    public static class ParamKeys
    {
        // ------------------------------------------------------- Stage Detection
        public const string SearchWindowMadMultiple = "detect.search_window_mad_multiple";
        /// <summary>
        /// Stage detection keys share the detect. prefix, and the floor and gap keys carry
        /// milliseconds.
        /// </summary>
        public const string SearchWindowFloorMs = "detect.search_window_floor_ms";
        public const string MinimumStageGapMs = "detect.minimum_stage_gap_ms";

        // ---------------------------------------------------- Boot Halt Detection
        public const string HaltWindowMs = "halt.window_ms";
        /// <summary>
        /// The halt tolerance is in milliamps, while the window and minimum durations are in
        /// milliseconds.
        /// </summary>
        public const string HaltToleranceMilliAmps = "halt.tolerance_ma";
        public const string MinimumHaltMs = "halt.minimum_ms";

        // ------------------------------------------------------ Feature Extraction
        public const string MinimumSamplesForSlope = "feature.minimum_samples_for_slope";
        /// <summary>
        /// Feature keys share the feature. prefix; the low and high edge entries are fractions by
        /// their suffix.
        /// </summary>
        public const string EdgeExcursionNoiseMultiple = "feature.edge_excursion_noise_multiple";
        public const string EdgeLowFraction = "feature.edge_low_fraction";
        public const string EdgeHighFraction = "feature.edge_high_fraction";

        // ------------------------------------------------------------ Comparison
        public const string DtwBandFraction = "compare.dtw_band_fraction";
        public const string FeatureZScale = "compare.feature_z_scale";
        /// <summary>
        /// Three separate weights cover the shape, band and feature terms; nothing here constrains
        /// how their values relate.
        /// </summary>
        public const string WeightShape = "compare.weight_shape";
        public const string WeightBand = "compare.weight_band";
        public const string WeightFeature = "compare.weight_feature";

        // --------------------------------------------------- Whole-waveform comparison
        public const string WaveInBandWeight = "compare.wave_in_band_weight";
        /// <summary>
        /// Whole-waveform keys reuse the compare. prefix and are set apart only by the wave_
        /// segment, so filtering on compare. returns both the per-stage and the whole-waveform
        /// sets.
        /// </summary>
        public const string WaveShapeWeight = "compare.wave_shape_weight";
        public const string WaveMaxShiftFraction = "compare.wave_max_shift_fraction";

        // ------------------------------------------------------ Deviation Thresholds
        public const string DeviatingScoreThreshold = "verdict.deviating_score_threshold";
        /// <summary>
        /// These keys appear under the Deviation Thresholds title but are stored under the verdict.
        /// prefix.
        /// </summary>
        public const string DeviatingHardZ = "verdict.deviating_hard_z";
        public const string ClassificationZ = "verdict.classification_z";

        // -------------------------------------------- Detection Confidence
        public const string ConfidenceCandidatePenalty = "confidence.candidate_penalty";
        /// <summary>
        /// Confidence keys all use the confidence. prefix; the thin-reference entries come as a
        /// units count, a base and a step.
        /// </summary>
        public const string ConfidenceOffsetPenalty = "confidence.offset_penalty";
        public const string ConfidenceThinReferenceUnits = "confidence.thin_reference_units";
        public const string ConfidenceThinReferenceBase = "confidence.thin_reference_base";
        public const string ConfidenceThinReferenceStep = "confidence.thin_reference_step";
        public const string ConfidenceNotIntactFactor = "confidence.not_intact_factor";

        // -------------------------------------------------------- Profile Building
        public const string CurvePoints = "profile.curve_points";
        /// <summary>
        /// Per-stage band percentiles sit beside separate wave-level percentile keys below, so the
        /// two envelopes are configured by different keys.
        /// </summary>
        public const string LowPercentile = "profile.low_percentile";
        public const string HighPercentile = "profile.high_percentile";
        public const string BandFloorMilliAmps = "profile.band_floor_ma";
        public const string FeatureMadFloorFraction = "profile.feature_mad_floor_fraction";
        public const string FeatureMadFloorAbsolute = "profile.feature_mad_floor_absolute";
        public const string BoundaryMinHoldMs = "profile.boundary_min_hold_ms";

        public const string WaveLowPercentile = "profile.wave_low_percentile";
        public const string WaveHighPercentile = "profile.wave_high_percentile";
        /// <summary>
        /// Two minimum unit counts exist, told apart only by their early and full suffixes.
        /// </summary>
        public const string MinimumUnitsEarly = "profile.minimum_units_early";
        public const string MinimumUnitsFull = "profile.minimum_units_full";

        // ------------------------------------------------------------ Acquisition
        public const string SerialBaudRate = "acq.serial_baud_rate";
        /// <summary>
        /// This is the only microsecond key. The other acquisition timing keys are in milliseconds,
        /// or in seconds for the capture length and the live window.
        /// </summary>
        public const string StageAReadPeriodUs = "acq.stage_a_read_period_us";
        public const string HandshakeTimeoutMs = "acq.handshake_timeout_ms";
        public const string IdentifyRetryMs = "acq.identify_retry_ms";
        public const string CaptureSecondsDefault = "acq.capture_seconds_default";
        public const string LiveWindowSeconds = "acq.live_window_seconds";
        public const string DrainIntervalMs = "acq.drain_interval_ms";
        public const string MaxSamplesPerDrain = "acq.max_samples_per_drain";
        public const string DiagnosticsIntervalMs = "acq.diagnostics_interval_ms";
        public const string ConditionsIntervalMs = "acq.conditions_interval_ms";
        public const string MaxCompareFiles = "acq.max_compare_files";
        public const string GaugeCurrentHeadroom = "acq.gauge_current_headroom";
        public const string GaugeCurrentMinimumFullScale = "acq.gauge_current_minimum_full_scale";
        /// <summary>
        /// Stored under an index key rather than as a profile identifier string.
        /// </summary>
        public const string ActiveAcquisitionProfileIndex = "acq.active_profile_index";

        // ------------------------------------------------- Signal Conditioning
        public const string SignalMedianEnabled = "signal.median_enabled";
        public const string SignalMedianWindow = "signal.median_window";
        public const string SignalLowPassEnabled = "signal.lowpass_enabled";
        public const string SignalLowPassAlpha = "signal.lowpass_alpha";
        public const string SignalBaselineRemoval = "signal.baseline_removal";
        public const string SignalBaselinePercentile = "signal.baseline_percentile";
        public const string SignalNormalize = "signal.normalize";
        /// <summary>
        /// Although it is listed with the signal conditioning keys, its stored value uses the acq.
        /// prefix, so lookups must use that exact string.
        /// </summary>
        public const string ClassifierUsesRawSamples = "acq.classifier_uses_raw_samples";

        // ---------------------------------------------------------- Compatibility
        public const string EnforceApertureMatch = "compat.enforce_aperture_match";
        /// <summary>
        /// Compatibility keys use the compat. prefix and appear under the Comparability title.
        /// </summary>
        public const string EnforceGridRateMatch = "compat.enforce_grid_rate_match";

        // ------------------------------------------------------------ Electrical
        public const string ElecQuantizationFloorMilliAmps = "elec.quantization_floor_ma";
        public const string ElecBaselinePercentile = "elec.baseline_percentile";
        public const string ElecExcursionNoiseMultiple = "elec.excursion_noise_multiple";
        public const string ElecExcursionFloorMilliAmps = "elec.excursion_floor_ma";
        public const string ElecExcursionMergeMs = "elec.excursion_merge_ms";
        /// <summary>
        /// Every electrical key carries the elec. prefix; boot-specific keys add a boot_ segment
        /// and cycle-specific keys a cycle_ segment.
        /// </summary>
        public const string ElecHighDrawMilliAmps = "elec.high_draw_ma";
        public const string ElecHighDrawOnsetMs = "elec.high_draw_onset_ms";
        public const string ElecHighDrawSustainedFraction = "elec.high_draw_sustained_fraction";
        public const string ElecIdleCeilingMilliAmps = "elec.idle_ceiling_ma";
        public const string ElecCycleMinimumEvents = "elec.cycle_minimum_events";
        public const string ElecCycleEventMaxMs = "elec.cycle_event_max_ms";
        public const string ElecCycleIntervalMinMs = "elec.cycle_interval_min_ms";
        public const string ElecCycleIntervalMaxMs = "elec.cycle_interval_max_ms";
        public const string ElecCycleIntervalVariationMax = "elec.cycle_interval_variation_max";
        public const string ElecCycleMaxDuty = "elec.cycle_max_duty";
        public const string ElecCycleConfidenceEvents = "elec.cycle_confidence_events";
        public const string ElecFlatDrawMinMilliAmps = "elec.flat_draw_min_ma";
        public const string ElecFlatDrawVariationMax = "elec.flat_draw_variation_max";
        public const string ElecFlatDrawOnsetMs = "elec.flat_draw_onset_ms";

        /// <summary>
        /// The boot keys mix milliamp levels, millisecond durations, event counts and unitless
        /// variation or margin limits, each marked by its suffix.
        /// </summary>
        public const string ElecBootIdleCeilingMilliAmps = "elec.boot_idle_ceiling_ma";
        public const string ElecBootMinimumPeakMilliAmps = "elec.boot_minimum_peak_ma";
        public const string ElecBootMinimumVariation = "elec.boot_minimum_variation";
        public const string ElecBootMinimumDetrendedVariation = "elec.boot_minimum_detrended_variation";
        public const string ElecBootMinimumActivityMs = "elec.boot_minimum_activity_ms";
        public const string ElecBootOnsetWindowMs = "elec.boot_onset_window_ms";
        public const string ElecBootMaximumRoughness = "elec.boot_maximum_roughness";
        public const string ElecBootPeriodicityMinEvents = "elec.boot_periodicity_min_events";
        public const string ElecBootPeriodicityVariationMax = "elec.boot_periodicity_variation_max";
        public const string ElecBootMinimumMargin = "elec.boot_minimum_margin";
        public const string ElecBootMinimumSustainedRiseMilliAmps = "elec.boot_minimum_sustained_rise_ma";

        public const string ElecObservabilityWarnFraction = "elec.observability_warn_fraction";
        public const string ElecLowObservabilityFactor = "elec.low_observability_factor";
        public const string ElecConfidenceMarginSpan = "elec.confidence_margin_span";
        /// <summary>
        /// The last electrical keys cover observability, the confidence margin span and the
        /// enforce_gate switch.
        /// </summary>
        public const string ElecEnforceGate = "elec.enforce_gate";

        // ------------------------------------------------------- Dataset Quality
        public const string QualityMinimumStageDurationMs = "quality.minimum_stage_duration_ms";
        /// <summary>
        /// Quality keys mix a millisecond limit and an overlap tolerance in milliseconds with
        /// fraction and variation limits, each marked by its suffix.
        /// </summary>
        public const string QualityMaximumRippleFraction = "quality.maximum_ripple_fraction";
        public const string QualityStageOverlapToleranceMs = "quality.stage_overlap_tolerance_ms";
        public const string QualityMaximumDurationVariation = "quality.maximum_duration_variation";
        public const string QualityMaximumStartJitterFraction = "quality.maximum_start_jitter_fraction";
        public const string QualityMaximumFeatureVariation = "quality.maximum_feature_variation";
        public const string QualityMaximumBandWidthFraction = "quality.maximum_band_width_fraction";
    }

    /// <summary>
    /// Three value kinds; their declared order gives Real, Integer and Boolean the underlying
    /// values 0, 1 and 2.
    /// </summary>
    public enum ParamKind
    {
        Real,
        Integer,
        Boolean
    }
}
