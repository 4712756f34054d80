/*
 * Turns one directory user and their optional usage metrics into display strings for an admin
 * view. Blank names fall back through email to the uid, and counts are formatted for the current
 * culture. A missing Metrics record is explained by UsageStatus: "not_loaded" means the report
 * limit was reached, and any other value means no reports in the period.
 */
using System.Globalization;

namespace EvriTor.Core.Admin;

/// <summary>
/// One known user and whatever product usage has been reported for them.
/// The Users directory is intentionally separate from report counts, so
/// recent failures do not make the rest of the directory look empty.
/// </summary>
public sealed record AdminUser(
    string Uid,
    bool Matched,
    string? Email,
    string? DisplayName,
    string? State,
    DateTimeOffset? LastReportAt,
    string? Version,
    AdminUserMetrics? Metrics,
    string UsageStatus)
{
    /// <summary>
    /// Whitespace-only values are skipped and the chosen one is trimmed, so DisplayName "  " with
    /// Email " a@b " gives "a@b".
    /// </summary>
    public string Name => Present(DisplayName) ?? Present(Email) ?? Uid;
    /// <summary>
    /// Email is used untrimmed here, unlike in Name.
    /// </summary>
    public string Identity => Email is null ? Uid : $"{Email} · {Uid}";
    public string Activity => Metrics is { } metrics
        ? $"{Count(metrics.Launches)} opens · {Count(metrics.Clips)} clips · {Count(metrics.ActiveDays)} reported days · {Count(metrics.Crashes)} crashes · {Count(metrics.SetupFailures)} setup failures"
        : UsageStatus == "not_loaded" ? "Usage not loaded because the report limit was reached" : "No reports observed in this period";
    public string LastSeen => LastReportAt is { } at
        ? $"Last report {at.ToLocalTime():MMM d, h:mm tt} · app {Version ?? "unknown"} · {State ?? "unmatched"}"
        : $"Directory account · {State ?? "unknown state"}";
    public string LastActivity => LastReportAt is { } at
        ? $"{at.ToLocalTime():MMM d, yyyy · h:mm tt} (local)"
        : UsageStatus == "not_loaded" ? "Not loaded (report limit reached)" : "No reports observed in this period";
    public string ReportedVersion => Present(Version) ?? "Not reported";
    public string AccessState => Present(State) ?? "Unmatched account";
    /// <summary>
    /// A new list is built on each read, always with these five rows in this order.
    /// </summary>
    public IReadOnlyList<AdminUserFeature> Features
        => [Feature("App opens", Metrics?.Launches, "Authenticated app openings"),
            Feature("Clips saved", Metrics?.Clips, "Voice, button, shortcut and highlight saves combined"),
            Feature("Recording searches", Metrics?.RecordingSearches, "Highlight searches started"),
            Feature("Live listening", Metrics?.LiveSignals, "Listening activity signals, not minutes"),
            Feature("MP4 exports", Metrics?.Exports, "Reported completed export operations")];

    /// <summary>
    /// When Metrics exists, a null field shows "Unavailable" through Count. Without Metrics every
    /// row shows the same status text and the value is ignored.
    /// </summary>
    private AdminUserFeature Feature(string label, long? value, string note)
        => new(label, Metrics is null ? (UsageStatus == "not_loaded" ? "Not loaded" : "No reports") : Count(value), note);

    /// <summary>
    /// Null and negative values both show "Unavailable", while 12345 prints as "12,345" under an
    /// en-US culture.
    /// </summary>
    private static string Count(long? value)
        => value is >= 0 ? value.Value.ToString("N0", CultureInfo.CurrentCulture) : "Unavailable";

    private static string? Present(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
