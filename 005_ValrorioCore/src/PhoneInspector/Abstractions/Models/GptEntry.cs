namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

/// <summary>
/// One GPT partition entry.
/// </summary>
public sealed record GptEntry(
    Evidence<string> Name,
    Evidence<string> PartitionGuid,
    Evidence<string> TypeGuid,
    Evidence<long> StartLba,
    Evidence<long> EndLba,
    Evidence<long> SizeBytes,
    Evidence<string> Attributes);
