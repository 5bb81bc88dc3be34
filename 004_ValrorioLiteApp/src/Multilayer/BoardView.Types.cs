/*
 * Part of the layered board view: timer ticks, preset view changes, small drawing and bounds
 * helpers, and nested classes that hold the state for one drawing or animation job. Most nested
 * classes keep an Owner reference and read its fields, such as Board, lineScale, SoloLayer and
 * HiddenSources, only when their method runs. Draw methods take an SKCanvas, so their output can
 * be recorded into a picture or drawn directly. The animation and frame-retry classes compare a
 * stamp they captured against a counter on Owner. They return true while they want to run again,
 * and false once they finish or the stamp has gone stale.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using SkiaSharp;

namespace Valrorio.Lite.App.Multilayer;

/// <summary>
/// Lays a board out as stacked layers with hardware SkiaSharp rendering.
/// </summary>
public sealed partial class BoardView : ContentView
{
    /// <summary>
    /// Returns true while Wheeling stays set. Once it clears, lastFrameTicks is zeroed and one
    /// redraw is requested before returning false.
    /// </summary>
    private bool TickWheel()
    {
        if (Wheeling) return true;
        lastFrameTicks = 0;
        InvalidateSurface();
        return false;
    }

    /// <summary>
    /// Same pattern as TickWheel: keeps returning true while SectionMoving is set, then zeroes
    /// pressTicks, requests one redraw and returns false.
    /// </summary>
    private bool TickSectionMove()
    {
        if (SectionMoving) return true;
        pressTicks = 0;
        InvalidateSurface();
        return false;
    }

    /// <summary>
    /// SoloLayer is compared as a nullable int, so when no solo layer is set the lifted equality is
    /// false and no entry matches.
    /// </summary>
    private bool MatchesSoloLayer(KeyValuePair<int, List<Trace>> entry) => entry.Key == SoloLayer;

    private SKPicture BuildLayerPicture(int layer, ref RenderContext context)
    {
        // The colour comes from ApplyRenderMode with the layer's position in layerIndexMap. A
        // layer missing from that map uses index 0 through GetValueOrDefault. The context's alpha
        // is then applied to that colour.
        return CreateTracePicture($"2T{layer}", context.Board.TracesByLayer[layer],
            ApplyRenderMode(layer, layerIndexMap.GetValueOrDefault(layer)).WithAlpha(context.Alpha), 0.8f);
    }

    /// <summary>
    /// Fills first and then strokes the same rectangle, so the outline is drawn on top of the fill.
    /// </summary>
    private static void DrawRectWithOutline(float left, float top, float right, float bottom, SKColor color, byte alpha, bool outline, ref DrawTarget target)
    {
        SKRect rect = new(left, top, right, bottom);
        target.FillPaint.Color = color.WithAlpha(alpha);
        target.Canvas.DrawRect(rect, target.FillPaint);
        if (!outline) return;
        // The outline alpha is the fill alpha times 0.85, truncated: 200 gives 170 and 255 gives
        // 216.
        target.OutlinePaint.Color = ShadeColor(color, 1, (byte)(alpha * 0.85f));
        target.Canvas.DrawRect(rect, target.OutlinePaint);
    }

    /// <summary>
    /// Turns exploded and flipped off and animates back to the isometric view.
    /// </summary>
    private void ResetView()
    {
        Exploded = false;
        Flipped3D = false;
        SetView3D(View3D.Isometric, 1000f);
    }

    /// <summary>
    /// Every preset passes the same 1000f to SetView3D as ResetView does. Only the target View3D
    /// differs.
    /// </summary>
    private void ViewTop() => SetView3D(View3D.Top, 1000f);
    private void ViewFront() => SetView3D(View3D.Front, 1000f);
    private void ViewRight() => SetView3D(View3D.Right, 1000f);
    private void ViewBack() => SetView3D(View3D.Back, 1000f);
    private void ViewLeft() => SetView3D(View3D.Left, 1000f);
    private void ViewBottom() => SetView3D(View3D.Bottom, 1000f);
    private void ViewTrimetric() => SetView3D(View3D.Trimetric, 1000f);
    /// <summary>
    /// Only sets the flag and starts no view change itself, unlike ResetView. Collapse below clears
    /// the same flag.
    /// </summary>
    private void Explode()
    {
        Exploded = true;
    }

    private void ViewDimetric() => SetView3D(View3D.Dimetric, 1000f);
    private void ViewFrontAgain() => SetView3D(View3D.Front, 1000f);
    private void Collapse() => Exploded = false;

    /// <summary>
    /// Widens the running bounds with a point whose x is mapped through the folds.
    /// </summary>
    private void ExpandBounds(float x, float y, ref BoundsAccumulator bounds)
    {
        // Only x goes through the folds, and y is taken as is, so the bounds end up in folded-x,
        // board-y space. The caller seeds the accumulator. A seed of zeros would keep 0 inside the
        // bounds for every point.
        float mapped = MapThroughFolds(x, y);
        bounds.MinX = Math.Min(bounds.MinX, mapped);
        bounds.MaxX = Math.Max(bounds.MaxX, mapped);
        bounds.MinY = Math.Min(bounds.MinY, y);
        bounds.MaxY = Math.Max(bounds.MaxY, y);
    }

    /// <summary>
    /// With no fold in the map, x is returned unchanged.
    /// </summary>
    private static float MapXThroughFold(float x, ref FoldMap map) => map.Fold?.MapX(x) ?? x;

    /// <summary>
    /// Adds the offset, clamps to 0..1, then scales and truncates. With value 0.5 and offset 0 the
    /// result is 127. With value 0.9 and offset 0.2, the sum 1.1 clamps to 1 and gives 255.
    /// </summary>
    private static byte ToColorByte(float value, ref ChannelAdjust adjust) => (byte)(Math.Clamp(value + adjust.Offset, 0, 1) * 255);

    /// <summary>
    /// Appends a closed four-point contour without resetting the path, so repeated calls collect
    /// several quads in one path.
    /// </summary>
    private static void DrawQuad(SKPoint first, SKPoint second, SKPoint third, SKPoint fourth, ref PathHolder holder)
    {
        holder.Path.MoveTo(first);
        holder.Path.LineTo(second);
        holder.Path.LineTo(third);
        holder.Path.LineTo(fourth);
        holder.Path.Close();
    }

    /// <summary>
    /// Holds a region's outline path and its bounding rectangle. Members starts as an empty array,
    /// so enumerating it needs no null check unless it is reassigned.
    /// </summary>
    private sealed class BoardRegion
    {
        public SKPath Path;
        public SKRect Bounds;
        public bool IsFilled, IsSelected, IsLocked;
        public int[] Members = [];
    }

    /// <summary>
    /// Pairs a recorded picture with the text label it was stored under.
    /// </summary>
    private sealed class CachedPicture
    {
        public SKPicture Picture;
        public string Label = "";
    }

    /// <summary>
    /// Pieces may be null; HasNoPieces in DelegateCache treats only null as having no pieces, so an
    /// empty array still counts as having them.
    /// </summary>
    private sealed class ComponentItem
    {
        public Component Part;
        public int LayerIndex;
        public float X, Y, Width, Height, Rotation;
        public BodyOutline[] Pieces;
        public BodyOutline? SelectedPiece;
    }

    /// <summary>
    /// Immutable value type with equality over all seven fields. The init accessors let a
    /// with-expression copy an outline while changing single fields.
    /// </summary>
    private readonly struct BodyOutline(float x1, float y1, float x2, float y2, float h,
        SKColor lid, SKColor wall) : IEquatable<BodyOutline>
    {
        private readonly float x1 = x1;
        private readonly float y1 = y1;
        private readonly float x2 = x2;
        private readonly float y2 = y2;
        private readonly float height = h;
        private readonly SKColor lidColor = lid;
        private readonly SKColor wallColor = wall;

        public float X1 {
            get => x1;
            init => x1 = value;
        }

        public float Y1 {
            get => y1;
            init => y1 = value;
        }

        public float X2 {
            get => x2;
            init => x2 = value;
        }

        public float Y2 {
            get => y2;
            init => y2 = value;
        }

        public float H {
            get => height;
            init => height = value;
        }

        public SKColor Lid {
            get => lidColor;
            init => lidColor = value;
        }

        public SKColor Wall {
            get => wallColor;
            init => wallColor = value;
        }

        /// <summary>
        /// Produces text like "Piece { X1 = 1, Y1 = 2, X2 = 3, Y2 = 4, H = 5, Lid = ..., Wall = ...
        /// }". AppendFields always returns true, so the space before the closing brace is always
        /// written.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new();
            builder.Append("Piece");
            builder.Append(" { ");
            if (AppendFields(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendFields(System.Text.StringBuilder builder)
        {
            builder.Append("X1 = ");
            // float.ToString() uses the current culture, so the decimal separator can be a comma
            // on some systems.
            builder.Append(X1.ToString());
            builder.Append(", Y1 = ");
            builder.Append(Y1.ToString());
            builder.Append(", X2 = ");
            builder.Append(X2.ToString());
            builder.Append(", Y2 = ");
            builder.Append(Y2.ToString());
            builder.Append(", H = ");
            builder.Append(H.ToString());
            builder.Append(", Lid = ");
            builder.Append(Lid.ToString());
            builder.Append(", Wall = ");
            builder.Append(Wall.ToString());
            return true;
        }

        /// <summary>
        /// Both operators defer to the typed Equals, so comparing two outlines does not box them.
        /// </summary>
        public static bool operator !=(BodyOutline left, BodyOutline right) => !(left == right);

        public static bool operator ==(BodyOutline left, BodyOutline right) => left.Equals(right);

        public override int GetHashCode()
        {
            // Each step multiplies the running hash by the same constant before adding the next
            // field's hash. Field order therefore matters: swapping the X1 and Y1 values generally
            // changes the result.
            return (((((System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(x1) * -1521134295 +
               System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(y1)) * -1521134295 +
               System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(x2)) * -1521134295 +
               System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(y2)) * -1521134295 +
               System.Collections.Generic.EqualityComparer<float>.Default.GetHashCode(height)) * -1521134295 +
               System.Collections.Generic.EqualityComparer<SKColor>.Default.GetHashCode(lidColor)) * -1521134295 +
               System.Collections.Generic.EqualityComparer<SKColor>.Default.GetHashCode(wallColor);
        }

        /// <summary>
        /// Returns false for null and for any object that is not a BodyOutline.
        /// </summary>
        public override bool Equals(object obj) => obj is BodyOutline other && Equals(other);

        /// <summary>
        /// EqualityComparer&lt;float&gt;.Default uses float.Equals, under which NaN equals NaN,
        /// unlike the == operator on floats.
        /// </summary>
        public bool Equals(BodyOutline other)
        {
            return System.Collections.Generic.EqualityComparer<float>.Default.Equals(x1, other.x1) &&
               System.Collections.Generic.EqualityComparer<float>.Default.Equals(y1, other.y1) &&
               System.Collections.Generic.EqualityComparer<float>.Default.Equals(x2, other.x2) &&
               System.Collections.Generic.EqualityComparer<float>.Default.Equals(y2, other.y2) &&
               System.Collections.Generic.EqualityComparer<float>.Default.Equals(height, other.height) &&
               System.Collections.Generic.EqualityComparer<SKColor>.Default.Equals(lidColor, other.lidColor) &&
               System.Collections.Generic.EqualityComparer<SKColor>.Default.Equals(wallColor, other.wallColor);
        }

        /// <summary>
        /// Outputs come in constructor order, so an outline can be split with a seven-element
        /// positional pattern.
        /// </summary>
        public void Deconstruct(out float startX, out float startY, out float endX, out float endY, out float depth,
            out SKColor lidValue, out SKColor wallValue)
        {
            startX = X1;
            startY = Y1;
            endX = X2;
            endY = Y2;
            depth = H;
            lidValue = Lid;
            wallValue = Wall;
        }
    }

    /// <summary>
    /// The static delegate fields start as null. Each instance method on the shared Instance
    /// matches one field's signature, so a delegate bound to Instance can be stored in that field
    /// and reused.
    /// </summary>
    private sealed class DelegateCache
    {
        public static Func<Fold, int> FoldLoopSelector;
        public static Func<int, int> IdentitySelector;
        public static Func<int, int, (int, int)> PairMaker;
        public static Func<(int, int), int> PairFirstSelector;
        public static Func<(int, int), int> PairSecondSelector;
        public static Func<Pad, float> PadXSelector;
        public static Func<Pad, float> PadYSelector;
        public static Func<Pad, float> PadXFloatSelector;
        public static Func<Pad, float> PadYFloatSelector;
        public static Func<Pad, (float, float)> PadPositionSelector;
        public static Func<Trace, (float, float)> TracePositionSelector;
        public static Func<Component, bool> ComponentHasNoPadsSelector;
        public static Func<Component, (float, float)> ComponentCenterSelector;
        public static Func<(float, float), float> PointXSelector;
        public static Func<float, float> FloatIdentitySelector;
        public static Func<(float, float), float> PointYSelector;
        public static Func<float, float> FloatIdentityCopySelector;
        public static Func<(float, float), float> PointXCopySelector;
        public static Func<(float, float), float> PointYCopySelector;
        public static Func<(float, float), float> PointXTupleSelector;
        public static Func<(float, float), float> PointYTupleSelector;
        public static Func<BoardRegion, float> HitRegionAreaSelector;
        public static Func<BoardRegion, IEnumerable<int>> HitRegionMembersSelector;
        public static Func<string, string> IdentityStringSelector;
        public static Func<(int, SKPoint), float> LayerPointYSelector;
        public static Func<ComponentItem, bool> HasNoPiecesPredicate;
        public static Func<ComponentItem, IEnumerable<Pad>> ComponentPadsSelector;
        public static Func<Pad, float> PadAreaSelector;
        public static Comparison<(ComponentItem, float)> PairComparison;
        public static readonly DelegateCache Instance = new();

        internal int FoldLoop(Fold fold) => fold.Loop;

        internal int Identity(int value) => value;

        internal (int, int) MakePair(int first, int second) => (first, second);

        internal int PairFirst((int, int) pair) => pair.Item1;

        internal int PairSecond((int, int) pair) => pair.Item2;

        internal float PadX(Pad pad) => pad.X;

        internal float PadY(Pad pad) => pad.Y;

        internal float PadXValue(Pad pad) => pad.X;

        internal float PadYValue(Pad pad) => pad.Y;

        internal (float, float) PadPosition(Pad pad) => (pad.X, pad.Y);

        internal (float, float) TracePosition(Trace trace) => (trace.X1, trace.Y1);

        internal bool ComponentHasNoPads(Component component) => component.Pads.Count == 0;

        internal (float, float) ComponentCenter(Component component) => (component.CenterX, component.CenterY);

        internal float PointX((float, float) point) => point.Item1;

        internal float FloatIdentity(float value) => value;

        internal float PointY((float, float) point) => point.Item2;

        internal float FloatIdentityCopy(float value) => value;

        internal float PointXFromTuple((float, float) point) => point.Item1;

        internal float PointYFromTuple((float, float) point) => point.Item2;

        internal float PointXAlt((float, float) point) => point.Item1;

        internal float PointYAlt((float, float) point) => point.Item2;

        /// <summary>
        /// The area comes from the bounding rectangle, not the path, so a diagonal strip is counted
        /// with its full box. An empty rectangle gives 0.
        /// </summary>
        internal float HitRegionArea(BoardRegion region) => region.Bounds.Width * region.Bounds.Height;

        internal IEnumerable<int> HitRegionMembers(BoardRegion region) => region.Members;

        internal string IdentityString(string value) => value;

        /// <summary>
        /// MathF.Round rounds halves to even: a Y of 2.5 gives 2 and a Y of 3.5 gives 4.
        /// </summary>
        internal float LayerPointY((int, SKPoint) entry) => MathF.Round(entry.Item2.Y);

        internal bool HasNoPieces(ComponentItem item) => item.Pieces == null;

        internal IEnumerable<Pad> ComponentPads(ComponentItem item) => item.Part.Pads;

        internal float PadArea(Pad pad) => pad.SizeA * pad.SizeB;

        /// <summary>
        /// float.CompareTo places NaN before every number, so items whose value is NaN sort first.
        /// </summary>
        internal int CompareByValue((ComponentItem, float) left, (ComponentItem, float) right) => left.Item2.CompareTo(right.Item2);
    }

    /// <summary>
    /// string == compares ordinally and is case-sensitive. A null NetName matches only pads or vias
    /// whose Net is also null.
    /// </summary>
    private sealed class NetFilter
    {
        public string NetName;

        internal bool MatchesNet(Pad pad) => pad.Net == NetName;

        internal bool MatchesNet(Via via) => via.Net == NetName;
    }

    /// <summary>
    /// Drives a frame request. TryRequestFrame returns true when it wants to be called again and
    /// false when it is done.
    /// </summary>
    private sealed class FrameRetry
    {
        public int ExpectedGeneration;
        public BoardView Owner;
        public int RetryCount;

        internal bool TryRequestFrame()
        {
            // Stops when the captured generation is stale, when there is no GL view, or when
            // gpuActive is already set.
            if (ExpectedGeneration != Owner.watchdogGeneration || Owner.glView is null || Owner.gpuActive) return false;
            if (!Owner.IsLoaded) return false;
            // While the view is hidden or has no width, it keeps waiting without using up a retry.
            if (!Owner.IsEffectivelyVisible() || Owner.Width <= 0) return true;
            if (GpuFailed)
            {
                Owner.FallBackToCpu("GPU failed in another view");
                return false;
            }

            // RetryCount goes 0→1 and 1→2 with an invalidate each time. On the third attempt it
            // reaches 3, fails the test, and the view falls back to CPU rendering.
            if (++RetryCount < 3)
            {
                Owner.glView.InvalidateSurface();
                return true;
            }

            Owner.FallBackToCpu("no frame from the GPU");
            return false;
        }
    }

    /// <summary>
    /// Draws one colour's traces as round-capped strokes on any canvas.
    /// </summary>
    private sealed class TraceLayerRenderer
    {
        public float BaseWidth;
        public BoardView Owner;
        public float Scale;
        public bool Antialias;
        public SKColor Color;
        public List<Trace> Traces;

        internal void Draw(SKCanvas canvas)
        {
            // Example: BaseWidth 0.8, lineScale 1 and Scale 4 give a minWidth of 0.2.
            float minWidth = BaseWidth * Owner.lineScale / Scale;
            using SKPaint paint = new()
            {
                IsAntialias = Antialias,
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                Color = Color
            };
            foreach (Trace trace in Traces)
            {
                // Traces narrower than minWidth get stroke width 0, which Skia draws as a hairline
                // one pixel wide at any zoom.
                paint.StrokeWidth = trace.Width < minWidth ? 0 : trace.Width;
                canvas.DrawLine(trace.X1, trace.Y1, trace.X2, trace.Y2, paint);
            }
        }
    }

    private sealed class RegionBuildState
    {
        public List<BoardRegion> Regions;
        public List<int> LayerOrder;
        public Func<int, int> LayerSelector;

        /// <summary>
        /// Returns the first region in list order whose bounds contain the point, or null if none
        /// does, so the order of Regions decides which overlapping region wins.
        /// </summary>
        internal BoardRegion FindRegionAt(float x, float y)
        {
            foreach (BoardRegion region in Regions)
            {
                if (region.Bounds.Contains(x, y)) return region;
            }
            return null;
        }

        /// <summary>
        /// Returns -1 for a layer that is not in LayerOrder.
        /// </summary>
        internal int IndexOfLayer(int layer) => LayerOrder.IndexOf(layer);
    }

    private sealed class EdgeLoopState
    {
        public int TargetLoop;

        /// <summary>
        /// Predicate that selects folds whose Loop equals TargetLoop.
        /// </summary>
        internal bool MatchesLoop(Fold fold) => fold.Loop == TargetLoop;
    }

    private sealed class RegionOverlapFilter
    {
        public int RegionIndex;
        public RegionBuildState Index;

        /// <summary>
        /// Tests full containment of the target's bounds, not partial overlap. The target region
        /// itself always passes. RegionIndex must be a valid index into Regions.
        /// </summary>
        internal bool OverlapsTarget(BoardRegion region) => region.Bounds.Contains(Index.Regions[RegionIndex].Bounds);
    }

    private sealed class LayerMaskState
    {
        public bool IsDimmed;
        public BoardView Owner;
        public float Scale;

        internal void DrawVias(SKCanvas canvas)
        {
            // Vias are drawn at alpha 220, or 90 when dimmed. Vias that do not span the current
            // solo layer drop to alpha 30.
            SKColor color = bronzeColor.WithAlpha(IsDimmed ? (byte)90 : (byte)220);
            SKColor faded = color.WithAlpha(30);
            // The radius is kept at least minRadius: with lineScale 1 and Scale 2, a 0.4 via
            // (radius 0.2) is drawn with radius 0.6.
            float minRadius = 1.2f * Owner.lineScale / Scale;
            using SKPaint paint = new() { IsAntialias = false, Style = SKPaintStyle.Fill };
            foreach (Via via in Owner.Board.Vias)
            {
                paint.Color = Owner.SoloLayer is int solo && !via.Spans(solo) ? faded : color;
                canvas.DrawCircle(via.X, via.Y, Math.Max(via.Size / 2f, minRadius), paint);
            }
        }
    }

    private sealed class ComponentAlphaSelector
    {
        public BoardView Owner;
        public float Threshold;
        public bool IsDimmed;

        /// <summary>
        /// A component for which IsComponentVisible is true gets 30. Otherwise it gets 120 when
        /// dimmed and 255 when not.
        /// </summary>
        internal byte ComputeAlpha(Component component)
        {
            if (Owner.IsComponentVisible(component)) return 30;
            if (Owner.IsComponentVisible(component)) return 60;
            return IsDimmed ? (byte)120 : (byte)255;
        }

        /// <summary>Badan komponen (garis OUTLINE-nya, atau kotak padnya) di sisi yang tampak, dalam koordinat papan.</summary>
        internal void Draw(SKCanvas canvas)
        {
            using SKPaint fill = new() { IsAntialias = true, Style = SKPaintStyle.Fill };
            using SKPaint outline = new() { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = Owner.lineScale / Threshold };
            // Bundles the canvas and both paints so DrawRectWithOutline can take them by ref.
            var target = new DrawTarget { Canvas = canvas, FillPaint = fill, OutlinePaint = outline };
            foreach (Component component in Owner.Board.Components)
            {
                // Skipping padless components also guards the Min/Max fallback below, since LINQ
                // Min and Max throw on an empty sequence.
                if (component.Pads.Count == 0 || Owner.IsHiddenBySide(component)) continue;
                // Without a Body, the box spans the pads' half-sizes: a pad at X 10 with SizeA 2
                // stretches it over 9..11.
                var (x1, y1, x2, y2) = component.Body ?? (component.Pads.Min(p => p.X - p.SizeA / 2), component.Pads.Min(p => p.Y - p.SizeB / 2),
                    component.Pads.Max(p => p.X + p.SizeA / 2), component.Pads.Max(p => p.Y + p.SizeB / 2));
                // The computed alpha is scaled by 0.6 and truncated, so 255 becomes 153 and 30
                // becomes 18.
                DrawRectWithOutline(x1, y1, x2, y2, graphiteColor, (byte)(ComputeAlpha(component) * 0.6f), true, ref target);
            }
        }
    }

    private sealed class HiddenSourceState
    {
        public BoardView Owner;
        public float Scale;
        public bool IsDimmed;

        internal void DrawPads(SKCanvas canvas)
        {
            float minSize = 1.5f * Owner.lineScale / Scale;
            // With k = lineScale/Scale, this clamps 0.45 into 1.5k..10k. For k = 1 it gives 1.5,
            // and for k = 0.1 it gives 0.45. Math.Clamp throws when its minimum exceeds its
            // maximum, so k must not be negative.
            float fallbackSize = Math.Clamp(0.45f, minSize, 10f * Owner.lineScale / Scale);
            using SKPaint paint = new() { IsAntialias = false, Style = SKPaintStyle.Fill };
            foreach ((string source, List<Pad> pads) in Owner.Board.PadsBySource)
            {
                if (Owner.HiddenSources.Contains(source)) continue;
                foreach (Pad pad in pads)
                {
                    // A size of zero or less uses the fallback instead of minSize.
                    float width = pad.SizeA > 0 ? Math.Max(pad.SizeA, minSize) : fallbackSize;
                    float height = pad.SizeB > 0 ? Math.Max(pad.SizeB, minSize) : fallbackSize;
                    SKColor color = pad.IsGnd ? silverColor : amberColor;
                    // Pads whose owner is visible by IsComponentVisible get alpha 40. Otherwise
                    // they get 90 when dimmed and 255 when not.
                    paint.Color = color.WithAlpha(Owner.IsComponentVisible(pad.Owner) ? (byte)40 : IsDimmed ? (byte)90 : (byte)255);
                    if (pad.Shape == PadShape.Round)
                    {
                        canvas.DrawCircle(pad.X, pad.Y, Math.Max(width, height) / 2f, paint);
                    }
                    else
                    {
                        // Corner radius is a quarter of the shorter side: a 2×4 pad gets radius
                        // 0.5.
                        float radius = Math.Min(width, height) * 0.25f;
                        // An angle of 360 or -360 leaves a remainder of zero, so those pads skip
                        // the rotation.
                        bool rotated = pad.Angle % 360f != 0;
                        if (rotated)
                        {
                            // Save and Restore bracket the rotation so it does not carry over to
                            // the next pad.
                            canvas.Save();
                            canvas.RotateDegrees(pad.Angle, pad.X, pad.Y);
                        }
                        canvas.DrawRoundRect(pad.X - width / 2f, pad.Y - height / 2f, width, height, radius, radius, paint);
                        if (rotated) canvas.Restore();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Step is called repeatedly and returns true while frames remain.
    /// </summary>
    private sealed class ExplodeAnimation
    {
        public int ExpectedStamp;
        public BoardView Owner;
        public float StartGap, TargetGap;
        public System.Diagnostics.Stopwatch Stopwatch;

        internal bool Step()
        {
            // A different AnimationToken means another animation took over, so this one stops
            // without touching the gap.
            if (ExpectedStamp != Owner.AnimationToken) return false;
            // If the view is unloaded partway through, the gap jumps to its target value and the
            // timer stops.
            if (!Owner.IsLoaded)
            {
                Owner.ExplodeAnimating = false;
                Owner.LayerGap = TargetGap;
                return false;
            }

            // progress reaches 1 after 2000 elapsed milliseconds.
            float progress = Math.Min(1f, Stopwatch.ElapsedMilliseconds / 2000f);
            // Smoothstep easing 3p² − 2p³: p = 0.25 gives 0.15625, and p = 0.5 gives 0.5.
            float eased = progress * progress * (3f - 2f * progress);
            if (progress >= 1f) Owner.ExplodeAnimating = false;
            // Interpolates geometrically between the gaps rather than linearly, so each frame
            // scales the gap by the same factor; with a start gap of 40 and a target of 10,
            // halfway through the ease the gap is 40 * (0.25)^0.5 = 20. A zero start gap makes
            // the ratio infinite and a zero target gap pins the gap at zero, so both gaps must be
            // nonzero.
            Owner.LayerGap = StartGap * MathF.Pow(TargetGap / StartGap, eased);
            Owner.NeedsRedraw = true;
            return progress < 1f;
        }
    }

    /// <summary>
    /// Eases ViewYaw and ViewPitch toward their targets. DurationMs must be positive for progress
    /// to advance normally.
    /// </summary>
    private sealed class PanToAnimation
    {
        public int ExpectedStamp;
        public BoardView Owner;
        public float RestoreX, RestoreY;
        public System.Diagnostics.Stopwatch Stopwatch;
        public float DurationMs, OriginX, DeltaX, OriginY;

        internal bool AdvancePanTo()
        {
            // A changed ViewGeneration means another view change took over, so this one stops
            // without writing the angles.
            if (ExpectedStamp != Owner.ViewGeneration) return false;
            if (!Owner.IsLoaded)
            {
                Owner.ViewYaw = RestoreX;
                Owner.ViewPitch = RestoreY;
                Owner.PendingViewAngles = null;
                return false;
            }

            float progress = Math.Min(1f, Stopwatch.ElapsedMilliseconds / DurationMs);
            float eased = progress * progress * (3f - 2f * progress);
            // Yaw moves by DeltaX scaled by the eased progress. Pitch moves from OriginY to
            // RestoreY.
            Owner.ViewYaw = OriginX + DeltaX * eased;
            Owner.ViewPitch = OriginY + (RestoreY - OriginY) * eased;
            if (progress >= 1f)
            {
                // At the end yaw is set to RestoreX, whatever OriginX + DeltaX came to. Pitch
                // already equals RestoreY once eased is 1.
                Owner.ViewYaw = RestoreX;
                Owner.PendingViewAngles = null;
            }
            Owner.NeedsRedraw = true;
            Owner.InvalidateSurface();
            return progress < 1f;
        }
    }

    private sealed class TraceFoldDrawer
    {
        public BoardView Owner;
        public float LayerScale, Scale;
        public bool Antialias;
        public SKColor Color;
        public List<Trace> Traces;

        internal void DrawOutlines(SKCanvas canvas)
        {
            // The threshold shrinks as the layer scale and zoom grow: 0.7 × 1 / (2 × 2) gives
            // 0.175.
            float minWidth = 0.7f * Owner.lineScale / (LayerScale * Scale);
            using SKPaint paint = new()
            {
                IsAntialias = Antialias,
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                Color = Color
            };
            foreach (Trace trace in Traces)
            {
                paint.StrokeWidth = trace.Width < minWidth ? 0 : trace.Width;
                // Only the endpoints are mapped through the folds and y stays unchanged, so a
                // trace that crosses a fold is drawn as one straight chord between the mapped
                // ends.
                canvas.DrawLine(Owner.MapThroughFolds(trace.X1, trace.Y1), trace.Y1,
                    Owner.MapThroughFolds(trace.X2, trace.Y2), trace.Y2, paint);
            }
        }
    }

    private sealed class PadPictureJob
    {
        public BoardView Owner;
        public float LayerScale, Scale;
        public bool Antialias, TopSide;
        public byte Alpha;

        internal void DrawPadShapes(SKCanvas canvas)
        {
            float minSize = 1.6f * Owner.lineScale / (LayerScale * Scale);
            using SKPaint paint = new() { IsAntialias = Antialias, Style = SKPaintStyle.Fill };
            using SKPath path = new();
            foreach (Pad pad in Owner.Board.Pads)
            {
                // When TopSide is true, pads on bottom-side components are skipped. When it is
                // false, every other pad is skipped. Pads whose owner IsComponentVisible reports
                // true are also skipped.
                if ((pad.Owner.Side == BoardSide.Bottom) == TopSide || Owner.IsComponentVisible(pad.Owner)) continue;

                paint.Color = (pad.IsGnd ? silverColor : sandColor).WithAlpha(Alpha);
                FoldMap map = default;
                // Uses the first fold that contains the pad centre. All corners of the pad are
                // then mapped with that fold, even a corner that lies outside it.
                foreach (Fold fold in Owner.Board.Folds)
                {
                    if (fold.Contains(pad.X, pad.Y))
                    {
                        map.Fold = fold;
                        break;
                    }
                }

                float size = Math.Max(pad.SizeA, pad.SizeB);
                // Pads whose larger side is under minSize become dots of diameter minSize,
                // whatever their shape.
                if (size < minSize)
                {
                    canvas.DrawCircle(map.Fold?.MapX(pad.X) ?? pad.X, pad.Y, minSize / 2f, paint);
                }
                else if (pad.Shape == PadShape.Round)
                {
                    canvas.DrawCircle(map.Fold?.MapX(pad.X) ?? pad.X, pad.Y, size / 2f, paint);
                }
                else
                {
                    float halfA = pad.SizeA / 2f;
                    float halfB = pad.SizeB / 2f;
                    float angle = pad.Angle * MathF.PI / 180f;
                    float cos = MathF.Cos(angle);
                    float sin = MathF.Sin(angle);
                    // The shared path is reset for each pad, so it holds only the current outline.
                    path.Reset();
                    // Corners are the centre plus the half-sizes rotated by the pad angle. At
                    // angle 0 they run (X−hA, Y−hB), (X+hA, Y−hB), (X+hA, Y+hB), (X−hA, Y+hB).
                    path.MoveTo(MapXThroughFold(pad.X - halfA * cos + halfB * sin, ref map), pad.Y - halfA * sin - halfB * cos);
                    path.LineTo(MapXThroughFold(pad.X + halfA * cos + halfB * sin, ref map), pad.Y + halfA * sin - halfB * cos);
                    path.LineTo(MapXThroughFold(pad.X + halfA * cos - halfB * sin, ref map), pad.Y + halfA * sin + halfB * cos);
                    path.LineTo(MapXThroughFold(pad.X - halfA * cos - halfB * sin, ref map), pad.Y - halfA * sin + halfB * cos);
                    path.Close();
                    canvas.DrawPath(path, paint);
                }
            }
        }
    }

    /// <summary>
    /// Runs the same steps as PanToAnimation: a stamp check against ViewGeneration, restore on
    /// unload, smoothstep easing, and yaw set to RestoreX at the end.
    /// </summary>
    private sealed class AngleAnimation
    {
        public int ExpectedStamp;
        public BoardView Owner;
        public float RestoreX, RestoreY;
        public System.Diagnostics.Stopwatch Stopwatch;
        public float DurationMs, OriginX, DeltaX, OriginY;

        internal bool AdvancePanReset()
        {
            if (ExpectedStamp != Owner.ViewGeneration) return false;
            if (!Owner.IsLoaded)
            {
                Owner.ViewYaw = RestoreX;
                Owner.ViewPitch = RestoreY;
                Owner.PendingViewAngles = null;
                return false;
            }

            float progress = Math.Min(1f, Stopwatch.ElapsedMilliseconds / DurationMs);
            float eased = progress * progress * (3f - 2f * progress);
            Owner.ViewYaw = OriginX + DeltaX * eased;
            Owner.ViewPitch = OriginY + (RestoreY - OriginY) * eased;
            if (progress >= 1f)
            {
                Owner.ViewYaw = RestoreX;
                Owner.PendingViewAngles = null;
            }
            Owner.NeedsRedraw = true;
            Owner.InvalidateSurface();
            return progress < 1f;
        }
    }

    private sealed class LayerSorter
    {
        public BoardView Owner;
        public List<int> LayerOrder;

        /// <summary>
        /// The key is the layer's position in LayerOrder, negated when Flipped3D is set, so an
        /// ascending sort reverses the stack. With LayerOrder [5, 2, 7], layer 7 gives 2, or -2
        /// when flipped. An absent layer gives -1, or 1 when flipped.
        /// </summary>
        internal int FlippedLayerKey((int, SKPoint) entry) => (Owner.Flipped3D ? -1 : 1) * LayerOrder.IndexOf(entry.Item1);

        internal int FlippedLayerKeyCopy((int, SKPoint) entry) => (Owner.Flipped3D ? -1 : 1) * LayerOrder.IndexOf(entry.Item1);
    }

    private sealed partial class PadExtentCalculator
    {
        public bool SwapAxes;
        public float Clearance;
        public SKColor HighlightColor;

        /// <summary>
        /// SwapAxes selects x for both the coordinate and the extent, so the two always refer to
        /// the same axis.
        /// </summary>
        internal float AxisCoordinate(Pad pad) => SwapAxes ? pad.X : pad.Y;

        /// <summary>
        /// Extent of the rotated pad rectangle along one axis. With A = 4, B = 2 and angle 90, the
        /// y extent is about 4 and the x extent about 2. Taking absolute values keeps the result
        /// positive for any angle.
        /// </summary>
        internal float RotatedExtent(Pad pad)
        {
            float angle = pad.Angle * MathF.PI / 180f;
            float cos = MathF.Abs(MathF.Cos(angle));
            float sin = MathF.Abs(MathF.Sin(angle));
            return SwapAxes ? pad.SizeA * cos + pad.SizeB * sin : pad.SizeA * sin + pad.SizeB * cos;
        }
    }
}
