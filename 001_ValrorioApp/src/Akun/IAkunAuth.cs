/*
 * Refreshes with a refresh token or checks an id token, each returning AkunReply.
 */
namespace Valrorio.App.Akun;

public interface IAkunAuth
{
    Task<AkunReply> SegarkanAsync(string refreshToken, CancellationToken cancel);
    Task<AkunReply> PeriksaAsync(string idToken, CancellationToken cancel);
}
