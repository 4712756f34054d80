/*
 * Immutable record holding an output duration plus an optional text overlay, zoom punch, edit
 * flag, choice lists and context key.
 */
using EvriTor.Core.Media;

namespace EvriTor.App.Views;

/// <summary>
/// Every member except OutputDuration defaults to null or false, so callers can set only what
/// applies.
/// </summary>
public sealed record CreatorOverlayInspectorState(
    double OutputDuration,
    TextOverlay? Text = null,
    ZoomPunch? Zoom = null,
    bool CanEdit = false,
    IReadOnlyList<TextStyle>? Styles = null,
    IReadOnlyList<TextMotion>? Motions = null,
    IReadOnlyList<TextColor>? Colors = null,
    string? ContextKey = null);
