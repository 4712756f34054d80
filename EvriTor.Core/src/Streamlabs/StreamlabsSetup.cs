/*
 * Prepares Streamlabs output settings for replay capture over a StreamlabsConnection and reports
 * the result as an ObsPreparation. It reads the Output settings, the streaming model and the
 * output route, and returns Ready without writing anything if they already fit. Otherwise it needs
 * every output to be idle and writes a JSON backup of the current values. It then re-reads the
 * route and settings to catch changes made in the meantime. Each change that restarts an output
 * (the settings patch, turning AI Highlighter off for Vertical, and the Go Live recording display)
 * comes right after a fresh idle check. A final re-read throws ObsException if Streamlabs did not
 * keep the result.
 */
using System.Text.Json;
using EvriTor.Core.Obs;

namespace EvriTor.Core.Streamlabs;

/// <summary>Applies the one Streamlabs setting that replay capture needs.</summary>
public static class StreamlabsSetup
{
    /// <summary>
    /// Service name used both to fetch and to patch the Output settings.
    /// </summary>
    const string Settings = "SettingsService";

    /// <summary>Leaves the current Streamlabs clip length untouched.</summary>
    public static async Task<ObsPreparation> PrepareAsync(
        StreamlabsConnection connection,
        string backupDirectory,
        CancellationToken cancellationToken = default) =>
        await PrepareAsync(
            connection,
            backupDirectory,
            StreamlabsOutputOrientation.Horizontal,
            cancellationToken);

    /// <summary>Checks the Recording output first, waiting for ongoing output only when it needs changing.</summary>
    public static async Task<ObsPreparation> PrepareAsync(
        StreamlabsConnection connection,
        string backupDirectory,
        StreamlabsOutputOrientation orientation,
        CancellationToken cancellationToken = default,
        int? requestedSeconds = null) =>
        await PrepareCoreAsync(
            connection,
            backupDirectory,
            orientation,
            cancellationToken,
            requestedSeconds,
            null);

    /// <summary>
    /// Passing the route the caller saw earlier makes setup throw if the output route changed since
    /// then, so clip length is never applied to a different output.
    /// </summary>
    internal static Task<ObsPreparation> PrepareLengthAsync(
        StreamlabsConnection connection,
        string backupDirectory,
        StreamlabsOutputOrientation orientation,
        StreamlabsOutputRoute expectedRoute,
        int seconds,
        CancellationToken cancellationToken) =>
        PrepareCoreAsync(connection, backupDirectory, orientation, cancellationToken, seconds, expectedRoute);

