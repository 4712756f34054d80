/*
 * Drives a page for picking an imported video, running a hosted AI analysis job on it, reviewing
 * the suggested clips, and trimming, framing and exporting one of them. When a recording is
 * selected, OnRecordingChanged turns its stored JSON results into the suggestion list and starts a
 * preview player. The player's MediaOpened callback then calls LoadTimeline, which binds the
 * timeline session to the chosen suggestion's range. The fields trimLoaded, activeTrimRecording,
 * activeTrimSuggestion and the saved framing record what the timeline was loaded for and what was
 * last saved, and the guard methods use them to undo selection changes while edits are unsaved.
 * Busy state comes from cancellation, confirming and the window's job runner, and feeds
 * UpdateControls and UpdateTimelineAvailability. previewGeneration lets asynchronous player
 * callbacks tell when they are stale.
 */
using System.Text.Json;
using EvriTor.Core.Highlights;
using EvriTor.Core.Media;
using EvriTor.Core.Telemetry;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Playback;
using Windows.Storage;
using WinRT.Interop;

namespace EvriTor.App.Views;

public sealed partial class RecordingsPage : Page, ITrimDraftPage
{
    /// <summary>
    /// True while code writes StartBox and EndBox itself, so OnTrimFieldChanged ignores those value
    /// changes instead of feeding them back into Timeline.SetRange.
    /// </summary>
    private bool syncingTrim;
    /// <summary>
    /// Set only at the end of a full LoadTimeline and cleared by ReleasePreview; HasUnsavedTrim,
    /// DiscardTrim and the RangeChanged handler do nothing while it is false.
    /// </summary>
    private bool trimLoaded;
    /// <summary>
    /// Set while a guard puts the previous selection back, so the nested SelectionChanged makes its
    /// guard return true and the handler exits early.
    /// </summary>
    private bool revertingTrimSelection;
    /// <summary>
    /// The recording and the list item the timeline was last loaded for. activeTrimSuggestion is
    /// typed object, so == on it compares references: a freshly deserialized list with equal clips
    /// counts as a different suggestion.
    /// </summary>
    private Recording? activeTrimRecording;
    private object? activeTrimSuggestion;
    /// <summary>
    /// Framing as of the last save for the active recording. LoadTimeline resets it to Original and
    /// no crop when the recording changes, and HasUnsavedTrim compares the current framing against
    /// it.
    /// </summary>
    private OutputAspectRatio savedAspect;
    private VideoCropPosition? savedCrop;
    /// <summary>
    /// Keeps the RangeChanged handler from logging trim telemetry while LoadTimeline only refreshes
    /// the duration.
    /// </summary>
    private bool updatingDuration;
    /// <summary>
    /// Starts true and is set again by ReleasePreview, so the next LoadTimeline reapplies the saved
    /// framing to the new viewer even when the recording is unchanged.
    /// </summary>
    private bool framingNeedsRestore = true;
    /// <summary>
    /// List-bound wrapper that exposes a clip's Range and Reason. A new instance is created on
    /// every deserialization, which is why suggestion identity resets when results are reloaded.
    /// </summary>
    private sealed record SuggestionItem(SuggestedClip Clip)
        {
        public string Range => Clip.Range;
        public string Reason => Clip.Reason;
    }

    /// <summary>
    /// Covers both the range and the framing. It blocks Reload, recording switches and imports, but
    /// it does not block suggestion switches.
    /// </summary>
    public bool HasUnsavedTrim => trimLoaded && (HasUnsavedRange ||
        SelectedAspect != savedAspect || viewer.ExportCrop != savedCrop);

    /// <summary>
    /// Counts only once a suggestion has been loaded. It is also true when the boxes hold values
    /// the timeline rejected, because those values differ from the baseline even though the session
    /// itself is not dirty.
    /// </summary>
    private bool HasUnsavedRange => trimLoaded && activeTrimSuggestion is not null &&
        (Timeline.Session.IsDirty || new TrimRange(StartBox.Value, EndBox.Value) != Timeline.Session.Baseline);

    /// <summary>
    /// Called once from the constructor. It links viewer position, seeking, gesture pausing and
    /// full-screen entry to the timeline in both directions.
    /// </summary>
    private void SetupTimeline()
    {
        Timeline.Ffmpeg = window.MediaTools.Ffmpeg;
        viewer.PositionChanged += Timeline.UpdatePosition;
        Timeline.SeekRequested += viewer.SeekTo;
        Timeline.GestureStarted += viewer.PauseForGesture;
        viewer.EnteringFullScreen += Timeline.CancelGesture;
        // Mirrors the timeline range into the boxes under syncingTrim, so the range is not pushed
        // straight back. Telemetry is logged only for dirty ranges produced by user edits, not by
        // duration refreshes or by range changes made while work runs.
        Timeline.RangeChanged += () =>
        {
            if (!trimLoaded || SelectedSuggestion is null) return;
            syncingTrim = true;
            StartBox.Value = Timeline.Session.Range.Start;
            EndBox.Value = Timeline.Session.Range.End;
            syncingTrim = false;
            viewer.ReleaseSelection();
            if (!updatingDuration && !Working && Timeline.Session.IsDirty)
                editorTelemetry.TrimChangedAsync();
        };
    }

