using EvriTor.Contracts;
using EvriTor.Core.AdminRunner;

namespace EvriTor.Tests.Admin;

public sealed class WorkerSafetyTests
{
    [Fact]
    public void LeaseForAnotherRepositoryIsRefused()
    {
        var snapshot = new WorkSnapshot("investigate", "site", new string('a', 40), "Look", "", "", "Done");
        var job = new AdminWorkJob("job-1", "ticket-1", snapshot, AdminWorkHash.Snapshot(snapshot), "running",
            DateTimeOffset.UtcNow, 1, 1, false);
        var lease = new WorkerLease(job, "lease-token", DateTimeOffset.UtcNow.AddMinutes(5));

        WorkerValidation.Lease(lease, ["app", "site"], DateTimeOffset.UtcNow);
        Assert.Equal("invalid_lease", Assert.Throws<WorkerException>(() =>
            WorkerValidation.Lease(lease, ["app"], DateTimeOffset.UtcNow)).Code);
    }

    [Fact]
    public void PathUnderSymlinkIsRefused()
    {
        var root = Directory.CreateTempSubdirectory("evritor-links-").FullName;
        try
        {
            var real = Directory.CreateDirectory(Path.Combine(root, "real")).FullName;
            var link = Directory.CreateSymbolicLink(Path.Combine(root, "link"), real).FullName;

            SafeSourceArchive.RejectLinkAncestors(Path.Combine(real, "state", "new"));
            Assert.Throws<WorkerException>(() => SafeSourceArchive.RejectLinkAncestors(Path.Combine(link, "state")));
        }
        finally { Directory.Delete(root, true); }
    }
}
