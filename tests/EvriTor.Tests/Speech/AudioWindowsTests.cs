using EvriTor.Core.Speech;

namespace EvriTor.Tests.Speech;

public sealed class AudioWindowsTests
{
    private const int Second = AudioFormat.BytesPerSecond;

    /// <summary>Audio whose bytes tell which second of the stream they came from.</summary>
    private static byte[] Seconds(double count) =>
        Enumerable.Range(0, (int)(count * Second)).Select(index => (byte)(index / Second)).ToArray();

    private static SpeechResult Words(params (double Start, double End, string Text)[] words) =>
        new(string.Concat(words.Select(word => word.Text)).Trim(), words.Select(word => new SpeechToken(word.Start, word.End, word.Text)).ToArray());

    [Fact]
    public async Task CueInTheOverlapOfTwoWindowsIsSavedOnce()
    {
        var cues = new List<CueSpan>();
        // The window from 0 s hears "clip that" at 2.4–2.95 s; the window from 2 s hears it again,
        // then the wake word as a separate command at 3.5–4.0 s.
        await using var processor = new VoiceProcessor(
            (pcm, _) => Task.FromResult(pcm[0] == 0
                ? Words((2.4, 2.7, " clip"), (2.7, 2.95, " that"))
                : Words((0.45, 0.7, " clip"), (0.7, 1.0, " that."), (1.5, 2.0, " Evritor"))),
            (cue, _) => { cues.Add(cue); return Task.CompletedTask; }, _ => { }, 3, 2);
        processor.Add(Seconds(5));
        await processor.FinishAsync();

        Assert.Equal([new CueSpan(2.4, 2.95), new CueSpan(3.5, 4.0)], cues);
    }

    [Fact]
    public void WindowsStepThroughTheStreamAndFinishKeepsOnlyUnheardAudio()
    {
        var stream = Seconds(5.5);
        var windows = new AudioWindows(3, 2);
        Assert.Empty(windows.Add(stream.AsSpan(0, 80_000)));
        var full = Assert.Single(windows.Add(stream.AsSpan(80_000, 16_000)));
        Assert.Equal(stream[..96_000], full.Pcm);
        var second = Assert.Single(windows.Add(stream.AsSpan(96_000)));
        Assert.Equal(2.0, second.Offset);
        Assert.Equal(stream[64_000..160_000], second.Pcm);

        // 4–5.5 s: the last 0.5 s has not been in any window yet.
        var final = windows.Finish();
        Assert.Equal(4.0, final!.Offset);
        Assert.Equal(stream[128_000..], final.Pcm);

        var overlapOnly = new AudioWindows(3, 2);
        overlapOnly.Add(stream.AsSpan(0, 96_000));
        Assert.Null(overlapOnly.Finish());

        var shortCommand = new AudioWindows(3, 2);
        Assert.Empty(shortCommand.Add(stream.AsSpan(0, 48_000)));
        var whole = shortCommand.Finish();
        Assert.Equal(0.0, whole!.Offset);
        Assert.Equal(stream[..48_000], whole.Pcm);
    }

    [Fact]
    public void PendingAudioDropsTheOldestWindowsPastItsLimit()
    {
        var pending = new PendingAudio(8);
        var windows = new[] { 0, 2, 4, 6 }.Select(start => new AudioWindow(new byte[3 * Second], start)).ToArray();

        Assert.Equal(0, pending.Add(windows[0]));
        Assert.Equal(0, pending.Add(windows[1]));
        Assert.Equal(0, pending.Add(windows[2]));
        // 0–9 s would be waiting; the window at 0 goes and its first 2 s are never heard.
        Assert.Equal(2, pending.Add(windows[3]));

        Assert.Same(windows[1], pending.Take());
        Assert.Same(windows[2], pending.Take());
        Assert.Same(windows[3], pending.Take());
        Assert.Null(pending.Take());
    }

    [Fact]
    public void SilentCaptureIsIgnoredAndAClippedOneIsHeard()
    {
        var capture = new byte[3_200];
        Assert.False(Transcription.HasAudibleSamples(capture));
        // -32768, the full-scale negative sample of clipped input.
        capture[1] = 0x80;
        Assert.True(Transcription.HasAudibleSamples(capture));
    }
}
