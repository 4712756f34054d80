/*
 * Sends one editor session's telemetry events in order and keeps a current scope that ties events
 * for a source and account together. Every event goes through Emit, which chains its send onto a
 * single tail task under a lock, so sends run one after another in call order. Operations from
 * BeginImport or BeginExport emit a started event and then at most one terminal event. A completed
 * import hands its scope over as the active scope for the imported source.
 */
namespace EvriTor.Core.Telemetry;

/// <summary>Serializes one session's editor events.</summary>
public sealed class EditorTelemetrySession
{
    private readonly ProductTelemetry telemetry;
    private readonly object gate = new();
    private readonly string editor;
    /// <summary>
    /// tail is the last queued send. Each new event waits on it, and DrainAsync returns it.
    /// </summary>
    private Task tail;
    /// <summary>
    /// The active scope is replaced when the source key or account changes, and cleared when there
    /// is no account.
    /// </summary>
    private EditorScope? active;
    public EditorTelemetrySession(ProductTelemetry telemetry, EditorSurface surface)
    { this.telemetry = telemetry; editor = surface == EditorSurface.Library ? "library" : "recording"; tail = Task.CompletedTask; }

    public Task OpenedAsync(string sourceKey)
    {
        lock (gate)
        {
            var account = telemetry.EditorAccount;
            // Without an editor account, no event is sent and the scope is dropped.
            if (account is null) { active = null; return tail; }
            if (active is null || active.Source != sourceKey || active.Account != account) active = new(account, sourceKey);
            // editor_opened is sent once per scope. Reopening the same source with the same
            // account just returns the pending queue.
            if (active.Opened) return tail;
            active.Opened = true;
            return Emit(active, "editor_opened", active.Id + ":editor_opened");
        }
    }

    public Task TrimChangedAsync()
    {
        lock (gate)
        {
            // Trim is recorded at most once per opened scope, and not at all if the account
            // changed after opening.
            if (active is not { Opened: true, TrimRecorded: false } scope || scope.Account != telemetry.EditorAccount) return tail;
            scope.TrimRecorded = true;
            return Emit(scope, "trim_changed", scope.Id + ":trim_changed");
        }
    }

    public EditorTelemetryOperation BeginImport()
    { lock (gate) return new(this, telemetry.EditorAccount is { } account ? new(account) : null, "import"); }

    public EditorTelemetryOperation BeginExport(string sourceKey)
    { lock (gate) { OpenedAsync(sourceKey); return new(this, active, "export"); } }

    public Task DrainAsync() { lock (gate) return tail; }

    internal void Adopt(EditorScope scope, string sourceKey)
    { lock (gate) { scope.Source = sourceKey; active = scope; } }

    internal Task Emit(EditorScope scope, string stage, string receipt, string? operationId = null)
    {
        var properties = new Dictionary<string, object?> { ["stage"] = stage, ["editor"] = editor, ["session_id"] = scope.Id };
        if (operationId is not null) properties["operation_id"] = operationId;
        DateTimeOffset occurredAt;
        lock (gate)
        {
            occurredAt = telemetry.EditorTime;
            // TaskContinuationOptions.None runs each send after the previous one, whether that one
            // succeeded, failed or was cancelled. Unwrap makes tail finish only when the async
            // send does. The timestamp is taken when the event is queued, not when it is sent.
            return tail = tail.ContinueWith(
                _ => telemetry.EditorActionAsync(receipt, properties, scope.Account, occurredAt),
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
        }
    }
}

public sealed class EditorTelemetryOperation
{
    private readonly EditorTelemetrySession session;
    private readonly EditorScope? scope;
    private readonly string kind;
    /// <summary>
    /// finished is 0 until a terminal event has been claimed, and Finish sets it to 1 atomically.
    /// </summary>
    private int finished;
    private readonly string id = Guid.NewGuid().ToString("D");
    internal EditorTelemetryOperation(EditorTelemetrySession session, EditorScope? scope, string kind)
    {
        this.session = session; this.scope = scope; this.kind = kind;
        if (scope is not null) session.Emit(scope, kind + "_started", id + ":" + kind + "_started", id);
    }

    public async Task<T> TrackAsync<T>(Func<Task<T>> action, Func<T, string?>? importedSource = null)
    {
        T result;
        // Terminal events are queued but not awaited, and the original exception is rethrown.
        try { result = await action(); }
        catch (OperationCanceledException) { CancelledAsync(); throw; }
        catch { FailedAsync(); throw; }
        CompletedAsync(importedSource?.Invoke(result));
        return result;
    }

    public Task CompletedAsync(string? importedSource = null) => Finish(kind + "_completed", importedSource);
    public Task FailedAsync() => Finish(kind == "export" ? "export_failed" : null);
    public Task CancelledAsync() => Finish("cancelled");
    private Task Finish(string? stage, string? importedSource = null)
    {
        // The first Finish call wins the exchange even when stage is null, so a failed import ends
        // with no event and later calls emit nothing. Every terminal stage shares the receipt id +
        // ":terminal".
        if (scope is null || Interlocked.Exchange(ref finished, 1) != 0 || stage is null) return session.DrainAsync();
        var task = session.Emit(scope, stage, id + ":terminal", id);
        // Example: an import completing with source "a" makes its scope active for "a". A later
        // OpenedAsync("a") under the same account then reuses that session_id and sends
        // editor_opened once.
        if (importedSource is not null) session.Adopt(scope, importedSource);
        return task;
    }
}
