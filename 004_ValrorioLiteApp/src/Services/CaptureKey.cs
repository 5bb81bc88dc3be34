using System;

namespace Valrorio.Lite.App.Services;

/// <summary>
/// Holds the key used for encrypted capture files.
/// </summary>
public static class CaptureKey
{
    // A fresh copy on every call, so no caller can alter the stored key.
    public static byte[] Master32()
    {
        var copy = new byte[MasterKey.Length];
        Buffer.BlockCopy(MasterKey, 0, copy, 0, MasterKey.Length);
        return copy;
    }

    private static readonly byte[] MasterKey =
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
    };
}
