using System;

namespace Valrorio.Reference
{
    /// <summary>
    /// One test point of a reference: its label, the expected voltage, where it
    /// stood in the file, the stage it was taken at and its role.
    /// </summary>
    public sealed class ReferencePoint
    {
        public string Label;
        public double Volts;
        /// <summary>
        /// Counts blank and comment lines too, so it points at the real line of the text that was
        /// read.
        /// </summary>
        public int LineNumber;                              // 1-based line in the source text
        /// <summary>
        /// Stays Unknown when the line has no stage column or leaves it blank.
        /// </summary>
        public int Procedure = MeasureProcedure.Unknown;
        /// <summary>
        /// Stored already lowered and trimmed by the parser; empty means the point has no role.
        /// </summary>
        public string Peran = String.Empty;
    }
}
