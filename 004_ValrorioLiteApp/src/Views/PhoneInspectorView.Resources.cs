/*
 * Builds the inspector's visual pieces in code: a small rounded badge with bound text, and a
 * collapsible section with a tappable header above a bound list of rows. Colors come from resource
 * lookups that walk up the element tree and then fall back to the application's resources. Each
 * color is read once, when its piece is built. Both builders set only binding paths, so their data
 * comes from whatever binding context they inherit.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;

namespace Valrorio.Lite.App.Views;

public partial class PhoneInspectorView : ContentView
{
    /// <summary>
    /// Walks from this view up through its parents and checks only the resource dictionaries of
    /// VisualElement ancestors, returning the first match. It then tries Application.Current and
    /// returns null if nothing matches or there is no application. Before the view is attached it
    /// has no parent, so only its own resources and the app's are seen.
    /// </summary>
    object? LookupResource(string key)
    {
        for (Element? element = this; element is not null; element = element.Parent)
        {
            if (element is VisualElement visual && visual.Resources.TryGetValue(key, out var value))
                return value;
        }
        // Comparing with true turns a missing application, which gives null, into a not-found
        // result.
        return Application.Current?.Resources.TryGetValue(key, out var appValue) == true ? appValue : null;
    }

    View BuildStatusBadge()
    {
        var badge = new Border
        {
            StrokeThickness = 0,
            Padding = new Thickness(7, 3),
            Margin = new Thickness(0, 4, 5, 0),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(6) }
        };
        // The color is stored as a fixed value, so a later change to that resource does not reach
        // the badge.
        badge.SetValue(VisualElement.BackgroundColorProperty, LookupResource("ControlTembus"));

        var text = new Label { FontSize = 11 };
        text.SetBinding(Label.TextProperty, "Text");
        text.SetValue(Label.TextColorProperty, LookupResource("TextMuted"));
        badge.Content = text;
        return badge;
    }

    View BuildSection()
    {
        var section = new Border
        {
            StrokeThickness = 0,
            Padding = new Thickness(9),
            Margin = new Thickness(0, 0, 10, 10),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(9) }
        };
        section.SetValue(VisualElement.BackgroundColorProperty, LookupResource("ControlTembus"));

        var body = new VerticalStackLayout { Spacing = 5 };

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 6
        };

        // The recognizer sits on the whole header grid, so a tap in any of its four columns runs
        // ToggleCommand.
        var toggle = new TapGestureRecognizer();
        toggle.SetBinding(TapGestureRecognizer.CommandProperty, "ToggleCommand");
        header.GestureRecognizers.Add(toggle);

        var glyph = new Label { FontSize = 13, VerticalOptions = LayoutOptions.Center };
        glyph.SetBinding(Label.TextProperty, "Glyph");
        header.Add(glyph, 0);

        var title = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center
        };
        title.SetBinding(Label.TextProperty, "Title");
        title.SetValue(Label.TextColorProperty, LookupResource("Accent"));
        // The star column takes the leftover width, so a long title is cut at its tail while
        // glyph, count and chevron keep their auto widths.
        header.Add(title, 1);

        var rowCount = new Label { FontSize = 10, VerticalOptions = LayoutOptions.Center };
        rowCount.SetBinding(Label.TextProperty, "RowCount");
        rowCount.SetValue(Label.TextColorProperty, LookupResource("TextFaint"));
        header.Add(rowCount, 2);

        var chevron = new Label { FontSize = 12, VerticalOptions = LayoutOptions.Center };
        chevron.SetBinding(Label.TextProperty, "ChevronGlyph");
        chevron.SetValue(Label.TextColorProperty, LookupResource("TextDim"));
        header.Add(chevron, 3);

        body.Add(header);

        var rows = new VerticalStackLayout { Spacing = 5 };
        // Only the rows hide when IsExpanded is false, so a collapsed section still shows its
        // header.
        rows.SetBinding(VisualElement.IsVisibleProperty, "IsExpanded");
        rows.SetBinding(BindableLayout.ItemsSourceProperty, "Rows");
        // The template calls CreateContent to build the view for each item in Rows.
        BindableLayout.SetItemTemplate(rows, new DataTemplate(CreateContent));
        body.Add(rows);

        section.Content = body;
        return section;
    }
}
