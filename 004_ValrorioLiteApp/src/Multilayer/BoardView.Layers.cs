/*
 * Renders and hit-tests the component layer of a board view drawn with SkiaSharp. Component bodies
 * are built as stacks of extruded rectangles (BodyOutline) derived from pad geometry, projected
 * through ProjectFoldedPoint, sorted by screen Y and painted back to front with shaded walls and
 * lids. A highlighted net is drawn as traces, via lines and pads, with far-side pads faded and
 * drawn first. Touch input pans, orbits or zooms the view, and a tap without a drag is resolved in
 * a fixed order of targets. Several helpers reuse shared SKPath and SKPaint objects and buffer
 * fields, so each call must finish before the next one reuses them.
 */
using System.Linq;
using Microsoft.Maui.Controls;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace Valrorio.Lite.App.Multilayer;

public sealed partial class BoardView : ContentView
{
    /// <summary>
    /// Builds a component's detailed body from its pads: a floor slab over the padded pad bounding
    /// box at 45% of the body height, one central band at full height, and one smaller block per
    /// pad at 70% height. item.Rotation is the value used as that height here. The floor goes into
    /// item.SelectedPiece and the rest into item.Pieces; DrawComponents and FindComponentAt check
    /// Pieces for null to choose how to treat the item.
    /// </summary>
    private static void BuildOutlines(ComponentItem item)
    {
        var part = item.Part;
        float height = item.Rotation;
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var pad in part.Pads)
        {
            float angle = pad.Angle * MathF.PI / 180f;
            float cos = MathF.Abs(MathF.Cos(angle)), sin = MathF.Abs(MathF.Sin(angle));
            // Half extents of the pad's axis-aligned box after rotation; absolute cos and sin keep
            // them positive in any quadrant. For example, SizeA 2 and SizeB 1 at 90° give halfW
            // 0.5 and halfH 1.
            float halfW = pad.SizeA / 2 * cos + pad.SizeB / 2 * sin, halfH = pad.SizeA / 2 * sin + pad.SizeB / 2 * cos;
            minX = Math.Min(minX, pad.X - halfW); maxX = Math.Max(maxX, pad.X + halfW);
            minY = Math.Min(minY, pad.Y - halfH); maxY = Math.Max(maxY, pad.Y + halfH);
        }
        // Grows the box by 0.04 on each side so the floor slab reaches past the outer pad edges.
        minX -= 0.04f; minY -= 0.04f; maxX += 0.04f; maxY += 0.04f;
        float spanX = maxX - minX, spanY = maxY - minY;
        // wide selects which axis the central band runs along.
        bool wide = spanX >= spanY; float shortSide = Math.Min(spanX, spanY);
        item.SelectedPiece = new BodyOutline(minX, minY, maxX, maxY, height * 0.45f, darkGreyColor, darkGreyColor);
        // Capacity for the central band plus one block per pad.
        var pieces = new System.Collections.Generic.List<BodyOutline>(part.Pads.Count + 1);
        // The band covers 72% of the long side and 28% of the short side around the center; spans
        // of 4 by 2 give a 2.88 by 0.56 band.
        float centerX = (minX + maxX) / 2, centerY = (minY + maxY) / 2, halfLong = (wide ? spanX : spanY) * 0.36f, halfShort = shortSide * 0.14f;
        pieces.Add(wide
            ? new BodyOutline(centerX - halfLong, centerY - halfShort, centerX + halfLong, centerY + halfShort, height, graphiteColor, graphiteColor)
            : new BodyOutline(centerX - halfShort, centerY - halfLong, centerX + halfShort, centerY + halfLong, height, graphiteColor, graphiteColor));
        foreach (var pad in part.Pads)
        {
            float angle = pad.Angle * MathF.PI / 180f;
            float cos = MathF.Abs(MathF.Cos(angle)), sin = MathF.Abs(MathF.Sin(angle));
            // Pad blocks take 80% of the pad's rotated extent, leaving a visible gap between
            // neighbouring blocks.
            float halfW = (pad.SizeA / 2 * cos + pad.SizeB / 2 * sin) * 0.8f, halfH = (pad.SizeA / 2 * sin + pad.SizeB / 2 * cos) * 0.8f;
            pieces.Add(new BodyOutline(pad.X - halfW, pad.Y - halfH, pad.X + halfW, pad.Y + halfH, height * 0.7f, goldenColor, goldenColor));
        }
        item.Pieces = pieces.ToArray();
    }

    /// <summary>
    /// Gathers the components of one board side that lie in view, sorts them by projected screen Y
    /// and hands them to DrawComponents. Nothing is drawn when the board has no copper layers.
    /// </summary>
    private void DrawLayer(SKCanvas canvas, BoardSide side, bool dimmed, SKPaint fill, SKPaint stroke)
    {
        int layerCount = Board.CopperLayers.Count;
        if (layerCount == 0) return;
        // Top-side bodies stand on the offset of layer 0 and bottom-side bodies on the last layer;
        // direction gives the sign of extrusion in z.
        float baseZ = LayerOffset(side == BoardSide.Top ? 0 : layerCount - 1, layerCount);
        float direction = side == BoardSide.Top ? 1 : -1;
        // Dimmed sides use alpha 110 instead of 245.
        byte alpha = dimmed ? (byte)110 : (byte)245;

        var path = outlinePath;
        // sceneItemDistances is a shared field filled here and read by DrawComponents, so
        // DrawComponents must run after this step.
        sceneItemDistances.Clear();
        foreach (var item in BuildComponentLayouts())
        {
            // Skips parts on the other side and parts for which IsComponentVisible returns true.
            var part = item.Part; if (part.Side == BoardSide.Bottom != (side == BoardSide.Bottom) || IsComponentVisible(part)) continue;
            if (SectionClipping && !PassesSectionClip(MapThroughFolds((item.X + item.Width) / 2, (item.Y + item.Height) / 2), (item.Y + item.Height) / 2, baseZ)) continue;
            var center = ProjectFoldedPoint((item.X + item.Width) / 2, (item.Y + item.Height) / 2, baseZ);
            // X,Y and Width,Height act as opposite corners, so Width - X is a size. The cull
            // margin is 60 px plus the body's longest on-screen side, keeping large bodies whose
            // center is just off screen.
            float margin = 60 + Math.Max(item.Width - item.X, item.Height - item.Y) * ZoomScale;
            if (center.X < -margin || center.X > viewWidth + margin || center.Y < -margin || center.Y > viewHeight + margin) continue;
            sceneItemDistances.Add((item, center.Y));
        }
        // Ascending Y paints items higher on screen first, so items lower on screen overdraw them.
        sceneItemDistances.Sort(static (p, q) => p.Item2.CompareTo(q.Item2));

        // Antialiasing is dropped while Moving; the finally block restores it even if drawing
        // throws, because the paint is shared.
        fill.IsAntialias = !Moving;
        try { DrawComponents(canvas, path, baseZ, direction, alpha, fill, stroke); }
        finally { fill.IsAntialias = true; }
    }

    /// <summary>
    /// Draws each sorted item at a level of detail chosen by its on-screen size: skipped, one box,
    /// or floor plus depth-sorted pieces, with a red outline added for the selected component.
    /// </summary>
    private void DrawComponents(SKCanvas canvas, SKPath path, float baseZ, float direction, byte alpha, SKPaint fill, SKPaint stroke)
    {
        foreach (var (item, _) in sceneItemDistances)
        {
            var part = item.Part; bool selected = ReferenceEquals(part, SelectedComponent);
            float screenSize = Math.Max(item.Width - item.X, item.Height - item.Y) * ZoomScale; // body's longest on-screen side
            // Items under 1.5*lineScale are dropped unless selected, so the selection stays
            // visible when zoomed out.
            if (screenSize < 1.5f * lineScale && !selected) continue;
            // Items under 6*lineScale with pieces are drawn as a single box; the floor's lid color
            // is used when present, otherwise specialPartColor for LayerIndex 1 or the layer
            // color.
            if (screenSize < 6 * lineScale && item.Pieces != null)
            {
                // simple tier: full-rect band
                var color = item.SelectedPiece?.Lid ?? (item.LayerIndex == 1 ? specialPartColor : GetLayerColor(item.LayerIndex));
                DrawSegment(canvas, path, item.X, item.Y, item.Width, item.Height, baseZ, baseZ + direction * item.Rotation, direction, color, color, alpha, fill, stroke, selected);
            }
            else if (item.Pieces == null)
            {
                var color = GetLayerColor(item.LayerIndex);
                DrawSegment(canvas, path, item.X, item.Y, item.Width, item.Height, baseZ, baseZ + direction * item.Rotation, direction, color, color, alpha, fill, stroke, selected);
            }
            else
            {
                // detailed tier: floor slab + bands, sorted by screen depth
                if (item.SelectedPiece is BodyOutline floor)
                    DrawSegment(canvas, path, floor.X1, floor.Y1, floor.X2, floor.Y2, baseZ, baseZ + direction * floor.H, direction, floor.Lid, floor.Wall, alpha, fill, stroke, false);
                int count = item.Pieces.Length;
                // nodeRefs is a shared buffer reused by every item, grown to the larger of count
                // or double its length; only the first count entries are valid for the current
                // item.
                if (nodeRefs.Length < count) nodeRefs = new (BodyOutline, float)[Math.Max(count, nodeRefs.Length * 2)];
                for (int i = 0; i < count; i++)
                {
                    var piece = item.Pieces[i];
                    // Each piece is insertion-sorted by the projected Y of its center, giving the
                    // same back-to-front order used for whole items.
                    float depth = ProjectFoldedPoint((piece.X1 + piece.X2) / 2, (piece.Y1 + piece.Y2) / 2, baseZ).Y;
                    int j = i - 1; while (j >= 0 && nodeRefs[j].Item2 > depth) { nodeRefs[j + 1] = nodeRefs[j]; j--; }
                    nodeRefs[j + 1] = (piece, depth);
                }
                for (int i = 0; i < count; i++)
                {
                    var piece = nodeRefs[i].Item1;
                    DrawSegment(canvas, path, piece.X1, piece.Y1, piece.X2, piece.Y2, baseZ, baseZ + direction * piece.H, direction, piece.Lid, piece.Wall, alpha, fill, stroke, false);
                }
                if (selected)
                {
                    // The selection outline uses the floor rectangle at 85% of the body height, or
                    // the full item box when there is no floor.
                    var (x1, y1, x2, y2, height) = item.SelectedPiece is BodyOutline outline
                        ? (outline.X1, outline.Y1, outline.X2, outline.Y2, item.Rotation * 0.85f)
                        : (item.X, item.Y, item.Width, item.Height, item.Rotation);
                    // Transparent colors with alpha 0 skip every fill in DrawSegment, leaving only
                    // the red lid outline.
                    DrawSegment(canvas, path, x1, y1, x2, y2, baseZ, baseZ + direction * height, direction, SKColors.Transparent, SKColors.Transparent, 0, fill, stroke, true);
                }
            }
        }
    }

    /// <summary>
    /// Draws one rectangle extruded from baseZ to topZ: the base quad is projected and the top quad
    /// is the same quad shifted vertically by lift, then the top, visible walls and lid are painted
    /// in an order that depends on the extrusion direction.
    /// </summary>
    private void DrawSegment(SKCanvas canvas, SKPath path, float x1, float y1, float x2, float y2,
        float baseZ, float topZ, float direction, SKColor lidColor, SKColor wallColor, byte alpha, SKPaint fill, SKPaint stroke, bool selected)
    {
        Span<SKPoint> bottom = stackalloc SKPoint[4], top = stackalloc SKPoint[4];
        bottom[0] = ProjectFoldedPoint(x1, y1, baseZ); bottom[1] = ProjectFoldedPoint(x2, y1, baseZ); bottom[3] = ProjectFoldedPoint(x1, y2, baseZ);
        // The fourth base corner is completed as a parallelogram (b1 + b3 - b0) instead of being
        // projected.
        bottom[2] = new SKPoint(bottom[1].X + bottom[3].X - bottom[0].X, bottom[1].Y + bottom[3].Y - bottom[0].Y);
        // lift is height times zoom times the pitch sine, negative (screen-up) for positive height
        // and reversed when Flipped3D; height 2, ZoomScale 10 and SinPitch 0.5 give lift -10.
        float lift = -(topZ - baseZ) * ZoomScale * SinPitch * (Flipped3D ? -1 : 1);
        for (int i = 0; i < 4; i++) top[i] = new SKPoint(bottom[i].X, bottom[i].Y + lift);

        // Walls are skipped in compactView or when shorter than 0.75*lineScale on screen.
        bool drawSides = !compactView && Math.Abs(lift) >= 0.75f * lineScale;
        float centerX = (bottom[0].X + bottom[1].X + bottom[2].X + bottom[3].X) / 4, centerY = (bottom[0].Y + bottom[1].Y + bottom[2].Y + bottom[3].Y) / 4;

        // A flipped view reverses which way the box extrudes relative to the viewer.
        if (Flipped3D) direction = -direction;
        if (alpha > 0)
        {
            // When extruding away, the top face lies behind the walls, so it is painted first in
            // the darker shade 2.
            if (direction < 0) DrawPolygon(canvas, path, top[0], top[1], top[2], top[3], ShadeColor(wallColor, 2, alpha), fill);
            if (drawSides) for (int i = 0; i < 4; i++)
            {
                int next = (i + 1) & 3;
                float midX = (bottom[i].X + bottom[next].X) / 2, midY = (bottom[i].Y + bottom[next].Y) / 2;
                // Only walls whose edge midpoint lies below the base center are painted; the
                // others face away.
                if (midY <= centerY) continue;
                float dx = midX - centerX, dy = midY - centerY;
                // An edge whose direction from the center has |dx| above 0.35 of its length
                // (0.1225 is 0.35 squared, avoiding a square root) is a side wall: left gets shade
                // 0, right shade 2; front walls get shade 1.
                int shade = dx * dx > 0.1225f * (dx * dx + dy * dy) ? (dx < 0 ? 0 : 2) : 1;
                DrawPolygon(canvas, path, bottom[i], bottom[next], top[next], top[i], ShadeColor(wallColor, shade, alpha), fill);
            }
            // The lid is painted last so it covers the tops of the walls.
            if (direction > 0) DrawPolygon(canvas, path, top[0], top[1], top[2], top[3], lidColor.WithAlpha(alpha), fill);
        }
        // The red outline is only drawn on lids facing the viewer.
        if (selected && direction > 0)
        {
            stroke.Color = alertRedColor; stroke.StrokeWidth = 2 * lineScale;
            path.Reset(); path.MoveTo(top[0]); path.LineTo(top[1]); path.LineTo(top[2]); path.LineTo(top[3]); path.Close();
            canvas.DrawPath(path, stroke);
        }
    }

    /// <summary>
    /// Scales the RGB channels by factor and keeps alpha; the byte cast truncates, so 0.5 on
    /// (200,100,50) gives (100,50,25).
    /// </summary>
    private static SKColor ScaleColor(SKColor color, float factor) => new((byte)(color.Red * factor), (byte)(color.Green * factor), (byte)(color.Blue * factor), color.Alpha);

    /// <summary>
    /// Overwrites the caller's path and the paint's color on every call.
    /// </summary>
    private static void DrawPolygon(SKCanvas canvas, SKPath path, SKPoint p0, SKPoint p1, SKPoint p2, SKPoint p3, SKColor color, SKPaint paint)
    {
        path.Reset(); path.MoveTo(p0); path.LineTo(p1); path.LineTo(p2); path.LineTo(p3); path.Close();
        paint.Color = color; canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Returns a new SKPath that the caller owns and must dispose, as HandleTap3D does with using.
    /// </summary>
    private SKPath BuildPadPath(Pad pad, float z) => FillPadPath(pad, z, new SKPath());

    /// <summary>
    /// Refills the given path with the pad outline projected at height z: round pads become a
    /// 14-sided polygon of radius max(SizeA, SizeB)/2, other shapes a rectangle rotated by
    /// pad.Angle around the pad center.
    /// </summary>
    private unsafe SKPath FillPadPath(Pad pad, float z, SKPath path)
    {
        path.Reset();
        if (pad.Shape == PadShape.Round)
        {
            float radius = Math.Max(pad.SizeA, pad.SizeB) / 2;
            for (int i = 0; i < 14; i++)
            {
                float angle = i * 2 * MathF.PI / 14; var point = ProjectFoldedPoint(pad.X + radius * MathF.Cos(angle), pad.Y + radius * MathF.Sin(angle), z);
                if (i == 0) path.MoveTo(point); else path.LineTo(point);
            }
        }
        else
        {
            float halfA = pad.SizeA / 2, halfB = pad.SizeB / 2, angle = pad.Angle * MathF.PI / 180;
            float cos = MathF.Cos(angle), sin = MathF.Sin(angle);
            Span<(float, float)> corners = stackalloc (float, float)[] { (-halfA, -halfB), (halfA, -halfB), (halfA, halfB), (-halfA, halfB) };
            for (int i = 0; i < 4; i++)
            {
                var (cx, cy) = corners[i];
                // Standard 2D rotation of the corner offset, then translation to the pad center.
                var point = ProjectFoldedPoint(pad.X + cx * cos - cy * sin, pad.Y + cx * sin + cy * cos, z);
                if (i == 0) path.MoveTo(point); else path.LineTo(point);
            }
        }
        path.Close();
        return path;
    }

    private void DrawPad(SKCanvas canvas, Pad pad, float z, SKPaint paint, float minRadius)
    {
        // Pads smaller on screen than a disk of minRadius are drawn as that disk so they stay
        // visible; with minRadius 2.5, a pad of size 0.5 at ZoomScale 8 spans 4 < 5 and becomes a
        // circle. Larger pads reuse the shared tracePath.
        if (Math.Max(pad.SizeA, pad.SizeB) * ZoomScale < minRadius * 2) { canvas.DrawCircle(ProjectFoldedPoint(pad.X, pad.Y, z), minRadius, paint); return; }
        canvas.DrawPath(FillPadPath(pad, z, tracePath), paint);
    }

    /// <summary>
    /// Highlights one net: traces and via lines unless SorotPadSaja is set, then all of the net's
    /// pads. color overrides the default alertRedColor.
    /// </summary>
    private void DrawNet(SKCanvas canvas, string net, SKPaint padPaint, SKPaint linePaint, SKColor? color = null)
    {
        var board = Board;
        var highlight = color ?? alertRedColor;
        if (!SorotPadSaja && board.NetTraces.TryGetValue(net, out var traces))
        {
            foreach (var trace in traces)
            {
                // A NaN offset marks a layer with no place in the stack, so its traces are
                // skipped.
                float z = LayerOffsetOf(trace.Layer); if (float.IsNaN(z)) continue;
                // While a layer is soloed, traces on other layers drop to alpha 70.
                linePaint.Color = SoloLayer is not int solo || trace.Layer == solo ? highlight : highlight.WithAlpha(70);
                // Stroke width never falls below 1.5*lineScale.
                linePaint.StrokeWidth = Math.Max(trace.Width * ZoomScale, 1.5f * lineScale);
                canvas.DrawLine(ProjectFoldedPoint(trace.X1, trace.Y1, z), ProjectFoldedPoint(trace.X2, trace.Y2, z), linePaint);
            }
        }
        if (!SorotPadSaja)
        {
            linePaint.Color = highlight; linePaint.StrokeWidth = 2 * lineScale;
            foreach (var via in board.Vias)
            {
                if (via.Net != net) continue;
                float fromZ = LayerOffsetOf(via.From), toZ = LayerOffsetOf(via.To);
                if (float.IsNaN(fromZ) || float.IsNaN(toZ)) continue;
                // A via is a line between the offsets of its From and To layers at one board
                // point.
                canvas.DrawLine(ProjectFoldedPoint(via.X, via.Y, fromZ), ProjectFoldedPoint(via.X, via.Y, toZ), linePaint);
            }
        }
        if (board.Nets.TryGetValue(net, out var pads))
            foreach (var pad in OrderPads(pads))
            {
                // Far-side pads use FarAlpha; OrderPads has already put them first so near pads
                // paint over them.
                padPaint.Color = IsOnFarSide(pad) ? highlight.WithAlpha(FarAlpha) : highlight;
                DrawPad(canvas, pad, PadLayerOffset(pad), padPaint, 2.5f * lineScale);
            }
    }

    private bool IsOnFarSide(Pad pad)
    {
        // Parts with the default side value are never far; in 2D the result is IsComponentVisible,
        // in 3D whether the owner faces away.
        if (pad.Owner.Side == default(BoardSide)) return false;
        if (!Is3DActive) return IsComponentVisible(pad.Owner);
        return !IsOnVisibleSide(pad.Owner);
    }

    /// <summary>
    /// Single-entry cache of a net's pads ordered far-side first. The list is compared by reference
    /// inside the key, so edits to the same list object do not refresh the order; the stable sort
    /// keeps the original order within each group.
    /// </summary>
    private System.Collections.Generic.List<Pad> OrderPads(System.Collections.Generic.List<Pad> pads)
    {
        var key = (pads, Is3DActive, IsFlipped, Side, hitTargets);
        if (cachedScene.Equals(key)) return visiblePadList;
        visiblePadList = pads.OrderByDescending(IsOnFarSide).ToList();
        cachedScene = key;
        return visiblePadList;
    }

    /// <summary>
    /// Far-side pads fade more in 3D (35) than in 2D (70).
    /// </summary>
    private byte FarAlpha => Is3DActive ? (byte)35 : (byte)70;

    private bool IsOnVisibleSide(Component part)
    {
        // Evaluates as (Side == Bottom) == Flipped3D: bottom parts face the viewer only when
        // flipped, all others only when not.
        return part.Side == BoardSide.Bottom == Flipped3D;
    }

    /// <summary>
    /// Hit-tests simple bodies: each box's six faces are unioned into a winding path and tested
    /// against the point; among hits the one whose projected top center is nearest wins. Returns
    /// null with no copper layers or no hit.
    /// </summary>
    private Component FindComponentAt(SKPoint point)
    {
        int layerCount = Board.CopperLayers.Count;
        if (layerCount == 0) return null;
        Component best = null;
        float bestDistance = float.MaxValue;
        using var path = new SKPath { FillType = SKPathFillType.Winding };
        Span<SKPoint> bottom = stackalloc SKPoint[4], top = stackalloc SKPoint[4];
        foreach (var item in BuildComponentLayouts())
        {
            // Items with pieces, items for which IsComponentVisible is true, and items facing away
            // are not hit here.
            if (item.Pieces != null || IsComponentVisible(item.Part) || !IsOnVisibleSide(item.Part)) continue;
            bool onTop = item.Part.Side != BoardSide.Bottom;
            float baseZ = LayerOffset(onTop ? 0 : layerCount - 1, layerCount);
            float topZ = baseZ + (onTop ? item.Rotation : -item.Rotation);
            bottom[0] = ProjectFoldedPoint(item.X, item.Y, baseZ); bottom[1] = ProjectFoldedPoint(item.Width, item.Y, baseZ); bottom[2] = ProjectFoldedPoint(item.Width, item.Height, baseZ); bottom[3] = ProjectFoldedPoint(item.X, item.Height, baseZ);
            top[0] = ProjectFoldedPoint(item.X, item.Y, topZ); top[1] = ProjectFoldedPoint(item.Width, item.Y, topZ); top[2] = ProjectFoldedPoint(item.Width, item.Height, topZ); top[3] = ProjectFoldedPoint(item.X, item.Height, topZ);
            path.Reset();
            path.AddPoly(new[] { top[0], top[1], top[2], top[3] });
            path.AddPoly(new[] { bottom[0], bottom[1], bottom[2], bottom[3] });
            for (int i = 0; i < 4; i++)
            {
                int next = (i + 1) & 3;
                path.AddPoly(new[] { bottom[i], bottom[next], top[next], top[i] });
            }
            if (!path.Contains(point.X, point.Y)) continue;
            var center = ProjectFoldedPoint((item.X + item.Width) / 2, (item.Y + item.Height) / 2, topZ);
            float dx = center.X - point.X, dy = center.Y - point.Y, distance = dx * dx + dy * dy;
            if (distance < bestDistance) { bestDistance = distance; best = item.Part; }
        }
        return best;
    }

    /// <summary>
    /// Hit-tests pads of bodied parts: for kind 6, or kinds 1–4 with exactly 2 or 4 pads, each
    /// pickable pad becomes a box extruded to the body height from ComputeBodyBounds. A pad counts
    /// when the point is inside the box or within 4*lineScale of its top center; the nearest wins.
    /// </summary>
    private Pad FindPadAt(SKPoint point)
    {
        var board = Board;
        int layerCount = board.CopperLayers.Count;
        if (layerCount == 0) return null;
        Pad best = null;
        float bestDistance = float.MaxValue;
        var holder = new PathHolder { Path = new SKPath { FillType = SKPathFillType.Winding } };
        try
        {
            Span<SKPoint> bottom = stackalloc SKPoint[4], top = stackalloc SKPoint[4];
            foreach (var part in board.Components)
            {
                var body = part.Body;
                if (body == null || IsComponentVisible(part) || !IsOnVisibleSide(part)) continue;
                int kind = ClassifyComponent(part);
                // `is 2 or 4` applies to Pads.Count, so kinds 1–4 need exactly two or four pads.
                if (kind != 6 && !((kind >= 1 && kind <= 4) && part.Pads.Count is 2 or 4)) continue;
                float height = ComputeBodyBounds(part, kind, body.Value).Item5;
                bool onTop = part.Side != BoardSide.Bottom;
                float baseZ = LayerOffset(onTop ? 0 : layerCount - 1, layerCount), topZ = baseZ + (onTop ? height : -height);
                foreach (var pad in part.Pads)
                {
                    if (!IsPickablePad(pad)) continue;
                    float angle = pad.Angle * MathF.PI / 180, cos = MathF.Abs(MathF.Cos(angle)), sin = MathF.Abs(MathF.Sin(angle));
                    float halfW = pad.SizeA / 2 * cos + pad.SizeB / 2 * sin, halfH = pad.SizeA / 2 * sin + pad.SizeB / 2 * cos;
                    float left = pad.X - halfW, right = pad.X + halfW, upper = pad.Y - halfH, lower = pad.Y + halfH;
                    bottom[0] = ProjectFoldedPoint(left, upper, baseZ); bottom[1] = ProjectFoldedPoint(right, upper, baseZ); bottom[2] = ProjectFoldedPoint(right, lower, baseZ); bottom[3] = ProjectFoldedPoint(left, lower, baseZ);
                    top[0] = ProjectFoldedPoint(left, upper, topZ); top[1] = ProjectFoldedPoint(right, upper, topZ); top[2] = ProjectFoldedPoint(right, lower, topZ); top[3] = ProjectFoldedPoint(left, lower, topZ);
                    holder.Path.Reset(); DrawQuad(top[0], top[1], top[2], top[3], ref holder);
                    DrawQuad(bottom[0], bottom[1], bottom[2], bottom[3], ref holder);
                    for (int i = 0; i < 4; i++)
                    {
                        int next = (i + 1) & 3;
                        DrawQuad(bottom[i], bottom[next], top[next], top[i], ref holder);
                    }
                    bool inside = holder.Path.Contains(point.X, point.Y);
                    var center = ProjectFoldedPoint(pad.X, pad.Y, topZ);
                    float dx = center.X - point.X, dy = center.Y - point.Y, distance = dx * dx + dy * dy;
                    // 16*lineScale² is (4*lineScale)², the near-miss radius.
                    if (!inside && distance > 16 * lineScale * lineScale) continue;
                    if (distance < bestDistance) { bestDistance = distance; best = pad; }
                }
            }
            return best;
        }
        finally
        {
            // The path is disposed even when hit-testing throws.
            holder.Path?.Dispose();
        }
    }

    /// <summary>
    /// Handles press, drag, release, cancel and wheel; only a release with no drag from a primary
    /// press becomes a tap.
    /// </summary>
    private void OnTouch(SKTouchEventArgs e)
    {
        switch (e.ActionType)
        {
            case SKTouchAction.Pressed:
                StopDemo();
                lastTouch = e.Location;
                // Touch input reports Unknown and is treated like the left button.
                bool primary = e.MouseButton is SKMouseButton.Unknown or SKMouseButton.Left;
                // sceneReady picks pan over orbit: primary presses pan unless RotateDrag is set,
                // other buttons pan only when it is set.
                sceneDirty = primary; sceneReady = primary ? !RotateDrag : RotateDrag;
                // Anchors let every move be computed from the press position instead of
                // accumulating steps.
                rotationYaw = ViewYaw; rotationPitch = ViewPitch; anchorPoint = new SKPoint(OffsetX, OffsetY);
                DragStarted = false;
                break;
            case SKTouchAction.Moved:
                if (lastTouch is SKPoint start && e.InContact)
                {
                    float dx = e.Location.X - start.X, dy = e.Location.Y - start.Y;
                    // Dragging starts once |dx|+|dy| exceeds 4*lineScale and stays on until the
                    // next press.
                    if (Math.Abs(dx) + Math.Abs(dy) > 4 * lineScale) DragStarted = true;
                    if (DragStarted)
                    {
                        if (sceneReady)
                        {
                            OffsetX = anchorPoint.X + dx;
                            OffsetY = anchorPoint.Y + dy;
                        }
                        else
                        {
                            // Orbit speed is 0.35 per lineScale unit: dx 100 at lineScale 2 adds
                            // 17.5 to yaw; pitch is clamped to 0–88.
                            ViewYaw = rotationYaw + dx / lineScale * 0.35f;
                            ViewPitch = Math.Clamp(rotationPitch + dy / lineScale * 0.35f, 0f, 88f);
                            // Orbiting manually clears LastView and raises ViewSnap once.
                            if (LastView != null) { LastView = null; ViewSnap?.Invoke(); }
                        }
                        InvalidateSurface();
                    }
                }
                break;
            case SKTouchAction.Released:
                if (lastTouch != null && !DragStarted && sceneDirty) HandleTap3D(e.Location);
                if (lastTouch != null && DragStarted) InvalidateSurface();
                lastTouch = null;
                break;
            case SKTouchAction.Cancelled:
                // A cancelled touch never counts as a tap.
                if (lastTouch != null && DragStarted) InvalidateSurface();
                lastTouch = null;
                break;
            case SKTouchAction.WheelChanged:
            {
                RestartWheelTimer();
                // Each wheel step zooms by 1.2 in or out; after clamping, factor is recomputed so
                // the offset follows the zoom actually applied.
                float factor = e.WheelDelta > 0 ? 1.2f : 1 / 1.2f;
                float zoom = Math.Clamp(ZoomScale * factor, 0.02f * lineScale, 2000 * lineScale); factor = zoom / ZoomScale;
                // Keeps the board point under the cursor fixed: cursor x 300, OffsetX 100 and
                // factor 1.2 give OffsetX 60.
                OffsetX = e.Location.X - (e.Location.X - OffsetX) * factor;
                OffsetY = e.Location.Y - (e.Location.Y - OffsetY) * factor;
                ZoomScale = zoom; InvalidateSurface();
                break;
            }
        }
        // Every touch action is marked handled.
        e.Handled = true;
    }

    /// <summary>
    /// Resolves a tap in order: solo toggle, clearing solo, body pads, bodies, bare pads, vias,
    /// then empty area; each stage returns on a hit.
    /// </summary>
    private void HandleTap3D(SKPoint point)
    {
        if (Board == null) return;
        if (ToggleSoloAt(point)) return;
        // A touch while soloing dismisses the solo.
        if (SoloLayer is int) { SoloLayer = null; SoloLayerCleared?.Invoke(); InvalidateSurface(); }

        // Body pads and bodies are only tried while ShowBodies is on.
        if (ShowBodies && FindPadAt(point) is { } bodyPad) { PadClicked?.Invoke(bodyPad); return; }
        if (ShowBodies && FindComponentAt(point) is { } body) { componentTappedHandlers?.Invoke(body); return; }

        Pad best = null;
        float bestD = float.MaxValue;
        var clickSide = Flipped3D ? BoardSide.Bottom : BoardSide.Top;
        if (ShowPads)
            foreach (var p in Board.Pads)
            {
                if (!IsPickablePad(p)) continue;
                // Pads already handled through body hit-testing on the facing side are skipped
                // here.
                if (ShowBodies && pickablePads.Contains(p) && IsOnVisibleSide(p.Owner)) continue;
                var sp = ProjectFoldedPoint(p.X, p.Y, PadLayerOffset(p));
                float dx = sp.X - point.X, dy = sp.Y - point.Y, d2 = dx * dx + dy * dy;
                bool hit;
                // Pads under 6*lineScale use a 4*lineScale radius around the center; larger pads
                // use their exact outline, whose path is disposed after the test.
                if (Math.Max(p.SizeA, p.SizeB) * ZoomScale < 6 * lineScale)
                    hit = d2 <= 16 * lineScale * lineScale;
                else
                {
                    using var path = BuildPadPath(p, PadLayerOffset(p));
                    hit = path.Contains(point.X, point.Y);
                }
                if (!hit) continue;
                // Pads on the side facing away get 1e9 added, so any facing-side hit wins while
                // they remain hittable alone.
                if (p.Owner.Side == BoardSide.Bottom != (clickSide == BoardSide.Bottom)) d2 += 1e9f;
                if (d2 < bestD) { bestD = d2; best = p; }
            }
        if (best is { } hitPad) { PadClicked?.Invoke(hitPad); return; }

        if (ViaClickable && ShowVias)
        {
            Via bestVia = null;
            bestD = float.MaxValue;
            float r = 4 * lineScale;
            foreach (var via in Board.Vias)
            {
                // Vias with an empty net or a GND or GND_ net cannot be selected.
                if (via.Net.Length == 0
                 || via.Net == "GND" || via.Net.StartsWith("GND_")) continue;
                // While a layer is soloed, only vias for which Spans is true for it are hit.
                if (SoloLayer is int lv && !via.Spans(lv)) continue;
                float z1 = LayerOffsetOf(via.From), z2 = LayerOffsetOf(via.To);
                if (float.IsNaN(z1) || float.IsNaN(z2)) continue;
                float d2 = DistanceSquaredToSegment(point, ProjectFoldedPoint(via.X, via.Y, z1), ProjectFoldedPoint(via.X, via.Y, z2));
                // A via is hit within 4*lineScale of its projected line; the closest wins.
                if (d2 <= r * r && d2 < bestD) { bestD = d2; bestVia = via; }
            }
            if (bestVia != null) { ViaSelected?.Invoke(bestVia); return; }
        }

        EmptyAreaClicked?.Invoke();
    }

    // Distance from p to segment ab, squared.
    private static float DistanceSquaredToSegment(SKPoint p, SKPoint a, SKPoint b)
    {
        float dx = b.X - a.X, dy = b.Y - a.Y;
        float lengthSquared = dx * dx + dy * dy;
        // t is the closest point's position along ab clamped to the segment; a zero-length segment
        // uses t 0. For a=(0,0), b=(10,0), p=(15,3), t clamps to 1 and the result is 34.
        float t = lengthSquared > 0 ? Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / lengthSquared, 0, 1) : 0;
        float ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
        return ex * ex + ey * ey;
    }

    private void OnDisappearing(object sender, EventArgs e) => StopMotion();

    private void OnLayoutRefresh(object sender, EventArgs e)
    {
        // With a GL view not yet active the GPU watchdog is armed; with no GL view the renderer is
        // created.
        if (glView != null && !gpuActive) ArmGpuWatchdog();
        else if (glView == null) EnsureRenderer();
    }

    /// <summary>
    /// Returns true while net animation should continue and requests a redraw on whichever views
    /// exist; otherwise stops, disposes cachedImage and returns false.
    /// </summary>
    private bool AdvanceAnimation()
    {
        if (!AnimateNet || !ConnEstablished() || !IsEffectivelyVisible())
        {
            animating = false; cachedImage?.Dispose(); cachedImage = null;
            return false;
        }
        needsRedraw = true;
        glView?.InvalidateSurface();
        canvasView?.InvalidateSurface();
        return true;
    }

    /// <summary>
    /// Returns true to be asked again while moving or under 150 ms since the stopwatch; otherwise
    /// clears snapshotPending and returns false, composing a snapshot first when none exists and
    /// the view is visible.
    /// </summary>
    private bool ComposeSnapshotWhenIdle()
    {
        if (Is3DActive || Board == null)
        {
            snapshotPending = false;
            return false;
        }
        if (Moving || animationStopwatch.ElapsedMilliseconds < 150) return true;
        snapshotPending = false;
        if (layerImage == null && IsEffectivelyVisible()) ComposeSnapshot();
        return false;
    }

    /// <summary>
    /// Maps position 0–1 to an index by truncation: 5 values at 0.6 give index 2; positions above 1
    /// index past the end.
    /// </summary>
    internal static float SampleArray(float[] values, double position) => values[(int)(position * (values.Length - 1))];
}
