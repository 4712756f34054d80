/*
 * Manages the clip list page's selection, rating, renaming, batch export and deletion, and keeps
 * the trim number fields, the timeline control and the video viewer in step. OnLoaded and
 * OnUnloaded attach and detach the window and capture handlers, and the `visible` flag gates every
 * reload. Selection changes pass through GuardClipChange, which can put the selection back on a
 * clip with unsaved trim edits before LoadDetail runs. The `syncingTrim` flag lets programmatic
 * field writes pass without feeding back into the timeline. A non-null `editCancellation` marks a
 * batch export in progress and disables editing.
 */
using System.Collections.ObjectModel;
using EvriTor.Core.Media;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using EvriTor.Core.Clips;
using EvriTor.Core.Telemetry;
using EvriTor.Core.Speech;

namespace EvriTor.App.Views;

public sealed partial class LibraryPage : Page, ITrimDraftPage
{
    private List<CaptionEdit> captions = new();
    /// <summary>
    /// Every list item, by key. The Keep and Cut bulk actions read from here rather than from the
    /// bound collection, so they also reach items the current view does not show.
    /// </summary>
    private readonly Dictionary<string, ClipListItem> allItems = new();
    /// <summary>
    /// Bound as the list's ItemsSource in the constructor.
    /// </summary>
    private readonly ObservableCollection<ClipListItem> visibleItems = new();
    private readonly HashSet<string> thumbnailsRequested = new();

