namespace Valrorio.Reference;

/// <summary>Hasil penurunan kunci referensi: jawaban papan (DeviceHmac) atau alasan gagal.</summary>
public sealed class ReferenceKeyResult
{
    public byte[]? DeviceHmac;
    public string? Error;
    /// <summary>
    /// Ok requires a device HMAC and no error. Fail never sets DeviceHmac, so a failed result is
    /// never Ok.
    /// </summary>
    public bool Ok => DeviceHmac is not null && Error is null;

    public static ReferenceKeyResult Fail(string reason) => new() { Error = reason };
}
