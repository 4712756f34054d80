/*
 * Turns a sound edit into an FFmpeg audio filter graph for one clip segment. Select decides which
 * source audio streams are heard and at what linear gain. BuildSegment takes those lanes and, for
 * each one, writes a filter chain that trims, resamples, changes tempo and applies gain, cutting
 * every chain to the same exact sample count. When more than one lane is selected, the chains are
 * mixed and limited into a single labelled output. Both methods throw the same ArgumentException
 * on any input they reject.
 */
namespace EvriTor.Core.Media;

using System.Collections.Immutable;
using System.Globalization;
using System.Text;

public static class CreatorAudioGraph
{
    public const int SampleRate = 48000;
    /// <summary>
    /// Each of the first sourceAudioStreamCount streams, capped at 64, is matched to the track edit
    /// with the same Index. The track gain and the overall Volume are each clamped to 0–2, so a
    /// lane's gain is at most 4. That is the upper bound BuildSegment accepts.
    /// </summary>
    public static ImmutableArray<CreatorAudioLane> Select(int sourceAudioStreamCount, SoundEdit? sound = null)
    {
        if (sourceAudioStreamCount < 0)
        {
            throw Invalid();
        }
        sourceAudioStreamCount = Math.Min(sourceAudioStreamCount, MaxAudioStreams);
        var tracks = sound?.Tracks ?? [];
        // Duplicate track indexes are rejected, so FirstOrDefault below can never choose between
        // two edits for the same stream.
        if (tracks.IsDefault || tracks.Length > MaxAudioStreams
            || tracks.Any(t => t is null) || tracks.Select(t => t.Index).Distinct().Count() != tracks.Length)
        {
            throw Invalid();
        }
        var sourceVolume = SafeGain(sound?.Volume ?? 1.0);
        var selected = ImmutableArray.CreateBuilder<CreatorAudioLane>();
        for (var index = 0; index < sourceAudioStreamCount; index++)
        {
            var track = tracks.FirstOrDefault(t => t.Index == index);
            var gain = SafeGain(track?.Volume ?? 1.0);
            // A stream with no track edit is muted unless it is stream 0, so by default only the
            // first audio stream is heard.
            var muted = track?.Muted ?? index > 0;
            // Gains of 0.001 or less are treated as silence and the stream is left out entirely.
            if (!muted && gain > 0.001)
            {
                selected.Add(new CreatorAudioLane(index, gain * sourceVolume));
            }
        }
        return selected.ToImmutable();
    }

    public static string? BuildSegment(
        int inputIndex, IReadOnlyList<CreatorAudioLane> lanes, double duration, double speed, string outputLabel,
        long? outputSamples = null)
    {
        ArgumentNullException.ThrowIfNull(lanes);
        if (inputIndex < 0 || inputIndex > MaxInputIndex
            || !double.IsFinite(duration) || duration <= 0d || duration > 4.0 * 3600.0
            || speed is not (>= 0.25 and <= 4.0)
            || string.IsNullOrEmpty(outputLabel) || outputLabel.Length > 32
            || !char.IsAsciiLetter(outputLabel[0]) || outputLabel.Any(c => !char.IsAsciiLetterOrDigit(c))
            || lanes.Count > MaxAudioStreams
            || lanes.Any(l => l is null || (uint)l.Index >= MaxAudioStreams || l.Gain is not (>= 0.0 and <= 4.0))
            || lanes.Select(l => l.Index).Distinct().Count() != lanes.Count)
        {
            throw Invalid();
        }
        // A null result means the segment has no audio at all.
        if (lanes.Count == 0)
        {
            return null;
        }
        // For example, a 10 s segment at speed 2 gives 10 / 2 × 48000 = 240000 output samples. The
        // cap is four hours at 48 kHz.
        var samples = outputSamples ?? (long)Math.Round(
            duration / speed * SampleRate, MidpointRounding.AwayFromZero);
        if (samples < 1 || samples > MaxOutputSamples)
        {
            throw Invalid();
        }

        var separate = lanes.Count > 1;
        var filters = new List<string>(lanes.Count + 1);
        var mix = new StringBuilder();
        var input = inputIndex.ToString(CultureInfo.InvariantCulture);
        var sampleOption = samples.ToString(CultureInfo.InvariantCulture);
        foreach (var lane in lanes)
        {
            var idx = lane.Index.ToString(CultureInfo.InvariantCulture);
            // With several lanes, each chain gets its own label, for example "a0_3_audio" for lane
            // 3 of "a0". These labels are collected as the amix inputs.
            var label = separate ? outputLabel + "_" + idx + "_audio" : outputLabel;
            if (separate)
            {
                mix.Append('[').Append(label).Append(']');
            }
            // A single lane is limited inside its own chain. When there are several lanes, the
            // limiter runs once, after the mix.
            var limiter = separate ? string.Empty : ",alimiter=limit=0.95:level=false:latency=true";

            filters.Add(
                $"[{input}:a:{idx}]atrim=duration={MediaProcessor.Seconds(duration)},"
                + $"aresample={SampleRate}:async=1:first_pts=0,aformat=sample_fmts=flt:"
                + $"channel_layouts=stereo,{Tempo(speed)},volume={MediaProcessor.Seconds(lane.Gain)},"
                + $"apad,atrim=end_sample={sampleOption}{limiter},atrim=end_sample={sampleOption},"
                + $"asetpts=N/SR/TB[{label}]");
        }
        if (separate)
        {
            filters.Add(
                $"{mix}amix=inputs={lanes.Count.ToString(CultureInfo.InvariantCulture)}:duration=longest:"
                + "dropout_transition=0:normalize=0,"
                + $"{"alimiter=limit=0.95:level=false:latency=true"},"
                + $"atrim=end_sample={sampleOption},asetpts=N/SR/TB[{outputLabel}]");
        }
        return string.Join(';', filters);
    }

    /// <summary>
    /// Speed is split into a chain of atempo factors, each kept within 0.5–2. For example, 0.25
    /// becomes "atempo=0.5,atempo=0.5" and 4 becomes "atempo=2,atempo=2".
    /// </summary>
    private static string Tempo(double speed)
    {
        var parts = new List<string>(2);
        while (speed < 0.5)
        {
            parts.Add("atempo=0.5");
            speed /= 0.5;
        }
        while (speed > 2.0)
        {
            parts.Add("atempo=2");
            speed /= 2.0;
        }
        parts.Add("atempo=" + speed.ToString("0.########", CultureInfo.InvariantCulture));
        return string.Join(',', parts);
    }

    private const int MaxAudioStreams = 64;
    /// <summary>
    /// This gives 127, the highest FFmpeg input index accepted.
    /// </summary>
    private const int MaxInputIndex = (MaxAudioStreams * 2) - 1;
    private const long MaxOutputSamples = (long)SampleRate * 3_600L * 4L;
    /// <summary>
    /// Non-finite gains fall back to unity rather than being rejected.
    /// </summary>
    private static double SafeGain(double gain) =>
        double.IsFinite(gain) ? Math.Clamp(gain, 0.0, 2.0) : 1.0;
    private static ArgumentException Invalid() => new("Invalid source audio mix or segment.");
}

/// <summary>One source audio stream kept in the mix, with its combined linear gain.</summary>
public sealed record CreatorAudioLane(int Index, double Gain);
