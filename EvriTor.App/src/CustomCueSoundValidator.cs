using NAudio.Wave;

namespace EvriTor.App;

/// <summary>
/// Checks an imported cue sound for CustomCueSoundStore: the whole file is decoded with the
/// readers CueSound plays it with, so a sound that imports also plays. The store applies the
/// length limit to the returned seconds.
/// </summary>
internal static class CustomCueSoundValidator
{
    public static Task<double> ValidateAsync(string path, CancellationToken cancellationToken) => Task.Run(() =>
    {
        try
        {
            using var sound = Open(path);
            var buffer = new byte[sound.WaveFormat.AverageBytesPerSecond];
            while (sound.Read(buffer, 0, buffer.Length) > 0) cancellationToken.ThrowIfCancellationRequested();
            return sound.TotalTime.TotalSeconds;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new InvalidDataException("Couldn't read this sound. Choose a WAV or MP3 file that plays in Windows.", exception);
        }
    }, cancellationToken);

    /// <summary>
    /// MP3 is decoded through the Windows ACM decoder; a WAV in a compressed format is converted to
    /// PCM so the wave output can play it.
    /// </summary>
    internal static WaveStream Open(string path)
    {
        if (Path.GetExtension(path).Equals(".mp3", StringComparison.OrdinalIgnoreCase))
            return new Mp3FileReaderBase(path, format => new AcmMp3FrameDecompressor(format));
        var wave = new WaveFileReader(path);
        if (wave.WaveFormat.Encoding is WaveFormatEncoding.Pcm or WaveFormatEncoding.IeeeFloat) return wave;
        try { return WaveFormatConversionStream.CreatePcmStream(wave); }
        catch { wave.Dispose(); throw; }
    }
}
