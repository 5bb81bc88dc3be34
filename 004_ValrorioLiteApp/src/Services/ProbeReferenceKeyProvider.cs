using Valrorio.App.Services;
using Valrorio.Reference;

namespace Valrorio.Lite.App.Services;

/// <summary>
/// Asks the board for the key of a reference pack.
///
/// The board only answers while it is connected and entitled to open the pack.
/// </summary>
public sealed class ProbeReferenceKeyProvider : IReferenceKeyProvider
{
    private const int KeyTimeoutMs = 2000;

    private readonly ProbeService _probe;

    public ProbeReferenceKeyProvider(ProbeService probe)
    {
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));
    }

    public bool IsReady
    {
        // Ready means connected only; whether the board is entitled is known only once Derive
        // asks.
        get { return _probe.IsConnected; }
    }

    public string NotReadyReason
    {
        get
        {
            return _probe.IsConnected ? null : "Probe not connected. A sealed file opens only with the board entitled to open it.";
        }
    }

    public ReferenceKeyResult Derive(byte[] packId)
    {
        if (!_probe.IsConnected)
        {
            return ReferenceKeyResult.Fail(NotReadyReason);
        }

        // A null reply covers every kind of refusal, which is why the message below cannot say
        // which one it was.
        byte[] deviceHmac = _probe.DeriveReferenceKey(packId, KeyTimeoutMs);
        if (deviceHmac == null)
        {
            return ReferenceKeyResult.Fail("The board sent no key for this pack. Three possible causes, and the app side cannot tell them apart: the board is not licensed yet (NAK 9), the board firmware does not know the DERIVE_REF_KEY frame (0x18) yet, or the session is not authenticated so the MAC gate rejected it first.");
        }

        // The value carried here is the device HMAC the board returned.
        return new ReferenceKeyResult { DeviceHmac = deviceHmac };
    }
}
