using System.Globalization;
using Microsoft.Maui.Graphics;

namespace Valrorio.Lite.App.Controls;

/// <summary>
/// Panel meter drawn with Microsoft.Maui.Graphics: rounded bezel and gradient dial, a scale arc
/// above the pivot, a needle, a digital readout with its unit, and the caption or scale range.
/// The source value is divided by <see cref="UnitScale"/> for the readout and the scale labels.
/// </summary>
public sealed class PanelMeterView : GraphicsView
{
    public static readonly BindableProperty ValueProperty = BindableProperty.Create(
        nameof(Value), typeof(double), typeof(PanelMeterView), 0d, BindingMode.TwoWay,
        propertyChanged: Redraw);

    public static readonly BindableProperty MinimumProperty = BindableProperty.Create(
        nameof(Minimum), typeof(double), typeof(PanelMeterView), 0d, BindingMode.TwoWay,
        propertyChanged: Redraw);

    public static readonly BindableProperty MaximumProperty = BindableProperty.Create(
        nameof(Maximum), typeof(double), typeof(PanelMeterView), 1d, BindingMode.TwoWay,
        propertyChanged: Redraw);

    public static readonly BindableProperty CaptionProperty = BindableProperty.Create(
        nameof(Caption), typeof(string), typeof(PanelMeterView), string.Empty, BindingMode.TwoWay,
        propertyChanged: Redraw);

    public static readonly BindableProperty UnitProperty = BindableProperty.Create(
        nameof(Unit), typeof(string), typeof(PanelMeterView), string.Empty, BindingMode.TwoWay,
        propertyChanged: Redraw);

    /// <summary>Decimals used for the numeric readout once the value is unit-scaled.</summary>
    public static readonly BindableProperty DecimalsProperty = BindableProperty.Create(
        nameof(Decimals), typeof(int), typeof(PanelMeterView), 3, BindingMode.TwoWay,
        propertyChanged: Redraw);

    /// <summary>Whether the numeric scale labels along the arc are visible.</summary>
    public static readonly BindableProperty ShowTickLabelsProperty = BindableProperty.Create(
        nameof(ShowTickLabels), typeof(bool), typeof(PanelMeterView), true, BindingMode.TwoWay,
        propertyChanged: Redraw);

    /// <summary>How many numeric scale labels are spaced evenly across the arc (at least 1).</summary>
    public static readonly BindableProperty TickDivisionsProperty = BindableProperty.Create(
        nameof(TickDivisions), typeof(int), typeof(PanelMeterView), 4, BindingMode.TwoWay,
        propertyChanged: Redraw);

    public static readonly BindableProperty GlossyProperty = BindableProperty.Create(
        nameof(Glossy), typeof(bool), typeof(PanelMeterView), false, BindingMode.TwoWay,
        propertyChanged: Redraw);

    /// <summary>
    /// Divisor applied to the source value AND the scale labels before display
    /// (e.g. 1000 to show millivolts as volts). Defaults to 1 (no scaling).
    /// </summary>
    public static readonly BindableProperty UnitScaleProperty = BindableProperty.Create(
        nameof(UnitScale), typeof(double), typeof(PanelMeterView), 1d, BindingMode.TwoWay,
        propertyChanged: Redraw);

    /// <summary>Needle and pivot color.</summary>
    public static readonly BindableProperty AccentProperty = BindableProperty.Create(
        nameof(Accent), typeof(Color), typeof(PanelMeterView), Theme.Current.Accent, BindingMode.TwoWay,
        propertyChanged: Redraw);

    private static void Redraw(BindableObject bindable, object oldValue, object newValue)
    {
        var v = (PanelMeterView)bindable;
        // Every property change copies all values into the drawable, so each Draw works from one
        // consistent set.
        v._drawable.CurrentValue = v.Value;
        v._drawable.Minimum = v.Minimum;
        v._drawable.Maximum = v.Maximum;
        v._drawable.Caption = v.Caption;
        v._drawable.Unit = v.Unit;
        v._drawable.DecimalPlaces = v.Decimals;
        v._drawable.UnitScale = v.UnitScale;
        v._drawable.Accent = v.Accent;
        v._drawable.ShowTickLabels = v.ShowTickLabels;
        v._drawable.TickDivisions = v.TickDivisions;
        v._drawable.Glossy = v.Glossy;
        v.Invalidate();
    }

