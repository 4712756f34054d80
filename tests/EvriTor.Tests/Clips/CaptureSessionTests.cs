/*
 * Exercises CaptureSession's rules for attaching, starting, stopping, marking, retrying and
 * setting the replay length. A scripted Backend plays the capture app, and a real ClipStore lives
 * in a temporary directory. The test class is the session's clip validator and returns the
 * duration field. A TestClock fixed at the Unix epoch is advanced by hand, so marks land inside or
 * outside the two-second repeat window. Backend records every start, stop, length change and
 * dispose in Calls, and tests compare that list to see which calls the session made and in what
 * order.
 */
using EvriTor.Core;
using EvriTor.Core.Clips;
using EvriTor.Core.Obs;

namespace EvriTor.Tests.Clips;

/// <summary>CaptureSession's state rules over a real ClipStore, with the capture app played by the test.</summary>
public sealed class CaptureSessionTests : IDisposable, IClipValidator
{
    readonly string directory = Directory.CreateTempSubdirectory("evritor-session-").FullName;
    readonly TestClock clock = new(DateTimeOffset.UnixEpoch);
    readonly ClipStore store;
    /// <summary>
    /// ValidateAsync returns this as every imported clip's duration; setting it to NaN forces the
    /// unplayable case.
    /// </summary>
    double duration = 2.5;

    public CaptureSessionTests()
    {
        store = new ClipStore(Path.Combine(directory, "library.sqlite"));
        store.Initialize();
    }

    public void Dispose() => Directory.Delete(directory, true);

    public Task<double> ValidateAsync(string path, CancellationToken cancellationToken) => Task.FromResult(duration);

    string Library => Path.Combine(directory, "Library");

    /// <summary>
    /// Passing the test clock lets the test, not the wall clock, decide when marks happen.
    /// </summary>
    CaptureSession Session() => new(store, Library, this, clock);

    sealed class Backend : ICaptureBackend
    {
        /// <summary>
        /// Replay enabled with a 30-second length, a configuration that AttachAsync accepts.
        /// </summary>
        public ReplayConfiguration Configuration { get; set; } = new(true, 30);
        public ReplayState State { get; set; } = ReplayState.Offline;
        /// <summary>
        /// By default saving throws, so a mark the test has not set up fails.
        /// </summary>
        public Func<string> Save { get; set; } = () => throw new ObsException("No replay.");
        public Exception? StartFailure { get; set; }
        public bool KeepsLength { get; set; } = true;
        public bool Connected { get; set; } = true;
        /// <summary>What reading the replay state or stopping it throws, after the stop has run.</summary>
        public Exception? Failure { get; set; }
        public Action? Stopping { get; set; }
        public List<string> Calls { get; } = [];
        public string AppName => "OBS";
        /// <summary>
        /// Disposing the backend counts as disconnecting, as does clearing Connected.
        /// </summary>
        public bool IsConnected => Connected && !Calls.Contains("dispose");
        public Task<ReplayConfiguration> ReadReplayConfigurationAsync(CancellationToken cancellationToken = default) => Task.FromResult(Configuration);
        public Task<ReplayState> ReadReplayStateAsync(CancellationToken cancellationToken = default) => Failure is null ? Task.FromResult(State) : throw Failure;
        public Task StartReplayAsync(CancellationToken cancellationToken = default)
        {
            Calls.Add("start");
            // State turns Running before StartFailure is thrown, so a failed start leaves replay
            // on for the session to roll back.
            State = ReplayState.Running;
            return StartFailure is null ? Task.CompletedTask : throw StartFailure;
        }
        public Task StopReplayAsync(CancellationToken cancellationToken = default)
        {
            Calls.Add("stop");
            Stopping?.Invoke();
            // Stopping has already run at this point, so a test can drop the connection in the
            // middle of a failing stop.
            if (Failure is not null) throw Failure;
            State = ReplayState.Offline;
            return Task.CompletedTask;
        }
        public Task<string> SaveReplayAsync(CancellationToken cancellationToken = default) => Task.FromResult(Save());
        public Task<ObsAudioReadiness> CheckAudioAsync(CancellationToken cancellationToken = default) => Task.FromResult(ObsAudioReadiness.Unknown);
        public Task<ReplayLengthSyncResult> SetReplayLengthAsync(int seconds, string backupDirectory, CancellationToken cancellationToken = default)
        {
            Calls.Add("length " + seconds);
            // With KeepsLength off, the configuration keeps its old length, so a re-read shows the
            // change did not take.
            if (KeepsLength) Configuration = Configuration with { Seconds = seconds };
            return Task.FromResult(ReplayLengthSyncResult.Applied);
        }
        public ValueTask DisposeAsync() { Calls.Add("dispose"); return ValueTask.CompletedTask; }
    }

