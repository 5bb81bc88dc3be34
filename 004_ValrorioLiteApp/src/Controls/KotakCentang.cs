/*
 * Draws a compact checkbox: a 16-unit rounded border holding a check-mark label, beside a
 * single-line truncating text label, in a two-column grid. Each bindable property has a static
 * change callback that either copies the value into an inner label or calls PerbaruiTampilan,
 * which recolours the box from IsChecked and WarnaKotak. Tapping the grid flips IsChecked, whose
 * callback refreshes the box and raises Changed; its two-way default binding also pushes the new
 * state back to a bound source. Colours left unset come from dynamic resources, so the control
 * follows the current theme.
 */
namespace Valrorio.Lite.App.Controls
{
    public sealed class KotakCentang : ContentView
    {
        /// <summary>
        /// Two-way by default, so a tap that flips the value updates the bound source without the
        /// binding having to specify a mode.
        /// </summary>
        public static readonly BindableProperty IsCheckedProperty =
            BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(KotakCentang), false, BindingMode.TwoWay, propertyChanged: OnStatusChanged);

        public static readonly BindableProperty TeksProperty =
            BindableProperty.Create(
                nameof(Teks),
                typeof(string),
                typeof(KotakCentang),
                string.Empty,
                propertyChanged: OnTeksChanged);

        /// <summary>
        /// The default of 11 matches the FontSize set in the constructor, because the change
        /// callback does not run for the initial default value.
        /// </summary>
        public static readonly BindableProperty UkuranTeksProperty =
            BindableProperty.Create(
                nameof(UkuranTeks),
                typeof(double),
                typeof(KotakCentang),
                11d,
                propertyChanged: OnUkuranTeksChanged);

        /// <summary>
        /// A null default means "use the TextSecondary theme resource"; OnWarnaTeksChanged falls
        /// back to it when the colour is cleared.
        /// </summary>
        public static readonly BindableProperty WarnaTeksProperty =
            BindableProperty.Create(
                nameof(WarnaTeks),
                typeof(Color),
                typeof(KotakCentang),
                default(Color),
                propertyChanged: OnWarnaTeksChanged);

        /// <summary>
        /// Left null, the box takes its fill and stroke from theme resources in PerbaruiTampilan; a
        /// colour here overrides them.
        /// </summary>
        public static readonly BindableProperty WarnaKotakProperty =
            BindableProperty.Create(
                nameof(WarnaKotak),
                typeof(Color),
                typeof(KotakCentang),
                default(Color),
                propertyChanged: OnVisualChanged);

        private readonly Border kotakBorder = new();
        private readonly Label tandaCentang = new();
        private readonly Label labelTeks = new();

        /// <summary>
        /// Raised after the box is redrawn, and only when IsChecked really changes, since bindable
        /// properties skip callbacks for equal values.
        /// </summary>
        public event EventHandler? Changed;

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public string Teks
        {
            get => (string)GetValue(TeksProperty);
            set => SetValue(TeksProperty, value);
        }

        public double UkuranTeks
        {
            get => (double)GetValue(UkuranTeksProperty);
            set => SetValue(UkuranTeksProperty, value);
        }

        public Color WarnaTeks
        {
            get => (Color)GetValue(WarnaTeksProperty);
            set => SetValue(WarnaTeksProperty, value);
        }

        public Color WarnaKotak
        {
            get => (Color)GetValue(WarnaKotakProperty);
            set => SetValue(WarnaKotakProperty, value);
        }

        public KotakCentang()
        {
            this.tandaCentang.Text = "✓";
            this.tandaCentang.FontSize = 12;
            this.tandaCentang.FontAttributes = FontAttributes.Bold;
            this.tandaCentang.HorizontalOptions = LayoutOptions.Center;
            this.tandaCentang.VerticalOptions = LayoutOptions.Center;
            this.tandaCentang.Margin = new Thickness(0);
            // Hidden at first; PerbaruiTampilan ties its visibility to IsChecked.
            this.tandaCentang.IsVisible = false;
            this.tandaCentang.SetDynamicResource(Label.TextColorProperty, "AccentText");

            this.kotakBorder.WidthRequest = 16;
            this.kotakBorder.HeightRequest = 16;
            this.kotakBorder.StrokeThickness = 1;
            this.kotakBorder.Padding = new Thickness(0);
            this.kotakBorder.VerticalOptions = LayoutOptions.Center;
            this.kotakBorder.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = 2
            };
            this.kotakBorder.Content = this.tandaCentang;