    /// <summary>
    /// Redraw runs only when a property changes. The drawable's own field defaults therefore have
    /// to match the bindable-property defaults until the first change.
    /// </summary>
    private readonly GaugeDrawable _drawable = new();

    public PanelMeterView()
    {
        Drawable = _drawable;
        // This is a default height only; layouts or callers can override it.
        HeightRequest = 132;
    }

    /// <summary>Current meter value; data-bind this (One-Way / TwoWay).</summary>
    public double Value { get => (double)GetValue(ValueProperty)!; set => SetValue(ValueProperty, value); }

    /// <summary>Lower end of the scale in source units.</summary>
    public double Minimum { get => (double)GetValue(MinimumProperty)!; set => SetValue(MinimumProperty, value); }

    /// <summary>Upper end of the scale in source units.</summary>
    public double Maximum { get => (double)GetValue(MaximumProperty)!; set => SetValue(MaximumProperty, value); }

    /// <summary>Caption text; when empty, the scale range is shown in its place.</summary>
    public string Caption { get => (string)GetValue(CaptionProperty)!; set => SetValue(CaptionProperty, value); }

    /// <summary>Unit shown next to the readout (e.g. "%", "kn").</summary>
    public string Unit { get => (string)GetValue(UnitProperty)!; set => SetValue(UnitProperty, value); }

    /// <summary>Decimals used for the numeric readout once the value is unit-scaled.</summary>
    public int Decimals { get => (int)GetValue(DecimalsProperty)!; set => SetValue(DecimalsProperty, value); }

    /// <summary>Whether the numeric scale labels along the arc are visible.</summary>
    public bool ShowTickLabels { get => (bool)GetValue(ShowTickLabelsProperty)!; set => SetValue(ShowTickLabelsProperty, value); }

    /// <summary>How many numeric scale labels are spaced evenly across the arc (at least 1).</summary>
    public int TickDivisions { get => (int)GetValue(TickDivisionsProperty)!; set => SetValue(TickDivisionsProperty, value); }

    /// <summary>Display-only divisor (e.g. 1000 to show millivolts as volts).</summary>
    public double UnitScale { get => (double)GetValue(UnitScaleProperty)!; set => SetValue(UnitScaleProperty, value); }

    /// <summary>Needle and pivot color.</summary>
    public Color Accent { get => (Color)GetValue(AccentProperty)!; set => SetValue(AccentProperty, value); }

    /// <summary>Whether a glossy highlight is drawn over the upper part of the dial.</summary>
    public bool Glossy { get => (bool)GetValue(GlossyProperty)!; set => SetValue(GlossyProperty, value); }

    /// <summary>Draws the meter from the values copied in by the view, at any size.</summary>
    private sealed class GaugeDrawable : IDrawable
    {
        private const float ArcSweepDegrees = 128f;   // total gauge arc: -64° .. +64° around straight up
        private const float PivotHeightFactor = 0.735f; // pivot y-center as a fraction of height
        private const float PivotMaxRadiusFactor = 0.638f; // largest label arc radius (fraction of h)
        private const float OuterTickFactor = 0.093f;  // tick arc inset from the label arc (fraction of h)
        private const float TickMajorFactor = 0.072f;  // major tick length (fraction of h)
        private const float TickMinorFactor = 0.040f;  // minor tick length (fraction of h)
        private const float ShellBottomFactor = 0.925f; // text baseline area as a fraction of height
        private const float LabelFontFactor = 0.079f;  // scale label font size (fraction of h)
        private const float MaxLabelChars = 4.5f;      // label width budget in characters
        private const float CharWidthFactor = 0.6f;    // estimated glyph width as a fraction of font size
        private const int MinorPerMajor = 5;

