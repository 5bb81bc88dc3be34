/*
 * States GerbangAkun returns; Boleh comes only after every check passes.
 */
namespace Valrorio.App.Akun;

public enum KeadaanGerbang
{
    Boleh,
    ButuhMasuk,
    ButuhVerifikasi,
    ButuhDaftar,
    TerkunciLuring
}
