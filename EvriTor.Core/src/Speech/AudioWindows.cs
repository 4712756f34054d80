namespace EvriTor.Core.Speech;

public static class AudioFormat
{
    /// <summary>16 kHz mono 16-bit PCM, the format whisper.cpp expects.</summary>
    public const int BytesPerSecond = 32_000;
}

/// <summary>A slice of microphone audio and where it starts in the stream, in seconds.</summary>
public sealed record AudioWindow(byte[] Pcm, double Offset);

/// <summary>Cuts a live PCM stream into overlapping windows, one every step.</summary>
public sealed class AudioWindows
{
    private readonly int window;
    private readonly int step;
    private readonly List<byte> buffer = [];
    private long offset;
    private bool emitted;

    public AudioWindows(int windowSeconds, int stepSeconds)
    {
        window = windowSeconds * AudioFormat.BytesPerSecond;
        step = stepSeconds * AudioFormat.BytesPerSecond;
    }

    public IReadOnlyList<AudioWindow> Add(ReadOnlySpan<byte> pcm)
    {
        buffer.AddRange(pcm);
        var ready = new List<AudioWindow>();
        while (buffer.Count >= window)
        {
            ready.Add(new AudioWindow(buffer.GetRange(0, window).ToArray(), (double)offset / AudioFormat.BytesPerSecond));
            buffer.RemoveRange(0, step);
            offset += step;
            emitted = true;
        }
        return ready;
    }

    /// <summary>
    /// The trailing audio as one shorter window, or null when every byte of it was already in a
    /// full window (only the overlap remains).
    /// </summary>
    public AudioWindow? Finish()
    {
        if (buffer.Count <= (emitted ? window - step : 0)) return null;
        var final = new AudioWindow([.. buffer], (double)offset / AudioFormat.BytesPerSecond);
        buffer.Clear();
        return final;
    }
}

/// <summary>
/// Windows waiting for recognition. Added under the processor's lock but taken by its worker, so
/// it locks itself.
/// </summary>
public sealed class PendingAudio
{
    private readonly double seconds;
    private readonly Queue<AudioWindow> queue = new();

    public PendingAudio(double seconds) => this.seconds = seconds;

    /// <summary>
    /// Waiting audio is the stream span from the oldest window's start to the newest window's end.
    /// Past the limit the oldest windows go; returns the seconds of audio no kept window covers.
    /// </summary>
    public double Add(AudioWindow window)
    {
        lock (queue)
        {
            queue.Enqueue(window);
            var end = window.Offset + (double)window.Pcm.Length / AudioFormat.BytesPerSecond;
            var dropped = 0.0;
            while (queue.Count > 1 && end - queue.Peek().Offset > seconds)
            {
                var old = queue.Dequeue();
                dropped += queue.Peek().Offset - old.Offset;
            }
            return dropped;
        }
    }

    public AudioWindow? Take()
    {
        lock (queue) return queue.TryDequeue(out var window) ? window : null;
    }
}
