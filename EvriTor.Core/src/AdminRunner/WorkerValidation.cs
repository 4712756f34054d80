using EvriTor.Contracts;
using EvriTor.Core.AdminWork;

namespace EvriTor.Core.AdminRunner;

public static class WorkerValidation
{
    /// <summary>
    /// One or two distinct repository ids, each "app" or "site".
    /// </summary>
    public static void Repositories(string[] repositories)
    {
        if (repositories is null || repositories.Length is 0 or > 2 ||
            repositories.Distinct(StringComparer.Ordinal).Count() != repositories.Length ||
            repositories.Any(repository => repository is not ("app" or "site")))
            throw new WorkerException("invalid_input");
    }

    /// <summary>
    /// The job must pass the admin work rules and target a repository this worker serves, the lease
    /// token must be usable as a header, and the expiry must lie in the future and at most 30
    /// minutes ahead, the same window a heartbeat may grant.
    /// </summary>
    public static void Lease(WorkerLease lease, string[] repositories, DateTimeOffset now)
    {
        if (lease?.Job is null || string.IsNullOrWhiteSpace(lease.LeaseToken) || lease.LeaseToken.Length > 4096 ||
            lease.LeaseToken.Any(char.IsControl))
            throw new WorkerException("invalid_lease");
        try { AdminWorkValidation.Job(lease.Job); }
        catch (AdminWorkException) { throw new WorkerException("invalid_lease"); }
        if (!repositories.Contains(lease.Job.Snapshot.Repository, StringComparer.Ordinal))
            throw new WorkerException("invalid_lease");
        if (lease.ExpiresAt <= now || lease.ExpiresAt > now.AddMinutes(30)) throw new WorkerException("lease_lost");
    }

    /// <summary>
    /// The result must be bound to the leased base commit and snapshot, keep the admin work size
    /// limits with a matching patch hash, and contain none of the worker's secrets.
    /// </summary>
    public static void Result(WorkerLease lease, WorkResult result, string[] secrets)
    {
        if (result is null) throw new WorkerException("result_rejected");
        try { AdminWorkValidation.Job(lease.Job with { Result = result }); }
        catch (AdminWorkException) { throw new WorkerException("result_rejected"); }
        string[] texts = [result.Patch, result.Summary, result.TestsRun, result.ChecksNeeded];
        if (secrets.Any(secret => !string.IsNullOrEmpty(secret) &&
                texts.Any(text => text.Contains(secret, StringComparison.Ordinal))))
            throw new WorkerException("result_rejected");
    }
}
