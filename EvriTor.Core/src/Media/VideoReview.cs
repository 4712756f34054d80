/*
 * Pure helpers for the review screen: effective duration, clamped seeking, marking a range start
 * or end, and sizing the preview.
 */
namespace EvriTor.Core.Media;

/// <summary>Pure review rules that are not tied to the native player.</summary>
public static class VideoReview
{
    /// <summary>Uses metadata while it is available; otherwise the player's actual measured duration.</summary>
    public static double Duration(double stored, double live)
    {
        if (!double.IsFinite(live) || live <= 0)
            throw new ArgumentException("Wait for a video with a known duration to load.");
        // Invalid stored metadata falls back to the live value; otherwise the shorter wins, so
        // 30.2 stored and 30.0 live give 30.0.
        if (!double.IsFinite(stored) || stored <= 0)
            return live;
        return Math.Min(stored, live);
    }

    public static double Seek(double position, double delta, double duration)
    {
        if (!double.IsFinite(position) || !double.IsFinite(delta) || !double.IsFinite(duration) || duration <= 0)
            throw new ArgumentException("Wait for the video to load before seeking.");
        return Math.Clamp(position + delta, 0, duration);
    }

    public static (double Start, double End) Mark(
        double start, double end, double position, double duration, bool markStart)
    {
        // The other bound is kept as given, and the new pair must pass
        // MediaProcessor.ValidateRange.
        var range = markStart ? (position, end) : (start, position);
        MediaProcessor.ValidateRange(range.Item1, range.Item2, duration);
        return range;
    }

    public static double PreviewHeight(double width, double availableHeight)
    {
        if (!double.IsFinite(width) || !double.IsFinite(availableHeight) || width <= 0 || availableHeight <= 0)
            return 180;
        // Uses the 16:9 height of the width, capped at 600 and at the available height minus 240,
        // and never below 48: width 800 with 700 available gives 450.
        return Math.Max(48, Math.Min(width * 9 / 16, Math.Min(600, Math.Max(48, availableHeight - 240))));
    }
}
