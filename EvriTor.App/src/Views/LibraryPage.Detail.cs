/*
 * Runs the library page's clip detail pane. LoadDetail clears per-clip state and sets buttons and
 * panels from the selected clip's status and whether its file exists. It then fills in the review,
 * rating, caption and export fields and builds a MediaPlayer whose callbacks ignore events once a
 * newer player or selection replaces it. UpdateEditing enables or disables controls based on three
 * things: whether an edit is running (editCancellation is non-null), whether the clip file exists,
 * and whether media tools are installed. Save, tool install and export share that one
 * editCancellation slot: each sets it, calls UpdateEditing, awaits, then disposes and clears it in
 * finally. Ratings are shown from a local store and refreshed asynchronously for the current
 * account owner.
 */
using EvriTor.Contracts;

using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Controls;

using Microsoft.UI.Xaml.Input;

using Microsoft.UI.Xaml.Markup;

using Microsoft.UI.Xaml.Media;

using Microsoft.UI.Xaml.Media.Imaging;

using Windows.ApplicationModel.DataTransfer;

using Windows.Media.Core;

using Windows.Media.Playback;

using EvriTor.Core;

using EvriTor.Core.Clips;

using EvriTor.Core.Telemetry;

using EvriTor.Core.Media;

using EvriTor.Core.Speech;

using System;


using System.IO;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;



namespace EvriTor.App.Views;



public sealed partial class LibraryPage : ITrimDraftPage

{

    /// <summary>
    /// Caption edits are flushed and the old player released while the previous clip's state is
    /// still in place. loadingDetail stays true while controls are filled, so handlers such as
    /// OnDecisionChanged ignore programmatic changes; the finally clears it even if a step throws.
    /// </summary>
    private void LoadDetail()

