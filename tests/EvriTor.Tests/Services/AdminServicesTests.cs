/*
 * Exercises two admin stacks against scripted handlers. AdminWorkspace runs over AdminClient,
 * which sends a gateway token, and AdminWorkWorkspace runs over AdminWorkClient, which sends a
 * backend id token. Each test binds a workspace to the owner, checks access, loads data, then sets
 * the shared denied field so every later call gets 403. The assertions show the workspace dropping
 * its data and access state after that. The work test also shows that a dispatch rejected with 503
 * is sent again under the same request id.
 */
using System.Net;
using System.Text.Json;
using EvriTor.Contracts;
using EvriTor.Core.Accounts;
using EvriTor.Core.Admin;
using EvriTor.Core.AdminWork;
using static EvriTor.Tests.Services.ServiceHandler;

namespace EvriTor.Tests.Services;

/// <summary>AdminWorkspace over AdminClient (gateway access) and AdminWorkWorkspace over AdminWorkClient (backend access), as MainWindow builds them.</summary>
public sealed class AdminServicesTests
{
    /// <summary>
    /// Owner is the account that every access delegate returns. Base is the expected base commit of
    /// the one repository the capabilities list.
    /// </summary>
    const string Owner = "firebase-admin", Base = "0123456789abcdef0123456789abcdef01234567";
    /// <summary>
    /// Set partway through each test; from then on each handler answers 403.
    /// </summary>
    bool denied;

    [Fact]
    public async Task AdminReportLoadsForTheSignedInAdminUntilDenied()
    {
        var now = DateTimeOffset.UtcNow;
        var ready = new AdminSection("ready", false, null);
        var service = new ServiceHandler(request =>
        {
            // Every admin gateway request must carry the gateway bearer token and the desktop
            // client header, including requests made after denial.
            Assert.Equal(("Bearer gateway-token", "desktop"), (request.Auth, request.Headers.GetValues("x-evritor-client").Single()));
            if (denied) return new(HttpStatusCode.Forbidden);
            // Matches the exact path and query, so the report must be asked for with range=30d and
            // nothing else.
            return request.Uri.PathAndQuery switch
            {
                "/api/native-admin/access" => Json(new { accountId = Owner, allowed = true }),
                "/api/native-admin/reports?range=30d" => Json(new { accountId = Owner, report = new
                {
                    configured = true, asOf = now, range = new AdminRange(now.AddDays(-30), now), directory = new AdminDirectory(true, 1, false),
                    summary = new AdminSummary(4, 1, 3, 2, 1, 1, 0, 0, 0, 1),
                    users = new[] { new AdminUser("uid-1", true, "player@example.com", "Player", "active", now, "1.2.3", null, "ready") },
                    sections = new Dictionary<string, AdminSection> { ["summary"] = ready, ["users"] = ready, ["errors"] = ready },
                } }),
                _ => throw new InvalidOperationException("Unexpected admin request " + request.Uri),
            };
        });
        // The access delegate returns a fixed gateway token, so no sign-in is involved.
        using var workspace = new AdminWorkspace(new AdminClient(new HttpClient(service), _ => Task.FromResult(new GatewayAccess(Owner, "gateway-token"))));

        workspace.Bind(Owner);
        await workspace.CheckAccessAsync();
        await workspace.RefreshAsync("30d");
        // Ready("users") is true because the users section's state is "ready".
        Assert.Equal((true, true, "Player", null), (workspace.Allowed, workspace.Report!.Ready("users"), workspace.Report.Users.Single().Name, workspace.Error));

        denied = true;
        await workspace.RefreshAsync("30d");
        // A 403 on refresh does not throw. It clears Allowed and the report, ends loading and sets
        // an error.
        Assert.Equal((false, null, false), (workspace.Allowed, workspace.Report, workspace.Loading));
        Assert.NotNull(workspace.Error);
    }

