namespace EvriTor.Core.AdminInbox;

using EvriTor.Contracts;
using EvriTor.Core.Accounts;
using EvriTor.Core.Highlights;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

/// <summary>Account-bound reads and status changes for the admin reports inbox.</summary>
public interface IAdminInboxService
{
    Task<AdminTicketPage> ListAsync(string owner, string kind, string status = "all", string version = "",
        string? cursor = null, CancellationToken token = default);
    Task<AdminTicket> GetAsync(string owner, string id, CancellationToken token = default);
    Task<AdminFeatureRequester> RequesterAsync(string owner, string id, CancellationToken token = default);
    Task<AdminTicket> UpdateAsync(string owner, AdminTicket ticket, string status, string? fixedVersion,
        CancellationToken token = default);
}

/// <summary>
/// Code is "denied", "account" or "account_changed" for account-level failures; the message is
/// shown to the user.
/// </summary>
public sealed class AdminInboxException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// Every call is checked against the account signed in at send time, so an inbox loaded for one
/// account is never read or written as another.
/// </summary>
public sealed class AdminInboxClient : IAdminInboxService, IAppIssueClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http;
    private readonly Func<CancellationToken, Task<BackendAccess>> access;

    public AdminInboxClient(HttpClient http, Func<CancellationToken, Task<BackendAccess>> access)
    {
        this.http = http;
        this.access = access;
    }

    public Task<AdminTicketPage> ListAsync(string owner, string kind, string status = "all", string version = "",
        string? cursor = null, CancellationToken token = default) =>
        SendAsync<AdminTicketPage>(owner, HttpMethod.Get,
            "v1/admin/inbox?kind=" + Uri.EscapeDataString(kind) + "&status=" + Uri.EscapeDataString(status) +
            "&version=" + Uri.EscapeDataString(version) + (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor)),
            null, token);

    public Task<AdminTicket> GetAsync(string owner, string id, CancellationToken token = default) =>
        SendAsync<AdminTicket>(owner, HttpMethod.Get, "v1/admin/inbox/" + Uri.EscapeDataString(id), null, token);

    public Task<AdminFeatureRequester> RequesterAsync(string owner, string id, CancellationToken token = default) =>
        SendAsync<AdminFeatureRequester>(owner, HttpMethod.Get,
            "v1/admin/inbox/" + Uri.EscapeDataString(id) + "/requester", null, token);

    /// <summary>
    /// Sends the revision the ticket was loaded at, so a change made elsewhere meanwhile is
    /// refused by the service instead of overwritten.
    /// </summary>
    public Task<AdminTicket> UpdateAsync(string owner, AdminTicket ticket, string status, string? fixedVersion,
        CancellationToken token = default) =>
        SendAsync<AdminTicket>(owner, HttpMethod.Patch, "v1/admin/inbox/" + Uri.EscapeDataString(ticket.Id),
            new UpdateAdminTicket(status, ticket.Priority, ticket.Revision, Guid.NewGuid().ToString("D"), fixedVersion),
            token);

    /// <summary>The event ID is the resource name, so a resent issue is stored once.</summary>
    public Task<AppIssueReceipt> SubmitAsync(string owner, string id, SubmitAppIssue issue,
        CancellationToken token = default) =>
        SendAsync<AppIssueReceipt>(owner, HttpMethod.Put, "v1/app-issues/" + Uri.EscapeDataString(id), issue, token);

    public async Task<T> SendAsync<T>(string owner, HttpMethod method, string path, object? body,
        CancellationToken token)
    {
        BackendAccess current;
        try { current = await access(token); }
        catch (AccountException e) { throw new AdminInboxException("account", e.Message); }
        if (current.AccountId != owner)
            throw new AdminInboxException("account_changed", "The signed-in account changed. Refresh to load reports for this account.");
        // Linked source: the 20-second limit and the caller's token both cancel the request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var message = new HttpRequestMessage(method, new Uri(HostedAnalysisClient.Service, path));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.IdToken);
        if (body is not null) message.Content = JsonContent.Create(body, options: Json);
        using var response = await http.SendAsync(message, timeout.Token);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new AdminInboxException("denied", "Admin reports are unavailable for this account.");
        if (response.StatusCode == HttpStatusCode.Conflict)
            throw new AdminInboxException("conflict", "This report changed since it was loaded. Refresh and try again.");
        if (!response.IsSuccessStatusCode)
            throw new AdminInboxException("service", "The reporting service couldn’t complete that request. Try again later.");
        try
        {
            return await response.Content.ReadFromJsonAsync<T>(Json, timeout.Token)
                ?? throw new JsonException();
        }
        catch (JsonException)
        {
            throw new AdminInboxException("response", "The reporting service returned an unexpected response.");
        }
    }
}
