/*
 * Drives the edit history with timeline commands on a clip range of 2–7 s. Each command's result
 * replaces the project's segments through Apply, making one undo step. Undo and Redo then move
 * back and forth through those steps.
 */
using EvriTor.Core.Media;

namespace EvriTor.Tests.Editing;

public sealed class CreatorEditHistoryTests
{
    /// <summary>
    /// The Library page's cut commands: each result is applied as the project's segments, one undo
    /// step per command.
    /// </summary>
    [Fact]
    public void SplitDeleteAndSpeedUndoAndRedoOnTheTimeline()
    {
        var history = new CreatorEditHistory(CreatorEditProject.Empty);
        var clip = Guid.NewGuid();
        // Split times below are output times. The first one lands 1 s after the range starts at 2,
        // and that split cuts at source time 3.
        IReadOnlyList<EditSegment> Current() => history.Current.EffectiveSegments(clip, 2, 7);
        void Apply(IReadOnlyList<EditSegment> next) => history.Apply(history.Current with { Segments = [.. next] });

        // After the first split, output time 3 falls 2 s into the 3–7 piece and cuts it at source
        // time 5.
        Apply(EditTimeline.Split(Current(), 1)!);
        Apply(EditTimeline.Split(Current(), 3)!);
        Assert.Equal([(2d, 3d), (3d, 5d), (5d, 7d)], Current().Select(s => (s.Start, s.End)));
        Apply(EditTimeline.Remove(Current(), Current()[1].Id)!);
        Apply(EditTimeline.SetSpeed(Current(), Current()[1].Id, 2));
        // Removing 3–5 leaves 1 s plus 2 s. Doubling the speed of 5–7 makes that piece 1 s long,
        // for 2 s in total.
        Assert.Equal(2, EditTimeline.Duration(Current()), 6);

        history.Undo();
        // Undoing the speed change brings back 3 s, and the second undo restores the removed
        // piece.
        Assert.Equal(3, EditTimeline.Duration(Current()), 6);
        history.Undo();
        Assert.Equal(3, Current().Count);
        history.Redo();
        history.Redo();
        Assert.Equal([(2d, 3d, 1d), (5d, 7d, 2d)], Current().Select(s => (s.Start, s.End, s.Speed)));
        // After both steps are redone, there is nothing left to redo.
        Assert.False(history.CanRedo);
    }
}
