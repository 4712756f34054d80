/*
 * Speaks newline-delimited JSON-RPC 2.0 to Streamlabs over a local named pipe. Each call registers
 * a PendingRequest under a fresh id, writes one frame while holding a semaphore, and waits up to
 * 15 seconds for the answer. A background read loop splits incoming bytes on newlines, and
 * HandleFrame matches each response to its request by id. PROMISE responses are re-keyed by
 * resource id and finished by a later event; STREAM responses map a (resource, method) pair to a
 * resource id so matching events reach EventReceived. One lock guards every table, and Close does
 * its work only once: it fails all waiters and disposes the pipe.
 */
using System.Text.Json;
using EvriTor.Core.Obs;

namespace EvriTor.Core.Streamlabs;

/// <summary>
/// A JSON-RPC-2.0 connection to Streamlabs's named pipe.
/// It has no password or challenge: the pipe lives in the current Windows
/// user's own session, so the operating system is the authentication.
///
/// One persistent pipe carries two kinds of traffic — call results and event
/// streams.
/// </summary>
public sealed class StreamlabsConnection : IAsyncDisposable
{
    /// <summary>
    /// Connect waits 5 seconds, while requests get 15 seconds for the write and again for the
    /// answer.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// 4 MiB, which is 4,194,304 bytes, caps frames in both directions; outgoing frames count their
    /// newline, incoming ones do not.
    /// </summary>
    private const int MaxFrameBytes = 4 * 1024 * 1024;

    private readonly System.IO.Pipes.NamedPipeClientStream pipe;
    /// <summary>
    /// Incremented atomically before use, so the first request id is 1.
    /// </summary>
    private long nextId;
    /// <summary>
    /// Null while open; the first Close reason stored here also acts as the closed flag read by
    /// IsConnected and ThrowIfClosed.
    /// </summary>
    private Exception? failure;
    /// <summary>
    /// Cancelled by Close to stop the read loop and any write in progress.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Lets only one frame be written at a time, so frames never interleave on the pipe.
    /// </summary>
    private readonly SemaphoreSlim sending = new(1);
    /// <summary>
    /// Completed once with the close reason; awaiters continue asynchronously rather than on the
    /// thread running Close.
    /// </summary>
    private readonly TaskCompletionSource<Exception> closed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Guards the four tables below, which the read task and callers both touch.
    /// </summary>
    private readonly Lock gate = new();
    /// <summary>
    /// Requests waiting for a response, keyed by JSON-RPC id.
    /// </summary>
    private readonly Dictionary<long, PendingRequest> pending = [];
    /// <summary>
    /// Requests whose answer will arrive later as a PROMISE event, keyed by the resource id the
    /// first response named.
    /// </summary>
    private readonly Dictionary<string, PendingRequest> promises =
        new(StringComparer.Ordinal);
    /// <summary>
    /// The current stream resource id for each (resource, method); a newer subscription replaces
    /// the older id.
    /// </summary>
    private readonly Dictionary<(string Resource, string Method), string> streams = [];
    /// <summary>
    /// Running or finished subscribe tasks, so concurrent callers share one subscription; a failed
    /// task removes itself.
    /// </summary>
    private readonly Dictionary<(string Resource, string Method), Task<string>> subscriptions = [];

    private StreamlabsConnection(System.IO.Pipes.NamedPipeClientStream pipe) => this.pipe = pipe;

    /// <summary>Every event of every stream arrives here, on the read task.</summary>
    public event Action<string, JsonElement>? EventReceived;

    public bool IsConnected => Volatile.Read(ref failure) is null;
    internal Task<Exception> Closed => closed.Task;

    /// <summary>
    /// Open the per-user pipe. Fails fast with a friendly message when
    /// Streamlabs is not running: connecting to this pipe from another
    /// Windows session fails identically, so the remedy is the same.
    /// </summary>
    public static async Task<StreamlabsConnection> ConnectAsync(
        string pipeName = "slobs", CancellationToken cancellationToken = default)
    {
        // CurrentUserOnly limits the connection to a pipe owned by the current user.
        var pipe = new System.IO.Pipes.NamedPipeClientStream(
            ".", pipeName,
            System.IO.Pipes.PipeDirection.InOut,
            System.IO.Pipes.PipeOptions.Asynchronous | System.IO.Pipes.PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception error) when (error is TimeoutException or IOException or UnauthorizedAccessException)
        {
            // The pipe is disposed here because no connection object ever takes ownership of it.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw new StreamlabsNotReadyException(
                "Streamlabs isn't accepting local connections yet. Make sure it has finished opening.");
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        var connection = new StreamlabsConnection(pipe);
        // The read loop runs for the connection's lifetime, and its exit always passes through
        // Close.
        _ = Task.Run(connection.ReadLoopAsync);
        return connection;
    }

