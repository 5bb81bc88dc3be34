/*
 * Builds the data bindings for the service-mode live view, one static factory per bound property.
 * Each returns a plain path binding with no source, so it resolves against the BindingContext of
 * whatever element receives it. Paths come from nameof, so renaming a view-model or row property
 * breaks compilation here rather than failing silently at runtime.
 */
using Valrorio.Lite.App.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Valrorio.Lite.App.Views;

public partial class ServiceModeLiveView : ContentView
{
    /// <summary>
    /// The extension argument is ignored; only the property path is used, with default mode and no
    /// converter.
    /// </summary>
    internal static BindingBase CreateTanggaTerbuktiBinding(BindingExtension extension)
        => new Binding(nameof(ServiceModeLiveViewModel.TanggaTerbukti));

    internal static BindingBase CreateTanggaDicurigaiBinding(BindingExtension extension)
        => new Binding(nameof(ServiceModeLiveViewModel.TanggaDicurigai));

    internal static BindingBase CreateKenapaLabelBinding(BindingExtension extension)
        => new Binding(nameof(ServiceModeLiveViewModel.KenapaLabel));

    /// <summary>
    /// Commands bind exactly like values: the target receives the command object itself.
    /// </summary>
    internal static BindingBase CreateToggleKenapaCommandBinding(BindingExtension extension)
        => new Binding(nameof(ServiceModeLiveViewModel.ToggleKenapaCommand));

    internal static BindingBase CreateTanggaKenapaBinding(BindingExtension extension)
        => new Binding(nameof(ServiceModeLiveViewModel.TanggaKenapa));

    internal static BindingBase CreateKenapaTampilBinding(BindingExtension extension)
        => new Binding(nameof(ServiceModeLiveViewModel.KenapaTampil));

    internal static BindingBase CreateTerapkanPerluKetukanBinding(BindingExtension extension)
        => new Binding(nameof(ServiceModeLiveViewModel.TerapkanPerluKetukan));

    internal static BindingBase CreateTerapkanCommandBinding(BindingExtension extension)
        => new Binding(nameof(ServiceModeLiveViewModel.TerapkanCommand));

    internal static BindingBase CreateTerapkanKabarBinding(BindingExtension extension)
        => new Binding(nameof(ServiceModeLiveViewModel.TerapkanKabar));

    /// <summary>
    /// This path is evaluated against the view-model context.
    /// </summary>
    internal static BindingBase CreateTimelineBinding(BindingExtension extension)
        => new Binding(nameof(ServiceModeLiveViewModel.Timeline));

    // Baris timeline (TimelineEntryRow)
    internal static BindingBase CreateTimeBinding(BindingExtension extension)
        => new Binding(nameof(TimelineEntryRow.Time));

    internal static BindingBase CreateAccentBinding(BindingExtension extension)
        => new Binding(nameof(TimelineEntryRow.Accent));

    internal static BindingBase CreateMessageBinding(BindingExtension extension)
        => new Binding(nameof(TimelineEntryRow.Message));
}
