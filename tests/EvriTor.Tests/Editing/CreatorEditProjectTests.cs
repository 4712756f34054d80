/*
 * Checks project validation one rule at a time. Edge places each value exactly on the limit its
 * rule accepts and must pass for a 10 s source. Each Broken case moves a single value just past
 * its limit on a copy of Edge and must throw ArgumentException.
 */
using EvriTor.Core.Media;

namespace EvriTor.Tests.Editing;

public sealed class CreatorEditProjectTests
{
    /// <summary>
    /// A 0.1 s piece at quarter speed: the shortest length and the slowest speed that are accepted.
    /// </summary>
    private static readonly EditSegment Piece = new(2, 2.1, .25);

    /// <summary>
    /// A 10 s source with two pieces: every value sits on an edge its rule allows. Output-time
    /// items may reach 4 x 10 s x 2 pieces = 80 s.
    /// </summary>
    private static readonly CreatorEditProject Edge = CreatorEditProject.Empty with
    {
        Segments = [Piece, new EditSegment(0, 10, 4)],
        Zooms = [new ZoomPunch(0, 80, 3, 0, 1)],
        Texts = [new TextOverlay(Guid.NewGuid(), "", 79.9, 80, 1, 0, .25)],
        Reframe = [new ReframeKey(0, 0), new ReframeKey(10, 1, 1)],
        Sound = new SoundEdit { Volume = 2, Tracks = [new AudioTrackMix(63, 0, false, 1)], Music = new BackgroundMusic(Path.Combine(Path.GetTempPath(), "song.mp3"), 80, 2, 0) },
        Facecam = new FacecamLayout(true, 1, 0, .05, 1, .6),
        FadeIn = 3,
    };

    /// <summary>
    /// Each case pairs a rule's name with a change to Edge. "no source length" makes no change,
    /// because the test gives that case a 0 s source instead.
    /// </summary>
    public static TheoryData<string, Func<CreatorEditProject, CreatorEditProject>> Broken => new()
    {
        { "no source length", p => p },
        { "a piece under 0.1 s", p => p with { Segments = [Piece with { End = 2.09 }] } },
        { "a piece past the source", p => p with { Segments = [new EditSegment(9, 10.01)] } },
        { "a speed above 4", p => p with { Segments = [Piece with { Speed = 4.01 }] } },
        { "a zoom sharing a piece's id", p => p with { Zooms = [new ZoomPunch(Piece.Id, 0, 1)] } },
        { "two keys at one time", p => p with { Reframe = [new ReframeKey(1, 0), new ReframeKey(1, 1)] } },
        { "text past 4 x source x pieces", p => p with { Texts = [new TextOverlay("late", 79, 80.01)] } },
        { "an empty text span", p => p with { Texts = [new TextOverlay("x", 5, 5)] } },
        { "a zoom under 1.05", p => p with { Zooms = [new ZoomPunch(0, 1, 1.04)] } },
        { "track 64", p => p with { Sound = p.Sound with { Tracks = [new AudioTrackMix(64)] } } },
        { "a track twice", p => p with { Sound = p.Sound with { Tracks = [new AudioTrackMix(1), new AudioTrackMix(1)] } } },
        { "a relative music path", p => p with { Sound = p.Sound with { Music = new BackgroundMusic("song.mp3") } } },
        { "a NaN volume", p => p with { Sound = p.Sound with { Volume = double.NaN } } },
        { "a facecam share above 0.6", p => p with { Facecam = p.Facecam with { Share = .61 } } },
        { "an undefined look", p => p with { Color = p.Color with { Filter = (LookFilter)99 } } },
        { "a fade over 3 s", p => p with { FadeOut = 3.01 } },
    };

    [Theory]
    [MemberData(nameof(Broken))]
    public void ValidateRejectsEachBrokenRuleWhileItsEdgesPass(string rule, Func<CreatorEditProject, CreatorEditProject> breaks)
    {
        // Edge has to pass first, so a throw from the changed copy can only come from the one
        // value that was changed.
        Edge.Validate(10);
        Assert.True(Edge.IsActive);
        // Every other case validates against the same 10 s source that Edge passed with.
        Assert.Throws<ArgumentException>(() => breaks(Edge).Validate(rule == "no source length" ? 0 : 10));
    }
}
