using Valrorio.Core.Acquisition;

namespace Valrorio.Core.Boot
{
    /// <summary>
    /// One row of the boot timeline table: a marker moment, the stage it
    /// opened, that stage's timing, the detector score measured at it, and -
    /// for rows describing where the boot left the reference - a note with its
    /// measured and reference values.
    /// </summary>
    public sealed class BootTimelineRow
    {
        public string Marker { get; set; }
        public string StageKey { get; set; }
        /// <summary>Structured id of the stage's display name.</summary>
        public string DisplayNameId { get; set; }
        /// <summary>
        /// Null means no score was measured for this row.
        /// </summary>
        public double? Score { get; set; }
        public double? TStartMs { get; set; }
        public double? TEndMs { get; set; }

        /// <summary>
        /// NoteId, NoteValue and NoteReference are used together, only on rows that describe where
        /// the boot left the reference.
        /// </summary>
        public string NoteId { get; set; }
        public double? NoteValue { get; set; }
        public double? NoteReference { get; set; }

        public bool IsHaltRow { get; set; }
        public bool DownstreamOfFirstDeviation { get; set; }
    }
}
