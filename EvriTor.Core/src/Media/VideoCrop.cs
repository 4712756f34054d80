/*
 * Derives output framing for analysis and preview. It computes even canvas sizes per aspect ratio,
 * takes the largest source crop of that ratio placed by a normalized position, turns drag gestures
 * into new positions, and builds the ffmpeg filter chain that applies them. Every ratio other than
 * Original goes through the integer Ratio table. VideoSelectionPlayback separately tracks a
 * selected time range on a native player: it waits for the player to acknowledge its startup seek
 * and ends the selection when observed positions show a jump away.
 */
namespace EvriTor.Core.Media;

/// <summary>Shared framing rules for analysis and preview.</summary>
public static class VideoFraming
{
    /// <summary>Doubles the shorter dimension instead of expanding black bars.</summary>
    public static (int Width, int Height) Canvas(int width, int height, OutputAspectRatio aspect)
    {
        if (width < 2)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 2)
            throw new ArgumentOutOfRangeException(nameof(height));
        if (aspect == OutputAspectRatio.Original)
            return (width / 2 * 2, height / 2 * 2);
        var (aspectWidth, aspectHeight) = Ratio(aspect);
        // Whole multiple that fits the source's long side: 1920x1080 to Portrait gives 1920/32 =
        // 60 and a 1080x1920 canvas, while Square gives 960 and 1920x1920. Both sides are always
        // even.
        var scale = Math.Max(width, height) / (2 * Math.Max(aspectWidth, aspectHeight));
        // Portrait and Landscape need a long side of at least 32 pixels.
        if (scale < 1)
            throw new ArgumentOutOfRangeException(null, "This video is too small for the selected format.");
        return (2 * aspectWidth * scale, 2 * aspectHeight * scale);
    }

    public static void Validate(VideoCropPosition position)
    {
        ArgumentNullException.ThrowIfNull(position);
        if (position.X is < 0 or > 1 || position.Y is < 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(position));
    }

    /// <summary>Largest selected-ratio source region, expanded only along its spare source edge.</summary>
    public static VideoCropRect SourceCrop(
        int sourceWidth, int sourceHeight, OutputAspectRatio aspect, VideoCropPosition position)
    {
        Validate(position);
        // Called only for its size checks, so crops and canvases reject the same small sources.
        Canvas(sourceWidth, sourceHeight, aspect);
        if (aspect == OutputAspectRatio.Original)
            return new(0, 0, sourceWidth, sourceHeight);
        var (ratioWidth, ratioHeight) = Ratio(aspect);
        // Largest whole multiple of the ratio inside the source. For 1920x1080 Portrait this is
        // min(213, 67) = 67, a 603x1072 region with 1317 spare columns and 8 spare rows; X and Y
        // of 0.5 place it at 659 and 4, because Offset rounds midpoints away from zero.
        var scale = Math.Min(sourceWidth / ratioWidth, sourceHeight / ratioHeight);
        if (scale < 1)
            throw new ArgumentOutOfRangeException(null, "This video is too small for the selected format.");
        var width = ratioWidth * scale;
        var height = ratioHeight * scale;
        return new(
            Offset(sourceWidth - width, position.X),
            Offset(sourceHeight - height, position.Y),
            width,
            height);
    }

    /// <summary>Moves the crop opposite the finger in preview coordinates. Fully visible edges are closed.</summary>
    public static VideoCropPosition Pan(
        int sourceWidth,
        int sourceHeight,
        OutputAspectRatio aspect,
        VideoCropPosition initial,
        double deltaX,
        double deltaY,
        double viewportWidth,
        double viewportHeight)
    {
        if (!double.IsFinite(deltaX))
            throw new ArgumentOutOfRangeException(nameof(deltaX));
        if (!double.IsFinite(deltaY))
            throw new ArgumentOutOfRangeException(nameof(deltaY));
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(viewportWidth));
        if (!double.IsFinite(viewportHeight) || viewportHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(viewportHeight));
        // Crop size depends only on source and ratio, so here the initial position supplies the
        // crop's dimensions and is validated.
        var crop = SourceCrop(sourceWidth, sourceHeight, aspect, initial);
        return new(
            Moved(initial.X, deltaX, viewportWidth, crop.Width, sourceWidth - crop.Width),
            Moved(initial.Y, deltaY, viewportHeight, crop.Height, sourceHeight - crop.Height));
    }

    /// <summary>Video and caption-backing scale to the canvas selected for this source.</summary>
    public static string Filter(int width, int height, OutputAspectRatio aspect, VideoCropPosition? crop = null)
    {
        // Canvas and SourceCrop run first, so invalid sizes or positions throw even for Original,
        // whose filter ignores any crop.
        var (targetWidth, targetHeight) = Canvas(width, height, aspect);
        var source = crop is null ? null : SourceCrop(width, height, aspect, crop);
        if (aspect == OutputAspectRatio.Original)
            return "scale=trunc(iw/2)*2:trunc(ih/2)*2";
        if (source is not null)
        {
            // The exact region is cut and scaled to the canvas, which has the same ratio, with
            // square pixels.
            return $"crop={source.Width}:{source.Height}:{source.X}:{source.Y}:exact=1,"
                + $"scale={targetWidth}:{targetHeight}:reset_sar=1,setsar=1";
        }

        // Without a crop, the whole frame is fitted inside the canvas at an even size and centered
        // on padding.
        return $"scale={targetWidth}:{targetHeight}:force_original_aspect_ratio=decrease:"
            + $"force_divisible_by=2:reset_sar=1,pad={targetWidth}:{targetHeight}:"
            + "(ow-iw)/2:(oh-ih)/2,setsar=1";
    }

    /// <summary>
    /// Original has no fixed ratio and throws here, so callers handle it first.
    /// </summary>
    private static (int Width, int Height) Ratio(OutputAspectRatio aspect) => aspect switch
    {
        OutputAspectRatio.Portrait => (9, 16),
        OutputAspectRatio.Square => (1, 1),
        OutputAspectRatio.Landscape => (16, 9),
        _ => throw new ArgumentOutOfRangeException(nameof(aspect)),
    };

    private static int Offset(int spare, double position) =>
        (int)Math.Round(spare * position, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Converts a viewport drag to crop source pixels, then to a fraction of the spare range, and
    /// subtracts so the crop moves opposite the finger. A 100 px drag in a 300 px viewport over a
    /// 603 px crop with 1317 spare moves 201 px, taking X from 0.5 to about 0.347. With no spare,
    /// the axis stays centered.
    /// </summary>
    private static double Moved(
        double position, double delta, double viewport, int cropSize, int spare) =>
        spare == 0 ? .5 : Math.Clamp(position - delta / viewport * cropSize / spare, 0, 1);
}

