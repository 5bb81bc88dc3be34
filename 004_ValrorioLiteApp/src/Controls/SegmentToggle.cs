/*
 * A captioned two-button selector that holds one boolean choice between a first and a second
 * segment. `SetOptions`, `SetIcons` or `SetOptionsWithIcons` fill the caption and segments as
 * plain text, as font glyphs with tooltips, or as text under a glyph image. Each of them finishes
 * by calling `Paint`. `Paint` recolours both buttons from the shared `_secondSelected` flag and
 * rebuilds any glyph images. Clicks go through `Set`, which raises `Changed` only when the choice
 * really changes, while `Select` updates the state without raising it.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Valrorio.Lite.App.Controls
{
    public sealed class SegmentToggle : ContentView
    {
        /// <summary>
        /// The caption sits in row 0 and spans both button columns.
        /// </summary>
        private readonly Label _caption = new() { FontSize = 9, CharacterSpacing = 1, TextColor = Theme.Current.TextDim, LineBreakMode = LineBreakMode.TailTruncation };
        private readonly Button _first = new();
        private readonly Button _second = new();
        /// <summary>
        /// False means the first segment is active; this flag is the only selection state `Paint`
        /// reads.
        /// </summary>
        private bool _secondSelected;
        /// <summary>
        /// These glyph fields stay empty unless `SetOptionsWithIcons` fills them, and an empty
        /// glyph makes `Paint` leave `ImageSource` untouched.
        /// </summary>
        private string _firstGlyph = "";
        private string _secondGlyph = "";

        public event EventHandler Changed;

        public SegmentToggle()
        {
            Style(_first);
            Style(_second);
            // Clicking the segment that is already selected does nothing, because `Set` returns
            // early.
            _first.Clicked += (_, _) => Set(false);
            _second.Clicked += (_, _) => Set(true);
            var g = new Grid();
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Two star columns split the width equally between the buttons in row 1.
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            g.ColumnSpacing = 1;
            g.RowSpacing = 1;
            g.Add(_caption, 0, 0);
            Grid.SetColumnSpan(_caption, 2);
            g.Add(_first, 0, 1);
            g.Add(_second, 1, 1);
            Content = g;
        }

        /// <summary>
        /// Sets the base look; the colours set here are overwritten by the first `Paint`, and the
        /// icon setups later change the font and height.
        /// </summary>
        private static void Style(Button b)
        {
            b.FontSize = 10;
            b.FontAttributes = FontAttributes.Bold;
            b.CharacterSpacing = 0;
            b.HeightRequest = 26;
            b.CornerRadius = 0;
            b.Padding = new Thickness(0);
            b.BackgroundColor = Theme.Current.Control;
            b.TextColor = Theme.Current.TextSecondary;
        }

        public void SetOptions(string caption, string firstText, string secondText, bool secondSelected)
        {
            _caption.Text = caption;
            _first.Text = firstText;
            _second.Text = secondText;
            _secondSelected = secondSelected;
            Paint();
        }

        /// <summary>Opsi bergaya ikon (Segoe Fluent): komponen ini memiliki FontFamily tetap, jadi
        /// dipakai pengikon untuk mengganti simbol segmennya; teks dijadikan tooltip.</summary>
        public void SetIcons(string caption, string firstGlyph, string firstTip, string secondGlyph, string secondTip, bool secondSelected)
        {
            // The segment text becomes a glyph in the FluentUI font, so the bold 10-point text
            // from `Style` is replaced with a plain 16-point size.
            _caption.Text = caption;
            _first.FontFamily = "FluentUI";
            _second.FontFamily = "FluentUI";
            _first.FontSize = 16;
            _second.FontSize = 16;
            _first.FontAttributes = FontAttributes.None;
            _second.FontAttributes = FontAttributes.None;
            _first.Text = firstGlyph;
            _second.Text = secondGlyph;
            ToolTipProperties.SetText(_first, firstTip);
            ToolTipProperties.SetText(_second, secondTip);
            _secondSelected = secondSelected;
            Paint();
        }

        public void SetOptionsWithIcons(string caption, string glifPertama, string teksPertama,
            string glifKedua, string teksKedua, bool secondSelected)
        {
            _caption.Text = caption;
            // A null glyph becomes empty, so the `Length` checks in `Paint` stay valid and no
            // image is built for that segment.
            _firstGlyph = glifPertama ?? "";
            _secondGlyph = glifKedua ?? "";
            _first.Text = teksPertama;
            _second.Text = teksKedua;
            StyleIcon(_first);
            StyleIcon(_second);
            _secondSelected = secondSelected;
            Paint();
        }

        private static void StyleIcon(Button b)
        {
            // Places the glyph image above the text with a spacing of 2, and the taller height
            // leaves room for both.
            b.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Top, 2);
            b.FontSize = 9;
            b.HeightRequest = 42;
        }

        public bool IsSecond => _secondSelected;

        /// <summary>
        /// Meant for setting the state from code: it repaints but never raises `Changed`.
        /// </summary>
        public void Select(bool secondSelected)
        {
            if (_secondSelected == secondSelected) return;
            _secondSelected = secondSelected;
            Paint();
        }

        private void Set(bool sec)
        {
            if (_secondSelected == sec) return;
            _secondSelected = sec;
            Paint();
            // `Changed` is raised after `Paint`, so handlers already see the new colours and
            // `IsSecond`.
            Changed?.Invoke(this, EventArgs.Empty);
        }

        private void Paint()
        {
            // For example, when `_secondSelected` is true the first button gets
            // `Control`/`TextDim` and the second gets `AccentDeep`/`AccentText`; when it is false
            // the two swap.
            _first.BackgroundColor = _secondSelected ? Theme.Current.Control : Theme.Current.AccentDeep;
            _first.TextColor = _secondSelected ? Theme.Current.TextDim : Theme.Current.AccentText;
            _second.BackgroundColor = _secondSelected ? Theme.Current.AccentDeep : Theme.Current.Control;
            _second.TextColor = _secondSelected ? Theme.Current.AccentText : Theme.Current.TextDim;
            // Each glyph image is built again with the button's new text colour, so the icon tint
            // follows the selection.
            if (_firstGlyph.Length > 0) _first.ImageSource = FluentGlyph(_firstGlyph, _first.TextColor);
            if (_secondGlyph.Length > 0) _second.ImageSource = FluentGlyph(_secondGlyph, _second.TextColor);
        }

        /// <summary>
        /// Builds a 15-size FluentUI glyph image in the given colour.
        /// </summary>
        private static ImageSource FluentGlyph(string glifUnicode, Color warna) => new FontImageSource
        {
            FontFamily = "FluentUI",
            Glyph = glifUnicode,
            Size = 15,
            Color = warna
        };
    }
}
