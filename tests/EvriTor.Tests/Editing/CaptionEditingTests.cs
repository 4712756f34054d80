using EvriTor.Core.Speech;

namespace EvriTor.Tests.Editing;

public sealed class CaptionEditingTests
{
    [Fact]
    public void SplitMergeRetimeAndDeleteKeepCaptionsWholeAndInsideTheClip()
    {
        IReadOnlyList<CaptionSegment> captions = [new(1, 3, "one two three four five"), new(4, 5, "six")];

        // At 40% of the caption the words part two and three, at the millisecond.
        var split = CaptionEditing.Split(captions, 0, 1.80004);
        Assert.Equal([new(1, 1.8, "one two"), new(1.8, 3, "three four five"), captions[1]], split);
        Assert.Throws<ArgumentException>(() => CaptionEditing.Split(captions, 0, 2.85));
        Assert.Throws<ArgumentOutOfRangeException>(() => CaptionEditing.Split(captions, 2, 4.5));
        // Merging covers both captions even when the second one comes earlier.
        Assert.Equal([new CaptionSegment(0, 3, "one two three four five x")], CaptionEditing.MergeWithNext([captions[0], new(0, .5, "  x ")], 0));
        Assert.Throws<ArgumentException>(() => CaptionEditing.MergeWithNext(captions, 1));
        Assert.Equal([captions[1]], CaptionEditing.Delete(captions, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => CaptionEditing.Delete(captions, -1));
        // A start past the clip is pulled back to leave the shortest caption before its end.
        Assert.Equal(new CaptionSegment(9.8, 10, "six"), CaptionEditing.Retime(captions[1], 12, 11, 10));
        Assert.Equal(new CaptionSegment(2, 2.2, "six"), CaptionEditing.Retime(captions[1], 2, 1, double.NaN));
        Assert.Equal(new CaptionSegment(0, .1, "six"), CaptionEditing.Retime(captions[1], -1, 5, .1));
    }

    [Fact]
    public void TheShownCaptionIsTheLastNonBlankOneCoveringThePosition()
    {
        CaptionSegment[] captions = [new(0, 2, "first"), new(1, 3, "second"), new(1, 4, " "), new(double.NaN, 5, "bad"), new(3, 3, "empty")];

        Assert.Equal(["first", "second", "second", null], new[] { .5, 1, 2.9, 3 }.Select(at => CaptionEditing.At(captions, at)?.Text));
        Assert.Null(CaptionEditing.At(captions, double.NaN));
        Assert.Equal(["first", "second", " "], CaptionEditing.Normalize(captions.Reverse()).Select(caption => caption.Text));
    }
}
