using Valrorio.Core.PhoneInspector.Abstractions;

namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

/// <summary>
/// Captures information about the generic and hardware identity of the phone.
/// </summary>
public sealed record PhoneIdentity(
    Evidence<string> Manufacturer,
    Evidence<string> Brand,
    Evidence<string> Model,
    Evidence<string> Device,
    Evidence<string> Product,
    Evidence<string> Board,
    Evidence<string> Hardware,
    Evidence<string> Codename,
    Evidence<string> Serial);