    [Fact]
    public async Task TicketWorkIsDispatchedOnceUnderOneRequestIdUntilAccessIsDenied()
    {
        // Web defaults use camelCase, case-insensitive names, so the body the client posts can
        // bind to SubmitWork.
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        var ticket = new AdminTicket("ticket-1", "current_app", "bug", "Export fails, reply to reporter@example.com", "1.2.3", DateTimeOffset.UtcNow, "open", "normal", 3, []);
        var jobs = new Dictionary<string, AdminWorkJob>();
        // The first POST to /work gets 503 and turns this off, so only the second POST succeeds.
        var unavailable = true;
        var service = new ServiceHandler(request =>
        {
            Assert.Equal("Bearer id-token", request.Auth);
            // Once denied, every call gets 403 with a code and a message; the message later shows
            // as the workspace notice.
            if (denied) return Json(new { code = "denied", message = "Admin access was removed." }, HttpStatusCode.Forbidden);
            switch (request.Method.Method, request.Uri.PathAndQuery)
            {
                case ("GET", "/v1/admin-work/capabilities"):
                    return Json(new AdminCapabilities(Owner, true, true, true, true, [new("app", "EvriTor App", Base)]));
                // The ticket search must send all five query keys, with source "all" and an empty
                // appVersion.
                case ("GET", "/v1/admin-work/tickets?q=export&category=bug&status=open&source=all&appVersion="):
                    return Json(new AdminTicketPage([ticket], null));
                case ("GET", "/v1/admin-work/tickets/ticket-1"):
                    return Json(ticket);
                case ("POST", "/v1/admin-work/work") when unavailable:
                    unavailable = false;
                    return Json(new { code = "unavailable", message = "Try again shortly." }, HttpStatusCode.ServiceUnavailable);
                case ("POST", "/v1/admin-work/work"):
                    var submit = JsonSerializer.Deserialize<SubmitWork>(request.Body, web)!;
                    var draft = submit.Draft;
                    var snapshot = new WorkSnapshot(draft.Mode, draft.Repository, draft.ExpectedBaseCommit, draft.Instruction, draft.ReportExcerpt, draft.Diagnostics, draft.AcceptanceCriteria);
                    // Jobs are keyed by request id, so a resent id would replace its entry rather
                    // than add one. Job ids count up from work-0.
                    jobs[submit.RequestId] = new("work-" + jobs.Count, draft.TicketId, snapshot, AdminWorkHash.Snapshot(snapshot), "queued", DateTimeOffset.UtcNow, 1, 0, false);
                    return Json(jobs[submit.RequestId]);
            }
            throw new InvalidOperationException("Unexpected admin work request " + request.Uri);
        });
        using var workspace = new AdminWorkWorkspace(new AdminWorkClient(new HttpClient(service), _ => Task.FromResult(new BackendAccess(Owner, "id-token"))));

        workspace.Bind(Owner);
        await workspace.CheckAccessAsync();
        await workspace.LoadTicketsAsync("export", "bug", "open");
        await workspace.SelectTicketAsync(workspace.Tickets.Single().Id);
        // Builds the draft from the selected ticket and the first repository in the capabilities.
        var draft = AdminWorkPreview.FromTicket(workspace.SelectedTicket!, workspace.Capabilities!.Repositories[0], "investigate", "Find why export fails", "", "Explain the cause");
        await workspace.DispatchAsync(draft);
        // The 503's message becomes the notice instead of an exception.
        Assert.Equal("Try again shortly.", workspace.Notice);
        await workspace.DispatchAsync(draft);

        // Pulls the requestId out of both POST bodies in the handler's request log.
        var sent = service.Requests.Where(request => request.Method == HttpMethod.Post).Select(request => request.Json.GetProperty("requestId").GetString()).ToArray();
        Assert.Equal(2, sent.Length);
        // Equal ids mean the second dispatch reused the first attempt's id, so a service keyed on
        // it, like this handler, records one job.
        Assert.Equal(sent[0], sent[1]);
        // The handler copies the draft into the snapshot unchanged, so the replaced address shows
        // it was removed before posting. The successful dispatch also cleared the notice.
        Assert.Equal(("work-0", "Export fails, reply to [email removed]", null), (workspace.SelectedJob!.Id, workspace.SelectedJob.Snapshot.ReportExcerpt, workspace.Notice));

        denied = true;
        await workspace.LoadTicketsAsync("export", "bug", "open");
        // After the 403 the workspace reports no access, empties the ticket list and shows the
        // service's message.
        Assert.Equal((false, 0, "Admin access was removed."), (workspace.HasAccess, workspace.Tickets.Length, workspace.Notice));
    }
}
