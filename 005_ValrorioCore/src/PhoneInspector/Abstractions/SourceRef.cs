namespace Valrorio.Core.PhoneInspector.Abstractions;

/// <summary>
/// The raw command that produced a field value. Critical: risk narratives cite the exact command,
/// never a paraphrase of it. Channel + Confidence travel with the value so the report can show how strong the claim is.
/// </summary>
public sealed record SourceRef(
    string Command,
    string RawOutput,
    string ParsedValue,
    SourceChannel Channel,
    Confidence Confidence);
