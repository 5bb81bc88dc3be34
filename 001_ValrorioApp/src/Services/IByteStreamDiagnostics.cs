namespace Valrorio.App.Services;

/// <summary>
/// Diagnostik tambahan untuk link byte-stream.
/// </summary>
public interface IByteStreamDiagnostics
{
    /// <summary>Ringkasan jalur untuk log diagnostik; jangan dipakai sebagai identitas stabil.</summary>
    string DescribeLink();

    /// <summary>Jumlah byte yang hilang pada link.</summary>
    long LostBytes { get; }
}
