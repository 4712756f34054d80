namespace EvriTor.Contracts;

/// <summary>
/// Stage, Editor and OperationId are plain strings, so unknown values pass through unchecked;
/// IsTest defaults to false, making rows real unless marked.
/// </summary>
public sealed record SubmitEditorEvent(
    // "launch" (desktop window opened) or "clip" (a specific clip opened in the editor).
    string Stage,
    string Editor,
    // Dedupes launch stamps from React StrictMode's double mount within one window.
    string SessionId,
    // The clip's operation id, for clip stamps.
    string OperationId,
    string AppVersion,
    DateTimeOffset OccurredAt,
    // True for synthesized verification rows, excluded from admin rollups.
    bool IsTest = false);

/// <summary>
/// Receipt returns an Id and a free-text State.
/// </summary>
public sealed record EditorEventReceipt(string Id, string State);
