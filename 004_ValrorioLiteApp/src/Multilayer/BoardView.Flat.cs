/*
 * Draws the flat board view on a SkiaSharp canvas and drives its two-finger camera. Board-space
 * geometry such as traces, vias, component sides and pads is recorded into cached pictures under
 * string keys. Those pictures are replayed through one matrix built from quarter turns, stretch,
 * PadScale and pan. Labels, highlights, single trace segments and the grid are projected point by
 * point with ComputeScreenX/ComputeScreenY and drawn each frame. Board regions come from the edge
 * loops and are built once, then kept in hitTargets and componentTargets. Touch input switches
 * between a 3D camera (ZoomScale, OffsetX/Y, ViewYaw) and the 2D PadScale/pan camera.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using ScottPlot;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace Valrorio.Lite.App.Multilayer;

/// <summary>
/// SkiaSharpView s pan/zoom kamero in layer filtriranjem.
/// </summary>
public sealed partial class BoardView : ContentView
{
    // ===== Debounce za ne-SKCanvasView wheel handler =====

    private bool Wheeling => lastFrameTicks != 0 && Stopwatch.GetElapsedTime(lastFrameTicks).TotalMilliseconds < 200;

    /// <summary>
    /// Each call stamps lastFrameTicks, which keeps Wheeling true for 200 ms after the latest wheel
    /// event. A 60 ms dispatcher timer is started only when no burst was already running, so a
    /// burst of events shares one timer. Wheeling is read before the stamp because after it the
    /// property is always true.
    /// </summary>
    private void RestartWheelTimer()
    {
        var alreadyWheeling = Wheeling;
        lastFrameTicks = Stopwatch.GetTimestamp();
        if (!alreadyWheeling)
            Dispatcher.StartTimer(TimeSpan.FromMilliseconds(60), TickWheel);
    }

    // ===== SectionMove debounce =====

    private bool SectionMoving => pressTicks != 0 && Stopwatch.GetElapsedTime(pressTicks).TotalMilliseconds < 200;

    /// <summary>
    /// Same burst pattern as the wheel debounce, applied to pressTicks. SectionMoving stays true
    /// for 200 ms after the latest call, and TickSectionMove is scheduled only when a new burst
    /// begins.
    /// </summary>
    private void RestartSectionTimer()
    {
        var alreadyMoving = SectionMoving;
        pressTicks = Stopwatch.GetTimestamp();
        if (!alreadyMoving)
            Dispatcher.StartTimer(TimeSpan.FromMilliseconds(60), TickSectionMove);
    }

    // ===== Kamera =====

    private SKMatrix BuildRotationMatrix()
    {
        // Picks the 2x2 rotation for 0 to 3 quarter turns. Any other value, including negatives or
        // 4, falls back to the identity.
        var (m00, m01, m10, m11) = QuarterTurns switch
        {
            1 => (0f, 1f, -1f, 0f),
            2 => (-1f, 0f, 0f, -1f),
            3 => (0f, -1f, 1f, 0f),
            _ => (1f, 0f, 0f, 1f),
        };
        // SkiaSharp maps x' = ScaleX*x + SkewX*y + TransX and y' = SkewY*x + ScaleY*y + TransY.
        // With QuarterTurns 1, stretch 1, PadScale 10 and pan (0,0), board point (1,0) lands at
        // (0,-10) and (0,1) lands at (10,0). Stretch scales the screen axes after rotation, and
        // pan is in pixels.
        return new SKMatrix
        {
            ScaleX = StretchX * PadScale * m00,
            SkewX = StretchX * PadScale * m01,
            SkewY = StretchY * PadScale * m10,
            ScaleY = StretchY * PadScale * m11,
            TransX = PanX,
            TransY = PanY,
            Persp2 = 1f,
        };
    }

    /// <summary>
    /// PadScale is floored at 0.001 so a zero or negative zoom still yields a positive scale for
    /// the picture renderers and their cache strings.
    /// </summary>
    private float GetMinScale() => Math.Max(PadScale, 0.001f);

    private SKRect GetBoardBounds()
    {
        // After the first call the bounds come from flatBoardBounds, and the board geometry is not
        // read again here.
        if (flatBoardBounds is { } cached)
            return cached;

        // Bounds cover trace endpoints and the centre points of pads and vias only, not their
        // sizes, so a 5-unit margin is added on every side.
        var board = Board;
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        foreach (var trace in board.Traces)
        {
            minX = Math.Min(minX, Math.Min(trace.X1, trace.X2));
            maxX = Math.Max(maxX, Math.Max(trace.X1, trace.X2));
            minY = Math.Min(minY, Math.Min(trace.Y1, trace.Y2));
            maxY = Math.Max(maxY, Math.Max(trace.Y1, trace.Y2));
        }
        foreach (var pad in board.Pads)
        {
            minX = Math.Min(minX, pad.X);
            maxX = Math.Max(maxX, pad.X);
            minY = Math.Min(minY, pad.Y);
            maxY = Math.Max(maxY, pad.Y);
        }
        foreach (var via in board.Vias)
        {
            minX = Math.Min(minX, via.X);
            maxX = Math.Max(maxX, via.X);
            minY = Math.Min(minY, via.Y);
            maxY = Math.Max(maxY, via.Y);
        }
        // If no trace, pad or via was visited, minX is still greater than maxX and a fixed 20 x 20
        // square around the origin is used. Example: a single pad at (3,4) gives (-2,-1,8,9).
        var bounds = minX > maxX
            ? new SKRect(-10f, -10f, 10f, 10f)
            : new SKRect(minX - 5f, minY - 5f, maxX + 5f, maxY + 5f);
        flatBoardBounds = bounds;
        return bounds;
    }

    private void DrawCachedPicture(SKCanvas canvas, SKPicture picture)
    {
        // Pictures are recorded in board coordinates, so the camera matrix is applied here.
        // Save/Restore keeps that matrix from leaking into the screen-space drawing that follows.
        var matrix = BuildRotationMatrix();
        canvas.Save();
        canvas.Concat(ref matrix);
        canvas.DrawPicture(picture);
        canvas.Restore();
    }

    private SKPicture CreateTracePicture(string key, List<Trace> traces, SKColor color, float baseWidth)
    {
        // Antialiasing is turned off while Dragging. This value is part of the first key string,
        // so the aliased and antialiased recordings get different keys.
        var renderer = new TraceLayerRenderer
        {
            BaseWidth = baseWidth,
            Owner = this,
            Color = color,
            Traces = traces,
            Antialias = !Dragging,
            Scale = GetMinScale(),
        };
        // Both strings are built from every renderer input except the trace list, including
        // lineScale. A change in colour, scale, line scale, width or antialiasing therefore gives
        // a different string for the same layer key.
        return GetCachedPicture(
            $"{key}|{renderer.Antialias}",
            $"{(uint)renderer.Color}|{renderer.Scale}|{lineScale}|{renderer.BaseWidth}",
            renderer.Draw,
            GetBoardBounds());
    }

    // ===== Regije plošče =====

    private List<BoardRegion> BuildBoardRegions()
    {
        var state = new RegionBuildState();
        // Regions are built once. Later calls return hitTargets, and componentTargets keeps the
        // map filled on that first call.
        if (hitTargets != null)
            return hitTargets;

        var board = Board;
        state.Regions = new List<BoardRegion>();
        componentTargets = new Dictionary<Component, BoardRegion>();
        state.LayerOrder = board.CopperLayers;

        var loop = new EdgeLoopState();
        // The loop counter lives in loop.TargetLoop, so the MatchesLoop method group passed to
        // Folds.Any sees the index of the loop being built.
        for (loop.TargetLoop = 0; loop.TargetLoop < board.EdgeLoops.Count; loop.TargetLoop++)
        {
            var points = board.EdgeLoops[loop.TargetLoop];
            // Loops with fewer than three points cannot enclose an area and get no region.
            if (points.Count < 3)
                continue;

            var path = new SKPath();
            path.MoveTo(points[0].Item1, points[0].Item2);
            for (int i = 1; i < points.Count; i++)
                path.LineTo(points[i].Item1, points[i].Item2);
            path.Close();

            state.Regions.Add(new BoardRegion
            {
                Path = path,
                Bounds = path.Bounds,
                IsFilled = board.Folds.Any(loop.MatchesLoop),
            });
        }

        // Regions are ranked descending by HitRegionArea. The overlap pass below relies on this
        // order, since a region can only be dropped in favour of one ranked before it.
        state.Regions = state.Regions.OrderByDescending(DelegateCache.Instance.HitRegionArea).ToList();

        var overlap = new RegionOverlapFilter { Index = state };
        // The walk runs from the last region back to index 1, so RemoveAt never shifts an index
        // still to be visited. Region 0 is never removed. A removed region's SKPath is disposed
        // because nothing else holds it afterwards.
        for (overlap.RegionIndex = state.Regions.Count - 1; overlap.RegionIndex > 0; overlap.RegionIndex--)
        {
            if (state.Regions.Take(overlap.RegionIndex).Any(overlap.OverlapsTarget))
            {
                state.Regions[overlap.RegionIndex].Path.Dispose();
                state.Regions.RemoveAt(overlap.RegionIndex);
            }
        }

        // A trace counts towards the region containing its midpoint, and only layers listed in
        // CopperLayers are considered. Example: a trace from (0,0) to (4,2) is tested at (2,1).
        var layersByRegion = new Dictionary<BoardRegion, HashSet<int>>();
        foreach (var (layer, traces) in board.TracesByLayer)
        {
            if (!state.LayerOrder.Contains(layer))
                continue;
            foreach (var trace in traces)
            {
                var region = state.FindRegionAt((trace.X1 + trace.X2) / 2f, (trace.Y1 + trace.Y2) / 2f);
                if (region == null)
                    continue;
                if (!layersByRegion.TryGetValue(region, out var set))
                    set = layersByRegion[region] = new HashSet<int>();
                set.Add(layer);
            }
        }

        // A component is placed by its first pad only, and components without pads are skipped.
        // Top-side components set IsSelected on their region and bottom-side ones set IsLocked, so
        // a region holding both sides ends up with both flags.
        foreach (var component in board.Components)
        {
            if (component.Pads.Count == 0)
                continue;
            var region = state.FindRegionAt(component.Pads[0].X, component.Pads[0].Y);
            if (region == null)
                continue;
            componentTargets[component] = region;
            if (component.Side == BoardSide.Top)
                region.IsSelected = true;
            else if (component.Side == BoardSide.Bottom)
                region.IsLocked = true;
        }

        foreach (var region in state.Regions)
        {
            // Layer sets are ordered by the index each layer has in CopperLayers. Regions that
            // received no traces keep whatever Members they started with.
            if (layersByRegion.TryGetValue(region, out var set))
                region.Members = set.OrderBy(state.IndexOfLayer).ToArray();
        }

        return hitTargets = state.Regions;
    }

    private bool IsComponentVisible(Component component)
    {
        // Components with no side set are never visible. The next check returns false when the
        // component being on the bottom matches the filter being Bottom.
        if (component.Side == default)
            return false;
        if (component.Side == BoardSide.Bottom == (Side == SideFilter.Bottom))
            return false;
        // Called to make sure componentTargets is filled. Components that map to no region count
        // as visible, and mapped ones only when their region carries both the top and bottom
        // flags.
        BuildBoardRegions();
        if (!componentTargets.TryGetValue(component, out var region))
            return true;
        return region.IsSelected && region.IsLocked;
    }

    // ===== Sloji =====

    private void DrawTraceLayers(SKCanvas canvas, SKPaint paint, bool dimmed)
    {
        // With no solo layer, no hidden layers, at least one edge loop and a 2D opacity above
        // 0.01, drawing goes to DrawLayeredTraces instead of the per-layer pictures.
        if (SoloLayer == null && !HiddenLayers.Any() && Board.EdgeLoops.Count > 0 && opacity2d > 0.01f)
        {
            DrawLayeredTraces(canvas, dimmed);
            return;
        }

        foreach (var entry in Board.TracesByLayer.OrderBy(MatchesSoloLayer))
        {
            var (layer, traces) = entry;
            bool isSolo = SoloLayer == layer;
            // A hidden layer is still drawn when it is the solo layer.
            if (HiddenLayers.Contains(layer) && !isSolo)
                continue;

            // Layers missing from layerIndexMap are coloured as index 0.
            var color = ApplyRenderMode(layer, layerIndexMap.TryGetValue(layer, out var index) ? index : 0);
            // Without a solo layer, every layer uses alpha 55 when dimmed and 210 otherwise. With
            // one, the solo layer gets 230 and every other layer 22, whether or not dimmed.
            byte alpha = (byte)(SoloLayer == null ? (dimmed ? 55 : 210) : (isSolo ? 230 : 22));
            DrawCachedPicture(canvas, CreateTracePicture($"2T{layer}", traces, color.WithAlpha(alpha), 0.8f));
        }
    }

    private void DrawOverlayPicture(SKCanvas canvas, SKPaint paint, bool dimmed)
    {
        var mask = new LayerMaskState
        {
            IsDimmed = dimmed,
            Owner = this,
            Scale = GetMinScale(),
        };
        // The via picture's second string covers dimming, the solo layer, scale and line scale, so
        // changing any of these gives a new string under key "2V".
        var picture = GetCachedPicture("2V", $"{mask.IsDimmed}|{SoloLayer}|{mask.Scale}|{lineScale}", mask.DrawVias, GetBoardBounds());
        DrawCachedPicture(canvas, picture);
    }

    private SKRect ToScreenRect(float x1, float y1, float x2, float y2)
    {
        // Both corners are projected and then sorted into min/max. Under a quarter or half turn
        // the projected corners can swap sides, and SKRect needs left <= right and top <= bottom.
        float sx1 = ComputeScreenX(x1, y1);
        float sx2 = ComputeScreenX(x2, y2);
        float sy1 = ComputeScreenY(x1, y1);
        float sy2 = ComputeScreenY(x2, y2);
        return new SKRect(Math.Min(sx1, sx2), Math.Min(sy1, sy2), Math.Max(sx1, sx2), Math.Max(sy1, sy2));
    }

    private void DrawSideLayer(SKCanvas canvas, SKPaint fillPaint, SKPaint strokePaint, SKPaint textPaint, bool dimmed)
    {
        var selector = new ComponentAlphaSelector
        {
            Owner = this,
            IsDimmed = dimmed,
            Threshold = GetMinScale(),
        };
        // Side is part of the second string for key "2B", so switching the side filter gives a
        // different string.
        var picture = GetCachedPicture("2B", $"{selector.IsDimmed}|{Side}|{selector.Threshold}|{lineScale}", selector.Draw, GetBoardBounds());
        DrawCachedPicture(canvas, picture);
    }

    private void DrawHiddenSourcesLayer(SKCanvas canvas, SKPaint paint, bool dimmed, float minSize)
    {
        var state = new HiddenSourceState
        {
            Owner = this,
            IsDimmed = dimmed,
            Scale = GetMinScale(),
        };
        // Sources are sorted before joining, so the same hidden set gives the same string in any
        // order.
        string sources = string.Join(",", HiddenSources.OrderBy(DelegateCache.Instance.IdentityString));
        var picture = GetCachedPicture("2P", $"{state.IsDimmed}|{Side}|{sources}|{state.Scale}|{lineScale}", state.DrawPads, GetBoardBounds());
        DrawCachedPicture(canvas, picture);
    }

    // ===== Napisi =====

    private void DrawReferenceLabels(SKCanvas canvas, SKPaint paint, bool dimmed)
    {
        paint.Style = SKPaintStyle.Fill;
        foreach (var component in Board.Components)
        {
            if (component.RefDes.Length == 0)
                continue;

            if (component.Body is { } body)
            {
                var rect = ToScreenRect(body.Item1, body.Item2, body.Item3, body.Item4);
                // Bodies whose projected rectangle lies wholly outside the view are skipped.
                if (rect.Right < 0f || rect.Bottom < 0f || rect.Left > viewWidth || rect.Top > viewHeight)
                    continue;

                // aspect is the label's text width per unit of font size. The fit is computed once
                // for upright text (height-limited to 55 %, width to 88 %) and once with the axes
                // swapped.
                float aspect = boldLargeFont.MeasureText(component.RefDes) / boldLargeFont.Size;
                float horizontal = Math.Min(rect.Height * 0.55f, rect.Width * 0.88f / aspect);
                float vertical = Math.Min(rect.Width * 0.55f, rect.Height * 0.88f / aspect);
                // Rotation is chosen only when it gives at least 25 % more size. Example: a 20 x
                // 100 px body and aspect 3 give 5.87 upright and 11 rotated, so the label is
                // turned.
                bool rotate = vertical > horizontal * 1.25f;
                float size = Math.Min(rotate ? vertical : horizontal, 19.2f * lineScale);
                // The size is capped at 19.2 * lineScale. Labels below 7 * lineScale are dropped
                // rather than drawn unreadably small.
                if (size < 7f * lineScale)
                    continue;

                var font = boldSmallFont;
                // boldSmallFont is a shared instance, so this size stays on it for later users
                // such as DrawPadLabels, which sets its own size.
                font.Size = size;
                paint.Color = smokeColor.WithAlpha((byte)(IsComponentVisible(component) ? 40 : dimmed ? 90 : 210));
                if (rotate)
                {
                    canvas.Save();
                    canvas.RotateDegrees(-90f, rect.MidX, rect.MidY);
                }
                // The baseline is moved down by 0.35 of the size to centre the glyphs vertically
                // on the rectangle's middle. The -90° turn is about that same centre.
                canvas.DrawText(component.RefDes, rect.MidX, rect.MidY + size * 0.35f, SKTextAlign.Center, font, paint);
                if (rotate)
                    canvas.Restore();
            }
            else if (component.Pads.Count != 0
                     && PadScale >= 6f * lineScale
                     && Math.Max(component.Spread * 2f, Math.Max(component.Pads[0].SizeA, component.Pads[0].SizeB)) * PadScale >= 14f * lineScale)
            {
                float x = ComputeScreenX(component.CenterX, component.CenterY);
                float y = ComputeScreenY(component.CenterX, component.CenterY);
                if (x < 0f || y < 0f || x > viewWidth || y > viewHeight)
                    continue;

                paint.Color = smokeColor.WithAlpha((byte)(IsComponentVisible(component) ? 35 : dimmed ? 70 : 190));
                canvas.DrawText(component.RefDes, x, y - 4f * lineScale, SKTextAlign.Center, regularFont, paint);
            }
        }
    }

    private void DrawPadLabels(SKCanvas canvas, SKPaint paint)
    {
        // Pad labels appear only above 150 * lineScale pixels per board unit.
        if (PadScale <= 150f * lineScale)
            return;

        var visible = new List<(Pad Pad, float X, float Y)>(151);
        foreach (var pad in Board.Pads)
        {
            if (pad.Dioda.Length == 0 || !IsPadVisible(pad))
                continue;
            float x = ComputeScreenX(pad.X, pad.Y);
            float y = ComputeScreenY(pad.X, pad.Y);
            // A 40 * lineScale margin keeps labels of pads just outside the view.
            if (x < -40f * lineScale || y < -40f * lineScale || x > viewWidth + 40f * lineScale || y > viewHeight + 40f * lineScale)
                continue;
            visible.Add((pad, x, y));
            // If more than 150 pads qualify, the method returns before drawing, so no pad labels
            // appear at all in that frame.
            if (visible.Count > 150)
                return;
        }

        paint.Style = SKPaintStyle.Fill;
        paint.Color = SKColors.White;
        var font = boldSmallFont;
        foreach (var (pad, x, y) in visible)
        {
            // Pads without a size use 0.45 units. Round pads use a square of their larger side.
            float width = (pad.SizeA > 0f ? pad.SizeA : 0.45f) * PadScale;
            float height = (pad.SizeB > 0f ? pad.SizeB : 0.45f) * PadScale;
            if (pad.Shape == PadShape.Round)
                width = height = Math.Max(width, height);

            // The font size is chosen so each character takes about 0.62 of the size. Example: a
            // 60 px pad with "A1" gives 48.4, which is capped to 18 * lineScale and drawn inside
            // the pad.
            float charSize = width / Math.Max(1, pad.Dioda.Length) / 0.62f;
            if (charSize >= 9f * lineScale && height >= 13f * lineScale)
            {
                font.Size = Math.Min(18f * lineScale, charSize);
                canvas.DrawText(pad.Dioda, x, y + font.Size * 0.35f, SKTextAlign.Center, font, paint);
            }
            else
            {
                // Labels too small for the pad are drawn at a fixed 13.2 * lineScale below the
                // pad's lower edge.
                font.Size = 13.2f * lineScale;
                canvas.DrawText(pad.Dioda, x, y + height / 2f + 13.2f * lineScale, SKTextAlign.Center, font, paint);
            }
        }
    }

    // ===== Povezave =====

    private void DrawTraceSegment(SKCanvas canvas, Trace trace, SKPaint paint, float minWidth)
    {
        float x1 = ComputeScreenX(trace.X1, trace.Y1);
        float y1 = ComputeScreenY(trace.X1, trace.Y1);
        float x2 = ComputeScreenX(trace.X2, trace.Y2);
        float y2 = ComputeScreenY(trace.X2, trace.Y2);
        // Segments whose endpoint bounding box lies fully outside the view are skipped.
        if (Math.Max(x1, x2) < 0f || Math.Min(x1, x2) > viewWidth || Math.Max(y1, y2) < 0f || Math.Min(y1, y2) > viewHeight)
            return;
        // The width is the trace width in pixels, but never below minWidth, so thin traces stay
        // visible when zoomed out.
        paint.StrokeWidth = Math.Max(trace.Width * PadScale, minWidth);
        canvas.DrawLine(x1, y1, x2, y2, paint);
    }

    private void DrawSurfaceLayers(SKCanvas canvas, SKPaint paint, bool dimmed)
    {
        var color = goldColor.WithAlpha((byte)(dimmed ? 110 : 235));
        foreach (int layer in Board.SurfaceLayers)
        {
            // Surface layers use key "2S" and gold, so they are cached apart from the same layer's
            // "2T" picture. Layers without traces are skipped.
            if (Board.TracesByLayer.TryGetValue(layer, out var traces))
                DrawCachedPicture(canvas, CreateTracePicture($"2S{layer}", traces, color, 0.7f));
        }
    }

    private void DrawShieldTraces(SKCanvas canvas, SKPaint paint)
    {
        if (Board.ShieldLayer is not int layer || !Board.TracesByLayer.TryGetValue(layer, out var traces))
            return;

        paint.StrokeCap = SKStrokeCap.Round;
        foreach (var trace in traces)
        {
            // Traces at least 0.12 board units wide use the lighter grey and a 1.5x minimum width.
            bool thick = trace.Width >= 0.12f;
            paint.Color = thick ? lightGreyColor : mutedGreyColor;
            DrawTraceSegment(canvas, trace, paint, thick ? 1.5f * lineScale : lineScale);
        }
        // The shared paint's cap and width are put back afterwards.
        paint.StrokeCap = SKStrokeCap.Butt;
        paint.StrokeWidth = lineScale;
    }

    private void DrawNetHighlight(SKCanvas canvas, string net, SKPaint fillPaint, SKPaint strokePaint, float minSize, SKColor? highlight = null)
    {
        var color = highlight ?? alertRedColor;

        // Net traces are skipped when SorotPadSaja is set, leaving only the pads highlighted.
        // These lines are not culled against the view.
        if (!SorotPadSaja && Board.NetTraces.TryGetValue(net, out var traces))
        {
            strokePaint.StrokeCap = SKStrokeCap.Round;
            foreach (var trace in traces)
            {
                // With a solo layer active, net traces on other layers are drawn at alpha 60.
                strokePaint.Color = SoloLayer is int solo && trace.Layer != solo ? color.WithAlpha(60) : color;
                strokePaint.StrokeWidth = Math.Max(trace.Width * PadScale, 1.5f * lineScale);
                canvas.DrawLine(
                    ComputeScreenX(trace.X1, trace.Y1), ComputeScreenY(trace.X1, trace.Y1),
                    ComputeScreenX(trace.X2, trace.Y2), ComputeScreenY(trace.X2, trace.Y2),
                    strokePaint);
            }
            strokePaint.StrokeCap = SKStrokeCap.Butt;
            strokePaint.StrokeWidth = lineScale;
        }

        if (Board.Nets.TryGetValue(net, out var pads))
        {
            fillPaint.Style = SKPaintStyle.Fill;
            foreach (var pad in OrderPads(pads))
            {
                // Pads reported by IsOnFarSide use FarAlpha. A pad without a size uses minSize,
                // and a sized pad is never drawn smaller than minSize.
                fillPaint.Color = IsOnFarSide(pad) ? color.WithAlpha(FarAlpha) : color;
                float width = pad.SizeA > 0f ? Math.Max(pad.SizeA * PadScale, minSize) : minSize;
                float height = pad.SizeB > 0f ? Math.Max(pad.SizeB * PadScale, minSize) : minSize;
                DrawPadShape(canvas, pad, ComputeScreenX(pad.X, pad.Y), ComputeScreenY(pad.X, pad.Y), width, height, fillPaint);
            }
        }
    }

    private void DrawComponentBody(SKCanvas canvas, Component component, float minSize, SKPaint fillPaint, SKPaint strokePaint, SKPaint textPaint)
    {
        if (component.Body is { } body)
        {
            strokePaint.Color = alertRedColor;
            strokePaint.StrokeWidth = 2f * lineScale;
            // The body outline is drawn at double line width, and the width is reset at once
            // because the same paint outlines the pads below.
            canvas.DrawRect(ToScreenRect(body.Item1, body.Item2, body.Item3, body.Item4), strokePaint);
            strokePaint.StrokeWidth = lineScale;
        }

        textPaint.Color = SKColors.White;
        foreach (var pad in component.Pads)
        {
            float x = ComputeScreenX(pad.X, pad.Y);
            float y = ComputeScreenY(pad.X, pad.Y);
            float width = pad.SizeA > 0f ? Math.Max(pad.SizeA * PadScale, minSize) : minSize;
            float height = pad.SizeB > 0f ? Math.Max(pad.SizeB * PadScale, minSize) : minSize;

            // Each pad is filled first (silver for ground, amber otherwise) and then outlined with
            // the same shape. The pad matching SelectedPad by reference gets a thicker red
            // outline.
            fillPaint.Color = pad.IsGnd ? silverColor : amberColor;
            DrawPadShape(canvas, pad, x, y, width, height, fillPaint);

            bool selected = ReferenceEquals(pad, SelectedPad);
            strokePaint.Color = selected ? alertRedColor : SKColors.White;
            strokePaint.StrokeWidth = selected ? 2.5f * lineScale : lineScale;
            DrawPadShape(canvas, pad, x, y, width, height, strokePaint);

            // Pad numbers are shown only above 4 * lineScale zoom and only while no pad is
            // selected.
            if (PadScale > 4f * lineScale && SelectedPad == null)
                canvas.DrawText(pad.Number, x + width / 2f + 3f * lineScale, y + 4f * lineScale, SKTextAlign.Left, boldLargeFont, textPaint);
        }
        strokePaint.StrokeWidth = lineScale;
    }

    // ===== Mreža =====

    private void DrawGrid(SKCanvas canvas)
    {
        // The grid follows the 3D camera when it is active and the 2D pan/zoom otherwise. Invalid
        // scale or origin values skip drawing.
        float scale = Is3DActive ? ZoomScale : PadScale;
        float originX = Is3DActive ? OffsetX : PanX;
        float originY = Is3DActive ? OffsetY : PanY;
        if (!(scale > 0f) || float.IsInfinity(scale) || float.IsNaN(originX) || float.IsNaN(originY))
            return;

        // The step moves in powers of five until the spacing lies between 28 and 140 * lineScale
        // pixels. Example: scale 3 gives 1 → 5 → 25, so the lines are 75 px apart.
        float step = 1f;
        while (step * scale < 28f * lineScale)
            step *= 5f;
        while (step * scale > 140f * lineScale)
            step /= 5f;

        float spacing = step * scale;
        if (spacing < 2f)
            return;

        using var paint = new SKPaint
        {
            StrokeWidth = 1f,
            Style = SKPaintStyle.Stroke,
        };
        // Floor puts the first line at or left of the view edge. Example: origin 100 with spacing
        // 75 starts at column -2, x = -50.
        int firstColumn = (int)MathF.Floor(-originX / spacing);
        int firstRow = (int)MathF.Floor(-originY / spacing);
        for (int column = firstColumn; originX + column * spacing <= viewWidth; column++)
        {
            // Every fifth line from the origin is drawn darker. Negative multiples of five also
            // give a remainder of 0, so the pattern holds left and above the origin.
            paint.Color = column % 5 == 0 ? backBoardColor : frontBoardColor;
            float x = originX + column * spacing;
            canvas.DrawLine(x, 0f, x, (float)viewHeight, paint);
        }
        for (int row = firstRow; originY + row * spacing <= viewHeight; row++)
        {
            paint.Color = row % 5 == 0 ? backBoardColor : frontBoardColor;
            float y = originY + row * spacing;
            canvas.DrawLine(0f, y, (float)viewWidth, y, paint);
        }
    }

    // ===== Dotik (pinch / zoom / twist) =====

    private bool HandleTouch(SKTouchEventArgs e)
    {
        // Only touch devices are handled. The return value tells the caller whether the event was
        // consumed.
        if (e.DeviceType != SKTouchDeviceType.Touch)
            return false;

        switch (e.ActionType)
        {
            case SKTouchAction.Pressed:
                activeTouches[e.Id] = e.Location;
                // The pinch starts exactly when the second finger lands. A third finger does not
                // restart it.
                if (activeTouches.Count == 2)
                {
                    BeginPinchZoom();
                    return true;
                }
                // With fewer than two fingers, the event is claimed only while a pinch is already
                // active.
                return pointerDown;

            case SKTouchAction.Moved:
                // Moves from fingers not recorded at press are ignored.
                if (!activeTouches.ContainsKey(e.Id))
                    return pointerDown;
                activeTouches[e.Id] = e.Location;
                if (pointerDown && activeTouches.Count >= 2)
                {
                    UpdatePinchZoom();
                    return true;
                }
                return pointerDown;

            case SKTouchAction.Released:
            case SKTouchAction.Cancelled:
                activeTouches.Remove(e.Id);
                if (!pointerDown)
                    return false;
                // Lifting down to one finger ends the pinch and clears the single-touch start and
                // last points. The remaining finger does not continue from stale positions.
                if (activeTouches.Count < 2)
                {
                    pointerDown = false;
                    TouchStartPoint = null;
                    lastTouch = null;
                    InvalidateSurface();
                }
                return true;

            default:
                return false;
        }
    }

    private (SKPoint, SKPoint) GetTouchPair()
    {
        // Returns the first two recorded touch points in the collection's enumeration order. It is
        // called only when at least two touches are recorded.
        using var points = activeTouches.Values.GetEnumerator();
        points.MoveNext();
        var first = points.Current;
        points.MoveNext();
        return (first, points.Current);
    }

    private void BeginPinchZoom()
    {
        StopDemo();
        var (first, second) = GetTouchPair();
        pointerDown = true;
        TouchStartPoint = null;
        lastTouch = null;
        DragStarted = true;
        PanLocked = false;
        // The pinch starts from the finger distance, the angle in radians, the scale and the yaw.
        // The distance is floored at 1 px so the ratio in UpdatePinchZoom never divides by zero
        // when both fingers land on the same point.
        pinchStartDistance = Math.Max(SKPoint.Distance(first, second), 1f);
        pinchStartAngle = MathF.Atan2(second.Y - first.Y, second.X - first.X);
        // The midpoint and the 3D offset or 2D pan at this moment are the reference that
        // UpdatePinchZoom scales from. pivotOffset is the board point under the midpoint.
        dragStartPoint = new SKPoint((first.X + second.X) / 2f, (first.Y + second.Y) / 2f);
        pinchStartScale = Is3DActive ? ZoomScale : PadScale;
        dragLastPoint = Is3DActive ? new SKPoint(OffsetX, OffsetY) : new SKPoint(PanX, PanY);
        pinchStartYaw = ViewYaw;
        pivotOffset = ScreenToBoard(dragStartPoint.X, dragStartPoint.Y);
    }

    private void UpdatePinchZoom()
    {
        var (first, second) = GetTouchPair();
        // The ratio is measured against the starting distance, not the previous frame, so rounding
        // does not build up over a long pinch.
        float ratio = Math.Max(SKPoint.Distance(first, second), 1f) / pinchStartDistance;
        var center = new SKPoint((first.X + second.X) / 2f, (first.Y + second.Y) / 2f);
        // The zoom is limited to 0.02 to 2000 * lineScale pixels per unit.
        float scale = Math.Clamp(pinchStartScale * ratio, 0.02f * lineScale, 2000f * lineScale);

        if (Is3DActive)
        {
            float factor = scale / pinchStartScale;
            ZoomScale = scale;
            // This keeps the content that sat under the starting midpoint under the current
            // midpoint. Example: start (200,200), offset (100,100), scale doubled and centre
            // (220,200) give an offset of (20,0).
            OffsetX = center.X - (dragStartPoint.X - dragLastPoint.X) * factor;
            OffsetY = center.Y - (dragStartPoint.Y - dragLastPoint.Y) * factor;
            float twist = (MathF.Atan2(second.Y - first.Y, second.X - first.X) - pinchStartAngle) * 180f / MathF.PI;
            // Twists of 3° or less are ignored so that a plain pinch does not rotate the view.
            // Past that, the yaw follows the finger angle in degrees relative to the start.
            if (Math.Abs(twist) > 3f)
            {
                ViewYaw = pinchStartYaw - twist;
                // A twist drops the stored view preset once and raises ViewPresetCleared. Later
                // twists find LastView already null.
                if (LastView.HasValue)
                {
                    LastView = null;
                    ViewPresetCleared?.Invoke();
                }
            }
        }
        else
        {
            PadScale = scale;
            // In 2D the new PadScale is applied first. AnchorAt then gets the board point captured
            // at pinch start and the current finger midpoint.
            AnchorAt(pivotOffset, center.X, center.Y);
        }
        InvalidateSurface();
    }
}
