/*
 * Holds the HTTP calls for admin reporting and the state built on them. AdminReportingClient sends
 * notification, mark-read and funnel requests through AdminInboxClient with the owner account, and
 * probes a public health endpoint directly. EditorEventClient forwards "editor_action" telemetry
 * as a PUT keyed by event id, only for the account signed in. AdminReportingState binds to one
 * owner, runs one refresh at a time and uses a generation counter plus a per-binding cancellation
 * source so results from an earlier sign-in are dropped; on non-access failures it calls Healthy
 * to choose between two connection notices. AdminRequesterText validates and formats requester
 * identity.
 */
namespace EvriTor.Core.AdminInbox;

using EvriTor.Contracts;
using EvriTor.Core.Highlights;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

/// <summary>Live account-bound reporting and funnel reads for the admin inbox.</summary>
public sealed class AdminReportingClient : IAdminReportingClient
{
    private readonly AdminInboxClient inbox;
    private readonly HttpClient http;

    public AdminReportingClient(AdminInboxClient inbox, HttpClient http)
    {
        this.inbox = inbox;
        this.http = http;
    }

    /// <summary>Loads the materialized sidebar counts for the signed-in admin.</summary>
    public Task<AdminNotificationSnapshot> Notifications(string owner, CancellationToken token) =>
        inbox.SendAsync<AdminNotificationSnapshot>(owner, HttpMethod.Get, "v1/admin/notifications", null, token);

    /// <summary>Marks admin notifications read through the deliberate snapshot observed by the UI.</summary>
    public async Task MarkRead(string owner, DateTimeOffset through, CancellationToken token) =>
        await inbox.SendAsync<MarkAdminNotificationsRead>(
            owner, HttpMethod.Post, "v1/admin/notifications/read", new MarkAdminNotificationsRead(through), token);

    /// <summary>Loads the editor funnel report for the last seven days.</summary>
    public Task<EditorFunnelReport> Funnel(string owner, CancellationToken token) =>
        inbox.SendAsync<EditorFunnelReport>(owner, HttpMethod.Get, "v1/admin/editor-funnel?days=7", null, token);

    /// <summary>Checks only the service's public health response, with a five-second limit.</summary>
    public async Task<bool> Healthy(CancellationToken token)
    {
        // The linked source cancels when the caller's token does or after five seconds.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        // A cancellation caused only by the timeout returns false; cancellation of the caller's
        // token is not caught and propagates.
        try
        {
            using HttpResponseMessage response = await http.GetAsync(
                new Uri(HostedAnalysisClient.Service, "health"), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (!response.IsSuccessStatusCode) return false;
            await using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            // One byte over the 1024-byte limit, so filling the buffer proves the body is too
            // large without reading the rest; the loop stops at end of stream or a full buffer.
            byte[] bytes = new byte[1025];
            int size = 0;
            while (size < bytes.Length)
            {
                int read = await stream.ReadAsync(bytes.AsMemory(size), timeout.Token);
                if (read == 0) break;
                size += read;
            }
            // A 1025-byte read is rejected; a body of "{}" parses but has no status, so the result
            // is false.
            if (size > 1024) return false;
            using JsonDocument document = JsonDocument.Parse(bytes.AsMemory(0, size));
            return document.RootElement.TryGetProperty("status", out JsonElement status) && status.GetString() == "ok";
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return false; }
        catch (HttpRequestException) { return false; }
        catch (JsonException) { return false; }
    }
}

/// <summary>Sends editor events for the account that is currently signed in.</summary>
public sealed class EditorEventClient
{
    private readonly AdminInboxClient inbox;
    private readonly Func<string?> currentOwner;

    public EditorEventClient(AdminInboxClient inbox, Func<string?> currentOwner)
    {
        this.inbox = inbox;
        this.currentOwner = currentOwner;
    }

