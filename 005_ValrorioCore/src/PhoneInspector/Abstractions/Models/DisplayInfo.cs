/*
 * Display traits: resolution is kept as a string, while density and refresh rate are numeric.
 */
namespace Valrorio.Core.PhoneInspector.Abstractions.Models;

public sealed record DisplayInfo(
    Evidence<string> Resolution,
    Evidence<int> DensityDpi,
    Evidence<double> RefreshRateHz);
