/*
 * Decides what an ADB-connected device allows by running three read-only shell commands in
 * sequence through the context's transport and turning each result into capability flags. A
 * capability counts as present only when its command succeeded and its output passes a simple
 * content check.
 */
using System.Threading;
using System.Threading.Tasks;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Engine;

/// <summary>Capability probe for ADB, based on a few read-only shell commands.</summary>
public sealed class AdbCapabilityProbe : ICapabilityProbe
{
    public async Task<CapabilitySet> ProbeAsync(InspectionContext ctx, CancellationToken ct = default)
    {
        var capabilities = new CapabilitySet();
        var props = await ctx.Transport.ExecuteAsync(ctx.Device,
            DeviceCommand.Shell("getprop ro.build.version.sdk"), ct).ConfigureAwait(false);
        // Property reading needs both success and non-blank output, so an empty getprop reply
        // counts as unsupported.
        capabilities.Set(InspectionCapability.CanReadProperties, props.Ok && !string.IsNullOrWhiteSpace(props.StdOut));
        var battery = await ctx.Transport.ExecuteAsync(ctx.Device,
            DeviceCommand.Shell("dumpsys battery"), ct).ConfigureAwait(false);
        capabilities.Set(InspectionCapability.CanReadBattery,
            battery.Ok && battery.StdOut.Contains("level", System.StringComparison.OrdinalIgnoreCase));
        var blocks = await ctx.Transport.ExecuteAsync(ctx.Device,
            DeviceCommand.Shell("cat /proc/partitions"), ct).ConfigureAwait(false);
        // The /proc/partitions header contains "major", so that single match enables block device,
        // partition, UFS and eMMC reading together.
        var hasMajor = blocks.Ok && blocks.StdOut.IndexOf("major", System.StringComparison.OrdinalIgnoreCase) >= 0;
        capabilities.Set(InspectionCapability.CanReadBlockDevices, hasMajor);
        capabilities.Set(InspectionCapability.CanReadPartitions, hasMajor);
        capabilities.Set(InspectionCapability.CanReadUFS, hasMajor);
        capabilities.Set(InspectionCapability.CanReadEMMC, hasMajor);
        capabilities.Set(InspectionCapability.CanReadGPT, false);
        // Bootloader and vendor-mode inspection follow only the getprop success flag, not its
        // output; GPT reading above is never enabled.
        capabilities.Set(InspectionCapability.CanInspectBootloader, props.Ok);
        capabilities.Set(InspectionCapability.CanInspectVendorMode, props.Ok);
        return capabilities;
    }
}