    /// <summary>
    /// Runs from the suggestion-change handler and again from MediaOpened. The second call normally
    /// takes the fast path below, because the recording and the list item are unchanged.
    /// </summary>
    private void LoadTimeline()
    {
        var recording = Selected;
        if (recording is null) return;
        // Uses the shorter of the stored and the played duration once the player is open. For
        // example, stored 600.0 and natural 599.8 give 599.8; before the player opens, the stored
        // 600.0 is used.
        var available = PreviewReady && player is not null
            ? Math.Min(recording.Duration, player.PlaybackSession.NaturalDuration.TotalSeconds)
            : recording.Duration;
        var suggestion = SelectedSuggestion;
        // Same recording and same list item: only the duration is refreshed, so any trim edits in
        // progress are kept.
        if (trimLoaded && activeTrimRecording?.Id == recording.Id &&
            activeTrimSuggestion == Suggestions.SelectedItem)
        {
            updatingDuration = true;
            Timeline.UpdateDuration(available);
            updatingDuration = false;
            UpdateTimelineAvailability();
            return;
        }
        // Cleared before LoadSource so the RangeChanged events it raises are ignored by the
        // handler.
        trimLoaded = false;
        if (activeTrimRecording?.Id != recording.Id)
        {
            savedAspect = OutputAspectRatio.Original;
            savedCrop = null;
        }
        if (framingNeedsRestore || activeTrimRecording?.Id != recording.Id)
        {
            viewer.LoadFraming(savedAspect, savedCrop);
            AspectBox.SelectedIndex = (int)savedAspect;
            framingNeedsRestore = false;
        }
        Timeline.Ffmpeg = window.MediaTools.Ffmpeg;
        // With no suggestion the range defaults to 0 through min(available, 120): available 45
        // gives 0–45, and available 600 gives 0–120. The trailing 120 matches the length cap that
        // OnSave enforces.
        Timeline.LoadSource(recording.Path, available, suggestion?.Start ?? 0,
            suggestion?.End ?? Math.Min(available, 120), 120);
        // The boxes are read back from the session rather than from the suggestion, so they show
        // whatever range LoadSource actually accepted.
        syncingTrim = true;
        if (suggestion is not null)
        {
            StartBox.Value = Timeline.Session.Range.Start;
            EndBox.Value = Timeline.Session.Range.End;
        }
        syncingTrim = false;
        activeTrimRecording = recording;
        activeTrimSuggestion = Suggestions.SelectedItem;
        trimLoaded = true;
        UpdateTimelineAvailability();
    }

    /// <summary>
    /// "Busy" covers local work, an open account dialog, or any running job, even one for another
    /// recording. Range editing also needs a selected suggestion.
    /// </summary>
    private void UpdateTimelineAvailability()
    {
        if (Timeline is null) return;
        var busy = cancellation is not null || confirming || window.RecordingJobs.IsRunning;
        Timeline.IsEnabled = !busy;
        Timeline.EditingEnabled = !busy && SelectedSuggestion is not null;
        Timeline.PlaybackReady = PreviewReady;
        Timeline.RefreshAvailability();
        AspectBox.IsEnabled = !busy;
        viewer.SetFramingEnabled(!busy);
    }

