/*
 * UI integration checks that run against a live trim editor, each throwing an IOException with a
 * message when an expectation fails. They drive TrimTimeline gestures, undo, redo and cancel
 * directly, then compare the StartBox and EndBox values within a 0.001 tolerance. They also walk
 * the visual tree to inspect the grip surfaces and filmstrip thumbnails. Dialog buttons are
 * pressed through UI automation peers, and the asynchronous checks poll with fixed delays and
 * attempt limits. Verify restores the original range when it finishes, and VerifyDiscardGuardAsync
 * returns the reopened LibraryPage.
 */
namespace EvriTor.App;

using EvriTor.App.Views;
using EvriTor.Core.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

internal static class TrimTimelineIntegrationTest
{
    public static void Verify(Page page)
    {
        TrimTimeline timeline = (TrimTimeline)page.FindName("Timeline");
        NumberBox start = (NumberBox)page.FindName("StartBox");
        NumberBox end = (NumberBox)page.FindName("EndBox");
        Core.Media.TrimRange saved = timeline.Session.Range;
        // Moves the start 0.5 s later but keeps it 0.25 s before the end. For a range of 2–10 the
        // target is 2.5; for 2–2.6 it is min(2.5, 2.35) = 2.35.
        double startTarget = Math.Min(saved.Start + 0.5, saved.End - 0.25);
        timeline.BeginBoundaryGesture(true);
        timeline.UpdateBoundary(startTarget);
        timeline.CommitGesture();
        if (Math.Abs(start.Value - startTarget) > 0.001 ||
            Math.Abs(end.Value - saved.End) > 0.001)
        {
            throw new IOException("Timeline handles did not update precise timing.");
        }

        // One Undo must restore the whole range, proving the begin/update/commit sequence was
        // recorded as a single change.
        timeline.Undo();
        if (timeline.Session.Range != saved || Math.Abs(start.Value - saved.Start) > 0.001)
        {
            throw new IOException("A timeline gesture did not undo as one change.");
        }

        timeline.Redo();
        if (Math.Abs(start.Value - startTarget) > 0.001)
        {
            throw new IOException("Timeline redo failed.");
        }

        // Passing false moves the end boundary, and cancelling must leave End at its saved value.
        timeline.BeginBoundaryGesture(false);
        timeline.UpdateBoundary(saved.End - 0.5);
        timeline.CancelGesture();
        if (Math.Abs(end.Value - saved.End) > 0.001)
        {
            throw new IOException("Cancelling a gesture changed the range.");
        }
        // Puts the range back so later checks start from the original state.
        timeline.SetRange(saved.Start, saved.End);
    }
    public static void VerifyGripSurfaces(Page page)
    {
        TrimHandle[] handles = Descendants((TrimTimeline)page.FindName("Timeline"))
            .OfType<TrimHandle>().ToArray();
        if (handles.Length != 2)
        {
            throw new IOException("The timeline must expose two independent handles.");
        }

        foreach (TrimHandle handle in handles)
        {
            // A grip counts as usable when one of its Borders has a solid brush with alpha above
            // 100 (of 255) and is at least 20×30.
            bool usable = Descendants(handle).OfType<Border>().Any(border =>
                border.Background is SolidColorBrush brush &&
                brush.Color.A > 100 &&
                border.ActualWidth >= 20 &&
                border.ActualHeight >= 30);
            if (!usable)
            {
                throw new IOException("Trim grip has no full-size visible hit surface.");
            }
        }
    }

    public static async Task VerifyFramesAsync(Page page)
    {
        TrimTimeline timeline = (TrimTimeline)page.FindName("Timeline");
        // Polls for up to 150 × 100 ms, about 15 s.
        for (int attempt = 0; attempt < 150; attempt++)
        {
            // Passes only at exactly 10 images with a source, leaving out the image named
            // "Waveform".
            if (Descendants(timeline).OfType<Image>()
                    .Count(image => image.Source is not null &&
                        image.Name != "Waveform") == 10)
            {
                return;
            }

            await Task.Delay(100);
        }

        throw new IOException("The local thumbnail filmstrip did not finish rendering.");
    }

