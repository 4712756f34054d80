/*
 * Connects the main window to issue reporting, cue sounds, Stream Deck and shortcut input,
 * replay-buffer length, admin reporting and the tutorial. Issue reports go through one path: each
 * one is checked against the signed-in account, throttled per key, and sent in the background
 * under issueLifetime. Deck input is stamped under integrationIngressGate with an epoch and a
 * timestamp. Arming or ending an integration test bumps that epoch, which drops input captured in
 * the other mode. The requested replay length is saved to settings first and then pushed to the
 * capture backend only while captureLifecycle is free. A failed attempt is remembered per
 * connection generation and length.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.Storage;
using Microsoft.Windows.Storage.Pickers;
using EvriTor.Core;
using EvriTor.Core.AdminInbox;
using EvriTor.Core.AdminWork;
using EvriTor.Core.Clips;
using EvriTor.Core.Highlights;
using EvriTor.Core.Media;
using EvriTor.Core.Obs;
using EvriTor.Core.Telemetry;
using EvriTor.Core.Onboarding;
using EvriTor.Contracts;
using Velopack;
using NAudio.Wave;
using WinRT.Interop;
using Windows.Graphics;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Channels;
using System.Text.Json;

namespace EvriTor.App;

public sealed partial class MainWindow : Window
{
    private string? analysisIssueOwner;
    private string? lastFailedAnalysis;
    private CustomCueSoundStore? customCueSounds;
    private bool integrationTesting;
    private long deckInputEpoch;
    private long deckModeChanged;
    private (int Generation, int Seconds)? failedReplayLength;
    private bool trimGuardOpen;
    private ContentDialog? tutorialWelcome;
    private bool offeringTutorial;
    private bool tutorialAction;
    private readonly string? smokeDirectory;
    private readonly bool liveTelemetryVerification;
    private bool loaded;
    private ClipHotkey? hotkey;
    private StreamDeckBridge? deckBridge;
    private DeckShortcuts? deckShortcuts;
    private bool deckBusy;
    private int ticks;
    private readonly HttpClient analysisHttp;
    private readonly HttpClient? reviewHttp;
    private readonly TelemetryConfiguration? telemetryConfiguration;
    private bool accountTransition;
    private VoiceCapture? voice;
    private CancellationTokenSource? microphoneTest;
    private bool captureTick;
    private int voiceGeneration;
    private string? lastFocusedLibraryClipId;
    private bool closingAfterPause;
    private bool updateBarDismissed;
    public AdminInboxClient? Inbox { get; private set; }
    public AppIssueReports? Issues { get; private set; }
    public bool IsAdminInboxReview => App.InboxReview is not null;
    private bool IssueReportingEnabled => IsAdminInboxReview
        || (!IsSmokeTest && App.Version != "0.0.0.0");
    /// <summary>
    /// The owner defaults to the current account. A report is dropped if that owner is no longer
    /// the signed-in account, which covers a late analysis failure after switching accounts.
    /// Sending is fire-and-forget, and any failure is swallowed.
    /// </summary>
    internal void ReportIssue(string area, string code, string? owner = null)
    {
        var account = owner ?? AccountOwner();
        if (!IssueReportingEnabled || !CanUseApp || account is null || account != AccountOwner()) return;
        // Throttle key per account and issue, e.g. "acct/analysis/analysis_failed".
        var key = account + "/" + area + "/" + code;
        var now = DateTimeOffset.UtcNow;
        // A repeat within one minute returns before the timestamp is updated, so the window runs
        // from the last report actually queued. A repeat 30s later is skipped; one 61s later is
        // sent.
        if (recentIssues.TryGetValue(key, out var previous)
            && now - previous < TimeSpan.FromMinutes(1)) return;
        recentIssues[key] = now;
        _ = Task.Run(async () =>
        {
            try
            {
                await Issues!.ReportAsync(account, area, code, IssueVersion, IsAdminInboxReview,
                    token: issueLifetime.Token);
            }
            catch { }
        });
    }
    private string IssueVersion => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    private void FlushIssues()
    {
        var owner = AccountOwner();
        if (!IssueReportingEnabled || !CanUseApp || owner is null) return;
        _ = Task.Run(async () =>
        {
            try { await Issues!.FlushAsync(owner, issueLifetime.Token); }
            catch { }
        });
    }
    /// <summary>
    /// A null job makes State compare unequal to "failed", so it returns. Limit, sign-out and
    /// recovery errors are expected states and are not reported. lastFailedAnalysis limits
    /// reporting to once per analysis id.
    /// </summary>
    private void OnAnalysisIssueChanged()
    {
        var job = RecordingJobs.Current;
        if ((job?.State != "failed" || analysisIssueOwner is null
            || job.ErrorCode is "daily_limit" or "signed_out" or "recovery_pending")
            || job.AnalysisId == lastFailedAnalysis) return;
        lastFailedAnalysis = job.AnalysisId;
        ReportIssue("analysis", "analysis_failed", analysisIssueOwner);
    }
    /// <summary>
    /// Each pending crash is sent one after another, and one failed send does not stop the rest.
    /// Records that are not unhandled or unclean-exit, or that lack a GUID id or a valid version,
    /// are skipped.
    /// </summary>
    private async Task QueueCrashIssuesAsync()
    {
        if (!IssueReportingEnabled || AccountOwner() is not { } owner) return;
        foreach (var report in App.Crashes!.Pending())
        {
            if (report.Kind is not ("unhandled" or "unclean_exit")
                || !Guid.TryParse(report.Id, out var id)
                || !AppIssueCatalog.IsValidVersion(report.AppVersion)) continue;
            // A two-part version has Build -1, which is clamped to 0, so "2.1" becomes "2.1.0";
            // four parts drop the revision.
            var version = Version.TryParse(report.AppVersion, out var parsed)
                ? new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build)).ToString(3)
                : report.AppVersion;
            try
            {
                await Task.Run(() => Issues!.ReportAsync(owner, "app", "app_crash",
                    version, IsAdminInboxReview, id.ToString("D"), issueLifetime.Token));
            }
            catch { }
        }
    }
    /// <summary>
    /// Exercises the export-failure report path by trimming a file that does not exist. Only
    /// FileNotFoundException leads to a report, filed under the fixed account name
    /// "native-smoke-test"; other exceptions propagate to the caller.
    /// </summary>
    internal async Task TryLocalExportFailureAsync()
    {
        if (!IsAdminInboxReview) throw new InvalidOperationException("This check is only available in local review.");
        try
        {
            var missing = Path.Combine(App.Paths.Root, "missing-local-review-video.mp4");
            await new MediaProcessor(MediaTools.Ffmpeg, MediaTools.Ffprobe).TrimAsync(
                missing,
                Path.Combine(App.Paths.Root, "review-export.mp4"), 0, 1,
                issueLifetime.Token);
        }
        catch (FileNotFoundException)
        {
            await Task.Run(() => Issues!.ReportAsync("native-smoke-test",
                "export", "export_failed", IssueVersion,
                true, token: issueLifetime.Token));
        }
    }
    public void OpenAdminAdvancedTickets() => OpenAdminPrivate("tickets");
    /// <summary>
    /// Cancelling issueLifetime stops queued and in-flight reports. Only reviewHttp is disposed
    /// here, while analysisHttp stays usable.
    /// </summary>
    private void StopIssueReporting()
    {
        issueLifetime.Cancel();
        reviewHttp?.Dispose();
    }
    /// <summary>
    /// Created on first use, so the store is built only when cue sounds are touched.
    /// </summary>
    internal CustomCueSoundStore CustomCueSounds => customCueSounds ??= new(
        App.Paths.CueSounds, settingsEditor,
        CustomCueSoundValidator.ValidateAsync);
    internal int CueSoundsPlayed { get; private set; }
    internal string LastCueSoundKind => cueSound.UsingCustomSound ? "custom" : "default";
    /// <summary>
    /// Returns false when the setting is off or the player cannot play the resolved path. The
    /// counter counts only successful plays.
    /// </summary>
    internal bool PlayCueSound()
    {
        if (!Settings.CueSoundEnabled || !cueSound.TryPlay(CustomCueSounds.ResolvePath())) return false;
        CueSoundsPlayed++;
        return true;
    }
    internal async Task ImportCueSoundAsync(string path)
    {
        // The player is reset before the stored sound is replaced, then the import is awaited.
        cueSound.Reset();
        await CustomCueSounds.ImportAsync(path);
    }
    internal async Task ResetCueSoundAsync()
    {
        cueSound.Reset();
        await CustomCueSounds.ResetAsync();
    }
    internal bool IntegrationTesting => integrationTesting;
    /// <summary>
    /// Arming needs loaded settings, a usable app, and no live capture, configuration change, voice
    /// test or OBS workflow in progress.
    /// </summary>
    internal bool CanArmIntegrationTest
        => CanUseApp && SettingsReady.IsCompletedSuccessfully && !Capture.IsLive
        && !deckBusy && !Capture.Busy && !CaptureConfigurationBusy
        && !VoiceTesting && !VoiceChanging && ObsWorkflow?.Busy != true
        && ObsWorkflow?.Pending != true;
    internal string IntegrationCaptureStatus => Capture.IsLive ? "Capture active"
        : Capture.IsConnected ? "Capture backend connected. Check Home for capture readiness."
        : "Capture backend disconnected";
    internal bool ArmIntegrationTest()
    {
        // Only the Integrations page can arm a test, because test input is reported back to that
        // page.
        if (!CanArmIntegrationTest || ContentFrame.Content is not Views.IntegrationsPage) return false;
        SetIntegrationTest(true);
        return true;
    }
    internal void EndIntegrationTest() => SetIntegrationTest(false);
    private void SetIntegrationTest(bool value)
    {
        lock (integrationIngressGate)
        {
            // A repeated call with the same value leaves the epoch untouched, so pending input is
            // not invalidated needlessly.
            if (integrationTesting == value) return;
            integrationTesting = value;
            deckModeChanged = Environment.TickCount64;
            deckInputEpoch++;
        }
    }
    /// <summary>
    /// Without a hotkey timestamp, the input is stamped now and is valid. A hotkey carries a 32-bit
    /// tick, and its age is taken with unsigned wraparound. For example, a received low word of 100
    /// and a posted value of 4294967246 give an age of 150 ms.
    /// </summary>
    private DeckIngress CaptureDeckIngress(uint? hotkeyPosted = null)
    {
        lock (integrationIngressGate)
        {
            var received = Environment.TickCount64;
            if (hotkeyPosted is not { } posted) return new DeckIngress(deckInputEpoch, integrationTesting, received, true);
            var age = unchecked((int)((uint)received - posted));
            var postedAt = received - age;
            return new DeckIngress(deckInputEpoch, integrationTesting, postedAt,
                age is >= 0 and <= 2_000 && (deckInputEpoch == 0 || postedAt > deckModeChanged));
        }
    }
    /// <summary>
    /// Rejects input that is invalid, was stamped before an epoch change, or is older than 2
    /// seconds. In test mode every command except "status" is reported to the page instead of
    /// executed. The default clip shortcut marks a clip directly; everything else goes to
    /// InvokeDeckAsync.
    /// </summary>
    private async Task<string> DeliverDeckInputAsync(string command, DeckIngress ingress,
        bool defaultClipShortcut = false)
    {
        var current = CaptureDeckIngress();
        if (!ingress.Valid || current.Epoch != ingress.Epoch
            || Environment.TickCount64 - ingress.Received > 2_000) return "not_ready";
        if (ingress.Test && command != "status")
        {
            if (!CanUseApp || ContentFrame.Content is not Views.IntegrationsPage page
                || !DeckShortcuts.Commands.Contains(command)) return "not_ready";
            page.ReportTest(command);
            return "tested";
        }
        if (defaultClipShortcut)
        {
            await MarkClipAsync("shortcut");
            return "accepted";
        }
        return await InvokeDeckAsync(command);
    }
    internal string? IntegrationShortcut(string command) => deckShortcuts?.Value(command);
    internal bool IntegrationShortcutActive(string command)
        => deckShortcuts?.IsRegistered(command) == true;
    internal bool DefaultClipShortcutActive => hotkey?.Registered == true;
    internal bool IntegrationShortcutsEditable => deckShortcuts?.CanEdit == true;
    internal string? SaveIntegrationShortcut(string command, string text)
        => deckShortcuts is null
            ? "Shortcut registration is unavailable in this session."
            : deckShortcuts.Save(command, text);
    public void OpenIntegrations()
    {
        if (!CanUseApp) return;
        // Leaving a page with an unsaved trim may defer, passing this method as the continuation
        // to run once the user decides.
        if (ContentFrame.Content is not Views.IntegrationsPage && GuardTrimNavigation(OpenIntegrations))
            return;
        SelectDestination("integrations");
        // An already open Integrations page is reused, which keeps its test state.
        if (ContentFrame.Content is not Views.IntegrationsPage)
            ContentFrame.Content = new Views.IntegrationsPage(this);
        RefreshActivity();
    }
    /// <summary>
    /// The error shows only while the failed attempt matches the current connection generation and
    /// requested length. Reconnecting or choosing another length hides it without clearing the
    /// stored failure.
    /// </summary>
    public string ReplayLengthError => failedReplayLength is (var generation, var seconds)
        && generation == Capture.ConnectionGeneration && seconds == (Settings.ReplayLengthSeconds ?? -1)
        ? replayLengthError : "";
    public string ReplayLengthStatus
    {
        get
        {
            var desired = Settings.ReplayLengthSeconds;
            if (!Capture.IsConnected) return desired is { } requested
                ? $"{requested}-second buffer · Will apply when you connect to {CaptureAppName}."
                : "Choose a length, or keep your capture app’s current setting when you connect.";
            var buffer = Capture.ReplaySeconds;
            if (ReplayLengthError.Length > 0)
                return $"{desired} seconds requested · {buffer} seconds last confirmed. {ReplayLengthError}";
            if (desired is null) return $"{buffer}-second buffer · Current {CaptureAppName} setting.";
            if (desired == buffer) return $"{buffer}-second buffer · Synced to {CaptureAppName}.";
            return $"{desired} seconds requested · Will apply when capture stops and all outputs are idle. Current buffer: {buffer} seconds.";
        }
    }
    /// <summary>
    /// Validate throws before anything is saved. The replayLengthEdits semaphore serializes saves,
    /// and syncing runs after the semaphore is released.
    /// </summary>
    public async Task SetReplayLengthAsync(int seconds)
    {
        ReplayLength.Validate(seconds);
        await replayLengthEdits.WaitAsync();
        try
        {
            await UpdateSettingsAsync(current => current with { ReplayLengthSeconds = seconds });
            failedReplayLength = null; replayLengthError = "";
        }
        finally { replayLengthEdits.Release(); }
        await SyncReplayLengthAsync();
    }
    public async Task RetryReplayLengthAsync() { failedReplayLength = null; replayLengthError = ""; await SyncReplayLengthAsync(); }
    private async Task SyncReplayLengthAsync()
    {
        // WaitAsync(0) does not wait. If another capture lifecycle step holds the semaphore, this
        // sync is skipped rather than queued.
        if (!CanUseApp || !await captureLifecycle.WaitAsync(0)) return;
        try { await SyncReplayLengthCoreAsync(); }
        finally { captureLifecycle.Release(); }
    }
    private async Task SyncReplayLengthCoreAsync()
    {
        // Changing the length is attempted only while connected and idle, with a requested value
        // that differs from the current buffer.
        if (!Capture.IsConnected || Capture.IsLive || Capture.Busy || ObsWorkflow?.Pending == true
            || ObsWorkflow?.Busy == true || Settings.ReplayLengthSeconds is not { } seconds
            || seconds == Capture.ReplaySeconds) return;
        var attempt = (Capture.ConnectionGeneration, seconds);
        // An attempt that already failed for this generation and length is not retried until
        // either one changes or RetryReplayLengthAsync clears it.
        if (failedReplayLength == attempt) return;
        try
        {
            if (await Capture.SyncReplayLengthAsync(seconds, Path.Combine(App.Paths.Root,
                "ReplayLengthBackups")) == ReplayLengthSyncResult.Unavailable)
                throw new IOException($"Reconnect to {CaptureAppName}, then retry clip length.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            failedReplayLength = attempt; replayLengthError = exception.Message;
        }
    }
    public AdminReportingState Reporting { get; private set; } = null!;
    /// <summary>
    /// Uses reviewHttp when present and otherwise analysisHttp. The editor telemetry sink is
    /// installed only in local review, or outside smoke tests when telemetry is configured. Closing
    /// the window stops the timer before disposing.
    /// </summary>
    private void InitializeReporting()
    {
        Reporting = new(new AdminReportingClient(Inbox!, reviewHttp ?? analysisHttp));
        Reporting.Changed += RenderReportingBadge;
        reportingTimer.Tick += async (_, _) => await Reporting.RefreshAsync();
        reportingTimer.Start();
        if (IsAdminInboxReview || (!IsSmokeTest && telemetryConfiguration is not null))
            Telemetry.EditorEventSink = new EditorEventClient(Inbox!, () => TelemetryIdentity.Current?.AccountId).SendAsync;
        Closed += (_, _) => { reportingTimer.Stop(); Reporting.Dispose(); };
    }
    private void BindReporting()
    {
        if (Reporting is null) return;
        // Binding to null when the app is unusable or admin access is missing detaches reporting
        // from any account.
        Reporting.Bind(CanUseApp && AdminWork.HasAccess ? AccountOwner() : null);
        if (AdminWork.HasAccess) _ = Reporting.RefreshAsync();
    }
    private void RenderReportingBadge()
    {
        // Changed can be raised off the UI thread, so the call re-queues itself on the dispatcher
        // before touching controls.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(RenderReportingBadge);
            return;
        }
        AdminBadge.Text = Reporting.Badge;
        AdminBadge.Visibility = AdminBadge.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Returns true when the caller must stop navigating. While the discard dialog is open, all
    /// navigation is blocked. With an unsaved trim, the selection and tab checks are put back on
    /// the current page, and the confirmation runs the continuation later.
    /// </summary>
    internal bool GuardTrimNavigation(Action continuation)
    {
        if (trimGuardOpen) return true;
        if (ContentFrame.Content is not Views.ITrimDraftPage draft || !draft.HasUnsavedTrim) return false;
        SelectDestination("library");
        if (ContentFrame.Content is Views.LibraryPage libraryPage && libraryPage.IsLoaded)
            libraryPage.SyncEditorFocusLayout();
        ClipsTab.IsChecked = ContentFrame.Content is Views.LibraryPage;
        RecordingsTab.IsChecked = ContentFrame.Content is Views.RecordingsPage;
        _ = ConfirmDiscardTrimAsync(draft, continuation);
        return true;
    }
    private void InitializeTutorial()
    {
        // Overlay buttons drive the tutorial state, and each navigation re-evaluates the current
        // step.
        TutorialOverlay.NextRequested += async () => await ContinueTutorialAsync();
        TutorialOverlay.BackRequested += () => { Tutorial.Back(); RevealTutorialStep(); };
        TutorialOverlay.SkipRequested += async () => await SkipTutorialAsync();
        ContentFrame.Navigated += (_, _) => RefreshTutorial();
        Closed += (_, _) => StopTutorial();
    }
    internal void BeginTutorial()
    {
        if (!CanUseApp) return;
        Tutorial.Begin();
        OpenHome();
        RevealTutorialStep();
    }
    internal void TutorialWorkflowChosen(TutorialWorkflow workflow)
    {
        Tutorial.ChooseWorkflow(workflow);
        RefreshTutorial();
    }
    internal void TutorialAudioOpened()
    {
        Tutorial.NoteAudioOpened();
        RefreshTutorial();
    }
    internal void TutorialClipSaved()
    {
        Tutorial.NoteClipSaved();
        RefreshTutorial();
    }
    /// <summary>
    /// Importing a recording also selects the recording workflow, so the step counts even if no
    /// workflow was chosen before.
    /// </summary>
    internal void TutorialRecordingImported()
    {
        Tutorial.ChooseWorkflow(TutorialWorkflow.Recording);
        Tutorial.NoteRecordingImported();
        RefreshTutorial();
    }
}
