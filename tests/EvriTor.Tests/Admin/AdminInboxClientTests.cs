using System.Net;
using System.Text.Json;
using EvriTor.Contracts;
using EvriTor.Core.Accounts;
using EvriTor.Core.AdminInbox;

namespace EvriTor.Tests.Admin;

/// <summary>
/// Each test instance gets its own temporary database folder, which Dispose deletes.
/// </summary>
public sealed class AdminInboxClientTests : IDisposable
{
    const string Owner = "owner-1";
    readonly string database = Path.Combine(Directory.CreateTempSubdirectory("evritor-issues-").FullName, "library.sqlite");
    readonly List<(HttpMethod Method, string Path, string? Auth, string Body)> requests = [];

    AdminInboxClient Client(Func<HttpRequestMessage, HttpResponseMessage> answer, string account = Owner) =>
        new(new HttpClient(new Handler(async request =>
        {
            // The request is recorded before the answer runs, so even an answer that throws leaves
            // a record.
            requests.Add((request.Method, request.RequestUri!.PathAndQuery, request.Headers.Authorization?.ToString(),
                request.Content is null ? "" : await request.Content.ReadAsStringAsync()));
            return answer(request);
        })), _ => Task.FromResult(new BackendAccess(account, "id-token")));

    static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value, new JsonSerializerOptions(JsonSerializerDefaults.Web))) };

    [Fact]
    public async Task AcceptedReportLeavesTheOutbox()
    {
        var reports = new AppIssueReports(database, Client(request =>
            Json(new AppIssueReceipt(request.RequestUri!.Segments[^1], "accepted", "ticket-1", DateTimeOffset.UtcNow))));
        reports.Initialize();
        var id = Guid.NewGuid().ToString("D");

        await reports.ReportAsync(Owner, "export", "export_failed", "1.2.3", eventId: id);

        Assert.Equal(0, reports.Pending(Owner));
        var sent = Assert.Single(requests);
        Assert.Equal((HttpMethod.Put, "/v1/app-issues/" + id, "Bearer id-token"), (sent.Method, sent.Path, sent.Auth));
        Assert.Equal("export_failed", JsonDocument.Parse(sent.Body).RootElement.GetProperty("code").GetString());
    }

    [Fact]
    public async Task FailedReportStaysAndBacksOff()
    {
        // Every request gets 503, so the report can never be accepted.
        var reports = new AppIssueReports(database, Client(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)));
        reports.Initialize();

        await reports.ReportAsync(Owner, "app", "app_crash", "1.2.3");
        await reports.FlushAsync(Owner);

        Assert.Equal(1, reports.Pending(Owner));
        // Only one request is recorded, so the immediate flush sent nothing after the failed
        // report.
        Assert.Single(requests);
        Assert.Equal("Issue reports are waiting to retry.", reports.LastStatus);
    }

    [Fact]
    public async Task CallForAnotherAccountIsRefusedBeforeSending()
    {
        // Any send would throw, and the access account "owner-2" differs from Owner.
        var client = Client(_ => throw new InvalidOperationException("sent"), account: "owner-2");

        var error = await Assert.ThrowsAsync<AdminInboxException>(() => client.ListAsync(Owner, "issues"));

        Assert.Equal("account_changed", error.Code);
        Assert.Empty(requests);
    }

    [Fact]
    public async Task WorkspaceListsAndSavesAtTheLoadedRevision()
    {
        var ticket = new AdminTicket("t1", "current_app", "bug", "Export stopped", "1.2.3", DateTimeOffset.UtcNow,
            "open", "normal", 7, []);
        // PATCH returns revision 8, a GET ending in /t1 returns the ticket, and any other request
        // returns a one-item page.
        var client = Client(request => request.Method == HttpMethod.Patch
            ? Json(ticket with { Status = "resolved", FixedInVersion = "1.2.4", Revision = 8 })
            : request.RequestUri!.AbsolutePath.EndsWith("/t1") ? Json(ticket) : Json(new AdminTicketPage([ticket], null)));
        using var workspace = new AdminInboxWorkspace(client);
        workspace.Bind(Owner);

        await workspace.RefreshAsync("issues", "open", "1.2.3");
        await workspace.SelectAsync("t1");
        Assert.True(await workspace.SaveAsync("resolved", "1.2.4"));

        Assert.Equal("/v1/admin/inbox?kind=issues&status=open&version=1.2.3", requests[0].Path);
        var update = JsonDocument.Parse(requests[^1].Body).RootElement;
        // The update carries revision 7, the one that was loaded, not the 8 the server returns.
        Assert.Equal((HttpMethod.Patch, 7L, "1.2.4"), (requests[^1].Method,
            update.GetProperty("expectedRevision").GetInt64(), update.GetProperty("fixedInVersion").GetString()));
        // After saving, the listed item shows the revision from the server's response.
        Assert.Equal(8, Assert.Single(workspace.Items).Revision);
    }

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(database)!, true);
}

file sealed class Handler(Func<HttpRequestMessage, Task<HttpResponseMessage>> answer) : HttpMessageHandler
{
    /// <summary>
    /// The cancellation token is ignored.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) => answer(request);
}