    public LibraryPage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();
        // The lambda is evaluated on each call, so the viewer always sees the current field
        // values. The duration falls back to 0 when no clip is selected.
        viewer = new VideoViewer(window, Preview, ViewerCard, DetailViewport, CropOverlay, CropControls,
            CenterCropButton, CropHint, FullScreenButton, PlaybackTime,
            () => (StartBox.Value, EndBox.Value, Selected?.Duration ?? 0d),
            ShowError, EditorStage);
        editorTelemetry = new EditorTelemetrySession(window.Telemetry, EditorSurface.Library);
        ClipList.ItemsSource = visibleItems;
        // SetupTimeline subscribes Timeline.UpdatePosition to PositionChanged before the two
        // handlers below, so the timeline hears each position first.
        SetupTimeline();
        viewer.PositionChanged += UpdateCaptionOverlay;
        viewer.PositionChanged += OnCreatorSourcePosition;
        CreatorPanel.CommandRequested += OnCreatorCommand;
        _ = StarsRating.RegisterPropertyChangedCallback(RatingControl.ValueProperty, OnRatingChanged);
        PreviewKeyDown += OnPagePreviewKeyDown;
    }

    /// <summary>
    /// True for as long as ExportManyAsync holds a cancellation source. UpdateTimelineAvailability
    /// and OnCaptureChanged read it to block edits and reloads.
    /// </summary>
    internal bool Working => editCancellation is not null;

    private ClipListItem? SelectedItem => ClipList.SelectedItem as ClipListItem;

    private ClipRecord? Selected => SelectedItem?.Clip;

    private void OnWorkspaceSizeChanged(object sender, SizeChangedEventArgs args) =>
        UpdateEditorFocusLayout(args.NewSize.Width, args.NewSize.Height);

    private void OnCaptureMoment(object sender, RoutedEventArgs args) => window.OpenHome();

    internal void SelectClip(string id)
    {
        // The id is stored either way. If the page is hidden, the next OnLoaded calls Reload,
        // which can act on it then.
        requestedClipId = id;
        if (visible) Reload(false);
    }

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        visible = true;
        window.Activated += OnTrimWindowActivated;
        viewer.Start();
        Reload(false);
        window.Capture.Changed += OnCaptureChanged;
    }

    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        visible = false;
        window.Activated -= OnTrimWindowActivated;
        // Pending caption edits are flushed before the running work is cancelled and the player is
        // torn down.
        FlushCaptionEdits();
        editCancellation?.Cancel();
        thumbnailCancellation?.Cancel();
        window.Capture.Changed -= OnCaptureChanged;
        viewer.Stop();
        ReleasePlayer();
    }

    private void ReleasePlayer()
    {
        // Teardown order: detach the player from Preview before disposing it. Clearing
        // loadedClipId makes the next selection load its detail again, even for the same clip.
        ResetCreatorProject();
        Timeline.CancelWork();
        trimLoaded = false;
        viewer.Reset();
        Preview.SetMediaPlayer(null);
        player?.Dispose();
        player = null;
        media?.Dispose();
        media = null;
        loadedClipId = null;
        // NaN carries no playback position, so the caption overlay gets no time to show.
        UpdateCaptionOverlay(double.NaN);
    }

    private void OnCaptureChanged() =>
        _ = DispatcherQueue.TryEnqueue(() =>
        {
            if (visible && editCancellation is null) Reload(false);
        });

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (suppressSelection) return;
        // GuardClipChange returns true when it has put the selection back itself, so nothing more
        // happens for this change.
        if (GuardClipChange()) return;
        UpdateBulkBar();
        // Reselecting the clip that is already loaded only refreshes the bulk bar; the detail is
        // not reloaded.
        if (Selected?.Id == loadedClipId && Selected is not null) return;
        LoadDetail();
    }

    /// <summary>
    /// Rates each target whose status is "ready", one at a time. The first failed save stops the
    /// loop, so the later targets keep their old rating.
    /// </summary>
    private async Task RateAsync(IReadOnlyList<ClipListItem> targets, int? stars)
    {
        var owner = window.AccountOwner();
        if (owner is null)
        {
            ShowError("Sign in to rate clips.");
            return;
        }
        foreach (var item in targets.Where(item => item.Clip.Status == "ready"))
        {
            if (item.Id == loadedClipId)
            {
                // The detail panel is showing this clip; keep its slider in step.
                StarsRating.Value = stars ?? -1;
                continue;
            }
            try
            {
                var state = await window.Ratings.SetAsync(owner, item.Id, stars);
                item.SetStars(state.Stars);
            }
            catch (Exception ex)
            {
                ShowError($"Couldn't save the rating: {ex.Message}");
                return;
            }
        }
        // Sorting by stars or filtering to a tier both depend on ratings.
        if (Sort == ClipSort.HighestRated || Filter == ClipFilter.Rated) ApplyView();
    }

    private void OnBulkExport(object? sender, RoutedEventArgs args) =>
        _ = ExportManyAsync(SelectedClipItems);

    private void OnExportAllKeep(object? sender, RoutedEventArgs args) =>
        _ = ExportManyAsync(allItems.Values.Where(item => item.Decision == "Keep")
            .OrderByDescending(item => item.Clip.Created).ToList());

    private async Task ExportManyAsync(IReadOnlyList<ClipListItem> targets)
    {
        // Re-entry guard: a second batch cannot start while one holds editCancellation.
        if (editCancellation is not null) return;
        var ready = targets.Where(item => item.FileAvailable).ToList();
        if (ready.Count == 0)
        {
            ShowError(targets.Count == 0
                ? "There are no clips to export."
                : "None of these clips have their video file available.");
            return;
        }
        if (!window.MediaTools.Available) { ShowError("Restore video support before exporting."); return; }
        // The trim export below reads the transcript as it is *saved*, so unsaved
        // trim edits to a selected clip would be silently left out. Make the
        // boundary a real one instead of pretending both were exported.
        if (HasUnsavedTrim && ready.Any(item => item.Id == activeTrimClip?.Id))
        {
            ShowError("Save or discard the trim you're editing first, so the export uses it.");
            return;
        }
        FlushCaptionEdits();
        // editCancellation is set before UpdateEditing, so Working is already true when the
        // controls are refreshed.
        captionActivity = false;

        editCancellation = new CancellationTokenSource();
        UpdateEditing();
        var token = editCancellation.Token;
        var done = 0;
        var failed = new List<string>();
        string? last = null;
        try
        {
            foreach (var item in ready)
            {
                token.ThrowIfCancellationRequested();
                var clip = item.Clip;
                var review = window.Clips.Review(clip.Id);
                var captions = IncludeCaptionsBox.IsChecked == true
                    ? CaptionsFromTranscript(review.Transcript) : null;
                // Only when there are captions to render — a non-empty caption
                // document with no cues would still run the full software encode.
                var burn = BurnCaptionsBox.IsChecked == true && captions is { Count: > 0 };
                // Counts every clip attempted so far, failed ones included. With one done and one
                // failed, the third clip shows "Exporting 3 of N".
                var progress = ExportProgress($"Exporting {done + failed.Count + 1} of {ready.Count}");
                try
                {
                    ExportJob job;
                    {
                        var project = window.Clips.GetEditProject(clip.Id);
                        job = await window.Editing.ExportAsync(
                            clip, review.Start, Math.Min(review.End ?? clip.Duration, clip.Duration),
                            token, captions, review.AspectRatio, review.Crop,
                            progress: progress, burnCaptions: burn,
                            segments: ProjectSegmentsForExport(project, clip, review),
                            facecam: project?.Facecam,
                            reframe: project?.Reframe,
                            texts: project?.Texts,
                            zooms: project?.Zooms,
                            sound: project?.Sound,
                            color: project?.Color);
                    }
                    last = job.OutputPath;
                    done++;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { failed.Add($"{clip.Title}: {ex.Message}"); }
            }
            // If no clip succeeded, the earlier exported path is kept.
            exportedPath = last ?? exportedPath;
            ExportStatus.Text = $"Exported {done} of {ready.Count} clips to {window.Editing.ExportDirectory}.";
            if (failed.Count > 0)
                ShowError($"{failed.Count} export(s) failed. "
                    + string.Join(" · ", failed.Take(3)));
            else if (done > 0)
                ShowSuccess($"Exported {done} clip{(done == 1 ? "" : "s")}.");
        }
        catch (OperationCanceledException)
        {
            ExportStatus.Text = $"Export cancelled after {done} of {ready.Count} clips.";
        }
        finally
        {
            // Runs on success, failure or cancellation, so Working always returns to false and the
            // controls are re-enabled.
            editCancellation.Dispose();
            editCancellation = null;
            UpdateEditing();
        }
    }

    private void OnBulkDelete(object? sender, RoutedEventArgs args) =>
        _ = ConfirmDeleteAsync(SelectedClipItems.Select(item => item.Clip).ToList());

    private void OnDeleteAllCut(object? sender, RoutedEventArgs args) =>
        _ = ConfirmDeleteAsync(allItems.Values.Where(item => item.Decision == "Cut")
            .Select(item => item.Clip).ToList());

    // If any clip in the batch is loaded for playback or trimming, stop that work
    // and release the player once before anything is deleted.
    internal async Task DeleteClipsAsync(IReadOnlyList<ClipRecord> clips)
    {
        var failures = new List<string>();
        try
        {
            // The player and timeline are released only when a clip in the batch is loaded or
            // being trimmed.
            if (clips.Any(clip => clip.Id == loadedClipId || clip.Id == activeTrimClip?.Id))
            {
                // Stop timeline work before any file is removed.
                await Timeline.CancelWorkAsync();
                ReleasePlayer();
            }
            var owner = window.AccountOwner();
            foreach (var clip in clips)
            {
                try
                {
                    if (owner is not null && window.Ratings.Get(owner, clip.Id).Stars is not null)
                        _ = window.Ratings.SetAsync(owner, clip.Id, null);
                    // Clips with no file, or whose file sits under the library folder, are deleted
                    // through DeleteOwnedClip. Any other clip is only removed from the catalogue,
                    // and its file is left in place.
                    if (clip.FilePath is null
                        || ClipEditing.IsOwnedFile(clip, App.Paths.Library))
                        ClipEditing.DeleteOwnedClip(window.Clips, clip, App.Paths.Library);
                    else ClipEditing.RemoveFromLibrary(window.Clips, clip);
                    // Each clip's cached timeline thumbnail is removed from the Cache folder under
                    // the app root.
                    TimelineFrames.DeleteThumbnail(
                        Path.Combine(App.Paths.Root, "Cache"), clip.Id);
                }
                catch (Exception exception) { failures.Add(exception.Message); }
            }
            Reload();
            // Repeated messages are merged and at most three are shown. A single successful delete
            // shows no success message.
            if (failures.Count > 0)
                ShowError(string.Join(" ", failures.Distinct().Take(3)));
            else if (clips.Count > 1)
                ShowSuccess($"Deleted {clips.Count} clips.");
        }
        catch (Exception exception) { ShowError(exception.Message); }
    }

    private void QueueThumbnails()
    {
        // Does nothing while a thumbnail run is active, the page is hidden, or media tools are
        // unavailable. Otherwise any earlier run's token is cancelled before a new one starts.
        if (thumbnailsRunning || !visible || !window.MediaTools.Available) return;
        thumbnailCancellation?.Cancel();
        thumbnailCancellation = new CancellationTokenSource();
        _ = LoadThumbnailsAsync(thumbnailCancellation.Token);
    }

    private void SaveName()
    {
        var clip = Selected;
        if (clip is null) return;
        // Normalization is idempotent, so the saved value and the box always agree:
        // re-entering the same name never churns the catalogue.
        var name = ClipTriggers.NormalizeName(NameBox.Text);
        if (name == ClipTriggers.NormalizeName(clip.Name))
        {
            NameBox.Text = clip.Name ?? "";
            return;
        }
        try
        {
            window.Clips.Rename(clip.Id, name);
            // The list item is updated from a copy of the record carrying the new name, and its
            // decision, stars and file state are kept.
            var updated = clip with { Name = name };
            var item = Item(clip.Id);
            item?.Update(updated, item.Decision, item.Stars, item.FileAvailable);
            NameBox.Text = name ?? "";
            // Name filter and sort must reflect the edit at once: typing "5s" into
            // the filter should include the clip just renamed to that.
            if (Sort == ClipSort.Name || SearchBox.Text.Length > 0) ApplyView();
            UpdateBulkBar();
        }
        catch (Exception exception)
        {
            ShowError($"Couldn't rename the clip: {exception.Message}");
            NameBox.Text = clip.Name ?? "";
        }
    }

    private void OnNameLostFocus(object sender, RoutedEventArgs args) => SaveName();

    private void OnNameKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
    {
        if (args.Key == VirtualKey.Enter)
        {
            SaveName();
            _ = ClipList.Focus(FocusState.Programmatic);
            args.Handled = true;
        }
        else if (args.Key == VirtualKey.Escape)
        {
            // The box is reset before focus moves to the list. The lost-focus save that follows
            // then sees no change and does nothing.
            NameBox.Text = Selected?.Name ?? "";
            _ = ClipList.Focus(FocusState.Programmatic);
            args.Handled = true;
        }
    }

    public bool HasUnsavedTrim =>
        trimLoaded && (CreatorDirty || Timeline.Session.IsDirty ||
            new TrimRange(StartBox.Value, EndBox.Value) != Timeline.Session.Baseline
            || SelectedAspect != savedAspect || viewer.ExportCrop != savedCrop);

    private OutputAspectRatio SelectedAspect =>
        (OutputAspectRatio)Math.Clamp(AspectBox.SelectedIndex, 0, 3);

    private void SetupTimeline()
    {
        Timeline.Ffmpeg = window.MediaTools.Ffmpeg;
        viewer.PositionChanged += Timeline.UpdatePosition;
        Timeline.SeekRequested += viewer.SeekTo;
        Timeline.GestureStarted += viewer.PauseForGesture;
        viewer.EnteringFullScreen += Timeline.CancelGesture;
        Timeline.RangeChanged += () =>
        {
            if (!trimLoaded) return;
            // The field writes are flagged so OnTrimFieldChanged ignores them and does not send
            // the range back to the timeline.
            syncingTrim = true;
            StartBox.Value = Timeline.Session.Range.Start;
            EndBox.Value = Timeline.Session.Range.End;
            syncingTrim = false;
            viewer.ReleaseSelection();
            CreatorTrimChanged();
            // Telemetry is sent only for a dirty range that does not come from a duration update
            // and arrives while no export is running.
            if (!updatingDuration && !Working && Timeline.Session.IsDirty)
                _ = editorTelemetry.TrimChangedAsync();
        };
    }

    private void LoadTimeline(ClipRecord clip, double duration)
    {
        // trimLoaded stays false during the load, so the RangeChanged handler ignores the ranges
        // the timeline reports while loading.
        trimLoaded = false;
        syncingTrim = true;
        Timeline.Ffmpeg = window.MediaTools.Ffmpeg;
        // The current field values are passed in as the starting range. The timeline may adjust
        // them, and the adjusted range is copied back below.
        Timeline.LoadSource(clip.FilePath!, duration, StartBox.Value, EndBox.Value);
        StartBox.Value = Timeline.Session.Range.Start;
        EndBox.Value = Timeline.Session.Range.End;
        var review = window.Clips.Review(clip.Id);
        savedAspect = review.AspectRatio;
        // No crop is kept when the saved aspect is Original.
        savedCrop = savedAspect == OutputAspectRatio.Original ? null : review.Crop;
        viewer.LoadFraming(savedAspect, savedCrop);
        AspectBox.SelectedIndex = (int)savedAspect;
        activeTrimClip = clip;
        trimLoaded = true;
        syncingTrim = false;
        UpdateTimelineAvailability();
    }

    private void UpdateTimelineAvailability()
    {
        if (Timeline is null) return;
        Timeline.IsEnabled = !Working;
        Timeline.EditingEnabled =
            File.Exists(Selected?.FilePath) && !Working;
        // A player whose NaturalDuration is not yet published must not size the ruler.
        Timeline.PlaybackReady = player?.PlaybackSession.NaturalDuration > TimeSpan.Zero;
        Timeline.RefreshAvailability();
        AspectBox.IsEnabled = !Working;
        viewer.SetFramingEnabled(!Working && !CreatorPreviewActive);
    }

    // The fields correct the timeline, which owns duration bounds and minimum length,
    // but only ever from the person's own edit: a programmatic refill is scoped out.
    private void OnTrimFieldChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (syncingTrim || !trimLoaded || Timeline is null) return;
        try
        {
            Timeline.SetRange(StartBox.Value, EndBox.Value);
            viewer.ReleaseSelection();
        }
        catch (ArgumentException exception) { Timeline.RejectInput(exception.Message); }
    }

    private void OnAspectChanged(object sender, SelectionChangedEventArgs args)
    {
        // viewer is assigned only after InitializeComponent, so the null check covers any
        // selection event raised before that.
        viewer?.SetAspectRatio(SelectedAspect);
        if (CreatorPreviewActive) ReleaseCreatorPreview();
        // The header names the selected aspect, so it follows the picker at once.
        RefreshCreatorWorkspace();
    }

    private void OnPlayPause(object sender, RoutedEventArgs args) => viewer.TogglePlayback();

    // The row stacks vertically when it is too narrow to hold the controls side by side.
    private void OnPlaybackControlsSizeChanged(object sender, SizeChangedEventArgs args)
    {
        if (sender is StackPanel panel)
            panel.Orientation = args.NewSize.Width < 560d
                ? Orientation.Vertical : Orientation.Horizontal;
    }

    public void DiscardTrim()
    {
        if (!trimLoaded) return;
        Timeline.CancelGesture();
        // Every edit reverts to the loaded range in one restore.
        Timeline.ResetTrim();
        var clean = Timeline.Session.Range;
        // Marking the restored range as saved clears the session's dirty state, so HasUnsavedTrim
        // can become false.
        Timeline.MarkSaved(clean, true);
        viewer.LoadFraming(savedAspect, savedCrop);
        AspectBox.SelectedIndex = (int)savedAspect;
        DiscardCreatorProject();
    }

    public void CancelTrimWork()
    {
        viewer.CancelFramingWork();
        Timeline.CancelWork();
    }

    public Task CancelTrimWorkAsync() =>
        Task.WhenAll(viewer.CancelFramingWorkAsync(), Timeline.CancelWorkAsync());

    private void OnTrimWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState != WindowActivationState.Deactivated) return;
        // A drag or resize in progress must not survive being moved to the background.
        Timeline.CancelGesture();
    }

    private bool GuardClipChange()
    {
        // Set while this method reselects the editing clip, so the SelectionChanged event that
        // raises is let through untouched.
        if (revertingClip) return true;
        if (!HasUnsavedTrim || activeTrimClip is null
            || Selected?.Id == activeTrimClip.Id) return false;

        var target = SelectedItem;
        revertingClip = true;
        try
        {
            // The selection is put back on the clip being trimmed before anything else happens.
            var editingItem = ClipList.Items.OfType<ClipListItem>()
                .FirstOrDefault(item => item.Id == activeTrimClip.Id);
            ClipList.SelectedItems.Clear();
            if (editingItem is not null) ClipList.SelectedItems.Add(editingItem);
        }
        finally { revertingClip = false; }

        // The callback reselects the clip that was chosen. That selection change runs this guard
        // again, and the guard lets it through only once HasUnsavedTrim is false.
        window.GuardTrimNavigation(() =>
        {
            ClipList.SelectedItems.Clear();
            if (target is not null) ClipList.SelectedItems.Add(target);
        });
        return true;
    }

    private static ClipReview BoundedReview(ClipReview review, double duration)
    {
        // Allows a 0.05 s overshoot. With a duration of 10.00, an end of 10.03 becomes 10.00,
        // while 10.06 goes to ValidateRange unchanged.
        if (review.End is { } end && end > duration && end <= duration + .05)
            review = review with { End = duration };
        MediaProcessor.ValidateRange(review.Start, review.End ?? duration, duration);
        return review;
    }

    private void MarkTrimSaved(ClipRecord clip, ClipReview review)
    {
        // Only applies when the saved clip is still the one selected with a trim loaded. A missing
        // end stands for the full session duration.
        if (!trimLoaded || Selected?.Id != clip.Id) return;
        var saved = new TrimRange(review.Start, review.End ?? Timeline.Session.Duration);
        Timeline.SetRange(saved.Start, saved.End);
        Timeline.MarkSaved(saved, true);
        savedAspect = review.AspectRatio;
        savedCrop = review.Crop;
    }
}
