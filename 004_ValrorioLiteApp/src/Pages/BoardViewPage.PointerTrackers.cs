using Valrorio.Lite.App.BoardViewer;
using Valrorio.Lite.App.Controls;
using Valrorio.Lite.App.Services;
using System;
namespace Valrorio.Lite.App.Pages;

public partial class BoardViewPage : ContentPage, ITuanRumahJendela, IJedaSiap
{
    /// <summary>
    /// Left-button drag pans the board by adding pointer deltas to the drawable's offset.
    /// Owner.isComponentHighlighted is the flag that a drag has passed its threshold, and
    /// PanTracker skips hover inspection while it is set.
    /// </summary>
    private sealed class DragTracker
    {
        public Microsoft.UI.Xaml.UIElement Surface = null!;
        public bool IsDragging;
        public double StartX;
        public double LastX;
        public double StartY;
        public double LastY;
        public BoardViewPage Owner = null!;

        internal void OnPointerPressed(object? s, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Skip touch
            if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Touch)
                return;

            // Pressing only arms the drag. No capture is taken and the event stays unhandled, so a
            // press that never moves 3 px still behaves as a plain click.
            var pt = e.GetCurrentPoint(Surface);
            if (!pt.Properties.IsLeftButtonPressed) return;

            IsDragging = true;
            Owner.isComponentHighlighted = false;
            StartX = LastX = pt.Position.X;
            StartY = LastY = pt.Position.Y;
        }

        internal void OnPointerMoved(object? s, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (!IsDragging || Owner.boardData is null) return;

            var pt = e.GetCurrentPoint(Surface);
            // The button was let go without a release reaching this handler (no capture is held
            // before the threshold), so the move ends the drag.
            if (!pt.Properties.IsLeftButtonPressed)
            {
                IsDragging = false;
                Owner.isComponentHighlighted = false;
                return;
            }

            var curX = pt.Position.X;
            var curY = pt.Position.Y;

            if (!Owner.isComponentHighlighted)
            {
                // Manhattan distance from the press point. A move of 1 and 1 px (sum 2) stays a
                // click, while 2 and 1 px (sum 3) starts the pan.
                if (Math.Abs(curX - StartX) + Math.Abs(curY - StartY) < 3)
                    return;
                Owner.isComponentHighlighted = true;
                Surface.CapturePointer(e.Pointer);
                // The pan starts from here, so the threshold distance itself is not applied as a
                // jump and the first delta is zero.
                LastX = curX;
                LastY = curY;
            }

            // Deltas since the last event are added rather than a total since the start, so offset
            // changes made between events are kept.
            Owner.boardDrawable.OffsetX += (float)(curX - LastX);
            Owner.boardDrawable.OffsetY += (float)(curY - LastY);
            LastX = curX;
            LastY = curY;
            Owner.QueueRedraw();
            e.Handled = true;
        }

        internal void OnPointerReleased(object? s, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Capture exists only after the threshold, so only then is the release consumed.
            if (Owner.isComponentHighlighted)
            {
                Surface.ReleasePointerCaptures();
                e.Handled = true;
            }
            IsDragging = false;
            Owner.isComponentHighlighted = false;
        }

        /// <summary>
        /// Leaving or cancelling ends the drag, and the next move returns early until a new press.
        /// </summary>
        internal void OnPointerExited(object? s, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            IsDragging = false;
            Owner.isComponentHighlighted = false;
        }

        internal void OnPointerCanceled(object? s, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            IsDragging = false;
            Owner.isComponentHighlighted = false;
        }
    }



    // ─── Middle Click: Orbit + Hover: Inspect ───

    private sealed class PanTracker
    {
        public Microsoft.UI.Xaml.UIElement Surface = null!;
        public bool IsRotating;
        public double LastRawX;
        public double LastRawY;
        public float ScreenX;
        public float ScreenY;
        public double WorldX;
        public double WorldY;
        public BoardViewPage Owner = null!;

        /// <summary>
        /// A middle press starts the orbit, clears the selected component and records the world
        /// point under the cursor. TahanTitikDiLayar then keeps that point at the same screen spot
        /// while yaw and pitch change.
        /// </summary>
        internal void OnPointerPressed(object? s, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            var pt = e.GetCurrentPoint(Surface);

            // Mesti Middle Button
            if (!pt.Properties.IsMiddleButtonPressed) return;

            IsRotating = true;
            Owner.SetSelectedComponent(null, 0, 0); // Kosongkan objek tatal/inspektor
            LastRawX = pt.Position.X;
            LastRawY = pt.Position.Y;

            ScreenX = (float)pt.Position.X;
            ScreenY = (float)pt.Position.Y;
            var (wm_x, wm_y) = Owner.boardDrawable.ScreenToWorld(ScreenX, ScreenY);
            WorldX = wm_x;
            WorldY = wm_y;
            Surface.CapturePointer(e.Pointer);
            e.Handled = true;
        }

        internal void OnPointerMoved(object? s, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (Owner.boardData is null) return;

            // When not orbiting, a move does hover inspection only if isAutoFit and KartuBoleh
            // hold and no left drag is in progress.
            if (!IsRotating)
            {
                if (!Owner.isAutoFit || !KartuBoleh) return;
                if (Owner.isComponentHighlighted) return;

                var pos = e.GetCurrentPoint(Surface).Position;
                Owner.SetSelectedComponent(Owner.boardDrawable.KomponenDi((float)pos.X, (float)pos.Y), pos.X, pos.Y);
                return;
            }

            var curPt = e.GetCurrentPoint(Surface);
            var dx = curPt.Position.X - LastRawX;
            var dy = curPt.Position.Y - LastRawY;
            LastRawX = curPt.Position.X;
            LastRawY = curPt.Position.Y;

            // 0.55 degrees per pixel: a 100 px horizontal move turns yaw by 55°, about 0.96 rad.
            Owner.boardDrawable.Yaw3D += dx * 0.55 * Math.PI / 180.0;
            Owner.boardDrawable.Pitch3D += dy * 0.55 * Math.PI / 180.0;

            Owner.boardDrawable.TahanTitikDiLayar(WorldX, WorldY, ScreenX, ScreenY);
            Owner.UpdateViewModeButton();
            Owner.QueueRedraw();
            e.Handled = true;
        }

        internal void OnPointerReleased(object? s, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            // Releases of presses this tracker did not start pass through unhandled.
            if (!IsRotating) return;

            IsRotating = false;
            Surface.ReleasePointerCapture(e.Pointer);
            e.Handled = true;
        }
    }
}
