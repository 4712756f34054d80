/*
 * Dims everything except a target control and positions an instruction card next to it. Show
 * stores the target, fills in the card's text and buttons, then places everything; while the
 * overlay is visible, layout and size changes place it again. The buttons raise events for the
 * host to act on. Hide collapses the overlay and clears the target.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvriTor.App.Views;

public sealed partial class TutorialCoach : UserControl
{
    /// <summary>
    /// Guards against re-entry: resizing and moving elements inside PositionCoach can raise
    /// LayoutUpdated again, and a nested call must return at once.
    /// </summary>
    private bool placing;
    internal event Action? NextRequested;
    internal event Action? BackRequested;
    internal event Action? SkipRequested;
    internal FrameworkElement? Target { get; private set; }
    public TutorialCoach()
    {
        InitializeComponent();
        // Runs after every layout pass, so the mask keeps following the target if it moves.
        LayoutUpdated += (_, _) => PositionCoach();
    }
    internal void Show(FrameworkElement target, int number, int count, string title, string body, string task, string note, bool canContinue)
    {
        Target = target;
        StepCounter.Text = $"STEP {number} OF {count}";
        Progress.Maximum = count;
        Progress.Value = number;
        if (Heading.Text != title) Heading.Text = title;
        if (Body.Text != body) Body.Text = body;
        if (TaskText.Text != task) TaskText.Text = task;
        if (Note.Text != note) Note.Text = note;
        BackButton.IsEnabled = number > 1;
        NextButton.IsEnabled = canContinue;
        // On the last step, for example number 5 of 5, the label reads "Finish tutorial".
        NextButton.Content = number == count ? "Finish tutorial" : "Next";
        Visibility = Visibility.Visible;
        PositionCoach();
    }
    internal void Hide()
    {
        Visibility = Visibility.Collapsed;
        Target = null;
    }
    private void OnNext(object sender, RoutedEventArgs args) => NextRequested?.Invoke();
    private void OnBack(object sender, RoutedEventArgs args) => BackRequested?.Invoke();
    private void OnSkip(object sender, RoutedEventArgs args) => SkipRequested?.Invoke();
    private void OnSurfaceSizeChanged(object sender, SizeChangedEventArgs args) => PositionCoach();
    private void PositionCoach()
    {
        if (placing || Visibility != Visibility.Visible || Surface.ActualWidth < 1 || Surface.ActualHeight < 1) return;
        placing = true;
        try
        {
            var width = Surface.ActualWidth; var height = Surface.ActualHeight;
            // Fallback when there is no usable target: a zero-size point at the top centre, 64
            // down.
            Windows.Foundation.Rect bounds = new(width / 2, 64, 0, 0);
            // A target with no layout yet, or in a different root, keeps the fallback, and so does
            // a transform that throws ArgumentException.
            if (Target is { IsLoaded: true, ActualWidth: > 0, ActualHeight: > 0 } target && target.XamlRoot == XamlRoot) { try { bounds = target.TransformToVisual(this).TransformBounds(new(0, 0, target.ActualWidth, target.ActualHeight)); } catch (ArgumentException) { } }
            // Pads the highlight by 6 on each side and clamps it to the surface; right and bottom
            // cannot fall below left and top, so the extents stay non-negative.
            var left = Math.Clamp(bounds.Left - 6, 0, width); var top = Math.Clamp(bounds.Top - 6, 0, height); var right = Math.Clamp(bounds.Right + 6, left, width); var bottom = Math.Clamp(bounds.Bottom + 6, top, height);
            // Four shades surround the highlighted hole.
            Place(ShadeTop, 0, 0, width, top); Place(ShadeBottom, 0, bottom, width, height - bottom); Place(ShadeLeft, 0, top, left, bottom - top); Place(ShadeRight, right, top, width - right, bottom - top); Place(Highlight, left, top, right - left, bottom - top);
            // Keeps the card between 180 and 350 wide; a 300-wide surface gives 276.
            Coach.Width = Math.Max(180, Math.Min(350, width - 24)); CoachScroll.MaxHeight = Math.Max(100, height - 116);
            Coach.Measure(new(Coach.Width, height));
            // minTop is at most 60, but it drops toward 12 when a tall card would otherwise
            // overflow the bottom.
            var cardWidth = Coach.Width; var cardHeight = Math.Min(Coach.DesiredSize.Height, height - 70); const double gap = 18; const double margin = 12; var minTop = Math.Min(60d, Math.Max(12, height - cardHeight - margin));
            // A target spanning the whole width must not force the card off-screen.
            var candidates = new[] { new Windows.Foundation.Point(right + gap, top), new Windows.Foundation.Point(left - cardWidth - gap, top), new Windows.Foundation.Point((left + right - cardWidth) / 2, bottom + gap), new Windows.Foundation.Point((left + right - cardWidth) / 2, top - cardHeight - gap) };
            // Clamps each candidate (right, left, below, above) into the surface, then picks the
            // one whose overlap area with the highlight is smallest; OrderBy is stable, so ties go
            // to the earlier candidate.
            Windows.Foundation.Point point = candidates.Select(point => new Windows.Foundation.Point(Math.Clamp(point.X, margin, Math.Max(margin, width - cardWidth - margin)), Math.Clamp(point.Y, minTop, Math.Max(minTop, height - cardHeight - margin)))).OrderBy(point => Math.Max(0, Math.Min(point.X + cardWidth, right) - Math.Max(point.X, left)) * Math.Max(0, Math.Min(point.Y + cardHeight, bottom) - Math.Max(point.Y, top))).First();
            Canvas.SetLeft(Coach, point.X); Canvas.SetTop(Coach, point.Y);
        }
        finally { placing = false; }
    }
    // Clamp negative extents to 0 so a target clipped at the window edge can't make the mask throw.
    private static void Place(FrameworkElement item, double x, double y, double width, double height) { Canvas.SetLeft(item, x); Canvas.SetTop(item, y); item.Width = Math.Max(0, width); item.Height = Math.Max(0, height); }
}
