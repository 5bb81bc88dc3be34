/*
 * Defines the shared vocabulary and service contracts for phone inspection. Transports and the
 * process runner both yield CommandResult values, and parsers turn a CommandResult into a
 * ParseResult model. Inspectors produce an InspectionResult from an InspectionContext, while
 * vendor inspectors work from a property dictionary. Evidence sinks collect EvidenceRecord
 * entries, and the enums describe transport, mode, status, confidence and availability in common
 * terms.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valrorio.Core.PhoneInspector.Abstractions.Models;

namespace Valrorio.Core.PhoneInspector.Abstractions
{
    public enum TransportKind { Adb, Fastboot, AndroidHost, Usb }

    public enum DeviceMode { Adb, Fastboot, AndroidHost, DeviceNotConnected, Unknown }

    public enum SourceChannel
    {
        AdbGetprop, AdbDumpsys, AdbShellProc, AdbShellSys, AdbShell, Fastboot, Usb, Vendor, AndroidApi, Unknown
    }

    public enum CommandStatus { Ok, Timeout, NotFound, PermissionDenied, Error }

    public enum InspectionStatus
    {
        Ok, DeviceNotConnected, Unauthorized, PermissionDenied, CommandNotSupported, RootRequired,
        BootloaderRequired, VendorModeRequired, AuthorizedServiceRequired, Timeout, ParseError, Unknown
    }

    public enum StorageType { Ufs, Emmc, Unknown }

    public enum PartitionKind { PhysicalPartition, LogicalPartition, MountedFilesystem, Unknown }

    /// <summary>
    /// Xiaomi is declared after Unknown, so it has the highest underlying value; inserting members
    /// before it would renumber it.
    /// </summary>
    public enum VendorKind { Qualcomm, MediaTek, Samsung, Unisoc, Other, Unknown, Xiaomi }

    /// <summary>
    /// Declared from Unknown up to Verified, so comparing the underlying values ranks confidence in
    /// that order.
    /// </summary>
    public enum Confidence { Unknown, Low, Medium, High, Verified }

    public enum Availability { Known, Unknown, Unavailable, Restricted, NotSupported }

    /// <summary>Capabilities the Phone Inspector can require of a device
    /// or inspector. Distinct from the CapabilitySet type.</summary>
    public enum InspectionCapability
    {
        CanReadProperties, CanReadBattery, CanReadBlockDevices, CanReadPartitions,
        CanReadGPT, CanReadUFS, CanReadEMMC, CanInspectBootloader, CanInspectVendorMode, CanRunAsRoot
    }

    public interface ICapabilityProbe
    {
        Task<CapabilitySet> ProbeAsync(InspectionContext ctx, CancellationToken ct);
    }

    public interface IDeviceModeDetector
    {
        Task<DeviceMode> DetectAsync(CancellationToken ct);
        Task<IReadOnlyList<DeviceHandle>> ListAsync(CancellationToken ct);
    }

    public interface IDeviceTransport
    {
        TransportKind Kind { get; }
        Task<bool> IsAvailableAsync(CancellationToken ct);
        Task<IReadOnlyList<DeviceHandle>> ListDevicesAsync(CancellationToken ct);
        Task<CommandResult> ExecuteAsync(DeviceHandle device, DeviceCommand command, CancellationToken ct);
    }

    public interface IEvidenceSink
    {
        void Record(EvidenceRecord record);
        IReadOnlyList<EvidenceRecord> All { get; }
    }

    /// <summary>
    /// Requires names a single capability, since InspectionCapability is a plain enum and not a
    /// flags set.
    /// </summary>
    public interface IInspector<TModel>
    {
        string Name { get; }
        InspectionCapability Requires { get; }
        Task<InspectionResult<TModel>> InspectAsync(InspectionContext ctx, CancellationToken ct);
    }

    public interface IParser<TModel>
    {
        ParseResult<TModel> Parse(CommandResult raw);
    }

    public interface IProcessRunner
    {
        Task<CommandResult> RunAsync(ProcessSpec spec, CancellationToken ct);
    }

    public interface IProfileBuilder
    {
        Task<PhonePlatformProfile> BuildAsync(InspectionContext ctx, CancellationToken ct);
    }

    /// <summary>
    /// CanHandle and Inspect take the same read-only property map, so a caller can test a vendor
    /// before asking it for VendorInfo.
    /// </summary>
    public interface IVendorInspector
    {
        VendorKind Vendor { get; }
        bool CanHandle(IReadOnlyDictionary<string, string> props);
        VendorInfo Inspect(IReadOnlyDictionary<string, string> props);
    }
}
