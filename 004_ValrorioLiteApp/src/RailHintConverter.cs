using System.Globalization;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App;

/// <summary>
/// One-way converter from a rail value to its hint text. Outside Windows it
/// yields null.
/// </summary>
public sealed class RailHintConverter : IValueConverter
{
    /// <summary>
    /// The rail hint is shown only on Windows; other platforms get null, so no hint text appears.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => OperatingSystem.IsWindows() ? AppShell.ResolveTitle(value as string) : null;

    /// <summary>
    /// Bindings using this converter must be one-way.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("RailHintConverter is one-way.");
}
