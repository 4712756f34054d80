using EvriTor.Contracts;
using EvriTor.Core.AdminWork;

namespace EvriTor.Tests.Admin;

public sealed class AdminWorkValidationTests
{
    static readonly string Base = new('a', 40);

    [Fact]
    public void WorkIsDraftedFromRedactedTicketTextWithinItsLimits()
    {
        var ticket = new AdminTicket("ticket-1", "feedback", "bug", "Mail a.b@example.com, key sk-proj-abcdefghijklmnop1234.", "1.0.0",
            DateTimeOffset.UnixEpoch, "open", "normal", 3, []);
        var repository = new AdminRepository("app", "EvriTor", Base);
        var draft = AdminWorkPreview.FromTicket(ticket, repository, "investigate", "Call it with Bearer abcdefghijklmnopqrstuv==\tthen\r\nlook", "", "It works");
        Assert.Equal(new WorkDraft("ticket-1", 3, "investigate", "app", Base, "Call it with Bearer [credential removed]\tthen\r\nlook",
            "Mail [email removed], key [credential removed].", "", "It works"), draft);

        Assert.Throws<ArgumentException>(() => AdminWorkPreview.FromTicket(ticket with { SourceDeleted = true }, repository, "investigate", "Look", "", "Done"));
        foreach (var invalid in new[] { draft with { Instruction = " " }, draft with { AcceptanceCriteria = "Done\u0001" }, draft with { ReportExcerpt = new string('x', 8001) },
            draft with { Mode = "deploy" }, draft with { Repository = "site-2" }, draft with { ExpectedBaseCommit = Base.ToUpperInvariant() },
            draft with { ParentWorkId = "../work" }, draft with { TicketId = new string('t', 241) }, draft with { TicketRevision = -1 } })
            Assert.Throws<ArgumentException>(() => AdminWorkValidation.Draft(invalid));
        AdminWorkValidation.Draft(draft with { ParentWorkId = "work_1-a", Diagnostics = new string('d', 16000) });

        AdminWorkValidation.Filter("", "all", "all");
        Assert.Throws<ArgumentException>(() => AdminWorkValidation.Filter("", "ideas", "all"));
        Assert.Throws<ArgumentException>(() => AdminWorkValidation.Filter(new string('q', 201), "bug", "open"));
    }

    [Fact]
    public void CapabilitiesAndJobsFromTheServiceMustBeConsistent()
    {
        AdminRepository app = new("app", "EvriTor", Base), site = new("site", "Website", new string('b', 40));
        var capabilities = new AdminCapabilities("admin-1", true, true, true, true, [app, site]);
        AdminWorkValidation.Capabilities(capabilities);
        AdminWorkValidation.Capabilities(new AdminCapabilities("viewer", false, false, false, false, []));
        foreach (var invalid in new[] { capabilities with { Repositories = [app, app] }, capabilities with { Repositories = [app, site, site with { Id = "docs" }] },
            capabilities with { Repositories = [app with { Name = new string('n', 81) }] }, capabilities with { Repositories = [app with { BaseCommit = "abc" }] },
            capabilities with { ViewTickets = false } })
            Assert.Equal("response", Assert.Throws<AdminWorkException>(() => AdminWorkValidation.Capabilities(invalid)).Code);

        var snapshot = new WorkSnapshot("prepare_patch", "app", Base, "Fix it", "", "", "Tests pass");
        const string Patch = "diff --git a/x b/x\n+fixed";
        var result = new WorkResult(Base, AdminWorkHash.Snapshot(snapshot), Patch, AdminWorkHash.Patch(Patch), "Fixed", "unit", "none");
        var job = new AdminWorkJob("work-1", "ticket-1", snapshot, AdminWorkHash.Snapshot(snapshot), "result_ready", DateTimeOffset.UnixEpoch, 1, 1, false, result);
        AdminWorkValidation.Job(job);
        // A list entry may carry the result without its patch text being checked again.
        AdminWorkValidation.Job(job with { Result = result with { PatchHash = new string('c', 64) } }, fullResult: false);
        foreach (var invalid in new[] { job with { Snapshot = snapshot with { Instruction = "Fix something else" } }, job with { Status = "done" },
            job with { Result = result with { PatchHash = new string('c', 64) } }, job with { Result = result with { BaseCommit = new string('b', 40) } },
            job with { Result = result with { SnapshotHash = new string('c', 64) } }, job with { Message = new string('m', 1001) } })
            Assert.Equal("response", Assert.Throws<AdminWorkException>(() => AdminWorkValidation.Job(invalid)).Code);
    }
}
