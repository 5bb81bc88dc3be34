/*
 * Recognises USB service modes by VID/PID in two tiers. Identify checks the exact-pair table
 * first, so a listed pair always returns its fixed entry with ExactPid true. Otherwise a listed
 * vendor VID yields a newly built entry with ExactPid false and a name that embeds both ids.
 * Anything else returns null, which the detector treats as not a service device.
 */
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.ServiceModes;

/// <summary>Service-mode signature yang dikenal umum. ExactPid=true berarti pasangan VID/PID eksak.</summary>
public sealed record UsbServiceMatch(
    VendorKind Vendor,
    string ModeName,
    string Notes,
    bool ExactPid);

public static class UsbServiceModeCatalog
{
    /// <summary>VID/PID eksak mode servis yang umum (EDL/BROM/Preloader/Download/Fastboot).</summary>
    private static readonly Dictionary<(ushort Vid, ushort Pid), UsbServiceMatch> ExactSignatures = new()
    {
        [(0x05c6, 0x9008)] = new(VendorKind.Qualcomm, "Qualcomm EDL (9008)",
            "Emergency Download. Firehose/programmer TIDAK dijalankan.", true),
        [(0x05c6, 0x900e)] = new(VendorKind.Qualcomm, "Qualcomm EDL/Diag (900E)",
            "Mode diagnostik/EDL. Identifikasi saja.", true),

        [(0x0e8d, 0x0003)] = new(VendorKind.MediaTek, "MediaTek BROM (0003)",
            "Boot ROM download. DA TIDAK dijalankan.", true),
        [(0x0e8d, 0x2000)] = new(VendorKind.MediaTek, "MediaTek Preloader (2000)",
            "Preloader USB. Identifikasi saja.", true),
        [(0x0e8d, 0x2001)] = new(VendorKind.MediaTek, "MediaTek Preloader (2001)",
            "Preloader USB. Identifikasi saja.", true),

        [(0x04e8, 0x685d)] = new(VendorKind.Samsung, "Samsung Download/Odin (685D)",
            "Download mode. Flashing (Odin) TIDAK dijalankan.", true),
        [(0x04e8, 0x6601)] = new(VendorKind.Samsung, "Samsung Download (6601)",
            "Download/UMS mode. Identifikasi saja.", true),

        [(0x1782, 0x4d00)] = new(VendorKind.Unisoc, "Unisoc/Spreadtrum Download (SPD 4D00)",
            "SPD download. ResearchDownload TIDAK dijalankan.", true),

        [(0x18d1, 0x4ee0)] = new(VendorKind.Other, "Fastboot (Google 18D1:4EE0)",
            "Mode bootloader/fastboot standar.", true)
    };

    /// <summary>VID vendor saja: petunjuk mode servis walau PID tidak dikenal.</summary>
    private static readonly Dictionary<ushort, (VendorKind Vendor, string Label)> VendorSignatures = new()
    {
        [0x05c6] = (VendorKind.Qualcomm, "Qualcomm"),
        [0x0e8d] = (VendorKind.MediaTek, "MediaTek"),
        [0x1782] = (VendorKind.Unisoc, "Unisoc/Spreadtrum")
    };

    /// <summary>Identifikasi VID/PID. Null jika tidak ada sinyal mode servis yang dikenal.</summary>
    public static UsbServiceMatch? Identify(ushort vid, ushort pid)
    {
        if (ExactSignatures.TryGetValue((vid, pid), out var exact))
        {
            return exact;
        }

        // Only VIDs in this table get a fallback. A VID that appears only in the exact table, such
        // as 0x04e8, returns null for any unlisted PID.
        if (VendorSignatures.TryGetValue(vid, out var vendor))
        {
            // For vid 0x0e8d and pid 0x1234 the name reads "Kemungkinan mode servis MediaTek (VID
            // 0E8D/PID 1234)". X4 pads each id to four uppercase hex digits.
            return new UsbServiceMatch(
                vendor.Vendor,
                $"Kemungkinan mode servis {vendor.Label} (VID {vid:X4}/PID {pid:X4})",
                "Cocok berdasarkan VID vendor, PID belum di katalog. Verifikasi manual.",
                false);
        }

        return null;
    }
}
