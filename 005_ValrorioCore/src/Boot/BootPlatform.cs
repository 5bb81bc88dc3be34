namespace Valrorio.Core.Boot
{
    /// <summary>
    /// Detected chipset family. An unknown value is a legitimate state:
    /// the bench records what the evidence shows rather than forcing a
    /// guess.
    /// </summary>
    public enum BootPlatform
    {
        /// <summary>
        /// Unknown is first, so a default-initialised value reads as Unknown.
        /// </summary>
        Unknown,
        MediaTek,
        Qualcomm,
        Exynos,
        Unisoc
    }
}