/// <summary>Keeps native playback inside the selected source range.</summary>
public sealed class VideoSelectionPlayback
{
    /// <summary>
    /// Selected start and end in seconds; null means no selection is enforced.
    /// </summary>
    private (double Start, double End)? range;
    /// <summary>
    /// Start position of a seek the player has not yet acknowledged; while it is set, jump
    /// detection is suspended.
    /// </summary>
    private double? initialSeek;
    /// <summary>
    /// Stopwatch timestamp of Begin, which bounds how long the pending seek is honored.
    /// </summary>
    private long initialSeekStarted;
    /// <summary>
    /// Position and time at which the startup seek was acknowledged, used to ignore repeated
    /// completion reports.
    /// </summary>
    private double? acknowledgedPosition;
    private long acknowledgedAt;
    /// <summary>
    /// Previous position sample with its time and rate, compared against new samples to tell
    /// playback apart from jumps.
    /// </summary>
    private (double Position, long ObservedAt, double Rate)? lastObservation;
    /// <summary>
    /// Seconds by which position may outrun elapsed time before the change counts as a jump.
    /// </summary>
    private const double NativePositionTolerance = .25;

    /// <summary>
    /// Zero when no selection is active.
    /// </summary>
    public double End => range?.End ?? 0;

    public bool Begin(double start, double end, double duration)
    {
        MediaProcessor.ValidateRange(start, end, duration);
        // Repeating the same range while its seek is pending returns false so no second seek
        // starts; true means a fresh startup seek at start is now pending.
        if (initialSeek is not null && range == (start, end))
        {
            return false;
        }

        range = (start, end);
        initialSeek = start;
        acknowledgedPosition = null;
        lastObservation = null;
        initialSeekStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        return true;
    }