    {

        FlushCaptionEdits();

        captionActivity = false;

        CaptionSavedStatus.Text = "";

        ReleasePlayer();

        var clip = Selected;

        loadingDetail = true;

        try

        {

        // playable needs both status "ready" and the file on disk. A ready clip whose file has
        // moved gets LocateButton and the missing-file text instead of the viewer.
        var playable = clip?.Status == "ready" && File.Exists(clip.FilePath);

        SaveCopyButton.IsEnabled = RevealButton.IsEnabled = playable;

        // Retry is offered only for failed clips whose trigger is neither "highlight" nor "split"
        // and whose source file still exists.
        RetryButton.Visibility = clip?.Status == "failed" && clip.Trigger is not "highlight" and not "split" && File.Exists(clip.SourcePath) ? Visibility.Visible : Visibility.Collapsed;

        LocateButton.Visibility = clip?.Status == "ready" && !playable ? Visibility.Visible : Visibility.Collapsed;

        ViewerCard.Visibility = playable ? Visibility.Visible : Visibility.Collapsed;

        RefreshEditorInspectorSections();

        ClipHeader.Visibility = clip == null ? Visibility.Collapsed : Visibility.Visible;

        NameBox.Text = clip?.Name ?? "";

        NameBox.PlaceholderText = clip?.DefaultTitle ?? "";

        // With no selection, the hint appears only when the library has items, because search or
        // filter can hide every clip. A ready clip with a missing file gets the locate
        // instruction; every other clip shows its own Detail.
        ClipDetails.Text = clip == null

            ? allItems.Count > 0 ? "No clip selected. Clear the search or filter to see more clips." : ""

            : playable ? clip.Detail : clip.Status == "ready" ? "The saved file has moved or is missing. Use Locate file… to find it, or delete this clip." : clip.Detail;

        // The label becomes "Remove from Library" only for a clip that has a file path
        // ClipEditing.IsOwnedFile does not treat as owned by the library folder; otherwise it
        // reads "Delete app clip".
        DeleteButton.Content = clip != null && !ClipEditing.IsOwnedFile(clip, App.Paths.Library) && clip.FilePath != null ? "Remove from Library" : "Delete app clip";

        EditPanel.Visibility = clip?.Status == "ready" ? Visibility.Visible : Visibility.Collapsed;

        ReviewRow.Visibility = clip?.Status == "ready" ? Visibility.Visible : Visibility.Collapsed;

        // Export state is cleared up front so a clip that is not ready never shows the previous
        // selection's export.
        exportedPath = null;

        ExportStatus.Text = "";



        if (clip?.Status == "ready")

        {

            var savedReview = window.Clips.Review(clip.Id);

            ShowRating(clip.Id);

            // The stored rating is shown at once, and the background refresh may then replace it.
            _ = RefreshRatingAsync(clip.Id);

            // Decisions map to indices "Keep" 1 and "Cut" 2, with anything else 0, the inverse of
            // SelectedDecision.
            DecisionBox.SelectedIndex = savedReview.Decision == "Keep" ? 1 : savedReview.Decision == "Cut" ? 2 : 0;

            StartBox.Value = savedReview.Start;

            // A saved review without End uses the clip's full duration, so a 30-second clip with
            // Start 0 and no End loads as 0 to 30.
            EndBox.Value = savedReview.End ?? clip.Duration;

            if (playable) { LoadTimeline(clip, clip.Duration); LoadCreatorProject(clip); }

            LoadCaptions(clip.Id, savedReview.Transcript);

            var latest = window.Clips.LatestExport(clip.Id);

            // exportedPath is set only if the latest export is ready and its output file still
            // exists; UpdateEditing uses it to show ShowExportButton.
            exportedPath = latest?.Status == "ready" && File.Exists(latest.OutputPath) ? latest.OutputPath : null;

            ExportStatus.Text = latest == null ? "" : latest.Status == "ready" ? "MP4 exported. Your source is preserved." : latest.Error ?? latest.Status;

        }

        else LoadCaptions(null, null);

        loadedClipId = clip?.Id;

        UpdateEditing();

        }

        finally { loadingDetail = false; }

        // The layout refresh runs after loadingDetail is cleared, for every selection including
        // none.
        UpdateEditorFocusLayout(Workspace.ActualWidth, Workspace.ActualHeight);

        // Clips that cannot play stop here, leaving player null, which makes VerifyPlaybackAsync
        // throw for them.
        if (clip == null || clip.Status != "ready" || !File.Exists(clip.FilePath)) return;

        editorTelemetry.OpenedAsync(clip.Id);

        media = MediaSource.CreateFromUri(new Uri(clip.FilePath));

        player = new MediaPlayer { Source = media, AutoPlay = false };

        // currentPlayer pins this player so the callbacks can tell when LoadDetail has since
        // replaced it; the Selected id check also drops events that arrive after the selection
        // changed.
        var currentPlayer = player;

        // Player events are queued onto the page's dispatcher before touching any controls.
        player.MediaOpened += (_, _) => DispatcherQueue.TryEnqueue(() =>

        {

            if (player != currentPlayer || Selected?.Id != clip.Id) return;

            // updatingDuration is true only while the timeline duration is being set.
            updatingDuration = true;

            // The timeline uses the shorter of the recorded and decoded durations: 30 s recorded
            // and 29.4 s decoded gives 29.4.
            Timeline.UpdateDuration(Math.Min(clip.Duration, currentPlayer.PlaybackSession.NaturalDuration.TotalSeconds));

            updatingDuration = false;

            UpdateTimelineAvailability();

            if (window.MediaTools.Available) viewer.ReadSourceDimensions(window.MediaTools, clip.FilePath);
            RefreshEditorMediaMetadata();

        });

        // The account owner is read when the clip opens, so a later failure report uses that
        // owner.
        var playbackOwner = window.AccountOwner();

        player.MediaFailed += (_, _) => DispatcherQueue.TryEnqueue(() =>

        {

            if (player != currentPlayer || Selected?.Id != clip.Id) return;

            window.ReportIssue("playback", "media_open_failed", playbackOwner);

            ShowError("Windows couldn't play this clip. Its file is still available through Show file.");

        });

        Preview.SetMediaPlayer(player);

    }

