/*
 * Drives setup of OBS, or of another app named by the host's AppName, through ObsSetupPhase
 * values, with all app access going through IObsSetupHost. StartAsync begins an attempt, and
 * RefreshAsync moves a pending phase along each time it is called. Restart asks the host to close
 * the app, and CancelAsync pauses. Busy keeps StartAsync and RefreshAsync from overlapping. Both
 * end in ReportOutcomeAsync, which applies a pending cancel and sends one telemetry result per
 * attempt once the phase is no longer pending.
 */
using EvriTor.Core.Telemetry;

namespace EvriTor.Core.Obs;

public interface IObsSetupHost
{
    bool Running { get; }
    bool HasProfile { get; }
    bool ConnectionDisabled { get; }
    /// <summary>
    /// Restart compares this with the identity the user chose, so a changed instance is not asked
    /// to close.
    /// </summary>
    string RunningIdentity { get; }
    /// <summary>
    /// Messages are stored with "OBS", and each occurrence is replaced by this name on read;
    /// telemetry runs only when it is "OBS".
    /// </summary>
    string AppName => "OBS";
    bool SupportsRestart => true;
    bool IsStartupError(Exception error) => false;
    void Open();
    void PrepareAndOpen();
    Task<ObsPreparation> PrepareRunningAsync();
    Task<ObsPreparation> PrepareRunningAsync(CancellationToken cancellationToken) => PrepareRunningAsync();
    void RequestClose(string expectedIdentity);
}

public sealed class ObsSetupWorkflow(IObsSetupHost host, TimeProvider? clock = null, ProductTelemetry? telemetry = null)
{
    private readonly IObsSetupHost host = host;
    private readonly ProductTelemetry? telemetry = telemetry;
    /// <summary>
    /// Null once the attempt's result has been sent, or when there is no telemetry.
    /// </summary>
    private ObsSetupAttempt? telemetryAttempt;
    private string? failureCategory;
    /// <summary>
    /// Set by CancelAsync and cleared only by StartAsync; while set, every ReportOutcomeAsync puts
    /// the workflow back to Idle.
    /// </summary>
    private bool cancelRequested;
    private CancellationTokenSource? attemptCancellation;
    private CancellationToken AttemptToken => attemptCancellation?.Token ?? CancellationToken.None;
    private readonly TimeProvider time = clock ?? TimeProvider.System;
    /// <summary>
    /// Start of the current open or startup wait; StartupSlow counts 15 seconds from it and
    /// RefreshAsync 90.
    /// </summary>
    private DateTimeOffset opened;
    private string message = "Set up OBS once to get ready.";
    public ObsSetupPhase Phase { get; private set; }
    public bool Busy { get; private set; }
    public bool Pending => Phase is ObsSetupPhase.Opening or ObsSetupPhase.Connecting or ObsSetupPhase.FirstRun or ObsSetupPhase.WaitingForClose or ObsSetupPhase.Closing or ObsSetupPhase.WaitingForOutputs;
    public bool StartupSlow => Phase is ObsSetupPhase.Opening or ObsSetupPhase.Connecting && time.GetUtcNow() - opened >= TimeSpan.FromSeconds(15);
    public string? RestartIdentity => host.SupportsRestart && Phase is ObsSetupPhase.WaitingForClose or ObsSetupPhase.Closing ? host.RunningIdentity : null;
    public string Message
    {
        get => message.Replace("OBS", host.AppName, StringComparison.Ordinal);
        private set => message = value;
    }

