/*
 * Drives ObsConnection, ObsReplayLength and ObsAudioReadiness against the loopback ObsPeer, whose
 * answer callback plays the server's side of each request. The tests cover password authentication
 * and plain request replies. Failed requests and connections surface as ObsException carrying
 * their code. The replay path comes from the save event. The profile change waits for idle outputs
 * and writes a backup first. The audio check runs across inputs and recorded tracks.
 */
using System.Text.Json;
using EvriTor.Core.Clips;
using EvriTor.Core.Obs;

namespace EvriTor.Tests.Obs;

public sealed class ObsConnectionTests
{
    [Fact]
    public async Task ConnectsWithPasswordRequestsAndSavesReplay()
    {
        // Every request other than the two handled here fails with code 604, which the
        // StopReplayBuffer request below relies on.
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

        // SaveReplayAsync returns the path carried by the ReplayBufferSaved event that the peer
        // sends after its reply.
        Assert.Equal(ObsPeer.SavedPath, await connection.SaveReplayAsync());
    }

    [Fact]
    public async Task WrongPasswordIsRefused()
    {
        await using var peer = new ObsPeer("secret", (_, _) => null);
        // The peer closes the socket with status 4009 on a wrong hash, and ConnectAsync reports
        // that status as the exception code.
        var error = await Assert.ThrowsAsync<ObsException>(() => ObsConnection.ConnectAsync(peer.Port, "guess"));
        Assert.Equal(4009, error.Code);
    }

    [Fact]
    public async Task ReplayLengthWaitsForIdleOutputsThenBacksUpAndSets()
    {
        var recording = true;
        // Keys are category/name. The peer reads and writes this dictionary, so the test can
        // inspect what was stored.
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

        // While recording is active nothing is written and no backup is made.
        Assert.Equal(ReplayLengthSyncResult.OutputsActive, await ObsReplayLength.ApplyAsync(connection, 45, backups, default));
        Assert.Equal("20", profile["AdvOut/RecRBTime"]);
        Assert.Empty(Directory.GetFiles(backups));

        recording = false;
        Assert.Equal(ReplayLengthSyncResult.Applied, await ObsReplayLength.ApplyAsync(connection, 45, backups, default));
        Assert.Equal("45", profile["AdvOut/RecRBTime"]);
        // The single backup holds the old value, 20, as its parameterValue.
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
        // The switch matches on the request type and, when requestData is an object with an
        // inputName, on that input's name.
        await using var peer = new ObsPeer("", (type, data) => (type, name: data.ValueKind == JsonValueKind.Object && data.TryGetProperty("inputName", out var input) ? input.GetString()! : null) switch
        {
            ("GetProfileParameter", _) => new { parameterValue = data.GetProperty("parameterName").GetString() == "Mode" ? "Advanced" : "2", defaultParameterValue = (string?)null },
            ("GetInputList", _) => new { inputs = new[] { "Camera", "Desktop", "Mic", "Game" }.Select(inputName => new { inputName }) },
            ("GetInputAudioTracks", var name) => tracks.TryGetValue(name!, out var audio) ? new { inputAudioTracks = audio } : new ObsPeer.Failure(604, "The specified input does not support audio."),
            ("GetInputMute", var name) => new { inputMuted = name == "Mic" },
            _ => new ObsPeer.Failure(204, "Unknown request.")
        });
        await using var connection = await ObsConnection.ConnectAsync(peer.Port, "");

        var readiness = await ObsAudioReadiness.CheckAsync(connection, default);
        // Of the inputs on track 2, Mic is muted, which leaves Game as the unmuted input named in
        // Detail. Desktop is only on track 1.
        Assert.Equal(ObsAudioState.Configured, readiness.State);
        Assert.Contains("Game", readiness.Detail);

        tracks.Remove("Game");
        // With Game gone, no unmuted input is left on track 2, so the state drops to Missing.
        Assert.Equal(ObsAudioState.Missing, (await ObsAudioReadiness.CheckAsync(connection, default)).State);
    }
}
