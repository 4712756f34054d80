using EvriTor.Core.Media;
using EvriTor.Core.Speech;

namespace EvriTor.Tests.Media;

public sealed class RenderGraphTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("evritor-graph-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// Reordered pieces at three speeds: each output time shows the source frame EditTimeline
    /// locates, the output is a whole number of 60 fps frames, and captions follow the pieces.
    /// </summary>
    [Fact]
    public async Task PiecesPlayTheSourceTimesTheTimelineLocates()
    {
        // The picture's brightness rises with source time, so a frame tells which time it shows.
        var source = await TestMedia.VideoAsync(Path.Combine(directory, "ramp.mp4"),
            "-f lavfi -i color=c=black:s=64x48:r=30:d=3,format=yuv420p,geq=lum=T*80:cb=128:cr=128 -f lavfi -i sine=frequency=440:duration=3 -c:a aac -shortest");
        EditSegment[] pieces = [new(2, 2.5, .5), new(.5, 1.5), new(1.5, 2.5, 2)];
        var output = Path.Combine(directory, "edit.mp4");

        await new MediaProcessor("ffmpeg", "ffprobe").RenderAsync(source, output, pieces, CancellationToken.None,
            captions: [new CaptionSegment(.1, .4, "cut away"), new CaptionSegment(1, 2.2, "across")]);

        (double Output, int Index, double Source)[] expected = [(.25, 0, 2.125), (.75, 0, 2.375), (1.25, 1, .75), (1.75, 1, 1.25), (2.1, 2, 1.7), (2.4, 2, 2.3)];
        foreach (var (time, index, at) in expected)
        {
            var located = EditTimeline.Locate(pieces, time)!.Value;
            Assert.Equal((index, at), (located.Index, Math.Round(located.Source, 6)));
            var shown = (await RenderedVideo.FrameAsync(output, time, 1, 1))[0];
            var wanted = (await RenderedVideo.FrameAsync(source, at, 1, 1))[0];
            Assert.InRange(shown, wanted - 6, wanted + 6);
        }
        // Source 2.3 s is also kept by the first piece, which wins the way back.
        Assert.Equal([.25, .75, 1.25, 1.75, 2.1, .6], expected.Select(entry => Math.Round(EditTimeline.OutputTime(pieces, entry.Source)!.Value, 6)));
        var frames = await MediaProcessor.RunAsync("ffprobe", ["-v", "error", "-count_frames", "-select_streams", "v:0",
            "-show_entries", "stream=nb_read_frames", "-of", "csv=p=0", output], CancellationToken.None);
        Assert.Equal("150", frames.Trim());
        Assert.InRange((await new MediaProcessor("ffmpeg", "ffprobe").ProbeAsync(output)).Duration, 2.45, 2.55);
        // "across" is cut into one cue per kept piece; the caption of removed source is gone.
        var srt = await MediaProcessor.RunAsync("ffmpeg", ["-v", "error", "-i", output, "-map", "0:s:0", "-f", "srt", "-"], CancellationToken.None);
        Assert.Equal(["00:00:00,000 --> 00:00:00,400", "00:00:01,500 --> 00:00:02,000", "00:00:02,000 --> 00:00:02,350"],
            srt.Split('\n').Select(line => line.Trim()).Where(line => line.Contains("-->")));
        Assert.DoesNotContain("cut away", srt);
    }
}