    /// <summary>
    /// The transport buttons delegate to the viewer; skipping moves 5 seconds back or forward.
    /// </summary>
    private void OnSkipBack(object sender, RoutedEventArgs args) => viewer.Seek(-5);

    private void OnSkipForward(object sender, RoutedEventArgs args) => viewer.Seek(5);

    private void OnPreviousFrame(object sender, RoutedEventArgs args) => viewer.StepFrame(false);

    private void OnNextFrame(object sender, RoutedEventArgs args) => viewer.StepFrame(true);

    private void OnPlaySelection(object sender, RoutedEventArgs args) => viewer.PlaySelection();

    private void OnLoopChanged(object sender, RoutedEventArgs args) => viewer.LoopSelection = LoopToggle.IsChecked == true;

    private void OnSetStart(object sender, RoutedEventArgs args) => MarkBoundary(true);

    private void OnSetEnd(object sender, RoutedEventArgs args) => MarkBoundary(false);



    /// <summary>
    /// The call is ignored while an edit runs or before trim is loaded. VideoReview.Mark computes
    /// the new start and end from the current boxes, playhead and duration, and start picks which
    /// edge moves. Any exception shows in the info bar.
    /// </summary>
    private void MarkBoundary(bool start)

    {

        try

        {

            if (Working || !trimLoaded) return;

            (StartBox.Value, var end) = VideoReview.Mark(StartBox.Value, EndBox.Value, viewer.Position, viewer.Duration, start);

            EndBox.Value = end;

        }

        catch (Exception error) { ShowError(error.Message); }

    }



    /// <summary>
    /// ShowError and ShowSuccess share the one Message bar, so each call replaces the message
    /// before it.
    /// </summary>
    private void ShowError(string message)

    {

        Message.Message = message;

        Message.Severity = InfoBarSeverity.Error;

        Message.IsOpen = true;

    }



    private void ShowSuccess(string message)

    {

        Message.Message = message;

        Message.Severity = InfoBarSeverity.Success;

        Message.IsOpen = true;

    }



    /// <summary>
    /// The button is disabled during the retry, and the list reloads only on success. finally
    /// re-enables the button either way.
    /// </summary>
    private async void OnRetry(object sender, RoutedEventArgs args)

    {

        var clip = Selected;

        if (clip == null) return;

        RetryButton.IsEnabled = false;

        try { await window.Capture.RetryAsync(clip); Reload(true); }

        catch (Exception error) { ShowError(error.Message); }

        finally { RetryButton.IsEnabled = true; }

    }



    /// <summary>
    /// Mutes and starts the player, then polls every 200 ms up to 50 times (about 10 s) for the
    /// position to pass 0.5 s, pausing once it does. It throws IOException when no player is loaded
    /// or playback never advances.
    /// </summary>
    internal async Task VerifyPlaybackAsync()

    {

        var current = player ?? throw new IOException("The saved clip was not loaded in the library player.");

        current.IsMuted = true;

        current.Play();

        for (var attempt = 0; attempt < 50; attempt++)

        {

            if (current.PlaybackSession.Position.TotalSeconds > 0.5) { current.Pause(); return; }

            await Task.Delay(200);

        }

        throw new IOException("The library player did not advance through the saved clip.");

    }



    /// <summary>
    /// busy means an edit owns editCancellation. While busy, most inputs are disabled. Export and
    /// save-range also need tools and the source file, and transcription additionally needs speech
    /// tools. PlaySelection depends only on the file, so it stays usable during an edit.
    /// </summary>
    private void UpdateEditing()

