namespace EvriTor.App;

using System.Linq;
using NAudio.Wave;
using EvriTor.Core.Speech;
using System.IO;

internal sealed class GeneratedVoiceInput : IWaveIn
{
    string path;
    bool recording;
    // The generated wave plays as the 16 kHz 16-bit mono audio the real microphone is opened with.
    public GeneratedVoiceInput(string path) { this.path = path; WaveFormat = new(16_000, 16, 1); }
    public WaveFormat WaveFormat { get; set; }
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;
    public void StartRecording() => recording = true;
    public void StopRecording() { recording = false; RecordingStopped?.Invoke(this, new StoppedEventArgs(null)); }
    public void Dispose() => recording = false;

    public void Feed(double? seconds = null)
    {
        if (!recording) throw new IOException("Test input is not listening.");
        var data = Transcription.PcmFromWave(File.ReadAllBytes(path));
        if (seconds is double length) data = data.Take((int)(length * AudioFormat.BytesPerSecond)).ToArray();
        DataAvailable?.Invoke(this, new WaveInEventArgs(data, data.Length));
    }

    public void Fail() => RecordingStopped?.Invoke(this, new StoppedEventArgs(new IOException("Generated microphone disconnect")));
}
