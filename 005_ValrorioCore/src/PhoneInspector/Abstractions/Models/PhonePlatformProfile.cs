namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

/// <summary>Aggregated, immutable snapshot of everything PhoneInspector learned.</summary>
public sealed record PhonePlatformProfile(
    DeviceMode Mode,
    PhoneIdentity Identity,
    AndroidInfo Android,
    CpuInfo Cpu,
    MemoryInfo Memory,
    BatteryInfo Battery,
    DisplayInfo Display,
    StorageInfo Storage,
    SystemProperties Properties,
    IReadOnlyList<BlockDevice> BlockDevices,
    IReadOnlyList<Partition> Partitions,
    IReadOnlyList<LogicalPartition> LogicalPartitions,
    PartitionMapping PartitionMap,
    Evidence<StorageType> StorageMedium,
    UfsInfo? Ufs,
    EmmcInfo? Emmc,
    IReadOnlyList<GptEntry> Gpt,
    DynamicPartitionInfo DynamicPartition,
    BootInfo Boot,
    VendorInfo Vendor,
    CapabilitySet Capabilities,
    IReadOnlyList<EvidenceRecord> AllEvidence);