    {

        var busy = editCancellation != null;

        var sourceAvailable = File.Exists(Selected?.FilePath);

        var toolsAvailable = window.MediaTools.Available;

        CaptionFeedback.Visibility = captionActivity ? Visibility.Visible : Visibility.Collapsed;

        ClipList.IsEnabled = ReviewButton.IsEnabled = DeleteButton.IsEnabled = LocateButton.IsEnabled = !busy;

        SearchBox.IsEnabled = FilterBox.IsEnabled = SortBox.IsEnabled = MoreButton.IsEnabled = !busy;

        BulkKeepButton.IsEnabled = BulkCutButton.IsEnabled = BulkDeleteButton.IsEnabled = !busy;

        BulkExportButton.IsEnabled = !busy && toolsAvailable;

        NameBox.IsEnabled = DecisionBox.IsEnabled = !busy;

        StartBox.IsEnabled = EndBox.IsEnabled = SetStartButton.IsEnabled = SetEndButton.IsEnabled = !busy && sourceAvailable;

        PlaySelectionButton.IsEnabled = sourceAvailable;

        SaveRangeButton.IsEnabled = ExportButton.IsEnabled = ExportAsButton.IsEnabled = !busy && toolsAvailable && sourceAvailable;

        InstallToolsButton.IsEnabled = !busy;

        InstallToolsButton.Visibility = ToolsNotice.Visibility = toolsAvailable ? Visibility.Collapsed : Visibility.Visible;

        EditProgress.Visibility = CancelEditButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;

        // When idle, the progress bar is reset to indeterminate at 0 so the next job starts fresh.
        if (!busy) { EditProgress.IsIndeterminate = true; EditProgress.Value = 0; }

        ShowExportButton.Visibility = exportedPath == null ? Visibility.Collapsed : Visibility.Visible;

        SpeechSetupButton.Visibility = window.SpeechTools.Available ? Visibility.Collapsed : Visibility.Visible;

        SpeechSetupButton.IsEnabled = !busy;

        TranscribeButton.IsEnabled = !busy && window.SpeechTools.Available && toolsAvailable && sourceAvailable;

        // The burn-in choice is available only while captions are included.
        BurnCaptionsBox.IsEnabled = IncludeCaptionsBox.IsChecked == true;

        UpdateTimelineAvailability();

        RefreshCreatorWorkspace();

    }



    /// <summary>
    /// Without an account owner, nothing is drawn and the previous rating display stays.
    /// </summary>
    private void ShowRating(string clipId)

    {

        var owner = window.AccountOwner();

        if (owner == null)

            return;

        ShowRating(window.Ratings.Get(owner, clipId));

    }



    private void ShowRating(RatingState state)

    {

        // ratingReady is false while the value is set programmatically so OnRatingChanged does not
        // save it back; -1 shows as unrated.
        ratingReady = false;

        StarsRating.Value = state.Stars ?? -1;

        ratingReady = true;

        ClearRatingButton.Visibility = state.Stars == null ? Visibility.Collapsed : Visibility.Visible;

        RatingStatus.Text = state.Status switch

        {

            "pending" => "Saved on this PC · will sync to your account when online.",

            "conflict" => $"This clip was rated {Stars(state.ConflictStars)} on another device. Your choice here is {Stars(state.Stars)}.",

            "local" => state.Stars == null ? "Unrated." : "Saved on this PC.",

            _ => state.Stars == null ? "Unrated. Ratings save to your account; they aren't used to train AI." : "Saved to your account."

        };

        RatingConflict.Visibility = state.Status == "conflict" ? Visibility.Visible : Visibility.Collapsed;

        // These labels contrast the account-side ConflictStars with the local Stars.
        UseAccountRatingButton.Content = $"Use {Stars(state.ConflictStars)}";

        KeepLocalRatingButton.Content = $"Keep {Stars(state.Stars)}";

        SelectedItem?.SetStars(state.Stars);

    }



    /// <summary>
    /// By the time the refresh returns, the selection may have changed: the whole panel updates
    /// only if this clip is still selected, otherwise just its list item's stars.
    /// </summary>
    private async Task RefreshRatingAsync(string clipId)

    {

        var owner = window.AccountOwner();

        if (owner == null)

            return;

        var state = await window.Ratings.RefreshAsync(owner, clipId);

        if (Selected?.Id == clipId) ShowRating(state);

        else Item(clipId)?.SetStars(state.Stars);

    }



    private async void OnRatingChanged(DependencyObject sender, DependencyProperty property)

