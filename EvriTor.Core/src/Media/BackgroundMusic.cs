/*
 * Background music settings, which by default loop and duck at volume 0.7.
 */
namespace EvriTor.Core.Media;

public sealed record BackgroundMusic(string Path, double Start = 0, double Volume = 0.7, double ClipVolume = 1, bool Loop = true, bool Duck = true);
