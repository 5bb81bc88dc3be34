using System.Collections.Generic;
using Valrorio.Core.Model;

namespace Valrorio.Core.Io;

/// <summary>
/// Result of parsing a Time/Voltage/Current CSV.
///
/// `Samples` is what parsed. `SkippedLines` counts lines that were present but would
/// not parse as numbers, so a caller can tell that the capture is incomplete.
/// </summary>
public sealed class CsvLoadResult
{
    /// <summary>
    /// Order matches the file, minus every line that was skipped; an empty list with SkippedLines
    /// zero means the input held no data rows at all.
    /// </summary>
    public List<SampleData> Samples { get; set; }
    public int SkippedLines { get; set; }

    public CsvLoadResult()
    {
        Samples = new List<SampleData>();
    }
}
