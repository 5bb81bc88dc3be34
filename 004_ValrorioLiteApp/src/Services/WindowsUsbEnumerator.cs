/*
 * Lists the devices that are present under the Windows "USB" enumerator, using SetupAPI through
 * P/Invoke. List opens a device information set, walks it by index until enumeration reports no
 * more entries, and reads each device's instance id. It passes that id to UsbInstanceIdParser for
 * the vendor and product ids and attaches an optional description. A device is skipped when its id
 * cannot be read or parsed. The set is destroyed in a finally block, and if it cannot be opened
 * the method returns an empty list instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Text;
using Valrorio.Core.PhoneInspector.ServiceModes;

namespace Valrorio.Lite.App.Services;

/// <summary>
/// Enumerasi USB Windows asli lewat SetupAPI
/// (SetupDiGetClassDevs / SetupDiEnumDeviceInfo /
/// SetupDiGetDeviceInstanceId /
/// SetupDiGetDeviceRegistryProperty).
/// </summary>
public sealed class WindowsUsbEnumerator : IUsbEnumerator
{
    // -------------------------------------------
    //  Konstanta SetupAPI
    // -------------------------------------------

    /// <summary>Perangkat ini ada di komputer.</summary>
    private const uint DigcfPresent = 0x00000002;

    /// <summary>Semua kelas perangkat.</summary>
    private const uint DigcfAllClasses = 0x00000004;

    /// <summary>
    /// <c>SPDRP_DEVICEDESC</c>: uraian perangkat.
    /// </summary>
    private const uint SpdrpDeviceDesc = 0x00000000;

    /// <summary>
    /// INVALID_HANDLE_VALUE =
    /// <c>new IntPtr(-1)</c>.
    /// </summary>
    private static readonly nint InvalidHandle =
        new(-1);

    // -------------------------------------------
    //  P/Invoke
    // -------------------------------------------

    /// <summary>Membuka set info perangkat.</summary>
    [DllImport("setupapi.dll",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevs(
        nint classGuid,
        string? enumerator,
        nint hwndParent,
        uint flags);

    /// <summary>Iterasi per perangkat.</summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        nint deviceInfoSet,
        uint memberIndex,
        ref SpDevInfoData deviceInfoData);

    /// <summary>
    /// Instance id lengkap (VID/PID diurai dari sini).
    /// </summary>
    [DllImport("setupapi.dll",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceId(
        nint deviceInfoSet,
        ref SpDevInfoData deviceInfoData,
        StringBuilder deviceInstanceId,
        int deviceInstanceIdSize,
        out int requiredSize);

    /// <summary>Ambil properti registri (uraian perangkat, dst.).</summary>
    [DllImport("setupapi.dll",
        CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryProperty(
        nint deviceInfoSet,
        ref SpDevInfoData deviceInfoData,
        uint property,
        out uint propertyRegDataType,
        byte[]? propertyBuffer,
        uint propertyBufferSize,
        out uint requiredSize);

    /// <summary>Tutup set info perangkat.</summary>
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(
        nint deviceInfoSet);

    /// <summary>Struktur SP_DEVINFO_DATA.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SpDevInfoData
    {
        /// <summary>Ukuran struct ini sendiri.</summary>
        public uint SizeInBytes;

        /// <summary>GUID kelas perangkat.</summary>
        public Guid ClassGuid;

        /// <summary>Ditetapkan SetupAPI, jangan diisi manual.</summary>
        public uint DevInst;

        /// <summary>Reserved.</summary>
        public nint Reserved;
    }

    // -------------------------------------------
    //  Implementasi IUsbEnumerator
    // -------------------------------------------

    /// <inheritdoc/>
    public IReadOnlyList<UsbDevice> List()
    {
        // The list is returned as is, so callers get an empty list rather than null when nothing
        // is found.
        var result = new List<UsbDevice>();

        // A zero class GUID together with DigcfAllClasses means "any class". The "USB" enumerator
        // string and DigcfPresent narrow the set to connected devices enumerated by USB.
        nint infoSet = SetupDiGetClassDevs(
            nint.Zero,
            "USB",
            nint.Zero,
            DigcfPresent | DigcfAllClasses);

        // When the open fails, an empty list is returned with nothing to destroy.
        if (infoSet == InvalidHandle)
            return result;

        try
        {
            // SetupAPI rejects the struct unless its size field is set first. Marshal.SizeOf
            // follows process bitness because of the nint field. The same struct is reused on
            // every iteration, so the size is set only once.
            var devInfoData = default(SpDevInfoData);
            devInfoData.SizeInBytes =
                (uint)Marshal.SizeOf(devInfoData);

            // The loop stops at the first index where SetupDiEnumDeviceInfo returns false. That
            // covers both the end of the set and any other failure, because the two are not told
            // apart.
            for (uint index = 0;
                 SetupDiEnumDeviceInfo(infoSet, index,
                     ref devInfoData);
                 index++)
            {
                // The capacity is counted in UTF-16 characters, which matches CharSet.Unicode. An
                // id longer than 1024 characters makes the call fail, and that device is skipped.
                var idBuffer =
                    new StringBuilder(1024);
                if (!SetupDiGetDeviceInstanceId(
                        infoSet,
                        ref devInfoData,
                        idBuffer,
                        idBuffer.Capacity,
                        out _))
                {
                    // A device whose id cannot be read is dropped without stopping the
                    // enumeration.
                    continue;
                }

                string instanceId = idBuffer.ToString();
                // An instance id the parser rejects is dropped, so every returned device has a
                // vendor and product id.
                if (!UsbInstanceIdParser.TryParse(
                        instanceId,
                        out ushort vid,
                        out ushort pid))
                {
                    continue;
                }

                // A missing description does not exclude the device; it is stored as null.
                string? description =
                    GetDeviceDescription(
                        infoSet,
                        ref devInfoData);

                result.Add(new UsbDevice(
                    vid,
                    pid,
                    instanceId,
                    description));
            }
        }
        finally
        {
            // The set is released here even when parsing or marshalling throws partway through the
            // loop.
            SetupDiDestroyDeviceInfoList(infoSet);
        }

        return result;
    }

    /// <summary>
    /// Uraian perangkat
    /// (<c>SPDRP_DEVICEDESC</c>) sesudah spasi dan
    /// byte-nol di ujungnya dipotong.
    /// </summary>
    private static string? GetDeviceDescription(
        nint infoSet,
        ref SpDevInfoData devInfoData)
    {
        try
        {
            // 512 bytes hold 256 UTF-16 characters. A longer description makes the call fail, and
            // the method returns null.
            var buffer = new byte[512];
            if (!SetupDiGetDeviceRegistryProperty(
                    infoSet,
                    ref devInfoData,
                    SpdrpDeviceDesc,
                    out _,
                    buffer,
                    (uint)buffer.Length,
                    out uint requiredSize))
            {
                return null;
            }

            // requiredSize is reported in bytes and includes the terminating null. It is capped at
            // the buffer length so GetString never reads past the array.
            int length =
                (int)Math.Min(requiredSize,
                              (uint)buffer.Length);
            // The bytes are decoded as UTF-16, then trailing NULs and spaces are trimmed, so a
            // buffer with padding after the text still gives clean text.
            string text = Encoding.Unicode.GetString(
                buffer,
                0,
                length).TrimEnd(
                    ' ',
                    '\0');
            // A description that is empty after trimming becomes null, the same as a failed read.
            return text.Length > 0 ? text : null;
        }
        catch
        {
            // Any exception becomes null, so one unreadable device cannot stop the whole listing.
            return null;
        }
    }
}
