/*
 * Describes one saved clip and turns its raw fields into the titles and summaries shown to the
 * user. ClipTriggers supplies trigger labels, length formatting and name normalization.
 */
namespace EvriTor.Core.Clips;

public sealed record ClipRecord(string Id, string Created, string Trigger, string Status, string SourcePath, string FilePath, double Duration, string Error, string? Name = null)
{
    /// <summary>
    /// DateTimeOffset.Parse throws if Created is not a parseable timestamp.
    /// </summary>
    public string DefaultTitle => $"Clip · {DateTimeOffset.Parse(Created).ToLocalTime():MMM d, h:mm:ss tt}";
    public string Title => string.IsNullOrWhiteSpace(Name) ? DefaultTitle : Name;
    /// <summary>
    /// Only ready clips show length and trigger; any other clip shows its error, or its status when
    /// the error is null.
    /// </summary>
    public string Detail => Status == "ready" ? $"{ClipTriggers.FormatLength(Duration)} · {ClipTriggers.Label(Trigger)}" : Error ?? Status;
    public override string ToString() => Title;
}

public static class ClipTriggers
{
    public const int MaximumNameLength = 120;

    public static string Label(string trigger) => trigger switch
    {
        "voice" => "Voice",
        "button" => "Button",
        "shortcut" => "Shortcut",
        "highlight" => "Highlight",
        "split" => "Saved range",
        "verification" => "Test clip",
        _ when !string.IsNullOrWhiteSpace(trigger) => char.ToUpperInvariant(trigger[0]) + trigger[1..],
        _ => "Clip"
    };

    public static string FormatLength(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds <= 0) return "0 sec";
        // Lengths under a minute keep one decimal, so 12.34 becomes "12.3 sec". Longer ones are
        // rounded to whole seconds, so 95 gives "1:35" and 3725 gives "1:02:05".
        if (seconds < 60) return $"{seconds:0.#} sec";
        var duration = TimeSpan.FromSeconds(Math.Round(seconds));
        return duration.TotalHours >= 1 ? duration.ToString(@"h\:mm\:ss") : duration.ToString(@"m\:ss");
    }

    public static string? NormalizeName(string name)
    {
        // A null separator splits on any whitespace, so "  My   clip " becomes "My clip". A name
        // that is only whitespace returns null.
        var collapsed = string.Join(' ', (name ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length == 0) return null;
        // The trim removes a space left at the cut point.
        return collapsed.Length <= MaximumNameLength ? collapsed : collapsed[..MaximumNameLength].TrimEnd();
    }
}
