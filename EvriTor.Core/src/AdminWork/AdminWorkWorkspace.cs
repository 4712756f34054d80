/*
 * Keeps the client-side state of an admin view of tickets, work jobs and worker devices for one
 * bound account, and sends every service call through Run. Each public action checks a capability
 * flag and prepares its cursor or filters. It then gives Run a lambda that awaits the service and
 * returns an Action that applies the result. Run applies that Action only while the account and
 * epoch still match, so a newer call or a Reset discards older results. Bind must set an account
 * before any call does anything, and CheckAccessAsync must store capabilities with ViewTickets
 * before the loads and actions run.
 */
using System.Text.Json;
using EvriTor.Contracts;

namespace EvriTor.Core.AdminWork;

public sealed class AdminWorkWorkspace : IDisposable
{
    readonly IAdminWorkService service;
    string? owner;
    string? ticketCursor;
    string? workCursor;
    /// <summary>
    /// The mutation key and idempotency id that RetryId hands out; they survive a failed call so a
    /// retry of the same change reuses the id.
    /// </summary>
    string? pendingKey;
    string? pendingId;
    string ticketQuery = "";
    string ticketCategory = "all";
    string ticketStatus = "all";
    string ticketSource = "all";
    string ticketVersion = "";
    string? workTicket;
    /// <summary>
    /// Bumped by Reset and by each Run; Run keeps its own value and Current compares it, so any
    /// call overtaken by a later call or a reset drops its result.
    /// </summary>
    long epoch;
    /// <summary>
    /// Token source of the single in-flight call; a new Run or a Reset cancels it, so only one
    /// request is live at a time.
    /// </summary>
    CancellationTokenSource? operation;
    bool disposed;

    public AdminWorkWorkspace(IAdminWorkService service)
    {
        this.service = service;
        Tickets = Array.Empty<AdminTicket>();
        Jobs = Array.Empty<AdminWorkJob>();
        Devices = Array.Empty<AdminWorkerDevice>();
    }