    [Fact]
    public async Task AttachNeedsReplayAndStartOrStopTouchesOnlyTheReplayItStarted()
    {
        await using var capture = Session();
        // A disabled replay and a zero length are both refused.
        foreach (var unready in new[] { new ReplayConfiguration(false, 30), new ReplayConfiguration(true, 0) })
        {
            var refused = new Backend { Configuration = unready };
            await Assert.ThrowsAsync<ObsException>(() => capture.AttachAsync(refused));
            // A refused backend is disposed, and the session stays disconnected.
            Assert.Equal(("dispose", false), (string.Join(",", refused.Calls), capture.IsConnected));
        }

        var backend = new Backend { Configuration = new(true, 45), StartFailure = new ObsException("Output failed.") };
        await capture.AttachAsync(backend);
        // Three attaches so far, two of them refused, leave ConnectionGeneration at 3.
        // ReplaySeconds comes from the backend's 45-second configuration.
        Assert.Equal((true, 45, 3), (capture.IsConnected, capture.ReplaySeconds, capture.ConnectionGeneration));
        // A failed start rolls back the replay it turned on.
        await Assert.ThrowsAsync<ObsException>(capture.StartAsync);
        Assert.Equal(("start,stop", false), (string.Join(",", backend.Calls), capture.IsLive));

        backend.StartFailure = null;
        await capture.StartAsync();
        var other = new Backend();
        // Attaching a second backend while capture is live is refused, and only the newcomer is
        // disposed.
        await Assert.ThrowsAsync<ObsException>(() => capture.AttachAsync(other));
        Assert.Equal(["dispose"], other.Calls);
        // Replay stopped in OBS itself ends capture here, and then it is no longer this session's to stop.
        backend.State = ReplayState.Offline;
        await capture.RefreshAsync();
        Assert.Equal((false, "OBS replay capture stopped. Start listening again when you’re ready."), (capture.IsLive, capture.Status));

        backend.State = ReplayState.Running;
        // Replay is already running here, so capture starts without a start call, and StopAsync
        // leaves the replay running. Calls therefore stays at start, stop, start.
        await capture.StartAsync();
        await capture.StopAsync();
        Assert.Equal(("start,stop,start", false), (string.Join(",", backend.Calls), capture.IsLive));
    }

    [Fact]
    public async Task ASlowAnswerKeepsCaptureButAConnectionLostWhileStoppingEndsItLocally()
    {
        await using var capture = Session();
        var backend = new Backend();
        await capture.AttachAsync(backend);
        await capture.StartAsync();
        // A timeout while reading state counts as a slow answer, not a lost connection.
        backend.Failure = new TimeoutException();
        await capture.RefreshAsync();
        Assert.Equal((true, true, "Waiting for OBS to respond. Check its window if capture is taking longer."), (capture.IsLive, capture.IsConnected, capture.Status));

        // A stop OBS refuses while still connected leaves capture running for the user to check.
        backend.Failure = new ObsException("OBS is busy.");
        await Assert.ThrowsAsync<ObsException>(capture.StopAsync);
        Assert.True(capture.IsLive);
        // Dropping the connection inside the stop turns the same refusal into a local end of
        // capture.
        backend.Stopping = () => backend.Connected = false;
        await Assert.ThrowsAsync<ObsException>(capture.StopAsync);
        Assert.Equal((false, false, "Capture ended locally. Check replay in OBS, then reconnect to the chosen output."), (capture.IsLive, capture.IsConnected, capture.Status));
    }

