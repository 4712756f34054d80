/*
 * Voiceover clip: a file path, a start offset and a volume that defaults to 1.
 */
namespace EvriTor.Core.Media;

public sealed record Voiceover(string Path, double Start = 0, double Volume = 1);