    /// <summary>The overwhelming majority of Streamlabs calls.</summary>
    public Task<JsonElement> InvokeAsync(
        string resource, string method, object?[]? args = null,
        CancellationToken cancellationToken = default)
        => SendRequestAsync(resource, method, args, accepted: null, cancellationToken);

    /// <summary>
    /// Subscribe to a live event stream, returning its resource id.
    /// Concurrent callers share one subscription.
    /// </summary>
    public Task<string> SubscribeAsync(
        string resource, string method, CancellationToken cancellationToken = default)
    {
        Task<string> task;
        using (gate.EnterScope())
        {
            ThrowIfClosed();
            // A second caller for the same pair gets the cached task instead of sending another
            // request.
            if (!subscriptions.TryGetValue((resource, method), out task!))
            {
                // SubscribeOnceAsync needs this lock to remove a failed entry, so even a fast
                // failure waits until the entry below has been stored, and a faulted task is never
                // left cached.
                task = Task.Run(() => SubscribeOnceAsync(resource, method));
                // Reading Exception marks a fault as observed even when no caller is still
                // awaiting the shared task.
                _ = task.ContinueWith(
                    finished => finished.Exception,
                    TaskContinuationOptions.OnlyOnFaulted
                    | TaskContinuationOptions.ExecuteSynchronously);
                subscriptions[(resource, method)] = task;
            }
        }
        // Cancelling ends only this caller's wait; the shared subscription keeps running.
        return task.WaitAsync(cancellationToken);
    }

    internal bool IsSubscription(string key, string resource, string method)
    {
        using (gate.EnterScope())
            return streams.TryGetValue((resource, method), out var current) && current == key;
    }

