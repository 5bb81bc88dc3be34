/*
 * Synchronous contract returning the listed USB devices as a read-only list.
 */
using System.Collections.Generic;
using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.ServiceModes
{
    public interface IUsbEnumerator
    {
        IReadOnlyList<UsbDevice> List();
    }
}