    public AdminCapabilities? Capabilities { get; private set; }
    public bool HasAccess => Capabilities?.ViewTickets == true;
    public bool Loading { get; private set; }
    public bool HistoryComplete { get; private set; }
    public bool TicketsHasMore => ticketCursor is not null;
    public bool WorkHasMore => workCursor is not null;
    public string? Notice { get; private set; }
    public AdminTicket[] Tickets { get; private set; }
    public AdminWorkJob[] Jobs { get; private set; }
    public AdminWorkerDevice[] Devices { get; private set; }
    public AdminTicket? SelectedTicket { get; private set; }
    public AdminWorkJob? SelectedJob { get; private set; }
    public WorkerPairingOffer? PairingOffer { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// Binding the same account again does nothing; a new account wipes content and capabilities,
    /// so CheckAccessAsync has to run again before any load works.
    /// </summary>
    public void Bind(string? account)
    {
        if (disposed || owner == account) { return; }
        Reset();
        owner = account;
        Capabilities = null;
        Publish();
    }

    public void ClearContent()
    {
        Reset();
        Publish();
    }

    void Reset()
    {
        // Bumping epoch before cancelling makes every outstanding Run fail Current, so none of
        // them can apply a result to the cleared state.
        epoch++;
        operation?.Cancel();
        operation?.Dispose();
        operation = null;
        Tickets = Array.Empty<AdminTicket>();
        Jobs = Array.Empty<AdminWorkJob>();
        Devices = Array.Empty<AdminWorkerDevice>();
        SelectedTicket = null;
        SelectedJob = null;
        PairingOffer = null;
        ticketCursor = workCursor = pendingKey = pendingId = null;
        ticketQuery = ticketVersion = "";
        ticketCategory = ticketStatus = ticketSource = "all";
        workTicket = null;
        Loading = HistoryComplete = false;
        Notice = null;
    }

    public Task CheckAccessAsync()
    {
        return Run(async (account, ct) =>
        {
            var caps = await service.CapabilitiesAsync(account, ct);
            // A reply for a different account is raised as "denied", which Run handles by
            // resetting and clearing capabilities.
            if (caps.AccountId != account) { throw new AdminWorkException("denied", "Access is unavailable for this account."); }
            AdminWorkValidation.Capabilities(caps);
            // Without ViewTickets, content is reset but the capabilities are still kept, so
            // HasAccess turns false while the flags stay visible. Reset bumps epoch, so this
            // call's finally no longer counts as current and will not publish; the explicit
            // Publish covers that.
            return () => { if (caps.ViewTickets) { Capabilities = caps; } else { Reset(); Capabilities = caps; Publish(); } };
        }, accessCheck: true);
    }

    public Task LoadTicketsAsync(string query = "", string category = "all", string status = "all", bool next = false, string source = "all", string appVersion = "")
    {
        if (!HasAccess) { return Task.CompletedTask; }
        // Paging appends only when next is set and every filter is unchanged; asking for the next
        // page with a different status starts again from the first page.
        var append = next && query == ticketQuery && category == ticketCategory && status == ticketStatus && source == ticketSource && appVersion == ticketVersion;
        var cursor = append ? ticketCursor : null;
        // A null cursor on an append means the last page was already loaded, so there is nothing
        // to fetch.
        if (append && cursor is null) { return Task.CompletedTask; }
        if (!append) { Tickets = Array.Empty<AdminTicket>(); SelectedTicket = null; ticketCursor = null; HistoryComplete = false; }
        ticketQuery = query; ticketCategory = category; ticketStatus = status; ticketSource = source; ticketVersion = appVersion;
        return Run(async (account, ct) =>
        {
            var page = await service.TicketsAsync(account, query, category, status, cursor, source, appVersion, ct);
            return () =>
            {
                // Merge lets the newer copy win for a repeated id, so an item that shows up on two
                // pages appears once.
                Tickets = Merge(append ? Tickets : Array.Empty<AdminTicket>(), page.Items, t => t.Id);
                ticketCursor = page.NextCursor;
                HistoryComplete = page.HistoryComplete;
            };
        });
    }

    public Task SelectTicketAsync(string id)
    {
        if (!HasAccess) { return Task.CompletedTask; }
        // Cleared before the request, so a failed or superseded fetch leaves no ticket selected
        // instead of the previous one.
        SelectedTicket = null;
        return Run(async (account, ct) => { var ticket = await service.TicketAsync(account, id, ct); return () => SelectedTicket = ticket; });
    }

    public Task CreateTicketAsync(string category, string description)
    {
        if (Capabilities?.ManageTickets != true) { return Task.CompletedTask; }
        // Apply selects the created ticket and merges it into the list without reloading.
        return Run(async (account, ct) => { var ticket = await service.CreateTicketAsync(account, new(category, description, ""), ct); return () => Apply(ticket); });
    }

    public Task UpdateTicketAsync(string status, string priority)
    {
        if (Capabilities?.ManageTickets != true || SelectedTicket is not { } ticket) { return Task.CompletedTask; }
        // The id depends on the ticket, its revision and the new values: repeating the same update
        // after a failure reuses the id, while changing the status or priority gets a fresh one.
        var id = RetryId("update", new { ticket.Id, ticket.Revision, status, priority });
        // ForgetRetry runs only inside the applied result, so a failed or superseded call keeps
        // the id for the next attempt.
        return Run(async (account, ct) => { var updated = await service.UpdateTicketAsync(account, ticket.Id, new(status, priority, ticket.Revision, id, null), ct); return () => { Apply(updated); ForgetRetry(); }; });
    }

    public Task AddNoteAsync(string text)
    {
        if (Capabilities?.ManageTickets != true || SelectedTicket is not { } ticket) { return Task.CompletedTask; }
        var id = RetryId("note", new { ticket.Id, ticket.Revision, text });
        return Run(async (account, ct) => { var updated = await service.AddNoteAsync(account, ticket.Id, new(text, ticket.Revision, id), ct); return () => { Apply(updated); ForgetRetry(); }; });
    }

    public Task DispatchAsync(WorkDraft draft)
    {
        if (Capabilities?.DispatchWork != true) { return Task.CompletedTask; }
        var request = new SubmitWork(RetryId("dispatch", draft), draft);
        return Run(async (account, ct) => { var job = await service.SendAsync(account, request, ct); return () => { Apply(job); ForgetRetry(); }; });
    }

    public Task LoadWorkAsync(string? ticketId = null, bool next = false)
    {
        if (!HasAccess) { return Task.CompletedTask; }
        // Job paging appends only when the ticket filter is the same as for the previous page;
        // null means jobs are not filtered by ticket.
        var append = next && ticketId == workTicket;
        var cursor = append ? workCursor : null;
        if (append && cursor is null) { return Task.CompletedTask; }
        if (!append) { Jobs = Array.Empty<AdminWorkJob>(); SelectedJob = null; workCursor = null; }
        workTicket = ticketId;
        return Run(async (account, ct) => { var page = await service.WorkAsync(account, ticketId, cursor, ct); return () => { Jobs = Merge(append ? Jobs : Array.Empty<AdminWorkJob>(), page.Items, j => j.Id); workCursor = page.NextCursor; }; });
    }

    public Task SelectJobAsync(string id)
    {
        if (!HasAccess) { return Task.CompletedTask; }
        SelectedJob = null;
        return Run(async (account, ct) => { var job = await service.JobAsync(account, id, ct); return () => SelectedJob = job; });
    }

    public Task CancelSelectedJobAsync()
    {
        if (Capabilities?.DispatchWork != true || SelectedJob is not { } job) { return Task.CompletedTask; }
        var id = RetryId("cancel", new { job.Id, job.Revision });
        return Run(async (account, ct) => { var updated = await service.CancelAsync(account, job.Id, new(job.Revision, id), ct); return () => { Apply(updated); ForgetRetry(); }; });
    }

    public Task ReviewSelectedJobAsync(string decision)
    {
        // Review needs a job that has a result, and the result's PatchHash goes into both the id
        // and the request, which ties the decision to that exact result.
        if (Capabilities?.ReviewWork != true || SelectedJob is not { } job || job.Result is not { } result) { return Task.CompletedTask; }
        var id = RetryId("review", new { job.Id, job.Revision, result.PatchHash, decision });
        return Run(async (account, ct) => { var updated = await service.ReviewAsync(account, job.Id, new(decision, result.PatchHash, job.Revision, id), ct); return () => { Apply(updated); ForgetRetry(); }; });
    }

    public Task LoadDevicesAsync()
    {
        return Capabilities?.ManageDevices == true
            ? Run(async (account, ct) => { var devices = await service.DevicesAsync(account, ct); return () => Devices = devices; })
            : Task.CompletedTask;
    }

    public Task CreatePairingAsync()
    {
        if (Capabilities?.ManageDevices != true) { return Task.CompletedTask; }
        PairingOffer = null;
        return Run(async (account, ct) => { var offer = await service.PairingAsync(account, ct); return () => PairingOffer = offer; });
    }

    public Task RevokeDeviceAsync(string id)
    {
        // After a successful revoke, the device is marked inactive locally instead of reloading
        // the list, and any open pairing offer is dropped.
        if (Capabilities?.ManageDevices == true) { return Run(async (account, ct) => { await service.RevokeAsync(account, id, ct); return () => { Devices = Devices.Select(d => d.Id == id ? d with { Active = false } : d).ToArray(); PairingOffer = null; }; }); }
        return Task.CompletedTask;
    }

    void Apply(AdminTicket ticket) { SelectedTicket = ticket; Tickets = Merge(Tickets, new[] { ticket }, t => t.Id); }
    void Apply(AdminWorkJob job) { SelectedJob = job; Jobs = Merge(Jobs, new[] { job }, j => j.Id); }
    /// <summary>
    /// GroupBy keeps keys in their first-seen order and Last picks the newest copy: old [A1, B1]
    /// merged with [B2, C1] gives [A1, B2, C1].
    /// </summary>
    static T[] Merge<T>(T[] old, T[] added, Func<T, string> key) =>
        old.Concat(added).GroupBy(key).Select(g => g.Last()).ToArray();

    string RetryId(string kind, object value)
    {
        // The key is the kind plus a hash of the value's JSON. Only one pending key is kept, so
        // starting a different mutation replaces the stored id.
        var key = kind + ":" + AdminWorkHash.Patch(JsonSerializer.Serialize(value));
        if (pendingKey != key) { pendingKey = key; pendingId = Guid.NewGuid().ToString("D"); }
        return pendingId!;
    }
    void ForgetRetry() { pendingKey = pendingId = null; }

    async Task Run(Func<string, CancellationToken, Task<Action>> call, bool accessCheck = false)
    {
        // accessCheck lets CheckAccessAsync run before HasAccess is true; every other call needs
        // ViewTickets.
        if (disposed || owner is null || (!accessCheck && !HasAccess)) { return; }
        var captured = owner;
        var generation = ++epoch;
        operation?.Cancel();
        operation?.Dispose();
        operation = new();
        var ct = operation.Token;
        // Publishing right away lets the view show Loading and clear the old notice while the
        // request is pending.
        Loading = true; Notice = null; Publish();
        try
        {
            var publish = await call(captured, ct);
            // A result that arrives after a reset, a rebind or a newer call is thrown away.
            if (!Current(captured, generation)) { return; }
            publish();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (AdminWorkException ex)
        {
            if (Current(captured, generation))
            {
                // A denial wipes content and capabilities, so HasAccess stays false until access
                // is checked again.
                if (ex.Code == "denied") { Reset(); Capabilities = null; }
                Notice = ex.Message;
            }
        }
        catch (ArgumentException)
        {
            // Argument errors get a fixed message instead of the exception text.
            if (Current(captured, generation)) { Notice = "Check the selected item and text before trying again."; }
        }
        catch (Exception)
        {
            if (Current(captured, generation)) { Notice = "Couldn't complete this request. Refresh and try again."; }
        }
        finally
        {
            // Only the current call clears Loading. A superseded call for the same account still
            // publishes when capabilities have been cleared, so the view shows that access was
            // lost.
            if (Current(captured, generation)) { Loading = false; Publish(); }
            else if (owner == captured && Capabilities is null) { Publish(); }
        }
    }

    void Publish() => Changed?.Invoke();
    /// <summary>
    /// A call counts as current only if the workspace is alive, still bound to the same account,
    /// and no Reset or later Run has bumped epoch.
    /// </summary>
    bool Current(string account, long generation) => !disposed && owner == account && epoch == generation;
    /// <summary>
    /// Repeated calls do nothing. Clearing owner and setting disposed stop Bind and Run, and
    /// clearing Changed means no handler is invoked after disposal.
    /// </summary>
    public void Dispose()
    {
        if (disposed) { return; }
        Reset();
        Capabilities = null;
        owner = null;
        disposed = true;
        Changed = null;
    }
}
