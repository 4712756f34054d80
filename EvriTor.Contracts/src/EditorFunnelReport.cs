using System;

namespace EvriTor.Contracts;

/// <summary>Counts for each editor stage, from import through export.</summary>
public sealed record EditorStageTotals(
    long ImportStarted = 0L,
    long ImportCompleted = 0L,
    long Opened = 0L,
    long Trimmed = 0L,
    long ExportStarted = 0L,
    long ExportCompleted = 0L,
    long ExportFailed = 0L,
    long Cancelled = 0L,
    long ExportAttempts = 0L,
    long CompletedExports = 0L,
    long FailedExports = 0L,
    long CancelledExports = 0L);

/// <summary>Editor stage totals over a number of days, split into library and
/// recording sources.</summary>
public sealed record EditorFunnelReport(
    DateTimeOffset AsOf,
    int Days,
    bool HasObservations,
    EditorStageTotals Library,
    EditorStageTotals Recording);
