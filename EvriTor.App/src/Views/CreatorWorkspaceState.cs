namespace EvriTor.App.Views;

/// <summary>Explicit commands emitted from the workspace.</summary>
public readonly record struct CreatorWorkspaceCommand(
    CreatorCommandKind Kind,
    Guid? ItemId = null,
    double? Value = null,
    CreatorTool? Tool = null,
    CreatorLane? Lane = null);

/// <summary>Immutable display item for the Creator timeline.</summary>
public sealed record CreatorWorkspaceItem(
    Guid Id,
    CreatorLane Lane,
    double Start,
    double End,
    string Label,
    double Speed = 1d,
    double? SourceStart = null,
    double? SourceEnd = null);

/// <summary>Immutable state projection the workspace displays.</summary>
public sealed record CreatorWorkspaceState(
    CreatorTool Tool,
    IReadOnlyList<CreatorTool> SupportedTools,
    IReadOnlyList<CreatorWorkspaceItem> Items,
    double OutputDuration,
    double OutputPlayhead,
    Guid? SelectedId = null,
    CreatorLane? SelectedLane = null,
    bool CanSplit = false,
    bool CanDelete = false,
    bool CanUndo = false,
    bool CanRedo = false,
    bool CanSave = false,
    bool Snap = false,
    bool Busy = false,
    CreatorCapabilities Capabilities = CreatorCapabilities.None);
