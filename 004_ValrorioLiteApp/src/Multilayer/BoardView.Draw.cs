/*
 * Renders a stacked 3D view of a board's copper layers onto a Skia canvas, animates the view
 * angles, toggles a solo layer and builds component body geometry. Draw sets the per-frame yaw and
 * pitch trig and the optional section cut, then paints back to front: far-side bodies, then each
 * layer's outline, traces and pads, then vias, near-side bodies, net highlights and layer labels.
 * SetAngles eases the angles on a dispatcher timer, and a generation counter cancels any older
 * animation. Component layouts are classified by reference-designator prefix, sized from body or
 * pad extents, and cached in componentLayouts after the first build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using SkiaSharp;

namespace Valrorio.Lite.App.Multilayer;

public sealed partial class BoardView : ContentView
{
  private void Draw(SKCanvas canvas)
  {
    var last = Board;
    // TimingTotals is cleared at the start of every frame; the numbered AccumulateTiming calls
    // mark stage boundaries, and the totals are blended into smoothedTimings at the end.
    System.Array.Clear(TimingTotals);
    LastTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
    // The projection is rebuilt only when flagged, and before the trig fields below are set.
    if (NeedsRedraw) { RecomputeProjection(null); NeedsRedraw = false; }
    float yaw = EffectiveYaw * MathF.PI / 180f;
    float tilt = ViewPitch * MathF.PI / 180f;
    // Cosines and sines are computed once per frame rather than once per projected point.
    CosYaw = MathF.Cos(yaw);  SinYaw = MathF.Sin(yaw);
    CosPitch = MathF.Cos(tilt); SinPitch = MathF.Sin(tilt);
    var lays = last.CopperLayers;
    int n = lays.Count;
    // The cut needs at least one layer because the depth case reads the offsets of layers 0 and
    // n-1.
    SectionClipping = SectionEnabled && n > 0;
    if (SectionClipping) { ClipAxis = SectionAxisIndex;  ClipReversed = SectionFlipped;  var k = GetCachedFullBounds();
               // Axis 0 places the cut between the board's left and right edges, axis 1 between
               // top and bottom, and any other axis through the layer stack; for example, left 0,
               // right 100 and SectionPosition 0.5 give a ClipPosition of 50.
               ClipPosition = SectionAxisIndex switch { 0 => Lerp(k.Left,  k.Right, SectionPosition),
                                   1 => Lerp(k.Top,   k.Bottom, SectionPosition),
                                   _ => Lerp(LayerOffset(0, n), LayerOffset(n - 1, n), SectionPosition) }; }
      var b = GetCachedFullBounds();
      float span = MathF.Max(b.Width, b.Height) * ZoomScale;
      // Compact means the zoomed board spans under 60% of the shorter view side; in an 800×600
      // view that is under 360, and outline strokes are then skipped.
      compactView = viewWidth > 0 && viewHeight > 0 && span < 0.6f * MathF.Min(viewWidth, viewHeight);
      // The highlighted net is taken from the explicit net first, then from a pad's non-empty net,
      // then from the selected via's net.
      string? sel = SelectedNet ?? (SelectedPad?.Net is { Length: > 0 } padNet ? padNet : null) ?? SelectedVia?.Net;
      bool dim = sel != null && !AnimateNet;
      using var solid = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
      using var line  = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke,
                                      StrokeCap = SKStrokeCap.Round };
      var font  = boldFont;
      font.Size = 11f * lineScale;
      using var net_paint = new SKPaint { IsAntialias = true };
      var bb = GetCachedBoardBounds();
      var overlay = new List<(int layer, SKPoint p)>(n);
      bool flip = Flipped3D;
    AccumulateTiming(6);
    // Far-side bodies are drawn first so the layers paint over them; flipping swaps which side is
    // far.
    if (ShowBodies && !SectionMoving)
        DrawLayer(canvas, flip ? BoardSide.Top : BoardSide.Bottom, dim, solid, line);
    AccumulateTiming(4);
    for (int d = 0; d < n; d++)
    {
      // When not flipped, zi runs from n-1 down to 0, so layer index 0, which is treated as the
      // top side below, is painted last and nearest.
      int zi = flip ? d : n - 1 - d;
      int layer = lays[zi];
      float z = LayerOffset(zi, n);
      bool own = SoloLayer == layer;
      bool other = SoloLayer != null && SoloLayer != layer;
      // A layer entirely past a depth cut is skipped but still gets a label anchor.
      if (SectionClipping && ClipAxis == 2 && !PassesSectionClip(0f, 0f, z))
      {
        overlay.Add((layer, ProjectPoint3D(flip ? bb.Right : bb.Left, bb.Top, z)));
        continue;
      }
      // For an X or Y cut, the clip rectangle is applied in the layer's transformed space and the
      // matrix is then restored, so later drawing keeps the original matrix while the clip stays
      // in effect until Restore.
      bool minidraw = SectionClipping && ClipAxis != 2;
      if (minidraw)
      {
        canvas.Save();
        var cu0 = canvas.TotalMatrix;
        canvas.Concat(BuildTransform(z));
        canvas.ClipRect(GetSectionClipRect(), SKClipOperation.Intersect);
        canvas.SetMatrix(cu0);
      }
      if (last.EdgeLoops.Count > 0)
      {
      using var poly = new SKPath();
      // All visible edge loops are merged into one path, each projected at the layer's depth.
      for (int pi = 0; pi < last.EdgeLoops.Count; pi++)
      {
        if (hiddenEdgeLoops.Contains(pi)) continue;
        var pts = last.EdgeLoops[pi];
        var first = ProjectFoldedPoint(pts[0].Item1, pts[0].Item2, z);
        poly.MoveTo(first);
        for (int q = 1; q < pts.Count; q++)
          poly.LineTo(ProjectFoldedPoint(pts[q].Item1, pts[q].Item2, z));
        poly.Close();
      }
      // When another layer is soloed, this outline is drawn at 36% of the 3D opacity.
      solid.Color = boardBackdropColor.WithAlpha((byte)(opacity3d * 255 * (other ? .36f : 1)));
      canvas.DrawPath(poly, solid);
      if (!compactView)
      {
        line.StrokeWidth = lineScale;
        line.Color = tealColor.WithAlpha(other ? (byte)60 : (byte)160);
        canvas.DrawPath(poly, line);
      }
      }
      AccumulateTiming(1);
      // A hidden layer is still drawn when it is the soloed one.
      if ((!HiddenLayers.Contains(layer) || own) && last.TracesByLayer.TryGetValue(layer, out var tr))
      {
        var lc = ApplyRenderMode(layer, layerIndexMap.TryGetValue(layer, out int kk) ? kk : 0);
        // Trace alpha is 18 when another layer is soloed, 45 when a net selection dims the view,
        // and 200 otherwise.
        var pic = BuildTraceLayerPicture(layer, tr, lc.WithAlpha(other ? (byte)18 : (dim ? (byte)45 : (byte)200)));
        DrawTransformedPicture(canvas, pic, z);
      }
      AccumulateTiming(2);
      // Pads are drawn only on the first and last layers of the stack.
      if (ShowPads && (zi == 0 || zi == n - 1))
      {
        bool topSide = zi == 0;
        DrawTransformedPicture(canvas, BuildPadPicture(topSide, other ? (byte)30 : dim ? (byte)70 : (byte)235), z);
      }
      AccumulateTiming(3);
      if (minidraw) canvas.Restore();
      // The label anchor is the board's top-left corner, or top-right when flipped, projected at
      // this layer's depth.
      overlay.Add((layer, ProjectPoint3D(flip ? bb.Right : bb.Left, bb.Top, z)));
    }
    if (ShowVias && !Moving)
    {
      // Via barrels are drawn only in exploded mode or when the 3D opacity is below 0.6.
      if (ExplodedFlag || opacity3d < 0.6f)
      {
        using var va = new SKPath();
        foreach (var via in last.Vias)
        {
          float ta = LayerOffsetOf(via.From), tb = LayerOffsetOf(via.To);
          // A via whose end layers have no offset (NaN) is skipped.
          if (float.IsNaN(ta) || float.IsNaN(tb)) continue;
          if (SoloLayer is int so && !via.Spans(so)) continue;
          if (SectionClipping)
          {
            if (ClipAxis == 2)
            {
              // A depth cut trims the barrel: without reversal only the part up to ClipPosition
              // stays, so ta=0, tb=3 and ClipPosition=1 give a segment from 1 to 0; lo > hi means
              // the whole barrel is cut away.
              float lo = MathF.Min(ta, tb), hi = MathF.Max(ta, tb);
              if (ClipReversed) lo = MathF.Max(lo, ClipPosition);
              else     hi = MathF.Min(hi, ClipPosition);
              if (lo > hi) continue;
              ta = hi; tb = lo;
            }
            else if (!PassesSectionClip(MapThroughFolds(via.X, via.Y), via.Y, 0f)) continue;
          }
          var p1 = ProjectFoldedPoint(via.X, via.Y, ta);
          var p2 = ProjectFoldedPoint(via.X, via.Y, tb);
          if (!RectsOverlap(p1, p2)) continue;
          va.MoveTo(p1); va.LineTo(p2);
        }
        // The stroke widens with zoom but never drops below 0.8 of lineScale.
        line.StrokeWidth = MathF.Max(.06f * ZoomScale, .8f * lineScale);
        line.Color = bronzeColor.WithAlpha(dim ? (byte)35 : (byte)90);
        canvas.DrawPath(va, line);
      }
    }
    AccumulateTiming(5);
    // Near-side bodies come after the vias so they cover the barrels.
    if (ShowBodies && !SectionMoving)
      DrawLayer(canvas, flip ? BoardSide.Bottom : BoardSide.Top, dim, solid, line);
    AccumulateTiming(4);
    if (sel != null && !AnimateNet) DrawNet(canvas, sel, solid, line, null);
    // Each NetSorot entry draws its net with the stored value, while the static selection passes
    // null.
    if (NetSorot.Count > 0)
      foreach (var kv in NetSorot) DrawNet(canvas, kv.Key, solid, line, kv.Value);
    // The selected via is outlined in white over its full span, with no section trimming.
    if (SelectedVia is { } vq && !float.IsNaN(LayerOffsetOf(vq.From)) && !float.IsNaN(LayerOffsetOf(vq.To)))
    { line.Color = SKColors.White; line.StrokeWidth = 3f * lineScale;
      canvas.DrawLine(ProjectFoldedPoint(vq.X, vq.Y, LayerOffsetOf(vq.From)), ProjectFoldedPoint(vq.X, vq.Y, LayerOffsetOf(vq.To)), line); }
    DrawLayerLabels(canvas, overlay, font, solid, line, net_paint);
    AccumulateTiming(6);
    // Exponential smoothing keeps 85% of the old value; a zero entry is seeded with the raw total,
    // so old 10 and new 20 give 11.5.
    for (int sk = 0; sk < smoothedTimings.Length; sk++)
      smoothedTimings[sk] = smoothedTimings[sk] is not 0 ? smoothedTimings[sk] * 0.85f + TimingTotals[sk] * 0.15f : TimingTotals[sk];
    onLayoutDone?.Invoke();
  }

  public (float yaw, float pitch) ViewAngles => (ViewYaw, ViewPitch);

  public event Action? Painted3D
  {
    add => onLayoutDone += value;
    remove => onLayoutDone -= value;
  }

  /// <summary>
  /// The yaw delta is wrapped into [-180, 180) so the turn takes the short way; from 170 to -170 it
  /// gives +20 instead of -340. ViewChangedHandlers fires at the start, not when the animation
  /// ends.
  /// </summary>
  public void SetAngles(float ty, float tp, float ms = 280f)
  {
    LastView = null;
    PendingViewAngles = (ty, tp);
    float f0 = ViewYaw;  float p0 = ViewPitch;  float fk = ((ty - f0) % 360f + 540f) % 360f - 180f;
    var sw = System.Diagnostics.Stopwatch.StartNew();
    int run = ++ViewGeneration;
    // Each 15 ms tick returns true to continue and false to stop; a tick from a superseded run
    // stops at once.
    Dispatcher.StartTimer(TimeSpan.FromMilliseconds(15), () =>
    {
      if (run != ViewGeneration) return false;
      float u = MathF.Min(1f, sw.ElapsedMilliseconds / ms);
      float e = u < .5f ? 2 * u * u : 1 - MathF.Pow(-2 * u + 2, 2) / 2;   // ease in-out
      ViewYaw = f0 + fk * e;
      ViewPitch = p0 + (tp - p0) * e;
      InvalidateSurface();
      if (u < 1f) return true;
      // The final yaw is normalized into [-180, 180), unlike the eased values between ticks.
      ViewYaw = ((ty % 360) + 540) % 360 - 180;
      ViewPitch = tp;
      PendingViewAngles = null; InvalidateSurface(); return false;
    });
    ViewChangedHandlers?.Invoke();
  }

  public event Action? SoloChanged
  {
    add => SoloLayerCleared += value;
    remove => SoloLayerCleared -= value;
  }

  public Microsoft.Maui.Graphics.Point? TagDock
  {
    get => lastPoint;
    set => lastPoint = value;
  }

  /// <summary>
  /// The first hit rectangle containing the point wins; tapping the soloed layer clears the solo.
  /// SoloLayerCleared fires on both set and clear.
  /// </summary>
  private bool ToggleSoloAt(SKPoint s)
  {
    foreach (var (r, recipe) in layerHitRects)
      if (r.Contains(s))
      {
        SoloLayer = SoloLayer == recipe ? null : recipe;
        SoloLayerCleared?.Invoke();
        InvalidateSurface();
        return true;
      }
    return false;
  }

  /// <summary>
  /// The leading letters of the reference designator are upper-cased and mapped to a category;
  /// "r12" gives "R" and category 2. Unknown or empty prefixes use BigBody to choose 5 or 3.
  /// </summary>
  private static int ClassifyComponent(Component part)
  {
    string refDes = part.RefDes;
    int prefix = 0;
    while (prefix < refDes.Length && char.IsLetter(refDes[prefix])) prefix++;
    return refDes.Substring(0, prefix).ToUpperInvariant() switch
    {
      "PP" or "TP" => 0,
      "C" => 1,
      "RD" or "RC" or "DZ" or "D" or "R" => 2,
      "L" or "Y" => 3,
      "FL" or "FD" => 4,
      "J" => 6,
      "U" => 5,
      _ => part.BigBody ? 5 : 3,
    };
  }

  /// <summary>
  /// Category 0 and unknown categories return 0, which BuildComponentLayouts uses to drop the part.
  /// </summary>
  private static float GetCategoryRatio(int kind) => kind switch
  {
    1 => 0.25f,
    2 => 0.16f,
    3 => 0.3f,
    4 => 0.14f,
    5 => 0.26f,
    6 => 0.2f,
    _ => 0f,
  };

  private static SKColor GetLayerColor(int kind) => kind switch
  {
    1 => paleBrownColor,
    3 or 4 => innerLayerColor,
    _ => blackColor,
  };

  /// <summary>
  /// Each channel is moved 38% toward a fixed grey-blue, then side 2 is darkened and side 0
  /// brightened; red 1.0 becomes 0.749, and on side 0 that becomes 0.749 × 1.085 + 0.085 ≈ 0.898,
  /// or byte 229.
  /// </summary>
  private static SKColor ShadeColor(SKColor color, int side, byte alpha)
  {
    float red = (float)color.Red / 255, green = (float)color.Green / 255, blue = (float)color.Blue / 255;
    red += (0.34f - red) * .38f; green += (0.38f - green) * .38f; blue += (0.43f - blue) * .38f;
    float adjust = side == 2 ? -.085f : side == 0 ? .085f : 0;
    byte ToColorByte(float g) => (byte)(Math.Clamp(g * (1 + adjust) + adjust, 0, 1) * 255);
    return new SKColor(ToColorByte(red), ToColorByte(green),
                       ToColorByte(blue), alpha);
  }

  /// <summary>
  /// For two-pad kinds 1–4 or four-pad kind 1, the bounds are the pad extents intersected with the
  /// body, falling back to the body if that is empty. Other non-connectors with 3 or more pads use
  /// the pad extents plus a 0.06 margin. The rest shrink the body by 8% per side (14% for
  /// connectors), and flagged parts keep the body unchanged.
  /// </summary>
  private static (float, float, float, float, float) ComputeBodyBounds(Component part, int kind, (float, float, float, float) body)
  {
    float left = body.Item1, top = body.Item2, right = body.Item3, bottom = body.Item4;
    if (!part.flagged)
    {
      if (kind is >= 1 and <= 4 && part.Pads.Count == 2 ||
          kind == 1 && part.Pads.Count == 4)
      {
        left = top = float.MaxValue; right = bottom = float.MinValue;
        foreach (var p in part.Pads)
        {
          float r = p.Angle * MathF.PI / 180, e = MathF.Abs(MathF.Cos(r)), n = MathF.Abs(MathF.Sin(r));
          // These are half extents of the rotated pad; at 90° SizeA and SizeB swap roles.
          float ex = p.SizeA / 2 * e + p.SizeB / 2 * n, ey = p.SizeA / 2 * n + p.SizeB / 2 * e;  // oriented
          left = Math.Min(left, p.X - ex); right = Math.Max(right, p.X + ex);
          top = Math.Min(top, p.Y - ey); bottom = Math.Max(bottom, p.Y + ey);
        }
        left = Math.Max(left, body.Item1); top = Math.Max(top, body.Item2); right = Math.Min(right, body.Item3); bottom = Math.Min(bottom, body.Item4);
        if (right <= left || bottom <= top) (left, top, right, bottom) = body;
      }
      else if (kind != 6 && part.Pads.Count >= 3)
      {
        left = top = float.MaxValue; right = bottom = float.MinValue;
        foreach (var p in part.Pads)
        {
          float r = p.Angle * MathF.PI / 180, e = MathF.Abs(MathF.Cos(r)), n = MathF.Abs(MathF.Sin(r));
          float ex = p.SizeA / 2 * e + p.SizeB / 2 * n, ey = p.SizeA / 2 * n + p.SizeB / 2 * e;
          left = Math.Min(left, p.X - ex); right = Math.Max(right, p.X + ex);
          top = Math.Min(top, p.Y - ey); bottom = Math.Max(bottom, p.Y + ey);
        }
        left -= .06f; top -= .06f; right += .06f; bottom += .06f;
      }
      else
      {
        float e = kind == 6 ? .14f : .08f;
        float dx = (right - left) * e, dy = (bottom - top) * e;
        left += dx; right -= dx; top += dy; bottom -= dy;
      }
    }
    float ratio = GetCategoryRatio(kind);
    if (kind is >= 1 and <= 4)
      ratio = Math.Clamp(Math.Min(right - left, bottom - top) * .5f, 0.05f, ratio);
    return (left, top, right, bottom, ratio);
  }

  private List<ComponentItem> BuildComponentLayouts()
  {
    // The list is built once and reused until componentLayouts is reset elsewhere.
    if (componentLayouts != null) return componentLayouts;
    var s = new List<ComponentItem>();
    foreach (var c in Board.Components)
    { if (c.Body is not (var bx0, var by0, var fx0, var fy0)) continue;
      int k = ClassifyComponent(c); if (GetCategoryRatio(k) <= 0) continue;
      var (bx, by, fx, fy, height) = ComputeBodyBounds(c, k, (bx0, by0, fx0, fy0));
      // The fifth value from ComputeBodyBounds is stored in Rotation.
      var r = new ComponentItem { Part = c, LayerIndex = k, X = bx, Y = by, Width = fx, Height = fy, Rotation = height };
      if ((k is >= 1 and <= 2 || k == 1) && c.Pads.Count == 2 || k == 1 && c.Pads.Count == 4)
        r.Pieces = BuildPadFills(c, k, bx, by, fx, fy, height);
      else if (k == 6 && c.Pads.Count > 0) BuildOutlines(r);
      s.Add(r);
    }
    // Only pads of parts without pad-fill pieces are recorded as pickable.
    pickablePads = s.Where(o => o.Pieces == null).SelectMany(o => o.Part.Pads).ToHashSet();
    return componentLayouts = s;
  }

  /// <summary>
  /// The two largest pads by area set the long axis, which runs along X when they lie farther apart
  /// in X. End caps take 22% each, so b0=0 and e0=1 give caps [0, 0.22] and [0.78, 1]. Callers pass
  /// parts with two or four pads.
  /// </summary>
  private static BodyOutline[] BuildPadFills(Component comp, int BodyShape, float x1, float y1, float x2, float y2,
                      float BodyHeight)
  {
    SKColor fill = GetLayerColor(BodyShape);
    Pad[] c = [.. comp.Pads.OrderByDescending(p => p.SizeA * p.SizeB).Take(2)];
    Pad p0 = c[0], p1 = c[1];
    bool u = Math.Abs(p1.X - p0.X) >= Math.Abs(p1.Y - p0.Y);
    float b0 = u ? x1 : y1, e0 = u ? x2 : y2;
    float len = (e0 - b0) * 0.22f;
    var tin = BodyShape == 1 ? specialPartColor : fill;
    float l1 = u ? y1 : x1, l2 = u ? y2 : x2;
    List<(float, float, float, float, SKColor)> seg =
    [
      (b0, b0 + len, l1, l2, edgeColor),
      (e0 - len, e0, l1, l2, edgeColor),
    ];
    bool split = false;
    if (comp.Pads.Count == 4)
    {
      Pad[] oth = comp.Pads.Except(c).ToArray();
      float mid = oth.Average(p => u ? p.X : p.Y);
      float half = oth.Max(p => u ? p.SizeA : p.SizeB) * 0.4f;
      // The middle split keeps 0.02 clear of both caps; if nothing is left, one plain middle
      // segment is used instead.
      float M0 = Math.Max(mid - half, b0 + len + 0.02f), M1 = Math.Min(mid + half, e0 - len - 0.02f);
      if (M1 > M0)
      {
        float t = (l2 - l1) * 0.16f;
        seg.Add((b0 + len, M0, l1, l2, tin));
        seg.Add((M1, e0 - len, l1, l2, tin));
        seg.Add((M0, M1, l1, l1 + t, edgeColor));
        seg.Add((M0, M1, l1 + t, l2 - t, tin));
        seg.Add((M0, M1, l2 - t, l2, edgeColor));
        split = true;
      }
    }
    if (!split) seg.Add((b0 + len, e0 - len, l1, l2, tin));
    // Segments are built in axis-relative coordinates and swapped back to X/Y when the long axis
    // is vertical.
    return seg.Select(s => u
        ? new BodyOutline(s.Item1, s.Item3, s.Item2, s.Item4, BodyHeight, s.Item5, fill)
        : new BodyOutline(s.Item3, s.Item1, s.Item4, s.Item2, BodyHeight, s.Item5, fill)).ToArray();
  }
}