    /// <summary>
    /// Each attempt gets a fresh cancellation source, and a cancel during the telemetry start ends
    /// it before the host is touched. With the app running, a failed preparation waits for a
    /// restart when the host supports one. Otherwise a startup error moves to Connecting for
    /// RefreshAsync to retry, and anything else fails. The filters run in order, so IsStartupError
    /// is asked only of hosts without restart.
    /// </summary>
    public async Task StartAsync()
    {
        if (Busy || Pending)
        {
            return;
        }
        Busy = true;
        cancelRequested = false;
        attemptCancellation?.Dispose();
        attemptCancellation = new();
        try
        {
            failureCategory = null;
            if (telemetry is not null && host.AppName == "OBS")
            {
                telemetryAttempt = await telemetry.ObsSetupStartedAsync();
            }
            if (cancelRequested)
            {
                return;
            }
            if (host.Running)
            {
                try { Apply(await host.PrepareRunningAsync(AttemptToken)); }
                catch (Exception ex) when (host.SupportsRestart) { WaitForClose(ex.Message); }
                catch (Exception ex) when (host.IsStartupError(ex))
                {
                    opened = time.GetUtcNow();
                    Phase = ObsSetupPhase.Connecting;
                    Message = "Waiting for OBS to finish opening. Finish any first-use setup in its window; we’ll continue automatically.";
                }
                catch (Exception ex) { Fail(ex.Message); }
                return;
            }
            OpenStopped();
        }
        catch (Exception ex) { Fail(ex.Message); }
        finally
        {
            await ReportOutcomeAsync();
            Busy = false;
        }
    }

