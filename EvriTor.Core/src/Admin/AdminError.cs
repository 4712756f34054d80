namespace EvriTor.Core.Admin;

/// <summary>
/// One detailed error/crash/setup-failure event. Kept separate from the
/// supportable summaries so administrators can review exact failures without
/// turning ordinary users into a list of errors.
/// </summary>
public sealed record AdminError(
    string Id,
    string Event,
    DateTimeOffset OccurredAt,
    string? Uid,
    string? Email,
    string? DisplayName,
    string? Version,
    string Kind,
    string Message,
    string Details,
    bool Truncated)
{
    /// <summary>
    /// Who is shown falls back from email to display name to uid, and any of them may be null.
    /// </summary>
    public string Label => $"{OccurredAt.ToLocalTime():MMM d, h:mm tt} · {Kind} · {Email ?? DisplayName ?? Uid} · app {Version ?? "unknown"}";
    /// <summary>
    /// The marker is appended after the details, so the truncated text itself is left untouched.
    /// </summary>
    public string DetailText => Details + (Truncated ? "\n[Details truncated by the report service]" : "");
}
