/*
 * Immutable record of processor details; the ABI list and SoC property map are exposed only
 * through read-only interfaces.
 */
using System.Collections.Generic;

namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record CpuInfo(
    Evidence<string> Architecture,
    Evidence<IReadOnlyList<string>> Abis,
    Evidence<int> CoreCount,
    Evidence<string> HardwareId,
    Evidence<IReadOnlyDictionary<string, string>> SocProperties);
