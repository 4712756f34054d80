/*
 * Tests AppUpdates with a scripted IUpdateSource whose fields record which calls reached it. The
 * flow is check, then download with progress, then apply either at once through Restart or later
 * through ApplyOnExit. Changed fires on status changes, so the shown list captures every status in
 * order. A failed download or a missing version must leave nothing ready, so neither apply path
 * reaches the source.
 */
using EvriTor.Core.Updates;

namespace EvriTor.Tests.Services;

/// <summary>AppUpdates with an IUpdateSource filled in by the test, as App fills it with VelopackUpdateSource.</summary>
public sealed class AppUpdatesTests
{
    sealed class Source : IUpdateSource
    {
        /// <summary>
        /// The version FindLatestAsync returns; null means no update.
        /// </summary>
        public string? Latest = "1.3.0";
        public Exception? DownloadFailure;
        public bool Downloaded, Restarted, AppliedOnExit;
        public Task<string> FindLatestAsync(CancellationToken token) => Task.FromResult(Latest!);
        public Task DownloadAsync(Action<int> progress, CancellationToken token)
        {
            if (DownloadFailure is not null) throw DownloadFailure;
            // Reports 40 twice. The shown list holds 40 once, so a repeated percentage adds no
            // status.
            progress(40); progress(40); progress(100);
            Downloaded = true;
            return Task.CompletedTask;
        }
        public void ApplyAndRestart() => Restarted = true;
        public void ApplyOnExit() => AppliedOnExit = true;
    }

    [Fact]
    public void OnlyInstalledNormalLaunchesCheck()
    {
        // The flag is whether the app is installed and the array holds the launch arguments. The
        // bare executable and the lone smoke-test flag both check, while a data-root override or
        // an uninstalled app does not.
        Assert.True(AppUpdates.ShouldCheck(true, ["EvriTor.exe"]));
        Assert.False(AppUpdates.ShouldCheck(false, ["EvriTor.exe"]));
        Assert.False(AppUpdates.ShouldCheck(true, ["EvriTor.exe", "--data-root", "D:\\profile"]));
        Assert.True(AppUpdates.ShouldCheck(true, ["--smoke-test"]));
    }

    [Fact]
    public async Task AFoundUpdateIsDownloadedAndAppliedOnlyWhenNothingBlocks()
    {
        var source = new Source();
        var log = new List<string>();
        var updates = new AppUpdates(source, log.Add);
        var shown = new List<string>();
        updates.Changed += () => shown.Add(updates.Status);

        await updates.CheckAsync(default);
        Assert.Equal(("1.3.0", "EvriTor 1.3.0 is ready. Restart to update.", null, false), (updates.ReadyVersion, updates.Status, updates.DownloadPercent, updates.Checking));
        Assert.Equal(["Checking for updates…", "EvriTor 1.3.0 is available. Downloading… 0%", "EvriTor 1.3.0 is available. Downloading… 40%",
            "EvriTor 1.3.0 is available. Downloading… 100%", "EvriTor 1.3.0 is ready. Restart to update."], shown);

        // With this blocker Restart returns false and the source is not asked to restart; with all
        // four flags false it proceeds.
        Assert.False(updates.Restart(AppUpdates.RestartBlocker(false, true, true, false)));
        Assert.False(source.Restarted);
        Assert.True(updates.Restart(AppUpdates.RestartBlocker(false, false, false, false)));
        // ApplyOnExit still reaches the source after a restart. The log stays empty because
        // nothing failed.
        updates.ApplyOnExit();
        Assert.Equal((true, true, 0), (source.Restarted, source.AppliedOnExit, log.Count));
    }

    [Fact]
    public async Task FailuresLeaveNothingToApply()
    {
        var source = new Source { DownloadFailure = new IOException("disk full") };
        var log = new List<string>();
        var updates = new AppUpdates(source, log.Add);

        // PrepareLaunchAsync returns false when the download throws, and the exception text is
        // logged once.
        Assert.False(await updates.PrepareLaunchAsync(default));
        Assert.Equal(("Couldn't download EvriTor 1.3.0.", null), (updates.Status, updates.ReadyVersion));
        Assert.Contains("disk full", Assert.Single(log));

        source.Latest = null;
        // With no latest version the status is "Up to date.", and ApplyOnExit then never reaches
        // the source.
        await updates.CheckAsync(default);
        updates.ApplyOnExit();
        Assert.Equal(("Up to date.", false, false), (updates.Status, source.Restarted, source.AppliedOnExit));
    }
}
