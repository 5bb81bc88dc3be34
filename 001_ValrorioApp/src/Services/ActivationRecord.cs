/*
 * Holds activation data for this device: an id, an app key and a token; HasKey is true only when
 * the key is exactly 32 bytes long.
 */
using System.Text.Json;
using Valrorio.App.Konten;
using Microsoft.Maui.Storage;

namespace Valrorio.App.Services;

public sealed class ActivationRecord
{
    public string? Uuid { get; set; }
    public byte[]? AppKey { get; set; }

    public byte[]? Token { get; set; }

    public bool HasKey =>
        AppKey != null
        && AppKey.Length == 32;

}
