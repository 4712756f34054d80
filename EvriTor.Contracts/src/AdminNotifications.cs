namespace EvriTor.Contracts;

/// <summary>
/// Positional record, so construction and serialization depend on parameter order;
/// BackendFailuresRecent stays last with a default of zero so older callers omitting it still
/// compile.
/// </summary>
public sealed record AdminNotificationCounts(
    long IssueGroups,
    long Features,
    bool NewCrashGroup,
    long CrashReports15Minutes,
    long CrashReportsPreviousHour,
    // Received Worker/API failures since the viewer's last notification sync. They do not enter the read-through
    // counters above; explicit read state tracks an independent lower bound only for these events.
    long BackendFailuresRecent = 0);

/// <summary>
/// ReadThrough is the read marker these counts were taken against; both alert flags are separate
/// from Counts, and BackendErrorAlert defaults to false when not supplied.
/// </summary>
public sealed record AdminNotificationSnapshot(
    DateTimeOffset AsOf,
    DateTimeOffset ReadThrough,
    AdminNotificationCounts Counts,
    bool CrashVolumeAlert,
    bool BackendErrorAlert = false);

// Server time used for the viewer's per-admin notification read state.
public sealed record MarkAdminNotificationsRead(DateTimeOffset Through);
