/*
 * Holds the ticket list, selected ticket and requester detail for one admin reports view, bound to
 * one account through Bind. Every fetch goes through Run, which bumps an epoch, cancels the
 * previous operation and applies the state-changing closure the fetch returns only while the
 * epoch, owner and disposal state are unchanged, so a newer call or a rebind discards older
 * results. RefreshAsync replaces the list, LoadMoreAsync appends pages up to 500 tickets, and
 * SelectAsync and SaveAsync act on one ticket. Tickets flagged SourceDeleted are dropped from view
 * wherever they turn up.
 */
namespace EvriTor.Core.AdminInbox;

using EvriTor.Contracts;
using System.Linq;

/// <summary>Cancelable, account-bound state for one admin reports view.</summary>
public sealed class AdminInboxWorkspace : IDisposable
{
    private readonly IAdminInboxService service;
    private string? owner;
    /// <summary>
    /// Raised by Bind, Dispose and each Run; a run only applies its results while this still equals
    /// the value it took.
    /// </summary>
    private long epoch;
    /// <summary>
    /// Token source of the latest Run, cancelled when a newer run, a rebind or Dispose supersedes
    /// it.
    /// </summary>
    private CancellationTokenSource? operation;
    private bool disposed;
    private string kind = "issues";
    private string status = "all";
    private string version = "";
    private string? cursor;

    public AdminInboxWorkspace(IAdminInboxService service)
    {
        this.service = service;
        Items = Array.Empty<AdminTicket>();
    }

    public AdminTicket[] Items { get; private set; }
    public AdminTicket? Selected { get; private set; }
    public AdminFeatureRequester? Requester { get; private set; }
    public bool Loading { get; private set; }
    public string? Error { get; private set; }
    public DateTimeOffset? ReadAt { get; private set; }
    public bool HistoryComplete { get; private set; }
    public bool MultiplePagesLoaded { get; private set; }
    /// <summary>
    /// With 480 tickets and a cursor this is true; at 500 it is false even when the service still
    /// returned a cursor, matching the cap in LoadMoreAsync.
    /// </summary>
    public bool HasMore => cursor is not null && Items.Length < 500;
    public event Action? Changed;

    /// <summary>Owns this workspace for one signed-in account and clears prior account state.</summary>
    public void Bind(string account)
    {
        if (disposed || owner == account) return;
        // Raising the epoch before cancelling makes any in-flight run fail its Current check, so
        // its results, errors and Loading reset are all ignored; Clear resets Loading here
        // instead.
        epoch++;
        operation?.Cancel();
        owner = account;
        Clear();
        Publish();
    }

    private void Clear()
    {
        Items = Array.Empty<AdminTicket>();
        Selected = null;
        Requester = null;
        cursor = null;
        ReadAt = null;
        HistoryComplete = false;
        Loading = false;
        Error = null;
        MultiplePagesLoaded = false;
    }

    public Task RefreshAsync(string nextKind, string nextStatus, string nextVersion)
    {
        // A filter change empties the list and selection at once so tickets from the old filter
        // are not shown during the load; the same filter keeps them visible while reloading.
        if (kind != nextKind || status != nextStatus || version != nextVersion) Clear();
        kind = nextKind;
        status = nextStatus;
        version = nextVersion;
        return Run(async (account, ct) =>
        {
            AdminTicketPage page = await service.ListAsync(account, nextKind, nextStatus, nextVersion, null, ct);
            // The selection survives only if it appears, not source-deleted, on the new first
            // page; its detail is then fetched again, otherwise it is cleared.
            string? selectedId = Selected?.Id;
            var detail = selectedId is not null && page.Items.Any(t => t.Id == selectedId && !t.SourceDeleted)
                ? await Detail(account, selectedId, ct)
                : (null, null);
            return () =>
            {
                // The selected ticket is also removed when its refetched detail came back empty
                // because the ticket or its requester reported source deletion.
                Items = page.Items.Where(t => !t.SourceDeleted && (t.Id != selectedId || detail.Item1 is not null)).ToArray();
                cursor = page.NextCursor;
                HistoryComplete = page.HistoryComplete;
                ReadAt = DateTimeOffset.UtcNow;
                MultiplePagesLoaded = false;
                Selected = detail.Item1;
                Requester = detail.Item2;
            };
        });
    }

