/*
 * Handles the main window's chrome and the navigation between pages hosted in ContentFrame. It
 * also drives the activity, connection and update indicators, the close sequence, marking clips
 * during live capture, and changing the capture app or Streamlabs output. Most navigation methods
 * share one pattern: return when CanUseApp is false, and when the target page is not already
 * shown, consult GuardTrimNavigation with a callback that retries the same call. They then select
 * the destination, create the page only if it is not current, and finish with RefreshActivity. The
 * two capture-configuration methods try to take the captureLifecycle semaphore without waiting,
 * set CaptureConfigurationBusy, and undo both in finally.
 */
using EvriTor.App.Views;
using EvriTor.Core;
using EvriTor.Core.Highlights;
using EvriTor.Core.Obs;
using EvriTor.Core.Updates;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
namespace EvriTor.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Adapts the shell to the new width using three thresholds: below 760 the brand name hides and
    /// margins shrink, below 900 the connection badge hides, and below 960 the tab padding shrinks.
    /// Example: at 800 wide the brand stays visible, the tabs use 8-pixel side padding and the
    /// badge is collapsed.
    /// </summary>
    private void OnShellSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs args)
    {
        // Returns early while these named elements are still null, so the resize handler does not
        // touch unbuilt parts of the layout.
        if (BrandName is null || PageLayout is null)
        {
            return;
        }

        var compactShell = args.NewSize.Width < 760;
        var compactTabs = args.NewSize.Width < 960;
        BrandName.Visibility = compactShell ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        BrandHeader.Margin = compactShell ? new Microsoft.UI.Xaml.Thickness(12, 0, 12, 0) : new Microsoft.UI.Xaml.Thickness(20, 0, 24, 0);
        var padding = compactTabs ? new Microsoft.UI.Xaml.Thickness(8, 8, 8, 8) : new Microsoft.UI.Xaml.Thickness(18, 8, 18, 8);
        HomeTab.Padding = LibraryTab.Padding = IntegrationsTab.Padding = FeedbackTab.Padding = AdminTab.Padding = padding;
        ConnectionBadge.Visibility = args.NewSize.Width < 900
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
        PageLayout.Padding = compactShell ? new Microsoft.UI.Xaml.Thickness(20, 24, 20, 20) : new Microsoft.UI.Xaml.Thickness(36, 32, 36, 28);
        // Header and tab widths may have just changed, so the title bar's clickable regions are
        // measured again.
        StudioTitleBar.RecomputeDragRegions();
    }

    /// <summary>
    /// In high contrast, the caption buttons take the system foreground colour. Otherwise they use
    /// a fixed dark or light foreground chosen from the root's actual theme. Backgrounds stay
    /// transparent at rest, and hover and pressed states get theme-specific tints.
    /// </summary>
    private void UpdateCaptionColors()
    {
        var light = Root.ActualTheme == Microsoft.UI.Xaml.ElementTheme.Light;
        var accessibility = new Windows.UI.ViewManagement.AccessibilitySettings();
        var uiSettings = new Windows.UI.ViewManagement.UISettings();
        var highContrast = accessibility.HighContrast;
        var foreground = highContrast
            ? uiSettings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Foreground)
            : light ? Windows.UI.Color.FromArgb(255, 41, 38, 36)
                   : Windows.UI.Color.FromArgb(255, 246, 244, 241);
        var titleBar = AppWindow.TitleBar;
        titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
        titleBar.ButtonForegroundColor = foreground;
        titleBar.ButtonInactiveForegroundColor = foreground;
        titleBar.ButtonHoverBackgroundColor = light
            ? Windows.UI.Color.FromArgb(255, 232, 223, 213)
            : Windows.UI.Color.FromArgb(255, 50, 59, 67);
        titleBar.ButtonHoverForegroundColor = foreground;
        titleBar.ButtonPressedBackgroundColor = light
            ? Windows.UI.Color.FromArgb(255, 223, 213, 202)
            : Windows.UI.Color.FromArgb(255, 40, 47, 53);
        titleBar.ButtonPressedForegroundColor = foreground;
    }

    /// <summary>
    /// Ignores calls from a LibraryPage that is no longer the frame's content. While focus is
    /// active it hides the library header and remembers the clip, so ShowLibraryTab can reselect it
    /// when a new LibraryPage is built.
    /// </summary>
    internal void ApplyLibraryEditorFocus(LibraryPage page, bool active, string? clipId)
    {
        if (ContentFrame.Content != page)
        {
            return;
        }
        LibraryHeader.Visibility = active ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        if (active && clipId is not null)
        {
            lastFocusedLibraryClipId = clipId;
        }
    }

    private void ShowLibraryTab(bool recordings)
    {
        // The trim guard is consulted only when leaving for a different page. If it returns true,
        // navigation is deferred, and the callback repeats this exact request later.
        if (recordings ? ContentFrame.Content is not Views.RecordingsPage : ContentFrame.Content is not Views.LibraryPage)
        {
            if (GuardTrimNavigation(() => ShowLibraryTab(recordings)))
            {
                return;
            }
        }
        LibraryHeader.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        ClipsTab.IsChecked = !recordings;
        RecordingsTab.IsChecked = recordings;
        // Pages are created only when not already shown, so pressing the current tab again keeps
        // its state.
        if (recordings && ContentFrame.Content is not Views.RecordingsPage)
        {
            ContentFrame.Content = new Views.RecordingsPage(this);
        }
        if (!recordings)
        {
            if (ContentFrame.Content is not Views.LibraryPage)
            {
                var library = new Views.LibraryPage(this);
                // Restores the last focused clip only when the editor-focus preference is on and a
                // clip id was recorded.
                if (Settings.EditorFocusPreferred && lastFocusedLibraryClipId is { } clipId)
                {
                    library.SelectClip(clipId);
                }
                ContentFrame.Content = library;
            }
            // Runs for both a newly created and an existing LibraryPage, so the layout always
            // matches the current focus state.
            if (ContentFrame.Content is Views.LibraryPage currentLibrary)
            {
                currentLibrary.SyncEditorFocusLayout();
            }
        }
    }

    private void OnClipsTab(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => ShowLibraryTab(false);

    private void OnRecordingsTab(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => ShowLibraryTab(true);

    /// <summary>
    /// The first pass always cancels the close. It then finishes any trim work and pauses a running
    /// recording job, sets closingAfterPause, and calls Close again. The handler re-enters on that
    /// call and returns without cancelling. If the trim guard intervenes, Close itself is handed
    /// over as the retry.
    /// </summary>
    private async void OnClosing(Microsoft.UI.Windowing.AppWindow sender, Microsoft.UI.Windowing.AppWindowClosingEventArgs args)
    {
        if (closingAfterPause)
        {
            return;
        }
        if (GuardTrimNavigation(Close))
        {
            args.Cancel = true;
            return;
        }
        args.Cancel = true;
        try
        {
            if (ContentFrame.Content is Views.ITrimDraftPage trimPage)
            {
                await trimPage.CancelTrimWorkAsync();
            }
            if (RecordingJobs.IsRunning)
            {
                await RecordingJobs.PauseForListeningAsync();
            }
            await Task.Yield();
            closingAfterPause = true;
            Close();
        }
        catch (Exception error)
        {
            // Cancel is already set at this point, so a failure leaves the window open and reports
            // the reason instead.
            ShowCaptureError($"Could not finish closing. {error.Message}");
        }
    }


    /// <summary>
    /// Re-enqueues itself onto the UI thread when called from elsewhere, because it writes directly
    /// to XAML elements.
    /// </summary>
    private void RefreshActivity()
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(RefreshActivity);
            return;
        }
        if (!CanUseApp)
        {
            return;
        }
        // The recording indicator shows for any job not in the cancelled state, except on
        // RecordingsPage where the job is already visible. The session indicator follows the same
        // rule for live capture and HomePage.
        RecordingActivity.Visibility = RecordingJobs.Current is { State: not "cancelled" } && ContentFrame.Content is not Views.RecordingsPage
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        RecordingActivity.Content = RecordingJobs.Current is null ? "" : $"Recording · {RecordingJobs.Current.Message}";
        SessionActivity.Visibility = Capture.IsLive && ContentFrame.Content is not Views.HomePage
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        ActivityLinks.Visibility = SessionActivity.Visibility == Microsoft.UI.Xaml.Visibility.Visible
            || RecordingActivity.Visibility == Microsoft.UI.Xaml.Visibility.Visible
            ? Microsoft.UI.Xaml.Visibility.Visible
            : Microsoft.UI.Xaml.Visibility.Collapsed;
        // Precedence: listening wins over capture active, which wins over connected, and offline
        // is the fallback.
        ConnectionLabel.Text = VoiceListening
            ? "Listening"
            : Capture.IsLive ? "Capture active" : Capture.IsConnected ? $"{CaptureAppName} connected" : $"{CaptureAppName} offline";
        ConnectionDot.Visibility = Capture.IsConnected ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        OfflineDot.Visibility = Capture.IsConnected ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        // Signing in shows the tabs and activity links change in the title bar, so its clickable
        // regions are measured again.
        StudioTitleBar.RecomputeDragRegions();
        RefreshTutorial();
    }

    /// <summary>
    /// Combines every reason a restart would lose work: live capture or a voice test, a busy
    /// capture, a running recording job, or a current page that is working or holds an unsaved
    /// trim. RefreshUpdate treats a null result as "nothing blocks".
    /// </summary>
    internal string? UpdateRestartBlocker =>
        AppUpdates.RestartBlocker(
            Capture.IsLive || VoiceTesting,
            Capture.Busy,
            RecordingJobs.IsRunning,
            ContentFrame.Content is Views.LibraryPage { Working: true } or
            Views.RecordingsPage { Working: true } or
            Views.ITrimDraftPage { HasUnsavedTrim: true });

    /// <summary>
    /// When an update is ready, the bar shows the version with any blocker text appended, and the
    /// restart button is disabled while a blocker exists. Without a ready version the bar closes.
    /// It reopens only if the user has not dismissed it.
    /// </summary>
    private void RefreshUpdate()
    {
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(RefreshUpdate);
            return;
        }
        if (ContentFrame.Content is Views.SettingsPage settings)
        {
            settings.RefreshStatus();
        }
        var version = Updates?.ReadyVersion;
        if (version is not null)
        {
            var blocker = UpdateRestartBlocker;
            UpdateBar.Message = $"EvriTor {version} is ready. Restart to update." + (blocker is null ? "" : " " + blocker);
            UpdateRestartButton.IsEnabled = blocker is null;
        }
        else
        {
            UpdateBar.IsOpen = false;
        }
        if (version is not null && !updateBarDismissed)
        {
            UpdateBar.IsOpen = true;
        }
    }

    /// <summary>
    /// Records the dismissal so later RefreshUpdate calls stop reopening the bar.
    /// </summary>
    private void OnUpdateBarClosed(Microsoft.UI.Xaml.Controls.InfoBar sender, Microsoft.UI.Xaml.Controls.InfoBarClosedEventArgs args)
        => updateBarDismissed = true;

    internal void RestartToUpdate()
    {
        // A false result, or null when Updates is absent, means no restart happened, so the bar is
        // refreshed to show the current blocker.
        if (Updates?.Restart(UpdateRestartBlocker) != true)
        {
            RefreshUpdate();
        }
    }

    private void OnRestartToUpdate(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
        => RestartToUpdate();

    private void OnRecordingActivity(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => OpenRecordings();

    private void OnSessionActivity(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => OpenHome();

    /// <summary>
    /// Inbox-review mode checks only work access, against a fixed owner. A normal signed-in, online
    /// session binds both checkers to the user's uid and runs them in parallel. Smoke tests and
    /// offline accounts otherwise skip the check.
    /// </summary>
    private async Task CheckAdminAccessAsync()
    {
        if (IsAdminInboxReview)
        {
            AdminWork.Bind("native-smoke-test");
            await AdminWork.CheckAccessAsync();
        }
        else if (!IsSmokeTest && CanUseApp && !Account.IsOffline)
        {
            Admin.Bind(Account.User?.FirebaseUid);
            AdminWork.Bind(Account.User?.FirebaseUid);
            await Task.WhenAll(Admin.CheckAccessAsync(), AdminWork.CheckAccessAsync());
        }
    }

    private void OnAdminChanged()
    {
        BindReporting();
        // The admin tab appears if either access check passes, but in smoke tests only in
        // inbox-review mode.
        AdminTab.Visibility = (Admin.Allowed || AdminWork.HasAccess) && CanUseApp && (!IsSmokeTest || IsAdminInboxReview)
            ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        if (CanUseApp && ((!Admin.Allowed && ContentFrame.Content is Views.AdminPage) || (!AdminWork.HasAccess && ContentFrame.Content is Views.AdminWorkPage)))
        {
            // Clearing the content first removes a page the user can no longer use, even if
            // OpenHome is then deferred by the trim guard.
            ContentFrame.Content = null;
            OpenHome();
        }
        StudioTitleBar.RecomputeDragRegions();
    }

    public void OpenAdmin()
    {
        // Because && binds tighter than ||, the last condition returns only when neither admin
        // access nor work access is granted.
        if (!CanUseApp || (IsSmokeTest && !IsAdminInboxReview) || !Admin.Allowed && !AdminWork.HasAccess)
        {
            return;
        }
        if (ContentFrame.Content is not AdminInboxPage && GuardTrimNavigation(OpenAdmin))
        {
            return;
        }
        SelectDestination("admin");
        if (ContentFrame.Content is not AdminInboxPage)
        {
            ContentFrame.Content = new Views.AdminInboxPage(this);
        }
        RefreshActivity();
    }

    /// <summary>
    /// Requires full admin access and no smoke test. An existing AdminPage is reused and only
    /// switched to the requested view.
    /// </summary>
    public void OpenAdminAnalytics(string view)
    {
        if (!CanUseApp || !Admin.Allowed || IsSmokeTest)
        {
            return;
        }
        if (ContentFrame.Content is not AdminPage && GuardTrimNavigation(() => OpenAdminAnalytics(view)))
        {
            return;
        }
        SelectDestination("admin");
        if (ContentFrame.Content is not AdminPage)
        {
            ContentFrame.Content = new Views.AdminPage(this);
        }
        ((AdminPage)ContentFrame.Content).Select(view);
        RefreshActivity();
    }

    public void OpenAdminTickets() => OpenAdmin();

    public void OpenAdminWork() => OpenAdminPrivate("work");
    private void OpenAdminPrivate(string view)
    {
        if (!CanUseApp || !AdminWork.HasAccess || IsSmokeTest && !IsAdminInboxReview)
        {
            return;
        }
        if (ContentFrame.Content is not AdminWorkPage && GuardTrimNavigation(() => OpenAdminPrivate(view)))
        {
            return;
        }
        SelectDestination("admin");
        // An existing work page switches views asynchronously without being awaited; otherwise a
        // new page opens directly on the view.
        if (ContentFrame.Content is AdminWorkPage page)
        {
            _ = page.SelectAsync(view);
        }
        else
        {
            ContentFrame.Content = new AdminWorkPage(this, view);
        }
        RefreshActivity();
    }

    public void OpenHome()
    {
        if (!CanUseApp)
        {
            return;
        }

        if (ContentFrame.Content is not Views.HomePage && GuardTrimNavigation(OpenHome))
        {
            return;
        }
        SelectDestination("home");
        if (ContentFrame.Content is not Views.HomePage)
        {
            ContentFrame.Content = new Views.HomePage(this);
        }
        // Home refreshes its status even when it was already shown, because callers rely on
        // OpenHome to bring it up to date.
        LibraryHeader.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ((Views.HomePage)ContentFrame.Content).RefreshStatus();
        RefreshActivity();
    }

    /// <summary>
    /// Throws instead of silently returning so callers can show the reason. Records the current
    /// owner and clears the last failure before starting the job.
    /// </summary>
    public void StartRecordingAnalysis(string recordingId, HighlightOptions options, bool newAttempt = false, bool? retryConfirmed = null)
    {
        if (!CanUseApp)
        {
            throw new InvalidOperationException("Sign in before analyzing a recording.");
        }
        if (VoiceTesting || VoiceChanging)
        {
            throw new InvalidOperationException("Finish the microphone test before analyzing a recording.");
        }
        if (Capture.IsLive)
        {
            throw new InvalidOperationException("End live listening before analyzing a recording. Your transcript progress is kept.");
        }
        analysisIssueOwner = AccountOwner();
        lastFailedAnalysis = null;
        RecordingJobs.Start(recordingId, options, newAttempt, retryConfirmed);
    }

    public void OpenSettings()
    {
        if (!CanUseApp)
        {
            return;
        }
        if (ContentFrame.Content is not Views.SettingsPage && GuardTrimNavigation(OpenSettings))
        {
            return;
        }
        SelectDestination("settings");
        // Rechecks access whenever either admin permission is missing; the task is deliberately
        // not awaited.
        if (!Admin.Allowed || !AdminWork.HasAccess)
        {
            _ = CheckAdminAccessAsync();
        }
        if (ContentFrame.Content is not Views.SettingsPage)
        {
            ContentFrame.Content = new Views.SettingsPage(this);
        }
        RefreshActivity();
    }
    /// <summary>
    /// Smoke tests without account verification attribute work to a fixed owner; otherwise the
    /// signed-in uid is used, or null when nobody is signed in.
    /// </summary>
    internal string? AccountOwner() => IsSmokeTest && !VerifyAccounts
        ? "native-smoke-test"
        : Account.User?.FirebaseUid;

    public void OpenFeedback() => OpenFeedbackCore(false);

/// <summary>
/// preferFeatureRequest only affects a newly created FeedbackPage; an already open one is kept
/// unchanged.
/// </summary>
private void OpenFeedbackCore(bool preferFeatureRequest = false)
    {
        if (!CanUseApp)
        {
            return;
        }
        if (ContentFrame.Content is not Views.FeedbackPage && GuardTrimNavigation(() => OpenFeedbackCore(preferFeatureRequest)))
        {
            return;
        }
        SelectDestination("feedback");
        if (ContentFrame.Content is not Views.FeedbackPage)
        {
            ContentFrame.Content = new Views.FeedbackPage(this, preferFeatureRequest);
        }
        RefreshActivity();
    }

    public void OpenLibrary()
    {
        if (!CanUseApp)
        {
            return;
        }

        if (ContentFrame.Content is not Views.LibraryPage && GuardTrimNavigation(OpenLibrary))
        {
            return;
        }
        SelectDestination("library");
        ShowLibraryTab(false);
        RefreshActivity();
    }

    internal void SelectLibraryClip(string id)
    {
        if (ContentFrame.Content is Views.LibraryPage page)
        {
            page.SelectClip(id);
        }
    }

    public void OpenRecordings()
    {
        if (!CanUseApp)
        {
            return;
        }

        if (ContentFrame.Content is not Views.RecordingsPage && GuardTrimNavigation(OpenRecordings))
        {
            return;
        }
        // Recordings share the library destination. The header that ShowLibraryTab made visible is
        // hidden again for this page.
        SelectDestination("library");
        ShowLibraryTab(true);
        LibraryHeader.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        RefreshActivity();
    }

    /// <summary>
    /// OnMarkAccepted normally sets a "Saving clip…" confirmation while MarkAsync runs. On success
    /// that confirmation is rewritten with the final details. Example: offset 1:02:03 and duration
    /// 12.34 give "Moment at 01:02:03 · 12.3 seconds". A null clip means nothing was saved, and the
    /// confirmation is left unchanged.
    /// </summary>
    public async Task MarkClipAsync(string trigger)
    {
        if (!CanUseApp || !Capture.IsLive || Capture.Busy)
        {
            return;
        }
        var previousMark = LatestMark;
        try
        {
            var clip = await Capture.MarkAsync(trigger, CancellationToken.None);
            if (clip is null)
            {
                return;
            }
            sessionClipIds.Add(clip.Id);
            TutorialClipSaved();
            if (LatestMark is { } confirmation)
            {
                LatestMark = confirmation with
                {
                    Title = "Clip saved",
                    Message = $"Moment at {confirmation.Offset:hh\\:mm\\:ss} · {clip.Duration:0.0} seconds · Ready in Library.",
                    Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success,
                };
            }
        }
        catch (Exception error)
        {
            // Rewrites only a confirmation created during this call; an older one from a previous
            // mark keeps its text.
            if (LatestMark is { } confirmation && !ReferenceEquals(confirmation, previousMark))
            {
                LatestMark = confirmation with
                {
                    Title = "Couldn’t save clip",
                    Message = $"Moment at {confirmation.Offset:hh\\:mm\\:ss} · Open Library for details and recovery.",
                    Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error,
                };
            }
            ShowCaptureError(error.Message);
        }
        finally
        {
            // Runs on every path so the home page reflects the final mark state.
            RefreshLiveCapture();
        }
    }

    private void OnMarkAccepted(string trigger)
    {
        // Measures the offset from the session start, or zero when no start is recorded.
        var offset = SessionStarted is { } started ? DateTimeOffset.UtcNow - started : TimeSpan.Zero;
        LatestMark = new MarkConfirmation(
            offset,
            trigger == "voice" ? "Heard ‘evritor’" : "Moment marked",
            $"Moment marked at {offset:hh\\:mm\\:ss} · Saving clip…",
            Microsoft.UI.Xaml.Controls.InfoBarSeverity.Success);
        RefreshLiveCapture();
        // The audible cue plays only for voice-triggered marks.
        if (trigger == "voice")
        {
            PlayCueSound();
        }
    }
    private void RefreshLiveCapture()
    {
        if (ContentFrame.Content is Views.HomePage home)
        {
            home.RefreshStatus();
        }
    }

    /// <summary>
    /// Reuses the shared warning bar, overwriting any message it currently shows.
    /// </summary>
    public void ShowCaptureError(string message)
    {
        SettingsWarning.Title = "Capture needs attention";
        SettingsWarning.Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Warning;
        SettingsWarning.Message = message;
        SettingsWarning.IsOpen = true;
    }

    public async Task ConnectObsAsync(ObsInstallation installation)
    {
        await ConnectCaptureAsync(CaptureAppInstallation.FromObs(installation), prepare: true);
    }

    public async Task SwitchCaptureAppAsync(CaptureAppKind app)
    {
        // Enum.IsDefined rejects numeric values outside the enum that a cast could produce.
        if (!Enum.IsDefined(app))
        {
            throw new InvalidOperationException("Choose a supported capture app.");
        }
        // A zero timeout fails at once instead of queueing behind another capture operation.
        // Because this happens before try, the finally block never releases a semaphore it did not
        // take.
        if (!await captureLifecycle.WaitAsync(0))
        {
            throw new ObsException("Wait for the current capture operation before changing apps.");
        }
        CaptureConfigurationBusy = true;
        try
        {
            if (Capture.IsLive || Capture.Busy || VoiceTesting || VoiceChanging ||
                (ObsWorkflow?.Pending ?? false) || (ObsWorkflow?.Busy ?? false))
            {
                throw new ObsException("End capture and finish or cancel setup before changing apps.");
            }

            // Detaches before clearing the workflow and selections, so nothing stays bound to the
            // old app before the setting is saved.
            await Capture.DetachAsync();
            ObsWorkflow = null;
            SelectedCapture = null;
            SelectedObs = null;
            await UpdateSettingsAsync(current => current with { CaptureApp = app });
        }
        finally
        {
            CaptureConfigurationBusy = false;
            captureLifecycle.Release();
            RefreshActivity();
        }
    }

    public async Task SwitchStreamlabsOutputAsync(StreamlabsOutputOrientation orientation)
    {
        if (!Enum.IsDefined(orientation))
        {
            throw new InvalidOperationException("Choose Horizontal or Vertical.");
        }
        if (!await captureLifecycle.WaitAsync(0))
        {
            throw new ObsException("Wait for the current capture operation before changing outputs.");
        }
        CaptureConfigurationBusy = true;
        try
        {
            if (Settings.CaptureApp != CaptureAppKind.Streamlabs || Capture.IsLive || Capture.Busy ||
                VoiceTesting || VoiceChanging || (ObsWorkflow?.Pending ?? false) || (ObsWorkflow?.Busy ?? false))
            {
                throw new ObsException("End capture and finish or cancel setup before changing the Streamlabs output.");
            }
            // An unchanged orientation returns after the busy checks, and finally still releases
            // the semaphore and refreshes activity.
            if (orientation == Settings.StreamlabsOutput)
            {
                return;
            }

            await Capture.DetachAsync();
            ObsWorkflow = null;
            await UpdateSettingsAsync(current => current with { StreamlabsOutput = orientation });
        }
        finally
        {
            CaptureConfigurationBusy = false;
            captureLifecycle.Release();
            RefreshActivity();
        }
    }
}
