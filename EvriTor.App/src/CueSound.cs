using NAudio.Wave;

namespace EvriTor.App;

/// <summary>
/// Plays the cue when a voice command is accepted: the custom sound from settings when its file
/// can be read, otherwise the EvriTor default. The loaded sound is kept until Reset or a different
/// path, so repeated cues don't reopen the file.
/// </summary>
internal sealed class CueSound : IDisposable
{
    private WaveOutEvent? output;
    private WaveStream? sound;
    private string? loadedPath;

    public bool UsingCustomSound { get; private set; }

    /// <summary>Returns false when no sound could be played, for example without an audio output.</summary>
    public bool TryPlay(string? customPath)
    {
        try
        {
            if (output is null || sound is null || loadedPath != customPath) Load(customPath);
            output!.Stop();
            sound!.Position = 0;
            output.Play();
            return true;
        }
        catch (Exception)
        {
            Reset();
            return false;
        }
    }

    private void Load(string? customPath)
    {
        Reset();
        WaveStream? custom = null;
        if (customPath is not null)
        {
            try { custom = CustomCueSoundValidator.Open(customPath); }
            catch (Exception) { }
        }
        UsingCustomSound = custom is not null;
        sound = custom ?? DefaultSound();
        loadedPath = customPath;
        output = new WaveOutEvent();
        output.Init(sound);
    }

    /// <summary>
    /// The default is generated: two 90 ms tones, 880 Hz then 1320 Hz, each fading out so it
    /// doesn't click.
    /// </summary>
    private static WaveStream DefaultSound()
    {
        const int rate = 44_100, tone = rate * 9 / 100;
        var bytes = new byte[tone * 2 * 2];
        for (var index = 0; index < tone * 2; index++)
        {
            var position = index % tone;
            var frequency = index < tone ? 880 : 1320;
            var sample = (short)(Math.Sin(2 * Math.PI * frequency * position / rate) * (1 - (double)position / tone) * 0.4 * short.MaxValue);
            BitConverter.TryWriteBytes(bytes.AsSpan(index * 2), sample);
        }
        return new RawSourceWaveStream(bytes, 0, bytes.Length, new WaveFormat(rate, 16, 1));
    }

    public void Stop() => output?.Stop();

    /// <summary>Closes the loaded sound, so its file can change and the next play loads it again.</summary>
    public void Reset()
    {
        output?.Dispose();
        sound?.Dispose();
        output = null;
        sound = null;
        loadedPath = null;
        UsingCustomSound = false;
    }

    public void Dispose() => Reset();
}
