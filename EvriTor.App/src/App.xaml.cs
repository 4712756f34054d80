using EvriTor.Core;
using EvriTor.Core.Onboarding;
using EvriTor.Core.Telemetry;
using EvriTor.Core.Updates;
using Microsoft.UI.Xaml;
using Velopack;

namespace EvriTor.App;

/// <summary>
/// Reads the command line, prepares the profile folder, crash reports and tutorial state, runs the
/// startup update check when it is allowed, and opens the main window.
/// </summary>
public partial class App : Application
{
    public static AppPaths Paths { get; private set; } = AppPaths.ForCurrentUser();
    public static CrashReports Crashes { get; private set; } = null!;
    public static TutorialStore Tutorial { get; private set; } = null!;
    internal static AdminInboxReview? InboxReview { get; private set; }
    public static string Version { get; } = typeof(App).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    private static string ReleaseVersion => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    private static bool releaseNotice;
    private MainWindow? window;

    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The value after <paramref name="name"/> on the command line, or null. The first argument is
    /// the executable path and is never read as an option.
    /// </summary>
    internal static string? Option(string[] arguments, string name)
    {
        var index = arguments.Length < 2 ? -1 : Array.IndexOf(arguments, name, 1);
        return index > 0 && index + 1 < arguments.Length ? arguments[index + 1] : null;
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var arguments = Environment.GetCommandLineArgs();
        // Local Inbox review runs in its own profile beside its configuration; --data-root points
        // any other run at another profile folder.
        var review = Option(arguments, "--admin-inbox-review");
        if (review is not null)
        {
            InboxReview = AdminInboxReview.Load(review);
            Paths = new(InboxReview.DataRoot);
        }
        else if (Option(arguments, "--data-root") is { } dataRoot)
        {
            Paths = new(dataRoot);
        }
        Crashes = new(Path.Combine(Paths.Root, "Crashes"));
        Tutorial = new(Paths.Root);
        // The tutorial and the release notice both tell a new profile from an existing one by whether
        // the folder is empty, so that is read once, before the tutorial writes into it.
        var fresh = !Directory.Exists(Paths.Root) || !Directory.EnumerateFileSystemEntries(Paths.Root).Any();
        await Tutorial.InitializeAsync();
        if (fresh) ReleaseNotice.TryClaim(Paths.Root, ReleaseVersion);
        else releaseNotice = ReleaseNotice.Prepare(Paths.Root, ReleaseVersion);
        Crashes.RecoverUncleanExit(Version);
        Crashes.MarkRunning(Version);
        UnhandledException += (_, failure) => Crashes.Write(failure.Exception, "unhandled", Version);

        AppUpdates? updates = null;
        StartupUpdateWindow? updating = null;
        var manager = new UpdateManager(AppUpdates.Feed);
        if (AppUpdates.ShouldCheck(manager.IsInstalled, arguments))
        {
            updates = new(new VelopackUpdateSource(manager), message => MainWindow.LogTo("updates.log", message));
            updating = new StartupUpdateWindow(updates);
            // True means the update is being applied and the app restarts into the new version.
            if (await updating.RunAsync()) return;
        }
        // Inbox review is a local test session, so without --smoke-test its results go beside the
        // review configuration.
        var smokeDirectory = Option(arguments, "--smoke-test")
            ?? (review is null ? null : Path.GetDirectoryName(Path.GetFullPath(review)));
        window = new MainWindow(smokeDirectory, arguments.Skip(1).Contains("--verify-telemetry-live"), updates);
        window.Closed += (_, _) => Crashes.MarkCleanExit();
        window.Activate();
        // The update window closes only once the main window is open.
        updating?.Finish();
    }

    /// <summary>
    /// True at most once per run, when this launch upgraded an existing profile into the release
    /// that carries the notice; claiming writes the marker, so later launches stay quiet.
    /// </summary>
    public static bool ClaimReleaseNotice()
    {
        if (!releaseNotice) return false;
        releaseNotice = false;
        return ReleaseNotice.TryClaim(Paths.Root, ReleaseVersion);
    }
}
