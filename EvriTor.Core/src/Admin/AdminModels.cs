namespace EvriTor.Core.Admin;

/// <summary>App-wide totals shown in the admin summary.</summary>
public sealed record AdminSummary(
    long Reports,
    long ActiveAccounts,
    long Launches,
    long Clips,
    long RecordingSearches,
    long LiveSignals,
    long SetupFailures,
    long Crashes,
    long LimitEncounters,
    long? Exports);

/// <summary>
/// Per-user metrics, already aggregated. A field is null when its metric is not collected.
/// </summary>
public sealed record AdminUserMetrics(
    long? Reports,
    long? ActiveDays,
    long? Launches,
    long? Clips,
    long? RecordingSearches,
    long? LiveSignals,
    long? SetupFailures,
    long? Crashes,
    long? Exports = null);

/// <summary>
/// One detail line about a user: a label, its value and a note.
/// </summary>
public sealed record AdminUserFeature(string Label, string Value, string Note);
