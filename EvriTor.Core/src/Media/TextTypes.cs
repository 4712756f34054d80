/*
 * Visual state from PresenceAt: opacity, scale and rise offset.
 */
namespace EvriTor.Core.Media;

public sealed record OverlayPresence(double Opacity, double Scale, double Rise);
