/*
 * Builds the Live Mode panel in code and binds it to ServiceModeLiveViewModel. The ladder and the
 * timeline take their rows from item templates, and the status card binds its text, visibility and
 * commands by property path. The panel is a scroll view around the flex layout, and the static
 * helpers below return the small styled controls each card repeats.
 */
using Valrorio.Lite.App.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;

namespace Valrorio.Lite.App.Views;

// The view's markup part, built in code as PhoneInspectorView.Markup is: three flyouts (ladder,
// proven/suspected with the why-text and TERAPKAN, timeline) in the wrapping flexLayout.
public partial class ServiceModeLiveView : ContentView
{
    private FlexLayout flexLayout = null!;

    /// <summary>
    /// Builds the whole tree once. Every binding and both handlers read BindingContext, so it must
    /// hold a ServiceModeLiveViewModel; otherwise the cast gives null and Loaded starts nothing.
    /// </summary>
    private void InitializeComponent()
    {
        flexLayout = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Row,
            AlignItems = FlexAlignItems.Start,
            JustifyContent = FlexJustify.Start,
            Padding = new Thickness(8),
        };

        // Ladder: one TanggaRow per rung, lowest first.
        var tangga = new VerticalStackLayout { Spacing = 3 };
        tangga.SetBinding(BindableLayout.ItemsSourceProperty, nameof(ServiceModeLiveViewModel.Tangga));
        BindableLayout.SetItemTemplate(tangga, new DataTemplate(CreateRowBorder));
        flexLayout.Children.Add(Flyout(Bahasa.Translate("TANGGA BOOT"), tangga));

        // What the rung proves and what it leaves suspected.
        var isi = new VerticalStackLayout { Spacing = 3 };
        isi.Children.Add(Caption(Bahasa.Translate("Terbukti")));
        isi.Children.Add(Value(CreateTanggaTerbuktiBinding(new BindingExtension { Path = "TanggaTerbukti" }), "DummyGood"));
        isi.Children.Add(Caption(Bahasa.Translate("Dicurigai")));
        isi.Children.Add(Value(CreateTanggaDicurigaiBinding(new BindingExtension { Path = "TanggaDicurigai" }), "WarnAccent"));
        var kenapa = SmallButton();
        kenapa.SetBinding(Button.TextProperty, CreateKenapaLabelBinding(new BindingExtension { Path = "KenapaLabel" }));
        kenapa.SetBinding(Button.CommandProperty, CreateToggleKenapaCommandBinding(new BindingExtension { Path = "ToggleKenapaCommand" }));
        isi.Children.Add(kenapa);
        var alasan = Value(CreateTanggaKenapaBinding(new BindingExtension { Path = "TanggaKenapa" }), "TextMuted");
        alasan.SetBinding(VisualElement.IsVisibleProperty, CreateKenapaTampilBinding(new BindingExtension { Path = "KenapaTampil" }));
        isi.Children.Add(alasan);
        var terapkan = SmallButton();
        terapkan.Text = Bahasa.Translate("TERAPKAN KE PETA BLOK");
        terapkan.SetDynamicResource(VisualElement.BackgroundColorProperty, "Accent");
        terapkan.SetDynamicResource(Button.TextColorProperty, "PageBg");
        terapkan.SetBinding(VisualElement.IsVisibleProperty, CreateTerapkanPerluKetukanBinding(new BindingExtension { Path = "TerapkanPerluKetukan" }));
        terapkan.SetBinding(Button.CommandProperty, CreateTerapkanCommandBinding(new BindingExtension { Path = "TerapkanCommand" }));
        isi.Children.Add(terapkan);
        isi.Children.Add(Value(CreateTerapkanKabarBinding(new BindingExtension { Path = "TerapkanKabar" }), "TextDim"));
        flexLayout.Children.Add(Flyout(Bahasa.Translate("TAHAP TERCAPAI"), isi));

        // Timeline, newest first.
        var timeline = new VerticalStackLayout { Spacing = 2 };
        timeline.SetBinding(BindableLayout.ItemsSourceProperty, CreateTimelineBinding(new BindingExtension { Path = "Timeline" }));
        BindableLayout.SetItemTemplate(timeline, new DataTemplate(CreateTimelineEntry));
        flexLayout.Children.Add(Flyout(Bahasa.Translate("KRONOLOGI"), timeline));

        var scroller = new ScrollView { Content = flexLayout };
        scroller.SetDynamicResource(VisualElement.BackgroundColorProperty, "SurfaceTembus");
        Content = scroller;

        // Sampling runs only while the panel is on screen.
        Loaded += (_, _) => (BindingContext as ServiceModeLiveViewModel)?.Mulai();
        Unloaded += (_, _) => (BindingContext as ServiceModeLiveViewModel)?.HentikanDariLuar();
    }

    /// <summary>
    /// The right and bottom margins make the gaps between cards when the flex layout wraps them
    /// onto further rows.
    /// </summary>
    private static Border Flyout(string judul, View isi)
    {
        var title = new Label { Text = judul, FontSize = 12, FontAttributes = FontAttributes.Bold };
        title.SetDynamicResource(Label.TextColorProperty, "Accent");
        var border = new Border
        {
            StrokeThickness = 0,
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 10, 10),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(10) },
            Content = new VerticalStackLayout { Spacing = 6, Children = { title, isi } },
        };
        border.SetDynamicResource(VisualElement.BackgroundColorProperty, "ControlTembus");
        return border;
    }

    private static Label Caption(string teks)
    {
        var label = new Label { Text = teks, FontSize = 10, Margin = new Thickness(0, 4, 0, 0) };
        label.SetDynamicResource(Label.TextColorProperty, "TextDim");
        return label;
    }

    /// <summary>
    /// warna is a resource key, not a colour, and is set as a dynamic resource, so a theme change
    /// restyles labels that are already built.
    /// </summary>
    private static Label Value(BindingBase binding, string warna)
    {
        var label = new Label { FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };
        label.SetBinding(Label.TextProperty, binding);
        label.SetDynamicResource(Label.TextColorProperty, warna);
        return label;
    }

    private static Button SmallButton()
    {
        var button = new Button { FontSize = 11, FontAttributes = FontAttributes.Bold, HeightRequest = 28, Padding = new Thickness(8, 0), CornerRadius = 4, HorizontalOptions = LayoutOptions.Start };
        button.SetDynamicResource(VisualElement.BackgroundColorProperty, "Control");
        button.SetDynamicResource(Button.TextColorProperty, "TextSecondary");
        return button;
    }
}
