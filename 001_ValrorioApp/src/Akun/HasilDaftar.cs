/*
 * Nine outcome codes, with values following declaration order from zero.
 */
namespace Valrorio.App.Akun;

public enum HasilDaftar
{
    Selesai,
    Jaringan,
    ButuhProfil,
    ButuhMasuk,
    UnitLain,
    BelumTersetor,
    Gagal,
    LisensiKode,
    ServerSibuk
}
