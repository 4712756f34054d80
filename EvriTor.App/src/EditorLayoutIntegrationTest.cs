/*
 * Drives the running editor window through a fixed set of window sizes and video aspect choices,
 * checks the resulting layout geometry, and throws IOException at the first broken expectation.
 * VerifyAsync handles the review page and hands a LibraryPage to VerifyLibraryWorkspaceAsync,
 * which also toggles the editor focus setting and checks region placement, inspector scrolling and
 * the More flyout. Both paths probe the source video for its native size, expand every Expander
 * found in the visual tree, and save screenshots into the given directory. editor-layout.json is
 * written only when every check passes. Their finally blocks put expanders, aspect choice, window
 * size and scroll position back as they were.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvriTor.App.Views;
using EvriTor.Core;
using EvriTor.Core.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;

namespace EvriTor.App;

/// <summary>
/// Static helpers with no state of their own; everything they change on the window and page is
/// captured first and restored in finally blocks.
/// </summary>
internal static class EditorLayoutIntegrationTest
{
    /// <summary>
    /// Exercises the complete review page at representative window sizes. Every video shape must fill the preview
    /// while keeping its aspect ratio, recording errors must stay outside the scrolling editor options, and the
    /// bottom options must remain reachable in one scrolling pane.
    /// </summary>
    public static async Task VerifyAsync(MainWindow window, Page page, string directory, string source)
    {
        // The library workspace has a different set of named parts and its own checks, so it takes
        // a separate path and this method does nothing further.
        if (page is LibraryPage library)
        {
            await VerifyLibraryWorkspaceAsync(window, library, directory, source);
            return;
        }

        // Captured before any resize so the finally block can return the window to the size the
        // caller had.
        var originalSize = window.AppWindow.Size;
        var preview = (MediaPlayerElement)page.FindName("Preview");
        var viewport = (ScrollViewer)page.FindName("DetailViewport");
        var host = (FrameworkElement)page.FindName("ViewerCard");
        var aspect = (ComboBox)page.FindName("AspectBox");
        var originalAspect = aspect.SelectedIndex;
        // Snapshot of each expander with its current state; the array is built once, so only
        // expanders present in the visual tree at this moment are expanded and later restored.
        var expanders = Descendants(page).OfType<Expander>()
            .Select(expander => (expander, original: expander.IsExpanded))
            .ToArray();
        var results = new List<object>();
        var media = new MediaProcessor(window.MediaTools.Ffmpeg, window.MediaTools.Ffprobe);
        // The native width and height are needed for shape 0, whose expected ratio follows the
        // source video rather than a fixed preset.
        var sourceInfo = await media.ProbeAsync(source, CancellationToken.None);

        try
        {
            // Expanding everything makes the options column as tall as it gets, which the scroll
            // range and reachable-bottom checks below depend on.
            foreach (var item in expanders)
            {
                item.expander.IsExpanded = true;
            }

            foreach (var size in new[]
            {
                new SizeInt32(1200, 900),
                new SizeInt32(1000, 720),
                new SizeInt32(680, 820),
                new SizeInt32(1000, 600),
                new SizeInt32(680, 600)
            })
            {
                // Each size runs the same sequence: settle layout, check every aspect shape, then
                // check scrolling, error placement and bottom reachability.
                window.AppWindow.Resize(size);
                // The pause lets the resize reach the page before UpdateLayout forces a measure
                // and arrange pass.
                await Task.Delay(500);
                page.UpdateLayout();

                foreach (var shape in new[] { 0, 1, 2, 3 })
                {
                    // Index 0 keeps the source ratio; indexes 1 to 3 map to 9:16, 1:1 and 16:9 in
                    // the switch below.
                    aspect.SelectedIndex = shape;
                    await Task.Delay(150);

                    _ = preview.MediaPlayer.PlaybackSession;

                    var ratio = shape switch
                    {
                        1 => 9.0 / 16.0,
                        2 => 1.0,
                        3 => 16.0 / 9.0,
                        _ => (double)sourceInfo.Width / sourceInfo.Height
                    };
                    // Preview width is the host width less 2 pixels, and height follows the ratio,
                    // capped at 600. Example: host 802 wide at 16:9 gives 800 / 1.778 = 450; at
                    // 9:16 it gives 1422, so the cap of 600 applies.
                    var expectedHeight = Math.Min(600, (host.ActualWidth - 2) / ratio);
                    var actualRatio = preview.ActualWidth / preview.ActualHeight;
                    // A non-finite or non-positive ratio (for example a probe that reported zero
                    // height) fails here. Otherwise the height must be within 3 pixels of the
                    // target and the measured ratio within 0.01 of the chosen one.
                    if (!double.IsFinite(ratio) || ratio <= 0
                        || Math.Abs(preview.ActualHeight - expectedHeight) > 3
                        || Math.Abs(actualRatio - ratio) > 0.01)
                    {
                        throw new IOException($"Video shape {shape} did not fill its available preview while preserving aspect ratio.");
                    }
                }

                // After the shape loop the selection is still index 3 (16:9), so the preview must
                // be at least as tall as a 16:9 frame across the host, less 3 pixels of tolerance.
                var legacyHeight = Math.Min(600, (host.ActualWidth - 2) * 9.0 / 16.0);
                if (preview.ActualHeight < legacyHeight - 3)
                {
                    throw new IOException($"Preview shrank to {preview.ActualHeight:F1}px instead of {legacyHeight:F1}px in a {size.Width}x{size.Height} window.");
                }

                // The options column must scroll vertically with a scroll bar that is not
                // disabled; hidden or auto visibility still passes.
                if (viewport.VerticalScrollMode != ScrollMode.Enabled
                    || viewport.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled)
                {
                    throw new IOException("Editor options do not share one enabled scrolling pane.");
                }
                // With every expander open, a scroll range of 10 pixels or less means the content
                // is not actually overflowing into a usable scroll area.
                if (viewport.ScrollableHeight <= 10)
                {
                    throw new IOException("Expanded editor options overflow without a usable scroll range.");
                }

                var message = (FrameworkElement)page.FindName("Message");
                // Walks up the parent chain from the message element; meeting the viewport means
                // the message sits inside the scrolled content and would move out of sight.
                for (DependencyObject? ancestor = message; ancestor is not null; ancestor = VisualTreeHelper.GetParent(ancestor))
                {
                    if (ancestor == viewport)
                    {
                        throw new IOException("Recording errors scroll away with editor options.");
                    }
                }

                // Jumps straight to the bottom without animation, then waits so the offset and
                // element positions have settled before they are measured.
                viewport.ChangeView(null, viewport.ScrollableHeight, null, disableAnimation: true);
                await Task.Delay(250);
                var reviewPanel = (FrameworkElement)page.FindName("ReviewPanel");
                // Only the chain between the review panel and the viewport is checked; any
                // ScrollViewer there would capture scrolling before the outer pane does.
                for (DependencyObject? candidate = reviewPanel; candidate is not null && candidate != viewport; candidate = VisualTreeHelper.GetParent(candidate))
                {
                    if (candidate is ScrollViewer)
                    {
                        throw new IOException("Bottom editor options are trapped inside a nested scroll viewer.");
                    }
                }

                // Panel bounds are converted into viewport coordinates, so bottom 0 is the
                // viewport top and viewport.ActualHeight is its visible bottom edge.
                var panelBounds = reviewPanel.TransformToVisual(viewport)
                    .TransformBounds(new Rect(0, 0, reviewPanel.ActualWidth, reviewPanel.ActualHeight));
                // Scrolled to the end, the offset must be within 2 pixels of the maximum and the
                // panel's bottom edge must lie inside the visible height (2 pixels of slack) and
                // below the top.
                if (viewport.VerticalOffset < viewport.ScrollableHeight - 2
                    || panelBounds.Bottom > viewport.ActualHeight + 2
                    || panelBounds.Bottom <= 0)
                {
                    throw new IOException($"Bottom editor options remain unreachable: bottom={panelBounds.Bottom:F1}, viewport={viewport.ActualHeight:F1}, offset={viewport.VerticalOffset:F1}/{viewport.ScrollableHeight:F1}.");
                }

                // movableBottom is always true here, because any failure above has already thrown.
                results.Add(new
                {
                    width = size.Width,
                    height = size.Height,
                    previewWidth = preview.ActualWidth,
                    previewHeight = preview.ActualHeight,
                    panelHeight = viewport.ActualHeight,
                    scrollableHeight = viewport.ScrollableHeight,
                    movableBottom = true
                });

                // The bottom screenshot is taken while the viewport is still scrolled to its end;
                // the preview shot follows after returning to the top and restoring the aspect.
                await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content,
                    Path.Combine(directory, $"layout-{size.Width}x{size.Height}-bottom.png"));
                viewport.ChangeView(null, 0, null, disableAnimation: true);
                aspect.SelectedIndex = originalAspect;
                await Task.Delay(150);
                await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content,
                    Path.Combine(directory, $"layout-{size.Width}x{size.Height}-preview.png"));
            }

            // Reached only when every size passed, so the JSON lists all five sizes.
            var result = Path.Combine(directory, "editor-layout.json");
            var json = JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(result, json);
        }
        finally
        {
            // Runs on failure as well, leaving the page as the caller had it; the final pause lets
            // the restored layout settle.
            foreach (var item in expanders)
            {
                item.expander.IsExpanded = item.original;
            }
            aspect.SelectedIndex = originalAspect;
            window.AppWindow.Resize(originalSize);
            viewport.ChangeView(null, 0, null, disableAnimation: true);
            await Task.Delay(250);
        }
    }

    /// <summary>
    /// Checks the library editor in browse mode and then in focus mode at the same five sizes.
    /// Region bounds are measured in page coordinates, and the inspector must scroll without moving
    /// the stage or timeline.
    /// </summary>
    private static async Task VerifyLibraryWorkspaceAsync(
        MainWindow window,
        LibraryPage page,
        string directory,
        string source)
    {
        var originalSize = window.AppWindow.Size;
        // Kept so the finally block can write the user's focus preference back after both modes
        // have been forced.
        var originalFocus = window.Settings.EditorFocusPreferred;
        // Every named part is looked up before any change is made, so a missing or wrongly typed
        // element throws before the window is resized or any setting is touched.
        var preview = Required<MediaPlayerElement>("Preview");
        var viewport = Required<ScrollViewer>("DetailViewport");
        var shell = Required<FrameworkElement>("EditorShell");
        var header = Required<FrameworkElement>("EditorHeader");
        var rail = Required<FrameworkElement>("EditorToolRail");
        var stage = Required<FrameworkElement>("EditorStage");
        var transport = Required<FrameworkElement>("EditorTransport");
        var timeline = Required<FrameworkElement>("EditorTimelineArea");
        var browser = Required<FrameworkElement>("ClipBrowser");
        var aspect = Required<ComboBox>("AspectBox");
        var focusButton = Required<Button>("EditorFocusButton");
        var more = Required<Button>("EditorMoreButton");
        var moreFlyout = Required<Flyout>("EditorMoreFlyout");
        var delete = Required<Button>("DeleteButton");
        var originalAspect = aspect.SelectedIndex;
        var expanders = Descendants(page).OfType<Expander>()
            .Select(expander => (expander, original: expander.IsExpanded))
            .ToArray();
        var results = new List<object>();
        var media = new MediaProcessor(window.MediaTools.Ffmpeg, window.MediaTools.Ffprobe);
        var sourceInfo = await media.ProbeAsync(source, CancellationToken.None);
        // Set once any layout had enough inspector content to scroll; the run fails at the end if
        // no layout proved independent scrolling.
        var verifiedIndependentScroll = false;

        try
        {
            // Unlike the review page, only the Disabled values fail here, and the check runs once,
            // before any resize.
            if (viewport.VerticalScrollMode == ScrollMode.Disabled
                || viewport.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled)
            {
                throw new IOException("Library inspector is not independently scrollable.");
            }

            foreach (var item in expanders)
            {
                item.expander.IsExpanded = true;
            }

            var targets = new[]
            {
                new SizeInt32(1200, 900),
                new SizeInt32(1000, 720),
                new SizeInt32(680, 820),
                new SizeInt32(1000, 600),
                new SizeInt32(680, 600)
            };

            // Browse mode runs first, then focus mode; each pass writes the setting and has the
            // page apply it before the sizes are visited.
            foreach (var focused in new[] { false, true })
            {
                // The settings object is copied with only EditorFocusPreferred changed, keeping
                // every other preference as it was.
                await window.UpdateSettingsAsync(settings =>
                    settings with { EditorFocusPreferred = focused });
                page.SyncEditorFocusLayout();

                foreach (var size in targets)
                {
                    window.AppWindow.Resize(size);
                    await Task.Delay(500);
                    page.UpdateLayout();

                    var mode = focused ? "focus" : "browse";
                    var label = $"{size.Width}x{size.Height}-{mode}";
                    // In focus mode the clip browser must be collapsed, and in browse mode
                    // visible; the focus toggle button must stay visible in both.
                    if (browser.Visibility != (focused ? Visibility.Collapsed : Visibility.Visible)
                        || focusButton.Visibility != Visibility.Visible)
                    {
                        throw new IOException($"Library focus preference hides the wrong controls at {label}.");
                    }

                    // The shell uses plain Bounds, while each inner region goes through
                    // VisibleBounds, which also throws when that region is hidden or 1 pixel or
                    // smaller.
                    var shellBounds = Bounds(shell, page);
                    var headerBounds = VisibleBounds(header, page, "header", label);
                    var stageBounds = VisibleBounds(stage, page, "stage", label);
                    var railBounds = VisibleBounds(rail, page, "tool rail", label);
                    var inspectorBounds = VisibleBounds(viewport, page, "inspector", label);
                    var transportBounds = VisibleBounds(transport, page, "transport", label);
                    var timelineBounds = VisibleBounds(timeline, page, "timeline", label);

                    // Each region must lie inside the shell rectangle, with 3 pixels of slack on
                    // every edge.
                    foreach (var (name, bounds) in new[]
                    {
                        ("header", headerBounds), ("tool rail", railBounds), ("stage", stageBounds),
                        ("inspector", inspectorBounds), ("transport", transportBounds), ("timeline", timelineBounds)
                    })
                    {
                        if (!Contains(shellBounds, bounds, 3))
                        {
                            throw new IOException($"Library {name} extends outside the editor shell at {label}: {bounds} vs {shellBounds}.");
                        }
                    }

                    // Vertical order: the header ends above both rail and stage, the stage ends
                    // above the transport, and both transport and inspector end above the
                    // timeline, each with 3 pixels of tolerance.
                    if (headerBounds.Bottom > Math.Min(railBounds.Top, stageBounds.Top) + 3
                        || stageBounds.Bottom > transportBounds.Top + 3
                        || Math.Max(transportBounds.Bottom, inspectorBounds.Bottom) > timelineBounds.Top + 3)
                    {
                        throw new IOException($"Library header, stage, transport, inspector, and timeline overlap at {label}.");
                    }

                    // At a shell width of 820 or more the rail, stage and inspector must run left
                    // to right. Narrower shells only need the stage to avoid overlapping the other
                    // two.
                    if (shell.ActualWidth >= 820)
                    {
                        if (railBounds.Right > stageBounds.Left + 3
                            || stageBounds.Right > inspectorBounds.Left + 3)
                        {
                            throw new IOException($"Library does not present rail, preview and inspector left-to-right at {label}.");
                        }
                    }
                    else if (Overlaps(railBounds, stageBounds, 3) || Overlaps(inspectorBounds, stageBounds, 3))
                    {
                        throw new IOException($"Compact Library preview overlaps the rail or inspector at {label}.");
                    }

                    // The timeline's left edge and width must each be within 3 pixels of the
                    // shell's, so it spans the full shell.
                    if (Math.Abs(timelineBounds.Left - shellBounds.Left) > 3
                        || Math.Abs(timelineBounds.Width - shellBounds.Width) > 3)
                    {
                        throw new IOException($"Library timeline does not span the editor shell at {label}.");
                    }

                    foreach (var shape in new[] { 0, 1, 2, 3 })
                    {
                        aspect.SelectedIndex = shape;
                        await Task.Delay(150);
                        var ratio = shape switch
                        {
                            1 => 9.0 / 16.0,
                            2 => 1.0,
                            3 => 16.0 / 9.0,
                            _ => (double)sourceInfo.Width / sourceInfo.Height
                        };
                        // Preview bounds come from the page, so they can be compared directly with
                        // the stage rectangle measured in the same space.
                        var perceived = VisibleBounds(preview, page, $"shape {shape}", label);
                        var available = Bounds(stage, page);
                        // The ratio tolerance here is 0.02, and the preview must also stay inside
                        // the stage with 3 pixels of slack.
                        if (!double.IsFinite(ratio) || ratio <= 0
                            || Math.Abs((perceived.Width / perceived.Height) - ratio) > 0.02
                            || !Contains(available, perceived, 3))
                        {
                            throw new IOException($"Library shape {shape} does not fit its stage with the correct ratio at {label}: {perceived} vs {available}.");
                        }
                        // The fill target is the largest height that fits both stage dimensions,
                        // capped at 600. Example: a 900x500 stage at 16:9 gives 900 / 1.778 = 506,
                        // so min(500, 506) = 500, and the preview must be at least 492 tall.
                        var expectedHeight = Math.Min(600, Math.Min(available.Height, available.Width / ratio));
                        if (perceived.Height + 8 < expectedHeight)
                        {
                            throw new IOException($"Library shape {shape} used only {perceived.Height:F1}px of its {expectedHeight:F1}px available height at {label}.");
                        }
                    }

                    // The original aspect is restored and the inspector scrolled to the top before
                    // scrolling is measured, so the offset starts from zero.
                    aspect.SelectedIndex = originalAspect;
                    await Task.Delay(150);
                    viewport.ChangeView(null, 0, null, disableAnimation: true);
                    await Task.Delay(120);

                    var offsetBefore = viewport.VerticalOffset;
                    var scrollRange = viewport.ScrollableHeight;
                    // Layouts with 8 pixels or less of inspector overflow skip the scroll check;
                    // they are still recorded, with independentInspectorScroll false.
                    if (scrollRange > 8)
                    {
                        var stageBefore = Bounds(stage, page);
                        var timelineBefore = Bounds(timeline, page);
                        viewport.ChangeView(null, scrollRange, null, disableAnimation: true);
                        await Task.Delay(250);
                        // The scroll must reach within 3 pixels of the range and move more than 1
                        // pixel. Stage and timeline must each stay within 1 pixel of their earlier
                        // rectangles, showing that only the inspector content moved.
                        if (viewport.VerticalOffset < scrollRange - 3
                            || viewport.VerticalOffset <= offsetBefore + 1
                            || !Stationary(stageBefore, Bounds(stage, page))
                            || !Stationary(timelineBefore, Bounds(timeline, page)))
                        {
                            throw new IOException($"Scrolling the Library inspector moved shared editor chrome or failed to reach its own bottom at {label}.");
                        }
                        verifiedIndependentScroll = true;
                        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content,
                            Path.Combine(directory, $"layout-{label}-bottom.png"));
                        viewport.ChangeView(null, 0, null, disableAnimation: true);
                        await Task.Delay(250);
                    }

                    // The More button must be visible and lie inside the shell; if it were
                    // clipped, the actions in its flyout would be out of reach.
                    if (!Contains(shellBounds, VisibleBounds(more, page, "More", label), 3))
                    {
                        throw new IOException($"The Library More button is clipped at {label}.");
                    }

                    // The Delete button only gets a size while the flyout is open, so its size is
                    // checked during the pause after ShowAt.
                    moreFlyout.ShowAt(more);
                    try
                    {
                        await Task.Delay(180);
                        if (delete.ActualWidth <= 1 || delete.ActualHeight <= 1
                            || delete.Visibility != Visibility.Visible)
                        {
                            throw new IOException($"The Library Delete action is not reachable in More at {label}.");
                        }
                    }
                    finally
                    {
                        // Hiding in finally keeps the flyout from staying open over the page when
                        // the reachability check throws.
                        moreFlyout.Hide();
                    }
                    // Waits for the flyout to close so it does not appear in the preview
                    // screenshot.
                    await Task.Delay(180);
                    await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content,
                        Path.Combine(directory, $"layout-{label}-preview.png"));
                    results.Add(new
                    {
                        width = size.Width,
                        height = size.Height,
                        mode,
                        rasterizationScale = page.XamlRoot!.RasterizationScale,
                        availableWidth = shellBounds.Width,
                        availableHeight = shellBounds.Height,
                        previewWidth = preview.ActualWidth,
                        previewHeight = preview.ActualHeight,
                        scrollableHeight = scrollRange,
                        independentInspectorScroll = scrollRange > 8
                    });
                }
            }

            // Ten layouts ran; at least one must have had enough overflow to prove inspector
            // scrolling, or the run fails even if every geometry check passed.
            if (!verifiedIndependentScroll)
            {
                throw new IOException("No Library layout exercised scrolling inside the inspector.");
            }
            var result = Path.Combine(directory, "editor-layout.json");
            var json = JsonSerializer.Serialize(results, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(result, json);
        }
        finally
        {
            // Restores expanders, aspect, window size and the focus preference, then reapplies
            // focus layout so the page matches the restored setting.
            foreach (var item in expanders)
            {
                item.expander.IsExpanded = item.original;
            }
            aspect.SelectedIndex = originalAspect;
            window.AppWindow.Resize(originalSize);
            await window.UpdateSettingsAsync(settings =>
                settings with { EditorFocusPreferred = originalFocus });
            page.SyncEditorFocusLayout();
            viewport.ChangeView(null, 0, null, disableAnimation: true);
            await Task.Delay(250);
        }

        // Local lookup used by the setup above; a missing name and an element of another type both
        // give null and become the same IOException.
        T Required<T>(string name) where T : class =>
            page.FindName(name) as T
            ?? throw new IOException($"Library editor is missing {name}.");
    }

    /// <summary>
    /// Maps the element's own rectangle, origin at its top-left with its actual size, into the
    /// coordinate space of the relative element.
    /// </summary>
    private static Rect Bounds(FrameworkElement element, FrameworkElement relative) =>
        element.TransformToVisual(relative).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));

    /// <summary>
    /// Measures the element and rejects it when it is not Visible or either side is 1 pixel or
    /// less; region and label only shape the error message.
    /// </summary>
    private static Rect VisibleBounds(
        FrameworkElement element,
        FrameworkElement relative,
        string region,
        string label)
    {
        var bounds = Bounds(element, relative);
        if (element.Visibility != Visibility.Visible || bounds.Width <= 1 || bounds.Height <= 1)
        {
            throw new IOException($"Library {region} is not visible at {label}.");
        }
        return bounds;
    }

    /// <summary>
    /// Geometry tolerance in logical pixels.
    /// </summary>
    private static bool Contains(Rect outer, Rect inner, double tolerance) =>
        inner.Left >= outer.Left - tolerance &&
        inner.Right <= outer.Right + tolerance &&
        inner.Top >= outer.Top - tolerance &&
        inner.Bottom <= outer.Bottom + tolerance;

    /// <summary>
    /// True only when the intersection is wider and taller than the tolerance, so rectangles that
    /// touch or share a strip of 3 pixels or less do not count as overlapping.
    /// </summary>
    private static bool Overlaps(Rect a, Rect b, double tolerance) =>
        Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) > tolerance &&
        Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > tolerance;

    /// <summary>
    /// Each rectangle must contain the other within 1 pixel, so every edge moved by at most 1
    /// pixel.
    /// </summary>
    private static bool Stationary(Rect a, Rect b) =>
        Contains(a, b, 1) && Contains(b, a, 1);

    /// <summary>
    /// Lazy depth-first walk of the visual tree that yields each child before that child's own
    /// descendants. It does not yield the starting node and reaches only elements already present
    /// in the visual tree.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject node)
    {
        var count = VisualTreeHelper.GetChildrenCount(node);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(node, index);
            yield return child;
            foreach (var descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }
}
