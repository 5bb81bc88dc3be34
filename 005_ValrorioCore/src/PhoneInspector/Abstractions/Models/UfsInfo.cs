using System;
using System.Collections.Generic;

namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

/// <summary>A UFS logical unit.</summary>
/// <param name="Id">LUN index.</param>
/// <param name="CapacityBytes">LUN size in bytes.</param>
/// <param name="BlockSize">Logical block size in bytes.</param>
public sealed record UfsLun(
    Evidence<int> Id,
    Evidence<long> CapacityBytes,
    Evidence<int> BlockSize);

/// <summary>UFS-storage fingerprint: model, logical units and version.</summary>
public sealed record UfsInfo(
    Evidence<string> Model,
    Evidence<IReadOnlyList<UfsLun>> Luns,
    Evidence<string> Version);
