using System.Text.Json;
using EvriTor.Core.Clips;
using EvriTor.Core.Obs;

namespace EvriTor.Core.Streamlabs;

/// <summary>
/// Streamlabs 2.31.0's FFmpeg replay buffer, read through its typed form.
/// Base and Streamlabs have mode-specific field sets; such differences remain
/// TargetChanged rather than being handled as an exceptional special case.
/// </summary>
public sealed record StreamlabsOutputSettings(
    string Mode,
    bool ReplayEnabled,
    int ReplaySeconds,
    bool Supported,
    IReadOnlyDictionary<string, object?> RequiredPatch,
    /// <summary>
    /// The unconfirmed typed values for exactly the fields required by
    /// <see cref="RequiredPatch" />. Used to reject a save whose read-back is a
    /// different baseline rather than accepting an unrelated valid setting.
    /// </summary>
    IReadOnlyDictionary<string, object?> PatchedValues)
{
    /// <summary>
    /// Only these parameters are collected; all others in the form are ignored.
    /// </summary>
    private static readonly HashSet<string> Fields = new(StringComparer.Ordinal)
    {
        "Mode", "RecQuality", "RecType", "RecRB", "RecRBTime", "RecRBSize"
    };

    /// <summary>
    /// Smallest nonzero replay memory limit, in megabytes, planned when the current one is lower.
    /// </summary>
    private const int MinimumReplayMemoryMegabytes = 512;

    public static StreamlabsOutputSettings Parse(
        JsonElement form, int? requestedSeconds = null)
    {
        // An out-of-range requested length is rejected before the form is read.
        if (requestedSeconds is { } seconds)
        {
            ReplayLength.Validate(seconds);
        }
        if (form.ValueKind != JsonValueKind.Object
            || !form.TryGetProperty("type", out _)
            || !form.TryGetProperty("formData", out var groups)
            || groups.ValueKind != JsonValueKind.Array)
        {
            throw Unreadable();
        }
        var fields = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var group in groups.EnumerateArray())
        {
            if (group.ValueKind != JsonValueKind.Object
                || !group.TryGetProperty("parameters", out var params_)
                || params_.ValueKind != JsonValueKind.Array)
            {
                throw Unreadable();
            }
            foreach (var parameter in params_.EnumerateArray())
            {
                if (parameter.ValueKind != JsonValueKind.Object
                    || !parameter.TryGetProperty("name", out var nameElement)
                    || nameElement.ValueKind != JsonValueKind.String)
                {
                    throw Unreadable();
                }
                var name = nameElement.GetString();
                // A tracked field that appears twice, in any group, makes the form unreadable
                // rather than letting one copy win.
                if (name is not null && Fields.Contains(name)
                    && !fields.TryAdd(name, ReportedValue(parameter)))
                {
                    throw Unreadable();
                }
            }
        }
        var mode = Optional(fields, "Mode");
        // Mode, RecRB as a boolean and a positive integer RecRBTime are mandatory; RecRBSize may
        // be absent and then counts as 0.
        if (string.IsNullOrEmpty(mode)
            || !fields.TryGetValue("RecRB", out var enabledValue)
            || enabledValue.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
            || !fields.TryGetValue("RecRBTime", out var timeValue)
            || !TryInteger(timeValue, out var currentSeconds) || currentSeconds <= 0)
        {
            throw Unreadable();
        }
        var enabled = enabledValue.GetBoolean();
        var memory = 0;
        if (fields.TryGetValue("RecRBSize", out var memoryValue)
            && (!TryInteger(memoryValue, out memory) || memory < 0))
        {
            throw Unreadable();
        }
        var required = new Dictionary<string, object?>(StringComparer.Ordinal);
        var previous = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Records each needed change together with the value it replaces, so both dictionaries
        // always share the same keys.
        void Plan(string field, object value, object current)
        {
            required[field] = value;
            previous[field] = current;
        }
        if (!enabled)
        {
            Plan("RecRB", true, false);
        }
        // With no requested length, RecRBTime is never planned. Example: current 30, requested 60
        // plans RecRBTime 60 with previous 30.
        if (requestedSeconds is { } target && currentSeconds != target)
        {
            Plan("RecRBTime", target, currentSeconds);
        }
        // A zero limit is valid; (0, MinimumReplayMemoryMegabytes) is typically forbidden
        // by the default FFmpeg encoder.
        if (memory is > 0 and < MinimumReplayMemoryMegabytes)
        {
            Plan("RecRBSize", MinimumReplayMemoryMegabytes, memory);
        }
        // Only Simple with these qualities, or Advanced with a Standard recording type, counts as
        // supported; any other mode does not.
        var supported = mode switch
        {
            "Simple" => Optional(fields, "RecQuality") is "Stream" or "Small" or "HQ",
            "Advanced" => Optional(fields, "RecType") == "Standard",
            _ => false
        };
        return new(
            mode,
            enabled,
            currentSeconds,
            supported,
            required,
            previous);
    }

    /// <summary>
    /// Takes the value from "value", or "currentValue" when only that is present. With neither
    /// property present, the parameter is unreadable.
    /// </summary>
    private static JsonElement ReportedValue(JsonElement parameter)
    {
        var hasValue = parameter.TryGetProperty("value", out var value);
        var hasCurrent = parameter.TryGetProperty("currentValue", out var current);
        if (!hasValue && !hasCurrent)
        {
            throw Unreadable();
        }
        // OBS omits the other property when either is absent (Base and Streamlabs
        // no longer do), and DeepEquals cannot compare an absence to a real
        // value. A disagreement between properties present is not a read.
        if (hasValue && hasCurrent && !JsonElement.DeepEquals(value, current))
        {
            throw Unreadable();
        }
        return hasValue ? value : current;
    }

    /// <summary>
    /// Gives null for a missing or non-string field, even though the return type is non-nullable.
    /// </summary>
    private static string Optional(
        Dictionary<string, JsonElement> fields, string name)
        => fields.TryGetValue(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()!
                : null!;

    /// <summary>
    /// Accepts only JSON numbers that fit in an int; fractional or out-of-range numbers fail.
    /// </summary>
    private static bool TryInteger(JsonElement value, out int number)
    {
        number = 0;
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out number);
    }

    private static ObsException Unreadable()
        => new("Streamlabs reported output settings that can't be read safely.");
}
