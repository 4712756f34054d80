using EvriTor.Core.Media;

namespace EvriTor.App.Views;

/// <summary>
/// Defaults leave the sound read-only with no context key or status until the caller supplies them.
/// </summary>
public sealed record CreatorSoundInspectorState(
    SoundEdit Sound,
    int? SourceTrackCount = null,
    bool CanEdit = false,
    string? ContextKey = null,
    string? Status = null);