    public static async Task<LibraryPage> VerifyDiscardGuardAsync(
        MainWindow window,
        Microsoft.UI.Xaml.Controls.Frame frame,
        LibraryPage page)
    {
        TrimTimeline timeline = (TrimTimeline)page.FindName("Timeline");
        TrimRange saved = timeline.Session.Range;
        // Shortening the start by 0.25 s creates an unsaved edit that triggers the discard dialog
        // on navigation.
        timeline.SetRange(saved.Start + 0.25, saved.End);

        // Cancel first: the active editor must remain fully intact.
        window.OpenHome();
        // CloseButton is the keep-editing choice, so the page and its unsaved trim must survive.
        InvokeDialog(await WaitDialogAsync(page), "CloseButton");
        await Task.Delay(200);
        if (frame.Content != page || !page.HasUnsavedTrim)
        {
            throw new IOException("Keep editing lost the active trim.");
        }

        window.OpenHome();
        // PrimaryButton discards, after which the frame has about 5 s to reach HomePage.
        InvokeDialog(await WaitDialogAsync(page), "PrimaryButton");
        for (int attempt = 0; attempt < 50 && frame.Content is not HomePage; attempt++)
        {
            await Task.Delay(100);
        }
        if (frame.Content is not HomePage)
        {
            throw new IOException("Discard did not complete navigation.");
        }

        window.OpenLibrary();
        // Waits until the preview media reports a positive duration, then requires the boxes to
        // show the saved range, proving the discarded edit was not persisted.
        for (int attempt = 0; attempt < 100; attempt++)
        {
            if (frame.Content is LibraryPage candidate &&
                ((MediaPlayerElement)candidate.FindName("Preview"))
                    .MediaPlayer?.PlaybackSession.NaturalDuration is { } duration &&
                duration > TimeSpan.Zero)
            {
                if (Math.Abs(((NumberBox)candidate.FindName("StartBox")).Value -
                        saved.Start) > 0.001 ||
                    Math.Abs(((NumberBox)candidate.FindName("EndBox")).Value -
                        saved.End) > 0.001)
                {
                    throw new IOException("Reopening lost the persisted trim.");
                }
                ((Expander)candidate.FindName("PreciseTiming")).IsExpanded = true;
                return candidate;
            }
            await Task.Delay(100);
        }
        throw new IOException("Library did not reopen after the discard check.");
    }

    private static async Task<ContentDialog> WaitDialogAsync(Microsoft.UI.Xaml.Controls.Page page)
    {
        // Tries for about 5 s, accepting a dialog that is a popup's direct child or nested deeper
        // inside it.
        for (int attempt = 0; attempt < 50; attempt++)
        {
            foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(page.XamlRoot))
            {
                if (popup.Child is ContentDialog directDialog)
                {
                    return directDialog;
                }
                if (Descendants(popup.Child).OfType<ContentDialog>().FirstOrDefault()
                    is { } dialog)
                {
                    return dialog;
                }
            }
            await Task.Delay(100);
        }
        throw new IOException("Unsaved trim dialog did not appear.");
    }

    private static void InvokeDialog(ContentDialog dialog, string name)
    {
        Button action = Descendants(dialog).OfType<Button>()
            .FirstOrDefault(item => item.Name == name) ??
            throw new IOException("Dialog action missing: " + name);
        ((IInvokeProvider)new ButtonAutomationPeer(action)
            .GetPattern(PatternInterface.Invoke)).Invoke();
    }
    /// <summary>
    /// Lazy pre-order depth-first walk that yields each child before its own descendants.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, index);
            yield return child;
            foreach (DependencyObject descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

}
