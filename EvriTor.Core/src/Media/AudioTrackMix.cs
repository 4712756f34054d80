/*
 * Immutable mix settings for one audio track: its index, volume, mute state, cleanup amount and an
 * optional name.
 */
namespace EvriTor.Core.Media;

public sealed record AudioTrackMix
{
    public AudioTrackMix()
    {
    }

    public AudioTrackMix(int index, double volume = 1, bool? muted = null, double cleanup = 0, string? name = null)
    {
        Index = index;
        Volume = volume;
        // When muted is omitted, track 0 stays audible and every higher index starts muted.
        Muted = muted ?? index > 0;
        Cleanup = cleanup;
        Name = name;
    }

    public int Index { get; init; }
    public double Volume { get; init; } = 1;
    public bool Muted { get; init; }
    public double Cleanup { get; init; }
    public string? Name { get; init; }
}