        public double CurrentValue;
        public double Minimum;
        /// <summary>
        /// This mirrors the MaximumProperty default so the first draw before any binding shows a
        /// 0..1 range.
        /// </summary>
        public double Maximum = 1d;
        public string Caption = string.Empty;
        public string Unit = string.Empty;
        public int DecimalPlaces = 3;
        public double UnitScale = 1d;
        public Color Accent = Theme.Current.Accent;
        public bool ShowTickLabels = true;
        public int TickDivisions = 4;
        public bool Glossy;

        // Dial palette from the current theme.
        private static Color FaceTop => Theme.Current.GaugeFaceHigh;
        private static Color FaceBottom => Theme.Current.GaugeFaceLow;
        private static Color Ink => Theme.Current.TextPrimary;
        private static Color InkQuiet => Theme.Current.TextMuted;
        private static Color TickInk => Theme.Current.GaugeTick;

        public void Draw(ICanvas canvas, RectF rect)
        {
            float width = rect.Width;
            float height = rect.Height;
            // Very small rects are skipped; the layout factors would give near-zero or negative
            // sizes there.
            if (width <= 4 || height <= 4)
                return;

            // This state save bounds the clip set below, so the later text is not clipped to the
            // inner face.
            canvas.SaveState();

            DrawPanelFace(canvas, rect);

            float centerX = rect.X + width * 0.5f;
            float pivotY = rect.Y + height * PivotHeightFactor;

            // Scale, ticks and needle are clipped to the inner face; the dial text is
            // drawn afterwards without the clip.
            float radius = ArcRadius(rect, out float labelFontSize);
            float outerRadius = radius - height * OuterTickFactor;
            RectF innerFaceRect = InnerFace(rect);
            canvas.ClipRectangle(innerFaceRect);

            DrawArcAndTicks(canvas, rect, centerX, pivotY, outerRadius, radius, labelFontSize);
            DrawNeedleAndPivotBall(canvas, centerX, pivotY, outerRadius);

            // Restoring here removes the inner-face clip before the dial text is drawn.
            canvas.RestoreState();

            canvas.SaveState();
            DrawDialText(canvas, rect);
            canvas.RestoreState();
        }

        // Inner faceplate (recessed dial well) — inset just under the outer bezel.
        private static RectF InnerFace(RectF f)
        {
            // The inset scales with height so the bezel keeps its proportions at any size.
            float inset = f.Height * 0.052884616f;
            return new RectF(f.X + inset, f.Y + inset, f.Width - inset * 2, f.Height - inset * 2);
        }

        /// <summary>Rounded bezel and gradient-filled inner face.</summary>
        private void DrawPanelFace(ICanvas canvas, RectF f)
        {
            float bezelRadius = f.Height * 0.067307696f;
            canvas.FillColor = Theme.Current.PageBg;
            canvas.FillRoundedRectangle(f, bezelRadius);
            canvas.StrokeColor = Theme.Current.SurfaceStroke;
            canvas.StrokeSize = 1f;
            canvas.DrawRoundedRectangle(f, bezelRadius);

            // Inner face: vertical gradient from the high to the low face color.
            RectF inner = InnerFace(f);
            float shellRadius = f.Height * 0.03846154f;
            // Gradient points are relative to the inner rect, so (0,0) to (0,1) runs from its top
            // to its bottom edge.
            canvas.SetFillPaint(new LinearGradientPaint
            {
                StartColor = FaceTop,
                EndColor = FaceBottom,
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            }, inner);
            canvas.FillRoundedRectangle(inner, shellRadius);

            canvas.StrokeColor = Theme.Current.SurfaceStroke;
            canvas.StrokeSize = 1f;
            canvas.DrawRoundedRectangle(inner, shellRadius);

            if (!Glossy)
                return;

            // Optional glossy highlight on the upper part of the face.
            var glossRect = new RectF(inner.X, inner.Y, inner.Width, inner.Height * 0.34f);
            // The highlight fades from faint white to fully transparent over the top third of the
            // face.
            canvas.SetFillPaint(new LinearGradientPaint
            {
                StartColor = Color.FromRgba(255, 255, 255, 22),
                EndColor = Color.FromRgba(255, 255, 255, 0),
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            }, glossRect);
            canvas.FillRoundedRectangle(glossRect, shellRadius);
        }

