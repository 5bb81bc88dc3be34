using System.Collections.Generic;
using System.Windows.Input;
using Valrorio.Core.PhoneInspector.Abstractions;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.ViewModels;

/// <summary>
/// One evidence row as the UI sees it. Deliberately flat — the UI binds to
/// these, it never touches Core.
///
/// <para><b>Fails loud:</b> every non-available row carries an explicit
/// <see cref="Status"/> and a human-readable <see cref="Badge"/>. Nothing in
/// this type defaults to success; an unfilled row is <see cref="RowStatus
/// .Unknown"/>, which renders as such.</para>
/// </summary>
public sealed class InspectorRow
{
    public string Label { get; }
    public string Value { get; }

    /// <summary>
    /// Short status tag ("Verified", "Restricted", "N/A"). Empty for normal
    /// rows so the badge can be hidden with <see cref="HasBadge"/>.
    /// </summary>
    public string Badge { get; }

    /// <summary>
    /// Overall state. Drives the row's colour and glyph so a restricted or
    /// unavailable reading can never look identical to a clean one.
    /// </summary>
    public RowStatus Status { get; }

    /// <summary>True when there is a real value to show.</summary>
    public bool IsAvailable => Status is RowStatus.Verified or RowStatus.Reported or RowStatus.Info;

    /// <summary>True when the row carries an explanatory tag.</summary>
    public bool HasBadge => Badge.Length > 0;

    private InspectorRow(string label, string value, RowStatus status, string badge)
    {
        Label = label;
        Value = value;
        Status = status;
        Badge = badge;
    }

    /// <summary>
    /// Build a row from an <see cref="Evidence{T}"/>. The degradation ladder
    /// is explicit on purpose — each case names the reason it exists.
    /// </summary>
    public static InspectorRow From<T>(string label, Evidence<T> ev,
        System.Func<T, string>? format = null)
    {
        // UNAVAILABLE never carries a value — but even when a caller hands one
        // over, render the reason, not the value.
        if (!ev.IsKnown || ev.Value is null)
        {
            (string text, RowStatus status) = ev.Availability switch
            {
                // We tried; the phone said no.
                Availability.Unavailable => (Bahasa.Translate("Tidak tersedia"), RowStatus.NotAvailable),
                // We tried; the phone gave us a worthless answer.
                Availability.Restricted => (Bahasa.Translate("Terbatas"), RowStatus.Restricted),
                // Declared so no UI layer can pretend there is a reason.
                Availability.NotSupported => (Bahasa.Translate("Tidak didukung"), RowStatus.NotSupported),
                // Nobody could even ask.
                _ => (Bahasa.Translate("Tidak diketahui"), RowStatus.Unknown),
            };
            // The badge comes from BadgeFor, so an Unavailable reading shows "N/A" as its badge while
            // its value carries the translated text; both must stay in step with the status, not
            // the availability.
            return new InspectorRow(label, text, status, BadgeFor(status));
        }

        // A null from ToString becomes an empty string, so Value is never null even for odd types;
        // the format delegate only runs once a non-null value is known.
        string value = format is not null ? format(ev.Value) : ev.Value.ToString() ?? "";
        // High confidence is DERIVED from the confidence the source set
        // (VERIFIED@High) — never hardcoded here.
        if (ev.Confidence == Confidence.Verified)
        {
            // This literal matches BadgeFor(RowStatus.Verified); change both together or Verified
            // rows built here and through Plain will differ.
            return new InspectorRow(label, value, RowStatus.Verified,
                Bahasa.Translate("Terverifikasi"));
        }
        // Any confidence other than Verified lands here as Reported, and its badge is the enum
        // name itself, untranslated.
        return new InspectorRow(label, value, RowStatus.Reported, ev.Confidence.ToString());
    }

    /// <summary>
    /// Info rows get an empty badge so HasBadge hides it; any other status passed here still gets
    /// its warning tag, so a plain row cannot hide a degraded state.
    /// </summary>
    public static InspectorRow Plain(string label, string value,
        RowStatus status = RowStatus.Info)
        => new(label, value, status, status == RowStatus.Info ? "" : BadgeFor(status));

    /// <summary>
    /// Reported and Info fall to the empty default; Reported rows from From set their own badge
    /// instead.
    /// </summary>
    private static string BadgeFor(RowStatus status) => status switch
    {
        RowStatus.Verified => Bahasa.Translate("Terverifikasi"),
        RowStatus.Restricted => Bahasa.Translate("Terbatas"),
        RowStatus.NotAvailable => "N/A",
        RowStatus.NotSupported => Bahasa.Translate("Tidak didukung"),
        RowStatus.Unknown => Bahasa.Translate("Tidak diketahui"),
        _ => "",
    };
}

/// <summary>
/// A compact "N rows" badge for section headers.
/// </summary>
public sealed class SummaryChip
{
    public string Text { get; }
    public SummaryChip(string text) { Text = text; }
}

/// <summary>
/// One inspector group — Identity, Platform, Display, Radios, … Grouped into
/// one scrollable page plus sections.
/// </summary>
public sealed class InspectorSection : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>Section heading (localized).</summary>
    public string Title { get; }

    /// <summary>Small symbol at the start of the header, e.g. "🔧".</summary>
    public string Glyph { get; }

    /// <summary>The evidence rows, in display order.</summary>
    public IReadOnlyList<InspectorRow> Rows { get; }

    /// <summary>Row count for the summary chip.</summary>
    public int RowCount => Rows.Count;

    private bool _isExpanded;

    /// <summary>
    /// Collapsed by default so the group summary is what the eye
    /// lands on. Raise <see cref="System.ComponentModel.INotifyPropertyChanged"/>
    /// so the chevron flips without a repaint of the whole list.
    /// </summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            // Skipping equal values avoids raising change events that would make bindings redraw
            // for no change.
            if (_isExpanded == value)
            {
                return;
            }
            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
            // ChevronGlyph is computed from _isExpanded, so it has no setter of its own and must
            // be announced here or the chevron stays stale.
            OnPropertyChanged(nameof(ChevronGlyph));
        }
    }

    /// <summary>▸ collapsed, ▾ expanded — purely a visual affordance.</summary>
    public string ChevronGlyph => _isExpanded ? "▾" : "▸";

    public ICommand ToggleCommand { get; }

    public InspectorSection(string title, IReadOnlyList<InspectorRow> rows,
        string glyph = "•", bool expanded = false)
    {
        Title = title;
        Rows = rows;
        Glyph = glyph;
        // Writing the field, not the property, raises no events during construction, when nothing
        // is bound yet.
        _isExpanded = expanded;
        // Going through the property keeps toggles on the same notification path as a direct set.
        ToggleCommand = new Command(() => IsExpanded = !IsExpanded);
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
