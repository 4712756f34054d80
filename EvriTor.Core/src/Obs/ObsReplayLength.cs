using System.Globalization;
using System.Text.Json;
using EvriTor.Core.Clips;

namespace EvriTor.Core.Obs;

/// <summary>Sets the replay length in the current OBS profile, keeping a backup of the old value.</summary>
public static class ObsReplayLength
{
    public static async Task<ReplayLengthSyncResult> ApplyAsync(IObsConnection connection, int seconds, string backupDirectory, CancellationToken cancellationToken = default)
    {
        var category = await OutputCategoryAsync(connection, cancellationToken);
        // Without the replay buffer enabled there is no length to keep in step.
        if (await ProfileParameterAsync(connection, category, "RecRB", cancellationToken) is not ("true" or "1")) return ReplayLengthSyncResult.Unavailable;
        // OBS reads the length when an output starts, so the change waits until every output is idle.
        foreach (var status in new[] { "GetStreamStatus", "GetRecordStatus", "GetReplayBufferStatus" })
        {
            if ((await connection.RequestAsync(status, null, cancellationToken)).GetProperty("outputActive").GetBoolean()) return ReplayLengthSyncResult.OutputsActive;
        }
        var current = await ProfileParameterAsync(connection, category, "RecRBTime", cancellationToken);
        var value = seconds.ToString(CultureInfo.InvariantCulture);
        // An unchanged length writes neither the setting nor a backup.
        if (current == value) return ReplayLengthSyncResult.Applied;
        await BackupProfileParameterAsync(backupDirectory, category, "RecRBTime", current, "replay-length", cancellationToken);
        await connection.RequestAsync("SetProfileParameter", new { parameterCategory = category, parameterName = "RecRBTime", parameterValue = value }, cancellationToken);
        return ReplayLengthSyncResult.Applied;
    }

    /// <summary>Keeps a profile parameter's earlier value in its own JSON file before it is overwritten.</summary>
    public static async Task BackupProfileParameterAsync(string backupDirectory, string category, string name, string? value, string label, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(backupDirectory);
        await File.WriteAllTextAsync(
            Path.Combine(backupDirectory, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}-{label}.json"),
            JsonSerializer.Serialize(new { parameterCategory = category, parameterName = name, parameterValue = value }),
            cancellationToken);
    }

    /// <summary>Any output mode other than Advanced keeps its settings under SimpleOutput.</summary>
    public static async Task<string> OutputCategoryAsync(IObsConnection connection, CancellationToken cancellationToken)
        => await ProfileParameterAsync(connection, "Output", "Mode", cancellationToken) == "Advanced" ? "AdvOut" : "SimpleOutput";

    /// <summary>The profile's own value, or OBS's default when it has none.</summary>
    internal static async Task<string?> ProfileParameterAsync(IObsConnection connection, string category, string name, CancellationToken cancellationToken)
    {
        var data = await connection.RequestAsync("GetProfileParameter", new { parameterCategory = category, parameterName = name }, cancellationToken);
        return data.GetProperty("parameterValue").GetString() ?? data.GetProperty("defaultParameterValue").GetString();
    }
}
