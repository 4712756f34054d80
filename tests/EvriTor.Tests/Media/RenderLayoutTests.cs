using EvriTor.Core.Media;

namespace EvriTor.Tests.Media;

[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class RenderLayoutTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("evritor-layout-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    private async Task<MediaProcessor> KeepingAsync() => new(await RenderedVideo.KeepingFfmpegAsync(directory), "ffprobe");

    /// <summary>Gray rows of a 90x160 portrait frame, 10 px each.</summary>
    private static async Task<byte[]> RowsAsync(string video, double time) => await RenderedVideo.FrameAsync(video, time, 1, 16);

    [Fact]
    public async Task PortraitFacecamPutsTheClampedCameraRegionInItsEvenBandOnTop()
    {
        // A white camera sits in the top right corner of a black 160x120 game.
        var source = await TestMedia.VideoAsync(Path.Combine(directory, "game.mp4"),
            "-f lavfi -i color=c=black:s=160x120:r=30:d=2 -f lavfi -i color=c=white:s=42x36:r=30:d=2 -filter_complex [0][1]overlay=x=118:y=5");
        var output = Path.Combine(directory, "portrait.mp4");

        // X 0.9 with width 0.26 is held at 0.74, the right edge.
        await (await KeepingAsync()).RenderAsync(source, output, [new EditSegment(0, 2)], CancellationToken.None,
            aspectRatio: OutputAspectRatio.Portrait, facecam: new FacecamLayout(true, X: .9));

        var graph = await File.ReadAllTextAsync(Path.Combine(directory, "graph.txt"));
        // 160 x 0.36 gives a 58 px band (rounded to even) over 102 px of game, 120 px high cut 105 px wide.
        Assert.Contains("[camsrc]crop=42:36:118:5:exact=1,", graph);
        Assert.Contains("scale=90:58:reset_sar=1", graph);
        Assert.Contains("[gamesrc]crop=105:120:", graph);
        Assert.EndsWith("[cam][game]vstack=inputs=2[outv]", graph);
        var info = await new MediaProcessor("ffmpeg", "ffprobe").ProbeAsync(output);
        Assert.Equal((90, 160), (info.Width, info.Height));
        var rows = await RowsAsync(output, 1);
        Assert.All(rows[..5], row => Assert.True(row > 200, $"camera row {row}"));
        Assert.All(rows[12..], row => Assert.True(row < 40, $"game row {row}"));
    }

    [Fact]
    public async Task ReframeKeysMoveTheCropAlongTheSourceTimeOfEachPiece()
    {
        // Brightness rises from left to right, so the crop's brightness tells where it stands.
        var source = await TestMedia.VideoAsync(Path.Combine(directory, "gradient.mp4"),
            "-f lavfi -i color=c=black:s=160x120:r=30:d=3,format=yuv420p,geq=lum=X*255/W:cb=128:cr=128");
        var output = Path.Combine(directory, "reframed.mp4");

        // The focus runs from the left edge at source 0 s to the right edge at 3 s; the pieces
        // play source 2-3 s at double speed, then 0-1 s.
        await (await KeepingAsync()).RenderAsync(source, output, [new EditSegment(2, 3, 2), new EditSegment(0, 1)], CancellationToken.None,
            aspectRatio: OutputAspectRatio.Portrait, crop: new VideoCropPosition(), reframe: [new ReframeKey(0, 0), new ReframeKey(3, 1)]);

        // 160x120 gives a 63x112 crop with 97 px to move across.
        Assert.Contains("[picture]crop=63:112:x='97*(st(0,if(lt(t+0.000002,0.5),", await File.ReadAllTextAsync(Path.Combine(directory, "graph.txt")));
        // Output 0.4 s shows source 2.8 s (focus 0.93, bright); 1 s shows 0.5 s (focus 0.17, dark).
        var (late, early) = ((await RenderedVideo.FrameAsync(output, .4, 1, 1))[0], (await RenderedVideo.FrameAsync(output, 1, 1, 1))[0]);
        Assert.InRange(late, 196, 216);
        Assert.InRange(early, 57, 77);
    }
}