    internal async Task<JsonElement> SendRequestAsync(
        string resource, string method, object?[]? args, Action? accepted,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var id = Interlocked.Increment(ref nextId);
        // Serializes to {"jsonrpc":"2.0","id":n,"method":…,"params":{"resource":…,"args":[…]}};
        // null args become an empty array.
        var request = new
        {
            jsonrpc = "2.0",
            id,
            method,
            @params = new { resource, args = args ?? [] },
        };
        // Compact JSON escapes newlines inside strings, so the final '\n' is the only frame
        // delimiter, matching the read loop.
        byte[] frame = [.. JsonSerializer.SerializeToUtf8Bytes(request), (byte)'\n'];
        if (frame.Length > MaxFrameBytes)
            throw new ObsException("The Streamlabs request is too large.");
        var pending = new PendingRequest(resource, method, accepted);
        // Registration and the closed check share Close's lock, so Close either refuses this entry
        // or fails it, and it cannot be left stranded.
        using (gate.EnterScope())
        {
            ThrowIfClosed();
            this.pending[id] = pending;
        }
        try
        {
            // A failed write closes the connection, which fails this request, so the await below
            // throws the close reason.
            await WriteFrameAsync(frame, cancellationToken).ConfigureAwait(false);
            return await pending.Completion.Task
                .WaitAsync(RequestTimeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The timeout is rethrown with the call's name.
            throw new TimeoutException($"Streamlabs did not answer {resource}.{method} in time.");
        }
        finally
        {
            using (gate.EnterScope())
            {
                // Removal happens on every outcome, and the promise entry goes too, so a late
                // answer finds nothing and is ignored.
                this.pending.Remove(id);
                if (pending.PromiseId is { } promiseId)
                    promises.Remove(promiseId);
            }
        }
    }

    private async Task<string> SubscribeOnceAsync(string resource, string method)
    {
        try
        {
            // HandleFrame has already recorded the stream mapping by the time this first response
            // completes.
            var first = await SendRequestAsync(resource, method, null, null, CancellationToken.None)
                .ConfigureAwait(false);
            // For example {"_type":"SUBSCRIPTION","emitter":"STREAM","resourceId":"r1"} returns
            // "r1"; any other shape throws.
            if (Text(first, "_type") == "SUBSCRIPTION"
                && Text(first, "emitter") == "STREAM"
                && Text(first, "resourceId") is { } resourceId)
                return resourceId;
            throw new ObsException($"Streamlabs did not open the {method} subscription.");
        }
        catch
        {
            // Dropping the cached task lets a later SubscribeAsync try again.
            using (gate.EnterScope())
                subscriptions.Remove((resource, method));
            throw;
        }
    }

    private async Task WriteFrameAsync(byte[] frame, CancellationToken cancellationToken)
    {
        await sending.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The caller's token is honored only while waiting for the semaphore; the write itself
            // stops only on Close or after 15 seconds, so a caller cannot cut a frame in half.
            using var write = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            write.CancelAfter(RequestTimeout);
            await pipe.WriteAsync(frame, write.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
        {
            // A failed or timed-out write may leave part of a frame on the pipe, so the whole
            // connection is closed instead of being reused.
            Close(Disconnected());
        }
        finally
        {
            sending.Release();
        }
    }

    // -- Read path ---------------------------------------------------------

    private async Task ReadLoopAsync()
    {
        // The default reason when the pipe ends or an I/O error occurs.
        Exception reason = Disconnected();
        var chunk = new byte[64 * 1024];
        // Collects a frame's bytes across reads until a newline arrives.
        using var frame = new MemoryStream();
        try
        {
            while (true)
            {
                var read = await pipe.ReadAsync(chunk, lifetime.Token).ConfigureAwait(false);
                // Zero bytes means the other end closed the pipe; returning still runs Close.
                if (read <= 0)
                    return;
                for (var offset = 0; offset < read;)
                {
                    // With a chunk "ab\ncd" (read = 5), the newline is at 2, so "ab" is handled
                    // and offset becomes 3; no further newline is found, so "cd" waits here for
                    // the next read.
                    var newline = Array.IndexOf(chunk, (byte)'\n', offset, read - offset);
                    var end = newline < 0 ? read : newline;
                    // Checked before appending, so the buffer never grows past the cap.
                    if (frame.Length + (end - offset) > MaxFrameBytes)
                        throw new ObsException("Streamlabs sent a message that is too large.");
                    frame.Write(chunk, offset, end - offset);
                    offset = end + 1;
                    if (newline >= 0)
                    {
                        // Empty lines are skipped.
                        if (frame.Length > 0)
                            HandleFrame(frame.GetBuffer().AsMemory(0, (int)frame.Length));
                        frame.SetLength(0);
                    }
                }
            }
        }
        catch (ObsException error)
        {
            reason = error;
        }
        catch (JsonException)
        {
            // Malformed JSON ends the whole connection.
            reason = new ObsException("Streamlabs sent an unsupported response.");
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
        {
        }
        finally
        {
            Close(reason);
        }
    }

    private void HandleFrame(ReadOnlyMemory<byte> frame)
    {
        // The document is disposed on return, which is why elements kept afterwards are cloned.
        using var document = JsonDocument.Parse(frame);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            return;
        var hasResult = root.TryGetProperty("result", out var result);
        var type = hasResult ? Text(result, "_type") : null;
        // Events are recognized by result._type alone, since they carry no request id.
        if (type == "EVENT")
        {
            HandleEvent(result);
            return;
        }
        if (!root.TryGetProperty("id", out var idProperty)
            || idProperty.ValueKind != JsonValueKind.Number
            || !idProperty.TryGetInt64(out var id))
            return;

        PendingRequest request;
        using (gate.EnterScope())
        {
            if (!pending.TryGetValue(id, out request!))
                return; // a response whose request already failed
            // For PROMISE, completion is held back until the matching event arrives; for STREAM,
            // the mapping that stream events are filtered by is stored.
            if (type == "SUBSCRIPTION" && Text(result, "resourceId") is { } resourceId)
            {
                switch (Text(result, "emitter"))
                {
                    case "PROMISE":
                        request.PromiseId = resourceId;
                        promises[resourceId] = request;
                        break; // the answer arrives as an event, below
                    case "STREAM":
                        streams[(request.Resource, request.Method)] = resourceId;
                        break;
                }
            }
        }
        // A non-null error fails the request even when a subscription was recorded above.
        if (root.TryGetProperty("error", out var error) && error.ValueKind is not JsonValueKind.Null)
        {
            request.Fail(Rejection(error));
            return;
        }
        // Runs on the read task, outside the lock, before any result is set.
        request.Accepted?.Invoke();
        if (request.PromiseId is null)
            request.Completion.TrySetResult(hasResult ? result.Clone() : NoResult);
    }

    private void HandleEvent(JsonElement message)
    {
        if (Text(message, "resourceId") is not { } resourceId)
            return;
        var data = message.TryGetProperty("data", out var payload) ? payload.Clone() : NoResult;
        switch (Text(message, "emitter"))
        {
            case "PROMISE":
                PendingRequest? request;
                using (gate.EnterScope())
                    promises.Remove(resourceId, out request);
                if (request is null)
                    return;
                // Only a literal true counts as a rejection, and the event data becomes the error.
                if (message.TryGetProperty("isRejected", out var rejected)
                    && rejected.ValueKind == JsonValueKind.True)
                    request.Fail(Rejection(data));
                else
                    request.Completion.TrySetResult(data);
                break;
            case "STREAM":
                bool wanted;
                using (gate.EnterScope())
                    wanted = streams.ContainsValue(resourceId);
                if (wanted)
                    RaiseEvent(resourceId, data);
                break;
        }
    }

    private void RaiseEvent(string resourceId, JsonElement data)
    {
        if (EventReceived is not { } handlers)
            return;
        // Calling each handler separately lets the others still run when one throws.
        foreach (Action<string, JsonElement> handler in handlers.GetInvocationList())
        {
            try
            {
                handler(resourceId, data);
            }
            catch
            {
                // One bad handler must not hide the others — or end the stream.
            }
        }
    }

    private void Close(Exception reason)
    {
        // Only the first caller stores its reason and continues; later calls return at once.
        if (Interlocked.CompareExchange(ref failure, reason, null) is not null)
            return;
        lifetime.Cancel();
        PendingRequest[] waiting;
        using (gate.EnterScope())
        {
            // Waiters are copied under the lock and failed after it is released.
            waiting = [.. pending.Values];
            pending.Clear();
            promises.Clear();
            streams.Clear();
            subscriptions.Clear();
        }
        foreach (var request in waiting)
            request.Fail(reason);
        closed.TrySetResult(reason);
        pipe.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Close(Disconnected());
        return ValueTask.CompletedTask;
    }

    private void ThrowIfClosed()
    {
        // Throws a new ObsException carrying the stored reason's message.
        if (Volatile.Read(ref failure) is { } error)
            throw new ObsException(error.Message);
    }

    private static ObsException Disconnected() =>
        new("Streamlabs disconnected. Reconnect to continue.");

    private static string? Text(JsonElement owner, string name) =>
        owner.ValueKind == JsonValueKind.Object
        && owner.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static ObsException Rejection(JsonElement error)
    {
        // A string error is used as is; an object gives its "message", or else its raw JSON. For
        // {"code":5}, that gives reason {"code":5} and code 5.
        var reason = error.ValueKind == JsonValueKind.String
            ? error.GetString()
            : Text(error, "message") ?? error.GetRawText();
        int? code = error.ValueKind == JsonValueKind.Object
            && error.TryGetProperty("code", out var codeProperty)
            && codeProperty.ValueKind == JsonValueKind.Number
            && codeProperty.TryGetInt32(out var value) ? value : null;
        return new ObsException($"Streamlabs refused the request: {reason}", code);
    }

    /// <summary>
    /// Building the empty payload needs the null literal, whose nullable
    /// element type JsonSerializer cannot infer — so it is spelled once.
    /// </summary>
    private static readonly JsonElement NoResult =
        JsonSerializer.SerializeToElement<object?>(null);

    /// <summary>
    /// Holds one call's state; PromiseId is set by the read task while it holds the lock.
    /// </summary>
    private sealed class PendingRequest(string resource, string method, Action? accepted)
    {
        public string Resource => resource;
        public string Method => method;
        public Action? Accepted => accepted;
        public string? PromiseId { get; set; }
        public TaskCompletionSource<JsonElement> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void Fail(Exception error)
        {
            // TrySetException leaves an already settled result in place.
            Completion.TrySetException(error);
            // Nobody may be waiting any longer (the caller disconnected):
            // claim the exception so it cannot surface as unobserved.
            _ = Completion.Task.Exception;
        }
    }
}
