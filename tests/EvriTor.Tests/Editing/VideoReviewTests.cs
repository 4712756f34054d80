using EvriTor.Core.Media;

namespace EvriTor.Tests.Editing;

public sealed class VideoReviewTests
{
    [Fact]
    public void ReviewUsesTheReachableLengthAndKeepsSeeksAndMarksInsideIt()
    {
        Assert.Equal(9.5, VideoReview.Duration(10, 9.5));
        Assert.Equal(9.5, VideoReview.Duration(0, 9.5));
        Assert.Throws<ArgumentException>(() => VideoReview.Duration(10, double.NaN));
        Assert.Equal((0d, 10d), (VideoReview.Seek(2, -5, 10), VideoReview.Seek(8, 5, 10)));
        Assert.Throws<ArgumentException>(() => VideoReview.Seek(2, 1, 0));
        Assert.Equal((3d, 8d), VideoReview.Mark(1, 8, 3, 10, markStart: true));
        Assert.Equal((1d, 3d), VideoReview.Mark(1, 8, 3, 10, markStart: false));
        Assert.Throws<ArgumentException>(() => VideoReview.Mark(1, 8, 9, 10, markStart: true));
        // 16:9 of the width, at most 600 and the room left under 240 px of controls, never under 48.
        Assert.Equal([225d, 600d, 160d, 48d, 180d], new[] { (400d, 900d), (1600, 2000), (1600, 400), (1600, 100), (double.NaN, 900) }
            .Select(size => VideoReview.PreviewHeight(size.Item1, size.Item2)));
    }

    [Fact]
    public void SelectionPlaybackStopsAtItsEndButNotOnStaleMetadata()
    {
        var playback = new VideoSelectionPlayback();
        playback.Begin(2, 8, 10);
        playback.SeekCompleted(2);
        // A shorter or unknown duration belongs to another source and must not end the selection.
        Assert.Equal((false, false, true), (playback.ShouldStop(9, 5), playback.ShouldStop(9, double.NaN), playback.ShouldStop(9, 10)));
    }
}