    /// <summary>
    /// Phases that wait on the user or on outputs react only to the app closing, or, for
    /// WaitingForOutputs, by preparing again.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (Busy || !Pending)
        {
            return;
        }
        Busy = true;
        try
        {
            if (Phase is ObsSetupPhase.FirstRun or ObsSetupPhase.WaitingForClose or ObsSetupPhase.Closing or ObsSetupPhase.WaitingForOutputs)
            {
                if (!host.Running)
                {
                    // The app closed after first-run setup or a restart request: hosts with
                    // restart prepare and reopen it, and others fail.
                    if (host.SupportsRestart)
                    {
                        OpenStopped();
                    }
                    else
                    {
                        Fail(host.AppName + " closed. Choose Set up " + host.AppName + " when you’re ready to continue.");
                    }
                    return;
                }
                if (Phase == ObsSetupPhase.WaitingForOutputs)
                {
                    // Any other error here, and every error for hosts with restart, reaches the
                    // outer catch and fails the attempt.
                    try { Apply(await host.PrepareRunningAsync(AttemptToken)); }
                    catch (Exception ex) when (!host.SupportsRestart && host.IsStartupError(ex)) { Message = "Waiting for OBS to report its output status. Setup will continue automatically; check its window if it takes longer."; }
                }
                return;
            }
            if (!host.Running)
            {
                failureCategory = "obs_closed";
                Fail("OBS closed before it was ready. Try launching it again.");
                return;
            }
            Phase = ObsSetupPhase.Connecting;
            try { Apply(await host.PrepareRunningAsync(AttemptToken)); }
            catch (Exception ex) when (host.SupportsRestart)
            {
                // A host with restart keeps waiting on errors until the app has been open 90
                // seconds with its connection disabled. At 20 seconds, for example, StartupSlow
                // holds and the longer-wait message shows.
                if (host.ConnectionDisabled && time.GetUtcNow() - opened >= TimeSpan.FromSeconds(90))
                {
                    WaitForClose(ex.Message);
                }
                else
                {
                    Message = StartupSlow ? "OBS is taking a little longer. Setup will continue automatically. Show OBS to check for a startup dialog." : "Waiting for OBS to finish opening…";
                }
            }
            catch (Exception ex) when (host.IsStartupError(ex))
            {
                Message = StartupSlow ? "OBS is taking a little longer. Setup will continue automatically. Show OBS to check for a startup dialog." : "Waiting for OBS to finish opening…";
            }
            catch (Exception ex) { Fail(ex.Message); }
        }
        catch (Exception ex) { Fail(ex.Message); }
        finally
        {
            await ReportOutcomeAsync();
            Busy = false;
        }
    }

    /// <summary>
    /// Closing only asks the host; once the app stops running, RefreshAsync prepares and reopens
    /// it.
    /// </summary>
    public void Restart(string expectedIdentity)
    {
        if (!host.SupportsRestart || Busy || Phase is not (ObsSetupPhase.WaitingForClose or ObsSetupPhase.Closing))
        {
            throw new ObsException("Check OBS setup before restarting it.");
        }
        if (host.RunningIdentity != expectedIdentity)
        {
            throw new ObsException("The selected OBS instance changed. Check setup before restarting it.");
        }
        host.RequestClose(expectedIdentity);
        Phase = ObsSetupPhase.Closing;
        Message = "Waiting for OBS to close. If OBS shows a confirmation, respond there. Setup continues automatically once it exits.";
    }

    /// <summary>
    /// Cancels the token given to an in-flight preparation. A busy StartAsync or RefreshAsync
    /// applies the paused state in its finally; otherwise it is applied here.
    /// </summary>
    public async Task CancelAsync()
    {
        cancelRequested = true;
        attemptCancellation?.Cancel();
        if (Busy)
        {
            return;
        }
        Phase = ObsSetupPhase.Idle;
        Message = "Setup paused. Choose Set up OBS when you’re ready.";
        await ReportOutcomeAsync();
    }

    /// <summary>
    /// Sends nothing while pending, so an attempt spread over many refreshes reports once. Ready
    /// maps to Success and Failed to Failed. Any other settled phase, such as Idle after a cancel,
    /// maps to Cancelled.
    /// </summary>
    private async Task ReportOutcomeAsync()
    {
        if (cancelRequested)
        {
            Phase = ObsSetupPhase.Idle;
            Message = "Setup paused. Choose Set up OBS when you’re ready.";
        }
        var attempt = telemetryAttempt;
        if (attempt is null || Pending)
        {
            return;
        }
        telemetryAttempt = null;
        await telemetry!.ObsSetupFinishedAsync(attempt, Phase == ObsSetupPhase.Ready ? ObsSetupOutcome.Success : Phase == ObsSetupPhase.Failed ? ObsSetupOutcome.Failed : ObsSetupOutcome.Cancelled, failureCategory);
    }

    /// <summary>
    /// Without a profile, the app opens unprepared and setup waits in FirstRun for it to close.
    /// </summary>
    private void OpenStopped()
    {
        if (!host.HasProfile)
        {
            host.Open();
            Phase = ObsSetupPhase.FirstRun;
            Message = "Finish OBS’s first-run setup, then close OBS. We’ll configure replay capture and reopen OBS automatically.";
            return;
        }
        host.PrepareAndOpen();
        Phase = ObsSetupPhase.Opening;
        opened = time.GetUtcNow();
        Message = "Opening OBS and connecting…";
    }

    private void Apply(ObsPreparation result)
    {
        switch (result)
        {
            case ObsPreparation.Ready: Phase = ObsSetupPhase.Ready; Message = "OBS is ready. Check recording audio, then choose Start capture."; break;
            case ObsPreparation.OutputsActive: Phase = ObsSetupPhase.WaitingForOutputs; Message = "Finish your OBS session first. Setup will continue automatically when your stream, recording, and replay capture have stopped."; break;
            case ObsPreparation.RestartRequired:
                if (host.SupportsRestart)
                {
                    WaitForClose("Replay capture needs a restart to apply its settings.");
                }
                else
                {
                    Fail("Check replay settings in OBS, close and reopen it when safe, then retry setup.");
                }
                break;
            case ObsPreparation.ManualRequired:
                failureCategory = "unsupported_mode";
                Fail(host.AppName == "OBS" ? "This OBS recording mode does not support replay capture. Choose Standard recording (or a supported Simple recording quality) in OBS Settings → Output, then retry setup." : "Check the chosen " + host.AppName + " output and use Standard recording or a supported Simple recording quality. Vertical requires Dual Output and a signed-in protected-mode account. Setup turns off AI Highlighter automatically when outputs are idle. Then retry setup."); break;
        }
    }

    private void WaitForClose(string reason)
    {
        Phase = ObsSetupPhase.WaitingForClose;
        Message = "Restart OBS to finish setup, or close it when you’re ready. We’ll apply the settings and reopen it automatically. " + reason;
    }

    private void Fail(string message)
    {
        Phase = ObsSetupPhase.Failed;
        Message = message;
    }
}