    static async Task<ObsPreparation> PrepareCoreAsync(
        StreamlabsConnection connection,
        string backupDirectory,
        StreamlabsOutputOrientation orientation,
        CancellationToken cancellationToken,
        int? requestedSeconds,
        StreamlabsOutputRoute? expectedRoute)
    {
        // The requested length goes to every settings read, so the before and after comparisons
        // below use the same request.
        var settings = await ReadSettingsAsync(connection, cancellationToken, requestedSeconds);
        if (!settings.Supported)
            return ObsPreparation.ManualRequired;

        // setSettingsPatch restarts streaming or recording, and go_live_settings
        // restarts the highlighter. Check the model immediately before either change.
        var model = await ReadModelAsync(connection, cancellationToken);
        var route = await StreamlabsOutputRoute.ReadAsync(connection, model, orientation, cancellationToken);
        // StreamlabsOutputRoute is a record, so this compares values rather than references.
        if (expectedRoute != null && route != expectedRoute)
            throw new ObsException(
                "Streamlabs output changed. Reconnect before changing clip length.");

        // Needs no idle outputs: when nothing has to change, Ready is returned even while
        // streaming or recording.
        if (settings.RequiredPatch.Count == 0
            && route is { Matches: true }
            && route.OtherReplayIdle(model))
            return ObsPreparation.Ready;
        // Idleness is checked before the null route, so busy outputs are reported as OutputsActive
        // even when no route could be read.
        if (!OutputsIdle(model))
            return ObsPreparation.OutputsActive;
        if (route is null) return ObsPreparation.ManualRequired;

        // The backup is written before any change. The route and settings are then re-read so the
        // backup still describes what will be patched.
        await WriteBackupAsync(settings, route, backupDirectory, cancellationToken);
        var backedUpRoute = route;
        route = await StreamlabsOutputRoute.ReadAsync(
            connection, model, orientation, cancellationToken);
        // A changed route here means manual setup is needed, while changed settings throw.
        if (backedUpRoute != route) return ObsPreparation.ManualRequired;
        var reread = await ReadSettingsAsync(connection, cancellationToken, requestedSeconds);
        if (!SameSettings(settings, reread))
            throw new ObsException(
                "Streamlabs replay settings changed during setup. Retry when outputs are idle.");

        // Writing the patch restarts outputs, so idleness is checked again right before it.
        model = await ReadModelAsync(connection, cancellationToken);
        if (!OutputsIdle(model)) return ObsPreparation.OutputsActive;

        if (settings.RequiredPatch.Count > 0)
            await connection.InvokeAsync(
                Settings,
                "setSettingsPatch",
                new object?[]
                {
                    new Dictionary<string, object>
                    {
                        // The patch is nested under the "Output" category, the same category the
                        // settings are fetched from.
                        ["Output"] = settings.RequiredPatch
                    }
                },
                cancellationToken);

        // Re-reads the settings to confirm the patch stuck: they must still be supported and need
        // no further patch.
        var updated = await ReadSettingsAsync(connection, cancellationToken, requestedSeconds);
        if (!updated.Supported || updated.RequiredPatch.Count > 0)
            throw new ObsException(
                "Streamlabs did not keep the replay settings. Check Output settings in Streamlabs "
                + "and retry setup when ready.");

        // Vertical capture needs Go Live's AI Highlighter output off;
        // same guard as the Recording patch above.
        if (orientation == StreamlabsOutputOrientation.Vertical && route.AiHighlighter)
        {
            // Snapshot used to detect a route change before the write and to check the result
            // after it.
            var highlighterRoute = route;
            route = await StreamlabsOutputRoute.ReadAsync(
                connection, model, orientation, cancellationToken);
            if (highlighterRoute != route)
                throw new ObsException(
                    "Streamlabs output changed during setup. Check the selected output and retry.");
            model = await ReadModelAsync(connection, cancellationToken);
            if (!OutputsIdle(model)) return ObsPreparation.OutputsActive;
            await connection.InvokeAsync(
                "HighlighterService", "setAiHighlighter", new object?[] { false }, cancellationToken);
            model = await ReadModelAsync(connection, cancellationToken);
            route = await StreamlabsOutputRoute.ReadAsync(
                connection, model, orientation, cancellationToken);
            // After the call the route must equal the snapshot with only AiHighlighter turned off.
            // Any other difference, or a highlighter that is still on, throws.
            if (route != highlighterRoute with { AiHighlighter = false })
                throw new ObsException(
                    "Streamlabs did not keep AI Highlighter off for Vertical capture, or its "
                    + "output changed. Retry setup when outputs are idle.");
        }

        // setGoLiveSettings restarts the AI Highlighter output, so check the
        // model immediately before that too.
        if (!route.Matches)
        {
            var checkedRoute = route;
            route = await StreamlabsOutputRoute.ReadAsync(
                connection, model, orientation, cancellationToken);
            if (checkedRoute != route)
                throw new ObsException(
                    "Streamlabs output changed during setup. Check the selected output and retry.");
            model = await ReadModelAsync(connection, cancellationToken);
            if (!OutputsIdle(model)) return ObsPreparation.OutputsActive;
            // Sets the Go Live recording choice to the route's Display value.
            await connection.InvokeAsync(
                "StreamSettingsService",
                "setGoLiveSettings",
                new object?[] { new { recording = route.Display } },
                cancellationToken);
        }

        // Final check on a fresh model. The route must match, Dual Output must not have flipped,
        // the other replay must be idle, and on the clip-length path the route must still equal
        // the expected one.
        model = await ReadModelAsync(connection, cancellationToken);
        var finalRoute = await StreamlabsOutputRoute.ReadAsync(
            connection, model, orientation, cancellationToken);
        if (finalRoute is not { Matches: true }
            || finalRoute.DualOutput != route.DualOutput
            || !finalRoute.OtherReplayIdle(model)
            || expectedRoute != null && finalRoute != expectedRoute)
            throw new ObsException(
                "Streamlabs did not keep the chosen replay output. "
                + "Check Dual Output, then retry setup when outputs are idle.");

        return ObsPreparation.Ready;
    }

