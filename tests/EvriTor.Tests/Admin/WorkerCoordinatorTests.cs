using EvriTor.Contracts;
using EvriTor.Core.AdminRunner;

namespace EvriTor.Tests.Admin;

/// <summary>WorkerCoordinator's refusals and cancellation, with the queue, export and agent played in memory.</summary>
public sealed class WorkerCoordinatorTests : IWorkerQueue, IWorkerSource, IWorkerAgent
{
    const string Base = "0123456789abcdef0123456789abcdef01234567", Patch = "diff --git a/x b/x\n+fixed";
    readonly List<string> log = [];
    bool cancelRequested;
    string exportedCommit = Base, summary = "Fixed";

    public Task<WorkerLease> ClaimAsync(string[] repositories, CancellationToken token) => throw new NotSupportedException();
    public Task<WorkerHeartbeatResult> HeartbeatAsync(WorkerHeartbeat request, CancellationToken token)
    {
        log.Add("heartbeat");
        return Task.FromResult(new WorkerHeartbeatResult(cancelRequested, DateTimeOffset.UtcNow.AddMinutes(5)));
    }
    public Task FinishAsync(FinishWorkerJob request, CancellationToken token) { log.Add("finish " + request.Status); return Task.CompletedTask; }
    public Task<WorkerExport> ExportAsync(WorkSnapshot snapshot, CancellationToken token) { log.Add("export"); return Task.FromResult(new WorkerExport("/tmp/export", "/tmp/meta", exportedCommit)); }
    public Task<WorkResult> RunAsync(WorkerExport export, WorkerLease lease, CancellationToken token)
    {
        log.Add("run");
        return Task.FromResult(new WorkResult(export.BaseCommit, lease.Job.SnapshotHash, Patch, AdminWorkHash.Patch(Patch), summary, "unit tests", "none"));
    }
    public Task<bool> StopAsync(CancellationToken token) { log.Add("stop"); return Task.FromResult(true); }

    static WorkerLease Lease(string id)
    {
        var snapshot = new WorkSnapshot("investigate", "app", Base, "Find the cause", "", "", "Explain it");
        return new(new AdminWorkJob(id, "ticket-1", snapshot, AdminWorkHash.Snapshot(snapshot), "running", DateTimeOffset.UtcNow, 2, 7, false), "lease-token", DateTimeOffset.UtcNow.AddMinutes(5));
    }

    [Fact]
    public async Task EachLeaseRunsOnceAndNoResultFromAnotherCommitOrWithASecretIsReported()
    {
        var coordinator = new WorkerCoordinator(this, this, this, ["app"], ["worker-secret", ""]);
        async Task<string> RefusedAsync(string id) => (await Assert.ThrowsAsync<WorkerException>(() => coordinator.RunAsync(Lease(id), default))).Code;

        // A result that quotes a worker secret is never submitted.
        summary = "Used worker-secret to sign in";
        Assert.Equal("result_rejected", await RefusedAsync("work-1"));
        Assert.Equal("heartbeat export heartbeat run stop heartbeat stop", string.Join(" ", log));
        Assert.Equal("duplicate_attempt", await RefusedAsync("work-1"));

        log.Clear();
        summary = "Fixed";
        exportedCommit = new string('f', 40);
        Assert.Equal("invalid_lease", await RefusedAsync("work-2"));
        Assert.Equal("heartbeat export stop", string.Join(" ", log));

        // A cancel asked for on the service stops the agent before the job is reported cancelled.
        log.Clear();
        cancelRequested = true;
        await coordinator.RunAsync(Lease("work-3"), default);
        Assert.Equal("heartbeat stop finish cancelled", string.Join(" ", log));
    }
}
