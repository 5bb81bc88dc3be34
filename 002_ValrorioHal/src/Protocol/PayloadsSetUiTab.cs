/*
 * Sends a one-byte UI tab selection and decodes the UI_TAB reply: the tab byte, then the control
 * owner byte.
 */
using System.Security.Cryptography;
using Valrorio.Core.Model;

namespace Valrorio.Hal.Protocol;

public static partial class Payloads
{
    public static Frame EncodeSetUiTab(ushort sequence, byte tab)
        => new(FrameType.SetUiTab, sequence, new[] { tab });

    public static UiTabMessage DecodeUiTab(Frame frame)
    {
        var reader = OpenExpecting(frame, FrameType.UiTab);
        return new UiTabMessage { Tab = reader.ReadByte(), Owner = (ControlOwner)reader.ReadByte() };
    }
}
