/*
 * Immutable record of Vid, Pid, an instance ID and a description, compared by value.
 */
namespace Valrorio.Core.PhoneInspector.ServiceModes;

public sealed record UsbDevice(ushort Vid, ushort Pid, string InstanceId, string Description);
