/*
 * Runs one leased job at a time: it validates the lease, exports the snapshot, runs the agent and
 * reports the outcome to the queue while heartbeats keep the lease alive. The queue, source and
 * agent are injected, and each job id can be attempted only once per coordinator. Cancellation
 * flagged by the queue or the lease stops the agent and finishes the job as cancelled, and any
 * failure stops the agent before rethrowing.
 */
using EvriTor.Contracts;
namespace EvriTor.Core.AdminRunner;

/// <summary>
/// BaseCommit must equal the snapshot's base commit or the run fails as invalid_lease.
/// </summary>
public sealed record WorkerExport(string Directory, string MetadataDirectory, string BaseCommit);

public sealed class WorkerCoordinator
{
    private IWorkerQueue queue;
    private IWorkerSource source;
    private IWorkerAgent agent;
    private string[] repositories;
    private string[] secrets;
    private TimeSpan? heartbeatInterval;
/// <summary>
/// Job ids started by this coordinator, kept for its whole lifetime, so a repeated lease fails as
/// duplicate_attempt.
/// </summary>
private readonly HashSet<string> attempted;
    /// <summary>
    /// Lets only one RunAsync proceed at a time.
    /// </summary>
    private readonly SemaphoreSlim serial;
    public WorkerCoordinator(IWorkerQueue queue, IWorkerSource source, IWorkerAgent agent, string[] repositories,
        string[] secrets, TimeSpan? heartbeatInterval = null)
    { this.queue = queue; this.source = source; this.agent = agent; this.repositories = repositories; this.secrets = secrets; this.heartbeatInterval = heartbeatInterval;
        attempted = new HashSet<string>(StringComparer.Ordinal); serial = new SemaphoreSlim(1, 1); }
    public async Task RunAsync(WorkerLease lease, CancellationToken token)
    {
        await serial.WaitAsync(token);
        // Cancelling run stops export and agent work without cancelling the caller's token.
        using var run = CancellationTokenSource.CreateLinkedTokenSource(token);
        Task<WorkResult>? work = null;
        try
        {
            WorkerValidation.Lease(lease, repositories, DateTimeOffset.UtcNow);
            if (!attempted.Add(lease.Job.Id)) throw new WorkerException("duplicate_attempt");
            var expiry = lease.ExpiresAt;
            // Renews the lease and returns false when cancellation is requested; a renewed expiry
            // in the past or more than 30 minutes ahead counts as a lost lease.
            async Task<bool> Heartbeat()
            {
                if (DateTimeOffset.UtcNow >= expiry) throw new WorkerException("lease_lost");
                var result = await queue.HeartbeatAsync(new WorkerHeartbeat(
                    lease.Job.Id, lease.Job.LeaseGeneration, lease.LeaseToken, "running"), token);
                if (result.ExpiresAt <= DateTimeOffset.UtcNow || result.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(30))
                    throw new WorkerException("lease_lost");
                expiry = result.ExpiresAt;
                return !result.CancelRequested && !lease.Job.CancelRequested;
            }
            // Stops the agent, then reports the job as cancelled only if the lease has not yet
            // expired.
            async Task Cancelled()
            {
                run.Cancel();
                if (!await agent.StopAsync(CancellationToken.None)) throw new WorkerException("stop_unconfirmed");
                if (DateTimeOffset.UtcNow >= expiry) throw new WorkerException("lease_lost");
                await queue.FinishAsync(new FinishWorkerJob(lease.Job.Id, lease.Job.LeaseGeneration,
                    lease.LeaseToken, "cancelled", null), token);
            }
            if (!await Heartbeat()) { await Cancelled(); return; }
            var export = await source.ExportAsync(lease.Job.Snapshot, run.Token);
            if (export.BaseCommit != lease.Job.Snapshot.BaseCommit) throw new WorkerException("invalid_lease");
            if (!await Heartbeat()) { await Cancelled(); return; }
            work = agent.RunAsync(export, lease, run.Token);
            // Waits in slices no longer than the heartbeat interval, 5 seconds by default, or the
            // remaining lease time; with 3 seconds left the wait is 3 seconds, and the heartbeat
            // after it moves expiry forward.
            while (!work.IsCompleted)
            {
                var remaining = expiry - DateTimeOffset.UtcNow;
                if (remaining <= TimeSpan.Zero) throw new WorkerException("lease_lost");
                var interval = heartbeatInterval ?? TimeSpan.FromSeconds(5);
                if (remaining < interval) interval = remaining;
                await Task.WhenAny(work, Task.Delay(interval, token));
                token.ThrowIfCancellationRequested();
                if (!await Heartbeat()) { await Cancelled(); return; }
            }
            var result = await work;
            // The agent must confirm it stopped before its result is checked against the secrets
            // and reported.
            if (!await agent.StopAsync(CancellationToken.None)) throw new WorkerException("stop_unconfirmed");
            if (!await Heartbeat()) { await Cancelled(); return; }
            WorkerValidation.Result(lease, result, secrets);
            await queue.FinishAsync(new FinishWorkerJob(
                lease.Job.Id, lease.Job.LeaseGeneration, lease.LeaseToken, "result_ready", result), token);
        }
        catch
        {
            run.Cancel();
            // A failed stop replaces the original exception with stop_unconfirmed.
            if (!await agent.StopAsync(CancellationToken.None)) throw new WorkerException("stop_unconfirmed");
            throw;
        }
        finally
        {
            // Observes the exception of an agent task left faulted after an early exit, so it is
            // not left unobserved.
            work?.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            serial.Release();
        }
    }
}