    public void SeekCompleted(double position, long? completedAt = null)
    {
        var observedAt = completedAt ?? System.Diagnostics.Stopwatch.GetTimestamp();
        if (initialSeek is { } anticipated)
        {
            // Only a report within 0.5 s of the start acknowledges the startup seek; other reports
            // leave it pending.
            if (Math.Abs(position - anticipated) < .5)
            {
                initialSeek = null;
                acknowledgedPosition = position;
                acknowledgedAt = observedAt;
                lastObservation = (position, observedAt, 0);
            }
        }
        else if (acknowledgedPosition is { } accepted
            && Math.Abs(position - accepted) < .5
            && System.Diagnostics.Stopwatch.GetElapsedTime(acknowledgedAt, observedAt) < TimeSpan.FromMilliseconds(500))
        {
            // A repeated report near the acknowledged position within 500 ms of it is ignored.
            return;
        }
        else
        {
            // Any other completed seek, such as scrubbing elsewhere, ends the selection.
            Complete();
        }
    }

    public bool ObserveAndShouldStop(
        double position, double duration, long observedAt, double playbackRate = 1)
    {
        // Jump detection needs an acknowledged seek, finite values and a duration that covers the
        // range, matching ShouldStop's guard against stale events.
        if (range is { } active
            && initialSeek is null
            && double.IsFinite(position)
            && double.IsFinite(duration)
            && active.End <= duration + .05)
        {
            // Zero, negative or non-finite rates count as normal speed.
            var rate = double.IsFinite(playbackRate) && playbackRate > 0 ? playbackRate : 1;
            if (lastObservation is { } previous && observedAt >= previous.ObservedAt)
            {
                var elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(
                    previous.ObservedAt, observedAt).TotalSeconds;
                var advance = position - previous.Position;
                // A position past the end that outran real time plus tolerance is a seek, not
                // playback. If a sample 0.25 s after 9.8 at rate 1 reports 12, the advance is 2.2
                // > 0.5, so the selection ends without stopping; 10.05 advances 0.25 and stops
                // normally. Moving back more than 0.25 s before the start also ends it.
                if ((position >= active.End && advance > elapsed * Math.Max(rate, previous.Rate) + NativePositionTolerance)
                    || (position < active.Start && advance < -.25))
                {
                    Complete();
                    return false;
                }
            }
            // Older out-of-order samples never replace a newer one.
            if (lastObservation is not { } current || observedAt >= current.ObservedAt)
                lastObservation = (position, observedAt, rate);
        }
        return ShouldStop(position, duration);
    }

    public bool ShouldStop(double position, double duration)
    {
        if (range is not { } selection)
            return false;
        // The element is global. A newer source, zero-length selection, or
        // restart can report metadata while it still preserves the old
        // position. Never let that belated stale event stop or move playback.
        if (!double.IsFinite(duration) || selection.End > duration + .05)
            return false;
        // Native elements may acknowledge absolute starts that differ from
        // ordinary browser semantics. Preserve that startup seek for a bounded
        // interval; afterwards position is clamped, not the old completion state.
        if (initialSeek is not null)
            return System.Diagnostics.Stopwatch.GetElapsedTime(initialSeekStarted) >= TimeSpan.FromSeconds(2);
        return position >= selection.End;
    }

    public void Complete()
    {
        // Clearing every field makes End 0 and ShouldStop false until the next Begin.
        range = null;
        initialSeek = null;
        acknowledgedPosition = null;
        lastObservation = null;
    }
}