        /// <summary>Point at <paramref name="radius"/> from the pivot; 0° points straight up, positive angles clockwise.</summary>
        private static void PointAt(float centerX, float centerY, float radius, float degrees, out float x, out float y)
        {
            // Subtracting 90° turns "0° = straight up" into the canvas convention where 0 rad
            // points along +x. Because canvas y grows downwards, positive angles then run
            // clockwise, e.g. +64° lands up and to the right of the pivot.
            double radians = (degrees - 90d) * Math.PI / 180d;
            x = centerX + (float)(radius * Math.Cos(radians));
            y = centerY + (float)(radius * Math.Sin(radians));
        }

        /// <summary>
        /// Radius of the label arc, limited so the end labels fit beside the dial; also returns
        /// the label font size, shrunk when the longer end label would exceed its width budget.
        /// </summary>
        private float ArcRadius(RectF f, out float labelFontSize)
        {
            float height = f.Height;
            labelFontSize = height * LabelFontFactor;
            float maxLabelWidth = MaxLabelChars * labelFontSize * CharWidthFactor;
            float sideMargin = height * 0.06f;
            // This is half of ArcSweepDegrees (64°) in radians. If the sweep constant changes,
            // this value must change with it.
            double halfSweepSin = Math.Sin(1.117010721276371); // sin(64°)
            // This is the largest radius for which the end label, placed at ±64°, still fits
            // between the centre line and the side margin. Example: width 300, height 132 gives a
            // label budget of about 28 px, a margin of about 7.9 px, and (150 − 7.9 − 28 − 2) /
            // 0.899 ≈ 124.7. The height-based 84.2 is smaller, so it wins.
            float fitRadius = (float)((f.Width * 0.5f - sideMargin - maxLabelWidth - 2f) / halfSweepSin);
            float radius = height * PivotMaxRadiusFactor;
            if (fitRadius < radius)
                radius = fitRadius;
            // The radius has a floor of 0.2·h so very narrow views still get a visible arc. The
            // end labels may then overflow the sides.
            if (radius < height * 0.2f)
                radius = height * 0.2f;

            // The width is estimated from character count, and only the font shrinks, never the
            // radius. Example: the label "100000" has 6 chars against a budget of 4.5, so the font
            // is scaled by 4.5/6 = 0.75.
            float labelWidth = Math.Max(LabelText(ToDisplay(Minimum)).Length, LabelText(ToDisplay(Maximum)).Length)
                               * labelFontSize * CharWidthFactor;
            if (labelWidth > maxLabelWidth && labelWidth > 0f)
                labelFontSize = labelFontSize * maxLabelWidth / labelWidth;

            return radius;
        }

        private static string LabelText(double value)
        {
            return FormatValue(value);
        }

