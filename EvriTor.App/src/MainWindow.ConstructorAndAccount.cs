/*
 * Builds and connects the window's services in the constructor: account and admin clients,
 * telemetry, the clip library stores, highlight analysis, capture, editing, transcription and the
 * recording job pipeline. Smoke-test, account-verification and admin-inbox-review modes swap in
 * test handlers, blocked clients or fixed identities along the way. It then builds the UI,
 * subscribes to service events, and registers an ordered teardown for when the window closes.
 * Account changes flow through OnAccountChanged, which rebinds the admin clients and the telemetry
 * identity, and starts a sign-out when access is lost while the main layout is showing. The
 * accountTransition flag keeps sign-out from re-entering, and SelectDestination keeps the
 * navigation tabs in step with the open page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using EvriTor.App.Views;
using EvriTor.Core;
using EvriTor.Core.AdminInbox;
using EvriTor.Core.AdminWork;
using EvriTor.Core.Accounts;
using EvriTor.Core.Clips;
using EvriTor.Core.Highlights;
using EvriTor.Core.Media;
using EvriTor.Core.Obs;
using EvriTor.Core.Onboarding;
using EvriTor.Core.Admin;
using EvriTor.Core.Speech;
using EvriTor.Core.Telemetry;
using EvriTor.Core.Updates;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI;
using WinRT.Interop;

namespace EvriTor.App;

public sealed partial class MainWindow : Window
{
    readonly CancellationTokenSource issueLifetime = new();
    readonly Dictionary<string, DateTimeOffset> recentIssues = [];
    readonly CueSound cueSound = new();
    readonly object integrationIngressGate = new();
    /// <summary>
    /// A count of one lets only one caller hold this semaphore at a time.
    /// </summary>
    readonly SemaphoreSlim replayLengthEdits = new(1);
    string replayLengthError = "";
    /// <summary>
    /// Ticks every 30 seconds.
    /// </summary>
    readonly DispatcherTimer reportingTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    public TutorialSession Tutorial { get; } = new();
    readonly AppSettingsEditor settingsEditor = new(new(App.Paths.SettingsFile));
    readonly Stopwatch startup = Stopwatch.StartNew();
    /// <summary>
    /// Ticks once a second into OnTick; it is started at the end of the constructor and stopped
    /// when the window closes.
    /// </summary>
    readonly DispatcherTimer captureTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on whichever thread
    /// completes the task.
    /// </summary>
    readonly TaskCompletionSource settingsReady =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    public MediaTools MediaTools { get; } = new(Path.Combine(App.Paths.Root, "Tools"), null);
    public SpeechTools SpeechTools { get; } = new(Path.Combine(App.Paths.Root, "Tools"), null);
    public TelemetryIdentitySource TelemetryIdentity { get; } = new();
    /// <summary>
    /// Not readonly because the constructor may replace it in account-verification or inbox-review
    /// mode. Redirects and cookies are turned off.
    /// </summary>
    HttpClient accountHttp = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
    /// <summary>
    /// SignOutAccountAsync holds this while it turns voice off and stops capture, so those steps
    /// cannot interleave with other holders.
    /// </summary>
    readonly SemaphoreSlim captureLifecycle = new(1);
    readonly HttpClient telemetryHttp = new(new HttpClientHandler { AllowAutoRedirect = false });
    /// <summary>
    /// Cleared on sign-out together with LatestMark and SessionStarted.
    /// </summary>
    readonly HashSet<string> sessionClipIds = [];
    readonly SemaphoreSlim voiceOperation = new(1);
    /// <summary>
    /// Cancelled when the window closes.
    /// </summary>
    readonly CancellationTokenSource voiceLifetime = new();
    string voiceStatus = "Voice capture is off.";
    string lastHeard = "";
    string lastVoiceWarning = "";

    public MainWindow(
        string smokeDirectory,
        bool liveTelemetryVerification = false,
        AppUpdates startupUpdates = null)
    {
        this.smokeDirectory = smokeDirectory;
        this.liveTelemetryVerification = liveTelemetryVerification;
        // The default client is disposed before it is replaced. If both modes are on, the
        // inbox-review client wins because it is assigned last.
        if (VerifyAccounts)
        {
            accountHttp.Dispose();
            accountHttp = new(new AccountTestHandler());
        }
        if (IsAdminInboxReview)
        {
            accountHttp.Dispose();
            accountHttp = AdminInboxReview.BlockAccounts();
        }
        // Firebase Web identifiers identify the EvriTor project. Administrative authority remains server-side.
        string clientText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "firebase-client.json"));
        // Deserialize returns null for a JSON literal null, and that case is turned into
        // InvalidDataException. A missing file already throws from ReadAllText.
        FirebaseClientConfiguration client = JsonSerializer.Deserialize<FirebaseClientConfiguration>(
            clientText,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidDataException("Firebase client configuration is missing.");
        // The account service and the Firebase auth client share accountHttp. Admin obtains its
        // gateway tokens from the account.
        Account = new(accountHttp, new ProtectedAccountSessionStore(App.Paths.Root), new FirebaseAuthClient(accountHttp, client));
        Admin = new(new AdminClient(accountHttp, Account.GetGatewayAccessAsync));
        // reviewHttp is only assigned here, so outside review mode each later `reviewHttp ?? ...`
        // falls back to the other client.
        if (IsAdminInboxReview)
        {
            reviewHttp = App.InboxReview.CreateClient();
        }
        AdminWork = new(new AdminWorkClient(
            reviewHttp ?? accountHttp,
            IsAdminInboxReview ? AdminInboxReview.Access : Account.GetBackendAccessAsync));
        // This identity can still be replaced below by a development identity, and that only
        // happens when a transport exists.
        if (IsSmokeTest)
        {
            TelemetryIdentity.Set(new("native-smoke-test", true));
        }
        ITelemetryTransport telemetryTransport = null;
        // Takes the configuration file path, an environment-variable lookup and a built-in
        // fallback from the assembly. The result may be null, which is checked below.
        telemetryConfiguration = TelemetryConfiguration.Load(
                Path.Combine(AppContext.BaseDirectory, "posthog.json"),
                System.Environment.GetEnvironmentVariable,
                TelemetryConfiguration.BuiltIn(typeof(MainWindow).Assembly));
        // Outside live verification, smoke tests never get a transport. A null configuration also
        // leaves the transport null, so telemetry is built without a sender.
        if (!IsSmokeTest || liveTelemetryVerification)
        {
            TelemetryConfiguration configuration = telemetryConfiguration;
            if (configuration is not null)
            {
                telemetryTransport = new PostHogTransport(
                    telemetryHttp,
                    new(configuration.Host),
                    configuration.ProjectToken);
            }
        }
        if (telemetryTransport is not null)
        {
            TelemetryIdentity? development =
                EvriTor.Core.Telemetry.TelemetryIdentity.ForDevelopment(telemetryConfiguration?.TestId);
            if (development is not null)
            {
                TelemetryIdentity.Set(development);
            }
        }
        // Fails fast unless a transport exists and the current AccountId starts with "local-dev-".
        // A null identity makes the comparison yield null, and null != true, so that case throws
        // too.
        if (liveTelemetryVerification &&
            (telemetryTransport is null ||
                TelemetryIdentity.Current?.AccountId.StartsWith(
                    "local-dev-",
                    StringComparison.Ordinal) != true))
        {
            throw new InvalidOperationException(
                "Live telemetry verification requires confirmed project configuration and a local development identity.");
        }
        // Falls back to "unknown" when the assembly has no version.
        Telemetry = new(
            new(Path.Combine(App.Paths.Root, "telemetry.sqlite")),
            TelemetryIdentity,
            typeof(MainWindow).Assembly.GetName().Version?.ToString() ?? "unknown",
            telemetryTransport,
            null,
            LogTelemetry);
        string testSettingsPath = smokeDirectory is null
                ? null
                : Path.Combine(smokeDirectory, "obs-test.json");
        // Test options are read only when the file exists in the smoke directory. Otherwise
        // ObsTest stays null.
        if (testSettingsPath is not null && File.Exists(testSettingsPath))
        {
            ObsTest = JsonSerializer.Deserialize<ObsTestOptions>(File.ReadAllText(testSettingsPath));
        }
        string streamlabsTestSettingsPath = smokeDirectory is null
                ? null
                : Path.Combine(smokeDirectory, "streamlabs-test.json");
        if (streamlabsTestSettingsPath is not null && File.Exists(streamlabsTestSettingsPath))
        {
            StreamlabsTest = JsonSerializer.Deserialize<StreamlabsTestOptions>(
                File.ReadAllText(streamlabsTestSettingsPath));
        }
        // With OBS test options, detection is skipped and the list holds a single installation
        // built from those options.
        ObsInstallations = ObsTest is null
            ? ObsSetup.Detect()
            : [new(
                ObsTest.Executable,
                ObsTest.ConfigDirectory,
                true)];
        // Clips, analysis, issues, ratings and feedback all use library.sqlite, and each store is
        // initialized before any service uses it.
        Clips = new(Path.Combine(App.Paths.Root, "library.sqlite"));
        Clips.Initialize();
        AnalysisStore analysisStore = new(Path.Combine(App.Paths.Root, "library.sqlite"));
        analysisStore.Initialize(recoverInterrupted: true);
        // In smoke tests, analysis requests go to HighlightTestHandler instead of the network.
        analysisHttp = IsSmokeTest
                ? new(new HighlightTestHandler())
                : new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
                {
                    // Transcription progress is bounded independently; avoid a second total request ceiling here.
                    Timeout = Timeout.InfiniteTimeSpan,
                };
        // Stays null in a plain smoke test, so Ratings and Feedback are built without a remote
        // records client.
        AccountRecordsClient accountRecords = IsAdminInboxReview
            ? new AccountRecordsClient(reviewHttp, AdminInboxReview.Access)
            : IsSmokeTest ? null : new(analysisHttp, Account.GetBackendAccessAsync);
        Inbox = new(
            reviewHttp ?? analysisHttp,
            IsAdminInboxReview ? AdminInboxReview.Access : Account.GetReportingAccessAsync);
        // Smoke tests get no inbox unless admin inbox review is active.
        Issues = new(
            Path.Combine(App.Paths.Root, "library.sqlite"),
            IsSmokeTest && !IsAdminInboxReview ? null : Inbox);
        Issues.Initialize();
        Ratings = new(Path.Combine(App.Paths.Root, "library.sqlite"), accountRecords);
        Ratings.Initialize();
        Feedback = new(Path.Combine(App.Paths.Root, "library.sqlite"), accountRecords);
        Feedback.Initialize();
        // Smoke tests analyze locally with a fixed test key. They require an online account only
        // in verify mode. Every other run uses the hosted analysis client.
        if (IsSmokeTest)
        {
            Analysis = new LocalAnalysisService(
                    analysisStore,
                    new OpenAiHighlightAnalyzer(analysisHttp, () => "test-only"),
                    AnalysisOwner,
                    Telemetry,
                    token => VerifyAccounts ? Account.RequireOnlineAsync(token) : Task.CompletedTask);
        }
        else
        {
            HostedAnalysisStore hostedStore = new(Path.Combine(App.Paths.Root, "library.sqlite"));
            hostedStore.Initialize();
            Analysis = new HostedAnalysisService(
                hostedStore,
                new HostedAnalysisClient(analysisHttp, Account.GetBackendAccessAsync),
                AnalysisOwner,
                Telemetry);
        }
        Capture = new(Clips, App.Paths.Library, new MediaClipValidator(), telemetry: Telemetry);
        Capture.MarkAccepted += OnMarkAccepted;
        // The export folder is passed as a lambda, so later changes to Settings take effect
        // without rebuilding the editor.
        Editing = new(
            Clips,
            new(MediaTools.Ffmpeg, MediaTools.Ffprobe),
            App.Paths.Library,
            () => Settings.ExportFolder);
        Transcription = new(SpeechTools, MediaTools, Clips, Path.Combine(App.Paths.Root, "SpeechWork"));
        Highlights = new(Clips, MediaTools, Transcription, Path.Combine(App.Paths.Root, "AnalysisWork"), App.Paths.Library, Telemetry);
        // Each job runs in order: checkpoint, install video support, install speech support,
        // checkpoint again, then analyze. Download progress is formatted with P0, so 0.42 shows as
        // a whole percentage. Only transcription progress fills report's completed and total
        // seconds. Single throws if the recording id matches no recording or matches more than
        // one.
        RecordingJobs = new(
            Clips,
            async (job, report, checkpoint, token) =>
            {
                checkpoint();
                await MediaTools.InstallAsync(
                new InlineProgress<double>(value =>
                report($"Downloading video support · {value:P0}", null, null)),
                token);
                await SpeechTools.InstallAsync(
                new InlineProgress<string>(message => report(message, null, null)),
                token);
                checkpoint();
                Recording recording = Clips.Recordings().Single(item => item.Id == job.RecordingId);
                await Highlights.AnalyzeAsync(
                    recording,
                    Analysis,
                    new InlineProgress<string>(message => report(message, null, null)),
                    token,
                    job.Options,
                    checkpoint,
                    new InlineProgress<TranscriptionProgress>(progress =>
                        report(progress.Message, progress.CompletedSeconds, progress.TotalSeconds)),
                    job.AnalysisId,
                    job.RetryConfirmed);
            });
        Updates = startupUpdates;
        if (Updates is not null)
        {
            Updates.Changed += RefreshUpdate;
        }
        // Must run before the code below touches XAML elements such as StudioTitleBar, Root and
        // AccountHost.
        InitializeComponent();
        InitializeTutorial();
        InitializeReporting();
        Account.Changed += OnAccountChanged;
        Admin.Changed += OnAdminChanged;
        AdminWork.Changed += OnAdminChanged;
        RecordingJobs.Changed += RefreshActivity;
        RecordingJobs.Changed += OnAnalysisIssueChanged;
        AppWindow.Closing += OnClosing;
        Closed += (_, _) => StopIssueReporting();
        Title = "EvriTor";
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(StudioTitleBar);
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "EvriTor.ico"));
        Root.ActualThemeChanged += (_, _) => UpdateCaptionColors();
        UpdateCaptionColors();
        // Caps the size at 1200×900 and leaves 48 px of the work area free in each direction. For
        // example, a 1366×728 work area gives 1200×680.
        var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        AppWindow.Resize(new(Math.Min(1200, area.Width - 48), Math.Min(900, area.Height - 48)));
        // Plain smoke tests skip the account page and go straight to the main layout.
        if (IsSmokeTest && !VerifyAccounts)
        {
            CompleteSignIn();
        }
        else
        {
            AccountHost.Content = new AccountPage(this);
        }
        // The hotkey is registered in normal runs, and in smoke tests only when OBS or Streamlabs
        // test options were loaded.
        if (smokeDirectory is null || ObsTest is not null || StreamlabsTest is not null)
        {
            hotkey = new(
                WindowNative.GetWindowHandle(this),
                posted => DeliverDeckInputAsync("evritor", CaptureDeckIngress(posted), true));
        }
        if (smokeDirectory is null)
        {
            // The QA pipe name is used only if it has 1–100 characters, all ASCII letters, digits,
            // '.', '-' or '_'. An unset or invalid value falls back to the default name.
            string requestedStreamDeckPipe =
                Environment.GetEnvironmentVariable("EVRITOR_STREAMDECK_QA_PIPE");
            deckBridge = new(
                DispatchDeckAsync,
                requestedStreamDeckPipe is { Length: > 0 and <= 100 } &&
                requestedStreamDeckPipe.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_')
                    ? requestedStreamDeckPipe
                    : "EvriTor.StreamDeck.v1");
            deckShortcuts = DeckShortcuts.Register(
                WindowNative.GetWindowHandle(this),
                App.Paths.Root,
                (command, posted) => DeliverDeckInputAsync(command, CaptureDeckIngress(posted), false));
        }
        captureTimer.Tick += OnTick;
        captureTimer.Start();
        // Synchronous shutdown comes first: unhook and dispose the admin clients, apply any
        // pending update, cancel voice and the microphone test, interrupt jobs, stop the timer,
        // and dispose the input sources. After that, voice, capture and telemetry are shut down
        // with awaits. The telemetry transport's HttpClient is disposed only after telemetry
        // itself.
        Closed += async (_, _) =>
        {
            AdminWork.Changed -= OnAdminChanged;
            AdminWork.Dispose();
            Admin.Changed -= OnAdminChanged;
            Admin.Dispose();
            Updates?.ApplyOnExit();
            voiceLifetime.Cancel();
            microphoneTest?.Cancel();
            RecordingJobs.Pause(interrupt: true);
            captureTimer.Stop();
            hotkey?.Dispose();
            deckBridge?.Dispose();
            EndIntegrationTest();
            deckShortcuts?.Dispose();
            await SetVoiceAsync(false, 0, false, false);
            cueSound.Dispose();
            await Capture.DisposeAsync();
            await Telemetry.DisposeAsync();
            telemetryHttp.Dispose();
            accountHttp.Dispose();
            analysisHttp.Dispose();
        };

        // Outside plain smoke tests, analysis belongs to the signed-in user's usage scope. With no
        // user, it throws an AiAnalysisException with code "signed_out".
        string AnalysisOwner()
        {
            if (!IsSmokeTest || VerifyAccounts)
            {
                return Account.User?.UsageScope
                    ?? throw new AiAnalysisException("signed_out", "Sign in before analyzing a recording.", false);
            }
            return "native-smoke-test";
        }
    }

    private void OnAccountChanged()
    {
        // Account events can arrive off the UI thread. The handler re-queues itself onto the
        // dispatcher before touching UI or bindings.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(OnAccountChanged);
            return;
        }
        if (IsSmokeTest && !VerifyAccounts)
        {
            return;
        }
        // The owner is set only while the account has access. The admin clients are unbound while
        // offline or when the app can't be used.
        string owner = Account.HasAccess ? Account.User?.FirebaseUid : null;
        Admin.Bind(!IsSmokeTest && CanUseApp && !Account.IsOffline ? owner : null);
        AdminWork.Bind(!IsSmokeTest && CanUseApp && !Account.IsOffline ? owner : null);
        // && binds tighter than ||, so the identity is flagged as test when running a smoke test
        // or when the configuration IsTest.
        TelemetryIdentity.Set(owner is null
            ? null
            : new(owner, !IsSmokeTest && telemetryConfiguration?.IsTest == true || IsSmokeTest));
        // Locks only when access was lost while the main layout is visible and no sign-out is
        // already running. The task is not awaited.
        if (!Account.HasAccess && PageLayout.Visibility == Visibility.Visible && !accountTransition)
        {
            LockAccountAsync();
        }
    }

    /// <summary>
    /// Because this runs unawaited, every exception is caught here. Its page message is written
    /// after SignOutAccountAsync's finally has already called Ready.
    /// </summary>
    async Task LockAccountAsync()
    {
        try
        {
            await SignOutAccountAsync();
        }
        catch (AccountException exception)
        {
            if (AccountHost.Content is AccountPage page)
            {
                page.Ready(exception.Message);
            }
        }
        catch
        {
            if (AccountHost.Content is AccountPage page)
            {
                page.Ready("Couldn't finish stopping local work. Retry sign-out.");
            }
        }
    }

    internal void CompleteSignIn()
    {
        // Does nothing unless the app can be used. Otherwise it swaps the account host for the
        // main layout and opens Home.
        if (!CanUseApp)
        {
            return;
        }
        AccountHost.Content = null;
        AccountHost.Visibility = Visibility.Collapsed;
        PageLayout.Visibility = MainActions.Visibility = MainNavigation.Visibility = Visibility.Visible;
        OpenHome();
        if (Account.IsOffline)
        {
            ShowCaptureError(Account.Notice ?? "Offline account: local tools are available.");
        }
    }

    internal async Task CompleteSignInAsync(bool explicitSignIn)
    {
        if (!CanUseApp)
        {
            return;
        }
        // Bindings and the telemetry identity are set before the layout is shown and before the
        // authenticated-opening event is sent.
        OnAccountChanged();
        CompleteSignIn();
        // Ratings sync and the admin access check run without being awaited. Crash issues are
        // queued before FlushIssues runs.
        if (AccountOwner() is { } owner)
        {
            _ = SyncRatingsAsync(owner);
        }
        _ = CheckAdminAccessAsync();
        await Telemetry.AuthenticatedOpeningAsync(explicitSignIn);
        await QueueCrashIssuesAsync();
        FlushIssues();
        _ = Telemetry.SendPendingCrashesAsync(App.Crashes);
        StartTutorialAsync(false);
        if (!IsSmokeTest)
        {
            // A deliberate crash, thrown only outside smoke tests, with test configuration, and
            // when EVRITOR_TEST_CRASH is exactly "1".
            if ((telemetryConfiguration?.IsTest ?? false) &&
                Environment.GetEnvironmentVariable("EVRITOR_TEST_CRASH") == "1")
            {
                throw new InvalidOperationException("Development crash test.");
            }
        }
    }

    /// <summary>
    /// The task is discarded by its caller, so every failure is swallowed here and never surfaces
    /// as an unobserved exception.
    /// </summary>
    private async Task SyncRatingsAsync(string owner)
    {
        try
        {
            await Ratings.SyncPendingAsync(owner, CancellationToken.None);
        }
        catch
        {
        }
    }

    public async Task SignOutAccountAsync()
    {
        // A second call during a sign-out returns immediately.
        if (accountTransition)
        {
            return;
        }
        accountTransition = true;
        SignOutPending = true;
        StopTutorial();
        Admin.Bind(null);
        AdminWork.Bind(null);
        EndIntegrationTest();
        // The account page is shown before the async shutdown starts, so the main layout stays
        // hidden even if a later step throws.
        AccountHost.Visibility = Visibility.Visible;
        PageLayout.Visibility = MainActions.Visibility = MainNavigation.Visibility = Visibility.Collapsed;
        ContentFrame.Content = null;
        AccountHost.Content = new AccountPage(this);
        try
        {
            microphoneTest?.Cancel();
            if (ObsWorkflow is not null)
            {
                await ObsWorkflow.CancelAsync();
            }
            // Jobs and the OBS workflow are stopped before the capture lifecycle lock is taken.
            await RecordingJobs.PauseForListeningAsync();
            await captureLifecycle.WaitAsync();
            try
            {
                await SetVoiceAsync(false, 0, false, false);
                await Capture.StopAsync();
            }
            finally
            {
                captureLifecycle.Release();
            }
            // Session state is cleared only after capture has stopped, and the account is signed
            // out last. SignOutPending stays true if any step throws.
            sessionClipIds.Clear();
            LatestMark = null;
            SessionStarted = null;
            await Account.SignOutAsync();
            SignOutPending = false;
        }
        catch (Exception exception)
        {
            if (AccountHost.Content is AccountPage page)
            {
                page.Ready(exception is AccountException
                    ? exception.Message
                    : "Couldn't finish stopping local work. Retry sign-out.");
            }
            throw;
        }
        finally
        {
            Telemetry.ListeningStopped();
            TelemetryIdentity.Set(null);
            accountTransition = false;
            if (AccountHost.Content is AccountPage page)
            {
                page.Ready(Account.Notice);
            }
        }
    }

    static void LogTelemetry(string message)
    {
        LogTo("telemetry.log", message);
    }

    internal static void LogTo(string file, string message)
    {
        // The lock serializes writers across threads. Once a log passes 128 KiB (131072 bytes), it
        // is emptied before the next append instead of being rotated.
        lock (logGate)
        {
            Directory.CreateDirectory(App.Paths.Logs);
            string path = Path.Combine(App.Paths.Logs, file);
            if (File.Exists(path) && new FileInfo(path).Length > 128 * 1024)
            {
                File.WriteAllText(path, "");
            }
            File.AppendAllText(path, message + Environment.NewLine);
        }
    }

    void SelectDestination(string destination)
    {
        // Leaving the admin area clears the loaded admin report or work content. Leaving
        // Integrations ends any running integration test.
        if (destination != "admin" && ContentFrame.Content is AdminPage or AdminInboxPage)
        {
            Admin.ClearReport();
        }
        if (destination != "admin" && ContentFrame.Content is AdminWorkPage)
        {
            AdminWork.ClearContent();
        }
        if (destination != "integrations")
        {
            EndIntegrationTest();
        }
        // Exactly one tab is checked for a known destination, and the library header shows only on
        // Library.
        IntegrationsTab.IsChecked = destination == "integrations";
        AdminTab.IsChecked = destination == "admin";
        HomeTab.IsChecked = destination == "home";
        LibraryTab.IsChecked = destination == "library";
        SettingsTab.IsChecked = destination == "settings";
        FeedbackTab.IsChecked = destination == "feedback";
        LibraryHeader.Visibility = destination == "library" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each tab handler forwards to the matching Open method.
    /// </summary>
    void OnAdminTab(object sender, RoutedEventArgs args)
    {
        OpenAdmin();
    }

    void OnHomeTab(object sender, RoutedEventArgs args)
    {
        OpenHome();
    }

    void OnIntegrationsTab(object sender, RoutedEventArgs args)
    {
        OpenIntegrations();
    }

    void OnLibraryTab(object sender, RoutedEventArgs args)
    {
        OpenLibrary();
    }

    void OnSettingsTab(object sender, RoutedEventArgs args)
    {
        OpenSettings();
    }

    void OnFeedbackTab(object sender, RoutedEventArgs args)
    {
        OpenFeedbackCore(true);
    }
}
