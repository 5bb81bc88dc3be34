/*
 * Builds the row layouts for two lists in code rather than XAML: pin rows with up to five bound
 * columns plus a colored tag, and search-hit rows with text and detail. Each builder creates a
 * fresh Grid per call, binds its labels to named properties through the MultilayerView Bind
 * helpers, and returns the grid as an object. Styles are resolved by key through LookupStyle,
 * which looks in Owner's resources before the application's.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Multilayer;

public partial class MultilayerView : ContentView
{
    private sealed partial class LayerViewBuilder
    {
        /// <summary>Row layout of the pin list: five columns plus a colored net tag.</summary>
        internal object BuildItemLayout()
        {
            // The first column is a fixed 44 units and the tag column sizes to its content. The
            // star column gets whatever width is left, so long text in it is squeezed first.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(44)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(0)),
                    new ColumnDefinition(new GridLength(0)),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 4,
                Padding = new Thickness(4, 3),
            };

            // The background is transparent normally and uses the "Control" resource when the row
            // is in the Selected state.
            var normal = new VisualState { Name = "Normal" };
            normal.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
            var selected = new VisualState { Name = "Selected" };
            selected.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = new DynamicResource("Control") });
            var commonStates = new VisualStateGroup { Name = "CommonStates" };
            commonStates.States.Add(normal);
            commonStates.States.Add(selected);
            // The group is attached to the grid itself, the row's root, so a list that sets
            // Selected on its item root recolors the whole row.
            VisualStateManager.GetVisualStateGroups(grid).Add(commonStates);

            var c1 = new Label();
            // c1 has no Grid.SetColumn call, so it stays in column 0.
            c1.SetBinding(Label.TextProperty, MultilayerView.BindC1Text(new BindingExtension { Path = "Column1" }));
            c1.Style = LookupStyle("Mono");
            grid.Children.Add(c1);

            var c2 = new Label();
            Grid.SetColumn(c2, 1);
            c2.SetBinding(Label.TextProperty, MultilayerView.BindC2Text(new BindingExtension { Path = "Column2" }));
            c2.Style = LookupStyle("Mono");
            // A dynamic resource follows later changes to "Accent" without rebuilding the row.
            c2.SetDynamicResource(Label.TextColorProperty, "Accent");
            grid.Children.Add(c2);

            var c3 = new Label();
            Grid.SetColumn(c3, 2);
            c3.SetBinding(Label.TextProperty, MultilayerView.BindC3Text(new BindingExtension { Path = "Column3" }));
            c3.Style = LookupStyle("Mono");
            // Columns 2 and 3 are zero wide and their labels start hidden, so they are bound but
            // take no visible space.
            c3.IsVisible = false;
            grid.Children.Add(c3);

            var c4 = new Label();
            Grid.SetColumn(c4, 3);
            c4.SetBinding(Label.TextProperty, MultilayerView.BindC4Text(new BindingExtension { Path = "Column4" }));
            c4.Style = LookupStyle("Mono");
            c4.IsVisible = false;
            grid.Children.Add(c4);

            var tag = new HorizontalStackLayout
            {
                Spacing = 4,
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(tag, 4);
            // When HasC5 is false the tag is hidden and the Auto column shrinks, leaving more
            // width to column 1.
            tag.SetBinding(VisualElement.IsVisibleProperty, MultilayerView.BindHasC5(new BindingExtension { Path = "HasC5" }));

            var swatch = new BoxView
            {
                WidthRequest = 7,
                HeightRequest = 7,
                CornerRadius = new CornerRadius(3.5),
                VerticalOptions = LayoutOptions.Center,
            };
            swatch.SetBinding(BoxView.ColorProperty, MultilayerView.BindC5Color(new BindingExtension { Path = "C5Color" }));
            tag.Children.Add(swatch);

            var c5 = new Label
            {
                FontSize = 10,
                VerticalOptions = LayoutOptions.Center,
            };
            c5.SetBinding(Label.TextProperty, MultilayerView.BindC5Text(new BindingExtension { Path = "Column5" }));
            // The text and the swatch both bind to C5Color, so the tag label is drawn in the
            // swatch's color.
            c5.SetBinding(Label.TextColorProperty, MultilayerView.BindC5ColorSwatch(new BindingExtension { Path = "C5Color" }));
            tag.Children.Add(c5);

            grid.Children.Add(tag);
            return grid;
        }

        /// <summary>Row layout of the search results: hit text and its detail.</summary>
        internal object BuildDetailLayout()
        {
            // The detail column is Auto, so the hit text in the star column takes the remaining
            // width.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                Padding = new Thickness(6, 3),
            };

            var text = new Label();
            text.SetBinding(Label.TextProperty, MultilayerView.BindHitText(new BindingExtension { Path = "Text" }));
            text.Style = LookupStyle("Mono");
            text.SetDynamicResource(Label.TextColorProperty, "Accent");
            grid.Children.Add(text);

            var detail = new Label
            {
                FontSize = 10,
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(detail, 1);
            detail.SetBinding(Label.TextProperty, MultilayerView.BindHitDetail(new BindingExtension { Path = "Detail" }));
            // Detail text uses the dimmer "TextDim" color so that the accented hit text stands
            // out.
            detail.SetDynamicResource(Label.TextColorProperty, "TextDim");
            grid.Children.Add(detail);

            return grid;
        }

        private Style LookupStyle(string key)
        {
            // Owner's resources win over application resources with the same key. A null
            // Application.Current counts as not found through the ?? false.
            if (Owner.Resources.TryGetValue(key, out var value)
                || (Application.Current?.Resources.TryGetValue(key, out value) ?? false))
                return value as Style;
            // A key found with a non-Style value also yields null from the as cast. A null style
            // leaves the label with its default look.
            return null;
        }
    }
}