        /// <summary>
        /// Scale arc, minor ticks with a longer, darker major tick every fifth, and evenly
        /// spaced numeric labels just outside the arc.
        /// </summary>
        private void DrawArcAndTicks(ICanvas canvas, RectF f, float centerX, float centerY,
            float tickRadius, float labelRadius, float labelFontSize)
        {
            // A division count below 1 is treated as 1. This keeps the divisions by minorCount and
            // divisions away from zero.
            int divisions = TickDivisions < 1 ? 1 : TickDivisions;
            int minorCount = divisions * MinorPerMajor;

            float majorLength = f.Height * TickMajorFactor;   // major tick length (px, across arc)
            float minorLength = f.Height * TickMinorFactor;   // minor tick length

            // Scale arc as a polyline through the minor tick positions.
            float arcX = 0f, arcY = 0f;
            canvas.StrokeColor = TickInk;
            canvas.StrokeSize = 1.3f;
            canvas.Alpha = 0.85f;
            for (int i = 0; i <= minorCount; i++)
            {
                // Minor ticks are spread evenly over the sweep. With 4 divisions there are 20
                // minors, one every 6.4° from −64° to +64°.
                float livePhase = -ArcSweepDegrees * 0.5f + ArcSweepDegrees * i / minorCount;
                PointAt(centerX, centerY, tickRadius, livePhase, out float px, out float py);
                if (i > 0)
                    canvas.DrawLine(arcX, arcY, px, py);
                arcX = px;
                arcY = py;
            }
            canvas.Alpha = 1f;

            // Ticks pointing inwards from the arc; majors darker and longer than minors.
            for (int i = 0; i <= minorCount; i++)
            {
                // Since minorCount is divisions × MinorPerMajor, every major tick falls exactly on
                // a label position.
                bool isMajor = i % MinorPerMajor == 0;
                float livePhase = -ArcSweepDegrees * 0.5f + ArcSweepDegrees * i / minorCount;
                float tickLength = isMajor ? majorLength : minorLength;

                PointAt(centerX, centerY, tickRadius, livePhase, out float innerPointX, out float innerPointY);
                // A reduced radius moves the second point towards the pivot, so ticks grow inward
                // from the arc.
                PointAt(centerX, centerY, tickRadius - tickLength, livePhase, out float outerPointX, out float outerPointY);

                canvas.StrokeColor = TickInk;
                canvas.StrokeSize = isMajor ? 1.5f : 0.8f;
                canvas.Alpha = isMajor ? 1f : 0.7f;
                canvas.DrawLine(innerPointX, innerPointY, outerPointX, outerPointY);
            }
            canvas.Alpha = 1f;

            if (!ShowTickLabels)
                return;

            // With a zero span every label shows the minimum.
            bool spanIsZero = Math.Abs(Maximum - Minimum) < 1e-9;
            // Multiplying by 0 collapses every label to Minimum when the range is empty.
            float labelSpan = spanIsZero ? 0f : 1f;

            canvas.FontSize = labelFontSize;
            canvas.FontColor = Ink;
            for (int i = 0; i <= divisions; i++)
            {
                float phase = -ArcSweepDegrees * 0.5f + ArcSweepDegrees * i / divisions;
                double slotFraction = divisions == 0 ? 0d : (double)i / divisions;
                double sourceValue = Minimum + (Maximum - Minimum) * slotFraction * labelSpan;
                double displayValue = ToDisplay(sourceValue);

                PointAt(centerX, centerY, labelRadius, phase, out float labelX, out float labelY);

                HorizontalAlignment align = HorizontalAlignment.Center;
                float nudge = 0f;
                // The end labels are anchored outward, right-aligned at the left end and
                // left-aligned at the right end, so they grow away from the arc instead of over
                // it.
                if (i == 0) { align = HorizontalAlignment.Right; nudge = -2f; }
                else if (i == divisions) { align = HorizontalAlignment.Left; nudge = 2f; }

                // Half the view width gives each label slot room for long text. The alignment, not
                // the slot width, decides where the text sits.
                float slotWidth = f.Width * 0.5f;
                float slotHeight = labelFontSize * 1.6f;
                float slotX = align == HorizontalAlignment.Right ? labelX + nudge - slotWidth
                            : align == HorizontalAlignment.Left ? labelX + nudge
                            : labelX - slotWidth * 0.5f;
                float slotY = labelY - slotHeight * 0.5f;
                canvas.DrawString(FormatValue(displayValue), slotX, slotY,
                                  slotWidth, slotHeight, align, VerticalAlignment.Center);
            }
        }

