/*
 * Captures 16-bit mono microphone audio through NAudio and hands each buffer to a VoiceProcessor,
 * which runs recognition on a live speech session and publishes feedback. The DataAvailable
 * callback also updates the level, peak and clipping counters that the warning and test-summary
 * properties read. StartAsync opens the session before the capture is built. FinishAsync drains
 * pending audio. DisposeAsync stops the device and releases the session last.
 */
using EvriTor.Core.Speech;
using EvriTor.Core.Telemetry;
using NAudio.Wave;

namespace EvriTor.App;

internal sealed class VoiceCapture : IAsyncDisposable
{
    private readonly IWaveIn input;
    private readonly LiveSpeechSession session;
    private readonly VoiceProcessor processor;
    /// <summary>
    /// Completed by RecordingStopped; asynchronous continuations keep awaiters off the NAudio
    /// callback thread.
    /// </summary>
    private readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private float level;
    private bool disposed;
    private long samples;
    private long clipped;
    private double peak;
    private volatile VoiceFeedback feedback = new("Listening for ‘evritor’.", "", "");
    private readonly ListeningHealth health = new();

    public double Level => level;
    /// <summary>
    /// Until the session is ready, its own status text replaces the processor's status.
    /// </summary>
    public VoiceFeedback Feedback => session.Ready ? feedback : feedback with { Status = session.Status };
    public bool StopTimedOut => processor.StopTimedOut;
    public bool IsRunning => session.Ready && !disposed && !stopped.Task.IsCompleted && !processor.Completion.IsCompleted;
    public bool IsHealthy => IsRunning && health.IsHealthy;

    public static IReadOnlyList<string> Microphones()
    {
        try { return [.. Enumerable.Range(0, WaveInEvent.DeviceCount).Select(index => WaveInEvent.GetCapabilities(index).ProductName)]; }
        catch { return []; }
    }

    public static async Task<VoiceCapture> StartAsync(
        int device,
        Transcription transcription,
        Func<CueSpan, CancellationToken, Task> cue,
        Action<string> error,
        Action<string> status,
        CancellationToken token,
        IWaveIn? testInput = null)
    {
        var session = await transcription.OpenLiveSessionAsync(status, token);
        // If construction throws, the already-open session is disposed before rethrowing.
        try { return new VoiceCapture(device, session, cue, error, testInput); }
        catch { await session.DisposeAsync(); throw; }
    }

    private VoiceCapture(int device, LiveSpeechSession session, Func<CueSpan, CancellationToken, Task> cue, Action<string> error, IWaveIn? testInput)
    {
        this.session = session;
        // At 16 kHz with 100 ms buffers, each callback carries about 1,600 samples (3,200 bytes).
        input = testInput ?? new WaveInEvent { DeviceNumber = device, WaveFormat = new(16_000, 16, 1), BufferMilliseconds = 100 };
        // Health is marked after each recognized chunk. The processor's feedback overwrites the
        // volatile field.
        processor = new(async (audio, token) => { var result = await session.RecognizeAsync(audio, token); health.AudioProcessed(); return result; }, cue, value => feedback = value);
        input.DataAvailable += (_, args) =>
        {
            if (args.BytesRecorded > 0) health.AudioReceived();
            var loudest = 0d;
            // Steps two bytes per sample. The index + 1 check skips a trailing odd byte.
            for (var index = 0; index + 1 < args.BytesRecorded; index += 2)
            {
                // Widening to int before Abs lets -32768 become 1.0 without overflow. A sample of
                // 16384 gives 0.5.
                var sample = Math.Abs((int)BitConverter.ToInt16(args.Buffer, index)) / 32_768d;
                loudest = Math.Max(loudest, sample);
                if (sample >= 0.99) Interlocked.Increment(ref clipped);
            }
            level = (float)loudest;
            peak = Math.Max(peak, loudest);
            Interlocked.Add(ref samples, args.BytesRecorded / 2);
            processor.Add(args.Buffer.AsSpan(0, args.BytesRecorded));
        };
        input.RecordingStopped += (_, args) =>
        {
            stopped.TrySetResult();
            if (args.Exception is not null && !disposed) error("Microphone stopped. Check Windows microphone access and reconnect.");
        };
        // Reports a processor fault unless disposal is underway.
        _ = ObserveAsync(error);
        try { input.StartRecording(); }
        catch { input.Dispose(); _ = processor.DisposeAsync(); throw; }
    }

    private async Task ObserveAsync(Action<string> error)
    {
        try { await processor.Completion; }
        catch (Exception e) { if (!disposed) error("Voice capture paused: " + e.Message); }
    }

    /// <summary>
    /// Needs over one second of audio (16,000 samples) and over 1% clipped. For example, 300
    /// clipped samples of 20,000 is 1.5%, which warns.
    /// </summary>
    public string InputWarning => samples > 16_000 && (double)clipped / samples > .01 ? "Microphone is clipping. Lower its input volume." : "";
    public string TestSummary => peak is < .001 ? "No clear microphone input. Check the selected device and Windows microphone access." : peak < .01 ? "Microphone input is quiet. Move closer or raise its input volume." : InputWarning is { Length: > 0 } warning ? warning : "Microphone input is reaching the app.";

    public async Task FinishAsync()
    {
        input.StopRecording();
        // If no stop arrives within two seconds, WaitAsync throws TimeoutException and
        // processor.FinishAsync is not reached.
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(2));
        await processor.FinishAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        // Set first so the stop and fault handlers stay silent during teardown.
        disposed = true;
        try
        {
            input.StopRecording();
            input.Dispose();
            // A processor exception is swallowed only when Completion is faulted. Either way, the
            // finally block still disposes the session.
            try { await processor.DisposeAsync(); }
            catch when (processor.Completion.IsFaulted) { }
        }
        finally { await session.DisposeAsync(); }
    }
}
