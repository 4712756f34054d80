using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace EvriTor.App;

/// <summary>
/// The studio's title bar row, given to Window.SetTitleBar so it drags the window. The tabs and
/// buttons inside it must stay clickable, so each visible control is marked as a pass-through
/// region of the window's non-client input.
/// </summary>
public sealed partial class StudioTitleBar : Grid
{
    /// <summary>
    /// Callers have usually just changed margins or visibility, which take effect on the next
    /// layout pass, so the regions are measured after it.
    /// </summary>
    public void RecomputeDragRegions() => DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, Apply);

    private void Apply()
    {
        if (XamlRoot is not { } root) return;
        List<RectInt32> passthrough = [];
        Collect(this, root.RasterizationScale, passthrough);
        InputNonClientPointerSource.GetForWindowId(root.ContentIslandEnvironment.AppWindowId)
            .SetRegionRects(NonClientRegionKind.Passthrough, [.. passthrough]);
    }

    private static void Collect(DependencyObject parent, double scale, List<RectInt32> passthrough)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            if (VisualTreeHelper.GetChild(parent, index) is not FrameworkElement child ||
                child.Visibility != Visibility.Visible) continue;
            if (child is not Control)
            {
                Collect(child, scale, passthrough);
                continue;
            }
            // Bounds are in view pixels relative to the window; the regions want physical pixels.
            var bounds = child.TransformToVisual(null).TransformBounds(new(0, 0, child.ActualWidth, child.ActualHeight));
            passthrough.Add(new((int)Math.Round(bounds.X * scale), (int)Math.Round(bounds.Y * scale),
                (int)Math.Round(bounds.Width * scale), (int)Math.Round(bounds.Height * scale)));
        }
    }
}
