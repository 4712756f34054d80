using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvriTor.Core.Clips;
using EvriTor.Core.Obs;

namespace EvriTor.Tests.Obs;

public sealed class ObsConnectionTests
{
    [Fact]
    public async Task ConnectsWithPasswordRequestsAndSavesReplay()
    {
        await using var peer = new ObsPeer("secret", (type, data) => type switch
        {
            "GetProfileParameter" => new { parameterValue = data.GetProperty("parameterName").GetString() + "-value", defaultParameterValue = (string?)null },
            "SaveReplayBuffer" => null,
            _ => new ObsPeer.Failure(604, "Replay buffer is not active.")
        });
        await using var connection = await ObsConnection.ConnectAsync(peer.Port, "secret");
        Assert.True(connection.IsConnected);

        var answer = await connection.RequestAsync("GetProfileParameter", new { parameterCategory = "Output", parameterName = "Mode" });
        Assert.Equal("Mode-value", answer.GetProperty("parameterValue").GetString());

        var refused = await Assert.ThrowsAsync<ObsException>(() => connection.RequestAsync("StopReplayBuffer"));
        Assert.Equal(604, refused.Code);
        Assert.Contains("Replay buffer is not active.", refused.Message);

        Assert.Equal(ObsPeer.SavedPath, await connection.SaveReplayAsync());
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        await using var peer = new ObsPeer("secret", (_, _) => null);
        var error = await Assert.ThrowsAsync<ObsException>(() => ObsConnection.ConnectAsync(peer.Port, "guess"));
        Assert.Equal(4009, error.Code);
    }

    [Fact]
    public async Task ReplayLengthWaitsForIdleOutputsThenBacksUpAndSets()
    {
        var recording = true;
        var profile = new Dictionary<string, string> { ["Output/Mode"] = "Advanced", ["AdvOut/RecRB"] = "true", ["AdvOut/RecRBTime"] = "20" };
        await using var peer = new ObsPeer("", (type, data) => type switch
        {
            "GetProfileParameter" => new { parameterValue = profile.GetValueOrDefault(data.GetProperty("parameterCategory").GetString() + "/" + data.GetProperty("parameterName").GetString()), defaultParameterValue = (string?)null },
            "SetProfileParameter" => profile[data.GetProperty("parameterCategory").GetString() + "/" + data.GetProperty("parameterName").GetString()] = data.GetProperty("parameterValue").GetString()!,
            "GetRecordStatus" => new { outputActive = recording },
            _ => new { outputActive = false }
        });
        await using var connection = await ObsConnection.ConnectAsync(peer.Port, "");
        var backups = Directory.CreateTempSubdirectory().FullName;

        Assert.Equal(ReplayLengthSyncResult.OutputsActive, await ObsReplayLength.ApplyAsync(connection, 45, backups, default));
        Assert.Equal("20", profile["AdvOut/RecRBTime"]);
        Assert.Empty(Directory.GetFiles(backups));

        recording = false;
        Assert.Equal(ReplayLengthSyncResult.Applied, await ObsReplayLength.ApplyAsync(connection, 45, backups, default));
        Assert.Equal("45", profile["AdvOut/RecRBTime"]);
        Assert.Contains("\"parameterValue\":\"20\"", File.ReadAllText(Assert.Single(Directory.GetFiles(backups))));
        Directory.Delete(backups, true);
    }

    [Fact]
    public async Task AudioNeedsAnUnmutedInputOnARecordedTrack()
    {
        var tracks = new Dictionary<string, object>
        {
            ["Desktop"] = new Dictionary<string, bool> { ["1"] = true, ["2"] = false },
            ["Mic"] = new Dictionary<string, bool> { ["1"] = false, ["2"] = true },
            ["Game"] = new Dictionary<string, bool> { ["1"] = false, ["2"] = true }
        };
        await using var peer = new ObsPeer("", (type, data) => (type, name: data.ValueKind == JsonValueKind.Object && data.TryGetProperty("inputName", out var n) ? n.GetString()! : null) switch
        {
            ("GetProfileParameter", _) => new { parameterValue = data.GetProperty("parameterName").GetString() == "Mode" ? "Advanced" : "2", defaultParameterValue = (string?)null },
            ("GetInputList", _) => new { inputs = new[] { "Camera", "Desktop", "Mic", "Game" }.Select(inputName => new { inputName }) },
            ("GetInputAudioTracks", var name) => tracks.TryGetValue(name!, out var audio) ? new { inputAudioTracks = audio } : new ObsPeer.Failure(604, "The specified input does not support audio."),
            ("GetInputMute", var name) => new { inputMuted = name == "Mic" },
            _ => new ObsPeer.Failure(204, "Unknown request.")
        });
        await using var connection = await ObsConnection.ConnectAsync(peer.Port, "");

        var readiness = await ObsAudioReadiness.CheckAsync(connection, default);
        Assert.Equal(ObsAudioState.Configured, readiness.State);
        Assert.Contains("Game", readiness.Detail);

        tracks.Remove("Game");
        Assert.Equal(ObsAudioState.Missing, (await ObsAudioReadiness.CheckAsync(connection, default)).State);
    }
}