        /// <summary>
        /// Needle from just behind the pivot to the tick arc, then the pivot ball drawn
        /// on top so its center stays on the shaft line.
        /// </summary>
        private void DrawNeedleAndPivotBall(ICanvas canvas, float centerX, float centerY, float outerRadius)
        {
            float livePhase = -ArcSweepDegrees * 0.5f + ArcSweepDegrees * NormalizedValue();

            // Tip reaches the tick arc; base overlaps the ball slightly.
            PointAt(centerX, centerY, outerRadius - 1.5f, livePhase, out float tipX, out float tipY);
            // A negative radius places the base on the opposite side of the pivot, so the shaft
            // passes through the pivot centre.
            PointAt(centerX, centerY, -outerRadius * 0.14f, livePhase, out float baseX, out float baseY);
            canvas.StrokeColor = Accent;
            // The stroke width scales with the arc but never drops below 1.4 px, keeping the
            // needle visible on small views.
            canvas.StrokeSize = Math.Max(1.4f, outerRadius * 0.036f);
            canvas.StrokeLineCap = LineCap.Round;
            canvas.DrawLine(baseX, baseY, tipX, tipY);

            // Pivot ball drawn after the needle so it covers the needle base.
            float pivotRadius = Math.Max(3f, outerRadius * 0.092f);
            // The pivot is filled with the page background so it hides the needle base beneath it.
            canvas.FillColor = Theme.Current.PageBg;
            canvas.FillCircle(centerX, centerY, pivotRadius);
            canvas.StrokeColor = Accent;
            canvas.StrokeSize = 1f;
            canvas.DrawCircle(centerX, centerY, pivotRadius);
        }

        /// <summary>
        /// Small scale glyph at the lower left, the digital readout centered with its unit
        /// beside it, and the caption (or the scale range) right-aligned above the bottom.
        /// </summary>
        private void DrawDialText(ICanvas canvas, RectF f)
        {
            float height = f.Height;
            float bottomY = f.Y + height * ShellBottomFactor;

            float captionSize = height * 0.17f;
            float readoutSize = height * 0.092f;
            float footerFontSize = height * 0.055f;
            float margin = height * 0.091f;

            float centerX = f.X + f.Width * 0.5f;
            float marginX = f.X + margin;
            var smallTickLength = height * 0.088f;
            // The glyph is placed relative to the same baseline as the readout and the caption.
            float captionY = bottomY - height * 0.055f;

            // Scale glyph: a bar over three short dashes.
            canvas.StrokeColor = InkQuiet;
            canvas.StrokeSize = 1.2f;
            // The cap is set explicitly here because this state save does not carry the round cap
            // used for the needle.
            canvas.StrokeLineCap = LineCap.Butt;
            canvas.DrawLine(marginX, captionY, marginX + smallTickLength, captionY);
            float tickMidY = captionY + height * 0.031f;
            float smallTickGap = smallTickLength / 5f;
            canvas.DrawLine(marginX, tickMidY, marginX + smallTickGap * 1.4f, tickMidY);
            canvas.DrawLine(marginX + smallTickGap * 2f, tickMidY, marginX + smallTickGap * 3.4f, tickMidY);
            canvas.DrawLine(marginX + smallTickGap * 4f, tickMidY, marginX + smallTickLength, tickMidY);

            string valueText = Readout();
            string unitText = Unit ?? string.Empty;
            // The value and the unit are measured at their own font sizes because they are drawn
            // at different sizes.
            float valueWidth = MeasureText(valueText, captionSize);
            float unitWidth = MeasureText(unitText, readoutSize);
            float unitGap = readoutSize * 0.34f;
            // This centres the combined block [value][gap][unit] on centerX. The value is
            // right-aligned to end at splitX, and the unit starts at splitX + unitGap. Example: a
            // value width of 60, gap 4 and unit 16 give splitX = centerX + 20.
            float splitX = centerX + (valueWidth - unitGap - unitWidth) * 0.5f;

            canvas.FontSize = captionSize;
            canvas.FontColor = Ink;
            float dialTextLeftWidth = f.Width * 0.7f;
            canvas.DrawString(valueText,
                splitX - dialTextLeftWidth, bottomY - captionSize,
                dialTextLeftWidth, captionSize * 1.25f,
                HorizontalAlignment.Right, VerticalAlignment.Center);
            canvas.FontSize = readoutSize;
            canvas.FontColor = InkQuiet;
            canvas.DrawString(unitText,
                splitX + unitGap, bottomY - captionSize,
                f.Width * 0.3f, captionSize * 1.25f,
                HorizontalAlignment.Left, VerticalAlignment.Bottom);

            // Caption, or "min-max" when no caption is set.
            string footerText = string.IsNullOrEmpty(Caption)
                ? $"{FormatValue(ToDisplay(Minimum))}-{FormatValue(ToDisplay(Maximum))}"
                : Caption;
            canvas.FontSize = footerFontSize;
            canvas.FontColor = InkQuiet;
            canvas.DrawString(footerText,
                f.X, bottomY - footerFontSize * 1.6f, f.Width - margin, footerFontSize * 1.8f,
                HorizontalAlignment.Right, VerticalAlignment.Center);
        }

