/*
 * Carries an identity read's message or error and its attempt count.
 */
using Valrorio.Hal.Protocol;

namespace Valrorio.App.Services;

internal sealed class IdentityReadResult
{
    public IdentityMessage? Identity;
    public Exception? Error;
    public int Attempts;
}
