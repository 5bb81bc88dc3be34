using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Valrorio.Core.PhoneInspector.Diagnostics;

/// <summary>A single triaged log line with its severity and where it came from.</summary>
/// <param name="Category">Source bucket of the line.</param>
/// <param name="Severity">How serious the line is.</param>
/// <param name="Message">The log line.</param>
/// <param name="Source">Originating log file path on the device.</param>
public sealed record LogFinding(string Category, LogSeverity Severity, string Message, string Source);

/// <summary>Battery wear figures.</summary>
/// <param name="CycleCount">Charge cycle count.</param>
/// <param name="ChargeFullUah">Capacity when full, now, in µAh (current wear).</param>
/// <param name="ChargeFullDesignUah">Capacity when full, designed, in µAh.</param>
/// <param name="HealthPercent">Battery health in percent.</param>
public sealed record BatteryHealth(int? CycleCount, long? ChargeFullUah, long? ChargeFullDesignUah, int? HealthPercent);

/// <summary>A single label / value pair of a vitals group.</summary>
/// <param name="Label">Field name as shown to the user.</param>
/// <param name="Value">Field value.</param>
public sealed record VitalRow(string Label, string Value);

/// <summary>Grouping of <see cref="VitalRow"/> entries.</summary>
/// <param name="Title">Group title shown as a heading.</param>
/// <param name="Glyph">Glyph displayed alongside the title.</param>
/// <param name="Rows">Rows in this group.</param>
public sealed record VitalGroup(string Title, string Glyph, IReadOnlyList<VitalRow> Rows);

/// <summary>Aggregated result of the log analysis.</summary>
/// <param name="Findings">Triaged log lines.</param>
/// <param name="Battery">Parsed battery wear figures.</param>
/// <param name="BootCompleted">
/// Whether the device reported a completed boot; <c>null</c> when unknown.
/// </param>
/// <param name="UsedRoot"><c>true</c> when root access was used.</param>
/// <param name="Vitals">Vitals groups.</param>
public sealed record LogDiagnosis(
    IReadOnlyList<LogFinding> Findings, BatteryHealth Battery, bool? BootCompleted, bool UsedRoot,
    IReadOnlyList<VitalGroup> Vitals)
{
    /// <summary>Count of findings classified as <see cref="LogSeverity.Critical"/>.</summary>
    public int CriticalCount { get { int n = 0; foreach (var f in Findings) { if (f.Severity == LogSeverity.Critical) n++; } return n; } }

    /// <summary>Count of findings classified as <see cref="LogSeverity.Error"/>.</summary>
    public int ErrorCount { get { int n = 0; foreach (var f in Findings) { if (f.Severity == LogSeverity.Error) n++; } return n; } }

    /// <summary>Count of findings classified as <see cref="LogSeverity.Warning"/>.</summary>
    public int WarningCount { get { int n = 0; foreach (var f in Findings) { if (f.Severity == LogSeverity.Warning) n++; } return n; } }
}
