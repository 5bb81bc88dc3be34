/*
 * Sealed record holding every system property in one Evidence-wrapped string dictionary.
 */
namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record SystemProperties(Evidence<IReadOnlyDictionary<string, string>> All);
