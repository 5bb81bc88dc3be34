namespace Valrorio.Core.PhoneInspector.Inspectors;

/// <summary>
/// Raw storage identity readings, keyed by block device. Unset maps are empty.
/// </summary>
public sealed class StorageRawData
{
    /// <summary>
    /// One shared empty map is the default for every property, so unset readings are empty rather
    /// than null and need no null checks.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Empty =
        new Dictionary<string, string>();

    /// <summary>SCSI model names, keyed by block device (e.g. "sda" → "Generic NAND").</summary>
    public IReadOnlyDictionary<string, string> ScsiModel { get; set; } = Empty;

    /// <summary>SCSI firmware revision, keyed by block device.</summary>
    public IReadOnlyDictionary<string, string> ScsiRev { get; set; } = Empty;

    /// <summary>SCSI vendor, keyed by block device.</summary>
    public IReadOnlyDictionary<string, string> ScsiVendor { get; set; } = Empty;

    /// <summary>MMC CID hex, keyed by block device.</summary>
    public IReadOnlyDictionary<string, string> MmcCid { get; set; } = Empty;

    /// <summary>MMC product name, keyed by block device.</summary>
    public IReadOnlyDictionary<string, string> MmcName { get; init; } = Empty;

    /// <summary>MMC type (e.g. "eMMC", "SD"), keyed by block device.</summary>
    public IReadOnlyDictionary<string, string> MmcType { get; set; } = Empty;
}
