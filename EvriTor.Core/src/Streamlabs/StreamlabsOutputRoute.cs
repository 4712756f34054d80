/*
 * Works out which Streamlabs display a capture targets and reads that display's replay and
 * recording state. ReadAsync checks a caller-supplied status model against the DualOutputService,
 * StreamSettingsService and HighlighterService replies in order. It returns null at the first
 * missing, mistyped or contradictory value. The instance members then read later status models by
 * the route's Display name, and the private helpers treat bad JSON as unknown instead of throwing.
 */
using System.Text.Json;
using EvriTor.Core.Clips;

namespace EvriTor.Core.Streamlabs;

/// <summary>
/// Width and Height stay 0 unless the editor reports positive sizes; RecordingPresent tells whether
/// goLiveSettings actually named a recording target.
/// </summary>
internal sealed record StreamlabsOutputRoute(
    string Display,
    string RecordingChoice,
    bool DualOutput,
    bool AiHighlighter = false,
    int Width = 0,
    int Height = 0,
    bool RecordingPresent = true)
{
    /// <summary>
    /// Reads the typed Dual Output editor and the active capture route, or leaves
    /// the relationship unknown. Every signature was established in this Streamlabs
    /// build; optional state cannot make another output look usable.
    /// </summary>
    public static async Task<StreamlabsOutputRoute?> ReadAsync(
        StreamlabsConnection connection, JsonElement model,
        StreamlabsOutputOrientation orientation, CancellationToken cancellationToken)
    {
        // Without this check an undefined enum value would fall through the ternary below and be
        // mapped to vertical.
        if (!Enum.IsDefined(orientation))
        {
            throw new ArgumentOutOfRangeException(nameof(orientation));
        }
        if (!Boolean(model, "dualOutputMode", out var streamingDual))
        {
            return null;
        }
        var editor = await connection.InvokeAsync(
            "DualOutputService", "state", null, cancellationToken);
        // A model in dual mode with an editor in single mode is contradictory and yields null; the
        // reverse is allowed to continue.
        if (!Boolean(editor, "dualOutputMode", out var dual)
            || (streamingDual && !dual))
        {
            return null;
        }

        var display = orientation == StreamlabsOutputOrientation.Horizontal
            ? "horizontal" : "vertical";
        // In single output only horizontal is accepted. RecordingChoice is set to the display
        // itself, so Matches is true for this route.
        if (!dual)
        {
            return display == "horizontal"
                ? Dimensions(
                    new StreamlabsOutputRoute(
                        display, display, false, RecordingPresent: true),
                    editor)
                : null;
        }
        // Dual output needs the info object, a finished editor load, the display enabled in
        // activeDisplays, and known replay states for both displays.
        if (!model.TryGetProperty("info", out var info)
            || info.ValueKind != JsonValueKind.Object
            || !Boolean(editor, "isLoading", out var loading)
            || loading
            || !editor.TryGetProperty("videoSettings", out var settings)
            || settings.ValueKind != JsonValueKind.Object
            || !settings.TryGetProperty("activeDisplays", out var active)
            || !Boolean(active, display, out var enabled)
            || !enabled
            || State(model, "horizontal") == ReplayState.Unknown
            || State(model, "vertical") == ReplayState.Unknown)
        {
            return null;
        }
        var protectedMode = await connection.InvokeAsync(
            "StreamSettingsService", "protectedModeEnabled",
            null, cancellationToken);
        // Only a JSON true passes; false, null or any other kind yields null.
        if (protectedMode.ValueKind != JsonValueKind.True)
        {
            return null;
        }
        if (!Boolean(
                await connection.InvokeAsync(
                    "HighlighterService", "state", null, cancellationToken),
                "useAiHighlighter", out var ai))
        {
            return null;
        }
        var streaming = await connection.InvokeAsync(
            "StreamSettingsService", "state", null, cancellationToken);
        if (streaming.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // Streamlabs serializes localSettings alongside the durable target.
        // It is unrelated to this report and cannot mask the recording value.
        var recording = "horizontal";
        // When goLiveSettings is missing or null, recording defaults to horizontal and
        // RecordingPresent stays false to mark the value as assumed.
        var recordingPresent = false;
        if (streaming.TryGetProperty("goLiveSettings", out var goLive)
            && goLive.ValueKind != JsonValueKind.Null)
        {
            if (goLive.ValueKind != JsonValueKind.Object)
            {
                return null;
            }
            // A present value outside the three known strings yields null instead of the default.
            if (goLive.TryGetProperty("recording", out var value))
            {
                if (value.ValueKind != JsonValueKind.String
                    || value.GetString() is not ("horizontal" or "vertical" or "both"))
                {
                    return null;
                }
                recording = value.GetString()!;
                recordingPresent = true;
            }
        }
        return Dimensions(
            new StreamlabsOutputRoute(
                display, recording, true, ai, RecordingPresent: recordingPresent),
            editor);
    }

    /// <summary>
    /// Dimensions are copied only when both are positive 32-bit integers under the route's display.
    /// </summary>
    private static StreamlabsOutputRoute Dimensions(
        StreamlabsOutputRoute route, JsonElement editor)
    {
        // Loading a dual destination measures backgrounds and renderers. A
        // representation shown then is not the saved recording canvas.
        if (editor.TryGetProperty("videoSettings", out var settings)
            && settings.ValueKind == JsonValueKind.Object
            && settings.TryGetProperty(route.Display, out var values)
            && values.ValueKind == JsonValueKind.Object
            && values.TryGetProperty("outputWidth", out var widthValue)
            && widthValue.TryGetInt32(out var width) && width > 0
            && values.TryGetProperty("outputHeight", out var heightValue)
            && heightValue.TryGetInt32(out var height) && height > 0)
        {
            return route with { Width = width, Height = height };
        }
        return route;
    }

    /// <summary>
    /// Dual mode reads the display's own replayBuffer entry; single mode reads the top-level
    /// replayBufferStatus.
    /// </summary>
    public ReplayState Replay(JsonElement model)
        => DualOutput
            ? State(model, Display)
            : StreamlabsCaptureBackend.ParseReplayState(Text(model, "replayBufferStatus"));

    public string? ReplayTimestamp(JsonElement model)
        => model.TryGetProperty("status", out var status)
            && status.ValueKind == JsonValueKind.Object
            && status.TryGetProperty(Display, out var displayStatus)
                ? Text(displayStatus, "replayBufferTime")
                : null;

    /// <summary>
    /// With AI highlighting or a "both" choice the expected display is horizontal; otherwise it is
    /// the choice itself. Example: Display vertical with choice vertical gives true, and turning AI
    /// on makes it false.
    /// </summary>
    public bool Matches
        => Display == (AiHighlighter
            ? "horizontal"
            : RecordingChoice == "both" ? "horizontal" : RecordingChoice);

    public string Other => Display == "horizontal" ? "vertical" : "horizontal";

    /// <summary>
    /// In dual mode an Unknown state for the other display counts as busy. In single mode a missing
    /// entry counts as idle.
    /// </summary>
    public bool OtherReplayIdle(JsonElement model)
        => State(model, Other) == ReplayState.Offline
            || (!DualOutput && !HasDisplay(model, Other));

    /// <summary>
    /// Any rejects an empty status object, so All cannot succeed vacuously when no displays are
    /// listed.
    /// </summary>
    public static bool RecordingsIdle(JsonElement model)
        => Text(model, "recordingStatus") == "offline"
            && model.TryGetProperty("status", out var status)
            && status.ValueKind == JsonValueKind.Object
            && status.EnumerateObject().Any()
            && status.EnumerateObject().All(display
                => Text(display.Value, "recording") == "offline");

    private static bool HasDisplay(JsonElement model, string display)
        => model.ValueKind == JsonValueKind.Object
            && model.TryGetProperty("status", out var status)
            && status.ValueKind == JsonValueKind.Object
            && status.TryGetProperty(display, out _);

    /// <summary>
    /// A missing or non-string replayBuffer passes null to ParseReplayState; Unknown is returned
    /// here only when the display entry itself is absent.
    /// </summary>
    private static ReplayState State(JsonElement model, string display)
        => model.ValueKind == JsonValueKind.Object
            && model.TryGetProperty("status", out var status)
            && status.ValueKind == JsonValueKind.Object
            && status.TryGetProperty(display, out var displayStatus)
            ? StreamlabsCaptureBackend.ParseReplayState(Text(displayStatus, "replayBuffer"))
            : ReplayState.Unknown;

    private static string? Text(JsonElement owner, string name)
        => owner.ValueKind == JsonValueKind.Object
            && owner.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;

    /// <summary>
    /// Only real JSON booleans count, so strings such as "true" fail. On failure value is false, so
    /// callers must check the result.
    /// </summary>
    private static bool Boolean(JsonElement owner, string name, out bool value)
    {
        value = false;
        if (owner.ValueKind != JsonValueKind.Object
            || !owner.TryGetProperty(name, out var property)
            || property.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }
        value = property.GetBoolean();
        return true;
    }
}
