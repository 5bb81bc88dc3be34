/*
 * Builds MAUI Binding objects, one per method, each with a fixed property path resolved against
 * whatever binding context the target element holds at run time. Every method takes a
 * BindingExtension, but only the two converted IsBusy factories read anything from it: they copy
 * its Converter so the XAML-declared converter still applies. None sets a mode or source, so each
 * binding uses the target property's default mode and its inherited context.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace Valrorio.Lite.App.Views;

public partial class PhoneInspectorView : ContentView
{
    internal static BindingBase CreateScanCommandBinding(BindingExtension extension)
        => new Binding("ScanCommand");

    /// <summary>
    /// Passes the extension's Converter through, so IsBusy is transformed before it reaches the
    /// target; the plain IsBusy factories further down deliver the raw value instead.
    /// </summary>
    internal static BindingBase CreateIsBusyBinding(BindingExtension extension)
        => new Binding("IsBusy", converter: extension.Converter);

    internal static BindingBase CreateDiagnoseCommandBinding(BindingExtension extension)
        => new Binding("DiagnoseCommand");

    /// <summary>
    /// Identical in body to CreateIsBusyBinding, so which conversion happens depends only on the
    /// extension handed in.
    /// </summary>
    internal static BindingBase CreateIsBusyConvertedBinding(BindingExtension extension)
        => new Binding("IsBusy", converter: extension.Converter);

    /// <summary>
    /// Ignores any converter on the extension; the target receives IsBusy as is.
    /// </summary>
    internal static BindingBase CreateIsBusyTrackingBinding(BindingExtension extension)
        => new Binding("IsBusy");

    internal static BindingBase CreateIsBusyWatchBinding(BindingExtension extension)
        => new Binding("IsBusy");

    internal static BindingBase CreateExportCommandBinding(BindingExtension extension)
        => new Binding("ExportCommand");

    internal static BindingBase CreateHasResultsBinding(BindingExtension extension)
        => new Binding("HasResults");

    internal static BindingBase CreateStatusTextBinding(BindingExtension extension)
        => new Binding("StatusText");

    internal static BindingBase CreateHasSummaryBinding(BindingExtension extension)
        => new Binding("HasSummary");

    internal static BindingBase CreateSummaryModelBinding(BindingExtension extension)
        => new Binding("SummaryModel");

    internal static BindingBase CreateSummaryModeBinding(BindingExtension extension)
        => new Binding("SummaryMode");

    internal static BindingBase CreateSummaryChipsBinding(BindingExtension extension)
        => new Binding("SummaryChips");

    /// <summary>
    /// The short path Text is looked up on the binding context of the element this binding is
    /// attached to.
    /// </summary>
    internal static BindingBase CreateSummaryChipTextBinding(BindingExtension extension)
        => new Binding("Text");

    /// <summary>
    /// The path must match the property name exactly; on a mismatch MAUI leaves the target at its
    /// default instead of throwing.
    /// </summary>
    internal static BindingBase CreateAssessmentDataBinding(BindingExtension extension)
        => new Binding("AdaPenilaianData");

    internal static BindingBase CreateDataPreservationBinding(BindingExtension extension)
        => new Binding("DataPreservation");

    internal static BindingBase CreateDataAccessBinding(BindingExtension extension)
        => new Binding("DataAccess");

    internal static BindingBase CreateRiskTextBinding(BindingExtension extension)
        => new Binding("RiskText");

    internal static BindingBase CreateRecommendationBinding(BindingExtension extension)
        => new Binding("Recommendation");

    internal static BindingBase CreateReasonsTextBinding(BindingExtension extension)
        => new Binding("ReasonsText");

    internal static BindingBase CreateNextStepsTextBinding(BindingExtension extension)
        => new Binding("NextStepsText");

    internal static BindingBase CreateAvoidTextBinding(BindingExtension extension)
        => new Binding("AvoidText");

    internal static BindingBase CreateSectionsBinding(BindingExtension extension)
        => new Binding("Sections");

    internal static BindingBase CreateSectionToggleCommandBinding(BindingExtension extension)
        => new Binding("ToggleCommand");
}
