namespace EvriTor.Core.Media;

/// <summary>
/// Normalized source-crop position within the crop's movable source range.
/// 0 and 1 are the inclusive start and end edges; 0.5 is centered.
/// </summary>
public sealed record VideoCropPosition(double X = 0.5, double Y = 0.5);

/// <summary>Native-resolution crop rectangle selected within one video frame.</summary>
public sealed record VideoCropRect(int X, int Y, int Width, int Height);
