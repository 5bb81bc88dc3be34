/*
 * Builds two code-only item views for the service-mode live view and supplies value converters
 * that turn bools and RowStatus values into display values. Each factory returns a new, unbound
 * view; every binding is a property path, so its data appears only once a BindingContext holding
 * those properties is assigned. The converters read Theme.Current while converting, and only one
 * of them, InverseBoolConverter, supports converting back.
 */
using System;
using System.Globalization;
using Valrorio.Hal;
using Valrorio.Lite.App.ViewModels;
using Valrorio.Lite.App.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Views
{
    public partial class ServiceModeLiveView : ContentView
    {
        /// <summary>
        /// Places a bound color bar in an Auto column beside a two-line text stack in a Star
        /// column, so the 5-wide bar keeps its size while the text takes the remaining width and
        /// wraps.
        /// </summary>
        private static View CreateRowBorder()
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 8,
            };

            var bar = new BoxView
            {
                WidthRequest = 5,
                CornerRadius = new CornerRadius(3),
                VerticalOptions = LayoutOptions.Fill,
            };
            // nameof checks the property name against TanggaRow at compile time, but the path is
            // resolved at runtime against whatever object becomes the BindingContext.
            bar.SetBinding(BoxView.ColorProperty, nameof(TanggaRow.Warna));
            grid.Add(bar, 0);

            var textStack = new VerticalStackLayout { Spacing = 1 };

            var label = new Label
            {
                FontSize = 13,
                LineBreakMode = LineBreakMode.WordWrap,
            };
            label.SetBinding(Label.TextProperty, nameof(TanggaRow.Label));
            label.SetBinding(Label.TextColorProperty, nameof(TanggaRow.WarnaTeks));
            // No converter is set, so Tebal's value is handed to FontAttributesProperty as it is.
            label.SetBinding(Label.FontAttributesProperty, nameof(TanggaRow.Tebal));
            textStack.Children.Add(label);

            // TailTruncation keeps the sample on one line with its end cut off, unlike the
            // wrapping label above it.
            var sample = new Label
            {
                FontSize = 10,
                FontFamily = "Consolas",
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            sample.SetBinding(Label.TextProperty, nameof(TanggaRow.Contoh));
            // The sample's color comes from the "TextGhost" resource rather than from the item,
            // and it follows later changes to that resource.
            sample.SetDynamicResource(Label.TextColorProperty, "TextGhost");
            textStack.Children.Add(sample);

            grid.Add(textStack, 1);

            // StrokeThickness 0 hides the outline, while the background bound to Latar is still
            // drawn inside the rounded rectangle with a radius of 5.
            var border = new Border
            {
                StrokeThickness = 0,
                Padding = new Thickness(6, 4),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(5) },
                Content = grid,
            };
            border.SetBinding(VisualElement.BackgroundColorProperty, nameof(TanggaRow.Latar));
            return border;
        }

        /// <summary>
        /// Two Auto columns hold the time and the accent, and the Star column gives the message the
        /// rest of the width.
        /// </summary>
        private static View CreateTimelineEntry()
        {
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 6,
            };

            var time = new Label
            {
                FontSize = 10,
                FontFamily = "Consolas",
                VerticalOptions = LayoutOptions.Start,
            };
            time.SetBinding(Label.TextProperty, nameof(TimelineEntryRow.Time));
            time.SetDynamicResource(Label.TextColorProperty, "TextFaint");
            grid.Add(time, 0);

            var accent = new BoxView
            {
                WidthRequest = 3,
                VerticalOptions = LayoutOptions.Fill,
                CornerRadius = new CornerRadius(2),
            };
            accent.SetBinding(BoxView.ColorProperty, nameof(TimelineEntryRow.Accent));
            grid.Add(accent, 1);

            var message = new Label
            {
                FontSize = 11,
                LineBreakMode = LineBreakMode.WordWrap,
            };
            message.SetBinding(Label.TextProperty, nameof(TimelineEntryRow.Message));
            message.SetDynamicResource(Label.TextColorProperty, "TextPrimary");
            grid.Add(message, 2);

            return grid;
        }
    }
}

namespace Valrorio.Lite.App.ViewModels
{
    /// <summary>
    /// Inverts in both directions; a null or non-bool value gives true from Convert and false from
    /// ConvertBack.
    /// </summary>
    public sealed class InverseBoolConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is bool b ? !b : true;

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is bool b ? !b : false;
    }

    public sealed class AvailabilityColorConverter : IValueConverter
    {
        /// <summary>
        /// The color is picked from Theme.Current when the binding converts, so it is not re-read
        /// by itself after that.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null or any non-bool counts as unavailable and gets TextFaint.
            var available = value is bool b && b;
            return available ? Theme.Current.TextPrimary : Theme.Current.TextFaint;
        }

        /// <summary>
        /// One-way only: a binding that writes back through this converter throws.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public sealed class RowStatusBadgeBgConverter : IValueConverter
    {
        /// <summary>
        /// A value that is not a RowStatus becomes default(RowStatus), the member whose underlying
        /// value is 0, so it takes that member's color, or Transparent if no listed arm matches.
        /// NotAvailable and NotSupported share Control.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            (value is RowStatus s ? s : default) switch
            {
                RowStatus.Verified => Theme.Current.VerdictWithinBg,
                RowStatus.Reported => Theme.Current.VerdictDeviatingBg,
                RowStatus.Restricted => Theme.Current.WarnStroke,
                RowStatus.NotAvailable => Theme.Current.Control,
                RowStatus.NotSupported => Theme.Current.Control,
                RowStatus.Unknown => Theme.Current.AccentSurface,
                _ => Colors.Transparent,
            };

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }

    public sealed class RowStatusBadgeFgConverter : IValueConverter
    {
        /// <summary>
        /// Uses the same fallback as the background converter, but an unmatched value gets TextDim
        /// here, the same as NotAvailable and NotSupported, while its background is Transparent.
        /// </summary>
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            (value is RowStatus s ? s : default) switch
            {
                RowStatus.Verified => Theme.Current.DummyGood,
                RowStatus.Reported => Theme.Current.Accent,
                RowStatus.Restricted => Theme.Current.WarnAccent,
                RowStatus.NotAvailable => Theme.Current.TextDim,
                RowStatus.NotSupported => Theme.Current.TextDim,
                RowStatus.Unknown => Theme.Current.AccentSoft,
                _ => Theme.Current.TextDim,
            };

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
