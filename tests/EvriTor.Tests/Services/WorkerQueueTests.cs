/*
 * Tests WorkerCoordinator running a lease that was claimed through WorkerQueueClient against a
 * scripted queue service. The handler answers claim, heartbeat and finish requests, collects
 * finish bodies, and can be made to reject heartbeats through leaseLost. One Agent object acts as
 * both the source that exports the snapshot and the agent that produces the patch, and it counts
 * stop calls. The tests check the reported result on success, and the stop-with-no-report outcome
 * when the lease is lost.
 */
using System.Net;
using EvriTor.Contracts;
using EvriTor.Core.AdminRunner;
using static EvriTor.Tests.Services.ServiceHandler;

namespace EvriTor.Tests.Services;

/// <summary>WorkerCoordinator running a lease claimed through WorkerQueueClient, with the source export and agent filled in by the test.</summary>
public sealed class WorkerQueueTests
{
    const string Base = "0123456789abcdef0123456789abcdef01234567", Patch = "diff --git a/x b/x\n+fixed";
    /// <summary>
    /// Finish request bodies, deserialized with web defaults in the order they arrive.
    /// </summary>
    readonly List<FinishWorkerJob> finished = [];
    /// <summary>
    /// Once set, every heartbeat gets 409 Conflict.
    /// </summary>
    bool leaseLost;

    sealed class Agent : IWorkerAgent, IWorkerSource
    {
        public int Stops;
        public Task<WorkerExport> ExportAsync(WorkSnapshot snapshot, CancellationToken token) => Task.FromResult(new WorkerExport("/tmp/export", "/tmp/meta", snapshot.BaseCommit));
        public Task<WorkResult> RunAsync(WorkerExport export, WorkerLease lease, CancellationToken token) =>
            Task.FromResult(new WorkResult(export.BaseCommit, lease.Job.SnapshotHash, Patch, AdminWorkHash.Patch(Patch), "Fixed it", "unit tests", "none"));
        public Task<bool> StopAsync(CancellationToken token) { Stops++; return Task.FromResult(true); }
    }

    WorkerQueueClient Queue() => new(new HttpClient(new ServiceHandler(request =>
    {
        // Every call must be a POST carrying the enrollment's device token as a bearer credential.
        Assert.Equal((HttpMethod.Post, "Bearer device-token"), (request.Method, request.Auth));
        var snapshot = new WorkSnapshot("investigate", "app", Base, "Find the cause", "", "", "Explain it");
        switch (request.Path)
        {
            // A claim is answered only when the first requested repository is "app".
            case "/v1/worker/claim" when request.Json.GetProperty("repositories")[0].GetString() == "app":
                var job = new AdminWorkJob("work-1", "ticket-1", snapshot, AdminWorkHash.Snapshot(snapshot), "running", DateTimeOffset.UtcNow, 2, 7, false);
                return Json(new WorkerLease(job, "lease-token", DateTimeOffset.UtcNow.AddMinutes(5)));
            case "/v1/worker/heartbeat" when leaseLost:
                return new(HttpStatusCode.Conflict);
            case "/v1/worker/heartbeat":
                // A heartbeat must echo the lease's generation, which is 7 in the job above,
                // together with the lease token.
                Assert.Equal((7, "lease-token"), (request.Json.GetProperty("generation").GetInt32(), request.Json.GetProperty("leaseToken").GetString()));
                return Json(new WorkerHeartbeatResult(false, DateTimeOffset.UtcNow.AddMinutes(5)));
            case "/v1/worker/finish":
                finished.Add(System.Text.Json.JsonSerializer.Deserialize<FinishWorkerJob>(request.Body, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web))!);
                return Json(new { ok = true });
        }
        // Any other path or unmatched condition fails the test from inside the handler.
        throw new InvalidOperationException("Unexpected worker request " + request.Uri);
    })), new WorkerEnrollment("device-1", "device-token"));

    [Fact]
    public async Task AClaimedLeaseIsRunAndItsResultReported()
    {
        var queue = Queue();
        var agent = new Agent();
        var lease = (await queue.ClaimAsync(["app"], default))!;
        await new WorkerCoordinator(queue, agent, agent, ["app"], ["worker-secret"]).RunAsync(lease, default);

        var finish = Assert.Single(finished);
        // One finish request reports result_ready with the patch hash, and the agent was stopped
        // once.
        Assert.Equal(("work-1", "result_ready", AdminWorkHash.Patch(Patch), 1), (finish.JobId, finish.Status, finish.Result.PatchHash, agent.Stops));
    }

    [Fact]
    public async Task ALostLeaseStopsTheAgentAndReportsNothing()
    {
        var queue = Queue();
        var agent = new Agent();
        var lease = (await queue.ClaimAsync(["app"], default))!;
        // The lease was claimed normally, so only the heartbeats that follow see the conflict.
        leaseLost = true;
        var lost = await Assert.ThrowsAsync<WorkerException>(() => new WorkerCoordinator(queue, agent, agent, ["app"], []).RunAsync(lease, default));
        // A lost lease raises lease_lost, stops the agent once and sends no finish request.
        Assert.Equal(("lease_lost", "The work lease is no longer valid. No result was submitted.", 1, 0), (lost.Code, lost.Message, agent.Stops, finished.Count));
    }
}
