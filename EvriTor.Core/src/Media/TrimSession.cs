namespace EvriTor.Core.Media;

/// <summary>A kept source interval in seconds.</summary>
public readonly record struct TrimRange(double Start, double End)
{
    public double Length => End - Start;
}

/// <summary>
/// The trim being edited on one source: bounds, gestures and an undo history of ranges. A range
/// always lies inside [0, Duration], lasts at least 0.25 s and at most MaximumLength.
/// </summary>
public sealed class TrimSession
{
    private const double MinimumLength = .25;
    private readonly Stack<TrimRange> undo = [];
    private readonly Stack<TrimRange> redo = [];
    private TrimRange resetTarget;
    private TrimRange gestureStart;

    public TrimRange Range { get; private set; }
    /// <summary>The last saved range; the session is dirty while Range differs from it.</summary>
    public TrimRange Baseline { get; private set; }
    public double Duration { get; private set; }
    public double MaximumLength { get; private set; } = double.PositiveInfinity;
    public bool InGesture { get; private set; }
    public bool IsDirty => Range != Baseline;
    /// <summary>A source shorter than the minimum length has nothing to trim.</summary>
    public bool CanEdit => Duration >= MinimumLength;
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;
    public bool CanReset => Fit(resetTarget.Start, resetTarget.End) != Range;

    /// <summary>
    /// Starts a new source: the fitted range becomes the baseline and the reset target, and the
    /// history is cleared. The duration is kept to the millisecond.
    /// </summary>
    public void Load(double duration, double start, double end, double maximumLength)
    {
        Duration = Math.Round(duration, 3);
        MaximumLength = maximumLength;
        InGesture = false;
        undo.Clear();
        redo.Clear();
        Range = Baseline = resetTarget = Fit(start, end);
    }

    /// <summary>
    /// A typed range: missing values or a start that is not before the end are rejected; anything
    /// else is pulled inside the bounds. A real change is one undo step.
    /// </summary>
    public void SetRange(double start, double end)
    {
        if (!double.IsFinite(start) || !double.IsFinite(end))
            throw new ArgumentException("Enter a start and an end time.");
        if (start >= end) throw new ArgumentException("The start must come before the end.");
        Record(Fit(start, end));
    }

    /// <summary>Moves the range during a gesture without recording a step.</summary>
    public void PreviewRange(double start, double end) => Range = Fit(start, end);

    public void BeginGesture()
    {
        gestureStart = Range;
        InGesture = true;
    }

    /// <summary>The whole gesture becomes one undo step, or none if it ended where it began.</summary>
    public void CommitGesture()
    {
        if (!InGesture) return;
        InGesture = false;
        if (Range == gestureStart) return;
        undo.Push(gestureStart);
        redo.Clear();
    }

    public void CancelGesture()
    {
        if (!InGesture) return;
        InGesture = false;
        Range = gestureStart;
    }

    /// <summary>
    /// Moves one boundary while the other stays: the start stays 0.25 s before the end and no
    /// further back than MaximumLength; the end stays 0.25 s after the start, inside the duration
    /// and within MaximumLength.
    /// </summary>
    public TrimRange ClampBoundary(double value, bool start) => start
        ? new(Math.Min(Range.End - MinimumLength, Math.Max(Math.Max(0, Range.End - MaximumLength), value)), Range.End)
        : new(Range.Start, Math.Max(Range.Start + MinimumLength, Math.Min(Math.Min(Duration, Range.Start + MaximumLength), value)));

    public void Undo()
    {
        if (!undo.TryPop(out var previous)) return;
        redo.Push(Range);
        Range = Fit(previous.Start, previous.End);
    }

    public void Redo()
    {
        if (!redo.TryPop(out var next)) return;
        undo.Push(Range);
        Range = Fit(next.Start, next.End);
    }

    /// <summary>Returns to the loaded (or last saved) range as one undo step.</summary>
    public void Reset() => Record(Fit(resetTarget.Start, resetTarget.End));

    /// <summary>
    /// Makes the snapshot the clean baseline; with updateResetTarget it is also what Reset returns
    /// to. The undo history is kept.
    /// </summary>
    public void MarkSaved(TrimRange snapshot, bool updateResetTarget)
    {
        Baseline = snapshot;
        if (updateResetTarget) resetTarget = snapshot;
    }

    /// <summary>
    /// The playable length changed: the range is pulled inside it, the baseline is not, so a range
    /// that had to move reads as unsaved.
    /// </summary>
    public void UpdateDuration(double duration)
    {
        Duration = Math.Round(duration, 3);
        Range = Fit(Range.Start, Range.End);
    }

    /// <summary>
    /// The visible part of the source: all of it, or focused on the range with half its length
    /// (at least 5 s) either side, inside the duration.
    /// </summary>
    public TrimRange Window(bool focused)
    {
        if (!focused) return new(0, Duration);
        var padding = Math.Max(5, Range.Length / 2);
        return new(Math.Max(0, Range.Start - padding), Math.Min(Duration, Range.End + padding));
    }

    private void Record(TrimRange next)
    {
        if (next == Range) return;
        undo.Push(Range);
        redo.Clear();
        Range = next;
    }

    private TrimRange Fit(double start, double end)
    {
        start = Math.Clamp(start, 0, Duration);
        end = Math.Clamp(end, 0, Duration);
        if (end - start > MaximumLength) end = start + MaximumLength;
        if (end - start < MinimumLength)
        {
            end = Math.Min(Duration, start + MinimumLength);
            start = Math.Max(0, end - MinimumLength);
        }
        return new(start, end);
    }
}

/// <summary>Maps between time on a visible timeline window and pixels across its width.</summary>
public static class TrimTimelineMath
{
    /// <summary>Times outside the window land on its nearest edge.</summary>
    public static double PositionAt(double time, double width, TrimRange view) =>
        width <= 0 || view.Length <= 0 ? 0 : Math.Clamp((time - view.Start) / view.Length * width, 0, width);

    public static double TimeAt(double position, double width, TrimRange view) =>
        width <= 0 || view.Length <= 0 ? view.Start : view.Start + Math.Clamp(position / width, 0, 1) * view.Length;
}
