/*
 * Builds typed bindings for the inspector's section headers and rows: each method maps one
 * property of InspectorSection or InspectorRow through a static lambda passed to Binding.Create,
 * so the path is checked against the type rather than looked up by string. Of the BindingExtension
 * argument, only Converter is read, and only by the status and availability factories.
 */
using Valrorio.Lite.App.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Valrorio.Lite.App.Views;

public partial class PhoneInspectorView : ContentView
{
    /// <summary>
    /// The lambda's parameter type fixes the source this binding expects, so its BindingContext
    /// should be an InspectorSection.
    /// </summary>
    internal static BindingBase CreateSectionGlyphBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorSection section) => section.Glyph);

    internal static BindingBase CreateSectionTitleBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorSection section) => section.Title);

    internal static BindingBase CreateSectionRowCountBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorSection section) => section.RowCount);

    internal static BindingBase CreateSectionChevronBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorSection section) => section.ChevronGlyph);

    internal static BindingBase CreateSectionExpandedBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorSection section) => section.IsExpanded);

    internal static BindingBase CreateSectionRowsBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorSection section) => section.Rows);

    internal static BindingBase CreateRowLabelBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorRow row) => row.Label);

    internal static BindingBase CreateRowHasBadgeBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorRow row) => row.HasBadge);

    /// <summary>
    /// Status goes through whatever Converter the markup sets; with none, the raw value reaches the
    /// target.
    /// </summary>
    internal static BindingBase CreateRowStatusBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorRow row) => row.Status, converter: extension.Converter);

    internal static BindingBase CreateRowBadgeBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorRow row) => row.Badge);

    internal static BindingBase CreateRowStatusConvertedBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorRow row) => row.Status, converter: extension.Converter);

    internal static BindingBase CreateRowValueBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorRow row) => row.Value);

    /// <summary>
    /// Like both status factories, this one forwards extension.Converter, whereas the other row
    /// factories ignore any converter set in markup.
    /// </summary>
    internal static BindingBase CreateRowAvailabilityBinding(BindingExtension extension) =>
        Binding.Create(static (InspectorRow row) => row.IsAvailable, converter: extension.Converter);
}
