using System.Collections.Generic;

namespace Valrorio.Core.Reference;

/// <summary>
/// Tingimused, mille piires mõõtmine on viitega võrreldav. Tühi väärtus ei sea piirangut.
/// </summary>
public sealed class ReferenceTolerance
{
    public int? SupplyMilliVoltsMin { get; set; }
    public int? SupplyMilliVoltsMax { get; set; }
    public double? AmbientTempCelsiusMin { get; set; }
    public double? AmbientTempCelsiusMax { get; set; }
    public bool? RequiresBatteryConnected { get; set; }
    public List<string> AllowedBoardStates { get; set; } = new List<string>();
}
