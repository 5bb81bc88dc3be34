namespace Valrorio.Lite.App.Analysis;

/// <summary>
/// Charging stages with TidakDiketahui at -1, so an unset value reads TidakAdaArus.
/// </summary>
public enum TahapPengisian
{
    TidakDiketahui = -1,
    TidakAdaArus = 0,
    ArusDasar = 1,
    IzinNaik = 2,
    ArusTetap = 3,
    Meruncing = 4,
    Selesai = 5
}
