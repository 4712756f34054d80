/*
 * Models a cut list as ordered EditSegment slices of source time, each played at its own clamped
 * speed. It converts between output (edited) time and source time by walking the list and summing
 * OutputDuration. Split, Remove and SetSpeed never change their input; they return new immutable
 * arrays, or null when the edit is refused. OutputCaptions uses the same walk to move transcript
 * cues onto the edited timeline.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace EvriTor.Core.Media;

/// <summary>A contiguous source interval; speed changes playback time, not its source slice.</summary>
[method: JsonConstructor]
public sealed record EditSegment(Guid Id, double Start, double End, double Speed = 1)
{
    /// <summary>The supported speed presets.</summary>
    public static ImmutableArray<double> Speeds { get; } =
        ImmutableCollectionsMarshal.AsImmutableArray([0.25, 0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4]);
    public EditSegment(double start, double end, double speed = 1)
        : this(Guid.NewGuid(), start, end, speed) { }
    /// <summary>
    /// A reversed segment has zero length rather than a negative one.
    /// </summary>
    [JsonIgnore]
    public double Duration => Math.Max(0, End - Start);
    /// <summary>
    /// SafeSpeed is what all timeline maths uses, so a NaN or out-of-range stored Speed still gives
    /// finite times.
    /// </summary>
    [JsonIgnore]
    public double SafeSpeed => double.IsFinite(Speed) ? Math.Clamp(Speed, .25, 4) : 1;
    /// <summary>
    /// A 4 s slice at speed 2 plays for 2 s.
    /// </summary>
    [JsonIgnore]
    public double OutputDuration => Duration / SafeSpeed;
}

/// <summary>Pure timeline arithmetic; source time never moves just because a decorative split exists.</summary>
public static class EditTimeline
{
    public const double MinimumPiece = .1;
    internal const double BoundaryTolerance = 1e-6;
    public static double Duration(IReadOnlyList<EditSegment> segments) => segments.Sum(s => s.OutputDuration);

    /// <summary>
    /// Each entry is the output time where that segment begins; the first is always 0 and an empty
    /// list gives an empty array.
    /// </summary>
    public static double[] Starts(IReadOnlyList<EditSegment> segments)
    {
        var starts = new double[segments.Count];
        for (var i = 1; i < starts.Length; i++)
            starts[i] = starts[i - 1] + segments[i - 1].OutputDuration;
        return starts;
    }

    /// <summary>
    /// NaN, infinite and negative times map to 0. Times past the end land on the last segment,
    /// clamped to its End. Only an empty list yields null.
    /// </summary>
    public static (int Index, double Source)? Locate(IReadOnlyList<EditSegment> segments, double output)
    {
        var at = double.IsFinite(output) ? Math.Max(0, output) : 0;
        double start = 0;
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            var end = start + segment.OutputDuration;
            if (at < end || i == segments.Count - 1)
                return (i, Math.Min(segment.End, segment.Start + Math.Clamp(at - start, 0, segment.OutputDuration) * segment.SafeSpeed));
            start = end;
        }
        return null;
    }

    public static double SourceTime(IReadOnlyList<EditSegment> segments, double output) =>
        Locate(segments, output)?.Source ?? 0;

    public static double? OutputTime(IReadOnlyList<EditSegment> segments, double source)
    {
        if (!double.IsFinite(source)) return null;
        double start = 0;
        foreach (var segment in segments)
        {
            // The tolerance lets a time at a segment edge match despite float error. The first
            // matching segment wins, and a time inside a removed gap returns null.
            if (source >= segment.Start - BoundaryTolerance && source <= segment.End + BoundaryTolerance)
                return start + (Math.Clamp(source, segment.Start, segment.End) - segment.Start) / segment.SafeSpeed;
            start += segment.OutputDuration;
        }
        return null;
    }

    /// <summary>Returns null if the cut would leave either side below <see cref="MinimumPiece" />.</summary>
    public static IReadOnlyList<EditSegment>? Split(IReadOnlyList<EditSegment> segments, double atOutput)
    {
        if (!double.IsFinite(atOutput) || Locate(segments, atOutput) is not var (index, source)) return null;
        var segment = segments[index];
        // The 0.1 s minimum is checked on both sides in source time, not output time.
        if (source - segment.Start < MinimumPiece - BoundaryTolerance || segment.End - source < MinimumPiece - BoundaryTolerance) return null;
        var replacement = ImmutableCollectionsMarshal.AsImmutableArray(segments.ToArray());
        // The left piece keeps the original Id; the right piece gets a new Id and the same speed.
        return replacement.SetItem(index, segment with { End = source })
            .Insert(index + 1, new EditSegment(source, segment.End, segment.Speed));
    }

    public static IReadOnlyList<EditSegment>? Remove(IReadOnlyList<EditSegment> segments, Guid id)
    {
        // A timeline keeps at least one segment.
        if (segments.Count <= 1 || !segments.Any(s => s.Id == id)) return null;
        return ImmutableCollectionsMarshal.AsImmutableArray(
            segments.Where(s => s.Id != id).ToArray());
    }

    /// <summary>
    /// An unknown Id returns an unchanged copy rather than null.
    /// </summary>
    public static IReadOnlyList<EditSegment> SetSpeed(IReadOnlyList<EditSegment> segments, Guid id, double speed) =>
        ImmutableCollectionsMarshal.AsImmutableArray(segments.Select(s =>
            s.Id == id ? s with { Speed = double.IsFinite(speed) ? Math.Clamp(speed, .25, 4) : 1 } : s).ToArray());

    /// <summary>Maps &amp; clamps source captions to output-time preview/export cues.</summary>
    public static IReadOnlyList<Speech.CaptionSegment> OutputCaptions(
        IReadOnlyList<Speech.CaptionSegment> captions, IReadOnlyList<EditSegment> segments)
    {
        var mapped = new List<Speech.CaptionSegment>();
        double output = 0;
        foreach (var segment in segments)
        {
            foreach (var cue in captions)
            {
                // Each caption is intersected with each segment, so a caption that spans a cut
                // appears once per surviving piece.
                double start = Math.Max(segment.Start, cue.Start), end = Math.Min(segment.End, cue.End);
                // Overlaps of 0.05 s or less are dropped, which also drops captions that fall in a
                // gap.
                if (double.IsFinite(start) && double.IsFinite(end) && end - start > MinimumPiece / 2)
                    mapped.Add(new Speech.CaptionSegment(output + (start - segment.Start) / segment.SafeSpeed,
                        output + (end - segment.Start) / segment.SafeSpeed, cue.Text));
            }
            output += segment.OutputDuration;
        }
        // Output follows segment order, so the cues are re-sorted by their new start times.
        return ImmutableCollectionsMarshal.AsImmutableArray(mapped.OrderBy(c => c.Start).ToArray());
    }
}
