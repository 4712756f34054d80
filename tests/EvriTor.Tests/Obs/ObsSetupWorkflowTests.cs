/*
 * Drives ObsSetupWorkflow through a scripted IObsSetupHost and a TestClock that moves only when a
 * test advances it. The tests call StartAsync, RefreshAsync, Restart and CancelAsync in turn and
 * read Phase, Message and the host's recorded calls after each one. One case is an OBS host that
 * is opened, waited for, flagged as slow, then restarted once a disabled connection is blamed.
 * Another cancels while preparation is running. The third uses a host without restart support that
 * waits through startup errors and busy outputs and fails once it is closed. Where telemetry is
 * attached, a single finish event is checked.
 */
using EvriTor.Core.Obs;
using EvriTor.Core.Telemetry;

namespace EvriTor.Tests.Obs;

public sealed class ObsSetupWorkflowTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("evritor-setup-").FullName;
    readonly TestClock clock = new(DateTimeOffset.UnixEpoch);

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>OBS (restartable) or Streamlabs (not restartable, with startup errors) as the App's setup hosts present them.</summary>
    sealed class Host(bool obs) : IObsSetupHost
    {
        public bool Running { get; set; }
        public bool HasProfile { get; set; } = true;
        public bool ConnectionDisabled { get; set; }
        public string RunningIdentity => "instance-1";
        /// <summary>
        /// Prepare supplies the result of PrepareRunningAsync. Tests swap it so that it throws or
        /// returns a different preparation.
        /// </summary>
        public Func<ObsPreparation> Prepare { get; set; } = () => ObsPreparation.Ready;
        public List<string> Calls { get; } = [];
        string IObsSetupHost.AppName => obs ? "OBS" : "Streamlabs";
        bool IObsSetupHost.SupportsRestart => obs;
        /// <summary>
        /// Only TimeoutException counts as a startup error, so the IOException in the first test is
        /// treated as a different kind of failure.
        /// </summary>
        bool IObsSetupHost.IsStartupError(Exception error) => error is TimeoutException;
        public void Open() { Calls.Add("open"); Running = true; }
        public void PrepareAndOpen() { Calls.Add("prepare and open"); Running = true; }
        public Task<ObsPreparation> PrepareRunningAsync() => Task.FromResult(Prepare());
        /// <summary>
        /// When set, Waiting replaces Prepare for the cancellable overload, so a test can block
        /// until the token is cancelled.
        /// </summary>
        public Func<CancellationToken, Task<ObsPreparation>>? Waiting { get; set; }
        Task<ObsPreparation> IObsSetupHost.PrepareRunningAsync(CancellationToken cancellationToken) => Waiting?.Invoke(cancellationToken) ?? PrepareRunningAsync();
        /// <summary>
        /// Records the identity each close was requested for, so the test can see which instance
        /// was targeted.
        /// </summary>
        public void RequestClose(string expectedIdentity) => Calls.Add("close " + expectedIdentity);
    }

    [Fact]
    public async Task ObsIsOpenedWaitedForRestartedOnRequestAndReportedOnce()
    {
        var receipts = new TelemetryStore(Path.Combine(directory, "telemetry.sqlite"));
        var identity = new TelemetryIdentitySource();
        identity.Set(new("firebase-1", true));
        // Every preparation fails with a connection error until the test swaps Prepare.
        var host = new Host(obs: true) { Prepare = () => throw new IOException("Connection refused.") };
        var setup = new ObsSetupWorkflow(host, clock, new ProductTelemetry(receipts, identity, "1.0.0", clock: clock));

        await setup.StartAsync();
        Assert.Equal((ObsSetupPhase.Opening, "Opening OBS and connecting…"), (setup.Phase, setup.Message));
        await setup.RefreshAsync();
        Assert.Equal((ObsSetupPhase.Connecting, "Waiting for OBS to finish opening…", false), (setup.Phase, setup.Message, setup.StartupSlow));
        // Twenty seconds after the start, the attempt counts as slow.
        clock.Advance(20);
        await setup.RefreshAsync();
        Assert.True(setup.StartupSlow);
        Assert.StartsWith("OBS is taking a little longer.", setup.Message);
        // A disabled server is only blamed once 90 seconds have passed without a connection.
        host.ConnectionDisabled = true;
        await setup.RefreshAsync();
        Assert.Equal((ObsSetupPhase.Connecting, null), (setup.Phase, setup.RestartIdentity));
        // Ninety seconds have now passed (20 + 70), so the disabled server is blamed and the
        // workflow waits for the running instance-1 to close.
        clock.Advance(70);
        await setup.RefreshAsync();
        Assert.Equal((ObsSetupPhase.WaitingForClose, "instance-1"), (setup.Phase, setup.RestartIdentity));
        Assert.EndsWith("Connection refused.", setup.Message);

        // Restart accepts only the identity it is waiting on; any other identity throws.
        Assert.Throws<ObsException>(() => setup.Restart("instance-2"));
        setup.Restart("instance-1");
        await setup.RefreshAsync();
        Assert.Equal(ObsSetupPhase.Closing, setup.Phase);
        // Once the app has stopped and preparation succeeds, the next refreshes reopen it and
        // reach Ready.
        host.Running = false;
        host.Prepare = () => ObsPreparation.Ready;
        await setup.RefreshAsync();
        Assert.Equal(ObsSetupPhase.Opening, setup.Phase);
        await setup.RefreshAsync();
        Assert.Equal((ObsSetupPhase.Ready, false), (setup.Phase, setup.Pending));
        Assert.Equal(["prepare and open", "close instance-1", "prepare and open"], host.Calls);

        var finished = Assert.Single(receipts.Events(), item => item.Name == "obs_setup_finished");
        // The duration is 90 because the clock moved only 20 + 70 s during the attempt.
        Assert.Equal(("success", 90.0), (finished.Properties["outcome"]?.ToString(), double.Parse(finished.Properties["duration_seconds"]!.ToString()!)));
    }

    [Fact]
    public async Task ACancelDuringAnAttemptStopsItAndIsReportedAsCancelled()
    {
        var receipts = new TelemetryStore(Path.Combine(directory, "telemetry.sqlite"));
        var identity = new TelemetryIdentitySource();
        identity.Set(new("firebase-1", true));
        var preparing = new TaskCompletionSource();
        // Waiting signals that preparation has begun, then blocks until the workflow's token is
        // cancelled.
        var host = new Host(obs: true) { Running = true, Waiting = async token => { preparing.SetResult(); await Task.Delay(Timeout.Infinite, token); return ObsPreparation.Ready; } };
        var setup = new ObsSetupWorkflow(host, clock, new ProductTelemetry(receipts, identity, "1.0.0", clock: clock));

        var attempt = setup.StartAsync();
        // The cancel comes only after preparation has begun, so it stops an attempt in progress
        // rather than one still to start.
        await preparing.Task;
        await setup.CancelAsync();
        await attempt;
        Assert.Equal((ObsSetupPhase.Idle, false, "Setup paused. Choose Set up OBS when you’re ready."), (setup.Phase, setup.Busy, setup.Message));
        var finished = Assert.Single(receipts.Events(), item => item.Name == "obs_setup_finished");
        Assert.Equal("cancelled", finished.Properties["outcome"]?.ToString());
    }

    [Fact]
    public async Task AHostThatCannotRestartWaitsForStartupAndOutputsThenFailsWhenClosed()
    {
        // The app is already running, so nothing is opened, and every preparation throws this
        // host's startup error.
        var host = new Host(obs: false) { Running = true, Prepare = () => throw new TimeoutException() };
        var setup = new ObsSetupWorkflow(host, clock);

        await setup.StartAsync();
        // A host without restart support stays in Connecting on a startup error and offers no
        // restart identity.
        Assert.Equal((ObsSetupPhase.Connecting, null), (setup.Phase, setup.RestartIdentity));
        Assert.StartsWith("Waiting for Streamlabs to finish opening.", setup.Message);
        host.Prepare = () => ObsPreparation.OutputsActive;
        await setup.RefreshAsync();
        Assert.Equal(ObsSetupPhase.WaitingForOutputs, setup.Phase);
        // A startup error while waiting for outputs keeps the phase and changes only the message.
        host.Prepare = () => throw new TimeoutException();
        await setup.RefreshAsync();
        Assert.Equal((ObsSetupPhase.WaitingForOutputs, "Waiting for Streamlabs to report its output status. Setup will continue automatically; check its window if it takes longer."), (setup.Phase, setup.Message));
        // This host does not support restart, so Restart throws.
        Assert.Throws<ObsException>(() => setup.Restart("instance-1"));

        host.Running = false;
        await setup.RefreshAsync();
        Assert.Equal((ObsSetupPhase.Failed, "Streamlabs closed. Choose Set up Streamlabs when you’re ready to continue."), (setup.Phase, setup.Message));
        // The app was running from the start, so the workflow never called the host.
        Assert.Empty(host.Calls);

        // Without a profile the app is opened unprepared for its first run; a restart it needs ends the attempt.
        host.HasProfile = false;
        await setup.StartAsync();
        Assert.Equal(ObsSetupPhase.FirstRun, setup.Phase);
        Assert.Equal(["open"], host.Calls);
        // While the app is running, a required restart reported on refresh keeps the phase at
        // FirstRun, and starting again does too.
        host.Prepare = () => ObsPreparation.RestartRequired;
        await setup.RefreshAsync();
        Assert.Equal(ObsSetupPhase.FirstRun, setup.Phase);
        await setup.StartAsync();
        Assert.Equal(ObsSetupPhase.FirstRun, setup.Phase);
        // After the app is closed and reopened outside the workflow, starting again ends in Failed
        // with advice to reopen it manually.
        host.Running = false;
        await setup.RefreshAsync();
        host.Running = true;
        await setup.StartAsync();
        Assert.Equal((ObsSetupPhase.Failed, "Check replay settings in Streamlabs, close and reopen it when safe, then retry setup."), (setup.Phase, setup.Message));
        // Cancelling after a failure returns the workflow to Idle with the paused message.
        await setup.CancelAsync();
        Assert.Equal((ObsSetupPhase.Idle, "Setup paused. Choose Set up Streamlabs when you’re ready."), (setup.Phase, setup.Message));
    }
}
