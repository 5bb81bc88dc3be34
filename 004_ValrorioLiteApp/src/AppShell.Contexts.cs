/*
 * Builds the views and per-row state objects that AppShell hands to its event handlers and
 * background work. RailItemBuilder creates one navigation rail cell whose icon, title and tooltip
 * are bound to its item's Icon, Title and Route. Small context classes hold an Owner reference
 * plus one value, so each tap, firmware job or progress update reaches back into the shell.
 * HistoryPanelContext downloads a JSON list of content updates, then pages it thirty entries at a
 * time into a stack with previous/next buttons, showing a message instead when the list is empty
 * or the download fails.
 */
using Valrorio.App.Services;
using Valrorio.Core;
using Valrorio.Hal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
namespace Valrorio.Lite.App;

public partial class AppShell : Shell
{
    private sealed partial class RailItemBuilder
    {
        /// <summary>
        /// Returns a 44-high, 152-wide Grid: a non-interactive gloss layer underneath, then an icon
        /// column and a title column whose widths, 46 + 106, add up to the cell width.
        /// </summary>
        internal object BuildRailItem()
        {
            var item = new Grid
            {
                HeightRequest = 44,
                Padding = new Thickness(0),
                BackgroundColor = Colors.Transparent,
                WidthRequest = 152,
            };
            // The Route value passes through the "RailHint" converter resource to become the
            // tooltip text.
            item.SetBinding(ToolTipProperties.TextProperty,
                new Binding("Route", converter: (IValueConverter)FindResource("RailHint")));

