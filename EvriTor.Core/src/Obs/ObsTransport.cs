/*
 * Drives OBS over its local WebSocket protocol and exposes replay-buffer control through
 * ICaptureBackend. ObsCaptureBackend turns each operation into named requests on an
 * IObsConnection. ObsConnection does the handshake, then runs a background read loop that matches
 * responses to pending requests by id and completes the saved-replay waiter from ReplayBufferSaved
 * events. The pending table, the waiter and the first failure are shared under one lock. Once
 * Close records a failure, every waiting caller receives it and new requests throw. DisposeAsync
 * ends the loop before releasing the socket.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvriTor.Core.Clips;

namespace EvriTor.Core.Obs;

public sealed class ObsException(string message, int? code = null) : Exception(message)
{
    public int? Code { get; } = code;
}

public sealed partial record ObsAudioReadiness(ObsAudioState State, string Detail)
{
    public static ObsAudioReadiness Unknown { get; } = new(ObsAudioState.Unknown, "Recording audio has not been checked.");
}

public sealed class ObsCaptureBackend(IObsConnection connection) : ICaptureBackend
{
    public string AppName => "OBS";
    public bool IsConnected => connection.IsConnected;

    public async Task<ReplayConfiguration> ReadReplayConfigurationAsync(CancellationToken cancellationToken = default)
    {
        // An unset profile parameter comes back as a JSON null, so OBS's default value is used in
        // its place.
        async Task<string?> RequestAsync(string section, string name)
        {
            var data = await connection.RequestAsync("GetProfileParameter", new { parameterCategory = section, parameterName = name }, cancellationToken);
            return data.GetProperty("parameterValue").GetString() ?? data.GetProperty("defaultParameterValue").GetString();
        }

        var mode = await RequestAsync("Output", "Mode");
        // Simple and Advanced output modes keep replay settings under different categories. Any
        // mode other than "Advanced", including an unset one, reads SimpleOutput.
        var category = mode == "Advanced" ? "AdvOut" : "SimpleOutput";
        var enabled = await RequestAsync(category, "RecRB");
        // A missing or non-numeric length falls back to 20 seconds.
        var seconds = int.TryParse(await RequestAsync(category, "RecRBTime"), out var parsedSeconds) ? parsedSeconds : 20;
        // Both "true" and "1" count as enabled. Anything else, including null, means disabled.
        return new(enabled == "true" || enabled == "1", seconds);
    }

    public async Task<ReplayState> ReadReplayStateAsync(CancellationToken cancellationToken = default)
    {
        var data = await connection.RequestAsync("GetReplayBufferStatus", null, cancellationToken);
        return data.GetProperty("outputActive").GetBoolean() ? ReplayState.Running : ReplayState.Offline;
    }

    public Task<ReplayLengthSyncResult> SetReplayLengthAsync(int seconds, string backupDirectory, CancellationToken cancellationToken = default) => ObsReplayLength.ApplyAsync(connection, seconds, backupDirectory, cancellationToken);
    /// <summary>
    /// The response data is awaited only so that a refusal or timeout surfaces as an exception; its
    /// content is discarded.
    /// </summary>
    public async Task StartReplayAsync(CancellationToken cancellationToken = default) => await connection.RequestAsync("StartReplayBuffer", null, cancellationToken);
    public async Task StopReplayAsync(CancellationToken cancellationToken = default) => await connection.RequestAsync("StopReplayBuffer", null, cancellationToken);
    public Task<string> SaveReplayAsync(CancellationToken cancellationToken = default) => connection.SaveReplayAsync(cancellationToken);
    public Task<ObsAudioReadiness> CheckAudioAsync(CancellationToken cancellationToken = default) => ObsAudioReadiness.CheckAsync(connection, cancellationToken);
    public ValueTask DisposeAsync() => connection.DisposeAsync();
}

/// <summary>obs-websocket v5 client on the local machine.</summary>
public sealed class ObsConnection : IObsConnection
{
    /// <summary>
    /// Applies to the whole handshake: socket connect, Hello and Identified together.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Used twice by a save, once for the request's response and once for the ReplayBufferSaved
    /// event.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);
    // Outputs is the only event category needed: it carries ReplayBufferSaved.
    private const int OutputEvents = 1 << 6;

    private readonly ClientWebSocket socket;
    private readonly CancellationTokenSource lifetime = new();
    private readonly SemaphoreSlim sending = new(1);
    private readonly Lock gate = new();
    /// <summary>
    /// Keyed by request id. The request name is kept so that refusals can say which request failed.
    /// </summary>
    private readonly Dictionary<string, (string Request, TaskCompletionSource<JsonElement> Response)> pending = [];
    /// <summary>
    /// Only one save waiter exists at a time; a later SaveReplayAsync replaces it.
    /// </summary>
    private TaskCompletionSource<string?>? saved;
    /// <summary>
    /// Null while the connection is usable. Close sets it once, and it then holds the reason given
    /// to every caller.
    /// </summary>
    private Exception? failure;
    private long nextId;
    /// <summary>
    /// Stays a completed task until the handshake succeeds, so DisposeAsync can await it at any
    /// point.
    /// </summary>
    private Task reading = Task.CompletedTask;

    private ObsConnection(ClientWebSocket socket) => this.socket = socket;

    public bool IsConnected => Volatile.Read(ref failure) is null;

    public static async Task<ObsConnection> ConnectAsync(int port, string password, CancellationToken cancellationToken = default)
    {
        var socket = new ClientWebSocket();
        // The JSON subprotocol makes OBS send text frames that ReceiveAsync parses as JSON.
        socket.Options.AddSubProtocol("obswebsocket.json");
        var connection = new ObsConnection(socket);
        // The timeout surfaces as OperationCanceledException with the caller's token untouched,
        // which setup treats as "not ready yet".
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        connect.CancelAfter(ConnectTimeout);
        try
        {
            // Only the loopback address is used, so this connects to OBS on the same machine.
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), connect.Token);
            // The first message is Hello. A null here means OBS closed during the handshake, and
            // Refused turns its close status into the error.
            using (var hello = await connection.ReceiveAsync(connect.Token) ?? throw connection.Refused())
            {
                var data = hello.RootElement.GetProperty("d");
                // Hello carries an authentication challenge only when the server requires a password.
                var authentication = data.TryGetProperty("authentication", out var challenge)
                    ? Authenticate(password, challenge.GetProperty("salt").GetString()!, challenge.GetProperty("challenge").GetString()!)
                    : null;
                // Identify (op 1) sends the auth answer, or null when OBS asked for none, and
                // subscribes to Outputs events only.
                await connection.SendAsync(new { op = 1, d = new { rpcVersion = 1, authentication, eventSubscriptions = OutputEvents } }, connect.Token);
            }
            using (var identified = await connection.ReceiveAsync(connect.Token) ?? throw connection.Refused())
            {
                // Identified is op 2. Any other reply, or a closed socket, fails the connect.
                if (identified.RootElement.GetProperty("op").GetInt32() != 2) throw new ObsException("OBS did not accept the connection.");
            }
        }
        catch
        {
            // The half-built connection is never returned and no read loop exists yet, so
            // disposing the socket is all the cleanup needed.
            socket.Dispose();
            throw;
        }
        // The read loop starts only after the handshake, so the handshake's own receives never
        // compete with it.
        connection.reading = Task.Run(connection.ReadLoopAsync);
        return connection;
    }

    /// <summary>base64(sha256(base64(sha256(password + salt)) + challenge)), as obs-websocket v5 expects.</summary>
    private static string Authenticate(string password, string salt, string challenge)
    {
        // For a password "p" and salt "s", the UTF-8 bytes of "ps" are hashed and base64-encoded.
        // That text plus the challenge is hashed again.
        var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
        return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + challenge)));
    }

    public async Task<JsonElement> RequestAsync(string request, object? data = null, CancellationToken cancellationToken = default)
    {
        // Ids are increasing decimal strings, unique for the connection's life.
        var id = Interlocked.Increment(ref nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The read loop completes this source; asynchronous continuations keep caller code off the
        // read loop's thread.
        var response = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (gate.EnterScope())
        {
            ThrowIfClosed();
            // Registered before sending, so a response that arrives before the await below still
            // finds its entry.
            pending[id] = (request, response);
        }
        try
        {
            // requestData is left out when there is none, rather than sent as null.
            object payload = data is null ? new { requestType = request, requestId = id } : new { requestType = request, requestId = id, requestData = data };
            await SendAsync(new { op = 6, d = payload }, cancellationToken);
            // A timeout raises TimeoutException, which is reported below. The caller's
            // cancellation passes through as OperationCanceledException.
            return await response.Task.WaitAsync(RequestTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            throw new ObsException($"OBS did not answer {request} in time.");
        }
        finally
        {
            // The entry is removed on every exit, so a response arriving after a timeout finds no
            // entry and Handle drops it.
            using (gate.EnterScope()) pending.Remove(id);
        }
    }

    public async Task<string?> SaveReplayAsync(CancellationToken cancellationToken = default)
    {
        // The waiter is set before the request so an event that overtakes the response is not
        // missed.
        var waiter = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (gate.EnterScope()) saved = waiter;
        try
        {
            await RequestAsync("SaveReplayBuffer", null, cancellationToken);
            // After OBS accepts the save, a second timeout of the same length bounds the wait for
            // the ReplayBufferSaved event.
            return await waiter.Task.WaitAsync(RequestTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            throw new ObsException("OBS did not report the saved replay in time.");
        }
        finally
        {
            // The waiter is cleared only if it is still this call's own, so a newer save's waiter
            // is left in place.
            using (gate.EnterScope()) if (saved == waiter) saved = null;
        }
    }

    private async Task ReadLoopAsync()
    {
        // This default reason stands when the loop ends through an exception.
        Exception reason = Disconnected();
        try
        {
            // The loop stops on an exception, or when ReceiveAsync returns null because OBS sent a
            // close frame.
            while (await ReceiveAsync(lifetime.Token) is { } message)
            {
                using (message) Handle(message.RootElement);
            }
            // An orderly close from OBS reports its close status, such as a rejected password.
            reason = Refused();
        }
        catch (Exception)
        {
            // A dropped socket or a message outside the protocol ends the connection; waiting
            // callers hear of it through Close.
        }
        finally
        {
            // Close runs on every exit, so no caller is left waiting after the loop ends.
            Close(reason);
        }
    }

    private void Handle(JsonElement message)
    {
        // Only op 7 (request response) and op 5 (event) are acted on. Other ops are ignored, and a
        // message without "op" or "d" ends the loop.
        var op = message.GetProperty("op").GetInt32();
        var data = message.GetProperty("d");
        if (op == 7)
        {
            (string Request, TaskCompletionSource<JsonElement> Response) request;
            using (gate.EnterScope())
            {
                // Unknown ids, or ids already removed after a timeout or cancellation, are
                // dropped.
                if (!pending.Remove(data.GetProperty("requestId").GetString()!, out request)) return;
            }
            var status = data.GetProperty("requestStatus");
            if (status.GetProperty("result").GetBoolean())
            {
                // The element is cloned because its document is disposed as soon as Handle
                // returns. Requests without responseData complete with a default JsonElement.
                request.Response.TrySetResult(data.TryGetProperty("responseData", out var response) ? response.Clone() : default);
            }
            else
            {
                var comment = status.TryGetProperty("comment", out var text) ? text.GetString() : null;
                // For a request named "SaveReplayBuffer" with comment "x", the message reads "OBS
                // refused SaveReplayBuffer: x", and OBS's status code is attached.
                request.Response.TrySetException(new ObsException($"OBS refused {request.Request}" + (comment is null ? "." : ": " + comment), status.GetProperty("code").GetInt32()));
            }
        }
        else if (op == 5 && data.GetProperty("eventType").GetString() == "ReplayBufferSaved")
        {
            TaskCompletionSource<string?>? waiter;
            using (gate.EnterScope()) waiter = saved;
            // A save event with no waiter registered is ignored.
            waiter?.TrySetResult(data.GetProperty("eventData").GetProperty("savedReplayPath").GetString());
        }
    }

    /// <summary>Reads one whole text message; null when the server closed the connection.</summary>
    private async Task<JsonDocument?> ReceiveAsync(CancellationToken cancellationToken)
    {
        // Messages longer than the 16 KB buffer arrive over several receives and are gathered in
        // the stream.
        var buffer = ArrayPool<byte>.Shared.Rent(16 * 1024);
        try
        {
            using var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
                // GetBuffer can be longer than the bytes written, so the parse is limited to
                // Length.
                if (result.EndOfMessage) return JsonDocument.Parse(message.GetBuffer().AsMemory(0, (int)message.Length));
            }
        }
        finally
        {
            // The rented buffer is returned on every exit, including a close, cancellation or
            // parse error.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    private async Task SendAsync(object message, CancellationToken cancellationToken)
    {
        // Serialization happens before taking the semaphore, so the lock covers only the socket
        // write.
        var frame = JsonSerializer.SerializeToUtf8Bytes(message);
        // One frame at a time, so concurrent requests never interleave on the socket.
        await sending.WaitAsync(cancellationToken);
        try { await socket.SendAsync(frame.AsMemory(), WebSocketMessageType.Text, true, cancellationToken); }
        finally { sending.Release(); }
    }

    private void Close(Exception reason)
    {
        // Only the first reason is kept; later closes do nothing.
        if (Interlocked.CompareExchange(ref failure, reason, null) is not null) return;
        // Cancelling lifetime interrupts the read loop's pending receive.
        lifetime.Cancel();
        (string Request, TaskCompletionSource<JsonElement> Response)[] waiting;
        TaskCompletionSource<string?>? waiter;
        using (gate.EnterScope())
        {
            // The entries are copied and cleared under the lock and completed outside it.
            waiting = [.. pending.Values];
            pending.Clear();
            waiter = saved;
        }
        foreach (var request in waiting) request.Response.TrySetException(reason);
        // A save waiting for its event fails with the same reason as the pending requests.
        waiter?.TrySetException(reason);
    }

    public async ValueTask DisposeAsync()
    {
        // A graceful close is tried only while the socket is open; each step is bounded to one
        // second.
        if (socket.State == WebSocketState.Open)
        {
            // OBS answers the close frame, which ends the read loop; a silent server is cut off
            // after a second.
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(1)); await reading.WaitAsync(TimeSpan.FromSeconds(1)); }
            catch (Exception error) when (error is WebSocketException or TimeoutException or ObjectDisposedException) { }
        }
        // This does nothing if the read loop already closed the connection. Otherwise its cancel
        // stops the loop.
        Close(Disconnected());
        // The socket is disposed only after the read loop has stopped using it.
        await reading;
        socket.Dispose();
    }

    private void ThrowIfClosed()
    {
        // Each caller gets a new ObsException carrying the first failure's message.
        if (Volatile.Read(ref failure) is { } error) throw new ObsException(error.Message);
    }

    /// <summary>
    /// A new instance is built each time, so every close and caller gets its own exception object.
    /// </summary>
    private static ObsException Disconnected() => new("OBS disconnected. Reconnect to continue.");

    /// <summary>obs-websocket reports why it closed in the close status, e.g. 4009 for a wrong password.</summary>
    private ObsException Refused() => socket.CloseStatus is (WebSocketCloseStatus)4009
        ? new("OBS rejected the WebSocket password.", 4009)
        : new("OBS closed the connection" + (string.IsNullOrEmpty(socket.CloseStatusDescription) ? "." : ": " + socket.CloseStatusDescription), (int?)socket.CloseStatus);
}
