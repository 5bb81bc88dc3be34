namespace Valrorio.Core.Boot
{
    /// <summary>
    /// Stage status. Unobserved stages become status, not verdict.
    /// </summary>
    public enum StageStatus
    {
        /// <summary>Episode found and classified.</summary>
        Observed,

        /// <summary>Classified and outside the band.</summary>
        Deviating,

        /// <summary>Stage not seen in the capture.</summary>
        NotObserved,

        /// <summary>No verdict emitted.</summary>
        Indeterminate
    }
}
