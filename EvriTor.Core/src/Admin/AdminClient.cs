/*
 * Fetches an admin access check and usage reports from the account service for one owner, and
 * turns every failure into an AdminException carrying one of three codes. CheckAccessAsync and
 * GetReportAsync both go through RequestAsync. RequestAsync gets a bearer token from the injected
 * authorize delegate, confirms that the token's account is the owner and sends a GET with a
 * 30-second timeout. It then buffers at most 2 MiB, parses the JSON and requires its accountId to
 * echo the owner. GetReportAsync then deserializes the report object and runs AdminReport.Validate
 * before returning it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EvriTor.Core.Accounts;

namespace EvriTor.Core.Admin;

/// <summary>
/// Code holds "denied", "unavailable" or "response" from the factories at the bottom of
/// AdminClient, so callers can branch on it while showing Message to the user.
/// </summary>
public sealed class AdminException(String code, String message) : Exception(message)
{
    public String Code { get; } = code;
}

public sealed class AdminClient : IAdminService
{
    /// <summary>
    /// GetReportAsync matches against these exactly (ordinal, case-sensitive), so a range that
    /// passes can be appended to the query string without escaping.
    /// </summary>
    public static readonly String[] Ranges = ["24h", "7d", "30d", "90d"];
    /// <summary>
    /// Case-insensitive binding maps camelCase JSON names onto the PascalCase properties of
    /// AdminReport, and the depth cap matches the parse limit in RequestAsync.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        MaxDepth = 32,
    };
    private readonly HttpClient http;
    private readonly Func<CancellationToken, Task<GatewayAccess>> authorize;

    public AdminClient(HttpClient http, Func<CancellationToken, Task<GatewayAccess>> authorize)
    {
        this.http = http;
        this.authorize = authorize;
    }

    public async Task CheckAccessAsync(String owner, CancellationToken token = default)
    {
        using var document = await RequestAsync(owner, "access", token);
        // Only a strict true is access. A present boolean field does not make
        // the entire response a valid allow/deny answer.
        if (!document.RootElement.TryGetProperty("allowed", out var allowed) ||
            allowed.ValueKind != JsonValueKind.True) throw Denied();
    }

    public async Task<AdminReport> GetReportAsync(
        String owner,
        String range,
        CancellationToken token = default)
    {
        // The range is rejected here, before any token is requested or request is sent.
        if (!Array.Exists(Ranges, value => String.Equals(value, range, StringComparison.Ordinal)))
            throw new ArgumentException("Choose a supported date range.", nameof(range));
        using var document = await RequestAsync(owner, "reports?range=" + range, token);
        try
        {
            var root = document.RootElement;
            // GetProperty throws KeyNotFoundException when "report" is absent and
            // InvalidOperationException when the root is not an object; the filter below turns
            // both into a "response" error.
            var report = root.GetProperty("report").Deserialize<AdminReport>(Json);
            if (report is null) throw Invalid();
            // Validate throws an AdminException itself, which the filter does not catch, so it
            // reaches the caller unchanged.
            report.Validate();
            return report;
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw Invalid();
        }
    }

    private async Task<JsonDocument> RequestAsync(String owner, String path, CancellationToken token)
    {
        // Linking lets both the caller's token and the 30-second timeout stop the authorize call,
        // the send and the body read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        // Cancellation caused by the timeout alone, transport errors and account errors other than
        // "signed_out" become "unavailable", while malformed JSON becomes "response"; cancellation
        // by the caller is rethrown as is.
        try
        {
            var access = await authorize(timeout.Token);
            // The owner is checked against the token's account before sending, so no request goes
            // out for a different account.
            if (String.IsNullOrWhiteSpace(owner) || access.AccountId != owner) throw Denied();
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                new Uri(AccountClient.Service, "api/native-admin/" + path));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access.Token);
            request.Headers.Add("x-evritor-client", "desktop");
            request.Headers.Add("x-evritor-edition", "core");
            // ResponseHeadersRead lets the status and the declared length be checked before any of
            // the body is buffered.
            using var response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw Denied();
            if (!response.IsSuccessStatusCode) throw Unavailable();
            // A declared length over 2 MiB fails fast, but the header may be missing, so the loop
            // below still enforces the cap.
            if (response.Content.Headers.ContentLength > 2_097_152) throw Invalid();
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var bytes = new MemoryStream();
            var buffer = new Byte[8192];
            int read;
            while ((read = await stream.ReadAsync(buffer, timeout.Token)) != 0)
            {
                // The check runs before writing, so the buffer never exceeds the cap: with
                // 2,090,000 bytes held and 8,192 more read, the total of 2,098,192 fails.
                if (bytes.Length + read > 2_097_152) throw Invalid();
                bytes.Write(buffer, 0, read);
            }
            var document = JsonDocument.Parse(
                bytes.ToArray(),
                new JsonDocumentOptions { MaxDepth = 32 });
            // The body must name the same account as the caller; otherwise it is treated as a
            // denial.
            if (!document.RootElement.TryGetProperty("accountId", out var accountId) ||
                accountId.ValueKind != JsonValueKind.String ||
                accountId.GetString() != owner)
            {
                // The caller never receives this document, so it has to be disposed here.
                document.Dispose();
                throw Denied();
            }
            return document;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw Unavailable(); }
        catch (AccountException error) { throw error.Code == "signed_out" ? Denied() : Unavailable(); }
        catch (HttpRequestException) { throw Unavailable(); }
        catch (JsonException) { throw Invalid(); }
        catch (InvalidOperationException) { throw Invalid(); }
    }

    private static AdminException Denied() => new(
        "denied",
        "Admin access is unavailable for this account. Sign in again if your access has changed.");
    private static AdminException Unavailable() => new(
        "unavailable",
        "Couldn't load admin reports. Check your connection and try again.");
    private static AdminException Invalid() => new(
        "response",
        "The report service returned an unexpected response. Try again later.");
}

/// <summary>
/// System.Text.Json fills this from the "report" object; list properties default to empty but
/// become null if the JSON sends null.
/// </summary>
public sealed class AdminReport
{
    public Boolean Configured { get; init; }
    public DateTimeOffset? AsOf { get; init; }
    public AdminRange? Range { get; init; }
    public String? Message { get; init; }
    public AdminSummary? Summary { get; init; }
    public AdminDirectory? Directory { get; init; }
    public List<AdminUser> Users { get; init; } = [];
    public Boolean UsersTruncated { get; init; }
    public Int32 ObservedUsersShown { get; init; }
    public List<AdminError> Errors { get; init; } = [];
    public Int32 ErrorLimit { get; init; }
    public Dictionary<String, AdminSection> Sections { get; init; } = [];

    internal void Validate()
    {
        // Any response has to have non-null lists, at most 2000 users, at most 50 errors, every
        // user a non-blank Uid of at most 200 characters, and every error a message of at most
        // 1000 and details of at most 20000 characters. A configured report additionally needs
        // AsOf, Range, Directory and the "summary", "users" and "errors" sections.
        if (Users is null || Errors is null || Sections is null ||
            Users.Count > 2000 || Errors.Count > 50 ||
            (Configured && (AsOf is null || Range is null || Directory is null ||
                !(new[] { "summary", "users", "errors" }).All(Sections.ContainsKey))) ||
            (Users.Any(user => user is null || String.IsNullOrWhiteSpace(user.Uid) ||
                user.Uid.Length > 200) ||
            Errors.Any(error => error is null || error.Details is null ||
                error.Details.Length > 20000 || error.Message is null ||
                error.Message.Length > 1000)))
            throw new AdminException("response", "The report service returned an unexpected response. Try again later.");
    }

    /// <summary>
    /// This is false for an unconfigured report, a missing or null section, or any state other than
    /// exactly "ready".
    /// </summary>
    public Boolean Ready(String section) => Configured &&
        Sections.TryGetValue(section, out var value) && value?.State == "ready";
}
public sealed record AdminRange(DateTimeOffset Start, DateTimeOffset End);
public sealed record AdminDirectory(Boolean Available, Int64? Count, Boolean Truncated);
public sealed record AdminSection(String State, Boolean Cached, String? Message);
