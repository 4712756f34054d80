using EvriTor.Core.Media;

namespace EvriTor.Tests.Editing;

public sealed class EditTimelineTests
{
    [Fact]
    public void CutsKeepPiecesOfATenthOfASecondAndAtLeastOnePiece()
    {
        IReadOnlyList<EditSegment> pieces = [new(0, 1, 2), new(5, 6)];

        // Output 0.45 s of a double-speed piece is source 0.9 s: 0.1 s is left after it.
        Assert.Equal([(0d, .9), (.9, 1), (5, 6)], EditTimeline.Split(pieces, .45)!.Select(piece => (piece.Start, Math.Round(piece.End, 9))));
        Assert.Null(EditTimeline.Split(pieces, .47));
        Assert.Null(EditTimeline.Split(pieces, .54));
        // Times past the end stay on the last piece's end; nothing is located on no pieces.
        Assert.Equal((1, 6d), EditTimeline.Locate(pieces, 99));
        Assert.Null(EditTimeline.Locate([], 1));
        Assert.Null(EditTimeline.OutputTime(pieces, 3));
        Assert.Equal(.5, EditTimeline.OutputTime(pieces, 1 + 1e-7));
        Assert.Null(EditTimeline.Remove([pieces[0]], pieces[0].Id));
        Assert.Equal([.25, 4, 1], EditTimeline.SetSpeed(EditTimeline.SetSpeed(pieces, pieces[0].Id, .1), pieces[1].Id, 9)
            .Concat(EditTimeline.SetSpeed(pieces, pieces[0].Id, double.NaN).Take(1)).Select(piece => piece.Speed));
    }
}
