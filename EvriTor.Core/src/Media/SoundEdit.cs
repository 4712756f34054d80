using System.Collections.Immutable;

namespace EvriTor.Core.Media;

/// <summary>
/// The editing timeline's sound state: a master volume, the background music, the recorded voiceover and the per-track mix
/// adjustments. Immutable and copy-on-write.
/// </summary>
public sealed record SoundEdit
{
    /// <summary>Master volume – a linear gain multiplier, 1.0 = unchanged.</summary>
    public double Volume { get; init; } = 1.0;

    /// <summary>The timeline's background music.</summary>
    public BackgroundMusic Music { get; init; } = default;

    /// <summary>The recorded voiceover for this video; absent when none was recorded.</summary>
    public Voiceover Voiceover { get; init; }

    /// <summary>Per-track audio adjustments. Sparse: only tracks that need adjusting are stored; an absent entry means unchanged.</summary>
    public ImmutableArray<AudioTrackMix> Tracks { get; init; } = ImmutableArray<AudioTrackMix>.Empty;

    /// <summary>The adjustment for the track at <paramref name="index"/>, or an unchanged default when none is stored.</summary>
    public AudioTrackMix Track(int index) =>
        Tracks.FirstOrDefault(t => t.Index == index) ?? new AudioTrackMix(index, 1.0, null, 0, null);
}
