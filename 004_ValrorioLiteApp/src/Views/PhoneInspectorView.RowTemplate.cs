/*
 * Builds in code the visual tree for one inspector row: a caption and an optional status badge
 * side by side, with a wrapping value label beneath. Each property is set either to a fixed value
 * or to a binding on the row's Label, HasBadge, Badge, Status, Value and IsAvailable members, made
 * through the factory's Create…Binding helpers. Colors and converters are looked up by key, first
 * in the view's own resources and then in the application's.
 */
namespace Valrorio.Lite.App.Views;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;

public partial class PhoneInspectorView : ContentView
{
 private sealed partial class ContentFactory
 {
  /// <summary>
  /// Returns null when neither dictionary has the key, so a missing converter key gives a binding
  /// with no converter. A found value of another type makes the IValueConverter? casts below throw.
  /// </summary>
  object? FindResource(string key)
  {
   if (context.view.Resources.TryGetValue(key, out var value)) return value;
   // Application.Current can be null; comparing with true counts that as a miss.
   if (Application.Current?.Resources.TryGetValue(key, out value) == true) return value;
   return null;
  }

  internal object CreateContent()
  {
   var captionLabel = new Label();
   var badgeShape = new RoundRectangle();
   var badgeLabel = new Label();
   var badgeBorder = new Border();
   var headerGrid = new Grid();
   var valueLabel = new Label();
   var rowStack = new VerticalStackLayout();

   rowStack.SetValue(StackBase.SpacingProperty, 1d);
   // The star column gives the caption all width the badge does not take, so a long caption is
   // tail-truncated instead of pushing the auto-sized badge off the row.
   headerGrid.SetValue(Grid.ColumnDefinitionsProperty, new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto)));
   headerGrid.SetValue(Grid.ColumnSpacingProperty, 6d);

   captionLabel.SetValue(Grid.ColumnProperty, 0);
   captionLabel.SetBinding(Label.TextProperty, CreateRowLabelBinding(new BindingExtension { Path = "Label" }));
   captionLabel.SetValue(Label.TextColorProperty, FindResource("TextDim"));
   captionLabel.SetValue(Label.FontSizeProperty, 10d);
   captionLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.TailTruncation);
   captionLabel.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
   headerGrid.Children.Add(captionLabel);

   badgeBorder.SetValue(Grid.ColumnProperty, 1);
   badgeBorder.SetBinding(VisualElement.IsVisibleProperty, CreateRowHasBadgeBinding(new BindingExtension { Path = "HasBadge" }));
   // Background and badge text color both come from Status, through the separate BadgeBg and
   // BadgeFg converters.
   badgeBorder.SetBinding(VisualElement.BackgroundColorProperty, CreateRowStatusBinding(new BindingExtension { Converter = (IValueConverter?)FindResource("BadgeBg"), Path = "Status" }));
   // With zero stroke thickness, the rounded shape only gives the background its corners and draws
   // no outline.
   badgeBorder.SetValue(Border.StrokeThicknessProperty, 0d);
   badgeBorder.SetValue(Border.PaddingProperty, new Thickness(6d, 1d));
   badgeBorder.SetValue(View.VerticalOptionsProperty, LayoutOptions.Center);
   badgeShape.SetValue(RoundRectangle.CornerRadiusProperty, new CornerRadius(5d));
   badgeBorder.SetValue(Border.StrokeShapeProperty, badgeShape);

   badgeLabel.SetBinding(Label.TextProperty, CreateRowBadgeBinding(new BindingExtension { Path = "Badge" }));
   badgeLabel.SetValue(Label.FontSizeProperty, 10d);
   badgeLabel.SetBinding(Label.TextColorProperty, CreateRowStatusConvertedBinding(new BindingExtension { Converter = (IValueConverter?)FindResource("BadgeFg"), Path = "Status" }));
   badgeBorder.SetValue(Border.ContentProperty, badgeLabel);
   headerGrid.Children.Add(badgeBorder);
   rowStack.Children.Add(headerGrid);

   valueLabel.SetBinding(Label.TextProperty, CreateRowValueBinding(new BindingExtension { Path = "Value" }));
   valueLabel.SetValue(Label.FontSizeProperty, 12d);
   valueLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.WordWrap);
   // The value's color follows IsAvailable through the AvailColor converter, not Status.
   valueLabel.SetBinding(Label.TextColorProperty, CreateRowAvailabilityBinding(new BindingExtension { Converter = (IValueConverter?)FindResource("AvailColor"), Path = "IsAvailable" }));
   rowStack.Children.Add(valueLabel);

   return rowStack;
  }
 }
}
