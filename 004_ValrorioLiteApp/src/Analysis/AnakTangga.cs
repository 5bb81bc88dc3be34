/*
 * Six stages numbered 0 to 5 in ascending order; TidakTerdeteksi is the zero default.
 */
namespace Valrorio.Lite.App.Analysis;

public enum AnakTangga
{
    TidakTerdeteksi = 0,
    BromEdl = 1,
    Preloader = 2,
    Bootloader = 3,
    Sistem = 4,
    Android = 5
}
