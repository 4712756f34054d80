/*
 * Runs a single-connection obs-websocket v5 server on a free loopback port for the tests. The
 * constructor picks the port and starts ServeAsync. ServeAsync sends Hello, checks the Identify
 * hash built from the password, salt and challenge, then answers each request through the caller's
 * callback until the client closes. A Failure reply becomes a failed request status, and
 * SaveReplayBuffer is also followed by a ReplayBufferSaved event. DisposeAsync waits up to five
 * seconds for serving to finish before closing the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvriTor.Tests.Obs;

/// <summary>Loopback obs-websocket v5 server: checks Identify's authentication and answers requests.</summary>
internal sealed class ObsPeer : IAsyncDisposable
{
    /// <summary>
    /// The answer callback returns this to fail a request with this code and comment. Any other
    /// value, null included, is sent as successful response data.
    /// </summary>
    public sealed record Failure(int Code, string Comment);
    public const string SavedPath = "C:\\Videos\\Replay 2024-01-01.mkv";
    private const string Salt = "lM1GncleQOaCu9lT1yeUZhFYnqhsLLP1G5lAGo3ixaI=", Challenge = "+IxH4CnCiqpX1rM9scsNynZzbOe4KhDeYcTNS3PDaeY=";
    private readonly HttpListener listener = new();
    private readonly Task serving;
    public int Port { get; }

    public ObsPeer(string password, Func<string, JsonElement, object?> answer, string savedPath = SavedPath)
    {
        // Binding to port 0 lets the system choose a free port, which is then released so
        // HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        serving = ServeAsync(password, answer, savedPath);
    }

    private async Task ServeAsync(string password, Func<string, JsonElement, object?> answer, string savedPath)
    {
        // Only the first incoming request is accepted, so each peer serves a single connection.
        var context = await listener.GetContextAsync();
        using var socket = (await context.AcceptWebSocketAsync("obswebsocket.json")).WebSocket;
        // Like OBS, Hello has no authentication field when no password is set.
        await SendAsync(socket, new { op = 0, d = password == "" ? (object)new { obsWebSocketVersion = "5.5.0", rpcVersion = 1 } : new { obsWebSocketVersion = "5.5.0", rpcVersion = 1, authentication = new { challenge = Challenge, salt = Salt } } });
        using (var identify = await ReceiveAsync(socket))
        {
            var d = identify!.RootElement.GetProperty("d");
            Assert.Equal(1, identify.RootElement.GetProperty("op").GetInt32());
            // This is the two-step hash the client must send: base64 SHA-256 of password plus
            // salt, then base64 SHA-256 of that result plus the challenge.
            var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + Salt)));
            var expected = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + Challenge)));
            // With an empty password any Identify is accepted. Otherwise a missing or wrong
            // authentication field closes the socket with 4009 and no Identified message is sent.
            if (password != "" && (!d.TryGetProperty("authentication", out var sent) || sent.GetString() != expected))
            {
                await socket.CloseOutputAsync((WebSocketCloseStatus)4009, "Authentication failed.", default);
                return;
            }
        }
        await SendAsync(socket, new { op = 2, d = new { negotiatedRpcVersion = 1 } });
        // ReceiveAsync returns null on a close frame, which ends the loop.
        while (await ReceiveAsync(socket) is { } request)
        {
            using (request)
            {
                var d = request.RootElement.GetProperty("d");
                var type = d.GetProperty("requestType").GetString()!;
                // A request without requestData hands the callback a default JsonElement, whose
                // ValueKind is Undefined.
                var reply = answer(type, d.TryGetProperty("requestData", out var data) ? data : default);
                var status = reply is Failure failure ? (object)new { result = false, code = failure.Code, comment = failure.Comment } : new { result = true, code = 100 };
                await SendAsync(socket, new { op = 7, d = new { requestType = type, requestId = d.GetProperty("requestId").GetString(), requestStatus = status, responseData = reply is Failure ? null : reply } });
                // The event is sent after the response, so the client receives the reply before
                // the saved path.
                if (type == "SaveReplayBuffer")
                    await SendAsync(socket, new { op = 5, d = new { eventType = "ReplayBufferSaved", eventIntent = 1 << 6, eventData = new { savedReplayPath = savedPath } } });
            }
        }
    }

    private static Task SendAsync(WebSocket socket, object message)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);

    private static async Task<JsonDocument?> ReceiveAsync(WebSocket socket)
    {
        // Each message is read with a single receive of up to 64 KiB and parsed from the bytes
        // received.
        var buffer = new byte[64 * 1024];
        var result = await socket.ReceiveAsync(buffer, default);
        return result.MessageType == WebSocketMessageType.Close ? null : JsonDocument.Parse(buffer.AsMemory(0, result.Count));
    }

    public async ValueTask DisposeAsync()
    {
        // The listener is closed even when the serving task faults or the five-second wait times
        // out.
        try { await serving.WaitAsync(TimeSpan.FromSeconds(5)); }
        finally { listener.Close(); }
    }
}
