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
        async Task<string?> RequestAsync(string section, string name)
        {
            var data = await connection.RequestAsync("GetProfileParameter", new { parameterCategory = section, parameterName = name }, cancellationToken);
            // Falls back to the profile default when the parameter has no value of its own.
            return data.GetProperty("parameterValue").GetString() ?? data.GetProperty("defaultParameterValue").GetString();
        }

        var mode = await RequestAsync("Output", "Mode");
        // Simple and advanced output modes keep replay settings under different categories; any
        // mode other than Advanced uses the simple one.
        var category = mode == "Advanced" ? "AdvOut" : "SimpleOutput";
        var enabled = await RequestAsync(category, "RecRB");
        // An absent or non-numeric length falls back to 20 seconds.
        var seconds = int.TryParse(await RequestAsync(category, "RecRBTime"), out var parsedSeconds) ? parsedSeconds : 20;
        // The setting may be stored as "true" or "1"; anything else, including null, means
        // disabled.
        return new(enabled == "true" || enabled == "1", seconds);
    }

    public async Task<ReplayState> ReadReplayStateAsync(CancellationToken cancellationToken = default)
    {
        var data = await connection.RequestAsync("GetReplayBufferStatus", null, cancellationToken);
        return data.GetProperty("outputActive").GetBoolean() ? ReplayState.Running : ReplayState.Stopped;
    }

    public Task<ReplayLengthSyncResult> SetReplayLengthAsync(int seconds, string backupDirectory, CancellationToken cancellationToken = default) => ObsReplayLength.ApplyAsync(connection, seconds, backupDirectory, cancellationToken);
    public async Task StartReplayAsync(CancellationToken cancellationToken = default) => await connection.RequestAsync("StartReplayBuffer", null, cancellationToken);
    public async Task StopReplayAsync(CancellationToken cancellationToken = default) => await connection.RequestAsync("StopReplayBuffer", null, cancellationToken);
    public Task<string> SaveReplayAsync(CancellationToken cancellationToken = default) => connection.SaveReplayAsync(cancellationToken);
    public Task<ObsAudioReadiness> CheckAudioAsync(CancellationToken cancellationToken = default) => ObsAudioReadiness.CheckAsync(connection, cancellationToken);
    public ValueTask DisposeAsync() => connection.DisposeAsync();
}
