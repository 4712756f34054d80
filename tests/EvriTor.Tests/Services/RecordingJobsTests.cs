/*
 * Runs RecordingJobs over a real SQLite ClipStore while the test supplies the transcription work
 * as a swappable delegate. The work receives a progress reporter, a checkpoint action and a
 * cancellation token, and the tests control when it finishes through TaskCompletionSources.
 * Pausing, resuming, new attempts, failures and cancellation each end in a persisted RecordingJob
 * whose state, message, progress and error code are checked. A second RecordingJobs built over the
 * same store shows what survived.
 */
using EvriTor.Core.Clips;
using EvriTor.Core.Highlights;

namespace EvriTor.Tests.Services;

/// <summary>RecordingJobs over a real ClipStore, with the transcribe-and-analyze work played by the test.</summary>
public sealed class RecordingJobsTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("evritor-jobs-").FullName;
    readonly ClipStore store;
    /// <summary>
    /// Replaced by each test before it starts a job. Jobs() reads this field at call time, so a
    /// later swap takes effect.
    /// </summary>
    Func<Action<string, double?, double?>, Action, CancellationToken, Task> work = (_, _, _) => Task.CompletedTask;

    public RecordingJobsTests()
    {
        store = new ClipStore(Path.Combine(directory, "library.sqlite"));
        store.Initialize();
    }

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// Every call builds a new RecordingJobs over the same store, so a second instance reads only
    /// what was saved.
    /// </summary>
    RecordingJobs Jobs() => new(store, (_, report, checkpoint, token) => work(report, checkpoint, token));

    [Fact]
    public async Task APauseWaitsForTheSectionAndResumingKeepsProgressOnlyForTheSameSettings()
    {
        store.SaveRecordingJob(new RecordingJob("rec", new HighlightOptions(), "running", CompletedSeconds: 30, TotalSeconds: 120, AnalysisId: "analysis-1"));
        var jobs = Jobs();
        // A job saved as running, as if the app closed mid-run, is loaded as paused with a resume
        // message.
        Assert.Equal(("paused", "Paused when the app closed. Resume to continue from saved progress."), (jobs.Current!.State, jobs.Current.Message));

        TaskCompletionSource started = new(), section = new();
        work = async (report, checkpoint, token) =>
        {
            // Reports 60 s done, then blocks until the test releases it. It then reports 90 s and
            // calls checkpoint, which saves the progress.
            report("Transcribing…", 60, null);
            started.SetResult();
            await section.Task;
            report("Transcribing…", 90, null);
            checkpoint();
        };
        jobs.Start("rec", new HighlightOptions());
        // A second Start for a recording that is already running is refused.
        Assert.Throws<InvalidOperationException>(() => jobs.Start("rec", new HighlightOptions()));
        await started.Task;
        Assert.Equal(("running", "Transcribing…", 60.0, 120.0), (jobs.Current!.State, jobs.Current.Message, jobs.Current.CompletedSeconds, jobs.Current.TotalSeconds));
        jobs.Pause();
        section.SetResult();
        await jobs.Completion;
        Assert.Equal(new RecordingJob("rec", new HighlightOptions(), "paused", "Paused. Completed transcript sections are saved.", 90, 120, "analysis-1"), jobs.Current);
        Assert.Equal(jobs.Current, Jobs().Current);

        // Saved sections can't be combined with a search for something else.
        Assert.Throws<InvalidOperationException>(() => jobs.Start("rec", new HighlightOptions("aces")));
        // This option combination is rejected as an invalid argument, not as a conflict with saved
        // sections.
        Assert.Throws<ArgumentException>(() => jobs.Start("rec", new HighlightOptions("", 45)));
        work = (_, _, _) => Task.CompletedTask;
        // newAttempt discards the saved sections, so the new query is allowed. Progress restarts
        // from 0 and the job gets a new AnalysisId.
        jobs.Start("rec", new HighlightOptions("aces"), newAttempt: true, retryConfirmed: false);
        await jobs.Completion;
        Assert.Equal(("completed", 0.0, false), (jobs.Current!.State, jobs.Current.CompletedSeconds, jobs.Current.RetryConfirmed));
        Assert.NotEqual("analysis-1", jobs.Current.AnalysisId);
    }

    [Fact]
    public async Task FailuresAndStopsTellWhetherAnotherTryMaySpendAnAnalysis()
    {
        var jobs = Jobs();
        // Runs one job with the given work. newAttempt is true only when a retry is confirmed, and
        // the optional action runs while the work is in flight.
        async Task<RecordingJob> RunAsync(Func<CancellationToken, Task> failure, Action? during = null, bool? retryConfirmed = null)
        {
            work = (_, _, token) => failure(token);
            jobs.Start("rec", new HighlightOptions(), retryConfirmed is true, retryConfirmed);
            during?.Invoke();
            await jobs.Completion;
            return jobs.Current!;
        }
        Task Waiting(CancellationToken token) => Task.Delay(Timeout.Infinite, token);

        // A billed, uncertain AI failure keeps its message, but its code becomes
        // retry_confirmation in place of uncertain.
        var billed = await RunAsync(_ => throw new AiAnalysisException("uncertain", "AI did not confirm the outcome.", true));
        Assert.Equal(("failed", "AI did not confirm the outcome.", "retry_confirmation"), (billed.State, billed.Message, billed.ErrorCode));
        // A billed failure with code recovery_pending keeps that code.
        Assert.Equal("recovery_pending", (await RunAsync(_ => throw new AiAnalysisException("recovery_pending", "Recovering.", true))).ErrorCode);
        // An unbilled daily_limit failure keeps its code.
        Assert.Equal("daily_limit", (await RunAsync(_ => throw new AiAnalysisException("daily_limit", "Used up.", false))).ErrorCode);
        // A failure that is not an AI exception has no error code.
        Assert.Equal(("failed", null), (await RunAsync(_ => throw new IOException("Disk full."))) is var failed ? (failed.State, failed.ErrorCode) : default);
        // An interrupting pause cancels the running work token. The result is paused, with a
        // different message from the waiting pause above.
        Assert.Equal(("paused", "Paused. Resume from saved progress."), (await RunAsync(Waiting, () => jobs.Pause(interrupt: true))) is var paused ? (paused.State, paused.Message) : default);
        // Cancel ends the waiting work as cancelled rather than paused.
        Assert.Equal("cancelled", (await RunAsync(Waiting, jobs.Cancel)).State);

        // A confirmed retry, started as a new attempt as the Recordings page does, is not resumed again without a new confirmation.
        Assert.True((await RunAsync(Waiting, () => jobs.Pause(interrupt: true), retryConfirmed: true)).RetryConfirmed);
        // Starting again without a new attempt and without confirmation is refused.
        Assert.Throws<InvalidOperationException>(() => jobs.Start("rec", new HighlightOptions()));
    }
}
