/*
 * Hosts a Skia board canvas that runs on an OpenGL view or, after a GPU failure or when the CPU is
 * preferred, on a raster canvas view, and routes both paint callbacks into RenderFrame, which
 * fits, clears, draws the grid and then the flat board or the 3D scene. Board coordinates reach
 * the screen through a quarter-turn rotation, StretchX/StretchY, PadScale and PanX/PanY, and
 * ScreenToBoard inverts that chain so zooms and rotations can keep a chosen board point fixed on
 * screen. The CPU path keeps three cached images: a full-frame snapshot for net animation, a board
 * image for slow drags, and a padded snapshot composed on a timer for cheap panning. SetBoard
 * resets all of this state and sets flags so that the next frame refits the view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Dispatching;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace Valrorio.Lite.App.Multilayer;
    /// <summary>
    /// Skia canvas that renders a <see cref="BoardData"/> board, on the GPU when possible and on the CPU otherwise.
    /// </summary>
    public sealed partial class BoardView : ContentView
    {
        /// <summary>
        /// Creates the GPU or CPU canvas when the wanted renderer differs from the current one.
        /// </summary>
        private void EnsureRenderer()
        {
            // The GPU is wanted only when the CPU isn't preferred and no GPU failure has been
            // recorded. The early return skips rebuilding when a canvas of the right kind is
            // already shown.
            bool wantGpu = !PreferCpu && !GpuFailed;
            if (Content != null && wantGpu == (glView != null))
                return;
            // Handlers are detached and Content is cleared before the platform handler is
            // disconnected, so the old view no longer raises paint or touch events into this
            // control.
            if (glView != null)
            {
                glView.PaintSurface -= OnPaintGl;
                glView.Touch -= OnCanvasTouch;
                Content = null;
                glView.Handler?.DisconnectHandler();
                glView = null;
            }
            if (canvasView != null)
            {
                canvasView.PaintSurface -= OnPaintCanvas;
                canvasView.Touch -= OnCanvasTouch;
                Content = null;
                canvasView.Handler?.DisconnectHandler();
                canvasView = null;
            }
            // The cached surface is disposed so the new canvas does not reuse one created for the
            // old renderer.
            surface?.Dispose();
            surface = null;
            if (wantGpu)
            {
                // This preference is set before the GL view exists and is cleared only once a GL
                // frame paints, so it stays true if GPU startup never completes.
                Preferences.Default.Set("multilayer_render_gpu_trying", true);
                glView = new SKGLView { EnableTouchEvents = true, HasRenderLoop = false };
                glView.PaintSurface += OnPaintGl;
                glView.Touch += OnCanvasTouch;
                // gpuActive stays false until OnPaintGl runs for the new view.
                gpuActive = false;
                Content = glView;
                ArmGpuWatchdog();
            }
            else
            {
                // On the CPU path the marker is cleared only if the GPU has not yet proven itself
                // by painting a frame.
                if (!gpuProbed)
                    Preferences.Default.Set("multilayer_render_gpu_trying", false);
                canvasView = new SKCanvasView { EnableTouchEvents = true };
                canvasView.PaintSurface += OnPaintCanvas;
                canvasView.Touch += OnCanvasTouch;
                Content = canvasView;
            }
            // Listeners are told that the renderer has changed, and then the new canvas is asked
            // for its first frame.
            rendererChangedHandlers?.Invoke();
            InvalidateSurface();
        }

        /// <summary>Invalidate the active surface.</summary>
        public void InvalidateSurface()
        {
            // Invalidating clears needsRedraw, and the paint handlers reuse cachedImage only while
            // needsRedraw is true. The next animated frame therefore renders the board again
            // instead of drawing the cached copy.
            needsRedraw = false;
            glView?.InvalidateSurface();
            canvasView?.InvalidateSurface();
        }

        /// <summary>
        /// Animates the highlighted nets; the choice is kept in the preferences.
        /// </summary>
        public bool AnimateNet
        {
            // The value is kept in gridVisible and saved under the animate-net preference key.
            // Each change triggers a redraw.
            get => gridVisible;
            set
            {
                gridVisible = value;
                Preferences.Default.Set("multilayer_animate_net", value);
                InvalidateSurface();
            }
        }

        private string? NetFlowHighlight()
        {
            // Priority is the selected net, then the selected pad's net if it is non-empty, and
            // then the selected via's net, which counts only in 3D. For example, with no selected
            // net, a pad on net "GND" gives "GND" even when a via is also selected.
            string? net = SelectedNet ?? (!string.IsNullOrEmpty(SelectedPad?.Net) ? SelectedPad.Net : (Is3DActive ? SelectedVia?.Net : null));
            return net;
        }

        /// <summary>
        /// Animation is needed when there is a net to flow along or at least one entry in NetSorot.
        /// </summary>
        private bool ConnEstablished() => NetFlowHighlight() != null || NetSorot.Count > 0;

        /// <summary>
        /// Draws the selected net and every highlighted net.
        /// </summary>
        private void Paint(SKCanvas canvas)
        {
            // The flow highlight is drawn first, and each NetSorot key is then drawn over it.
            string? netName = NetFlowHighlight();
            if (netName != null)
                PaintConn(canvas, netName);
            foreach (var kv in NetSorot)
                PaintConn(canvas, kv.Key);
        }

        /// <summary>Starts the net animation timer.</summary>
        private void ActivateAnimation()
        {
            // The animating flag allows only one timer at a time. The 33 ms interval gives about
            // 30 ticks per second, and the timer keeps running for as long as AdvanceAnimation
            // returns true.
            if (animating)
                return;
            animating = true;
            Microsoft.Maui.Dispatching.DispatcherExtensions.StartTimer(Dispatcher, TimeSpan.FromMilliseconds(33), AdvanceAnimation);
        }

        /// <summary>
        /// Starts a one-second check that the GPU canvas has produced a frame.
        /// </summary>
        private void ArmGpuWatchdog()
        {
            // A fresh FrameRetry is armed for each new GL view with a retry count of zero and
            // fires after one second.
            var retry = new FrameRetry();
            retry.Owner = this;
            // Each arming takes a new generation from watchdogGeneration, tying the check to this
            // canvas.
            retry.ExpectedGeneration = ++watchdogGeneration;
            retry.RetryCount = 0;
            Microsoft.Maui.Dispatching.DispatcherExtensions.StartTimer(Dispatcher, TimeSpan.FromSeconds(1), retry.TryRequestFrame);
        }

        /// <summary>
        /// Marks the GPU renderer as failed and switches to the CPU canvas.
        /// </summary>
        private void FallBackToCpu(string reason)
        {
            // GpuFailed makes every later EnsureRenderer call choose the CPU canvas. The rebuild
            // is queued on the dispatcher instead of swapping Content from inside the paint
            // callback that detected the failure.
            GpuFailed = true;
            Dispatcher.Dispatch(EnsureRenderer);
        }

        private void OnPaintGl(object? sender, SKPaintGLSurfaceEventArgs e)
        {
            // gpuActive is set on the first paint callback, even when that frame then falls back.
            gpuActive = true;
            if (e.Surface?.Context == null)
            {
                FallBackToCpu("no GPU context");
                return;
            }
            try
            {
                // Width and height come from the GL backend render target, so they are in pixels.
                int w = e.BackendRenderTarget.Width, h = e.BackendRenderTarget.Height;
                var canvas = e.Surface.Canvas;
                // The animated path draws the board once, snapshots it, and on later frames only
                // blits the snapshot and paints the net overlay on top. It is skipped while any
                // drag, camera move or other motion is in progress.
                if (AnimateNet && ConnEstablished() && !Moving)
                {
                    // The board is drawn again when needsRedraw is false, when there is no
                    // snapshot yet, or when the surface size no longer matches the snapshot.
                    if (!needsRedraw || cachedImage == null || cachedImage.Width != w || cachedImage.Height != h)
                    {
                        DrawFrame(canvas, w, h, true);
                        cachedImage?.Dispose();
                        // The snapshot is taken before Paint, so it holds the board without the
                        // moving net overlay, and each frame can draw a new overlay phase over it.
                        cachedImage = e.Surface.Snapshot();
                    }
                    else
                        canvas.DrawImage(cachedImage, 0, 0);
                    needsRedraw = false;
                    Paint(canvas);
                    ActivateAnimation();
                    // A painted GL frame proves that the GPU path works, so the startup marker is
                    // cleared once.
                    if (!gpuProbed) { gpuProbed = true; Preferences.Default.Set("multilayer_render_gpu_trying", false); }
                    return;
                }
                DrawFrame(canvas, w, h, true);
                needsRedraw = false;
                // While moving, the board is drawn in full every frame, but the animated net is
                // still painted and the timer is kept alive.
                if (AnimateNet && ConnEstablished())
                {
                    Paint(canvas);
                    ActivateAnimation();
                }
                // The GPU renderer produced a frame, so the startup marker can be cleared.
                if (!gpuProbed) { gpuProbed = true; Preferences.Default.Set("multilayer_render_gpu_trying", false); }
            }
            catch (Exception ex)
            {
                // Any exception during GL drawing sends the view to the CPU canvas.
                FallBackToCpu(ex.Message);
            }
        }

        /// <summary>
        /// Renders a frame and keeps a moving average of its cost.
        /// </summary>
        private void RenderTo(SKCanvas canvas, int w, int h)
        {
            long t0 = Stopwatch.GetTimestamp();
            DrawFrame(canvas, w, h, false);
            // The elapsed time is converted from Stopwatch ticks to milliseconds.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            if (!Is3DActive)
                frameBudget = frameBudget <= 0 ? ms : frameBudget * 0.7 + ms * 0.3;
            // The restart marks the last full render, and the scaled-image drag shortcut is
            // allowed only within 120 ms of it.
            animationStopwatch.Restart();
        }

        /// <summary>
        /// Drops the padded snapshot used while dragging.
        /// </summary>
        private void DisableSnapshot()
        {
            // Disposing the image and nulling it makes the padded-snapshot branch in OnPaintCanvas
            // fail its null check until a new snapshot exists.
            layerImage?.Dispose();
            layerImage = null;
        }

        /// <summary>
        /// Drops the padded snapshot and schedules a new one.
        /// </summary>
        private void ScheduleSnapshot()
        {
            // The stale snapshot is dropped at once, but only one 100 ms timer is kept pending
            // through snapshotPending.
            DisableSnapshot();
            if (snapshotPending)
                return;
            snapshotPending = true;
            Microsoft.Maui.Dispatching.DispatcherExtensions.StartTimer(Dispatcher, TimeSpan.FromMilliseconds(100), ComposeSnapshotWhenIdle);
        }

        /// <summary>
        /// Renders the board with a margin around the view into an image that dragging can reuse.
        /// </summary>
        private void ComposeSnapshot()
        {
            int ow = viewWidth, oh = viewHeight;
            if (ow <= 0 || oh <= 0)
                return;
            // The margin is 40% of the larger view side. For example, a 1000×800 view gives pad
            // 400 and an 1800×1600 surface, so a drag of up to 400 px in any direction can still
            // be served from the image.
            int pad = (int)(Math.Max(ow, oh) * 0.4f);
            float x0 = PanX, y0 = PanY;
            try
            {
                using var sf = SKSurface.Create(new SKImageInfo(ow + 2 * pad, oh + 2 * pad));
                if (sf == null)
                    return;
                sf.Canvas.Clear(SKColors.Transparent);
                // interactionActive makes RenderFrame skip fitting, clearing and the grid and draw
                // only the board. Shifting the pan by pad places the view's origin at (pad, pad)
                // inside the larger surface.
                interactionActive = true;
                PanX = x0 + pad;
                PanY = y0 + pad;
                RenderFrame(sf.Canvas, ow + 2 * pad, oh + 2 * pad);
                layerImage = sf.Snapshot();
                // The scale and the unshifted pan are recorded so OnPaintCanvas can tell how far
                // the view has moved since capture.
                lastScale = PadScale;
                lastOffsetX = x0;
                lastOffsetY = y0;
                // The snapshot keeps its pad and the view width and height it was made for.
                snapshotPad = pad;
                snapshotWidth = ow;
                snapshotHeight = oh;
            }
            catch (Exception)
            {
                // A failed render leaves no snapshot rather than a partial one.
                DisableSnapshot();
            }
            finally
            {
                // RenderFrame overwrote the pan and the view size with the padded values, so both
                // are restored whatever happens.
                interactionActive = false;
                PanX = x0;
                PanY = y0;
                viewWidth = ow;
                viewHeight = oh;
            }
        }

        /// <summary>
        /// Copies the pixels of a raster surface into an image.
        /// </summary>
        private static SKImage? GrabSnapshot(SKSurface surface)
        {
            // The copy is made from the surface's pixels, and null is returned when the surface
            // exposes none.
            using var pm = surface.PeekPixels();
            return pm == null ? null : SKImage.FromPixelCopy(pm);
        }

        /// <summary>
        /// CPU paint: reuses earlier frames while dragging and renders fully otherwise.
        /// </summary>
        private void OnPaintCanvas(object? sender, SKPaintSurfaceEventArgs e)
        {
            int w = e.Info.Width, h = e.Info.Height;
            var canvas = e.Surface.Canvas;
            // Fastest drag path, flat view only: it reuses the padded snapshot while the view size
            // is unchanged, the scale differs by less than 0.01% and the pan has moved no further
            // than the pad on either axis.
            if (!Is3DActive && Dragging && layerImage != null && Board != null && snapshotWidth == w && snapshotHeight == h
                && Math.Abs(PadScale - lastScale) < 0.0001f * PadScale && Math.Abs(PanX - lastOffsetX) <= snapshotPad
                && Math.Abs(PanY - lastOffsetY) <= snapshotPad)
            {
                viewWidth = w;
                viewHeight = h;
                canvas.Clear(pageBackgroundColor);
                DrawGrid(canvas);
                // The image is offset by the pan delta minus the pad. For example, a +30 px
                // horizontal drag with pad 400 draws it at x = −370, so board content appears 30
                // px to the right.
                canvas.DrawImage(layerImage, PanX - lastOffsetX - snapshotPad, PanY - lastOffsetY - snapshotPad);
                return;
            }
            // Second drag path: the last full frame is stretched into place. It is used only when
            // the scale is practically unchanged, frames have averaged over 30 ms, and the last
            // full render was under 120 ms ago.
            if (!Is3DActive && Dragging && boardImage != null && boardImage.Width == w && boardImage.Height == h && Board != null
                && Math.Abs(PadScale - boardImageScale) < 0.0001f * PadScale && frameBudget > 30 && animationStopwatch.ElapsedMilliseconds < 120)
            {
                viewWidth = w;
                viewHeight = h;
                canvas.Clear(pageBackgroundColor);
                DrawGrid(canvas);
                // boardImageScale, boardImagePanX and boardImagePanY keep the scale and pan the last full frame was captured at.
                float scale = PadScale / boardImageScale;
                // This matrix maps the captured frame to the current view: it scales by the ratio
                // of scales and translates so that the captured pan lands on the current pan.
                var mat = new SKMatrix { ScaleX = scale, ScaleY = scale, TransX = PanX - boardImagePanX * scale, TransY = PanY - boardImagePanY * scale, Persp2 = 1 };
                canvas.Save();
                canvas.Concat(in mat);
                canvas.DrawImage(boardImage, 0, 0, new SKSamplingOptions(SKFilterMode.Linear));
                canvas.Restore();
                return;
            }
            surfaceDirty = false;
            // The animated CPU path mirrors the GL one but copies pixels with GrabSnapshot, since
            // a raster surface has no GPU snapshot.
            if (AnimateNet && ConnEstablished() && !Moving)
            {
                bool regrab = !needsRedraw || cachedImage == null || cachedImage.Width != w || cachedImage.Height != h;
                if (regrab)
                {
                    RenderTo(canvas, w, h);
                    cachedImage?.Dispose();
                    cachedImage = GrabSnapshot(e.Surface);
                    // In the flat view the same render also refreshes boardImage for the drag path
                    // and queues a new padded snapshot.
                    if (!Is3DActive)
                    {
                        boardImage?.Dispose();
                        boardImage = GrabSnapshot(e.Surface);
                        boardImageScale = PadScale;
                        boardImagePanX = PanX;
                        boardImagePanY = PanY;
                        ScheduleSnapshot();
                    }
                }
                else
                    canvas.DrawImage(cachedImage!, 0, 0);
                needsRedraw = false;
                Paint(canvas);
                ActivateAnimation();
                return;
            }
            needsRedraw = false;
            RenderTo(canvas, w, h);
            if (!Is3DActive)
            {
                // boardImage is replaced when not dragging, or when frames are slow enough for the
                // drag path to use it. During fast drags it keeps the older capture.
                if (!Dragging || frameBudget > 30)
                {
                    boardImage?.Dispose();
                    boardImage = GrabSnapshot(e.Surface);
                    boardImageScale = PadScale;
                    boardImagePanX = PanX;
                    boardImagePanY = PanY;
                }
                // The padded snapshot is scheduled only once motion stops, because moving frames
                // would make it stale at once.
                if (!Moving)
                    ScheduleSnapshot();
            }
        }

        /// <summary>
        /// Shows a new board and resets the selection, filters, caches and view.
        /// </summary>
        public void SetBoard(BoardData board)
        {
            Board = board;
            SelectedComponent = null;
            SelectedNet = null;
            SelectedPad = null;
            SelectedVia = null;
            HiddenSources.Clear();
            HiddenLayers.Clear();
            SoloLayer = null;
            Side = SideFilter.All;
            StopMotion();
            componentLayouts = null;
            QuarterTurns = 0;
            if (hitTargets != null)
            {
                // Each hit target owns a Skia path, which is disposed before the list is dropped.
                foreach (BoardRegion region in hitTargets)
                    region.Path.Dispose();
            }
            hitTargets = null;
            componentTargets = null;
            ClearImageCache();
            boardImage?.Dispose();
            boardImage = null;
            DisableSnapshot();
            cachedImage?.Dispose();
            cachedImage = null;
            netGeometryCache.Clear();
            renderLock = null;
            CachedFullBounds = null;
            flatBoardBounds = null;
            pickablePads = new HashSet<Pad>();
            CachedBoardBounds = null;
            // Fold loops are collected into a set, which replaces hiddenEdgeLoops.
            hiddenEdgeLoops = board.Folds.Select(f => f.Loop).ToHashSet();
            // Layer ids are sorted and numbered from zero. For example, keys {3, 1, 2} map 1→0,
            // 2→1 and 3→2.
            layerIndexMap = board.TracesByLayer.Keys
                .OrderBy(layer => layer)
                .Select((layer, index) => (layer, index))
                .ToDictionary(pair => pair.layer, pair => pair.index);
            List<int> copper = board.CopperLayers;
            // int.MinValue marks a missing first or last copper layer or a missing shield layer.
            firstCopperLayer = copper.Count > 0 ? copper[0] : int.MinValue;
            lastCopperLayer = copper.Count > 0 ? copper[copper.Count - 1] : int.MinValue;
            shieldLayerId = board.ShieldLayer ?? int.MinValue;
            // Setting dragActive together with PanLocked makes the next RenderFrame fit the board
            // to the view.
            dragActive = true;
            PanLocked = true;
            InvalidateSurface();
        }

        /// <summary>Fits the whole board into the view.</summary>
        public void Fit()
        {
            dragActive = true;
            PanLocked = true;
            InvalidateSurface();
        }

        /// <summary>
        /// Zooms to the area that holds the given pads, with a margin in board units.
        /// </summary>
        public void ZoomTo(IEnumerable<Pad> pads, float margin = 3f)
        {
            // The pad sequence is enumerated once into a list, and an empty list leaves the view
            // unchanged.
            List<Pad> list = pads.ToList();
            if (list.Count == 0)
                return;
            PanLocked = false;
            // visibleBounds keeps the raw pad extents for the flat view. pendingBounds keeps the X
            // extents passed through the fold mapping, and RenderFrame prefers it in 3D.
            visibleBounds = new SKRect(
                list.Min(p => p.X) - margin,
                list.Min(p => p.Y) - margin,
                list.Max(p => p.X) + margin,
                list.Max(p => p.Y) + margin);
            float minX = float.MaxValue;
            float maxX = float.MinValue;
            foreach (Pad pad in list)
            {
                float x = MapX(pad.X, pad.Y);
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
            }
            pendingBounds = new SKRect(minX - margin, visibleBounds.Value.Top, maxX + margin, visibleBounds.Value.Bottom);
            InvalidateSurface();
        }

        private float MapX(float x, float y)
        {
            // Fold mapping is applied only when a board is loaded. Otherwise x is returned as
            // given.
            if (Board != null)
                return MapThroughFolds(x, y);
            return x;
        }

        /// <summary>Zooms to a square around a board point.</summary>
        public void ZoomToPoint(float x, float y, float half = 8f)
        {
            PanLocked = false;
            visibleBounds = new SKRect(x - half, y - half, x + half, y + half);
            float mappedX = MapX(x, y);
            // As in ZoomTo, the 3D target uses the fold-mapped X and the flat view uses the raw
            // square.
            pendingBounds = new SKRect(mappedX - half, y - half, mappedX + half, y + half);
            InvalidateSurface();
        }

        private (float, float) RotatePoint(float x, float y)
        {
            // Each quarter turn rotates by 90°, and UnrotatePoint undoes it. For example, (2, 5)
            // with one turn becomes (5, −2), and unrotating gives (2, 5) again.
            switch (QuarterTurns)
            {
                case 1:
                    return (y, -x);
                case 2:
                    return (-x, -y);
                case 3:
                    return (-y, x);
                default:
                    return (x, y);
            }
        }

        private (float, float) UnrotatePoint(float x, float y)
        {
            switch (QuarterTurns)
            {
                case 1:
                    return (-y, x);
                case 2:
                    return (-x, -y);
                case 3:
                    return (y, -x);
                default:
                    return (x, y);
            }
        }

        /// <summary>
        /// Board to screen: rotate, then apply the per-axis stretch and the zoom, then add the pan.
        /// </summary>
        private float ComputeScreenX(float x, float y) => StretchX * RotatePoint(x, y).Item1 * PadScale + PanX;

        private float ComputeScreenY(float x, float y) => StretchY * RotatePoint(x, y).Item2 * PadScale + PanY;

        /// <summary>
        /// Screen to board: the inverse of ComputeScreenX/Y, so it assumes StretchX, StretchY and
        /// PadScale are nonzero.
        /// </summary>
        private (float, float) ScreenToBoard(float x, float y) =>
            UnrotatePoint((x - PanX) / (StretchX * PadScale), (y - PanY) / (StretchY * PadScale));

        /// <summary>
        /// Pans so that a board point lands on the given screen point.
        /// </summary>
        private void AnchorAt((float, float) point, float screenX, float screenY)
        {
            // The pan is solved from the screen formula so that ComputeScreenX/Y of the point
            // return exactly screenX and screenY.
            var rotated = RotatePoint(point.Item1, point.Item2);
            PanX = screenX - StretchX * rotated.Item1 * PadScale;
            PanY = screenY - StretchY * rotated.Item2 * PadScale;
        }

        /// <summary>
        /// Each quarter turn takes 90° off the view yaw.
        /// </summary>
        private float EffectiveYaw => ViewYaw - 90f * QuarterTurns;

        /// <summary>Rotates the board a quarter turn.</summary>
        public void RotateBoard()
        {
            if (Board == null)
                return;
            PanLocked = false;
            // In 3D only the turn count changes. In the flat view the board point under the view
            // center is kept under the center across the turn.
            if (Is3DActive)
            {
                QuarterTurns = (QuarterTurns + 1) % 4;
                NeedsRedraw = true;
            }
            else
            {
                var center = ScreenToBoard(viewWidth / 2f, viewHeight / 2f);
                QuarterTurns = (QuarterTurns + 1) % 4;
                AnchorAt(center, viewWidth / 2f, viewHeight / 2f);
            }
            InvalidateSurface();
        }

        private bool IsPadVisible(Pad pad) => !HiddenSources.Contains(pad.Source) && !IsHiddenBySide(pad.Owner);

        /// <summary>
        /// Hidden only in the flat view, with a side filter set, for a component that has a side,
        /// and when the two top/bottom tests disagree. For example, a Top filter with a bottom
        /// component gives false == true, which is false, so the component is hidden.
        /// </summary>
        private bool IsHiddenBySide(Component component) =>
            !Is3DActive && Side != default && component.Side != default
            && !(component.Side == BoardSide.Top == (Side == SideFilter.Top));

        private void DrawPadShape(SKCanvas canvas, Pad pad, float x, float y, float width, float height, SKPaint paint)
        {
            if (pad.Shape == PadShape.Round)
            {
                // Round pads use the larger dimension as the diameter, so their orientation
                // doesn't matter.
                canvas.DrawCircle(x, y, Math.Max(width, height) / 2f, paint);
                return;
            }
            // A mirror on one axis flips the sign of the pad angle, and quarter turns add 90°
            // each. The canvas is rotated only for a nonzero result.
            float angle = (StretchX * StretchY * pad.Angle + 90 * QuarterTurns) % 360f;
            if (angle != 0f)
            {
                canvas.Save();
                canvas.RotateDegrees(angle, x, y);
            }
            // Filled pads get corners rounded at 25% of the shorter side, and outlines keep square
            // corners.
            float radius = paint.Style == SKPaintStyle.Fill ? Math.Min(width, height) * 0.25f : 0f;
            canvas.DrawRoundRect(x - width / 2f, y - height / 2f, width, height, radius, radius, paint);
            if (angle != 0f)
                canvas.Restore();
        }

        /// <summary>
        /// Fits the view to the bulk of the board's content plus its edge outlines.
        /// </summary>
        private void FitToContent()
        {
            if (Board == null)
                return;
            // Each trace contributes only its start point, and components without pads contribute
            // their centers.
            List<(float, float)> points = Board.Pads.Select(p => (p.X, p.Y))
                .Concat(Board.Traces.Select(t => (t.X1, t.Y1)))
                .Concat(Board.Components.Where(c => c.Pads.Count == 0).Select(c => (c.CenterX, c.CenterY)))
                .ToList();
            if (points.Count == 0)
                return;
            float[] xs = points.Select(p => p.Item1).OrderBy(v => v).ToArray();
            float[] ys = points.Select(p => p.Item2).OrderBy(v => v).ToArray();
            // The sorted coordinates are sampled at 0.5% and 99.5%, so the fit is taken over the
            // bulk of the board's points rather than their full extent.
            var bounds = new SKRect(SampleArray(xs, 0.005f), SampleArray(ys, 0.005f), SampleArray(xs, 0.995f), SampleArray(ys, 0.995f));
            foreach (List<(float, float)> loop in Board.EdgeLoops)
            {
                // Edge loops with at least four points are added in full, so board outlines are
                // always inside the fit.
                if (loop.Count >= 4)
                    bounds.Union(new SKRect(loop.Min(p => p.Item1), loop.Min(p => p.Item2), loop.Max(p => p.Item1), loop.Max(p => p.Item2)));
            }
            FitRect(bounds);
        }

        private void FitRect(SKRect rect)
        {
            // The view size is zero until RenderFrame has run, so fitting is skipped before the
            // first frame.
            if (viewWidth == 0 || viewHeight == 0)
                return;
            float margin = 24f * lineScale;
            float left = (float)FitInset.Left * lineScale;
            float top = (float)FitInset.Top * lineScale;
            float right = (float)FitInset.Right * lineScale;
            float bottom = (float)FitInset.Bottom * lineScale;
            // The available space is never below 50 scaled units. For example, a 1000×800 view
            // with no insets and lineScale 1 leaves 952×752.
            float availableWidth = Math.Max(viewWidth - left - right - margin * 2f, 50f * lineScale);
            float availableHeight = Math.Max(viewHeight - top - bottom - margin * 2f, 50f * lineScale);
            bool turned = QuarterTurns % 2 == 1;
            // With an odd number of quarter turns, the board's width and height swap on screen.
            // Both are floored at 1 so that a degenerate rect does not divide by zero.
            float boardWidth = Math.Max(turned ? rect.Height : rect.Width, 1f);
            float boardHeight = Math.Max(turned ? rect.Width : rect.Height, 1f);
            // The smaller of the two ratios makes the whole rect fit. For example, a 100×50 rect
            // in 952×752 gives min(9.52, 15.04) = 9.52, which is then floored at 0.02·lineScale.
            PadScale = Math.Max(Math.Min(availableWidth / boardWidth, availableHeight / boardHeight), 0.02f * lineScale);
            // The rect center is placed at the center of the inset area, not of the whole view.
            AnchorAt((rect.MidX, rect.MidY), left + (viewWidth - left - right) / 2f, top + (viewHeight - top - bottom) / 2f);
        }

        /// <summary>Space kept free around the board when fitting.</summary>
        public Thickness FitInset
        {
            get => contentPadding;
            set
            {
                if (contentPadding == value)
                    return;
                contentPadding = value;
                // A changed inset triggers a refit only while the view is still auto-fitted and in
                // the flat view.
                if (PanLocked && !Is3DActive)
                {
                    dragActive = true;
                    InvalidateSurface();
                }
            }
        }

        private void ZoomAt(SKPoint point, float factor)
        {
            PanLocked = false;
            // The board point under the cursor is read before scaling and pinned back under it
            // afterwards, so the zoom centers on the cursor.
            var anchor = ScreenToBoard(point.X, point.Y);
            // Zoom is limited to between 0.02 and 2000 times lineScale.
            PadScale = Math.Clamp(PadScale * factor, 0.02f * lineScale, 2000f * lineScale);
            AnchorAt(anchor, point.X, point.Y);
            InvalidateSurface();
        }

        /// <summary>Zooms in or out around the center of the view.</summary>
        public void ZoomTombol(bool masuk)
        {
            float factor = masuk ? 1.3f : 1f / 1.3f;
            float cx = viewWidth / 2f;
            float cy = viewHeight / 2f;
            if (Is3DActive)
            {
                // 3D zoom scales the offset about the view center. For example, with cx 500,
                // OffsetX 100 and factor 1.3, the offset becomes 500 − 400·1.3 = −20.
                if (ZoomScale <= 0f)
                    return;
                float zoom = Math.Clamp(ZoomScale * factor, 0.02f * lineScale, 2000f * lineScale);
                float ratio = zoom / ZoomScale;
                OffsetX = cx - (cx - OffsetX) * ratio;
                OffsetY = cy - (cy - OffsetY) * ratio;
                ZoomScale = zoom;
                InvalidateSurface();
                return;
            }
            ZoomAt(new SKPoint(cx, cy), factor);
        }

        private void DrawFrame(SKCanvas canvas, int w, int h, bool gpu)
        {
            RenderFrame(canvas, w, h);
        }

        private void RenderFrame(SKCanvas canvas, int w, int h)
        {
            // The view size is recorded from the pixel size being drawn. ComposeSnapshot relies on
            // this and restores it afterwards.
            viewWidth = w;
            viewHeight = h;
            // Snapshot composition takes this branch: it draws the flat board only and leaves the
            // transparent clear in place, with no fit and no grid.
            if (interactionActive)
            {
                if (Board != null && !Is3DActive)
                    DrawBoard(canvas);
                return;
            }
            // lineScale converts DIPs to pixels. For example, 2000 px over a view 1000 wide gives
            // 2.
            lineScale = Width > 0 ? (float)(viewWidth / Width) : 1f;
            if (PanLocked && !Is3DActive)
            {
                // Any change of the size of the last fit while PanLocked refits.
                if (w != lastFitWidth || h != lastFitHeight)
                    dragActive = true;
            }
            if (dragActive)
            {
                FitToContent();
                dragActive = false;
                lastFitWidth = w;
                lastFitHeight = h;
            }
            // A requested zoom target is applied once and then cleared. In 3D it recomputes the
            // projection and stops any motion first, and in the flat view it goes through FitRect.
            if (visibleBounds is SKRect target)
            {
                if (Is3DActive)
                {
                    StopMotion();
                    NeedsRedraw = false;
                    RecomputeProjection(pendingBounds ?? target);
                }
                else
                {
                    FitRect(target);
                }
                visibleBounds = null;
                pendingBounds = null;
            }
            canvas.Clear(pageBackgroundColor);
            long start = Stopwatch.GetTimestamp();
            DrawGrid(canvas);
            // animationProgress receives how long the grid took to draw, in milliseconds.
            animationProgress = (float)Stopwatch.GetElapsedTime(start).TotalMilliseconds;
            if (Board == null)
                return;
            if (Is3DActive)
            {
                Draw(canvas);
                return;
            }
            DrawBoard(canvas);
        }

        /// <summary>
        /// Draws the flat board: layers, vias, pads, bodies, labels and the selection.
        /// </summary>
        private void DrawBoard(SKCanvas canvas)
        {
            // && binds tighter than ||: dimming applies when a component is selected, or when a
            // net is selected and animation is off.
            bool dim = SelectedComponent != null || SelectedNet != null && !AnimateNet;
            regularFont.Size = 13.2f * lineScale;
            boldLargeFont.Size = 12f * lineScale;
            using var fill = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill };
            using var stroke = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = lineScale };
            using var text = new SKPaint { IsAntialias = true };
            // TimingTotals is zeroed for each frame, and each AccumulateTiming call charges the
            // time since LastTimestamp to the numbered slot.
            Array.Clear(TimingTotals);
            LastTimestamp = Stopwatch.GetTimestamp();
            DrawBackdrop(canvas);
            AccumulateTiming(1);
            // With traces shown, the shield traces go under the trace layers. Otherwise surface
            // layers are drawn first and the shield traces go over them.
            if (ShowTraces)
            {
                if (ShowOutlines)
                    DrawShieldTraces(canvas, stroke);
                AccumulateTiming(3);
                DrawTraceLayers(canvas, stroke, dim);
                AccumulateTiming(2);
            }
            else
            {
                DrawSurfaceLayers(canvas, stroke, dim);
                AccumulateTiming(2);
                if (ShowOutlines)
                    DrawShieldTraces(canvas, stroke);
                AccumulateTiming(3);
            }
            if (ShowVias)
                DrawOverlayPicture(canvas, fill, dim);
            AccumulateTiming(4);
            // Pad size follows the zoom at 0.45 of PadScale, within 1.5 to 10 scaled units.
            float padSize = Math.Clamp(PadScale * 0.45f, 1.5f * lineScale, 10f * lineScale);
            if (ShowPads)
                DrawHiddenSourcesLayer(canvas, fill, dim, padSize);
            AccumulateTiming(5);
            if (ShowBodies)
                DrawSideLayer(canvas, fill, stroke, text, dim);
            AccumulateTiming(3);
            if (ShowLabels)
                DrawReferenceLabels(canvas, text, dim);
            if (ShowPads)
                DrawPadLabels(canvas, text);
            string? net = SelectedNet ?? (!string.IsNullOrEmpty(SelectedPad?.Net) ? SelectedPad.Net : null);
            // The static net highlight is drawn only when animation is off. With animation on,
            // Paint draws the net over the frame instead.
            if (net != null && !AnimateNet)
                DrawNetHighlight(canvas, net, fill, stroke, padSize, null);
            if (NetSorot.Count > 0)
            {
                foreach (var kv in NetSorot)
                    DrawNetHighlight(canvas, kv.Key, fill, stroke, padSize, kv.Value);
            }
            if (SelectedComponent is Component component)
                DrawComponentBody(canvas, component, padSize, fill, stroke, text);
            if (SelectedVia is Via via)
            {
                stroke.Color = SKColors.White;
                stroke.StrokeWidth = 2f * lineScale;
                // The via ring is at least 1.2 scaled units in radius plus a 2-unit gap. The
                // stroke width is reset to lineScale afterwards for any later use of stroke.
                canvas.DrawCircle(ComputeScreenX(via.X, via.Y), ComputeScreenY(via.X, via.Y), Math.Max(via.Size / 2f * PadScale, 1.2f * lineScale) + 2f * lineScale, stroke);
                stroke.StrokeWidth = lineScale;
            }
            AccumulateTiming(6);
            for (int i = 0; i < smoothedTimings.Length; i++)
                smoothedTimings[i] = smoothedTimings[i] == 0f ? TimingTotals[i] : smoothedTimings[i] * 0.85f + TimingTotals[i] * 0.15f;
        }

        /// <summary>
        /// A drag counts only after it has started and while a start or last touch point exists.
        /// </summary>
        private bool Dragging => DragStarted && (TouchStartPoint.HasValue || lastTouch.HasValue);

        /// <summary>
        /// Moving covers a drag and any camera, explode, wheel or section motion. These suspend the
        /// animated-net cache and padded-snapshot scheduling.
        /// </summary>
        private bool Moving => Dragging || PendingViewAngles.HasValue || ExplodeAnimating || Wheeling || SectionMoving;
    }
