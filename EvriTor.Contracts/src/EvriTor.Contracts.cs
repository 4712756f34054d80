/*
 * Immutable record types for paged admin work listings, requests to cancel or review a job, and
 * worker pairing, enrollment and claim payloads. Each job carries a Revision and LeaseGeneration,
 * and the cancel and review requests pair an ExpectedRevision with a MutationId.
 */
using System;

namespace EvriTor.Contracts;

public sealed record AdminWorkPage(
    AdminWorkJob[] Items,
    string NextCursor);

public sealed record AdminWorkJob(
    string Id,
    string TicketId,
    WorkSnapshot Snapshot,
    string SnapshotHash,
    string Status,
    DateTimeOffset CreatedAt,
    long Revision,
    long LeaseGeneration,
    bool CancelRequested,
    WorkResult? Result = null,
    string? Review = null,
    string? ReviewedPatchHash = null,
    string? Message = null);

public sealed record CancelAdminWork(
    long ExpectedRevision,
    string MutationId);

public sealed record ReviewAdminWork(
    string Decision,
    string PatchHash,
    long ExpectedRevision,
    string MutationId);

public sealed record WorkerPairingOffer(
    string Code,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Overriding the record's default ToString, which would print every property, keeps Code and
    /// ExpiresAt out of formatted or logged text; PairWorker and WorkerEnrollment do the same for
    /// their values.
    /// </summary>
    public override string ToString() => "WorkerPairingOffer (protected)";
}

public sealed record PairWorker(string Code, string Name)
{
    public override string ToString() => "PairWorker (protected)";
}

public sealed record WorkerEnrollment(string DeviceId, string Token)
{
    public override string ToString() => "WorkerEnrollment (protected)";
}

public sealed record WorkerClaim(string[] Repositories);
