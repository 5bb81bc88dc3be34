/*
 * Four ascending levels from BelumSelesai (0, the default) to Terbukti (3).
 */
namespace Valrorio.Lite.App.Analysis;

public enum Atribusi
{
    BelumSelesai = 0,
    BanyakTindakan = 1,
    SatuTindakan = 2,
    Terbukti = 3
}