            // The state names must match the names the control applies, so that a selected item
            // takes the "Selected" background and other items return to transparent.
            var normal = new VisualState { Name = "Normal" };
            normal.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent });
            var selected = new VisualState { Name = "Selected" };
            selected.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindResource("Selected") });
            var commonStates = new VisualStateGroup { Name = "CommonStates" };
            commonStates.States.Add(normal);
            commonStates.States.Add(selected);
            VisualStateManager.SetVisualStateGroups(item, new VisualStateGroupList { commonStates });

            // Ignores input, so taps reach the item beneath it; the vertical gradient is drawn
            // over the state background.
            var gloss = new Border
            {
                InputTransparent = true,
                StrokeThickness = 0,
                Margin = new Thickness(2, 1),
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(4) },
                Background = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1),
                    GradientStops =
                    {
                        new GradientStop(new Color(1f, 1f, 1f, 0.13333334f), 0f),
                        new GradientStop(new Color(1f, 1f, 1f, 0.05490196f), 0.48f),
                        new GradientStop(new Color(1f, 1f, 1f, 0f), 0.52f),
                        new GradientStop(new Color(0f, 0f, 0f, 0.101960786f), 1f),
                    },
                },
            };
            item.Children.Add(gloss);

            var content = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(46)),
                    new ColumnDefinition(new GridLength(106)),
                },
            };

            var icon = new Image
            {
                Aspect = Aspect.Center,
                WidthRequest = 22,
                HeightRequest = 22,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(icon, 0);
            icon.SetBinding(Image.SourceProperty, "Icon");
            content.Children.Add(icon);

            // MaxLines 2 with tail truncation caps a long title at two lines inside the 106-wide
            // column.
            var title = new Label
            {
                WidthRequest = 100,
                FontSize = 11,
                CharacterSpacing = 1,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 2,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Start,
                VerticalTextAlignment = TextAlignment.Center,
                TextColor = (Color)FindResource("TextSecondary"),
            };
            Grid.SetColumn(title, 1);
            title.SetBinding(Label.TextProperty, "Title");
            content.Children.Add(title);

            item.Children.Add(content);
            return item;
        }

        /// <summary>
        /// Looks in Host.Resources first and falls back to the application-wide dictionary when the
        /// key is not found there.
        /// </summary>
        private object FindResource(string key)
        {
            if (Host.Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current!.Resources[key];
        }
    }

    /// <summary>
    /// Captures one row's Route, so the shared tap handler knows which port to select.
    /// </summary>
    private sealed class PortRowContext
    {
        public AppShell Owner;
        public string Route;

        internal void OnTapped(object sender, TappedEventArgs e)
        {
            Owner.SelectPort(Route);
        }
    }

    private sealed class FirmwareImageJob
    {
        public AppShell Owner;
        public FirmwarePackage Package;

        /// <summary>
        /// Runs the update with CancellationToken.None, so the operation cannot be cancelled from
        /// here; Owner.ReportProgress receives its progress reports.
        /// </summary>
        internal ProbeService.FirmwareUpdateResult RunUpdate()
        {
            return Owner.probeService.UpdateFirmware(Package, Owner.ReportProgress, CancellationToken.None);
        }
    }

    private sealed class ProgressContext
    {
        public AppShell Owner;
        public double Progress;

        /// <summary>
        /// Copies the stored Progress value onto the shell's install progress bar.
        /// </summary>
        internal void ApplyProgress()
        {
            Owner.installProgressBar.Progress = Progress;
        }
    }

    private sealed class HistoryPanelContext
    {
        private const int PageSize = 30;
        /// <summary>
        /// Computed once per process; a non-empty VALRORIO_SERVER replaces the default base, and
        /// any trailing slashes are trimmed so the path joins with exactly one slash.
        /// </summary>
        private static readonly string UpdateListUrl = (Environment.GetEnvironmentVariable("VALRORIO_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') : "https://license.vendor.example") + "/onion/update-list";

        public List<HistoryEntry> Items;
        public int PageIndex;
        public VerticalStackLayout PageStack;
        public Label PageLabel;
        public Button PreviousButton;
        public Button NextButton;
        public Grid PagerRow;
        public ScrollView LoadingIndicator;
        public Label MessageLabel;

        /// <summary>
        /// Shows pages newest-first, reading Items from the end. With 65 items there are (65 + 29)
        /// / 30 = 3 pages; page 1 shows indices 34 down to 5 and page 2 shows 4 down to 0.
        /// Out-of-range requests are clamped, so -1 becomes 0. A null or empty list returns without
        /// touching the UI.
        /// </summary>
        internal void ShowPage(int page)
        {
            if (Items == null || Items.Count == 0)
                return;

            int pageCount = (Items.Count + PageSize - 1) / PageSize;
            PageIndex = Math.Max(0, Math.Min(page, pageCount - 1));
            int first = Items.Count - 1 - PageIndex * PageSize;
            int last = Math.Max(0, first - PageSize + 1);

            PageStack.Children.Clear();
            // Flips on every row, so BuildHistoryRow gets alternating styling.
            bool alternate = false;
            for (int i = first; i >= last; i--)
            {
                PageStack.Children.Add(AppShell.BuildHistoryRow(Items[i], alternate));
                alternate = !alternate;
            }

            PageLabel.Text = $"{PageIndex + 1} / {pageCount}";
            PreviousButton.IsEnabled = PageIndex > 0;
            NextButton.IsEnabled = PageIndex < pageCount - 1;
            // The pager row is hidden when everything fits on a single page.
            PagerRow.IsVisible = pageCount > 1;
            LoadingIndicator.IsVisible = true;
            MessageLabel.IsVisible = false;
        }

        internal void GoPrevious(object sender, EventArgs e)
        {
            ShowPage(PageIndex - 1);
        }

        internal void GoNext(object sender, EventArgs e)
        {
            ShowPage(PageIndex + 1);
        }

        /// <summary>
        /// Async void because it is an event handler; the catch keeps network and JSON errors from
        /// escaping it. Both result paths update controls through the main thread.
        /// </summary>
        internal async void LoadUpdatesAsync(object sender, EventArgs e)
        {
            try
            {
                string json = await AppShell.SecureHttpClient.GetStringAsync(UpdateListUrl);
                var updates = JsonSerializer.Deserialize<List<HistoryEntry>>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    // An empty or null response shows the no-updates message and leaves Items
                    // unchanged.
                    if (updates == null || updates.Count == 0)
                    {
                        LoadingIndicator.IsVisible = false;
                        PagerRow.IsVisible = false;
                        MessageLabel.Text = Bahasa.Translate("Belum ada update konten.");
                        MessageLabel.IsVisible = true;
                        return;
                    }
                    Items = updates;
                    // Paging restarts at the first page whenever a new list arrives.
                    PageIndex = 0;
                    ShowPage(0);
                });
            }
            catch (Exception)
            {
                await MainThread.InvokeOnMainThreadAsync(ShowError);
            }
        }

        /// <summary>
        /// Hides the list controls and shows the unavailable message; LoadUpdatesAsync calls it
        /// after any failure.
        /// </summary>
        internal void ShowError()
        {
            LoadingIndicator.IsVisible = false;
            PagerRow.IsVisible = false;
            MessageLabel.Text = Bahasa.Translate("Update konten tidak tersedia.");
            MessageLabel.IsVisible = true;
        }
    }
}
