/*
 * Wraps the admin-work HTTP API for tickets, work jobs and worker devices. Each public method
 * checks its arguments locally, builds a path under "admin-work/", and calls the private generic
 * SendAsync. It then checks the decoded reply with AdminWorkValidation before returning it.
 * SendAsync gets a fresh BackendAccess from the access delegate on every call, sends its IdToken
 * as a bearer header, and limits each request to 30 seconds. It maps transport failures, 404s,
 * error bodies, and oversized or malformed replies to AdminWorkException codes. The only state is
 * the injected HttpClient, the delegate and the static serializer options.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net;
using EvriTor.Contracts;
using EvriTor.Core.Accounts;

namespace EvriTor.Core.AdminWork;

public sealed class AdminWorkClient : IAdminWorkService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read. MaxDepth
    /// 32 applies to both request bodies and decoded replies.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 32 };
    HttpClient http;
    /// <summary>
    /// Invoked once per request, before the timeout starts. The BackendAccess it returns supplies
    /// both the base URI, through Api, and the bearer token.
    /// </summary>
    Func<CancellationToken, Task<BackendAccess>> access;

    public AdminWorkClient(HttpClient http, Func<CancellationToken, Task<BackendAccess>> access)
    {
        this.http = http;
        this.access = access;
    }

    public async Task<AdminCapabilities> CapabilitiesAsync(string owner,
        CancellationToken token = default)
    {
        var capability = await SendAsync<AdminCapabilities>(owner, HttpMethod.Get,
            "capabilities", null, token);
        // A well-formed capability record still fails as "denied" when its AccountId is not the
        // requesting owner.
        if (capability.AccountId != owner) throw Denied();
        AdminWorkValidation.Capabilities(capability);
        return capability;
    }

    public async Task<AdminTicketPage> TicketsAsync(string owner, string query, string category,
        string status, string? cursor, string source = "all", string appVersion = "",
        CancellationToken token = default)
    {
        // Category and status go into the query unescaped because Filter limits them to the fixed
        // lists or "all". For example, query " x y " becomes
        // "tickets?q=x%20y&category=all&status=open&source=all&appVersion=".
        AdminWorkValidation.Filter(query, category, status);
        Cursor(cursor);
        if (source is not ("all" or "current_app" or "admin")) throw new ArgumentException("Choose a valid source.");
        AdminWorkValidation.Text(appVersion, 64);
        var path = "tickets?q=" + Uri.EscapeDataString(query.Trim()) + "&category=" + category +
            "&status=" + status + "&source=" + source + "&appVersion=" + Uri.EscapeDataString(appVersion.Trim()) +
            (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
        var page = await SendAsync<AdminTicketPage>(owner, HttpMethod.Get, path, null, token);
        // A missing Items array, or more than 50 items, counts as a malformed page. The server's
        // NextCursor must pass the same rule as the caller's cursor, so it can be sent back
        // unchanged.
        if (page.Items is null || page.Items.Length > 50) throw Invalid();
        foreach (var ticket in page.Items) AdminWorkValidation.Ticket(ticket);
        Cursor(page.NextCursor);
        return page;
    }

    public async Task<AdminTicket> TicketAsync(string owner, string id,
        CancellationToken token = default)
        => Valid(await SendAsync<AdminTicket>(owner, HttpMethod.Get, "tickets/" + Id(id), null,
            token));

    public async Task<AdminTicket> CreateTicketAsync(string owner,
        CreateAdminTicket request, CancellationToken token = default)
    {
        AdminWorkValidation.Category(request.Category);
        AdminWorkValidation.Text(request.Description, 4000, required: true);
        return Valid(await SendAsync<AdminTicket>(owner, HttpMethod.Post, "tickets", request,
            token));
    }

    public async Task<AdminTicket> UpdateTicketAsync(string owner, string id,
        UpdateAdminTicket request, CancellationToken token = default)
    {
        AdminWorkValidation.Status(request.Status);
        AdminWorkValidation.Priority(request.Priority);
        return Valid(await SendAsync<AdminTicket>(owner, HttpMethod.Patch, "tickets/" + Id(id),
            request, token));
    }

    public async Task<AdminTicket> AddNoteAsync(string owner, string id,
        AddAdminNote request, CancellationToken token = default)
    {
        AdminWorkValidation.Text(request.Text, 4000, required: true);
        return Valid(await SendAsync<AdminTicket>(owner, HttpMethod.Post, "tickets/" + Id(id) + "/notes",
            request, token));
    }

    public async Task<AdminWorkPage> WorkAsync(string owner, string? ticketId, string? cursor,
        CancellationToken token = default)
    {
        Cursor(cursor);
        // Id is called here only for its check; the original string is escaped into the query.
        if (ticketId is not null) Id(ticketId);
        var path = "work?" + (ticketId is null ? "" : "ticketId=" + Uri.EscapeDataString(ticketId)) +
            (cursor is null ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
        var page = await SendAsync<AdminWorkPage>(owner, HttpMethod.Get, path, null, token);
        if (page.Items is null || page.Items.Length > 50) throw Invalid();
        foreach (var job in page.Items) AdminWorkValidation.Job(job, fullResult: false);
        Cursor(page.NextCursor);
        return page;
    }

    public async Task<AdminWorkJob> JobAsync(string owner, string id,
        CancellationToken token = default)
        => Valid(await SendAsync<AdminWorkJob>(owner, HttpMethod.Get, "work/" + Id(id), null, token));

    public async Task<AdminWorkJob> SendAsync(string owner, SubmitWork request,
        CancellationToken token = default)
    {
        // The draft is checked locally so an invalid submission never reaches the service.
        AdminWorkValidation.Draft(request.Draft);
        return Valid(await SendAsync<AdminWorkJob>(owner, HttpMethod.Post, "work", request, token));
    }

    public async Task<AdminWorkJob> CancelAsync(string owner, string id,
        CancelAdminWork request, CancellationToken token = default)
        => Valid(await SendAsync<AdminWorkJob>(owner, HttpMethod.Post, "work/" + Id(id) + "/cancel",
            request, token));

    public async Task<AdminWorkJob> ReviewAsync(string owner, string id,
        ReviewAdminWork request, CancellationToken token = default)
    {
        // Only the exact lowercase strings "accepted" and "rejected" pass.
        if (request.Decision is not ("accepted" or "rejected")) throw new ArgumentException("Choose Accept or Reject.");
        return Valid(await SendAsync<AdminWorkJob>(owner, HttpMethod.Post, "work/" + Id(id) + "/review",
            request, token));
    }

    public async Task<AdminWorkerDevice[]> DevicesAsync(string owner,
        CancellationToken token = default)
    {
        var devices = await SendAsync<AdminWorkerDevice[]>(owner, HttpMethod.Get, "devices", null,
            token);
        // The array cannot be null here, because SendAsync turns a JSON null into the "response"
        // error. More than 20 devices, or any device with a bad id or a blank name or a name over
        // 80 characters, rejects the whole list.
        if (devices.Length > 20 || devices.Any(device => device is null
            || !AdminWorkValidation.SafeId(device.Id) || string.IsNullOrWhiteSpace(device.Name)
            || device.Name.Length > 80)) throw Invalid();
        return devices;
    }

    public async Task<WorkerPairingOffer> PairingAsync(string owner,
        CancellationToken token = default)
    {
        var offer = await SendAsync<WorkerPairingOffer>(owner, HttpMethod.Post, "pairing",
            new { }, token);
        // The code must be 32 to 128 URL-safe characters. The expiry must be later than the local
        // clock and at most 15 minutes ahead of it.
        if (!System.Text.RegularExpressions.Regex.IsMatch(offer.Code ?? "", "^[A-Za-z0-9_-]{32,128}$")
            || offer.ExpiresAt <= DateTimeOffset.UtcNow || offer.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(15))
            throw Invalid();
        return offer;
    }

    public Task RevokeAsync(string owner, string id, CancellationToken token = default)
        => SendAsync<JsonElement>(owner, HttpMethod.Post, "devices/" + Id(id) + "/revoke",
            new { }, token);

    static string Id(string id)
    {
        if (!AdminWorkValidation.SafeId(id)) throw new ArgumentException("Choose a valid item.");
        return id;
    }
    static void Cursor(string? cursor)
    {
        // Null means no cursor. Otherwise the cursor may have at most 2048 characters and no
        // control characters.
        if (cursor is not null && (cursor.Length > 2048 || cursor.Any(char.IsControl)))
            throw Invalid();
    }
    /// <summary>
    /// These Valid overloads let expression-bodied methods check the reply inline. The job overload
    /// uses the full result check, which recomputes the patch hash.
    /// </summary>
    static AdminTicket Valid(AdminTicket ticket)
    {
        AdminWorkValidation.Ticket(ticket);
        return ticket;
    }
    static AdminWorkJob Valid(AdminWorkJob job)
    {
        AdminWorkValidation.Job(job);
        return job;
    }

    async Task<T> SendAsync<T>(string owner, HttpMethod method, string path, object? body,
        CancellationToken token)
    {
        HttpResponseMessage response;
        try
        {
            // The access call sits outside the 30-second limit, so only the caller's token can
            // stop it.
            var target = await access(token);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The linked source fires either when the caller cancels or after 30 seconds,
            // whichever comes first.
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            using var request = new HttpRequestMessage(method, target.Api("admin-work/" + path));
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + target.IdToken);
            if (body is not null) request.Content = JsonContent.Create(body, options: Json);
            response = await http.SendAsync(request, cts.Token);
        }
        catch (OperationCanceledException ex) when (!token.IsCancellationRequested)
        {
            // The filter lets cancellation by the caller propagate unchanged. Any other
            // cancellation, such as the 30-second limit, is reported as a timeout.
            throw new AdminWorkException("timeout", "The admin service did not respond in time. Try again later.", ex);
        }
        catch (HttpRequestException)
        {
            // Network-level failures become "unavailable", and the inner exception is not
            // attached.
            throw Unavailable();
        }
        using (response)
        {
            // This check runs before the generic failure branch, so a 404 on any path, including a
            // single ticket or job, reports the feature as unavailable.
            if (response.StatusCode == HttpStatusCode.NotFound) throw new AdminWorkException("not-found", "Tickets and Work is not available from that backend.");
            if (!response.IsSuccessStatusCode)
            {
                var problem = null as RemoteProblem;
                try
                {
                    using var errorStream = await response.Content.ReadAsStreamAsync(token);
                    // A JSON null body leaves problem null, giving code "service" and the default
                    // message. A body that is not JSON becomes the "response" error.
                    problem = await JsonSerializer.DeserializeAsync<RemoteProblem>(errorStream, Json, token);
                }
                catch (JsonException) { throw Invalid(); }
                catch (NotSupportedException) { throw Invalid(); }
                throw new AdminWorkException(problem?.Code ?? "service", problem?.Message ?? "The admin service couldn't complete that request.");
            }
            // A declared length over 2,200,000 bytes is rejected before anything is read.
            if (response.Content.Headers.ContentLength > 2_200_000)
                throw Invalid();
            // For example, a Content-Length of 100 gives a 101-byte buffer, so the first read can
            // take the whole body and the next returns 0. A length of 0 gives 1, and an unknown or
            // large length gives 16,384.
            var bufferSize = response.Content.Headers.ContentLength is long length
                ? (int)Math.Clamp(length + 1, 1L, 16_384L) : 16_384;
            await using var stream = await response.Content.ReadAsStreamAsync(token);
            // A seekable stream gets a second length check that does not depend on the header.
            if (stream.CanSeek && stream.Length > 2_200_000)
                throw Invalid();
            await using var output = new MemoryStream();
            var buffer = new byte[bufferSize];
            while (true)
            {
                var read = await stream.ReadAsync(buffer, token);
                // The total is checked before the end-of-stream test. A body of exactly 2,200,000
                // bytes passes, while 2,200,001 fails even without a Content-Length header.
                if (output.Length + read > 2_200_000)
                    throw Invalid();
                if (read == 0)
                    break;
                await output.WriteAsync(buffer.AsMemory(0, read), token);
            }
            try
            {
                // GetBuffer reads the stream's own array without copying. The length cap keeps the
                // checked cast in range, and a literal JSON null becomes the "response" error.
                return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(output.GetBuffer(), 0,
                    checked((int)output.Length)), Json) ?? throw Invalid();
            }
            catch (JsonException) { throw Invalid(); }
        }
    }

    /// <summary>
    /// This is internal so AdminWorkValidation can raise the same "response" error for bad server
    /// data.
    /// </summary>
    internal static AdminWorkException Invalid() => new("response",
        "The admin service returned an unexpected response. Try again later.");
    static AdminWorkException Denied() => new("denied",
        "Tickets and Work access is unavailable for this account.");
    static AdminWorkException Unavailable() => new("unavailable",
        "Couldn't reach Tickets and Work. Check your connection and try again.");
}

/// <summary>Error body of the admin service; either field may be missing.</summary>
sealed record RemoteProblem(string? Code, string? Message);
