namespace Valrorio.Core.PhoneInspector.Parsers;

/// <summary>
/// Structured view of the primary GPT header.
/// </summary>
public sealed record GptRawHeader(
    long FirstUsableLba,
    long LastUsableLba,
    int EntryCount,
    int EntrySize,
    long EntryLba,
    string DiskGuid
);

/// <summary>
/// Structured view of a single GPT partition entry.
/// </summary>
public sealed record GptRawEntry(
    string Name,
    string TypeGuid,
    string PartitionGuid,
    long FirstLba,
    long LastLba,
    long Attributes
);
