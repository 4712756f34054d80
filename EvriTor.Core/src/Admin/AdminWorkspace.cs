/*
 * Tracks whether the bound account may view admin reports, along with the current report, error
 * and loading flag, and raises Changed after updates. Bind sets the account, and CheckAccessAsync
 * must succeed before RefreshAsync does anything. Each call first runs ClearReport, which bumps
 * generation and cancels the previous token. Results are written only while generation and account
 * still match the values captured when the call started.
 */
namespace EvriTor.Core.Admin;

/// <summary>
/// Platform-neutral state for one administrator session. Every async boundary is
/// bound to the account and a generation counter, so an old refresh cannot appear
/// after signing in as somebody else or after the workspace is closed.
/// </summary>
public sealed class AdminWorkspace(IAdminService service) : IDisposable
{
    private string? owner;
    private int generation;
    private CancellationTokenSource? pending;
    public bool Allowed { get; private set; }
    public bool Loading { get; private set; }
    public AdminReport? Report { get; private set; }
    public string? Error { get; private set; }
    public event Action? Changed;

    public void Bind(string? account)
    {
        if (owner == account) return;
        owner = account;
        Allowed = false;
        ClearReport();
    }

    public void ClearReport()
    {
        // Incremented before cancelling, so an earlier call that finishes anyway still fails its
        // Current check.
        generation++;
        pending?.Cancel();
        pending?.Dispose();
        pending = null;
        Report = null;
        Error = null;
        Loading = false;
        Changed?.Invoke();
    }

    public async Task CheckAccessAsync()
    {
        string? account = owner;
        if (account is null) return;
        ClearReport();
        int run = generation;
        CancellationTokenSource cts = pending = new();
        try
        {
            await service.CheckAccessAsync(account, cts.Token);
            if (Current(run, account)) Allowed = true;
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (Current(run, account)) Allowed = false;
        }
        finally
        {
            if (Current(run, account)) Changed?.Invoke();
        }
    }

    public async Task RefreshAsync(string range)
    {
        if (!Allowed || owner is not { } account) return;
        ClearReport();
        int run = generation;
        CancellationTokenSource cts = pending = new();
        Loading = true;
        Changed?.Invoke();
        try
        {
            AdminReport report = await service.GetReportAsync(account, range, cts.Token);
            if (Current(run, account)) Report = report;
        }
        catch (OperationCanceledException) { }
        catch (AdminException exception)
        {
            // A "denied" code also revokes access, so later refreshes return early until
            // CheckAccessAsync succeeds again.
            if (Current(run, account)) { Error = exception.Message; if (exception.Code == "denied") Allowed = false; }
        }
        catch
        {
            if (Current(run, account)) Error = "Couldn't load admin reports. Try again later.";
        }
        finally
        {
            if (Current(run, account)) { Loading = false; Changed?.Invoke(); }
        }
    }

    /// <summary>
    /// For example, a refresh starts as run 3 for account A. Binding to B bumps generation to 4, so
    /// that refresh's result is dropped.
    /// </summary>
    private bool Current(int run, string account) => generation == run && owner == account;
    /// <summary>
    /// When no account is bound, Bind returns early, so the explicit ClearReport still cancels a
    /// pending call.
    /// </summary>
    public void Dispose() { Bind(null); ClearReport(); }
}
