/*
 * Checks the audio mix and colour look options of MediaProcessor.RenderAsync on synthetic sources.
 * One test renders the same two-piece edit with different SoundEdit settings and compares the
 * probed duration and the peak sample levels. The other checks that a mono look leaves no chroma,
 * and inspects the filter strings EditRenderLook builds. Both tests share one MediaProcessor and a
 * temporary directory that Dispose deletes.
 */
using EvriTor.Core.Media;

namespace EvriTor.Tests.Media;

public sealed class RenderSoundAndLookTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("evritor-sound-").FullName;
    private readonly MediaProcessor media = new("ffmpeg", "ffprobe");

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task TracksAfterTheFirstStartMutedAndTheMixFollowsTheTrackSettings()
    {
        // Track 0 is silent, track 1 a loud tone.
        var source = await TestMedia.VideoAsync(Path.Combine(directory, "tracks.mp4"),
            "-f lavfi -i testsrc=size=160x120:rate=30:duration=2 -f lavfi -i anullsrc=r=48000:cl=stereo -f lavfi -i sine=frequency=440:duration=2 -map 0 -map 1 -map 2 -c:a aac -shortest");
        // Every render keeps 1 s at normal speed plus 0.8 s at double speed, which is 1 + 0.4 =
        // 1.4 s of output, the value the duration range is built around.
        async Task<MediaInfo> RenderAsync(string name, SoundEdit sound)
        {
            await media.RenderAsync(source, Path.Combine(directory, name), [new EditSegment(0, 1), new EditSegment(1.2, 2, 2)], CancellationToken.None, sound: sound);
            return await media.ProbeAsync(Path.Combine(directory, name));
        }

        Assert.True((await RenderAsync("default.mp4", new SoundEdit())).HasAudio);
        // With default settings only the silent first track is heard, so the peak stays near zero
        // even though track 1 is a loud tone.
        Assert.True(await RenderedVideo.PeakAsync(Path.Combine(directory, "default.mp4")) < 100);
        // Track 1 alone, then mixed with track 0 at 2 x 0.25 of its level.
        var full = await RenderAsync("tone.mp4", new SoundEdit { Tracks = [new AudioTrackMix(0, muted: true), new AudioTrackMix(1, muted: false)] });
        var half = await RenderAsync("half.mp4", new SoundEdit { Volume = .25, Tracks = [new AudioTrackMix(1, 2, false)] });
        Assert.InRange(full.Duration, 1.35, 1.45);
        var (loud, quiet) = (await RenderedVideo.PeakAsync(Path.Combine(directory, "tone.mp4")), await RenderedVideo.PeakAsync(Path.Combine(directory, "half.mp4")));
        Assert.True(loud > 3000, $"tone peak {loud}");
        // Volume 0.25 times track gain 2 is 0.5 of the full level, so the ratio of the peaks
        // should be close to one half.
        Assert.InRange(quiet / (double)loud, .4, .6);
        // With every track muted the export has no sound at all.
        Assert.False((await RenderAsync("muted.mp4", new SoundEdit { Tracks = [new AudioTrackMix(0, muted: true)] })).HasAudio);
    }

    [Fact]
    public async Task AMonoLookLeavesNoColourAndANeutralLookAddsNoFilter()
    {
        var source = await TestMedia.VideoAsync(Path.Combine(directory, "colour.mp4"));
        var output = Path.Combine(directory, "mono.mp4");

        await media.RenderAsync(source, output, [new EditSegment(0, 1)], CancellationToken.None, color: new ColorLook(LookFilter.Mono));

        var pixels = await RenderedVideo.FrameAsync(output, .5, 8, 6, "rgb24");
        // In each pixel the three RGB channels must lie within 6 of each other, which leaves room
        // for encoding error on a picture that is otherwise gray.
        Assert.All(pixels.Chunk(3), rgb => Assert.True(rgb.Max() - rgb.Min() <= 6, string.Join(',', rgb)));
        // Brightness 0.0005 and contrast 1.0005 are close enough to neutral that no filter is
        // produced.
        Assert.Null(EditRenderLook.Filter(new ColorLook(Brightness: .0005, Contrast: 1.0005)));
        // Vignette 0.2 with the Cinematic look yields an angle of 0.225, written with every digit
        // the double formats to.
        Assert.Equal("vignette=angle=0.22500000000000001", EditRenderLook.VignetteFilter(new ColorLook(LookFilter.Cinematic, Vignette: .2)));
    }
}
