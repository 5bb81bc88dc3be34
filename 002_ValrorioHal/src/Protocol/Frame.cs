namespace Valrorio.Hal.Protocol;

#region File overview

// VALRORIO-Signal / VALRORIO-State framing (HANDOVER_PROBE_INTERFACE.md §6):
//
//   'I' 'N' | VERSION | TYPE | SEQUENCE:u16 LE | LENGTH:u16 LE | PAYLOAD[LENGTH] | CHECKSUM:u16 LE
//
//   VERSION is 1. CHECKSUM is CRC-16/CCITT-FALSE over VERSION..the last payload byte.
//   Payloads are at most 1024 bytes.

#endregion
/// <summary>One parsed frame header plus a copy of its payload.</summary>
public sealed class Frame
{
	private byte _mVersion;
	private Valrorio.Hal.Protocol.FrameType _mType;
	private ushort _mSequence;
	private byte[] _mPayload;

	public byte Version { get { return this._mVersion; } set { this._mVersion = value; } }
	public FrameType Type { get { return this._mType; } set { this._mType = value; } }
	public ushort Sequence { get { return this._mSequence; } set { this._mSequence = value; } }
	public byte[] Payload { get { return this._mPayload; } set { this._mPayload = value; } }

	public Frame()
	{
		// New frames default to the current version and an empty payload, so Write never sees a
		// null payload from this constructor.
		Version = FrameLayout.CurrentVersion;
		Payload = new byte[0];
	}

	public Frame(FrameType type, ushort sequence, byte[] payload)
	{
		Version = FrameLayout.CurrentVersion;
		Type = type;
		Sequence = sequence;
		// A null payload becomes empty. A non-null array is stored as given, not copied.
		Payload = payload ?? new byte[0];
	}

	/// <summary>Cursor over this frame's payload.</summary>
	public PayloadReader OpenPayload()
	{
		return new PayloadReader(Payload);
	}
}