    {

        // Values below 1 save as cleared (null), so the -1 used for unrated never becomes a
        // rating.
        if (ratingReady) await SaveRatingAsync(StarsRating.Value < 1 ? null : (int)StarsRating.Value);

    }



    private async void OnClearRating(object sender, RoutedEventArgs args) => await SaveRatingAsync(null);

    /// <summary>
    /// Adopting the account value goes through the ratings store, and the returned state is
    /// displayed.
    /// </summary>
    private void OnUseAccountRating(object sender, RoutedEventArgs args)

    {

        var clip = Selected;

        var owner = window.AccountOwner();

        if (clip != null && owner != null)

            ShowRating(window.Ratings.UseAccountValue(owner, clip.Id));

    }

    private async void OnKeepLocalRating(object sender, RoutedEventArgs args)

        => await SaveRatingAsync(StarsRating.Value < 1 ? null : (int)StarsRating.Value);



    private string SelectedDecision => DecisionBox.SelectedIndex switch { 1 => "Keep", 2 => "Cut", _ => "Unreviewed" };



    private void OnDecisionChanged(object sender, SelectionChangedEventArgs args)

    {

        // Skips during detail loading, before the list exists, while the page is not visible, or
        // when the selected clip is not ready.
        if (loadingDetail || ClipList == null || !visible || Selected is not { Status: "ready" } clip) return;

        try { SetDecision([Item(clip.Id)!], SelectedDecision); }

        catch (Exception error) { ShowError("Couldn't save Keep/Cut: " + error.Message); }

    }



    /// <summary>
    /// Starts from the saved review and overlays the decision, range and transcript from the UI.
    /// Aspect and crop come from the viewer only once trim is loaded, otherwise the saved values
    /// are kept. A clip must be selected.
    /// </summary>
    private ClipReview CurrentReview()

    {

        var saved = window.Clips.Review(Selected!.Id);

        return saved with { Decision = SelectedDecision, Start = StartBox.Value, End = EndBox.Value, Transcript = CaptionTranscript(),

            AspectRatio = trimLoaded ? SelectedAspect : saved.AspectRatio, Crop = trimLoaded ? viewer.ExportCrop : saved.Crop };

    }



    /// <summary>
    /// Without media tools, the viewer's duration is used. With tools, the file is probed and
    /// combined with the recorded duration through VideoReview.Duration, then capped to the
    /// timeline session's duration when playback is ready and trim is loaded.
    /// </summary>
    private async Task<double> ReviewDurationAsync(ClipRecord clip, CancellationToken token)

    {

        if (!window.MediaTools.Available)

            return viewer.Duration;

        var tools = window.MediaTools;

        var info = await new MediaProcessor(tools.Ffmpeg, tools.Ffprobe).ProbeAsync(clip.FilePath, token);

        var duration = VideoReview.Duration(clip.Duration, info.Duration);

        return Timeline.PlaybackReady && trimLoaded ? Math.Min(duration, Timeline.Session.Duration) : duration;

    }



    /// <summary>
    /// Returns if any edit already holds editCancellation. The review is captured from the UI
    /// first, bounded to the probed duration, then written with the creator project before the list
    /// item's decision is updated.
    /// </summary>
    private async void OnSaveReview(object sender, RoutedEventArgs args)

    {

        var clip = Selected;

        if (clip == null || editCancellation != null) return;

        FlushCaptionEdits();

        var review = CurrentReview();

        captionActivity = false;

        editCancellation = new CancellationTokenSource();

        UpdateEditing();

        try

        {

            var duration = await ReviewDurationAsync(clip, editCancellation.Token);

            review = BoundedReview(review, duration);

            WriteReviewAndCreatorProject(clip, review, duration, ProjectForWrite(review, duration));

            MarkTrimSaved(clip, review);

            Item(clip.Id)?.SetDecision(review.Decision);

            ExportStatus.Text = "Changes saved on this PC.";

            Message.IsOpen = false;

        }

        catch (OperationCanceledException) { ExportStatus.Text = "Save cancelled."; }

        catch (Exception error) { ShowError(error.Message); }

        finally { editCancellation.Dispose(); editCancellation = null; UpdateEditing(); }

    }