/// <summary>Loopback obs-websocket v5 server: checks Identify's authentication and answers requests.</summary>
internal sealed class ObsPeer : IAsyncDisposable
{
    public sealed record Failure(int Code, string Comment);
    public const string SavedPath = "C:\\Videos\\Replay 2024-01-01.mkv";
    private const string Salt = "lM1GncleQOaCu9lT1yeUZhFYnqhsLLP1G5lAGo3ixaI=", Challenge = "+IxH4CnCiqpX1rM9scsNynZzbOe4KhDeYcTNS3PDaeY=";
    private readonly HttpListener listener = new();
    private readonly Task serving;
    public int Port { get; }

    public ObsPeer(string password, Func<string, JsonElement, object?> answer)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        listener.Start();
        serving = ServeAsync(password, answer);
    }

    private async Task ServeAsync(string password, Func<string, JsonElement, object?> answer)
    {
        var context = await listener.GetContextAsync();
        using var socket = (await context.AcceptWebSocketAsync("obswebsocket.json")).WebSocket;
        // Like OBS, Hello has no authentication field when no password is set.
        await SendAsync(socket, new { op = 0, d = password == "" ? (object)new { obsWebSocketVersion = "5.5.0", rpcVersion = 1 } : new { obsWebSocketVersion = "5.5.0", rpcVersion = 1, authentication = new { challenge = Challenge, salt = Salt } } });
        using (var identify = await ReceiveAsync(socket))
        {
            var d = identify!.RootElement.GetProperty("d");
            Assert.Equal(1, identify.RootElement.GetProperty("op").GetInt32());
            var secret = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password + Salt)));
            var expected = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(secret + Challenge)));
            if (password != "" && (!d.TryGetProperty("authentication", out var sent) || sent.GetString() != expected))
            {
                await socket.CloseOutputAsync((WebSocketCloseStatus)4009, "Authentication failed.", default);
                return;
            }
        }
        await SendAsync(socket, new { op = 2, d = new { negotiatedRpcVersion = 1 } });
        while (await ReceiveAsync(socket) is { } request)
        {
            using (request)
            {
                var d = request.RootElement.GetProperty("d");
                var type = d.GetProperty("requestType").GetString()!;
                var reply = answer(type, d.TryGetProperty("requestData", out var data) ? data : default);
                var status = reply is Failure failure ? (object)new { result = false, code = failure.Code, comment = failure.Comment } : new { result = true, code = 100 };
                await SendAsync(socket, new { op = 7, d = new { requestType = type, requestId = d.GetProperty("requestId").GetString(), requestStatus = status, responseData = reply is Failure ? null : reply } });
                if (type == "SaveReplayBuffer")
                    await SendAsync(socket, new { op = 5, d = new { eventType = "ReplayBufferSaved", eventIntent = 1 << 6, eventData = new { savedReplayPath = SavedPath } } });
            }
        }
    }

    private static Task SendAsync(WebSocket socket, object message)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, default);

    private static async Task<JsonDocument?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        var result = await socket.ReceiveAsync(buffer, default);
        return result.MessageType == WebSocketMessageType.Close ? null : JsonDocument.Parse(buffer.AsMemory(0, result.Count));
    }

    public async ValueTask DisposeAsync()
    {
        try { await serving.WaitAsync(TimeSpan.FromSeconds(5)); }
        finally { listener.Close(); }
    }
}
