/*
 * Turns one snapshot of host-side signals into a single service-mode reading and does no I/O
 * itself. Sources are tried in a fixed priority: the adb device list, then the fastboot device
 * list, then USB vendor/product matches, and finally whether either tool is present. Only the
 * first entry of whichever list is non-empty is used, and any further devices in that list are
 * ignored. Each reading carries the serial when known, a detail string, its evidence and the
 * snapshot's own timestamp.
 */
using System;
using Valrorio.Core.PhoneInspector.Abstractions;
using Valrorio.Core.PhoneInspector.ServiceModes;

namespace Valrorio.Core.PhoneInspector.Live;

/// <summary>Pure classifier: signals → <see cref="ServiceModeReading"/> (no I/O, fully testable).</summary>
public sealed class ServiceModeDetector : IServiceModeDetector
{
    /// <summary>
    /// An adb device wins even if a fastboot device or USB hit is also present in the same
    /// snapshot, because each stage returns immediately.
    /// </summary>
    public ServiceModeReading Detect(ServiceModeSignals s)
    {
        // 1) Software modes first — they're visible to the host directly.
        if (s.AdbDevices.Count > 0)
        {
            var d = s.AdbDevices[0];
            // Trimming and lower-casing lets "Device " or "DEVICE" still match the literal
            // comparisons below.
            var st = d.State.Trim().ToLowerInvariant();
            // The evidence keeps the raw serial and state joined by a tab, as adb prints them, and
            // stores the normalised state as the interpreted value.
            var src = new[] { new SourceRef("adb devices", $"{d.Serial}\t{d.State}", st, SourceChannel.AdbShell, Confidence.High) };
            if (st == "recovery" || st == "sideload")
                return new(ServiceModeState.Recovery, Confidence.High, d.Serial, st, src, s.TimestampUtc);
            if (st == "device")          return new(ServiceModeState.Adb, Confidence.High, d.Serial, "authorized", src, s.TimestampUtc);
            if (st == "unauthorized")    return new(ServiceModeState.Adb, Confidence.Medium, d.Serial, "unauthorized", src, s.TimestampUtc);
            if (st == "offline")         return new(ServiceModeState.Adb, Confidence.Low, d.Serial, "offline", src, s.TimestampUtc);
            // Any other state still reports Adb, but with Low confidence and the normalised state
            // as the detail.
            return new(ServiceModeState.Adb, Confidence.Low, d.Serial, st, src, s.TimestampUtc);
        }

        // Reached only when the adb list is empty.
        if (s.FastbootDevices.Count > 0)
        {
            var serial = s.FastbootDevices[0];
            var src = new[] { new SourceRef("fastboot devices", serial, "Fastboot", SourceChannel.Fastboot, Confidence.High) };
            return new(ServiceModeState.Fastboot, Confidence.High, serial, "fastboot", src, s.TimestampUtc);
        }

        // 2) USB enumeration — the only way to see EDL/Download.
        if (s.UsbHits.Count > 0)
        {
            var hit = s.UsbHits[0];
            // Vendor and the exact-PID flag on the match decide both the mode and the confidence,
            // which is also copied onto the evidence.
            var (state, conf) = Classify(hit.Match);
            // IDs are written as four-digit upper-case hex, so a VID of 0x1A appears as "001A".
            var evidence = $"VID {hit.Device.Vid:X4}/PID {hit.Device.Pid:X4}";
            var src = new[] { new SourceRef("usb enumerate", evidence, hit.Match.ModeName, SourceChannel.Usb, conf) };
            // USB enumeration yields no serial here, so the serial is null and the match's mode
            // name becomes the detail.
            return new(state, conf, null, hit.Match.ModeName, src, s.TimestampUtc);
        }

        // 3) Nothing detected.
        if (s.AdbToolAvailable || s.FastbootToolAvailable)
            return new(ServiceModeState.Disconnected, Confidence.High, null, "tak ada perangkat", Array.Empty<SourceRef>(), s.TimestampUtc);

        // With neither tool available, an empty device list proves nothing, so the result is
        // Unknown with Low confidence rather than Disconnected.
        return new(ServiceModeState.Unknown, Confidence.Low, null, "adb/fastboot tak tersedia", Array.Empty<SourceRef>(), s.TimestampUtc);
    }

    /// <summary>
    /// A match without an exact PID is only a family match and gives VendorService with Low
    /// confidence, whatever the vendor.
    /// </summary>
    private static (ServiceModeState, Confidence) Classify(UsbServiceMatch m)
    {
        if (!m.ExactPid) return (ServiceModeState.VendorService, Confidence.Low); // family entry only
        var vendor = m.Vendor;
        return vendor switch
        {
            VendorKind.Qualcomm => (ServiceModeState.EDL, Confidence.High),
            VendorKind.Samsung => (ServiceModeState.Download, Confidence.High),
            VendorKind.MediaTek => (ServiceModeState.Download, Confidence.High),
            VendorKind.Unisoc => (ServiceModeState.Download, Confidence.High),
            // other vendors: a mode name mentioning Fastboot is taken as Fastboot
            _ when m.ModeName.IndexOf("Fastboot", StringComparison.OrdinalIgnoreCase) >= 0 => (ServiceModeState.Fastboot, Confidence.High),
            _ => (ServiceModeState.VendorService, Confidence.Medium),
        };
    }
}
