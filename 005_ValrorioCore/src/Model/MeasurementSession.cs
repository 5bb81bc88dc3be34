using System;
using System.Collections.Generic;

namespace Valrorio.Core.Model;

/// <summary>
/// One recorded measurement session. Identity, calibration and integrity travel with the data
/// so analysis can weight, segment and exclude without consulting the filesystem.
/// </summary>
public sealed class MeasurementSession
{
    public string Id { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public ToolKind Tool { get; set; }

    /// <summary>Controlled vocabulary; CurrentWave sessions only.</summary>
    public string Scenario { get; set; }

    public DeviceIdentity Device { get; set; }

    public string ProbeSerial { get; set; }

    public string ProbeHardwareRevision { get; set; }

    public string ModuleSerial { get; set; }

    public string ModuleHardwareRevision { get; set; }

    public string FirmwareVersion { get; set; }

    public LinkMode Link { get; set; }

    public TestConditions Conditions { get; set; }

    public SessionIntegrity Integrity { get; set; }

    public string IntegrityReason { get; set; }

    public JitterMetrics Jitter { get; set; }

    public string OperatorNote { get; set; }

    /// <summary>Set for CurrentWave sessions, null for Diode Mode.</summary>
    public CurrentWaveData CurrentWave { get; set; }

    public List<DiodePointData> DiodePoints { get; set; }

    /// <summary>
    /// Set when this row came from an older build. Such sessions carry nothing
    /// that can be analysed (no raw counts, no calibration, no device time base) and
    /// are excluded from any analysis by construction.
    /// </summary>
    public bool IsLegacyImport { get; set; }

    public MeasurementSession()
    {
        // Each new session gets a fresh 32-character hex id and a UTC creation time. Integrity
        // starts as Ok and the link as Concurrent.
        Id = Guid.NewGuid().ToString("N");
        CreatedAtUtc = DateTime.UtcNow;
        Conditions = new TestConditions();
        Jitter = new JitterMetrics();
        DiodePoints = new List<DiodePointData>();
        Integrity = SessionIntegrity.Ok;
        Link = LinkMode.Concurrent;
    }

    /// <summary>
    /// The first reason is kept. A later reason is appended with "; " only when it is not already a
    /// substring, which avoids repeats and ignores null.
    /// </summary>
    public void MarkBroken(string reason)
    {
        Integrity = SessionIntegrity.Broken;
        if (string.IsNullOrEmpty(IntegrityReason))
        {
            IntegrityReason = reason;
        }
        else if (reason != null && IntegrityReason.IndexOf(reason, StringComparison.Ordinal) < 0)
        {
            IntegrityReason = IntegrityReason + "; " + reason;
        }
    }

    /// <summary>
    /// Single place that encodes both metadata rules, so CSV writing, validation
    /// and tests cannot disagree. A legacy import is never an analysis candidate, and
    /// no analysis may mix integrity classes.
    /// </summary>
    public bool IsAnalysisCandidate(out string reason)
    {
        // The order of checks decides which reason is reported: legacy import first, then
        // integrity, identity and finally content.
        if (IsLegacyImport)
        {
            reason = "Legacy imported session: no raw counts, no calibration, no device time base.";
            return false;
        }
        if (Integrity != SessionIntegrity.Ok)
        {
            reason = string.IsNullOrEmpty(IntegrityReason) ? "Session integrity is broken." : IntegrityReason;
            return false;
        }
        // Brand and model are required. MarketVariant and BoardRevision may be absent.
        if (Device == null || string.IsNullOrWhiteSpace(Device.Brand) || string.IsNullOrWhiteSpace(Device.Model))
        {
            reason = "Device identity is incomplete.";
            return false;
        }
        // Any tool other than CurrentWave is checked as Diode Mode and needs at least one point.
        if (Tool == ToolKind.CurrentWave)
        {
            // Only the sample count is checked here. Validate is not called.
            if (CurrentWave == null || CurrentWave.SampleCount == 0)
            {
                reason = "No Current Wave samples.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(Scenario))
            {
                reason = "No scenario selected.";
                return false;
            }
        }
        else
        {
            if (DiodePoints == null || DiodePoints.Count == 0)
            {
                reason = "No Diode Mode points.";
                return false;
            }
        }
        // When the session qualifies, reason is null.
        reason = null;
        return true;
    }
}
