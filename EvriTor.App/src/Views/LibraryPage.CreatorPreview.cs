/*
 * Renders the selected clip's current edit into a temporary video and plays it in place of the
 * source viewer, then tears that playback down again. OnRenderCreatorPreview gathers segments,
 * captions and project settings and has window.Editing render into a fresh scratch directory. On
 * success it installs a MediaPlayer, a 150 ms clock that feeds creatorPlayhead, and records the
 * directory in creatorPreviewDirectory. ReleaseCreatorPreview undoes all of that and deletes the
 * directory, so the player, source, clock and directory fields are set and cleared together.
 * VerifySavedCreatorPreviewAsync drives render, playback and export end to end, throwing
 * IOException when lengths disagree.
 */
using EvriTor.Core.Clips;
using EvriTor.Core.Media;
using EvriTor.Core.Speech;
using System.Threading;
using Windows.Media.Core;
using Windows.Media.Playback;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvriTor.App.Views;

public sealed partial class LibraryPage
{
    /// <summary>
    /// Because this is an async void event handler, every failure is caught inside it and reported
    /// through ExportStatus and ShowError rather than propagated.
    /// </summary>
    private async void OnRenderCreatorPreview(object sender, RoutedEventArgs args)
    {
        var clip = Selected;
        // Returns without rendering while another job is working, before trim data is loaded, or
        // when the media tools are unavailable.
        if (clip is null || Working || !trimLoaded || !window.MediaTools.Available) return;
        // Any earlier preview is released first, so its player, clock and directory are freed
        // before the new ones are recorded.
        ReleaseCreatorPreview();
        viewer.PauseForGesture();
        // A new GUID-named folder under CreatorPreview gives each render its own output path.
        var root = Path.Combine(App.Paths.Root, "CreatorPreview", Guid.NewGuid().ToString("N"));
        var output = Path.Combine(root, "preview.mp4");
        var cancellation = new CancellationTokenSource();
        // Kept in editCancellation only for the duration of the render; the finally block clears
        // it and disposes the source.
        editCancellation = cancellation;
        CancelCreatorCaptionOverlayForPreview();
        captionActivity = false;
        UpdateEditing();
        ExportStatus.Text = "Creating an edited preview…";
        try
        {
            FlushCaptionEdits();
            var duration = await ReviewDurationAsync(clip, cancellation.Token);
            // The review range is bounded to the probed duration before the segments are built
            // from it.
            var review = BoundedReview(CurrentReview(), duration);
            var requested = ProjectForWrite(review, duration);
            // Without a project, the fallback is a single segment over the review range at speed
            // 1, where a null End means the clip's end; for example, review 2..null on a 30 s clip
            // gives one segment from 2 to 30 s.
            var segments = requested?.EffectiveSegments(TimelineClipId(clip.Id),
                review.Start, review.End ?? duration)
                ?? [new(TimelineClipId(clip.Id), review.Start, review.End ?? duration, 1)];
            // Captions are passed only when the box is checked; an indeterminate (null) check
            // state counts as unchecked.
            var captions = IncludeCaptionsBox.IsChecked.GetValueOrDefault() ? CaptionSegments() : null;
            await window.Editing.RenderCreatorPreviewAsync(clip, output, segments,
                cancellation.Token, captions,
                review.AspectRatio,
                review.Crop,
                requested?.Facecam,
                requested is null ? null : requested.Reframe,
                ExportProgress("Creating preview"),
                requested is null ? null : requested.Texts,
                requested is null ? null : requested.Zooms,
                requested?.Sound,
                requested?.Color);
            // Checked again after the render returns, so a cancellation that lands late still
            // skips installing the player.
            cancellation.Token.ThrowIfCancellationRequested();
            // If the page is hidden or another clip was selected, the output is not adopted, and
            // the finally block deletes the folder because creatorPreviewDirectory is not root.
            if (!visible || Selected?.Id != clip.Id) return;
            creatorPreviewSource = MediaSource.CreateFromUri(new Uri(output));
            var preview = new MediaPlayer { AutoPlay = false };
            creatorPreviewPlayer = preview;
            creatorPreviewDirectory = root;
            // Player events are marshalled onto the UI thread, and a handler that belongs to a
            // player already replaced or released does nothing.
            preview.MediaFailed += (_, _) => DispatcherQueue.TryEnqueue(() =>
            {
                if (creatorPreviewPlayer != preview) return;
                ReleaseCreatorPreview();
                RefreshCreatorWorkspace();
                ShowError("Windows couldn't play the edited preview. Your original is unchanged.");
            });
            // Once the file opens, playback seeks to the editor's playhead clamped to the
            // preview's length; a playhead at 12 s on an 8 s preview seeks to 8 s.
            preview.MediaOpened += (_, _) => DispatcherQueue.TryEnqueue(() =>
            {
                if (creatorPreviewPlayer != preview) return;
                var target = Math.Clamp(creatorPlayhead, 0,
                    Math.Max(0, preview.PlaybackSession.NaturalDuration.TotalSeconds));
                if (double.IsFinite(target))
                    preview.PlaybackSession.Position = TimeSpan.FromSeconds(target);
            });
            preview.Source = creatorPreviewSource;
            CreatorRenderedVideo.SetMediaPlayer(preview);
            Preview.Visibility = Visibility.Collapsed;
            CreatorRenderedVideo.Visibility = CreatorSourceButton.Visibility = Visibility.Visible;
            SetSourcePlaybackVisibility(Visibility.Collapsed);
            // Polls every 150 ms to copy the preview position into creatorPlayhead, skipping ticks
            // until the player reports a positive duration.
            creatorPreviewClock = new() { Interval = TimeSpan.FromMilliseconds(150) };
            creatorPreviewClock.Tick += (_, _) =>
            {
                if (creatorPreviewPlayer != preview ||
                    preview.PlaybackSession.NaturalDuration <= TimeSpan.Zero) return;
                creatorPlayhead = preview.PlaybackSession.Position.TotalSeconds;
                RefreshCreatorWorkspace();
            };
            creatorPreviewClock.Start();
            ExportStatus.Text = "Edited preview ready. Your source is unchanged.";
        }
        catch (OperationCanceledException) { ExportStatus.Text = "Preview cancelled."; }
        catch (Exception error)
        {
            ReleaseCreatorPreview();
            ExportStatus.Text = "Couldn't create an edited preview.";
            ShowError(error.Message);
        }
        finally
        {
            // Deletes the folder only when it was never adopted as creatorPreviewDirectory, as on
            // cancellation, failure or a stale selection; an adopted folder is deleted later by
            // ReleaseCreatorPreview.
            if (creatorPreviewDirectory != root) DeleteCreatorPreviewDirectory(root);
            editCancellation = null;
            // The editing state is refreshed only while the page is visible.
            if (visible) UpdateEditing();
            cancellation.Dispose();
        }
    }
    private void CancelCreatorCaptionOverlayForPreview()
    {
        // Pending overlay edits are applied by FlushCaptionEdits before the
        // renderer snapshots the project.
        CaptionOverlay.Visibility = Visibility.Collapsed;
    }
    private void OnRestoreCreatorSource(object sender, RoutedEventArgs args)
    {
        ReleaseCreatorPreview();
        RefreshCreatorWorkspace();
    }
    /// <summary>
    /// Hides the source player's controls and stops the crop overlay from taking input while the
    /// rendered preview is shown.
    /// </summary>
    private void SetSourcePlaybackVisibility(Visibility visibility)
    {
        PlaybackTime.Visibility = FullScreenButton.Visibility = visibility;
        PlaybackControls.Visibility = TrimControls.Visibility = visibility;
        CropOverlay.IsHitTestVisible = visibility == Visibility.Visible;
    }
    private void ReleaseCreatorPreview()
    {
        // Returns if the XAML element does not exist yet.
        if (CreatorRenderedVideo is null) return;
        // Read before the teardown so the restore steps below run only when a preview was showing
        // at the start of the call.
        var wasActive = CreatorPreviewActive;
        creatorPreviewClock?.Stop(); creatorPreviewClock = null;
        // Detaches the player from the element before the player and its source are disposed.
        CreatorRenderedVideo.SetMediaPlayer(null);
        creatorPreviewPlayer?.Dispose(); creatorPreviewSource?.Dispose();
        creatorPreviewPlayer = null; creatorPreviewSource = null;
        CreatorRenderedVideo.Visibility = CreatorSourceButton.Visibility = Visibility.Collapsed;
        Preview.Visibility = Visibility.Visible;
        if (wasActive)
        {
            // Clears only the ready message, leaving any other status text in place.
            if (ExportStatus.Text == "Edited preview ready. Your source is unchanged.")
                ExportStatus.Text = string.Empty;
            SetSourcePlaybackVisibility(Visibility.Visible);
            viewer.SetFramingEnabled(!Working);
        }
        // The field is cleared before the folder is deleted, so the render's finally block and
        // later releases do not handle this folder again.
        if (creatorPreviewDirectory is { } directory)
        {
            creatorPreviewDirectory = null;
            DeleteCreatorPreviewDirectory(directory);
        }
    }
    private static void DeleteCreatorPreviewDirectory(string directory) =>
        EvriTor.Core.ScratchCleanup.DeleteDirectory(directory);
    /// <summary>
    /// Expects the reloaded project to have exactly two segments, the last at speed 2, with no
    /// unsaved trim; otherwise it throws before rendering anything.
    /// </summary>
    internal async Task VerifySavedCreatorPreviewAsync(string id, double expectedDuration)
    {
        if (Selected?.Id != id || HasUnsavedTrim ||
            window.Clips.GetEditProject(id) is not { Segments.Length: 2 } project ||
            project.Segments[^1].Speed != 2) throw new IOException(
                "The edited project did not reload from its library record.");
        VerifyCreatorLength(expectedDuration);
        OnCreatorCommand(new(CreatorCommandKind.SelectTool, Tool: CreatorTool.CutAndSpeed));
        creatorPlayhead = 0;
        // The handler is async void and cannot be awaited, so the next step polls until a player
        // with a known duration appears.
        OnRenderCreatorPreview(this, new());
        await WaitForCreatorVerificationAsync(() => creatorPreviewPlayer is { } opened &&
            opened.PlaybackSession.NaturalDuration > TimeSpan.Zero,
            "The edited preview did not open.");
        var preview = creatorPreviewPlayer ?? throw new IOException("The edited preview disappeared.");
        var renderedLength = preview.PlaybackSession.NaturalDuration.TotalSeconds;
        // Allows 0.25 s of difference; an expected 5 s against a rendered 5.3 s throws.
        if (Math.Abs(renderedLength - expectedDuration) > 0.25)
            throw new IOException($"Edited preview is {renderedLength}, expected {expectedDuration} seconds.");
        // Playback is muted and must pass 1.05 s to show that the preview actually plays.
        preview.IsMuted = true;
        preview.Play();
        await WaitForCreatorVerificationAsync(
            () => preview.PlaybackSession.Position > TimeSpan.FromMilliseconds(1050),
            "The real edited playback did not advance.");
        preview.Pause();
        // The preview is released before exporting, so its player and folder are freed first.
        ReleaseCreatorPreview();
        await ExportCurrentAsync(null);
        if (window.Clips.LatestExport(id) is not { Status: "ready" } export)
            throw new IOException("The edited export failed.");
        // The exported file is probed and held to the same 0.25 s tolerance as the preview.
        var exportedLength = (await new MediaProcessor(
            window.MediaTools.Ffmpeg, window.MediaTools.Ffprobe)
                .ProbeAsync(export.OutputPath, CancellationToken.None)).Duration;
        if (Math.Abs(exportedLength - expectedDuration) > 0.25)
            throw new IOException("Export didn't use the same edit timing as preview.");
    }
    private void VerifyCreatorLength(double expected)
    {
        // The timeline total must match to within 0.0001 s.
        if (Math.Abs(EditTimeline.Duration(CurrentCreatorSegments()) - expected) > 0.0001)
            throw new IOException("Edited timeline length or history state is incorrect.");
    }
    /// <summary>
    /// Re-checks the predicate every 100 ms after an await and throws IOException with the given
    /// message once 45 s have passed.
    /// </summary>
    private static async Task WaitForCreatorVerificationAsync(Func<bool> predicate, string failure)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!predicate())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(45)) throw new IOException(failure);
            await Task.Delay(100);
        }
    }
}