    /// <summary>
    /// Pushes typed values into the timeline. When SetRange throws ArgumentException, the message
    /// goes to RejectInput and the boxes keep the rejected values, which HasUnsavedRange then
    /// counts as unsaved.
    /// </summary>
    private void OnTrimFieldChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        if (syncingTrim || !trimLoaded || SelectedSuggestion is null || Timeline is null) return;
        try { Timeline.SetRange(StartBox.Value, EndBox.Value); viewer.ReleaseSelection(); }
        catch (ArgumentException exception) { Timeline.RejectInput(exception.Message); }
    }

    /// <summary>
    /// Clamps the index to 0..3, so no selection (-1) maps to enum value 0. Index and enum value
    /// share numbering because LoadTimeline sets the index from (int)savedAspect.
    /// </summary>
    private OutputAspectRatio SelectedAspect => (OutputAspectRatio)Math.Clamp(AspectBox.SelectedIndex, 0, 3);

    private void OnAspectChanged(object sender, SelectionChangedEventArgs args) =>
        viewer?.SetAspectRatio(SelectedAspect);

    private void OnPlayPause(object sender, RoutedEventArgs args) => viewer.TogglePlayback();

    /// <summary>
    /// Stacks the playback buttons vertically when the panel is narrower than 480 pixels.
    /// </summary>
    private void OnPlaybackControlsSizeChanged(object sender, SizeChangedEventArgs args) =>
        PlaybackControls.Orientation = args.NewSize.Width < 480
            ? Orientation.Vertical : Orientation.Horizontal;

    /// <summary>
    /// Resets the range and marks that range as saved without moving the reset target, then puts
    /// back the last saved framing.
    /// </summary>
    public void DiscardTrim()
    {
        if (!trimLoaded) return;
        Timeline.CancelGesture();
        Timeline.ResetTrim();
        Timeline.MarkSaved(Timeline.Session.Range, updateResetTarget: false);
        viewer.LoadFraming(savedAspect, savedCrop);
        AspectBox.SelectedIndex = (int)savedAspect;
    }

    public void CancelTrimWork()
    {
        viewer.CancelFramingWork();
        Timeline.CancelWork();
    }

    /// <summary>
    /// Awaits cancellation of both the viewer's framing work and the timeline's work together.
    /// </summary>
    public Task CancelTrimWorkAsync() => Task.WhenAll(viewer.CancelFramingWorkAsync(), Timeline.CancelWorkAsync());

    /// <summary>
    /// Ends any timeline gesture still in progress when the window loses activation.
    /// </summary>
    private void OnTrimWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState is WindowActivationState.Deactivated)
            Timeline.CancelGesture();
    }

    /// <summary>
    /// Returning true tells OnRecordingChanged to stop. The picker is set back to the active
    /// recording with revertingTrimSelection set, then the window gets a callback that reapplies
    /// the intended selection; that reapplication goes through this guard again.
    /// </summary>
    private bool GuardRecordingChange()
    {
        if (revertingTrimSelection) return true;
        // Also returns false when the selection already matches the active recording, as it does
        // during the revert itself.
        if (!HasUnsavedTrim || activeTrimRecording is null || Selected?.Id == activeTrimRecording.Id) return false;
        var target = RecordingPicker.SelectedItem;
        revertingTrimSelection = true;
        RecordingPicker.SelectedItem = RecordingPicker.Items.OfType<Recording>().FirstOrDefault(item => item.Id == activeTrimRecording.Id);
        revertingTrimSelection = false;
        window.GuardTrimNavigation(() => RecordingPicker.SelectedItem = target);
        return true;
    }

    /// <summary>
    /// Same pattern for the suggestion list. Only range edits block here; framing edits do not,
    /// because framing is not tied to a suggestion.
    /// </summary>
    private bool GuardSuggestionChange()
    {
        if (revertingTrimSelection) return true;
        if (!HasUnsavedRange || activeTrimSuggestion == Suggestions.SelectedItem || activeTrimSuggestion is null) return false;
        var target = Suggestions.SelectedItem;
        revertingTrimSelection = true;
        Suggestions.SelectedItem = activeTrimSuggestion;
        revertingTrimSelection = false;
        window.GuardTrimNavigation(() => Suggestions.SelectedItem = target);
        return true;
    }
    private readonly MainWindow window;
    private readonly VideoViewer viewer;
    /// <summary>
    /// Non-null exactly while WorkAsync runs. Working and the busy checks read it.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private MediaPlayer? player;
    private Windows.Media.Core.MediaSource? source;
    private bool visible;
    private bool updatingJob;
    private bool configuring;
    /// <summary>
    /// True while a disclosure, retry or limit dialog is open or about to open. It counts as busy
    /// and stops RefreshJob from opening another limit dialog.
    /// </summary>
    private bool confirming;
    /// <summary>
    /// The results JSON currently loaded into Suggestions. RefreshJob compares it against the
    /// stored recording to detect new results.
    /// </summary>
    private string? shownResults;
    private ContentDialog? accountDialog;
    /// <summary>
    /// Analysis id whose limit dialog has already been shown, so each attempt shows the dialog
    /// once.
    /// </summary>
    private string? shownLimitAttempt;
    /// <summary>
    /// Incremented by ReleasePreview. Player and poster callbacks capture it and do nothing if it
    /// has moved on.
    /// </summary>
    private int previewGeneration;
    private readonly EditorTelemetrySession editorTelemetry;
    internal bool Working => cancellation is not null;
    internal bool PreviewReady { get; private set; }

    private SuggestedClip? SelectedSuggestion => (Suggestions.SelectedItem as SuggestionItem)?.Clip;

    private Recording? Selected => RecordingPicker.SelectedItem as Recording;

    /// <summary>
    /// The viewer gets a lambda that reads the current box values and recording duration on demand,
    /// rather than a snapshot.
    /// </summary>
    public RecordingsPage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();
        viewer = new(window, Preview, ViewerCard, DetailViewport, CropOverlay, CropControls, CenterCropButton, CropHint,
            FullScreenButton, PlaybackTime, () => (StartBox.Value, EndBox.Value, Selected?.Duration ?? 0), ShowPlaybackError);
        editorTelemetry = new EditorTelemetrySession(window.Telemetry, EditorSurface.Recording);
        SetupTimeline();
    }

    /// <summary>
    /// Reload prefers the recording of the current job. After the allowance refresh completes,
    /// controls are updated only if the page is still loaded.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs args)
    {
        visible = true;
        viewer.Start();
        window.Activated += OnTrimWindowActivated;
        window.RecordingJobs.Changed += OnJobChanged;
        Reload(window.RecordingJobs.Current?.RecordingId);
        RefreshJob();
        await window.Analysis.RefreshAllowanceAsync();
        if (visible) UpdateControls();
    }

    /// <summary>
    /// Undoes the subscriptions made in OnLoaded, cancels local work and tears down the preview
    /// player.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        visible = false;
        window.Activated -= OnTrimWindowActivated;
        accountDialog?.Hide();
        window.RecordingJobs.Changed -= OnJobChanged;
        cancellation?.Cancel();
        viewer.Stop();
        ReleasePreview();
    }

    /// <summary>
    /// Does nothing while a trim is unsaved, so resetting the picker cannot discard edits. The
    /// selection falls back from the given id to the current selection to the first recording; an
    /// empty list leaves nothing selected.
    /// </summary>
    private void Reload(string? id = null)
    {
        if (HasUnsavedTrim) return;
        id ??= Selected?.Id;
        var recordings = window.Clips.Recordings();
        RecordingPicker.ItemsSource = recordings;
        RecordingPicker.SelectedItem = recordings.FirstOrDefault(recording => recording.Id == id) ?? recordings.FirstOrDefault();
    }

    /// <summary>
    /// The live job in the runner wins over stored jobs; otherwise the first stored job for the
    /// selected recording is used, or null.
    /// </summary>
    private RecordingJob? SelectedJob()
    {
        var current = window.RecordingJobs.Current;
        if (current is not null && current.RecordingId == Selected?.Id) return current;
        return window.Clips.RecordingJobs().FirstOrDefault(job => job.RecordingId == Selected?.Id);
    }

    /// <summary>
    /// Job events can arrive off the UI thread, so the method re-posts itself to the dispatcher
    /// before touching controls.
    /// </summary>
    private void OnJobChanged()
    {
        if (!DispatcherQueue.HasThreadAccess) { DispatcherQueue.TryEnqueue(OnJobChanged); return; }
        if (visible) RefreshJob();
    }

    private void RefreshJob()
    {
        // Stops a nested call from re-entering while a refresh is already in progress.
        if (updatingJob) return;
        updatingJob = true;
        try
        {
        var job = SelectedJob();
        // Job status is shown only when no local work runs, because WorkAsync owns StatusText
        // during that time.
        if (job is not null && cancellation is null)
        {
            StatusText.Text = job.State switch
            {
                "completed" when Suggestions.Items.Count == 0 => "Try a different description or leave it empty.",
                "completed" => "",
                "paused" => "Paused · Progress saved",
                "cancelled" => "Analysis cancelled · Progress saved",
                _ => job.Message
            };
            // Determinate only once some seconds are done and the job is running or pausing. For
            // example, 90 of 360 seconds shows 25.
            Progress.IsIndeterminate = job.CompletedSeconds == 0 ||
                job.State is not ("running" or "pausing");
            Progress.Value = job.TotalSeconds > 0 ? 100.0 * job.CompletedSeconds / job.TotalSeconds : 0;
            var imported = window.Clips.Recordings().FirstOrDefault(item => item.Id == job.RecordingId);
            // New results are detected by comparing strings. If a range edit is unsaved,
            // shownResults stays unchanged, so a later refresh loads the results once the edit is
            // saved or discarded.
            if (job.State == "completed" && imported is not null && imported.Results != shownResults)
            {
                if (HasUnsavedRange)
                    StatusText.Text = "New suggestions are ready. Save or discard your trim to load them.";
                else
                {
                shownResults = imported.Results;
                Suggestions.ItemsSource = imported.Results is null
                    ? Array.Empty<SuggestionItem>()
                    : JsonSerializer.Deserialize<SuggestedClip[]>(imported.Results)!.Select(clip => new SuggestionItem(clip)).ToArray();
                if (Suggestions.Items.Count > 0) Suggestions.SelectedIndex = 0;
                ReviewPanel.Visibility = Suggestions.SelectedItem is null ? Visibility.Collapsed : Visibility.Visible;
                StatusText.Text = Suggestions.Items.Count == 0 ? "Try a different description or leave it empty." : "";
                }
            }
        }
        UpdateControls();
        // Shown once per analysis attempt and never while another dialog is up. The dialog is
        // started without waiting for it.
        if (job?.ErrorCode == "daily_limit" && shownLimitAttempt != job.AnalysisId && !confirming)
        {
            shownLimitAttempt = job.AnalysisId;
            _ = ShowLimitAsync();
        }
        }
        finally { updatingJob = false; }
    }

    /// <summary>
    /// Recomputes every button, panel and label from the current state, and ends by refreshing
    /// timeline availability. It does nothing when the window reports that the app can't be used.
    /// </summary>
    private void UpdateControls()
    {
        if (!window.CanUseApp) return;
        var busy = confirming || cancellation is not null || window.RecordingJobs.IsRunning;
        var job = SelectedJob();
        var jobRunning = window.RecordingJobs.IsRunning &&
            window.RecordingJobs.Current?.RecordingId == Selected?.Id;
        // Resume applies to paused, failed or cancelled jobs only while no job for this recording
        // is running.
        var canResume = job?.State is "paused" or "failed" or "cancelled" && !jobRunning;
        // True even when the stored results hold no clips; the panel then shows "No matching
        // moments".
        var hasSuggestions = shownResults is not null && !jobRunning;
        // The allowance line needs remaining, limit and reset time all present; otherwise it falls
        // back to the window's notice or a checking message.
        AllowanceText.Text = window.IsSmokeTest
            ? "Test suggestions · no API calls"
            : window.Analysis.Remaining is { } remaining &&
              window.Analysis.Limit is { } limit && window.Analysis.NextReset is { } reset
                ? $"{remaining} of {limit} account analyses left today · server reset {reset.ToLocalTime():ddd h:mm tt}"
                : window.Analysis.AllowanceNotice ?? "Checking your account's AI allowance…";
        var videoReady = window.MediaTools.Available && window.SpeechTools.Available;
        ToolsStatus.Text = videoReady
            ? "Ready. Choose a video up to three hours long."
            : "Video and speech support are included with EvriTor. Some components are missing. Run the installer again; continuing here downloads the missing components (up to 285 MB).";
        // The missing-tools notice appears only while the search options are open.
        ToolsStatus.Visibility = !videoReady && configuring ? Visibility.Visible : Visibility.Collapsed;
        BrowseButton.IsEnabled = ChooseButton.IsEnabled = !busy;
        AnalyzeButton.IsEnabled = FindButton.IsEnabled = FindMoreButton.IsEnabled =
            !busy && !window.Capture.IsLive && File.Exists(Selected?.Path);
        QueryBox.IsEnabled = LengthPicker.IsEnabled = !busy;
        // The picker locks only during local work, not during analysis jobs.
        RecordingPicker.IsEnabled = cancellation is null;
        Suggestions.IsEnabled = StartBox.IsEnabled = EndBox.IsEnabled =
            SetStartButton.IsEnabled = SetEndButton.IsEnabled = !busy;
        SaveButton.IsEnabled = PreviewButton.IsEnabled = !busy && SelectedSuggestion is not null
            && File.Exists(Selected?.Path);
        Progress.Visibility = jobRunning || cancellation is not null ? Visibility.Visible : Visibility.Collapsed;
        if (cancellation is not null) Progress.IsIndeterminate = true;
        // Find shows only when there is no job to resume or watch and no results, and Find more
        // replaces it once results exist.
        FindButton.Visibility = !configuring && !jobRunning && !canResume && !hasSuggestions ? Visibility.Visible : Visibility.Collapsed;
        FindMoreButton.Visibility = !configuring && hasSuggestions ? Visibility.Visible : Visibility.Collapsed;
        PauseButton.Visibility = jobRunning ? Visibility.Visible : Visibility.Collapsed;
        PauseButton.IsEnabled = job?.State == "running";
        PauseButton.Content = job?.State == "pausing" ? "Pausing…" : "Pause";
        ResumeButton.Visibility = !configuring && canResume ? Visibility.Visible : Visibility.Collapsed;
        ResumeButton.Content = job?.State == "failed" ? "Try again" : "Resume";
        ResumeButton.IsEnabled = !busy && !window.Capture.IsLive && File.Exists(Selected?.Path);
        MoreButton.Visibility = !configuring && (jobRunning || canResume) ? Visibility.Visible : Visibility.Collapsed;
        ChangeSearchItem.IsEnabled = !busy;
        CancelItem.IsEnabled = jobRunning;
        SearchOptions.Visibility = configuring ? Visibility.Visible : Visibility.Collapsed;
        ResultsPanel.Visibility = hasSuggestions && !configuring ? Visibility.Visible : Visibility.Collapsed;
        ResultsTitle.Text = Suggestions.Items.Count == 0 ? "No matching moments" : $"Suggestions · {Suggestions.Items.Count}";
        SaveButton.Visibility = Suggestions.SelectedItem is null ? Visibility.Collapsed : Visibility.Visible;
        RecordingContent.Visibility = Selected is null ? Visibility.Collapsed : Visibility.Visible;
        ViewerCard.Visibility = Selected is not null && File.Exists(Selected.Path) ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = Selected is null ? Visibility.Visible : Visibility.Collapsed;
        ImportProgress.Visibility = Selected is null && cancellation is not null ? Visibility.Visible : Visibility.Collapsed;
        StatusPanel.Visibility = string.IsNullOrWhiteSpace(StatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        UpdateTimelineAvailability();
    }

    /// <summary>
    /// Below 650 pixels the browser column collapses and the Browse button takes its place.
    /// </summary>
    private void OnWorkspaceSizeChanged(object sender, SizeChangedEventArgs args)
    {
        var stacked = args.NewSize.Width < 650;
        BrowserColumn.Width = new(stacked ? 0 : 180);
        RecordingBrowser.Visibility = stacked ? Visibility.Collapsed : Visibility.Visible;
        BrowseButton.Visibility = stacked ? Visibility.Visible : Visibility.Collapsed;
        Workspace.ColumnSpacing = stacked ? 0 : 24;
    }

    /// <summary>
    /// Rebuilds the menu from the picker's current items each time. Picking one sets the picker
    /// selection, so the unsaved-trim guard still applies.
    /// </summary>
    private void OnBrowse(object sender, RoutedEventArgs args)
    {
        var flyout = new MenuFlyout();
        foreach (var recording in RecordingPicker.Items.Cast<Recording>())
        {
            var item = new MenuFlyoutItem { Text = recording.Name };
            item.Click += (_, _) => RecordingPicker.SelectedItem = recording;
            flyout.Items.Add(item);
        }
        var addItem = new MenuFlyoutItem { Text = "Add recording…" };
        addItem.Click += OnChoose;
        flyout.Items.Add(addItem);
        flyout.ShowAt(BrowseButton);
    }

    private void OnConfigure(object sender, RoutedEventArgs args)
    {
        configuring = true;
        Message.IsOpen = false;
        UpdateControls();
        QueryBox.Focus(FocusState.Programmatic);
    }

    private void OnCancelSearch(object sender, RoutedEventArgs args)
    {
        configuring = false;
        UpdateControls();
    }

    /// <summary>
    /// Runs one action at a time and returns immediately if another is running. The account owner
    /// is read before the await so issue reports go to the account that started the task.
    /// ArgumentException is treated as an input error and is not reported.
    /// </summary>
    private async Task WorkAsync(Func<CancellationToken, Task> action, string? issueArea = null, string? issueCode = null)
    {
        if (cancellation is not null) return;
        var issueOwner = window.AccountOwner();
        cancellation = new();
        Message.IsOpen = false;
        UpdateControls();
        try { await action(cancellation.Token); }
        catch (OperationCanceledException) { StatusText.Text = "Cancelled. You can retry."; }
        catch (Exception exception)
        {
            if (issueArea is not null && issueCode is not null && exception is not ArgumentException)
                window.ReportIssue(issueArea, issueCode, issueOwner);
            Message.Message = exception.Message; Message.IsOpen = true;
            StatusText.Text = "This task didn't finish. Correct the issue and retry.";
        }
        finally { cancellation.Dispose(); cancellation = null; UpdateControls(); }
    }

    /// <summary>
    /// The file picker is tied to the window handle before it is shown.
    /// </summary>
    private async void OnChoose(object sender, RoutedEventArgs args)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            foreach (var type in new[] { ".mp4", ".mkv", ".mov", ".webm", ".avi", ".ts" })
                picker.FileTypeFilter.Add(type);
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
            if (await picker.PickSingleFileAsync() is { } file) await ImportAsync(file.Path);
        }
        catch (Exception exception) { Message.Message = exception.Message; Message.IsOpen = true; }
    }

    /// <summary>
    /// Refused during local work or a running job. With an unsaved trim, the window's guard
    /// decides, and the callback retries this import. Missing media tools are installed first, with
    /// progress shown in StatusText.
    /// </summary>
    internal async Task ImportAsync(string path)
    {
        if (cancellation is not null || window.RecordingJobs.IsRunning) return;
        if (HasUnsavedTrim && window.GuardTrimNavigation(() => _ = ImportAsync(path))) return;
        await WorkAsync(async token =>
        {
            var imported = await editorTelemetry.BeginImport().TrackAsync(async () =>
            {
                if (!window.MediaTools.Available)
                    await window.MediaTools.InstallAsync(new Progress<double>(value =>
                        StatusText.Text = $"Setting up video import · {value:P0} of 110 MB (one-time download)"), token);
                StatusText.Text = "Inspecting the recording…";
                return await window.Highlights.ImportAsync(path, token);
            }, result => result.Id);
            // Reload does nothing if a trim is still unsaved, so the new recording is then not
            // selected automatically.
            Reload(imported.Id);
            window.TutorialRecordingImported();
            StatusText.Text = "";
        }, "recording", "import_failed");
    }

    /// <summary>
    /// Selecting the first suggestion triggers OnSuggestionChanged. Its LoadTimeline call finds
    /// trimLoaded cleared by ReleasePreview and does a full load using the stored duration;
    /// MediaOpened later takes the fast path to clamp the duration.
    /// </summary>
    private void OnRecordingChanged(object sender, SelectionChangedEventArgs args)
    {
        if (GuardRecordingChange()) return;
        ReleasePreview();
        configuring = false;
        Suggestions.ItemsSource = Selected?.Results is null ? Array.Empty<SuggestionItem>()
            : [.. JsonSerializer.Deserialize<SuggestedClip[]>(Selected.Results)!.Select(clip => new SuggestionItem(clip))];
        shownResults = Selected?.Results;
        if (Suggestions.Items.Count > 0) Suggestions.SelectedIndex = 0;
        ReviewPanel.Visibility = Suggestions.SelectedItem is null ? Visibility.Collapsed : Visibility.Visible;
        RecordingTitle.Text = Selected?.Name ?? "Your recordings";
        RecordingMeta.Text = Selected is null ? "" :
            $"{TimeSpan.FromSeconds(Selected.Duration):hh\\:mm\\:ss} · {Suggestions.Items.Count} suggested";
        StatusText.Text = Selected is not null && !File.Exists(Selected.Path)
            ? "Recording missing. Add it again from its new location." : "";
        Message.IsOpen = false;
        var job = SelectedJob();
        QueryBox.Text = job?.Options.Query ?? "";
        // Index 1 means a 60-second target, and index 0 means the 30-second one that OnAnalyze
        // sends.
        LengthPicker.SelectedIndex = job?.Options.TargetSeconds == 60 ? 1 : 0;
        RefreshJob();
        if (Selected is { } selected && File.Exists(selected.Path))
        {
            editorTelemetry.OpenedAsync(selected.Id);
            LoadPreview(selected);
        }
    }

    /// <summary>
    /// Bumping the generation makes pending MediaOpened, MediaFailed and poster callbacks from the
    /// old player no-ops. The element is detached from the player before the player is disposed.
    /// </summary>
    private void ReleasePreview()
    {
        Timeline.CancelWork();
        trimLoaded = false;
        framingNeedsRestore = true;
        previewGeneration++;
        PreviewReady = false;
        viewer.Reset();
        Preview.SetMediaPlayer(null);
        Preview.PosterSource = null;
        player?.Dispose();
        player = null;
        source?.Dispose();
        source = null;
    }

    /// <summary>
    /// Any exception ends the load without a message. Codec failures reach the user through the
    /// MediaFailed handler instead.
    /// </summary>
    private async void LoadPreview(Recording recording)
    {
        var generation = previewGeneration;
        try
        {
            source = Windows.Media.Core.MediaSource.CreateFromUri(new(recording.Path));
            var current = player = new MediaPlayer { AutoPlay = false };
            var playbackOwner = window.AccountOwner();
            // MediaOpened is raised off the UI thread. The queued callback clamps the timeline
            // duration via LoadTimeline and seeks to the selected suggestion's start.
            current.MediaOpened += (_, _) => DispatcherQueue.TryEnqueue(() =>
            {
                if (generation != previewGeneration) return;
                PreviewReady = true;
                LoadTimeline();
                current.PlaybackSession.Position = TimeSpan.FromSeconds(SelectedSuggestion?.Start ?? 0);
                if (window.MediaTools.Available)
                    viewer.ReadSourceDimensions(window.MediaTools, recording.Path);
            });
            current.MediaFailed += (_, _) => DispatcherQueue.TryEnqueue(() =>
            {
                if (generation != previewGeneration) return;
                window.ReportIssue("playback", "media_open_failed", playbackOwner);
                Message.Message = "Windows could not preview this codec. You can still try exporting a suggested range.";
                Message.IsOpen = true;
            });
            Preview.SetMediaPlayer(current);
            current.Source = source;
            // The poster is applied only if no other preview replaced this one while the thumbnail
            // loaded.
            var file = await StorageFile.GetFileFromPathAsync(recording.Path);
            using var thumbnail = await file.GetThumbnailAsync(Windows.Storage.FileProperties.ThumbnailMode.SingleItem, 800);
            if (thumbnail is not null && thumbnail.Type == Windows.Storage.FileProperties.ThumbnailType.Image)
            {
                var poster = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                await poster.SetSourceAsync(thumbnail);
                if (generation == previewGeneration) Preview.PosterSource = poster;
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// With an unsaved range, the window's guard may rerun this handler. The job display is
    /// refreshed whether or not the start succeeds.
    /// </summary>
    private async void OnAnalyze(object sender, RoutedEventArgs args)
    {
        if (Selected is not { } recording) return;
        if (HasUnsavedRange && window.GuardTrimNavigation(() => OnAnalyze(sender, args))) return;
        try
        {
            await StartAnalysisAsync(recording.Id, new(
                QueryBox.Text.Trim(), LengthPicker.SelectedIndex == 1 ? 60 : 30));
        }
        catch (Exception exception) { Message.Message = exception.Message; Message.IsOpen = true; }
        RefreshJob();
    }

    private void OnPause(object sender, RoutedEventArgs args) => window.RecordingJobs.Pause();

    private async void OnResume(object sender, RoutedEventArgs args)
    {
        if (SelectedJob() is not { } job) return;
        if (HasUnsavedRange && window.GuardTrimNavigation(() => OnResume(sender, args))) return;
        try { await StartAnalysisAsync(job.RecordingId, job.Options); }
        catch (Exception exception) { Message.Message = exception.Message; Message.IsOpen = true; }
    }

    /// <summary>
    /// Does nothing while a dialog is open or a job runs. The finally block runs even on early
    /// returns, so confirming is always cleared.
    /// </summary>
    private async Task StartAnalysisAsync(string id, EvriTor.Core.Highlights.HighlightOptions options)
    {
        if (!confirming && !window.RecordingJobs.IsRunning)
        {
            confirming = true;
            UpdateControls();
            try
            {
            // The smoke-test mode checks only the local disclosure flag, while normal runs need
            // the hosted flag. Accepting sets the hosted flag only outside the smoke test.
            if (!(window.IsSmokeTest
                ? window.Settings.AiDisclosureAccepted
                : window.Settings.HostedAiDisclosureAccepted))
            {
                var continuing = await (accountDialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Find moments with AI?",
                    Content = "EvriTor transcribes on this PC, then sends the transcript, your description, and a few sampled images through the signed-in EvriTor service to OpenAI. Video and audio files stay here. The service uses EvriTor's existing AI key and enforces a daily number of analyses per account, shared across devices and reset at midnight UTC. AI results are kept on the service for up to 24 hours for recovery; saved results on this PC remain available without another use.",
                    PrimaryButtonText = "Continue", CloseButtonText = "Cancel"
                }).ShowAsync();
                if (continuing != ContentDialogResult.Primary || !window.CanUseApp) return;
                await window.UpdateSettingsAsync(current => current with
                {
                    AiDisclosureAccepted = true,
                    HostedAiDisclosureAccepted = !window.IsSmokeTest
                });
            }
            // A retry_confirmation error requires a second confirmation before a new attempt is
            // made.
            var retryAfterFailure = string.Equals(SelectedJob()?.ErrorCode,
                "retry_confirmation", StringComparison.Ordinal);
            if (retryAfterFailure)
            {
                var retrying = await (accountDialog = new ContentDialog
                {
                    XamlRoot = XamlRoot,
                    Title = "Use another analysis?",
                    Content = "The earlier request may have used credits, but no usable result was saved. A new attempt can use another analysis. Your transcript will be reused.",
                    PrimaryButtonText = "Try again", CloseButtonText = "Cancel"
                }).ShowAsync();
                if (retrying != ContentDialogResult.Primary || !window.CanUseApp) return;
            }
            // The transcript is reused after a confirmed retry, or for any failed job outside the
            // smoke test unless the error is recovery_pending.
            var retryWithTranscript = retryAfterFailure ||
                (!window.IsSmokeTest && SelectedJob()?.State == "failed" &&
                 SelectedJob()?.ErrorCode != "recovery_pending");
            window.StartRecordingAnalysis(id, options, retryWithTranscript, retryAfterFailure);
            configuring = false;
            }
            finally
            {
                accountDialog = null;
                confirming = false;
                RefreshJob();
            }
        }
    }

    // Translates the server's "daily limit reached" state into a user-facing explanation.
    private async Task ShowLimitAsync()
    {
        // Setting confirming first disables controls and stops RefreshJob from queueing another
        // limit dialog while this one loads.
        confirming = true;
        try
        {
        var state = await window.Telemetry.ProInterestAsync();
        // The page or the app may have closed during the await, so the dialog is skipped then.
        if (!window.CanUseApp || !visible) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Today's analyses are used up",
            Content = (window.Analysis.NextReset is { } reset
                    ? $"You've used today's free account analyses. The server resets your allowance {reset.ToLocalTime():dddd 'at' h:mm tt}. "
                    : "Your account has used today's analyses. The server resets allowances at midnight UTC. ")
                + "Keep editing and exporting saved suggestions. We're considering Pro with higher limits; it isn't available yet."
                + InterestMessage(state),
            PrimaryButtonText = state == ProInterestState.Pending ? "Retry sending interest" : "Interested in Pro",
            CloseButtonText = "Close",
            IsPrimaryButtonEnabled = state != ProInterestState.Delivered
        };
        // Cancelling the click while holding a deferral keeps the dialog open during the request.
        // The button stays disabled against double clicks until the result is known, and stays
        // disabled if the interest was delivered.
        dialog.PrimaryButtonClick += async (dialogSender, args) =>
        {
            var deferral = args.GetDeferral();
            args.Cancel = true;
            dialog.IsPrimaryButtonEnabled = false;
            try
            {
                var resulting = await window.Telemetry.ExpressProInterestAsync();
                dialog.Content = resulting == ProInterestState.Unavailable
                    ? "We couldn't save your interest. Please try again later."
                    : $"Thanks for your interest in a possible Pro tier.{InterestMessage(resulting)}";
                dialog.PrimaryButtonText = resulting == ProInterestState.Pending
                    ? "Retry sending interest" : "Interested in Pro";
                dialog.IsPrimaryButtonEnabled = resulting != ProInterestState.Delivered;
            }
            finally { deferral.Complete(); }
        };
        accountDialog = dialog;
        await dialog.ShowAsync();
        }
        catch (Exception) { }
        finally
        {
            accountDialog = null;
            confirming = false;
            UpdateControls();
        }
    }

    /// <summary>
    /// Each message starts with a space so it can be appended to the preceding sentence.
    /// </summary>
    private static string InterestMessage(ProInterestState state) => state switch
    {
        ProInterestState.Pending => " Your interest is saved on this PC but has not been delivered. You can retry sending it.",
        ProInterestState.Delivered => " Your interest has been recorded.",
        _ => ""
    };

    private void OnDone(object sender, RoutedEventArgs args) => window.OpenHome();

    /// <summary>
    /// Box values are set under syncingTrim so nothing is pushed into the timeline. LoadTimeline
    /// then sees a different active list item and reloads the range from the new suggestion.
    /// </summary>
    private void OnSuggestionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (GuardSuggestionChange()) return;
        syncingTrim = true;
        if (SelectedSuggestion is { } suggestion)
        {
            StartBox.Value = suggestion.Start;
            EndBox.Value = suggestion.End;
            if (PreviewReady && player is not null)
            {
                player.Pause();
                player.PlaybackSession.Position = TimeSpan.FromSeconds(suggestion.Start);
            }
        }
        ReviewPanel.Visibility = Suggestions.SelectedItem is null ? Visibility.Collapsed : Visibility.Visible;
        syncingTrim = false;
        if (Selected is not null) LoadTimeline();
        UpdateControls();
    }

    private void ShowPlaybackError(string message)
    {
        Message.Message = message;
        Message.IsOpen = true;
    }

    private void OnSkipBack(object sender, RoutedEventArgs args) => viewer.Seek(-5);

    private void OnSkipForward(object sender, RoutedEventArgs args) => viewer.Seek(5);

    private void OnPreview(object sender, RoutedEventArgs args) => viewer.PlaySelection();

    private void OnSetStart(object sender, RoutedEventArgs args) => MarkBoundary(true);

    private void OnSetEnd(object sender, RoutedEventArgs args) => MarkBoundary(false);

    /// <summary>
    /// Both mark buttons share the same enabled expression, so the start button's state works as
    /// the busy check. Assigning the boxes without syncingTrim sends the new values through
    /// OnTrimFieldChanged.
    /// </summary>
    private void MarkBoundary(bool start)
    {
        try
        {
            if (!SetStartButton.IsEnabled) return;
            (StartBox.Value, EndBox.Value) = EvriTor.Core.Media.VideoReview.Mark(
                StartBox.Value, EndBox.Value, viewer.Position, viewer.Duration, start);
        }
        catch (Exception exception) { ShowPlaybackError(exception.Message); }
    }

    /// <summary>
    /// Range, aspect and crop are captured before the work starts, so edits made while saving do
    /// not change what is exported.
    /// </summary>
    private async void OnSave(object sender, RoutedEventArgs args)
    {
        if (Selected is not { } recording || SelectedSuggestion is not { } suggestion) return;
        var range = new EvriTor.Core.Media.TrimRange(StartBox.Value, EndBox.Value);
        var aspect = SelectedAspect;
        var crop = viewer.ExportCrop;
        await WorkAsync(async token =>
        {
            StatusText.Text = "Saving the selected range…";
            // An end up to 0.05 s past the duration is snapped to it. For example, duration 59.98
            // and end 60.00 give 59.98.
            if (range.End > Timeline.Session.Duration && range.End <= Timeline.Session.Duration + .05)
                range = range with { End = Timeline.Session.Duration };
            EvriTor.Core.Media.MediaProcessor.ValidateRange(range.Start, range.End, Timeline.Session.Duration);
            // The tiny margin above 120 allows for floating-point error. The ArgumentException
            // reaches the user but is not reported as an issue.
            if (range.Length > 120.000000001)
                throw new ArgumentException("Choose a range no longer than 120 seconds.");
            await editorTelemetry.BeginExport(recording.Id).TrackAsync(() =>
                window.Highlights.SaveAsync(recording, suggestion with { Start = range.Start, End = range.End },
                    token, aspect, crop));
            // The saved range and framing become the new baseline only if the same recording is
            // still loaded.
            if (trimLoaded && Selected?.Id == recording.Id)
            {
                Timeline.SetRange(range.Start, range.End);
                Timeline.MarkSaved(range, updateResetTarget: true);
                savedAspect = aspect;
                savedCrop = crop;
            }
            StatusText.Text = "Clip saved to Library.";
        }, "export", "export_failed");
    }

    /// <summary>
    /// Local work is cancelled first; otherwise the running analysis job is cancelled.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs args)
    {
        if (cancellation is not null) cancellation.Cancel();
        else window.RecordingJobs.Cancel();
    }

    private void OnLibrary(object sender, RoutedEventArgs args) => window.OpenLibrary();

    /// <summary>
    /// Copy is offered only for storage items while nothing else runs; otherwise the drop is not
    /// accepted.
    /// </summary>
    private void OnDragOver(object sender, DragEventArgs args)
    {
        if (args.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems)
            && cancellation is null && !window.RecordingJobs.IsRunning)
            args.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
    }

    /// <summary>
    /// Only a single dropped file is imported; other drops are ignored.
    /// </summary>
    private async void OnDrop(object sender, DragEventArgs args)
    {
        try
        {
            var items = await args.DataView.GetStorageItemsAsync();
            if (items.Count == 1 && items[0] is StorageFile file) await ImportAsync(file.Path);
        }
        catch (Exception exception) { Message.Message = exception.Message; Message.IsOpen = true; }
    }
}
