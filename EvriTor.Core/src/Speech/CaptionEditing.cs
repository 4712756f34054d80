/*
 * Edits a list of timed caption segments and always returns a new list copied with ToList, leaving
 * the caller's list unchanged. Split, MergeWithNext and Delete first check the index through
 * Segment, and any time they write is rounded to three decimals. Split divides the words by how
 * far into the segment the split point falls, while MergeWithNext joins the texts and covers both
 * time ranges. Retime clamps a segment's times to the media duration, Normalize drops unusable
 * segments and sorts the rest, and At picks the caption shown at a playback position.
 */
namespace EvriTor.Core.Speech;

public static class CaptionEditing
{
    public const double MinimumLength = 0.2;

    public static IReadOnlyList<CaptionSegment> Split(
        IReadOnlyList<CaptionSegment> segments, int index, double at)
    {
        var segment = Segment(segments, index);
        // Each half must be at least MinimumLength long, so for a segment from 1.0 to 3.0 a split
        // at 1.1 or 2.9 is rejected, as is a NaN or infinite position.
        if (!double.IsFinite(at) || at - segment.Start < MinimumLength ||
            segment.End - at < MinimumLength)
            throw new ArgumentException("Move the playhead inside this caption, " +
                "at least 0.2 seconds from either end, to split it.");

        // The word split follows elapsed time: splitting 1.0–3.0 at 1.5 passes a fraction of 0.25.
        var (first, second) = SplitText(segment.Text,
            (at - segment.Start) / (segment.End - segment.Start));
        var result = segments.ToList();
        result[index] = segment with { End = Round(at), Text = first };
        // The new second segment is built from only start, end and text, so any other record
        // members on the original stay on the first half only.
        result.Insert(index + 1, new CaptionSegment(Round(at), segment.End, second));
        return result;
    }

    public static IReadOnlyList<CaptionSegment> MergeWithNext(
        IReadOnlyList<CaptionSegment> segments, int index)
    {
        var segment = Segment(segments, index);
        if (index + 1 >= segments.Count)
            throw new ArgumentException("This is the last caption, so there is " +
                "nothing to merge it with.");
        var next = segments[index + 1];
        var result = segments.ToList();
        // The result spans from the earlier start to the later end, so a gap or overlap between
        // the two segments is absorbed.
        result[index] = new CaptionSegment(
            Math.Min(segment.Start, next.Start), Math.Max(segment.End, next.End),
            Join(segment.Text, next.Text));
        result.RemoveAt(index + 1);
        return result;
    }

    public static IReadOnlyList<CaptionSegment> Delete(
        IReadOnlyList<CaptionSegment> segments, int index)
    {
        // Called only for its range check; the returned segment is not needed.
        Segment(segments, index);
        var result = segments.ToList();
        result.RemoveAt(index);
        return result;
    }

    public static CaptionSegment Retime(
        CaptionSegment segment, double start, double end, double duration)
    {
        if (!double.IsFinite(start) || !double.IsFinite(end))
            throw new ArgumentException("Enter caption times in seconds.");
        // A zero, negative or non-finite duration means there is no upper limit.
        double maximum = double.IsFinite(duration) && duration > 0
            ? duration : double.MaxValue;
        // Start is capped so a MinimumLength caption still fits before the end, e.g. duration 10
        // allows a start of at most 9.8.
        start = Math.Clamp(start, 0, Math.Max(0, maximum - MinimumLength));
        // End is pushed to at least start plus MinimumLength unless that passes the duration:
        // start 5, end 4 and duration 10 give an end of 5.2.
        end = Math.Clamp(end, Math.Min(start + MinimumLength, maximum), maximum);
        return segment with { Start = Round(start), End = Round(end) };
    }

    /// <summary>
    /// Drops segments with non-finite or non-increasing times, then sorts by start and, for equal
    /// starts, by end.
    /// </summary>
    public static IReadOnlyList<CaptionSegment> Normalize(
        IEnumerable<CaptionSegment> segments) =>
        segments.Where(segment => double.IsFinite(segment.Start) &&
                                  double.IsFinite(segment.End) &&
                                  segment.End > segment.Start)
                .OrderBy(segment => segment.Start)
                .ThenBy(segment => segment.End)
                .ToList();

    public static CaptionSegment? At(
        IEnumerable<CaptionSegment> segments, double position)
    {
        if (!double.IsFinite(position)) return null;
        CaptionSegment? result = null;
        // Later matches overwrite earlier ones, so where segments overlap the last one in
        // enumeration order wins, and blank-text segments are never returned.
        foreach (var segment in segments)
            if (segment.Start <= position && position < segment.End &&
                !string.IsNullOrWhiteSpace(segment.Text))
                result = segment;
        return result;
    }

    static (string First, string Second) SplitText(string text, double fraction)
    {
        // A null separator array splits on any whitespace.
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length < 2) return (text.Trim(), "");
        // Rounds the word share and keeps at least one word on each side: five words at fraction
        // 0.25 give 1.25, which rounds to 1. Math.Round uses banker's rounding, so 2.5 becomes 2.
        int count = Math.Clamp((int)Math.Round(words.Length * fraction), 1, words.Length - 1);
        return (string.Join(' ', words[..count]), string.Join(' ', words[count..]));
    }

    /// <summary>
    /// Empty parts are dropped, so merging with a blank caption adds no stray space.
    /// </summary>
    static string Join(string first, string second) =>
        string.Join(' ', new[] { first.Trim(), second.Trim() }
            .Where(part => part.Length > 0));

    static CaptionSegment Segment(IReadOnlyList<CaptionSegment> segments, int index)
    {
        if (index < 0 || index >= segments.Count)
            throw new ArgumentOutOfRangeException(
                nameof(index), "That caption is no longer in the list.");
        return segments[index];
    }

    static double Round(double value) => Math.Round(value, 3);
}