    [Fact]
    public async Task MarksNeedLiveCaptureIgnoreDoublePressesAndKeepEveryFailureInTheLibrary()
    {
        await using var capture = Session();
        var backend = new Backend { State = ReplayState.Running };
        await capture.AttachAsync(backend);
        // Marking before StartAsync throws and stores nothing, even though the app's replay is
        // running.
        await Assert.ThrowsAsync<ObsException>(() => capture.MarkAsync("button"));
        Assert.Empty(store.List());
        await capture.StartAsync();
        var accepted = 0;
        // Counts every accepted mark, including marks whose import fails afterwards.
        capture.MarkAccepted += _ => accepted++;

        var replay = Path.Combine(directory, "Replay 1.mkv");
        File.WriteAllText(replay, "video");
        backend.Save = () => replay;
        var clip = (await capture.MarkAsync("voice"))!;
        // The clip is copied into Library under its id with the source's .mkv extension, and its
        // duration is the validator's 2.5.
        Assert.Equal(("ready", replay, Path.Combine(Library, clip.Id + ".mkv"), 2.5), (clip.Status, clip.SourcePath, clip.FilePath, clip.Duration));
        // A second press within two seconds is the same moment.
        Assert.Null(await capture.MarkAsync("button"));

        async Task<ClipRecord> FailedAsync(Func<string> save, string error)
        {
            // Moving the clock two seconds puts each mark outside the repeat window, so each one
            // is a new moment.
            clock.Advance(2);
            backend.Save = save;
            Assert.Equal(error, (await Assert.ThrowsAnyAsync<Exception>(() => capture.MarkAsync("button"))).Message);
            // Relies on the newest record being first in store.List().
            var failed = store.List().First();
            Assert.Equal(("failed", error, "Clip was not saved to Library. See Library for the error and recovery options."), (failed.Status, failed.Error, capture.Status));
            return failed;
        }
        var missing = Path.Combine(directory, "Replay 2.mp4");
        // The reported path does not exist, so the record keeps it as the source but gets no
        // library file.
        var later = await FailedAsync(() => missing, "OBS reported a replay, but its file is missing or empty.");
        Assert.Equal((missing, null), (later.SourcePath, later.FilePath));
        // A bare relative name is treated as missing too, even though a file with that name exists
        // in the test directory.
        await FailedAsync(() => "Replay 1.mkv", "OBS reported a replay, but its file is missing or empty.");
        await FailedAsync(() => throw new ObsException("OBS did not save."), "OBS did not save.");
        // When the save itself throws, there is no reported path to keep.
        Assert.Null(store.List().First().SourcePath);
        File.WriteAllText(Path.Combine(directory, "Replay 3.avi"), "video");
        // The .avi file exists, but its format is refused.
        await FailedAsync(() => Path.Combine(directory, "Replay 3.avi"), "This replay format is not supported by the preview.");
        duration = double.NaN;
        await FailedAsync(() => replay, "The replay has no playable video duration.");
        // Library holds only the first clip's copy; none of the failures left a file there.
        Assert.Single(Directory.GetFiles(Library));
        // One successful mark plus five failed ones make six; the ignored repeat press did not
        // count.
        Assert.Equal(6, accepted);

        // The replay OBS reported late is imported again under the failed clip's id.
        File.WriteAllText(missing, "video");
        duration = 3;
        // Retry imports the earlier reported source into Library under the failed clip's id, with
        // the new 3-second duration.
        await capture.RetryAsync(later);
        Assert.Equal(("ready", Path.Combine(Library, later.Id + ".mp4"), 3.0), store.List().Single(item => item.Id == later.Id) is var retried ? (retried.Status, retried.FilePath, retried.Duration) : default);
        // Retrying the first clip, which is already ready, throws IOException.
        await Assert.ThrowsAsync<IOException>(() => capture.RetryAsync(clip));
    }

    [Fact]
    public async Task ReplayLengthIsCheckedBoundedAndShownOnlyOnceTheAppConfirmsIt()
    {
        // Accepted lengths are whole numbers from 5 to 600, and surrounding spaces are allowed. A
        // sign or a decimal point is refused.
        Assert.Equal([false, true, true, false, false, false], new[] { "4", " 5 ", "600", "601", "+30", "30.0" }.Select(text => ReplayLength.TryParse(text, out _)));
        await using var capture = Session();
        // An out-of-range length is refused even with no backend attached. An in-range length with
        // no backend returns Unavailable.
        await Assert.ThrowsAsync<InvalidDataException>(() => capture.SyncReplayLengthAsync(601, directory));
        Assert.Equal(ReplayLengthSyncResult.Unavailable, await capture.SyncReplayLengthAsync(5, directory));

        var backend = new Backend();
        await capture.AttachAsync(backend);
        // The re-read configuration confirms 600, so ReplaySeconds shows it.
        Assert.Equal((ReplayLengthSyncResult.Applied, 600), (await capture.SyncReplayLengthAsync(600, directory), capture.ReplaySeconds));
        backend.KeepsLength = false;
        // The app took the call, but its configuration still says 600. The change stays
        // unconfirmed, and ReplaySeconds stays at 600.
        await Assert.ThrowsAsync<ObsException>(() => capture.SyncReplayLengthAsync(90, directory));
        Assert.Equal(600, capture.ReplaySeconds);
        // Too short, so it is refused without reaching the backend, as Calls shows.
        await Assert.ThrowsAsync<InvalidDataException>(() => capture.SyncReplayLengthAsync(4, directory));
        await capture.StartAsync();
        // While capture is live, the length is left alone and the backend is not called.
        Assert.Equal(ReplayLengthSyncResult.OutputsActive, await capture.SyncReplayLengthAsync(60, directory));
        Assert.Equal(["length 600", "length 90", "start"], backend.Calls);
    }
}
