namespace Valrorio.Reference
{
    /// <summary>
    /// One file on a method's reference archive: the archive's grouping (device
    /// model), then the filename's device type and fault, and the file itself.
    /// </summary>
    public sealed class ReferenceEntry
    {
        /// <summary>
        /// Set to ReferenceLibrary.NoBrand rather than "" when the archive gives no brand.
        /// </summary>
        public string Brand;      // grouping from the archive (device model)
        public string Name;       // bare filename, extension dropped
        /// <summary>
        /// These two are filled by ReferenceSet.SplitName from Name, so they follow its rule for
        /// names without a hyphen.
        /// </summary>
        public string DeviceType; // the part of Name before its last hyphen
        public string Problem;    // the part of Name after its last hyphen
    }
}
