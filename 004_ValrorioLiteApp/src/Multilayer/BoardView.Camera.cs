/*
 * Handles the board canvas's 2D pointer input (drag to pan, tap to pick a pad or via, wheel to
 * zoom) and holds the 3D camera: view and section properties, animated view and layer-gap changes,
 * projection math and cached recorded pictures. Touches go first to HandleTouch, then to the 3D
 * handler when 3D is active, and only otherwise to the 2D pan and tap logic. RecomputeProjection
 * fits the board into the view by setting ZoomScale, OffsetX and OffsetY. ProjectPoint3D and
 * BuildTransform then map board coordinates to screen pixels using those values. Animations run on
 * 15 ms dispatcher timers, and each is stamped with a freshly incremented counter that StopMotion
 * increments again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace Valrorio.Lite.App.Multilayer;

public sealed partial class BoardView : ContentView
{
/// <summary>
/// Pressed records a pan origin only for the left or an unknown mouse button, so other buttons
/// never pan or tap. A drag starts once the Manhattan distance from the press passes 4*lineScale (5
/// px at lineScale 1) and stays started until release. The pan is origin plus total offset, so it
/// does not drift.
/// </summary>
void OnCanvasTouch(object? sender, SKTouchEventArgs e)
{
if (HandleTouch(e)) { e.Handled = true; return; }
if (Is3DActive) { OnTouch(e); return; }
switch (e.ActionType)
{
case SKTouchAction.Pressed:
if (e.MouseButton is SKMouseButton.Left or SKMouseButton.Unknown)
{
TouchStartPoint = e.Location;
PanOrigin = new SKPoint(PanX, PanY);
DragStarted = false;
}
break;
case SKTouchAction.Moved:
{
var (mmx, mmy) = ScreenToBoard(e.Location.X, e.Location.Y);
CursorMoved?.Invoke(mmx, mmy);
if (TouchStartPoint is { } from && e.InContact)
{
float dx = e.Location.X - from.X, dy = e.Location.Y - from.Y;
if (System.Math.Abs(dx) + System.Math.Abs(dy) > 4 * lineScale) DragStarted = true;
if (DragStarted)
{
PanLocked = false;
PanX = PanOrigin.X + dx;
PanY = PanOrigin.Y + dy;
InvalidateSurface();
}
}
break;
}
case SKTouchAction.Released:
// A release with no drag counts as a tap. Cancelled never taps.
if (TouchStartPoint != null && !DragStarted) HandleTap(e.Location);
bool changed = TouchStartPoint != null && DragStarted;
TouchStartPoint = null;
if (changed) InvalidateSurface();
break;
case SKTouchAction.Cancelled:
if (TouchStartPoint != null && DragStarted) InvalidateSurface();
TouchStartPoint = null;
break;
case SKTouchAction.WheelChanged:
{
RestartWheelTimer();
// Each wheel event zooms by a fixed factor of 1.2 in or out, whatever the size of the delta.
ZoomAt(e.Location, e.WheelDelta > 0 ? 1.2f : 1 / 1.2f);
break;
}
}
e.Handled = true;
}

(float Halfw, float Halfh) PadSizePixels(Pad p)
{
// A pad with a positive size gets that size times PadScale, floored at 1.5*lineScale. A zero or
// negative size falls back to PadScale*0.45 clamped to [1.5, 10]*lineScale. For example, PadScale
// 4 and lineScale 1 give a fallback of 1.8 px, and SizeA 0.5 gives 2 px.
float mind = System.Math.Clamp(PadScale * 0.45f, 1.5f * lineScale, 10 * lineScale);
return (
p.SizeA > 0 ? System.Math.Max(p.SizeA * PadScale, 1.5f * lineScale) : mind,
p.SizeB > 0 ? System.Math.Max(p.SizeB * PadScale, 1.5f * lineScale) : mind);
}

/// <summary>
/// A round pad is tested as a circle whose radius is half the larger dimension plus extra. Any
/// other shape rotates the tap offset into the pad's frame and compares it with half of each
/// dimension plus extra. The angle's sign flips when StretchX*StretchY is negative, and
/// QuarterTurns adds 90° per turn.
/// </summary>
bool HitTestPad(Pad p, SKPoint q, float extra)
{
var (hw, hh) = PadSizePixels(p);
float lx = q.X - ComputeScreenX(p.X, p.Y), ly = q.Y - ComputeScreenY(p.X, p.Y);
if (p.Shape == PadShape.Round)
{
float r = System.Math.Max(hw, hh) / 2 + extra;
return lx * lx + ly * ly <= r * r;
}
float a = (StretchX * StretchY * p.Angle + 90 * QuarterTurns) * MathF.PI / 180f;
float ca = MathF.Cos(a), sa = MathF.Sin(a);
float hl = lx * ca + ly * sa, hs = -lx * sa + ly * ca;
return MathF.Abs(hl) <= hw / 2 + extra && MathF.Abs(hs) <= hh / 2 + extra;
}

bool IsPickablePad(Pad p) => IsPadVisible(p) && !p.IsGnd;

/// <summary>
/// Any tap first clears solo-layer mode. Pads take priority over vias. The first pass keeps the pad
/// whose shape contains the tap, within 2*lineScale of slack, and whose centre is nearest. Only if
/// that finds nothing does a second pass pick the nearest small pad (under 6*lineScale) within
/// 8*lineScale of its centre.
/// </summary>
void HandleTap(SKPoint pos)
{
if (Board == null) return;
if (SoloLayer != null) { SoloLayer = null; SoloLayerCleared?.Invoke(); InvalidateSurface(); }
Pad? bestPad = null; float bestD = float.MaxValue;
if (ShowPads)
{
foreach (var p in Board.Pads)
if (IsPickablePad(p))
{
float dx = ComputeScreenX(p.X, p.Y) - pos.X, dy = ComputeScreenY(p.X, p.Y) - pos.Y;
float d = dx * dx + dy * dy;
if (d < bestD && HitTestPad(p, pos, 2 * lineScale)) { bestD = d; bestPad = p; }
}
if (bestPad == null)
{
float minPin = 8f * lineScale; bestD = minPin * minPin;
foreach (var p in Board.Pads)
if (IsPickablePad(p) && !(System.Math.Max(PadSizePixels(p).Halfw, PadSizePixels(p).Halfh) >= 6 * lineScale))
{
float dx = ComputeScreenX(p.X, p.Y) - pos.X, dy = ComputeScreenY(p.X, p.Y) - pos.Y;
float d = dx * dx + dy * dy;
if (d < bestD) { bestD = d; bestPad = p; }
}
}
}
if (bestPad != null) { PadClicked?.Invoke(bestPad); return; }
if (ViaClickable && ShowVias)
{
Via? bestVia = null; bestD = float.MaxValue;
foreach (var via in Board.Vias)
{
// Vias with no net or a GND net are skipped. In solo mode only vias spanning the solo layer count.
if (via.Net.Length == 0 || via.Net == "GND" || via.Net.StartsWith("GND_")) continue;
if (SoloLayer is int vs && !via.Spans(vs)) continue;
float dx = ComputeScreenX(via.X, via.Y) - pos.X, dy = ComputeScreenY(via.X, via.Y) - pos.Y;
float d = dx * dx + dy * dy;
// Pick radius is the via's pixel radius, floored at 1.2*lineScale, plus 2*lineScale. For example,
// Size 0.6, PadScale 10 and lineScale 1 give 3 + 2 = 5 px.
float rr = System.Math.Max(via.Size / 2 * PadScale, 1.2f * lineScale) + 2 * lineScale;
if (d <= rr * rr && d < bestD) { bestD = d; bestVia = via; }
}
if (bestVia != null) { ViaSelected?.Invoke(bestVia); return; }
}
EmptyAreaClicked?.Invoke();
}

public bool Mode3D
{
get => Is3DActive;
set
{
if (Is3DActive == value) return;
Is3DActive = value;
// Leaving 3D stops any running demo.
if (value) NeedsRedraw = true;
else StopDemo();
InvalidateSurface();
}
}

public bool ShowBodies
{
get => BodiesVisibleFlag;
set { BodiesVisibleFlag = value; InvalidateSurface(); }
}

public float LayerGap
{
get => LayerSpacing;
set { LayerSpacing = System.Math.Clamp(value, 0.02f, 8f); InvalidateSurface(); }
}

public bool Exploded
{
get => ExplodedFlag;
set
{
// ShowVias is hidden while exploded in 3D. The gap animates towards 5 when exploded or 0.06 when
// collapsed, the same values StopMotion snaps to.
var animation = new ExplodeAnimation { Owner = this };
if (ExplodedFlag == value) return;
ExplodedFlag = value;
if (Is3DActive) ShowVias = !value;
animation.StartGap = LayerSpacing;
animation.TargetGap = value ? 5f : 0.06f;
ExplodeAnimating = true;
animation.Stopwatch = Stopwatch.StartNew();
animation.ExpectedStamp = ++AnimationToken;
Dispatcher.StartTimer(TimeSpan.FromMilliseconds(15), animation.Step);
}
}

public bool RotateDrag
{
get => RotateDragEnabled;
set => RotateDragEnabled = value;
}

/// <summary>
/// Fits the eight corners of the board rectangle, spread over the top and bottom layer heights,
/// into the view after yaw and pitch rotation, leaving 40*lineScale on each side. For example, a
/// 1000x800 view with projected size 200x100 and lineScale 1 gives min(920/200, 720/100) = 4.6.
/// Passing explicit bounds flattens the box to z = 0.
/// </summary>
void RecomputeProjection(SKRect? bounds = null)
{
if (Board == null || viewWidth == 0) return;
SKRect r = bounds ?? GetCachedBoardBounds();
CenterX3D = r.MidX;
CenterY3D = r.MidY;
int n = System.Math.Max(Board.CopperLayers.Count, 1);
float zTop = bounds == null ? LayerOffset(0, n) : 0f;
float zBottom = bounds == null ? LayerOffset(n - 1, n) : 0f;
float yaw = EffectiveYaw * MathF.PI / 180f, pitch = ViewPitch * MathF.PI / 180f;
float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw), cp = MathF.Cos(pitch), sp = MathF.Sin(pitch);
float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
foreach (float x in new[] { r.Left, r.Right })
foreach (float y in new[] { r.Top, r.Bottom })
foreach (float z in new[] { zTop, zBottom })
{
float dx = x - CenterX3D, dy = CenterY3D - y;
if (Flipped3D) dx = -dx;
float px = dx * cy - dy * sy;
float py = -((dx * sy + dy * cy) * cp + z * sp);
minX = System.Math.Min(minX, px);
maxX = System.Math.Max(maxX, px);
minY = System.Math.Min(minY, py);
maxY = System.Math.Max(maxY, py);
}
// Extents are floored at 1 so a degenerate board cannot divide by zero, and the zoom never drops
// below 0.02*lineScale.
float w = System.Math.Max(maxX - minX, 1f), h = System.Math.Max(maxY - minY, 1f);
ZoomScale = System.Math.Max(System.Math.Min((viewWidth - 80f * lineScale) / w, (viewHeight - 80f * lineScale) / h), 0.02f * lineScale);
OffsetX = viewWidth / 2f - (minX + maxX) / 2f * ZoomScale;
OffsetY = viewHeight / 2f - (minY + maxY) / 2f * ZoomScale;
}

SKRect GetCachedBoardBounds()
{
// Computed on first use and reused until the field is set back to null.
CachedBoardBounds ??= ComputeBoardBounds();
return CachedBoardBounds.Value;
}

/// <summary>
/// Uses only pad centres, folded in X, and falls back to the full bounds when the board has no
/// pads.
/// </summary>
SKRect ComputeBoardBounds()
{
var pads = Board.Pads;
if (pads.Count == 0) return GetCachedFullBounds();
float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
foreach (var p in pads)
{
float x = MapThroughFolds(p.X, p.Y);
minX = System.Math.Min(minX, x);
maxX = System.Math.Max(maxX, x);
minY = System.Math.Min(minY, p.Y);
maxY = System.Math.Max(maxY, p.Y);
}
return new SKRect(minX, minY, maxX, maxY);
}

float MapThroughFolds(float x, float y)
{
// The first fold that contains the point wins, so fold order matters where folds overlap.
foreach (var fold in Board.Folds)
if (fold.Contains(x, y)) return fold.MapX(x);
return x;
}

SKPoint ProjectFoldedPoint(float x, float y, float z) => ProjectPoint3D(MapThroughFolds(x, y), y, z);

public bool Flipped3D
{
get => IsFlipped;
set
{
if (IsFlipped == value) return;
IsFlipped = value;
NeedsRedraw = true;
InvalidateSurface();
}
}

/// <summary>MCAD 정면/측면/등각 같은 시점으로 부드럽게 다가간다(몇 분의 일초). View3D로 고른다.</summary>
public void SetView3D(View3D v, float ms = 280f)
{
var animation = new PanToAnimation { Owner = this, DurationMs = ms };
LastView = v;
(float targetYaw, float targetTilt) = v switch
{
View3D.Top => (0f, 0f),
View3D.Bottom => (0f, 0f),
View3D.Front => (0f, 88f),
View3D.Back => (180f, 88f),
View3D.Left => (90f, 88f),
View3D.Right => (-90f, 88f),
View3D.Isometric => (-45f, 54.74f),
View3D.Dimetric => (-45f, 70f),
_ => (-25f, 60f),
};
animation.RestoreX = targetYaw;
animation.RestoreY = targetTilt;
// Top and Bottom write the flip field directly, so Flipped3D's NeedsRedraw and InvalidateSurface
// do not run here.
if (v == View3D.Top) IsFlipped = false;
else if (v == View3D.Bottom) IsFlipped = true;
// Kept so StopMotion can jump straight to the target angles.
PendingViewAngles = (targetYaw, targetTilt);
animation.OriginX = ViewYaw;
animation.OriginY = ViewPitch;
// Takes the shortest signed turn in [-180, 180). For example, going from 170 to -170 gives ((-340
// % 360) + 540) % 360 - 180 = 20, not -340.
animation.DeltaX = ((targetYaw - animation.OriginX) % 360f + 540f) % 360f - 180f;
animation.Stopwatch = Stopwatch.StartNew();
animation.ExpectedStamp = ++ViewGeneration;
Dispatcher.StartTimer(TimeSpan.FromMilliseconds(15), animation.AdvancePanTo);
}

/// <summary>마지막으로 부른 방향 슬롯.</summary>
public View3D? LastView
{
get => CurrentView3D;
private set => CurrentView3D = value;
}

public bool DemoRunning => DemoTokenSource != null;

public event Action? ViewChanged
{
add => ViewChangedHandlers += value;
remove => ViewChangedHandlers -= value;
}

public event Action? DemoChanged
{
add => DemoChangedHandlers += value;
remove => DemoChangedHandlers -= value;
}

public void StartDemo()
{
// A second call while the demo runs does nothing.
if (DemoTokenSource != null) return;
DemoTokenSource = new CancellationTokenSource();
RunDemoLoop(DemoTokenSource.Token);
DemoChangedHandlers?.Invoke();
}

/// <summary>
/// Increments both animation counters, then snaps yaw, pitch and layer spacing to their final
/// values.
/// </summary>
public void StopMotion()
{
StopDemo();
++ViewGeneration; ++AnimationToken;
if (PendingViewAngles is { } a) { ViewYaw = a.Item1; ViewPitch = a.Item2; PendingViewAngles = null; }
ExplodeAnimating = false;
LayerSpacing = ExplodedFlag ? 5f : 0.06f;
NeedsRedraw = true;
}

bool IsEffectivelyVisible()
{
if (!IsLoaded) return false;
// Walks up the parent chain, because any hidden ancestor hides this view.
for (Element? e = this; e != null; e = e.Parent)
if (e is VisualElement v && !v.IsVisible) return false;
return true;
}

public void StopDemo()
{
if (DemoTokenSource == null) return;
DemoTokenSource.Cancel();
DemoTokenSource = null;
DemoChangedHandlers?.Invoke();
}

SKPoint ProjectPoint3D(float x, float y, float z)
{
float dx = x - CenterX3D, dy = CenterY3D - y;
// The flipped view looks from below by mirroring X and Z. Screen Y is negated because it grows
// downward.
if (Flipped3D) { dx = -dx; z = -z; }
float sx = dx * CosYaw - dy * SinYaw;
float sy = -((dx * SinYaw + dy * CosYaw) * CosPitch + z * SinPitch);
return new SKPoint(OffsetX + sx * ZoomScale, OffsetY + sy * ZoomScale);
}

/// <summary>
/// The affine form of ProjectPoint3D for the plane at height z. Expanding that projection gives
/// these coefficients, so a picture recorded in board coordinates draws with a single Concat.
/// </summary>
SKMatrix BuildTransform(float z)
{
float sign = Flipped3D ? -1 : 1;
if (Flipped3D) z = -z;
float sx = ZoomScale * sign * CosYaw;
float kx = ZoomScale * SinYaw;
float ky = -ZoomScale * sign * SinYaw * CosPitch;
float sy = ZoomScale * CosYaw * CosPitch;
return new SKMatrix
{
ScaleX = sx, SkewX = kx, TransX = OffsetX - sx * CenterX3D - kx * CenterY3D,
SkewY = ky, ScaleY = sy, TransY = OffsetY - ky * CenterX3D - sy * CenterY3D - ZoomScale * z * SinPitch,
Persp2 = 1f
};
}

void DrawTransformedPicture(SKCanvas canvas, SKPicture picture, float z)
{
SKMatrix m = BuildTransform(z);
canvas.Save();
canvas.Concat(ref m);
canvas.DrawPicture(picture);
canvas.Restore();
}

/// <summary>
/// Rounds the zoom down to a power of two (5.3 becomes 4, 0.7 becomes 0.5). The picture stamps
/// include it, so cached pictures re-record only when the zoom crosses a power of two.
/// </summary>
float PowerOfTwoZoom() => MathF.Pow(2f, MathF.Floor(MathF.Log2(System.Math.Max(ZoomScale, 0.001f))));

/// <summary>
/// Does the same with cos(pitch), floored at 1/32; for example, 0.6 becomes 0.5.
/// </summary>
float PowerOfTwoPitchScale() => MathF.Pow(2f, MathF.Floor(MathF.Log2(System.Math.Max(CosPitch, 0.03125f))));

SKRect GetCachedFullBounds()
{
CachedFullBounds ??= ComputeFullBounds();
return CachedFullBounds.Value;
}

/// <summary>
/// Covers trace endpoints and pad centres, both folded in X, with a 5-unit margin. An empty board
/// gives a fixed ±10 rectangle.
/// </summary>
SKRect ComputeFullBounds()
{
var board = Board;
float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
void ExpandBounds(float x, float y)
{
float fx = MapThroughFolds(x, y);
minX = System.Math.Min(minX, fx);
minY = System.Math.Min(minY, y);
maxX = System.Math.Max(maxX, fx);
maxY = System.Math.Max(maxY, y);
}
foreach (var t in board.Traces)
{
ExpandBounds(t.X1, t.Y1);
ExpandBounds(t.X2, t.Y2);
}
foreach (var p in board.Pads) ExpandBounds(p.X, p.Y);
if (minX > maxX) return new SKRect(-10f, -10f, 10f, 10f);
return new SKRect(minX - 5f, minY - 5f, maxX + 5f, maxY + 5f);
}

SKPicture GetCachedPicture(string key, string stamp, Action<SKCanvas> draw, SKRect? bounds = null)
{
// The key names the slot and the stamp says whether it is still valid. On a mismatch the slot is
// re-recorded and its old picture disposed.
if (ImageCache.TryGetValue(key, out var cached) && cached.Label == stamp) return cached.Picture;
using var recorder = new SKPictureRecorder();
SKCanvas canvas = recorder.BeginRecording(bounds ?? GetCachedFullBounds(), true);
draw(canvas);
SKPicture picture = recorder.EndRecording();
cached?.Picture.Dispose();
ImageCache[key] = new CachedPicture { Picture = picture, Label = stamp };
return picture;
}

void ClearImageCache()
{
foreach (var item in ImageCache.Values)
item.Picture.Dispose();
ImageCache.Clear();
}

SKPicture BuildTraceLayerPicture(int layer, List<Trace> traces, SKColor color)
{
var drawer = new TraceFoldDrawer { Owner = this, Color = color, Traces = traces };
drawer.Antialias = !Moving;
drawer.LayerScale = PowerOfTwoZoom();
drawer.Scale = PowerOfTwoPitchScale();
// Scale and colour go in the stamp. Antialias goes in the key, so the moving and still versions
// each keep their own slot.
string ckey = $"{(uint)drawer.Color}|{drawer.LayerScale}|{drawer.Scale}|{lineScale}";
return GetCachedPicture($"T{layer}|{drawer.Antialias}", ckey, drawer.DrawOutlines);
}

SKPicture BuildPadPicture(bool top, byte alpha)
{
var job = new PadPictureJob { Owner = this, TopSide = top, Alpha = alpha };
job.Antialias = !Moving;
job.LayerScale = PowerOfTwoZoom();
job.Scale = PowerOfTwoPitchScale();
string ckey = $"{job.Alpha}|{Side}|{job.LayerScale}|{job.Scale}|{lineScale}";
return GetCachedPicture((job.TopSide ? "PT|" : "PB|") + job.Antialias.ToString(), ckey, job.DrawPadShapes);
}

/// <summary>
/// Centres the stack on zero with layer 0 highest. For example, with 4 layers and spacing 0.06,
/// layer 0 sits at 0.09 and layer 3 at -0.09.
/// </summary>
float LayerOffset(int layer, int n) => ((n - 1) / 2f - layer) * LayerSpacing;
/// <summary>
/// Takes a layer id, not an index, and returns NaN if the board's copper list lacks it.
/// </summary>
float LayerOffsetOf(int layer)
{
var copper = Board.CopperLayers;
int k = copper.IndexOf(layer);
return k >= 0 ? LayerOffset(k, copper.Count) : float.NaN;
}
float PadLayerOffset(Pad p)
{
var copper = Board.CopperLayers;
if (copper.Count == 0) return 0f;
// A bottom-side pad sits on the last copper layer and every other pad on the first; a board with
// no copper layers gives 0.
return LayerOffset(p.Owner.Side == BoardSide.Bottom ? copper.Count - 1 : 0, copper.Count);
}

/// <summary>
/// Checks whether the box spanned by two screen points touches the view rectangle; touching an edge
/// counts.
/// </summary>
bool RectsOverlap(SKPoint a, SKPoint b)
=> !(System.Math.Max(a.X, b.X) < 0 || System.Math.Min(a.X, b.X) > viewWidth ||
System.Math.Max(a.Y, b.Y) < 0 || System.Math.Min(a.Y, b.Y) > viewHeight);

void AccumulateTiming(int slot)
{
long now = Stopwatch.GetTimestamp();
// Adds the milliseconds since the previous call to the slot, then restarts the interval.
float elapsed = (float)((now - LastTimestamp) * 1000d / Stopwatch.Frequency);
TimingTotals[slot] += elapsed;
LastTimestamp = now;
}

public bool SectionOn
{
get => SectionEnabled;
set
{
if (SectionEnabled == value) return;
SectionEnabled = value;
InvalidateSurface();
}
}

public int SectionAxis
{
get => SectionAxisIndex;
set
{
int v = System.Math.Clamp(value, 0, 2);
if (SectionAxisIndex == v) return;
SectionAxisIndex = v;
InvalidateSurface();
}
}

public float SectionT
{
get => SectionPosition;
set
{
float v = System.Math.Clamp(value, 0f, 1f);
// Changes below 0.0001 are ignored, so neither the timer nor a redraw restarts.
if (System.Math.Abs(SectionPosition - v) < 0.0001f) return;
SectionPosition = v;
RestartSectionTimer();
InvalidateSurface();
}
}

public bool SectionFlip
{
get => SectionFlipped;
set
{
if (SectionFlipped == value) return;
SectionFlipped = value;
InvalidateSurface();
}
}

static float Lerp(float a, float b, float t) => a + (b - a) * t;

bool PassesSectionClip(float x, float y, float z)
{
// Reads the Clip* fields rather than the Section* properties directly.
if (!SectionClipping) return true;
float v = ClipAxis == 0 ? x : ClipAxis == 1 ? y : z;
return ClipReversed ? v >= ClipPosition : v <= ClipPosition;
}

SKRect GetSectionClipRect()
{
SKRect bounds = GetCachedFullBounds();
// Axis 0 cuts in X. Every other ClipAxis value gets the Y-cut rectangle, with a 6-unit margin on
// the uncut sides.
if (ClipAxis == 0)
{
if (!ClipReversed)
return new SKRect(bounds.Left - 6f, bounds.Top - 6f, ClipPosition, bounds.Bottom + 6f);
return new SKRect(ClipPosition, bounds.Top - 6f, bounds.Right + 6f, bounds.Bottom + 6f);
}
if (!ClipReversed)
return new SKRect(bounds.Left - 6f, bounds.Top - 6f, bounds.Right + 6f, ClipPosition);
return new SKRect(bounds.Left - 6f, ClipPosition, bounds.Right + 6f, bounds.Bottom + 6f);
}
}
