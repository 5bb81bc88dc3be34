using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Valrorio.Lite.App.Controls;

/// <summary>
/// A domain up/down: a caption above a value readout with −/+ stepper buttons.
///
/// Steps through a fixed list of discrete values — never free-typed — so every value
/// the user can reach was pre-validated when the list was built.
///
/// Values live in two parallel lists (display label + double), aligned by index, so
/// the bound double is read directly from the list rather than re-parsed; there is no
/// string parsing on the path from selection to value.
/// </summary>
public sealed class DomainUpDown : ContentView
{
    private readonly Label _captionLabel = new Label();
    private readonly Label _valueLabel = new Label();
    private readonly Button _minusButton = new Button();
    private readonly Button _plusButton = new Button();

    /// <summary>
    /// Empty until SetDomain runs, so Value, Step, RevertTo and ApplySelection each guard the
    /// zero-length case instead of indexing.
    /// </summary>
    private string[] _labels = new string[0];
    private double[] _numbers = new double[0];
    private int _selectedIndex;

    /// <summary>Raised after the user steps the selection with the −/+ buttons.</summary>
    public event System.EventHandler ValueChanged;

    public DomainUpDown()
    {
        _captionLabel.FontSize = 9;
        _captionLabel.CharacterSpacing = 1;
        _captionLabel.TextColor = Theme.Current.TextDim;
        _captionLabel.LineBreakMode = LineBreakMode.TailTruncation;

        _valueLabel.FontSize = 12;
        _valueLabel.FontAttributes = FontAttributes.Bold;
        _valueLabel.TextColor = Theme.Current.TextPrimary;
        _valueLabel.HorizontalTextAlignment = TextAlignment.Center;
        _valueLabel.VerticalTextAlignment = TextAlignment.Center;
        _valueLabel.LineBreakMode = LineBreakMode.NoWrap;

        StyleButton(_minusButton, "−");
        StyleButton(_plusButton, "+");
        _minusButton.Clicked += OnMinusClicked;
        _plusButton.Clicked += OnPlusClicked;

        Grid row = new Grid();
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnSpacing = 2;

        row.Add(_captionLabel, 0, 0);
        // The caption spans all three columns, so a long caption truncates across the full width
        // instead of widening the minus-button column.
        Grid.SetColumnSpan(_captionLabel, 3);
        row.Add(_minusButton, 0, 1);
        row.Add(_valueLabel, 1, 1);
        row.Add(_plusButton, 2, 1);

        Content = row;
    }

    /// <summary>
    /// Loads a domain. <paramref name="labels"/> and <paramref name="numbers"/> are the
    /// two aligned lists; they must be the same length, or the knob would show one value
    /// while stepping with another.
    /// </summary>
    public void SetDomain(string caption, string[] labels, double[] numbers, int startIndex)
    {
        // Either list being null reports "labels" as the parameter name, even when only numbers is
        // null.
        if (labels == null || numbers == null)
        {
            throw new System.ArgumentNullException("labels");
        }
        if (labels.Length != numbers.Length)
        {
            throw new System.ArgumentException(
                "Label count (" + labels.Length + ") and value count (" + numbers.Length
                + ") must match. Misaligned lists make the knob show one value and step another.",
                "numbers");
        }
        if (labels.Length == 0)
        {
            throw new System.ArgumentException("List must not be empty.", "labels");
        }

        _captionLabel.Text = caption;
        _labels = labels;
        _numbers = numbers;
        // Out-of-range start indices are clamped rather than rejected: -3 selects index 0, and 7
        // on a 5-item list selects index 4.
        _selectedIndex = startIndex < 0 ? 0 : (startIndex >= labels.Length ? labels.Length - 1 : startIndex);
        ApplySelection();
    }

    /// <summary>The selected value. Read directly off the aligned list — never re-parsed.</summary>
    public double Value
    {
        // Reads 0 before any domain is loaded; after SetDomain the index is always within range,
        // because SetDomain rejects empty lists and every writer clamps.
        get { return _numbers.Length == 0 ? 0 : _numbers[_selectedIndex]; }
    }

    /// <summary>The selected index — what a caller captures if it may need to revert.</summary>
    public int SelectedIndex
    {
        get { return _selectedIndex; }
    }

    /// <summary>
    /// Restores a prior selection without stepping and without raising
    /// <see cref="ValueChanged"/>.
    /// </summary>
    public void RevertTo(int newIndex)
    {
        if (_numbers.Length == 0)
        {
            return;
        }
        // Clamped like the start index, so a stale index taken before a shorter domain was loaded
        // still lands on a valid entry.
        _selectedIndex = newIndex < 0 ? 0 : (newIndex >= _numbers.Length ? _numbers.Length - 1 : newIndex);
        ApplySelection();
    }

    private void OnMinusClicked(object sender, System.EventArgs e)
    {
        Step(-1);
    }

    private void OnPlusClicked(object sender, System.EventArgs e)
    {
        Step(1);
    }

    private void Step(int delta)
    {
        if (_numbers.Length == 0)
        {
            return;
        }
        int next = _selectedIndex + delta;
        // Stepping past either end is ignored and raises no event. The buttons are already
        // disabled there, so this only matters if Step is reached some other way.
        if (next < 0 || next >= _numbers.Length)
        {
            return;
        }
        // The readout and button states are updated before ValueChanged fires, so a handler that
        // reads Value or SelectedIndex sees the new selection.
        _selectedIndex = next;
        ApplySelection();

        // The handler is copied to a local first, so an unsubscribe between the null check and the
        // call cannot leave a null to invoke.
        System.EventHandler handler = ValueChanged;
        if (handler != null)
        {
            handler(this, System.EventArgs.Empty);
        }
    }

    private void ApplySelection()
    {
        _valueLabel.Text = _labels.Length == 0 ? string.Empty : _labels[_selectedIndex];
        // The minus button is disabled at index 0 and the plus button at the last index. A
        // single-item domain disables both.
        _minusButton.IsEnabled = _selectedIndex > 0;
        _plusButton.IsEnabled = _selectedIndex < _numbers.Length - 1;
    }

    /// <summary>
    /// Shrinks the stepper: narrower buttons and a smaller value readout.
    /// </summary>
    public void SetCompact()
    {
        // This only shrinks the controls. Nothing here restores the 28-wide buttons or the size-12
        // readout set in the constructor.
        _minusButton.WidthRequest = 24;
        _plusButton.WidthRequest = 24;
        _valueLabel.FontSize = 11;
    }

    private static void StyleButton(Button button, string text)
    {
        button.Text = text;
        button.FontSize = 13;
        button.FontAttributes = FontAttributes.Bold;
        button.WidthRequest = 28;
        button.HeightRequest = 26;
        button.Padding = new Thickness(0);
        button.BackgroundColor = Theme.Current.Control;
        button.TextColor = Theme.Current.TextSecondary;
    }
}
