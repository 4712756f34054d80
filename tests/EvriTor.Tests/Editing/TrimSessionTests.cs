/*
 * Checks the trim session that holds a video's in and out points. Load takes the duration, the
 * saved range and the length limits, and clamps the range into them. Edits go onto an undo stack
 * on which a gesture's previews count as a single step. The saved baseline decides IsDirty, and
 * Reset returns to the loaded range. The remaining-time text from MediaProgress is also checked
 * here.
 */
using EvriTor.Core.Media;

namespace EvriTor.Tests.Editing;

public sealed class TrimSessionTests
{
    [Fact]
    public void RangesStayInsideTheDurationAndTheLengthLimits()
    {
        var session = new TrimSession();
        // The start of -2 is clamped to 0 and the end of 30 to the 10 s duration; infinity as the
        // maximum length sets no length limit.
        session.Load(10, -2, 30, double.PositiveInfinity);
        Assert.Equal(new TrimRange(0, 10), session.Range);

        // A range shorter than 0.25 s grows to it, pushed back from the end of the video.
        session.SetRange(9.9, 10);
        Assert.Equal(new TrimRange(9.75, 10), session.Range);
        // Moving the start to 9.95 would leave less than 0.25 s, so the start stays at 9.75.
        Assert.Equal(new TrimRange(9.75, 10), session.ClampBoundary(9.95, start: true));
        Assert.Throws<ArgumentException>(() => session.SetRange(double.NaN, 5));
        Assert.Throws<ArgumentException>(() => session.SetRange(6, 5));

        // The saved end of 300 is cut to 120, the maximum length.
        session.Load(600, 0, 300, 120);
        Assert.Equal(new TrimRange(0, 120), session.Range);
        // Dragging the end to 200 also stops at 120 because of the same limit.
        Assert.Equal(new TrimRange(0, 120), session.ClampBoundary(200, start: false));

        // A shorter playable length moves the range but not the saved baseline.
        session.UpdateDuration(100.00049);
        // The end follows the duration, which becomes 100. IsDirty turns true because the range
        // now differs from the saved 0–120.
        Assert.Equal(new TrimRange(0, 100), session.Range);
        Assert.True(session.IsDirty);
    }

    [Fact]
    public void GesturesUndoAsOneStepAndSavingMakesTheTrimClean()
    {
        var session = new TrimSession();
        session.Load(60, 10, 20, double.PositiveInfinity);
        // A freshly loaded range has nothing to undo, nothing to reset and no unsaved change.
        Assert.False(session.IsDirty || session.CanUndo || session.CanReset);

        session.BeginGesture();
        session.PreviewRange(11, 20);
        session.PreviewRange(12, 20);
        // Only the committed gesture is recorded, as one step from 10–20 to 12–20; the previews in
        // between are not.
        session.CommitGesture();
        Assert.Equal(new TrimRange(12, 20), session.Range);
        Assert.True(session.IsDirty);

        session.Undo();
        Assert.Equal(new TrimRange(10, 20), session.Range);
        Assert.False(session.CanUndo);
        session.Redo();
        Assert.Equal(new TrimRange(12, 20), session.Range);

        session.BeginGesture();
        session.PreviewRange(12, 30);
        // Cancelling restores the range from before the gesture and records no step.
        session.CancelGesture();
        Assert.Equal(new TrimRange(12, 20), session.Range);
        Assert.False(session.CanRedo);

        // Passing false makes 12–20 the clean baseline while the reset target stays at the loaded
        // 10–20.
        session.MarkSaved(session.Range, updateResetTarget: false);
        Assert.False(session.IsDirty);
        // Reset still returns to the loaded range, as one undoable step.
        session.Reset();
        Assert.Equal(new TrimRange(10, 20), session.Range);
        Assert.True(session.IsDirty);
        // Undoing the reset returns to the saved 12–20, which is clean again.
        session.Undo();
        Assert.False(session.IsDirty);
    }

    [Fact]
    public void RemainingTimeIsEstimatedFromTheRateSoFar()
    {
        // A quarter done in 30 s implies 120 s in total, so 90 s are left, shown as about 2 min.
        // Half done in 10 s leaves 10 s. Half done in 1 s produces no text.
        Assert.Equal("about 2 min remaining", MediaProgress.Remaining(.25, TimeSpan.FromSeconds(30)));
        Assert.Equal("about 10 sec remaining", MediaProgress.Remaining(.5, TimeSpan.FromSeconds(10)));
        Assert.Equal("", MediaProgress.Remaining(.5, TimeSpan.FromSeconds(1)));
    }
}
