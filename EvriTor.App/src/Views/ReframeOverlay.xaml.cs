/*
 * Turns left-button drags and arrow-key presses on DragSurface into events a host subscribes to. A
 * press records the origin, captures the pointer and raises DragStarted. Moves report offsets from
 * that origin through Dragged. Release raises DragEnded(false), while resize, disabling,
 * unloading, failed capture or pointer cancellation raise DragEnded(true). The dragging flag keeps
 * starts and ends paired, and pointerId ties a gesture to one pointer.
 */
using System;

using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace EvriTor.App.Views;

public sealed partial class ReframeOverlay : UserControl
{
    /// <summary>
    /// Null when no pointer gesture is active; OnPressed ignores other presses until it clears.
    /// </summary>
    private uint? pointerId;
    private Point origin;
    private bool dragging;

    public ReframeOverlay()
    {
        InitializeComponent();
        SizeChanged += (_, _) => CancelGesture();
        IsEnabledChanged += (_, _) =>
        {
            if (!IsEnabled)
            {
                CancelGesture();
            }
        };
        Unloaded += (_, _) => CancelGesture();
    }

    internal event Action? DragStarted;
    internal event Action<double, double>? Dragged;
    internal event Action<bool>? DragEnded;
    internal event Action<double, double>? Nudged;

    internal void BeginDrag()
    {
        // Stops DragStarted firing twice, so each start pairs with one DragEnded.
        if (dragging)
            return;

        dragging = true;
        DragStarted?.Invoke();
    }

    internal void DragBy(double x, double y)
    {
        if (dragging)
            Dragged?.Invoke(x, y);
    }

    internal void EndDrag(bool cancel)
    {
        if (!dragging)
            return;

        dragging = false;
        DragEnded?.Invoke(cancel);
    }

    internal void Nudge(double x, double y) =>
        Nudged?.Invoke(x, y);

    internal void CancelGesture()
    {
        // Cleared first so later move or release events from that pointer are ignored.
        pointerId = null;
        EndDrag(cancel: true);
        DragSurface.ReleasePointerCaptures();
    }

    private void OnPressed(object sender, PointerRoutedEventArgs args)
    {
        if (!IsEnabled || pointerId is not null || !args.GetCurrentPoint(DragSurface).Properties.IsLeftButtonPressed)
            return;

        DragSurface.CancelDirectManipulations();
        DragSurface.Focus(FocusState.Pointer);
        origin = args.GetCurrentPoint(DragSurface).Position;
        pointerId = args.Pointer.PointerId;
        BeginDrag();
        // If capture fails the gesture is cancelled at once, so DragEnded(true) follows
        // DragStarted.
        if (!DragSurface.CapturePointer(args.Pointer))
            CancelGesture();
        args.Handled = true;
    }

    private void OnMoved(object sender, PointerRoutedEventArgs args)
    {
        if (pointerId != args.Pointer.PointerId)
            return;

        var position = args.GetCurrentPoint(DragSurface).Position;
        // Offsets are totals from the press point, not per-move deltas: press at (100,40), move to
        // (130,25) gives (30,-15).
        DragBy(position.X - origin.X, position.Y - origin.Y);
        args.Handled = true;
    }

    private void OnReleased(object sender, PointerRoutedEventArgs args)
    {
        if (pointerId != args.Pointer.PointerId)
            return;

        pointerId = null;
        EndDrag(cancel: false);
        DragSurface.ReleasePointerCapture(args.Pointer);
        args.Handled = true;
    }

    private void OnCancelled(object sender, PointerRoutedEventArgs args)
    {
        if (pointerId == args.Pointer.PointerId)
            CancelGesture();
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Holding Shift makes each arrow press move by 50 instead of 10.
        var step = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down)
            ? 50
            : 10;
        var (x, y) = args.Key switch
        {
            VirtualKey.Left => (-step, 0),
            VirtualKey.Right => (step, 0),
            VirtualKey.Up => (0, -step),
            VirtualKey.Down => (0, step),
            _ => (0, 0),
        };

        // Other keys give (0,0) and stay unhandled, so they keep routing.
        if (x is 0 && y is 0)
            return;

        Nudge(x, y);
        args.Handled = true;
    }
}
