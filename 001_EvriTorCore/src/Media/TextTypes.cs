namespace EvriTor.Core.Media;

public enum TextStyle { Bold, Thin, Caption, Meme }
public enum TextMotion { Static, Fade, Pop, Rise }
public enum TextColor { White, Yellow, Blue, Red, Green }

/// <summary>
/// Opacity and Scale are 1 when fully shown, and Rise is 0.
/// </summary>
public sealed record OverlayPresence(double Opacity, double Scale, double Rise);
