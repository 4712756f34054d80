/*
 * Records carry a worker's leased job, its heartbeats and its completion, each tied to a job id,
 * generation and lease token; their ToString overrides replace the record-generated text, so the
 * lease token is not printed. AdminWorkHash returns a lowercase hex SHA-256 of UTF-8 text, and
 * Snapshot hashes a snapshot through its JSON serialization.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvriTor.Contracts;

public sealed record WorkerLease(
    AdminWorkJob Job,
    string LeaseToken,
    DateTimeOffset ExpiresAt)
{
    public override string ToString() => "WorkerLease (protected)";
}

public sealed record WorkerHeartbeat(
    string JobId,
    long Generation,
    string LeaseToken,
    string Stage)
{
    public override string ToString() => "WorkerHeartbeat (protected)";
}

public sealed record WorkerHeartbeatResult(bool CancelRequested, DateTimeOffset ExpiresAt);

public sealed record FinishWorkerJob(
    string JobId,
    long Generation,
    string LeaseToken,
    string Status,
    WorkResult Result)
{
    public override string ToString() => "FinishWorkerJob (protected)";
}

public sealed record AdminWorkerDevice(
    string Id,
    string Name,
    bool Active,
    DateTimeOffset? LastSeenAt);

public static class AdminWorkHash
{
    /// <summary>
    /// Web defaults give camelCase property names, so changing these options changes every snapshot
    /// hash.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string Snapshot(WorkSnapshot snapshot) =>
        Patch(JsonSerializer.Serialize(snapshot, Json));

    public static string Patch(string patch) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(patch)));
}
