/*
 * Builds a phone profile for a device in Fastboot mode from one getvar all command sent through
 * the context's transport. The raw output is stored as evidence and parsed into name-value pairs,
 * and only the boot info, model and serial can become known; every other field is marked
 * unavailable. The method also updates the shared capability set and hands both the capabilities
 * and the evidence list to the profile.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.Abstractions.Models;
using Valrorio.Core.PhoneInspector.Inspectors;
using Valrorio.Core.PhoneInspector.Parsers;

namespace Valrorio.Core.PhoneInspector.Engine;

/// <summary>
/// Runs `fastboot getvar all` only and produces a profile from its evidence; fields that
/// fastboot cannot supply stay unavailable.
/// </summary>
public sealed class FastbootProfileBuilder : IProfileBuilder
{
    private readonly FastbootGetvarParser _getvarParser = new();

    public async Task<PhonePlatformProfile> BuildAsync(InspectionContext ctx, CancellationToken ct = default)
    {
        var result = await ctx.Transport.ExecuteAsync(ctx.Device, DeviceCommand.Fastboot("getvar all"), ct)
            .ConfigureAwait(false);
        // Stdout and stderr are joined, with nulls treated as empty, so the raw reply is kept
        // whichever stream holds it; a failed run is still recorded, with Unknown confidence.
        ctx.Evidence.Record(new EvidenceRecord(
            "BootInfo", "fastboot getvar all", (result.StdOut ?? string.Empty) + (result.StdErr ?? string.Empty),
            null, SourceChannel.Fastboot, result.TimestampUtc,
            result.Ok ? Confidence.High : Confidence.Unknown, Availability.Known, null));
        // A null parse result becomes an empty dictionary, which sends the next line to the
        // not-yet-implemented boot placeholder instead of the mapper.
        var vars = _getvarParser.Parse(result).Value ?? new Dictionary<string, string>();
        var bootInfo = vars.Count > 0 ? BootMapper.FromFastbootVars(vars) : NotYetImplemented.Boot();
        // Serial comes from the device handle, not from getvar, and is attributed to the fastboot
        // devices listing.
        Evidence<string> serial = !string.IsNullOrEmpty(ctx.Device.Serial)
            ? Evidence.Known(ctx.Device.Serial, Confidence.High,
                new SourceRef("fastboot devices", ctx.Device.Serial, ctx.Device.Serial, SourceChannel.Fastboot, Confidence.High))
            : Evidence.Unavailable<string>();
        // An empty or missing product leaves the model unavailable; for product "abc" the source
        // line is rebuilt as "(bootloader) product: abc".
        Evidence<string> model = vars.TryGetValue("product", out var product) && product.Length > 0
            ? Evidence.Known(product, Confidence.High,
                new SourceRef("fastboot getvar all", "(bootloader) product: " + product, product, SourceChannel.Fastboot, Confidence.High))
            : Evidence.Unavailable<string>();
        var identity = new PhoneIdentity(
            Evidence.Unavailable<string>(), Evidence.Unavailable<string>(), Evidence.Unavailable<string>(),
            Evidence.Unavailable<string>(), model, Evidence.Unavailable<string>(),
            Evidence.Unavailable<string>(), Evidence.Unavailable<string>(), serial);
        var android = new AndroidInfo(Evidence.Unavailable<string>(), Evidence.Unavailable<int>(),
            Evidence.Unavailable<string>(), Evidence.Unavailable<string>(), Evidence.Unavailable<string>(),
            Evidence.Unavailable<string>());
        var cpu = new CpuInfo(Evidence.Unavailable<string>(), Evidence.Unavailable<IReadOnlyList<string>>(),
            Evidence.Unavailable<int>(), Evidence.Unavailable<string>(), Evidence.Unavailable<IReadOnlyDictionary<string, string>>());
        var memory = new MemoryInfo(Evidence.Unavailable<long>(), Evidence.Unavailable<long>());
        var battery = new BatteryInfo(Evidence.Unavailable<int>(), Evidence.Unavailable<int>(),
            Evidence.Unavailable<double>(), Evidence.Unavailable<int>(), Evidence.Unavailable<string>(), Evidence.Unavailable<string>());
        var display = new DisplayInfo(Evidence.Unavailable<string>(), Evidence.Unavailable<int>(), Evidence.Unavailable<double>());
        var storage = new StorageInfo(Evidence.Unavailable<long>(), Evidence.Unavailable<long>(),
            Evidence.Unavailable<IReadOnlyList<MountEntry>>());
        var systemProperties = new SystemProperties(Evidence.Unavailable<IReadOnlyDictionary<string, string>>());
        // Set even when getvar failed, and on the shared context set, so the profile below and any
        // later reader see it.
        ctx.Capabilities.Set(InspectionCapability.CanInspectBootloader, true);
        // The profile's evidence is the context's list, so it includes the getvar record written
        // above.
        var profile = new PhonePlatformProfile(
            DeviceMode.Fastboot, identity, android, cpu, memory, battery, display, storage, systemProperties,
            Array.Empty<BlockDevice>(), Array.Empty<Partition>(), Array.Empty<LogicalPartition>(),
            null, NotYetImplemented.StorageMedium(), null, null,
            Array.Empty<GptEntry>(), null, bootInfo, null,
            ctx.Capabilities, ctx.Evidence.All);
        return profile;
    }
}
