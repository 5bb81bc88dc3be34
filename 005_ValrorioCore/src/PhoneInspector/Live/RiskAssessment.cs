
namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>
/// The axis-C engine's read of one service mode's risk — how invasive a write to it
/// would be, and a read-only recommendation for the operator.
/// </summary>
public sealed record RiskAssessment(
    RiskLevel BootloaderModification,
    RiskLevel DataWipe,
    string Recommendation);
