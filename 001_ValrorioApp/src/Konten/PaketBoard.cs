/*
 * Lengkap reports whether all four fields are present, requiring Epk to be exactly 32 bytes and
 * the other three to be non-empty.
 */
namespace Valrorio.App.Konten;

public sealed class PaketBoard
{
    public byte[]? Epk { get; set; }

    public byte[]? WrappedCek { get; set; }

    public byte[]? Objek { get; set; }

    public string? Aad { get; set; }

    /// <summary>True bila Epk 32 bita dan bidang lain terisi.</summary>
    public bool Lengkap => Epk is { Length: 32 }
        && WrappedCek is { Length: > 0 }
        && Objek is { Length: > 0 }
        && !string.IsNullOrEmpty(Aad);
}
