namespace Valrorio.Core.PhoneInspector.Abstractions;

/// <summary>
/// Represents the result of a parsing operation.
/// </summary>
public sealed record ParseResult<T>(T Value, bool Ok, string? Error)
{
    public static ParseResult<T> Success(T value) => new(value, Ok: true, Error: null);
    /// <summary>
    /// Value is default on failure, so read it only when Ok is true.
    /// </summary>
    public static ParseResult<T> Failure(string error) => new(default!, Ok: false, Error: error);
}
