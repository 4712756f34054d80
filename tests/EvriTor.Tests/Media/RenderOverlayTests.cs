/*
 * Renders short synthetic clips through MediaProcessor.RenderAsync with text overlays and zoom
 * punches, then checks the filter graph text and the decoded pixels. The text test runs
 * RenderAsync through the keeping ffmpeg script, so the graph and overlay text files from the
 * scratch folder are copied into the test directory where they can be read. The zoom test only
 * samples the output picture. Each test instance gets its own temporary directory, which Dispose
 * deletes recursively.
 */
using EvriTor.Core.Media;

namespace EvriTor.Tests.Media;

public sealed class RenderOverlayTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("evritor-overlay-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task TextReachesDrawtextOnlyThroughItsFileAndIsShownInsideTheClip()
    {
        var source = await TestMedia.VideoAsync(Path.Combine(directory, "black.mp4"), "-f lavfi -i color=c=black:s=160x120:r=30:d=2");
        var output = Path.Combine(directory, "text.mp4");
        // The string mixes quotes, percent signs, a %{pts} expansion, a backslash, a semicolon,
        // brackets and commas. The asserts below require it to reach only the overlay file and
        // never graph.txt.
        const string said = "Say 'gg': 100% %{pts} \\ ; [x], then: a,b";

        // Overlay files are named by position in this list, not by the order they are drawn, so
        // the two overlays that draw anything produce files 0 and 3.
        await new MediaProcessor(await RenderedVideo.KeepingFfmpegAsync(directory), "ffprobe").RenderAsync(source, output,
            [new EditSegment(0, 2)], CancellationToken.None, texts:
            [
                new TextOverlay(said, .5, 9),
                new TextOverlay("   ", 0, 1),
                new TextOverlay("late", 2, 3),
                new TextOverlay(Guid.NewGuid(), "Boxed", .5, 1.5, Style: TextStyle.Boxed, Motion: TextMotion.None),
            ]);

        var graph = await File.ReadAllTextAsync(Path.Combine(directory, "graph.txt"));
        // The end is held to the 2 s clip; blank text and text starting at its end draw nothing.
        Assert.Contains("[picture]drawtext=textfile=edit-overlay-0.txt:expansion=none:font=Sans:text_align=C:", graph);
        Assert.Contains(":enable='gte(t,0.5)*lt(t,2)'", graph);
        Assert.Contains("drawtext=textfile=edit-overlay-3.txt:", graph);
        // TextMotion.None gives a constant alpha expression of 1.
        Assert.Contains(":alpha='1':", graph);
        // The boxed overlay is the last drawtext in the chain, so its box options end the graph
        // just before the outv label.
        Assert.EndsWith(":box=1:boxcolor=black@0.68:boxborderw=3[outv]", graph);
        Assert.DoesNotContain("100%", graph);
        // Order() sorts the names, so the comparison does not depend on the order the file system
        // lists them.
        Assert.Equal(["edit-overlay-0.txt", "edit-overlay-3.txt"], Directory.GetFiles(directory, "edit-overlay-*").Select(Path.GetFileName).Order());
        // 9 px letters on a 160 px canvas wrap at 20 columns, between words.
        Assert.Equal("Say 'gg': 100%\n%{pts} \\ ; [x],\nthen: a,b", await File.ReadAllTextAsync(Path.Combine(directory, "edit-overlay-0.txt")));
        // At 0.2 s no overlay has started, so the 1x1 average is pure black (0). At 1 s at least
        // one pixel of the full 160x120 frame must rise above 200.
        Assert.Equal((0, true), ((await RenderedVideo.FrameAsync(output, .2, 1, 1))[0], (await RenderedVideo.FrameAsync(output, 1, 160, 120)).Any(pixel => pixel > 200)));
    }

    [Fact]
    public async Task ZoomPunchesMagnifyTowardsTheirFocusAndOnlyWhileTheyLast()
    {
        // Black on the left half, white on the right.
        var source = await TestMedia.VideoAsync(Path.Combine(directory, "halves.mp4"),
            "-f lavfi -i color=c=black:s=160x120:r=30:d=3 -f lavfi -i color=c=white:s=80x120:r=30:d=3 -filter_complex [0][1]overlay=x=80");
        var output = Path.Combine(directory, "zoom.mp4");

        // Twice as large towards the right edge at 1 s, towards the left edge at 2.5 s; a punch
        // after the end is left out.
        await new MediaProcessor("ffmpeg", "ffprobe").RenderAsync(source, output, [new EditSegment(0, 3)], CancellationToken.None,
            zooms: [new ZoomPunch(.5, 1.5, 2, 1), new ZoomPunch(2, 3, 2, 0), new ZoomPunch(5, 6)]);

        // Scaling the frame to 2x1 with area averaging gives the mean brightness of the left and
        // right halves.
        async Task<(int Left, int Right)> HalvesAsync(double time)
        {
            var pair = await RenderedVideo.FrameAsync(output, time, 2, 1);
            return (pair[0], pair[1]);
        }
        // 0.2 s comes before the first punch, 1 s falls inside the first and 2.5 s falls inside
        // the second.
        var (plain, right, left) = (await HalvesAsync(.2), await HalvesAsync(1), await HalvesAsync(2.5));
        Assert.True(plain.Left < 30 && plain.Right > 220, $"unzoomed {plain}");
        // A 2x zoom towards focus 1 fills the frame with the white right half, so both halves read
        // bright.
        Assert.True(right.Left > 220 && right.Right > 220, $"right zoom {right}");
        // A 2x zoom towards focus 0 shows only the black left half.
        Assert.True(left.Left < 30 && left.Right < 30, $"left zoom {left}");
    }
}