    public async Task SendAsync(Telemetry.TelemetryEvent item, CancellationToken token)
    {
        // Events of other names, or for an account other than the current one, are dropped without
        // a request.
        if (item.Name != "editor_action" || currentOwner() != item.AccountId) return;
        // A missing or null property reads as null; required fields fall back to empty text, and
        // is_test holds only when the value's text is exactly "True", as a boolean true gives.
        string? Text(string key) => item.Properties.TryGetValue(key, out object? text) ? text?.ToString() : null;
        var body = new SubmitEditorEvent(
            Text("stage") ?? "",
            Text("editor") ?? "",
            Text("session_id") ?? "",
            Text("operation_id"),
            Text("app_version") ?? "",
            item.Timestamp,
            Text("is_test") == "True");
        // The current account is checked again right before the request goes out.
        if (currentOwner() != item.AccountId) return;
        await inbox.SendAsync<EditorEventReceipt>(
            item.AccountId, HttpMethod.Put, "v1/editor-events/" + item.Id, body, token);
    }
}

/// <summary>Single-flight account-bound badge and log-report state that cannot leak across sessions.</summary>
public sealed class AdminReportingState : IDisposable
{
    private IAdminReportingClient client;
    /// <summary>
    /// Token source for the current binding, replaced on every Bind so awaits started for the
    /// previous owner are cancelled.
    /// </summary>
    private CancellationTokenSource lifetime;
    private string? owner;
    private int generation;
    /// <summary>
    /// Single-flight guard: RefreshAsync returns at once while it is set.
    /// </summary>
    private bool loading;

    public AdminReportingState(IAdminReportingClient client)
    {
        this.client = client;
        lifetime = new();
    }

    public event Action? Changed;
    public AdminNotificationSnapshot? Snapshot { get; private set; }
    public EditorFunnelReport? Funnel { get; private set; }
    public string? Notice { get; private set; }
    public bool ConnectionWarning { get; private set; }
    public bool Loading => loading;
    public bool IncludeFunnel { get; set; }
    /// <summary>
    /// "!" wins for a connection warning or either alert; otherwise issue groups plus features are
    /// summed, e.g. 60 + 50 gives "99+", 3 + 4 gives "7", and 0 or no snapshot gives empty text.
    /// </summary>
    public string Badge => ConnectionWarning || (Snapshot?.CrashVolumeAlert ?? false) || (Snapshot?.BackendErrorAlert ?? false)
        ? "!"
        : Snapshot?.Counts.IssueGroups + Snapshot?.Counts.Features is > 99 ? "99+" : Snapshot?.Counts.IssueGroups + Snapshot?.Counts.Features is > 0 ? (Snapshot.Counts.IssueGroups + Snapshot.Counts.Features).ToString() : "";

    /// <summary>Clears every account-bound value and invalidates work for the prior sign-in.</summary>
    public void Bind(string? next)
    {
        if (owner == next) return;
        owner = next;
        ++generation;
        lifetime.Cancel();
        lifetime.Dispose();
        lifetime = new();
        Snapshot = null;
        Funnel = null;
        Notice = null;
        ConnectionWarning = false;
        // Resetting the flag lets a refresh for the new owner start while the old one is still
        // awaiting; the old run's finally fails Current and leaves the flag alone.
        loading = false;
        Changed?.Invoke();
    }

