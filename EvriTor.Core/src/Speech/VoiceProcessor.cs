/*
 * Turns a stream of PCM audio into spoken commands in the background. Add cuts audio into
 * overlapping windows and queues them, and a one-slot channel wakes a worker that drains the
 * queue. The worker sends each window to the recognizer, lets the tracker pick out commands, and
 * cues those that are not too stale. FinishAsync flushes the last partial window and waits with a
 * timeout, while DisposeAsync cancels at once. The gate lock guards the windows, the byte and drop
 * counters and the completed flag that Add and the worker share.
 */
using System.Runtime.ExceptionServices;
using System.Threading.Channels;

namespace EvriTor.Core.Speech;

public sealed record VoiceFeedback(string Status, string Heard = "", string Warning = "");

public sealed class VoiceProcessor : IAsyncDisposable
{
    private readonly AudioWindows windows;
    private readonly Func<byte[], CancellationToken, Task<SpeechResult>> recognize;
    private readonly Func<CueSpan, CancellationToken, Task> cue;
    private readonly Action<VoiceFeedback> report;
    private readonly object gate = new();
    private readonly PendingAudio pending = new(8);
    private readonly CueTracker tracker = new();
    /// <summary>
    /// A one-slot channel that drops extra writes turns any burst of Adds into a single wake-up,
    /// since the worker drains every pending window per signal.
    /// </summary>
    private readonly Channel<bool> signal = Channel.CreateBounded<bool>(new BoundedChannelOptions(1)
    {
        FullMode = BoundedChannelFullMode.DropWrite,
        SingleReader = true
    });

    private readonly CancellationTokenSource cancellation = new();
    private readonly Task worker;
    private long receivedBytes;
    private double droppedSeconds;
    private bool completed;
    private string heard = "";
    private string warning = "";

    public bool StopTimedOut { get; private set; }

    public Task Completion => worker;

    public VoiceProcessor(
        Func<byte[], CancellationToken, Task<SpeechResult>> recognize,
        Func<CueSpan, CancellationToken, Task> cue,
        Action<VoiceFeedback> report,
        int windowSeconds = 3,
        int stepSeconds = 2)
    {
        // With 3 and 2, a window starts every 2 s and spans 3 s, overlapping by 1 s; a step larger
        // than the window would leave audio unheard.
        if (windowSeconds < 1 || stepSeconds < 1 || stepSeconds > windowSeconds)
            throw new ArgumentOutOfRangeException(nameof(stepSeconds), "Audio windows must overlap or meet without gaps.");
        this.recognize = recognize;
        this.cue = cue;
        this.report = report;
        windows = new AudioWindows(windowSeconds, stepSeconds);
        worker = Task.Run(RunAsync);
    }

    public void Add(ReadOnlySpan<byte> pcm)
    {
        lock (gate)
        {
            // Once finishing or disposing has begun, further audio is discarded.
            if (completed) return;
            receivedBytes += pcm.Length;
            foreach (var ready in windows.Add(pcm)) Queue(ready);
        }
    }

    private void Queue(AudioWindow window)
    {
        // The pending queue returns how many seconds of waiting audio it dropped to make room.
        var dropped = pending.Add(window);
        droppedSeconds += dropped;
        if (dropped > 0) Report("Listening is falling behind…");
        // A failed write is harmless: either a wake-up is already pending or the channel is
        // complete.
        signal.Writer.TryWrite(true);
    }

    private void Report(string status)
    {
        double dropped;
        lock (gate) dropped = droppedSeconds;
        report(new VoiceFeedback(status, heard,
            dropped > 0 ? $"Listening fell behind: {dropped:0.0}s of waiting audio skipped. Use Mark clip if this continues." : warning));
    }

    private async Task RunAsync()
    {
        try
        {
            // The loop ends once the writer is completed and the last signal is read, which lets
            // FinishAsync's await return after the final drain.
            await foreach (var _ in signal.Reader.ReadAllAsync(cancellation.Token))
            {
                AudioWindow? window;
                while ((window = pending.Take()) != null)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    Report("Checking speech…");
                    var result = await recognize(window.Pcm, cancellation.Token);
                    // Checked again after recognition so a result that arrives after cancellation
                    // is not acted on.
                    cancellation.Token.ThrowIfCancellationRequested();
                    if (!string.IsNullOrWhiteSpace(result.Text))
                        heard = result.Text.Length > 240 ? result.Text[..240] + "…" : result.Text;
                    foreach (var command in tracker.Accept(window, result))
                    {
                        long received;
                        lock (gate) received = receivedBytes;
                        // Lag is the seconds received so far minus the command's end, e.g. 20 s
                        // received with a command ending at 11 s is 9 s late, so it is skipped.
                        if ((double)received / AudioFormat.BytesPerSecond - command.End > 8)
                        {
                            warning = "A command was too late to save reliably. Use Mark clip while speech catches up.";
                            continue;
                        }
                        await cue(command, cancellation.Token);
                    }
                    Report("Listening for ‘evritor’.");
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
    }

    public async Task FinishAsync(TimeSpan? timeout = null)
    {
        lock (gate)
        {
            if (!completed)
            {
                completed = true;
                var final = windows.Finish();
                if (final != null) Queue(final);
                // Completing inside the lock, after setting completed, means no Add can queue a
                // window once the channel is closed.
                signal.Writer.TryComplete();
            }
        }
        Report("Finishing listening…");
        // The timer cancels the worker only if it is still running when the default 8 s or given
        // timeout elapses.
        cancellation.CancelAfter(timeout ?? TimeSpan.FromSeconds(8));
        await worker;
        // Any requested cancellation by this point is read as the stop having timed out.
        StopTimedOut = cancellation.IsCancellationRequested;
        if (StopTimedOut) Report("Stopped. Final speech check timed out; a last command may have been missed.");
    }

    public async ValueTask DisposeAsync()
    {
        lock (gate)
        {
            completed = true;
            signal.Writer.TryComplete();
        }
        cancellation.Cancel();
        // The source is disposed only after the worker ends, so its token is not used after
        // disposal.
        try { await worker; }
        finally { cancellation.Dispose(); }
    }
}
