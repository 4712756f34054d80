/*
 * Runs at most one highlight job at a time and persists each state change through ClipStore so a
 * job can be paused, resumed or retried later. Start chooses between a fresh job and resuming a
 * saved one, then RunAsync calls the supplied process delegate with Report for progress and
 * Checkpoint for stopping points. Pause and Cancel set flags and cancel the token, and RunAsync
 * maps how the delegate ended onto the job's final state.
 */
using EvriTor.Core.Clips;

namespace EvriTor.Core.Highlights;

public sealed class RecordingJobs
{
    private readonly ClipStore store;
    private readonly Func<RecordingJob, Action<string, double?, double?>, Action, CancellationToken, Task> process;
    /// <summary>
    /// Non-null exactly while a job runs; RunAsync disposes and clears it at the end, which is what
    /// IsRunning reports.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private bool pauseRequested;
    private bool cancelRequested;

    public RecordingJobs(ClipStore store, Func<RecordingJob, Action<string, double?, double?>, Action, CancellationToken, Task> process)
    {
        this.store = store;
        this.process = process;
        // Jobs saved as running or pausing are rewritten as paused before Current is chosen.
        foreach (var job in store.RecordingJobs().Where(job => job.State is "running" or "pausing"))
            store.SaveRecordingJob(job with { State = "paused", Message = "Paused when the app closed. Resume to continue from saved progress." });
        Current = store.RecordingJobs().FirstOrDefault();
    }

    public RecordingJob? Current { get; private set; }
    public Task Completion { get; private set; } = Task.CompletedTask;
    public bool IsRunning => cancellation is not null;
    public event Action? Changed;

    public void Start(string recordingId, HighlightOptions options, bool newAttempt = false, bool? retryConfirmed = null)
    {
        if (IsRunning) throw new InvalidOperationException("Pause or finish the current recording first.");
        options.Validate();
        var existing = store.RecordingJobs().FirstOrDefault(job => job.RecordingId == recordingId);
        // A saved job with equal options and RetryConfirmed true throws unless retryConfirmed is
        // true, which resumes it; changed options with newAttempt or retryConfirmed true start a
        // fresh job with a new analysis id.
        Current = existing is not null && (existing.Options != options
            || existing.RetryConfirmed) && !newAttempt && !retryConfirmed.GetValueOrDefault()
            ? throw new InvalidOperationException("Start a new attempt for changed settings or confirm another AI retry. Your saved checkpoints cannot be silently combined.")
            : existing is null || existing.Options != options || newAttempt
                ? new RecordingJob(recordingId,
                    options,
                    "running",
                    "Preparing recording…",
                    0,
                    0,
                    Guid.NewGuid().ToString("N"),
                    retryConfirmed.GetValueOrDefault(newAttempt))
                : existing with { State = "running", Message = "Resuming from saved progress…", ErrorCode = null, AnalysisId = existing.AnalysisId ?? Guid.NewGuid().ToString("N") };
        // The token exists before Save, so listeners already see IsRunning as true.
        cancellation = new();
        pauseRequested = cancelRequested = false;
        Save();
        Completion = RunAsync(cancellation.Token);
    }
    private async Task RunAsync(CancellationToken token)
    {
        // Yields first so Start returns before the delegate begins work on the caller's thread.
        await Task.Yield();
        try
        {
            await process(Current!, Report, Checkpoint, token);
            Current = Current! with { State = "completed", Message = "Review your suggestions. Your source video stays on this PC." };
        }
        catch (PausedException) { Current = Current! with { State = "paused", Message = "Paused. Completed transcript sections are saved." }; }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { Current = Current! with { State = cancelRequested ? "cancelled" : "paused", Message = cancelRequested ? "Cancelled. Your source and completed transcript sections are kept." : "Paused. Resume from saved progress." }; }
        catch (AiAnalysisException ex) { Current = Current! with { State = "failed", Message = ex.Message, ErrorCode = ex.Code == "recovery_pending" ? ex.Code : ex.MayHaveBeenBilled ? "retry_confirmation" : ex.Code }; }
        catch (Exception ex) { Current = Current! with { State = "failed", Message = ex.Message }; }
        finally { cancellation?.Dispose(); cancellation = null; Save(); }
    }
    private void Report(string message, double? completed, double? total)
    {
        if (!IsRunning) return;
        // Null progress keeps the previous values, a pending pause overrides the message, and
        // record equality below skips saving when nothing changed.
        var next = Current! with { Message = pauseRequested ? "Pausing after the current section…" : message, CompletedSeconds = completed ?? Current.CompletedSeconds, TotalSeconds = total ?? Current.TotalSeconds };
        if (next == Current) return;
        Current = next;
        Save();
    }
    private void Checkpoint()
    {
        // Cancellation is checked before the pause flag, so an interrupted pause or a cancel
        // surfaces as OperationCanceledException.
        cancellation?.Token.ThrowIfCancellationRequested();
        if (pauseRequested) throw new PausedException();
    }
    public void Pause(bool interrupt = false)
    {
        if (!IsRunning) return;
        pauseRequested = true;
        Current = Current! with { State = "pausing", Message = "Pausing after the current section…" };
        Save();
        // Without interrupt the job stops at its next Checkpoint; with it the token is cancelled
        // and RunAsync records paused, not cancelled.
        if (interrupt) cancellation!.Cancel();
    }
    public async Task PauseForListeningAsync()
    {
        Pause(true);
        await Completion;
    }

    public void Cancel()
    {
        if (!IsRunning) return;
        cancelRequested = true;
        cancellation!.Cancel();
    }
    private void Save()
    {
        if (Current is not null) store.SaveRecordingJob(Current);
        Changed?.Invoke();
    }
    private sealed class PausedException : Exception;
}

public sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the delegate directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// through the captured synchronization context.
    /// </summary>
    public void Report(T value) => report(value);
}