            this.labelTeks.VerticalTextAlignment = TextAlignment.Center;
            this.labelTeks.VerticalOptions = LayoutOptions.Center;
            this.labelTeks.LineBreakMode = LineBreakMode.TailTruncation;
            this.labelTeks.MaxLines = 1;
            this.labelTeks.FontSize = 11;
            this.labelTeks.CharacterSpacing = 1;
            this.labelTeks.Margin = new Thickness(0);
            this.labelTeks.SetDynamicResource(Label.TextColorProperty, "TextSecondary");

            var grid = new Grid
            {
                ColumnSpacing = 6,
                ColumnDefinitions =
                {
                    new ColumnDefinition
                    {
                        // The box column sizes to its 16-unit content and the star column gives
                        // the label the rest, so long text truncates instead of pushing the box.
                        Width = GridLength.Auto
                    },
                    new ColumnDefinition
                    {
                        Width = GridLength.Star
                    }
                }
            };
            grid.Add(this.kotakBorder, 0, 0);
            grid.Add(this.labelTeks, 1, 0);

            var tap = new TapGestureRecognizer();
            tap.Tapped += this.OnTapped;
            // Attached to the whole grid, so tapping the text toggles the state as well as tapping
            // the box.
            grid.GestureRecognizers.Add(tap);

            this.Content = grid;
            // Needed because no callback runs for the default false value; this applies the
            // unchecked theme colours once.
            this.PerbaruiTampilan();
        }

        private void OnTapped(object? sender, EventArgs e)
        {
            // Goes through the bindable property, so OnStatusChanged runs and any two-way binding
            // receives the value.
            this.IsChecked = !this.IsChecked;
        }

        private static void OnStatusChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if(bindable is not KotakCentang kotak)
            {
                return;
            }

            kotak.PerbaruiTampilan();
            kotak.Changed?.Invoke(kotak, EventArgs.Empty);
        }

        private static void OnTeksChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if(bindable is KotakCentang kotak)
            {
                // A non-string value becomes null here, leaving the label empty.
                kotak.labelTeks.Text = newValue as string;
            }
        }

        private static void OnUkuranTeksChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if(bindable is KotakCentang kotak)
            {
                kotak.labelTeks.FontSize = (double)newValue;
            }
        }

        private static void OnWarnaTeksChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if(bindable is not KotakCentang kotak)
            {
                return;
            }

            // Clearing the colour to null re-attaches the theme resource instead of keeping the
            // last explicit colour.
            if(newValue is not Color warna)
            {
                kotak.labelTeks.SetDynamicResource(Label.TextColorProperty, "TextSecondary");
                return;
            }

            kotak.labelTeks.TextColor = warna;
        }

        private static void OnVisualChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if(bindable is KotakCentang kotak)
            {
                kotak.PerbaruiTampilan();
            }
        }

        /// <summary>
        /// Picks fill and stroke from two inputs: IsChecked and whether WarnaKotak holds a colour.
        /// </summary>
        private void PerbaruiTampilan()
        {
            this.tandaCentang.IsVisible = this.IsChecked;

            var kotak = this.WarnaKotak;
            if(this.IsChecked)
            {
                // For example, checked with WarnaKotak red gives a red fill and red stroke;
                // checked with no colour gives AccentDeep fill and Accent stroke.
                if(kotak is Color warnaCentang)
                {
                    this.kotakBorder.BackgroundColor = warnaCentang;
                    this.kotakBorder.Stroke = warnaCentang;
                    return;
                }

                this.kotakBorder.SetDynamicResource(BackgroundColorProperty, "AccentDeep");
                this.kotakBorder.SetDynamicResource(Border.StrokeProperty, "Accent");
                return;
            }

            // Unchecked always uses the Control fill; an explicit colour only changes the outline,
            // otherwise SurfaceStroke is used.
            if(kotak is Color warna)
            {
                this.kotakBorder.SetDynamicResource(BackgroundColorProperty, "Control");
                this.kotakBorder.Stroke = warna;
                return;
            }

            this.kotakBorder.SetDynamicResource(BackgroundColorProperty, "Control");
            this.kotakBorder.SetDynamicResource(Border.StrokeProperty, "SurfaceStroke");
        }
    }
}
