/*
 * Helper types nested in the board view page. One builds a list row whose visuals are bound to
 * properties of the row's binding context. Small handler objects each hold an owner page, plus a
 * target or value, so their methods can be attached as event or command callbacks: memory-meter
 * clicks, mouse-wheel zoom, and name selection. Two filter classes compare net and component names
 * against a stored Expected key for exact, prefix and partial lookups. A loader parses board JSON
 * held in a byte array.
 */
using System.IO;
using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Valrorio.Lite.App.Pages;

public partial class BoardViewPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
  private sealed partial class PartViewBuilder
  {
    /// <summary>
    /// Bina satu baris senarai: penanda warna, nama, bacaan dioda dan hasil.
    /// </summary>
    internal object BuildView()
    {
      // Looks up the page's own resources first, so a page-level entry overrides the
      // application-level entry with the same key.
      object FindResource(string key) =>
          Page.Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key];

      var row = new Grid
      {
        Padding = new Thickness(10, 6),
        ColumnSpacing = 8,
      };
      // Columns: marker, name (takes the remaining width), diode reading, result.
      row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
      row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
      row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
      row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
      // The row background follows LatarAktif on the binding context.
      row.SetBinding(VisualElement.BackgroundColorProperty, new Binding("LatarAktif"));

      // The swatch and arrow share this 12-wide cell, layered on top of each other. Their
      // visibility comes from TidakAktif and Aktif respectively.
      var marker = new Grid
      {
        WidthRequest = 12,
        VerticalOptions = LayoutOptions.Center,
      };

      var swatch = new BoxView
      {
        WidthRequest = 10,
        HeightRequest = 10,
        CornerRadius = new CornerRadius(2),
        VerticalOptions = LayoutOptions.Center,
      };
      swatch.SetBinding(BoxView.ColorProperty, new Binding("Warna"));
      swatch.SetBinding(VisualElement.IsVisibleProperty, new Binding("TidakAktif"));
      marker.Children.Add(swatch);

      var arrow = new Label
      {
        Text = "▶",
        FontSize = 11,
        VerticalTextAlignment = TextAlignment.Center,
        HorizontalTextAlignment = TextAlignment.Center,
      };
      arrow.SetBinding(Label.TextColorProperty, new Binding("Warna"));
      arrow.SetBinding(VisualElement.IsVisibleProperty, new Binding("Aktif"));
      marker.Children.Add(arrow);

      row.Children.Add(marker);

      var display = new Label
      {
        FontSize = 12,
        LineBreakMode = LineBreakMode.TailTruncation,
      };
      Grid.SetColumn(display, 1);
      display.SetBinding(Label.TextProperty, new Binding("Display"));
      // Text colours are read from resources once, when the row is built, rather than bound.
      display.SetValue(Label.TextColorProperty, FindResource("TextPrimary"));
      row.Children.Add(display);

      var diode = new Label
      {
        FontSize = 11,
        VerticalTextAlignment = TextAlignment.Center,
      };
      Grid.SetColumn(diode, 2);
      diode.SetBinding(Label.TextProperty, new Binding("Dioda"));
      diode.SetValue(Label.TextColorProperty, FindResource("TextGhost"));
      row.Children.Add(diode);

      var result = new Label
      {
        FontSize = 12,
        FontAttributes = FontAttributes.Bold,
        VerticalTextAlignment = TextAlignment.Center,
      };
      Grid.SetColumn(result, 3);
      result.SetBinding(Label.TextProperty, new Binding("Hasil"));
      result.SetValue(Label.TextColorProperty, FindResource("Accent"));
      row.Children.Add(result);

      return row;
    }
  }

  private sealed class MemoryMeterHandler
  {
    public BoardViewPage Owner = null!;
    public MemoryMeterPage MemoryMeter = null!;

    internal void OnMemoryMeterClicked(object? sender, EventArgs e)
    {
      // Passes the meter page it was created with, not the sender, to the owner's preview-height
      // update.
      Owner.UpdatePreviewHeight(MemoryMeter);
    }
  }

  private sealed class WheelTracker
  {
    public Microsoft.UI.Xaml.UIElement Target = null!;
    public BoardViewPage Owner = null!;

    internal void OnPointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
      var point = e.GetCurrentPoint(Target);
      int delta = point.Properties.MouseWheelDelta;
      if (delta == 0) return;
      // One standard 120-unit notch gives a factor of 1.3924. Two notches (240) give about 1.939.
      // One notch back (-120) gives about 0.718, so zooming in and out by equal notches cancels.
      double factor = Math.Pow(1.3924, delta / 120d);
      // The new scale is the current scale times the factor, anchored at the pointer position
      // relative to Target.
      Owner.ZoomAtPoint((float)point.Position.X, (float)point.Position.Y, Owner.boardDrawable.Scale * (float)factor);
      Owner.QueueRedraw();
      // Marks the wheel event handled so it is not routed further.
      e.Handled = true;
    }
  }

  private sealed class NameSelector
  {
    public BoardViewPage Owner = null!;
    public string Name = null!;

    internal void Execute()
    {
      Owner.SearchComponentOrNet(Name);
    }
  }

  private sealed class NestedNameSelector
  {
    public string Value = null!;
    public NameSelector Parent = null!;

    internal void Execute()
    {
      // Reaches the page through the parent selector and adds the net named by Value.
      Parent.Owner.AddNetByName(Value);
    }
  }

  private sealed class NetInfoFilter
  {
    public string Expected = null!;

    internal bool MatchesExact(NetInfo net)
    {
      // Expected is compared as stored, so callers must pass it already in the same normalized
      // form.
      return NormalizeLookupKey(net.Name) == Expected;
    }

    internal bool MatchesPartial(NetInfo net)
    {
      // Substring matches count only when Expected has at least 4 characters. For example, "VCC"
      // never matches partially.
      return NormalizeLookupKey(net.Name).Contains(Expected) && Expected.Length >= 4;
    }
  }

  private sealed class ComponentInfoFilter
  {
    public string Expected = null!;

    internal bool MatchesName(ComponentInfo component)
    {
      return ToDisplayText(component.Name) == Expected;
    }

    internal bool StartsWithName(ComponentInfo component)
    {
      return ToDisplayText(component.Name).StartsWith(Expected);
    }

    internal bool PrefixOfName(ComponentInfo component)
    {
      // Reverse prefix test: Expected may extend the component's name. For example, "R12" matches
      // Expected "R123", but a 2-character name like "R1" is rejected.
      return Expected.StartsWith(ToDisplayText(component.Name)) && ToDisplayText(component.Name).Length >= 3;
    }
  }

  private sealed class BoardJsonLoader
  {
    public string BoardName = null!;
    public byte[] JsonBytes = null!;

    internal BoardData Load()
    {
      // The stream is read-only over JsonBytes and is disposed once LoadBoardJson returns, so
      // parsing must finish inside that call.
      using (var stream = new MemoryStream(JsonBytes, false))
      {
        return BoardLoader.LoadBoardJson(stream, BoardName);
      }
    }
  }
}