    static async Task<StreamlabsOutputSettings> ReadSettingsAsync(
        StreamlabsConnection connection,
        CancellationToken cancellationToken,
        int? requestedSeconds) =>
        StreamlabsOutputSettings.Parse(
            await connection.InvokeAsync(
                Settings,
                "fetchSettingsFromObs",
                new object?[] { "Output" },
                cancellationToken),
            requestedSeconds);

    /// <summary>
    /// A reply that is not a JSON object throws instead of being read as idle.
    /// </summary>
    static async Task<JsonElement> ReadModelAsync(
        StreamlabsConnection connection,
        CancellationToken cancellationToken)
    {
        var model = await connection.InvokeAsync(
            "StreamingService", "getModel", null, cancellationToken);
        if (model.ValueKind != JsonValueKind.Object)
            throw new ObsException("Streamlabs reported an unsupported output status.");
        return model;
    }

    /// <summary>
    /// Compares PatchedValues key by key using object Equals, after the counts match, so an added,
    /// missing or changed value counts as a change.
    /// </summary>
    static bool SameSettings(
        StreamlabsOutputSettings before,
        StreamlabsOutputSettings after) =>
        before.Mode == after.Mode
        && before.Supported == after.Supported
        && before.ReplayEnabled == after.ReplayEnabled
        && before.ReplaySeconds == after.ReplaySeconds
        && before.PatchedValues.Count == after.PatchedValues.Count
        && before.PatchedValues.All(pair =>
            after.PatchedValues.TryGetValue(pair.Key, out var value)
            && Equals(pair.Value, value));

    /// <summary>
    /// Idle requires the top-level streamingStatus, recordingStatus and replayBufferStatus to
    /// exist, and every property ending in "Status" to be "offline". It also needs a non-empty
    /// "status" object whose displays are all objects with streaming, recording and replayBuffer,
    /// and every property not ending in "Time" must be "offline". An empty or missing status object
    /// counts as not idle.
    /// </summary>
    static bool OutputsIdle(JsonElement model)
    {
        if (!AllOffline(
                model,
                name => name.EndsWith("Status", StringComparison.Ordinal),
                "streamingStatus", "recordingStatus", "replayBufferStatus"))
            return false;
        if (!model.TryGetProperty("status", out var status)
            || status.ValueKind != JsonValueKind.Object)
            return false;
        var displays = status.EnumerateObject().ToArray();
        return displays.Length != 0
               && displays.All(display =>
                   display.Value.ValueKind == JsonValueKind.Object
                   && AllOffline(
                       display.Value,
                       name => !name.EndsWith("Time", StringComparison.Ordinal),
                       "streaming", "recording", "replayBuffer"));
    }

    /// <summary>
    /// The required names must all exist first, so a missing field counts as not offline; a
    /// non-string value also fails.
    /// </summary>
    static bool AllOffline(
        JsonElement outputs,
        Func<string, bool> isStatus,
        params string[] required) =>
        required.All(name => outputs.TryGetProperty(name, out _))
        && outputs
            .EnumerateObject()
            .Where(output => isStatus(output.Name))
            .All(output =>
                output.Value.ValueKind == JsonValueKind.String
                && output.Value.ValueEquals("offline"));

    /// <summary>
    /// The file name pairs a UTC timestamp with a GUID, and CreateNew throws rather than overwrite
    /// an existing file. WriteThrough asks the OS to write the data through to storage.
    /// </summary>
    static async Task WriteBackupAsync(
        StreamlabsOutputSettings settings,
        StreamlabsOutputRoute route,
        string directory,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        var file = Path.Combine(
            directory,
            $"output-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.json");
        await using var stream = new FileStream(
            file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096,
            FileOptions.Asynchronous | FileOptions.WriteThrough);
        // The recording choice and AI Highlighter state are saved only when Dual Output is on and
        // are null otherwise; recordingPresent is always saved.
        await JsonSerializer.SerializeAsync(stream, new
        {
            mode = settings.Mode,
            values = settings.PatchedValues,
            recording = route.DualOutput
                ? route.RecordingChoice
                : null,
            recordingPresent = route.RecordingPresent,
            aiHighlighter = route.DualOutput
                ? route.AiHighlighter as bool?
                : null
        }, cancellationToken: cancellationToken);
    }
}
