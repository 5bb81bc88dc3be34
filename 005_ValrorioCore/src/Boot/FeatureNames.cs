namespace Valrorio.Core.Boot
{
    /// <summary>
    /// A named feature extracted from a stage episode. The name is stable
    /// across templates so comparison can line up like features.
    /// </summary>
    public static class FeatureNames
    {
        /// <summary>
        /// The suffix gives each feature's unit (ms, mA, mA·ms, mA per ms); warp_amount carries
        /// none. Renaming a value stops like features from lining up.
        /// </summary>
        public const string Duration = "duration_ms";
        public const string TStartOffset = "t_start_offset_ms";
        public const string Peak = "peak_ma";
        public const string Mean = "mean_ma";
        public const string Rms = "rms_ma";
        public const string Area = "area_ma_ms";
        public const string RiseTime = "rise_time_ms";
        public const string FallTime = "fall_time_ms";
        public const string MaxSlope = "max_slope_ma_per_ms";
        public const string RippleInBand = "ripple_in_band_ma";
        public const string WarpAmount = "warp_amount";
    }
}