    /// <summary>
    /// Progress values are fractions shown as percentages, so 0.42 displays as 42%. Thumbnails are
    /// queued only after a successful install.
    /// </summary>
    private async void OnInstallTools(object sender, RoutedEventArgs args)

    {

        captionActivity = false;

        editCancellation = new CancellationTokenSource();

        UpdateEditing();

        try

        {

            var progress = new Progress<double>(value => ExportStatus.Text = $"Downloading editing tools · {value:P0}");

            await window.MediaTools.InstallAsync(progress, editCancellation.Token);

            ExportStatus.Text = "Editing tools ready. You can export offline.";

            QueueThumbnails();

        }

        catch (OperationCanceledException) { ExportStatus.Text = "Download cancelled. You can retry."; }

        catch (Exception error) { ShowError(error.Message); }

        finally { editCancellation.Dispose(); editCancellation = null; UpdateEditing(); }

    }



    /// <summary>
    /// Exports to the default destination by passing null.
    /// </summary>
    private void OnExport(object sender, RoutedEventArgs args) => ExportCurrentAsync(null);



    /// <summary>
    /// Burning needs both boxes checked and at least one caption.
    /// </summary>
    private bool BurnSelected => IncludeCaptionsBox.IsChecked == true && BurnCaptionsBox.IsChecked == true && captions.Count > 0;



    /// <summary>
    /// The account owner and telemetry attempt are taken before any await, so cancellation or
    /// failure is recorded against this attempt.
    /// </summary>
    private async Task ExportCurrentAsync(string? destination = null)

    {

        var clip = Selected;

        if (clip == null || editCancellation != null) return;

        FlushCaptionEdits();

        captionActivity = false;

        var exportOwner = window.AccountOwner();

        editCancellation = new CancellationTokenSource();

        UpdateEditing();

        ExportStatus.Text = "Exporting MP4…";

        var exportAttempt = editorTelemetry.BeginExport(clip.Id);

        try

        {
            var review = CurrentReview();
            var duration = await ReviewDurationAsync(clip, editCancellation.Token);
            review = BoundedReview(review, duration);
            var project = ProjectForWrite(review, duration);
            var token = editCancellation.Token;
            // Captions are sent only when included; otherwise null.
            var exportCaptions = IncludeCaptionsBox.IsChecked == true ? CaptionSegments() : null;
            var progress = ExportProgress("Exporting MP4");
            // A review without End exports to the clip's full duration. Project parts use
            // null-conditional access, so a missing project sends nulls.
            var job = await exportAttempt.TrackAsync(() => window.Editing.ExportAsync(clip, review.Start, review.End ?? clip.Duration,
                token, exportCaptions, review.AspectRatio, review.Crop, destination, BurnSelected, progress,
                ProjectSegmentsForExport(project, clip, review), project?.Facecam,
                project?.Reframe, project?.Texts, project?.Zooms, project?.Sound, project?.Color));

            // The review and project are written only after the export succeeds, so a cancelled or
            // failed export does not write them here.
            WriteReviewAndCreatorProject(clip, review, duration, project);

            MarkTrimSaved(clip, review);

            exportedPath = job.OutputPath;

            ExportStatus.Text = $"MP4 exported as {Path.GetFileName(job.OutputPath)}. Your source is preserved.";

            Message.IsOpen = false;

        }

        catch (OperationCanceledException)
        {
            exportAttempt.CancelledAsync();
            ExportStatus.Text = "Export cancelled. You can retry.";
        }

        catch (Exception error)

        {
            exportAttempt.FailedAsync();
            // ArgumentException failures are not reported as issues, but every failure shows its
            // message.
            if (error is not ArgumentException) window.ReportIssue("export", "export_failed", exportOwner);
            ExportStatus.Text = "Export failed. Correct the issue and retry.";
            ShowError(error.Message);
        }

        finally { editCancellation.Dispose(); editCancellation = null; UpdateEditing(); }

    }

}