    public async Task RefreshAsync()
    {
        if (owner is null || loading) return;
        string account = owner;
        int epoch = generation;
        CancellationToken token = lifetime.Token;
        loading = true;
        Changed?.Invoke();
        try
        {
            AdminNotificationSnapshot snapshot;
            try
            {
                snapshot = await client.Notifications(account, token);
                // After each await the run checks generation, owner and token before writing
                // anything.
                if (!Current(epoch, account, token)) return;
                Snapshot = snapshot;
                ConnectionWarning = false;
                Notice = null;
                Changed?.Invoke();
                // A funnel failure with a non-access code keeps the fresh counts and only sets a
                // notice; access-code failures fall to the outer handler, and other exceptions to
                // the connection handler.
                try
                {
                    if (IncludeFunnel)
                    {
                        EditorFunnelReport funnel = await client.Funnel(account, token);
                        if (Current(epoch, account, token)) Funnel = funnel;
                    }
                }
                catch (AdminInboxException ex) when (ex.Code is not ("denied" or "account" or "account_changed"))
                {
                    if (Current(epoch, account, token)) Notice = "Editor stats are unavailable. Report counts are current.";
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (AdminInboxException ex) when (ex.Code is "denied" or "account" or "account_changed")
            {
                // Access failures clear the counts and funnel rather than leaving another
                // account's data on screen.
                if (Current(epoch, account, token))
                {
                    Snapshot = null;
                    Funnel = null;
                    ConnectionWarning = false;
                    Notice = ex.Message;
                }
            }
            catch
            {
                bool healthy = false;
                // A failing health probe counts as unhealthy; a healthy probe means the service
                // answers but reporting failed.
                try { healthy = await client.Healthy(token); } catch { }
                if (!Current(epoch, account, token)) return;
                ConnectionWarning = true;
                Notice = healthy
                    ? "Reporting is unavailable. Cached counts may be out of date."
                    : "Can’t reach the reporting service. Check your connection; counts may be out of date.";
            }
        }
        finally
        {
            if (Current(epoch, account, token))
            {
                loading = false;
                Changed?.Invoke();
            }
        }
    }

    public async Task MarkReadAsync()
    {
        if (owner is null || Snapshot is null || loading) return;
        string account = owner;
        int epoch = generation;
        // Marks read only up to the snapshot time the UI has shown, not the moment of the call.
        DateTimeOffset through = Snapshot.AsOf;
        CancellationToken token = lifetime.Token;
        try
        {
            await client.MarkRead(account, through, token);
            // The follow-up refresh runs only if the binding is unchanged since the call began.
            if (epoch == generation && account == owner) await RefreshAsync();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (AdminInboxException ex)
        {
            // Errors are shown only if no rebind has happened since the call began.
            if (epoch == generation)
            {
                Notice = ex.Message;
                if (ex.Code is "denied" or "account" or "account_changed")
                {
                    Snapshot = null;
                    Funnel = null;
                }
                Changed?.Invoke();
            }
        }
        catch
        {
            if (epoch == generation)
            {
                Notice = "Couldn’t mark notifications read. Try again.";
                Changed?.Invoke();
            }
        }
    }

    public void Dispose()
    {
        // Bind(null) clears state and cancels the current binding's work; the source it leaves in
        // place is then cancelled and disposed.
        Bind(null);
        lifetime.Cancel();
        lifetime.Dispose();
    }

    private bool Current(int epoch, string account, CancellationToken token) =>
        epoch == generation && account == owner && !token.IsCancellationRequested;
}

/// <summary>Formats the account-bound identity returned by feature intake.</summary>
public static class AdminRequesterText
{
    /// <summary>
    /// The five requester statuses IsValid accepts, compared ordinally.
    /// </summary>
    private static readonly HashSet<string> Statuses = new(StringComparer.Ordinal)
    {
        "available", "account_deleted", "unavailable", "source_deleted", "not_applicable"
    };

    /// <summary>
    /// AccountId must be null or non-blank, at most 128 chars and free of control characters; names
    /// are capped at 256 and emails at 320; available and account_deleted need an AccountId, only
    /// available may carry name or email, and source_deleted or not_applicable must have no
    /// AccountId.
    /// </summary>
    public static bool IsValid(AdminFeatureRequester value) =>
        Statuses.Contains(value.Status)
        && (value.AccountId is null || (!string.IsNullOrWhiteSpace(value.AccountId)
            && value.AccountId.Length <= 128 && !value.AccountId.Any(char.IsControl)))
        && !(value.DisplayName?.Length > 256)
        && !(value.Email?.Length > 320)
        && value.DisplayName?.Any(char.IsControl) != true
        && value.Email?.Any(char.IsControl) != true
        && (value.Status is not ("available" or "account_deleted") || value.AccountId is not null)
        && (value.Status == "available" || (value.DisplayName is null && value.Email is null))
        && (value.Status is not ("source_deleted" or "not_applicable") || value.AccountId is null);

    /// <summary>Returns no text when the source report was deleted.</summary>
    public static string Format(AdminFeatureRequester? value)
    {
        if (value is null || !IsValid(value))
            return "Requester details aren’t available. Refresh to try again.";
        if (value.Status == "source_deleted")
            return "";
        if (value.Status == "not_applicable")
            return "Added in admin tools; no submitting account was recorded.";

        var lines = new List<string>();
        if (value.Status == "available")
        {
            if (!string.IsNullOrWhiteSpace(value.DisplayName)) lines.Add(value.DisplayName);
            // The email is skipped when it repeats the display name.
            if (!string.IsNullOrWhiteSpace(value.Email) && value.Email != value.DisplayName)
                lines.Add(value.Email);
        }
        if (value.Status == "account_deleted")
            lines.Add("This account no longer exists.");
        if (value.AccountId is not null)
            lines.Add("Account ID: " + value.AccountId);
        // E.g. available with blank name and email and AccountId "a1" gives "Account ID: a1"
        // followed by the unavailable line.
        if (value.Status == "unavailable" || (value.Status == "available"
            && string.IsNullOrWhiteSpace(value.DisplayName) && string.IsNullOrWhiteSpace(value.Email)))
            lines.Add("Name and email unavailable. Refresh to try again.");
        return string.Join("\n", lines);
    }
}
