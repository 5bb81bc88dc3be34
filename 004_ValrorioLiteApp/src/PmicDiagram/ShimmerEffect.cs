/*
 * Wraps a MAUI view in a Grid and lays a rounded, borderless Border over it, whose top-to-bottom
 * gradient lightens the upper half and darkens the lower half. Wrap passes intensity 1 to
 * CreateShimmer, which scales each stop's alpha by the intensity, and the colour helpers then
 * limit every alpha to 0..1.
 */
using Microsoft.Maui.Controls;

namespace PmicDiagram
{
    /// <summary>特殊卡片效果。</summary>
    internal static class ShimmerEffect
    {
        private const double LENS_WIDTH = 0.13;
        private const double CAUSTIC_BAND = 0.1;
        /// <summary>
        /// 在控件外侧套装饰层。
        /// </summary>
        public static View Wrap(View view, double cornerRadius)
        {
            return CreateShimmer(view, cornerRadius, 1);
        }
        /// <summary>
        /// 在指定的控件容器中套一层装饰。
        /// </summary>
        public static View CreateShimmer(View view, double cornerRadius,double intensity)
        {
            // Limits the intensity to 0..4, so at the top stop the white alpha is at most 0.13 × 4
            // = 0.52.
            double clamped = intensity <= 0 ? 0.0 : intensity > 4.0 ? 4.0 : intensity;
            Microsoft.Maui.Controls.LinearGradientBrush gradient = new Microsoft.Maui.Controls.LinearGradientBrush();
            gradient.StartPoint = new Microsoft.Maui.Graphics.Point(0.0, 0.0);
            gradient.EndPoint = new Microsoft.Maui.Graphics.Point(0.0, 1.0);
            // At intensity 1 the stops run from white 0.13 at the top, to white 0.052 at 0.48, to
            // clear at 0.52, to black 0.1 at the bottom.
            gradient.GradientStops.Add(new Microsoft.Maui.Controls.GradientStop(WhiteWithAlpha(0.13 * clamped), 0f));
            gradient.GradientStops.Add(new Microsoft.Maui.Controls.GradientStop(WhiteWithAlpha(0.13 * clamped * 0.4), 0.48f));
            gradient.GradientStops.Add(new Microsoft.Maui.Controls.GradientStop(WhiteWithAlpha(0.0), 0.52f));
            gradient.GradientStops.Add(new Microsoft.Maui.Controls.GradientStop(BlackWithAlpha(0.1 * clamped), 1f));
            Microsoft.Maui.Controls.Border overlay = new Microsoft.Maui.Controls.Border();
            overlay.Background = gradient;
            overlay.StrokeThickness = 0d;
            // Lets taps and clicks pass through the overlay to the wrapped view.
            overlay.InputTransparent = true;
            overlay.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = cornerRadius };
            Microsoft.Maui.Controls.Grid container = new Microsoft.Maui.Controls.Grid();
            // Both children share the Grid's one cell, and the one added later draws on top, so
            // the overlay covers the view.
            container.Add(view);
            container.Add(overlay);
            return container;
        }
        /// <summary>边缘叠发光。</summary>
        private static Microsoft.Maui.Graphics.Color WhiteWithAlpha(double alpha)
        {
            return new Microsoft.Maui.Graphics.Color(1f, 1f, 1f, ClampAlpha(alpha));
        }
        /// <summary>底部压暗。</summary>
        private static Microsoft.Maui.Graphics.Color BlackWithAlpha(double alpha)
        {
            return new Microsoft.Maui.Graphics.Color(0f, 0f, 0f, ClampAlpha(alpha));
        }
        private static float ClampAlpha(double alpha)
        {
            // Negative alphas become 0, and alphas of 1 or more become 1.
            if (alpha <= 0) return 0f;
            return alpha >= 1.0 ? 1f : (float)alpha;
        }

    }
}