        /// <summary>Normalized value in the range [0,1] (needle 0–100% sweep).</summary>
        private float NormalizedValue()
        {
            double span = Maximum - Minimum;
            // A NaN or infinite value, or an empty range, parks the needle at the minimum end.
            if (double.IsNaN(CurrentValue) || double.IsInfinity(CurrentValue) || Math.Abs(span) < 1e-12)
                return 0f;

            double fraction = (CurrentValue - Minimum) / span;
            // Out-of-range values pin the needle to the nearest arc end, so it never swings past
            // the scale.
            if (fraction < 0d)
                return 0f;
            if (fraction > 1d)
                return 1f;

            return (float)fraction;
        }

        // Glyph widths are below the em-square, so estimate each character as a fraction
        // of the font size, narrower for dot/comma.
        private static float MeasureText(string text, float fontSize)
        {
            if (string.IsNullOrEmpty(text))
                return 0f;

            float width = 0f;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A dot or comma counts as half a glyph width. Example: "12.5" at size 10 is 6 + 6
                // + 3 + 6 = 21.
                width += (c == '.' || c == ',') ? fontSize * 0.3f : fontSize * CharWidthFactor;
            }

            return width;
        }

        /// <summary>Divide by the display unit scale; a zero or non-finite scale leaves the value unchanged.</summary>
        private double ToDisplay(double source)
        {
            double scale = UnitScale;
            // A zero, NaN or infinite scale leaves the value unscaled instead of producing
            // infinities or NaN.
            return double.IsNaN(scale) || double.IsInfinity(scale) || Math.Abs(scale) < 1e-12 ? source : source / scale;
        }

        /// <summary>Digital readout: <c>{unit-scaled value}</c> (unit stays a separate column).</summary>
        private string Readout()
        {
            // A non-finite value shows "-" rather than "NaN" or "∞".
            if (double.IsNaN(CurrentValue) || double.IsInfinity(CurrentValue))
                return "-";

            // Decimals are clamped to 0..6. Example: −2 shows as "F0" and 9 shows as "F6".
            int decimals = DecimalPlaces < 0 ? 0 : (DecimalPlaces > 6 ? 6 : DecimalPlaces);
            double display = ToDisplay(CurrentValue);
            // Invariant culture always uses a dot as the decimal separator, whatever the device
            // locale.
            return display.ToString("F" + decimals.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        // Compact numeric tick label using the unit-scaled value (e.g. 100, 74, 0.5, 100000).
        private static string FormatValue(double value)
        {
            double abs = Math.Abs(value);
            // At 100 or more, fractions are dropped and the value rounded, e.g. 1234.56 gives
            // "1235". Below that, one optional decimal is kept, e.g. 0.54 gives "0.5" and 74.0
            // gives "74".
            if (abs >= 100)
                return value.ToString("F0", CultureInfo.InvariantCulture);
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
