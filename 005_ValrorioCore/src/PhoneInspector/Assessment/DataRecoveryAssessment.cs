using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Live;

namespace Valrorio.Core.PhoneInspector.Assessment;

/// <summary>Ketersediaan akses data pengguna.</summary>
public enum DataAccess
{
    /// <summary>
    /// Default value of the enum; the assessor gives it when ADB authorization is unknown and for
    /// vendor, other or unrecognized modes.
    /// </summary>
    Unknown,
    /// <summary>Filesystem pengguna dapat dibaca (mis. ADB authorized).</summary>
    Accessible,
    /// <summary>Ada indikasi, namun aksesnya sebagian/terbatas.</summary>
    Restricted,
    /// <summary>Data pengguna tidak dapat dijangkau lewat jalur ini.</summary>
    Unavailable
}

/// <summary>
/// Hasil penilaian kemungkinan data pengguna masih dapat diselamatkan.
/// Penilaian konservatif — bukan kepastian.
/// </summary>
public sealed record DataRecoveryAssessment(
    RecoveryOutlook Preservation,
    DataAccess Access,
    RiskAssessment Risk,
    Confidence Confidence,
    string Summary,
    string Recommendation,
    IReadOnlyList<string> Reasons);
