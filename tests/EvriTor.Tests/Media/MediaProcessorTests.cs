/*
 * Runs MediaProcessor against real ffmpeg and ffprobe on a generated 3 s, 160x120 video with
 * sound. It covers probing, trimming into a .partial file, rendering segments at their own speeds
 * with a caption track, surfacing the external program's error output, range validation, and
 * culture-invariant formatting of seconds. Each test instance works in its own temporary folder,
 * which Dispose deletes.
 */
using EvriTor.Core.Media;
using EvriTor.Core.Speech;

namespace EvriTor.Tests.Media;

public sealed class MediaProcessorTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("evritor-media-").FullName;
    /// <summary>
    /// One processor serves the whole class and calls ffmpeg and ffprobe by name.
    /// </summary>
    private readonly MediaProcessor media = new("ffmpeg", "ffprobe");

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// Writes the generated test video to source.mp4 in this instance's folder and returns its
    /// path.
    /// </summary>
    private Task<string> SourceAsync() => TestMedia.VideoAsync(Path.Combine(directory, "source.mp4"));

    [Fact]
    public async Task ProbesAndTrimsIntoAPartialFile()
    {
        var source = await media.ProbeAsync(await SourceAsync());
        Assert.Equal((160, 120, true), (source.Width, source.Height, source.HasAudio));
        Assert.InRange(source.Duration, 2.9, 3.1);

        // HighlightWorkflow trims into "<id>.mp4.partial", so the container cannot come from the name.
        var partial = Path.Combine(directory, "clip.mp4.partial");
        // Trims 0.5–2 s, so the output should last about 1.5 s and keep the source's size and
        // audio.
        await media.TrimAsync(Path.Combine(directory, "source.mp4"), partial, 0.5, 2, CancellationToken.None);
        var trimmed = await media.ProbeAsync(partial);
        Assert.Equal((160, 120, true), (trimmed.Width, trimmed.Height, trimmed.HasAudio));
        Assert.InRange(trimmed.Duration, 1.4, 1.6);
    }

    [Fact]
    public async Task RendersSegmentsAtTheirSpeedWithASoftCaptionTrack()
    {
        var source = await SourceAsync();
        var output = Path.Combine(directory, "edit.mp4");
        // 1 s at normal speed plus 1 s of source at double speed gives 1.5 s.
        await media.RenderAsync(source, output, [new EditSegment(0, 1), new EditSegment(1.5, 2.5, 2)], CancellationToken.None,
            captions: [new CaptionSegment(0.2, 0.8, "gg")], sound: new SoundEdit());
        var info = await media.ProbeAsync(output);
        Assert.InRange(info.Duration, 1.4, 1.6);
        Assert.True(info.HasAudio);
        // The captions must appear as a mov_text subtitle stream, which this ffprobe call lists by
        // codec name.
        var subtitles = await MediaProcessor.RunAsync("ffprobe",
            ["-v", "error", "-select_streams", "s", "-show_entries", "stream=codec_name", "-of", "csv=p=0", output], CancellationToken.None);
        Assert.Equal("mov_text", subtitles.Trim());
    }

    /// <summary>
    /// A missing source must surface as FileNotFoundException.
    /// </summary>
    [Fact]
    public async Task TrimOfAMissingSourceThrowsFileNotFound() =>
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            media.TrimAsync(Path.Combine(directory, "missing.mp4"), Path.Combine(directory, "out.mp4"), 0, 1, CancellationToken.None));

    [Fact]
    public async Task RunAsyncReportsTheProgramsErrorOutput()
    {
        // When the program fails, RunAsync throws IOException, and its message includes what the
        // program wrote to its error output.
        var error = await Assert.ThrowsAsync<IOException>(() =>
            MediaProcessor.RunAsync("ffprobe", ["-v", "error", Path.Combine(directory, "missing.mp4")], CancellationToken.None));
        Assert.Contains("No such file", error.Message);
    }

    /// <summary>
    /// Each case breaks one rule: a negative start, an empty range, an end 0.06 s past the
    /// duration, or a NaN start.
    /// </summary>
    [Theory]
    [InlineData(-0.1, 5, 10)]
    [InlineData(5, 5, 10)]
    [InlineData(2, 10.06, 10)]
    [InlineData(double.NaN, 5, 10)]
    public void ValidateRangeRejectsBadRanges(double start, double end, double duration) =>
        Assert.Throws<ArgumentException>(() => MediaProcessor.ValidateRange(start, end, duration));

    /// <summary>
    /// An end that lies exactly on the duration is valid.
    /// </summary>
    [Fact]
    public void ValidateRangeAcceptsARangeEndingAtTheDuration() => MediaProcessor.ValidateRange(0, 10, 10);

    [Fact]
    public void SecondsIsInvariantFixedPoint()
    {
        var culture = Thread.CurrentThread.CurrentCulture;
        // German culture writes 1.5 as "1,5", so switching to it shows whether Seconds ignores the
        // current culture.
        Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        // Fixed-point output writes 0.00001 out in full rather than in exponent form.
        try { Assert.Equal(("1.5", "0.00001"), (MediaProcessor.Seconds(1.5), MediaProcessor.Seconds(0.00001))); }
        finally { Thread.CurrentThread.CurrentCulture = culture; }
    }
}
