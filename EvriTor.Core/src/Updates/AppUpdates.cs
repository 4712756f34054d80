/*
 * Tracks the app's self-update cycle. CheckAsync asks the IUpdateSource for a newer version,
 * downloads it while reporting progress, and records it in ReadyVersion. Restart or ApplyOnExit
 * then hand over to the source to install it. Status, DownloadPercent and Checking are display
 * state, and Changed is raised after they change. RestartBlocker returns the first reason, in
 * priority order, that a restart must wait, and a null result lets Restart proceed.
 */
using System.Net.Http.Headers;

#pragma warning disable CA1303
namespace EvriTor.Core.Updates;

public sealed class AppUpdates(IUpdateSource source, Action<string> log)
{
    public const string Feed = "https://updates.example-vendor.example/";
    private bool checking;
    public string Status { get; private set; } = "Not checked yet.";
    public string? ReadyVersion { get; private set; }
    public int? DownloadPercent { get; private set; }
    public bool Checking => checking;
    public event Action? Changed;

    /// <summary>
    /// The first argument is skipped. Checks run only for an installed app launched without any of
    /// the listed flags.
    /// </summary>
    public static bool ShouldCheck(bool installed, IReadOnlyList<string> arguments) =>
        installed && !arguments.Skip(1).Any(argument => argument is "--smoke-test" or
            "--data-root" or "--verify-telemetry-live" or "--admin-inbox-review");

    public static string? RestartBlocker(bool captureLive, bool captureBusy,
        bool recordingJobRunning, bool libraryWorking) =>
        captureLive ? "Stop capture to restart and update." :
        captureBusy ? "Wait for the clip to finish saving." :
        recordingJobRunning ? "Pause or finish the recording analysis first." :
        libraryWorking ? "Wait for the export or transcript to finish." :
        null;

    public async Task CheckAsync(CancellationToken token)
    {
        // Returns at once while a check is running or once a version has been downloaded.
        if (checking || ReadyVersion is not null) return;
        checking = true;
        Status = "Checking for updates…";
        Changed?.Invoke();
        string? version = null;
        try
        {
            version = await source.FindLatestAsync(token);
            if (version is null)
                Status = "Up to date.";
            else
            {
                // Reporting 0 before the download starts makes the status name the new version
                // right away.
                ReportDownload(version, 0);
                await source.DownloadAsync(percent => ReportDownload(version, percent), token);
                ReadyVersion = version;
                Status = "EvriTor " + version + " is ready. Restart to update.";
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Status = "Not checked yet.";
        }
        catch (Exception ex)
        {
            Status = version is null
                ? "Couldn't check for updates."
                : "Couldn't download EvriTor " + version + ".";
            log(ex.ToString());
        }
        finally
        {
            // DownloadPercent is cleared in every outcome, so the next ReportDownload raises
            // Changed even for 0.
            checking = false;
            DownloadPercent = null;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// If a version is ready, this restarts at once with no blocker. It returns true only when the
    /// source's apply-and-restart call returned, so false means the current version should go on
    /// launching.
    /// </summary>
    public async Task<bool> PrepareLaunchAsync(CancellationToken token)
    {
        await CheckAsync(token);
        if (token.IsCancellationRequested || ReadyVersion is null) return false;
        try { return Restart(null); }
        catch (Exception ex)
        {
            Status = "Couldn't apply the update. Opening the installed version.";
            log(ex.ToString());
            Changed?.Invoke();
            return false;
        }
    }

    private void ReportDownload(string version, int percent)
    {
        // Values are clamped, so -5 shows as 0 and 140 as 100. Repeats are dropped, so reports of
        // 37, 37, 38 raise Changed twice.
        percent = Math.Clamp(percent, 0, 100);
        if (DownloadPercent == percent) return;
        DownloadPercent = percent;
        Status = $"EvriTor {version} is available. Downloading… {percent}%";
        Changed?.Invoke();
    }

    public bool Restart(string? blocker)
    {
        if (ReadyVersion is null || blocker is not null) return false;
        source.ApplyAndRestart();
        return true;
    }

    /// <summary>
    /// Errors are logged and swallowed, so a failed apply does not interrupt exit.
    /// </summary>
    public void ApplyOnExit()
    {
        if (ReadyVersion is null) return;
        try { source.ApplyOnExit(); }
        catch (Exception ex) { log(ex.ToString()); }
    }
}