    public Task LoadMoreAsync()
    {
        if (cursor is null || Items.Length >= 500) return Task.CompletedTask;
        // The cursor is captured now so a later refresh that replaces it cannot change which page
        // this call asks for.
        string? next = cursor;
        return Run(async (account, ct) =>
        {
            AdminTicketPage page = await service.ListAsync(account, kind, status, version, next, ct);
            return () =>
            {
                // With 450 held and 80 new, 10 of them duplicates, 520 distinct tickets remain and
                // are cut to 500; DistinctBy keeps the first occurrence, so held entries win over
                // re-sent ones.
                Items = Items.Concat(page.Items.Where(t => !t.SourceDeleted))
                    .DistinctBy(t => t.Id).Take(500).ToArray();
                cursor = page.NextCursor;
                HistoryComplete = page.HistoryComplete;
                ReadAt = DateTimeOffset.UtcNow;
                MultiplePagesLoaded = true;
            };
        });
    }

    /// <summary>
    /// Returns (null, null) when the ticket or its requester reports source deletion; the requester
    /// is fetched only for the "feature" category.
    /// </summary>
    private async Task<(AdminTicket? Ticket, AdminFeatureRequester? Requester)> Detail(
        string account, string id, CancellationToken token)
    {
        AdminTicket ticket = await service.GetAsync(account, id, token);
        if (ticket.SourceDeleted) return (null, null);
        AdminFeatureRequester? requester = ticket.Category == "feature"
            ? await service.RequesterAsync(account, id, token)
            : null;
        return requester?.Status == "source_deleted" ? (null, null) : (ticket, requester);
    }

    /// <summary>Selects a report without changing the visible filter. Another selection supersedes any fetch already sent to the service.</summary>
    public Task SelectAsync(string id)
    {
        // The previous selection is cleared before the fetch so it is not shown while another
        // ticket loads.
        Selected = null;
        Requester = null;
        return Run(async (account, ct) =>
        {
            (AdminTicket? ticket, AdminFeatureRequester? requester) = await Detail(account, id, ct);
            return () =>
            {
                Selected = ticket;
                Requester = requester;
                if (Selected is null) Items = Items.Where(t => t.Id != id).ToArray();
            };
        });
    }

    public async Task<bool> SaveAsync(string nextStatus, string fixedVersion)
    {
        // Returns true only when the update's closure was applied; no selection, no owner, a
        // superseding call, cancellation or an error all give false.
        AdminTicket? selected = Selected;
        if (selected is null) return false;
        bool saved = false;
        await Run(async (account, ct) =>
        {
            AdminTicket ticket = await service.UpdateAsync(account, selected, nextStatus, fixedVersion, ct);
            return () =>
            {
                Selected = ticket.SourceDeleted ? null : ticket;
                if (Selected is null) Requester = null;
                // A source-deleted result removes the ticket from the list and the selection;
                // otherwise it replaces the matching entry in place.
                Items = ticket.SourceDeleted
                    ? Items.Where(t => t.Id != ticket.Id).ToArray()
                    : Items.Select(t => t.Id == ticket.Id ? ticket : t).ToArray();
                saved = true;
            };
        });
        return saved;
    }

    /// <summary>
    /// The action does the I/O and returns a closure; mutating state only inside that closure keeps
    /// a superseded run from writing anything.
    /// </summary>
    private async Task Run(Func<string, CancellationToken, Task<Action>> action)
    {
        if (disposed || owner is null) return;
        string account = owner;
        long run = ++epoch;
        operation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        operation = cancellation;
        Loading = true;
        Error = null;
        Publish();
        try
        {
            Action publish = await action(account, cancellation.Token);
            if (Current())
                publish();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (AdminInboxException ex)
        {
            if (Current())
            {
                // Access-related codes wipe all account data, leaving only the message to show.
                if (ex.Code is "denied" or "account_changed" or "account") Clear();
                Error = ex.Message;
            }
        }
        catch (Exception)
        {
            if (Current())
                Error = "Could not load reports. Check the connection and refresh.";
        }
        finally
        {
            // A newer run may already have replaced the operation, so it is cleared only if it is
            // still this run's source.
            if (ReferenceEquals(operation, cancellation)) operation = null;
            if (Current())
            {
                Loading = false;
                Publish();
            }
        }

        bool Current() => !disposed && run == epoch && owner == account;
    }

    private void Publish() => Changed?.Invoke();

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Raising the epoch makes in-flight runs skip their results, and dropping Changed stops
        // notifications to existing subscribers.
        epoch++;
        operation?.Cancel();
        Clear();
        Changed = null;
    }
}
