/*
 * Loads, saves and deletes the stored Sesi, and saving reports success.
 */
namespace Valrorio.App.Akun;

public interface ISimpananSesi
{
    Task<Sesi?> MuatAsync();
    Task<bool> SimpanAsync(Sesi sesi);
    Task HapusAsync();
}
