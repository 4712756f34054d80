/*
 * Drives the library page's reframe controls through the UI and checks that the preview's native
 * crop always equals the rectangle VideoFraming computes for export. VerifyAsync loops over three
 * aspect ratios, centring, dragging, cancelling a drag, nudging and toggling full window,
 * asserting the playback session's NormalizedSourceRect after each step, then writes the results
 * to a JSON report. VerifyPersistenceAsync saves a Square framing with a clip review, reopens the
 * library, confirms the aspect and crop come back, then saves index 0 again and returns the
 * rebuilt page. Fixed delays and a polling helper give the UI time to apply each change before it
 * is read.
 */
using EvriTor.Core.Clips;
using EvriTor.Core.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvriTor.App;

internal static class ReframeIntegrationTest
{
    public static async Task VerifyAsync(MainWindow window, Microsoft.UI.Xaml.Controls.Page page,
        string directory, string source)
    {
        var preview = (Microsoft.UI.Xaml.Controls.MediaPlayerElement)page.FindName("Preview");
        var picker = (Microsoft.UI.Xaml.Controls.ComboBox)page.FindName("AspectBox");
        var overlay = (Views.ReframeOverlay)page.FindName("CropOverlay");
        var session = preview.MediaPlayer.PlaybackSession;
        var reports = new List<object>();
        // The probed source size is the pixel space for every expected rectangle below, so it is
        // read once and reused for all three aspects.
        var sourceInfo = await new MediaProcessor(window.MediaTools.Ffmpeg,
            window.MediaTools.Ffprobe).ProbeAsync(source);
        foreach (var aspect in new[] { OutputAspectRatio.Square, OutputAspectRatio.Portrait,
            OutputAspectRatio.Landscape })
        {
            picker.SelectedIndex = (int)aspect;
            // Gives the page time to apply the new aspect before the session's crop is read.
            await Task.Delay(200);
            var centre = (Microsoft.UI.Xaml.Controls.Button)page.FindName("CenterCropButton");
            // The assertion below always expects the centre (0.5, 0.5), so when the button is
            // disabled the crop must already be centred.
            if (centre.IsEnabled) VideoViewerIntegrationTest.Invoke(page, "CenterCropButton");
            int width = sourceInfo.Width;
            int height = sourceInfo.Height;
            var centred = new VideoCropPosition(0.5, 0.5);
            AssertRect(session.NormalizedSourceRect, VideoFraming.SourceCrop(width, height, aspect,
                centred), width, height);
            overlay.BeginDrag();
            overlay.DragBy(100, 100);
            overlay.EndDrag(false);
            // Pan converts the 100-pixel drag in preview coordinates into a crop position using
            // the preview's rendered size, so the expected value follows the control's actual
            // layout.
            var pannedCentre = VideoFraming.Pan(width, height, aspect, centred, 100, 100,
                preview.ActualWidth, preview.ActualHeight);
            AssertRect(session.NormalizedSourceRect, VideoFraming.SourceCrop(width, height, aspect,
                pannedCentre), width, height);
            overlay.BeginDrag();
            overlay.DragBy(-200, -200);
            // EndDrag(true) discards the drag, so the expected crop still uses the earlier
            // pannedCentre and the -200, -200 movement must leave no trace.
            overlay.EndDrag(true);
            AssertRect(session.NormalizedSourceRect, VideoFraming.SourceCrop(width, height, aspect,
                pannedCentre), width, height);
            overlay.Nudge(-10, 20);
            // The nudge is expected to pan like a drag and builds on the previous position, so
            // pannedCentre accumulates.
            pannedCentre = VideoFraming.Pan(width, height, aspect, pannedCentre, -10, 20,
                preview.ActualWidth, preview.ActualHeight);
            AssertRect(session.NormalizedSourceRect, VideoFraming.SourceCrop(width, height, aspect,
                pannedCentre), width, height);
            // Compared with exact Rect equality, not AssertRect's tolerance, so full window must
            // keep the crop unchanged.
            var beforeFullScreen = session.NormalizedSourceRect;
            VideoViewerIntegrationTest.Invoke(page, "FullScreenButton");
            await Task.Delay(150);
            if (!preview.IsFullWindow || session.NormalizedSourceRect != beforeFullScreen)
                throw new IOException("Full screen lost the positioned crop.");
            preview.IsFullWindow = false;
            await Task.Delay(150);
            if (session.NormalizedSourceRect != beforeFullScreen)
                throw new IOException("Leaving full screen lost the positioned crop.");
            // The flags are literal true because any mismatch above throws before this point.
            reports.Add(new
            {
                Aspect = aspect.ToString(),
                Width = width,
                Height = height,
                session.NormalizedSourceRect,
                CentreMatches = true,
                PanSurvivesViewRebuild = true,
                FullScreenMatches = true
            });
            // Recentres so the next aspect starts from the centre.
            if (((Microsoft.UI.Xaml.Controls.Button)page.FindName("CenterCropButton")).IsEnabled)
                VideoViewerIntegrationTest.Invoke(page, "CenterCropButton");
        }
        picker.SelectedIndex = 0;
        await Task.Delay(150);
        // Index 0 must give the whole frame, (0, 0, 1, 1), with the crop overlay hidden.
        if (session.NormalizedSourceRect != new Windows.Foundation.Rect(0, 0, 1, 1) ||
            overlay.Visibility != Microsoft.UI.Xaml.Visibility.Collapsed)
            throw new IOException("Original did not restore the full picture.");
        string path = Path.Combine(directory, "reframe.json");
        string json = JsonSerializer.Serialize(reports,
            new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(path, json);
    }

    public static async Task<Views.LibraryPage> VerifyPersistenceAsync(MainWindow window,
        Microsoft.UI.Xaml.Controls.Frame frame, Views.LibraryPage page)
    {
        var picker = (Microsoft.UI.Xaml.Controls.ComboBox)page.FindName("AspectBox");
        // The picker items follow the OutputAspectRatio enum order, and the saved record is
        // checked against OutputAspectRatio.Square below.
        picker.SelectedIndex = (int)OutputAspectRatio.Square;
        await Task.Delay(150);
        var overlay = (Views.ReframeOverlay)page.FindName("CropOverlay");
        overlay.BeginDrag();
        overlay.DragBy(-70, 60);
        overlay.EndDrag(false);
        VideoViewerIntegrationTest.Invoke(page, "ReviewButton");
        await WaitAsync(() => !page.Working, "Framing save did not complete.");

        // Single throws unless exactly one clip has this id.
        var clip = window.Clips.List().Single(item => item.Id == "editing-fixture");
        var saved = window.Clips.Review(clip.Id);
        if (saved.AspectRatio != OutputAspectRatio.Square || saved.Crop is null ||
            page.HasUnsavedTrim)
            throw new IOException("Framing was not saved with the clip review.");

        // Navigating away and back builds a new page, so the check reads what was saved rather
        // than state still held in memory.
        window.OpenHome();
        await Task.Delay(100);
        window.OpenLibrary();
        // Waits until the frame holds a LibraryPage whose player has loaded media, which is when
        // NaturalDuration becomes positive; a null player makes the comparison false.
        await WaitAsync(() => frame.Content is Views.LibraryPage reopened &&
            ((Microsoft.UI.Xaml.Controls.MediaPlayerElement)reopened.FindName("Preview"))
                .MediaPlayer?.PlaybackSession.NaturalDuration > TimeSpan.Zero,
            "Saved framing did not reopen.");
        // The page passed in is stale after navigation, so the reopened one replaces it and is
        // what gets returned.
        page = (Views.LibraryPage)frame.Content;
        await Task.Delay(200);
        var reopenedPicker = (Microsoft.UI.Xaml.Controls.ComboBox)page.FindName("AspectBox");
        var session = ((Microsoft.UI.Xaml.Controls.MediaPlayerElement)page.FindName("Preview"))
            .MediaPlayer.PlaybackSession;
        if (reopenedPicker.SelectedIndex != (int)OutputAspectRatio.Square)
            throw new IOException("Saved aspect was lost on reopening.");
        var sourceInfo = await new MediaProcessor(window.MediaTools.Ffmpeg,
            window.MediaTools.Ffprobe).ProbeAsync(clip.FilePath);
        // Crop was checked for null above, so the null-forgiving operator holds here.
        AssertRect(session.NormalizedSourceRect, VideoFraming.SourceCrop(sourceInfo.Width,
            sourceInfo.Height, saved.AspectRatio, saved.Crop!), sourceInfo.Width,
            sourceInfo.Height);

        // Saving index 0 returns the fixture clip to its unframed state before the page is handed
        // back.
        reopenedPicker.SelectedIndex = 0;
        VideoViewerIntegrationTest.Invoke(page, "ReviewButton");
        await WaitAsync(() => !page.Working, "Original framing did not save.");
        ((Microsoft.UI.Xaml.Controls.Expander)page.FindName("PreciseTiming")).IsExpanded = true;
        return page;
    }

    private static void AssertRect(Windows.Foundation.Rect actual, VideoCropRect expected,
        int width, int height)
    {
        // Scales the normalized rectangle by the source size and compares in pixels within 0.01;
        // for example X 0.25 on a 1920-wide source gives 480, which must match expected.X.
        if (Math.Abs(actual.X * width - expected.X) > 0.01 ||
            Math.Abs(actual.Y * height - expected.Y) > 0.01 ||
            Math.Abs(actual.Width * width - expected.Width) > 0.01 ||
            Math.Abs(actual.Height * height - expected.Height) > 0.01)
            throw new IOException($"Native crop does not match the export rectangle: {actual}, expected {expected}.");
    }

    private static async Task WaitAsync(Func<bool> condition, string message)
    {
        // Checks before each 100 ms delay, so it returns at once if the condition already holds
        // and throws after 100 failed checks, about 10 seconds.
        for (int attempt = 0; attempt < 100; attempt++)
        {
            if (condition()) return;
            await Task.Delay(100);
        }
        throw new IOException(message);
    }
}
