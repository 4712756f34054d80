/*
 * Runs ffmpeg-based analysis on generated test videos. It checks timeline frames, an audio
 * waveform and a thumbnail, each cached on disk under a given folder and read back without ffmpeg.
 * It also checks automatic reframing that follows a moving object. Each test instance has its own
 * temporary folder, which Dispose deletes.
 */
using EvriTor.Core.Media;

namespace EvriTor.Tests.Editing;

public sealed class FrameAnalysisTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("evritor-frames-").FullName;

    public void Dispose() => Directory.Delete(directory, true);

    [Fact]
    public async Task MakesCachedFramesWaveformAndThumbnail()
    {
        var source = await TestMedia.VideoAsync(Path.Combine(directory, "clip.mp4"));
        var cache = Path.Combine(directory, "Cache");
        var view = new TrimRange(0.5, 2.5);

        // Frames and waveform for the 0.5–2.5 s view share the Timeline cache folder and receive
        // the same final argument, which is passed again when the cache is read.
        var frames = await TimelineFrames.CreateAsync("ffmpeg", source, Path.Combine(cache, "Timeline"), view, CancellationToken.None, "identity");
        var wave = await TimelineFrames.WaveformAsync("ffmpeg", source, Path.Combine(cache, "Timeline"), view, CancellationToken.None, "identity");
        var thumbnail = await TimelineFrames.ThumbnailAsync("ffmpeg", source, 3, cache, "clip-1", CancellationToken.None);

        // Ten frames are expected across the 2 s view.
        Assert.Equal(10, frames!.Count);
        // Each frame must begin with the JPEG start marker, and the waveform with the PNG
        // signature.
        Assert.All(frames, frame => Assert.Equal([0xFF, 0xD8], frame[..2]));
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], wave![..4]);
        Assert.Equal([0xFF, 0xD8], thumbnail![..2]);
        // A second call reads the cache even when ffmpeg is gone.
        Assert.Equal(frames, await TimelineFrames.CreateAsync("missing-ffmpeg", source, Path.Combine(cache, "Timeline"), view, CancellationToken.None, "identity"));
        Assert.Equal(thumbnail, await TimelineFrames.ThumbnailAsync("missing-ffmpeg", source, 3, cache, "clip-1", CancellationToken.None));
        // DeleteThumbnail removes the clip's entire thumbnail folder.
        TimelineFrames.DeleteThumbnail(cache, "clip-1");
        Assert.False(Directory.Exists(Path.Combine(cache, "Thumbnails", "clip-1")));
    }

    [Fact]
    public async Task FollowsMovementOnTheRightWithKeysInsideTheFrame()
    {
        // A white square circles in the right part of a black 320x180 picture.
        var source = await TestMedia.VideoAsync(Path.Combine(directory, "action.mp4"), "-f lavfi -i color=c=black:s=320x180:r=30:d=3 -f lavfi -i color=c=white:s=32x32:r=30:d=3 " +
            "-filter_complex [0][1]overlay=x=240+20*sin(8*t):y=74+20*cos(8*t)");

        // Two pieces, 0–1.5 s and 2–3 s, leave out the 1.5–2 s gap, and the output is portrait.
        var keys = await new AutoReframe("ffmpeg", "ffprobe").AnalyzeAsync(source,
            [new EditSegment(0, 1.5), new EditSegment(2, 3)], OutputAspectRatio.Portrait, CancellationToken.None);

        Assert.NotEmpty(keys);
        Assert.All(keys, key =>
        {
            // Key times are source times inside the 3 s video.
            Assert.InRange(key.Time, 0, 3);
            // The square sits at about 80% of the width; a 99 px crop of 320 px centred there is
            // near the right edge.
            Assert.InRange(key.FocusX, .8, 1);
            Assert.InRange(key.FocusY, 0, 1);
        });
        // Key times must strictly increase, because the project rejects two reframe keys at the
        // same time.
        Assert.True(keys.Zip(keys.Skip(1)).All(pair => pair.First.Time < pair.Second.Time));
        (CreatorEditProject.Empty with { Reframe = keys }).Validate(3);
    }
}
