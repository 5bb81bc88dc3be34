namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Pin text modes (four) and pin color modes (three), each starting at zero.
/// </summary>
public enum TeksPinIc
{
    Nama = 0,
    Nomor = 1,
    Dioda = 2,
    Kosong = 3
}

public enum WarnaPinIc
{
    Kategori = 0,
    Dioda = 1,
    Status = 2
}
