/*
 * Drives a Streamlabs replay buffer over a StreamlabsConnection: it reads and checks the chosen
 * output route, starts, stops and saves the replay, and reports its state. Each command re-reads
 * the streaming model through RequireRouteAsync. Any mismatch with the first accepted route sets
 * routeLost, which nothing here clears, so later calls refuse or report Unknown. Commands run one
 * at a time on the commands semaphore. A save waits for OnEvent, running on connection events, to
 * complete the shared ReplaySave with the written path, then checks the file's age and, with a
 * probe, its aspect ratio.
 */
using EvriTor.Core.Clips;
using EvriTor.Core.Obs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace EvriTor.Core.Streamlabs;
public sealed class StreamlabsCaptureBackend : ICaptureBackend
{
    private const string Streaming = "StreamingService", ReplayFileWrite = "replayBufferFileWrite", ReplayStatusChange = "replayBufferStatusChange";
    private static readonly TimeSpan SaveTimeout = TimeSpan.FromSeconds(30);
    private static readonly ObsAudioReadiness UncheckedAudio = new(ObsAudioState.Unknown, "Streamlabs recording audio can't be checked automatically.");
    /// <summary>
    /// Cap on distinct file paths kept in reportedPaths; reportedOrder holds the same paths oldest
    /// first, so the oldest can be evicted.
    /// </summary>
    private const int RememberedPaths = 64;
    private readonly StreamlabsConnection connection;
    private readonly StreamlabsOutputOrientation orientation;
    private readonly SemaphoreSlim commands = new(1);
    /// <summary>
    /// Guards activeSave and ReplaySave.Accepted, which both save calls and event callbacks touch.
    /// </summary>
    private readonly Lock saves = new();
    private readonly HashSet<string> reportedPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> reportedOrder = new();
    private StreamlabsOutputRoute? configuredRoute;
    /// <summary>
    /// Volatile because OnEvent reads and writes these flags on the connection's event path while
    /// commands run elsewhere.
    /// </summary>
    private volatile bool routeLost, startRequested, stopRequested;
    /// <summary>
    /// Replay timestamp seen just before startReplayBuffer; a Running state with this same
    /// timestamp still counts as Starting.
    /// </summary>
    private string? beforeStartTime;
    private bool startConfirmed;
    /// <summary>
    /// Optional measurer of a saved file's width and height; when set, routes must report positive
    /// dimensions and saves are aspect-checked.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<(int Width, int Height)>>? probe;
    private ReplaySave? activeSave;

    public StreamlabsCaptureBackend(StreamlabsConnection connection, StreamlabsOutputOrientation orientation = StreamlabsOutputOrientation.Horizontal, Func<string, CancellationToken, Task<(int Width, int Height)>>? probe = null) {
        // Rejects values cast from integers that aren't named members of the enum.
        if (!Enum.IsDefined(orientation)) throw new ArgumentOutOfRangeException(nameof(orientation));
        this.connection = connection; this.orientation = orientation; this.probe = probe;
        connection.EventReceived += OnEvent;
    }
    public string AppName => "Streamlabs";
    public bool IsConnected => connection.IsConnected && !routeLost;
    public static ReplayState ParseReplayState(string? value) => value switch { "offline" => ReplayState.Offline, "starting" => ReplayState.Starting, "running" => ReplayState.Running, "saving" => ReplayState.Saving, "stopping" => ReplayState.Stopping, _ => ReplayState.Unknown };
    public async Task<ReplayConfiguration> ReadReplayConfigurationAsync(CancellationToken cancellationToken = default) {
        RequireUnchanged();
        var settings = StreamlabsOutputSettings.Parse(await connection.InvokeAsync("SettingsService", "fetchSettingsFromObs", ["Output"], cancellationToken));
        var model = await connection.InvokeAsync(Streaming, "getModel", null, cancellationToken);
        var route = await StreamlabsOutputRoute.ReadAsync(connection, model, orientation, cancellationToken);
        // Settings, route and the other output's replay are all checked here; with a probe, a
        // route lacking a size is also refused, because the aspect check later divides by it.
        if (!settings.Supported || route is null || !route.Matches || !route.OtherReplayIdle(model) || (probe is not null && (route.Width <= 0 || route.Height <= 0))) throw new ObsException("Check the chosen Streamlabs output and replay settings, then retry setup. Vertical needs Dual Output, a signed-in protected-mode account, and AI Highlighter off.");
        // A second read that finds a different route poisons the backend instead of silently
        // switching outputs.
        if (configuredRoute is not null && configuredRoute != route) { routeLost = true; throw new ObsException("Streamlabs output changed. Reconnect to the selected output."); }
        configuredRoute = route;
        return new(settings.ReplayEnabled, settings.ReplaySeconds);
    }
    public async Task<ReplayState> ReadReplayStateAsync(CancellationToken cancellationToken = default) {
        if (routeLost) return ReplayState.Unknown;
        var model = await connection.InvokeAsync(Streaming, "getModel", null, cancellationToken);
        var route = await StreamlabsOutputRoute.ReadAsync(connection, model, orientation, cancellationToken);
        // Checked again because routeLost may be set by OnEvent or another call during the awaits
        // above.
        if (routeLost) return ReplayState.Unknown;
        if (route is not null && route.Matches && route.OtherReplayIdle(model) && (configuredRoute is null || configuredRoute == route)) return ConfirmedReplayState(route, model);
        routeLost = true; return ReplayState.Unknown;
    }
    public async Task<ReplayLengthSyncResult> SetReplayLengthAsync(int seconds, string? backupDirectory, CancellationToken cancellationToken = default) {
        // Length is validated before taking the lock, so bad input never waits on a running
        // command.
        ReplayLength.Validate(seconds); await commands.WaitAsync(cancellationToken);
        // The route is re-required after PrepareLengthAsync so that an output change during
        // preparation is not reported as Applied.
        try { if (!IsConnected || configuredRoute is null) return ReplayLengthSyncResult.Unavailable; await RequireRouteAsync(cancellationToken); var result = await StreamlabsSetup.PrepareLengthAsync(connection, backupDirectory, orientation, configuredRoute, seconds, cancellationToken); if (result == ObsPreparation.OutputsActive) return ReplayLengthSyncResult.OutputsActive; if (result != ObsPreparation.Ready) throw new ObsException("Check Streamlabs replay settings, then reconnect before changing clip length."); await RequireRouteAsync(cancellationToken); return ReplayLengthSyncResult.Applied; }
        finally { commands.Release(); }
    }
    /// <summary>
    /// Example: beforeStartTime "A", then a model showing Running with timestamp "A" or none gives
    /// Starting; a new timestamp "B" sets startConfirmed, and later Running reads pass straight
    /// through.
    /// </summary>
    private ReplayState ConfirmedReplayState(StreamlabsOutputRoute route, JsonElement model) { var state = route.Replay(model); if (startRequested && !startConfirmed && state == ReplayState.Running) { var now = route.ReplayTimestamp(model); if (now is null || now == beforeStartTime) return ReplayState.Starting; startConfirmed = true; } return state; }
    public async Task StartReplayAsync(CancellationToken cancellationToken = default) {
        await commands.WaitAsync(cancellationToken);
        // Recording must be idle and replay Offline before starting; the flags are set before the
        // invoke so a status event arriving during it is already attributed to this session.
        try { await connection.SubscribeAsync(Streaming, ReplayStatusChange, cancellationToken); var (route, model) = await RequireRouteAsync(cancellationToken); if (!StreamlabsOutputRoute.RecordingsIdle(model)) throw new ObsException("Finish recording in Streamlabs before starting replay. Starting replay can recreate its recording output."); if (route.Replay(model) != ReplayState.Offline) throw new ObsException("Streamlabs replay is already active or its state cannot be verified."); beforeStartTime = route.ReplayTimestamp(model); startRequested = true; startConfirmed = false; await connection.InvokeAsync(Streaming, "startReplayBuffer", null, cancellationToken); }
        finally { commands.Release(); }
    }
    public async Task StopReplayAsync(CancellationToken cancellationToken = default) {
        await commands.WaitAsync(cancellationToken);
        // Offline just clears the start flags; otherwise stopRequested makes OnEvent ignore the
        // stopping and offline events this call itself causes.
        try { var (route, model) = await RequireRouteAsync(cancellationToken); var state = route.Replay(model); if (state == ReplayState.Offline) { startRequested = false; startConfirmed = false; return; } CheckOwnership(true); if (state is not (ReplayState.Starting or ReplayState.Running)) throw new ObsException("Wait for Streamlabs replay to finish saving before stopping capture."); stopRequested = true; await connection.InvokeAsync(Streaming, "stopReplayBuffer", null, cancellationToken); startRequested = false; startConfirmed = false; }
        finally { stopRequested = false; commands.Release(); }
    }
    /// <summary>
    /// Throws when a start was requested but never confirmed, unless allowPendingStart, as
    /// StopReplayAsync passes so that a pending start can still be stopped.
    /// </summary>
    private void CheckOwnership(bool allowPendingStart = false) { RequireUnchanged(); if (!startRequested || startConfirmed || allowPendingStart) return; routeLost = true; throw new ObsException("Streamlabs replay changed outside this capture session. End capture locally, then check replay in Streamlabs before reconnecting."); }
    private async Task<(StreamlabsOutputRoute Route, JsonElement Model)> RequireRouteAsync(CancellationToken cancellationToken) {
        RequireUnchanged(); var model = await connection.InvokeAsync(Streaming, "getModel", null, cancellationToken); var route = await StreamlabsOutputRoute.ReadAsync(connection, model, orientation, cancellationToken);
        if (route is null || !route.Matches || !route.OtherReplayIdle(model) || (configuredRoute is not null && configuredRoute != route)) { routeLost = true; throw new ObsException("The Streamlabs replay output changed or another replay is active. End capture, check Horizontal/Vertical in Streamlabs, and reconnect. Vertical requires Dual Output and AI Highlighter off."); }
        // The first accepted route is kept, then the model is fetched again so another replay
        // starting between the two reads is still caught.
        configuredRoute ??= route; model = await connection.InvokeAsync(Streaming, "getModel", null, cancellationToken); if (!route.OtherReplayIdle(model)) { routeLost = true; throw new ObsException("Another Streamlabs replay became active. Check outputs before retrying."); } RequireUnchanged(); return (route, model);
    }
    private void RequireUnchanged() { if (routeLost) throw new ObsException("The Streamlabs replay output changed. Reconnect before capturing again."); }
    public async Task<string> SaveReplayAsync(CancellationToken cancellationToken = default) {
        // Waits zero time: a save during any other command fails at once rather than queueing.
        if (!await commands.WaitAsync(0, cancellationToken)) throw new ObsException("A replay operation is already in progress.");
        var save = new ReplaySave();
        // Only one save may be registered for OnEvent to complete.
        using (saves.EnterScope()) { if (activeSave is not null) throw new ObsException("A replay save is already in progress."); activeSave = save; }
        try {
            await connection.SubscribeAsync(Streaming, ReplayStatusChange, cancellationToken);
            await connection.SubscribeAsync(Streaming, ReplayFileWrite, cancellationToken);
            var (route, model) = await RequireRouteAsync(cancellationToken); var state = ConfirmedReplayState(route, model);
            if (state == ReplayState.Saving) throw new ObsException("Streamlabs is already saving a replay.");
            if (state != ReplayState.Running) throw new ObsException("Streamlabs replay capture isn't running.");
            // requestedAt is taken before sending, so the file-age check below allows only writes
            // from this request onward, less 50 ms.
            CheckOwnership(); var requestedAt = DateTime.UtcNow;
            // The callback marks the save accepted; OnEvent ignores file writes until then, so
            // paths reported earlier can't complete this save.
            await connection.SendRequestAsync(Streaming, "saveReplay", null, () => { using (saves.EnterScope()) save.Accepted = true; }, cancellationToken);
            // The 30-second limit covers waiting, the final route checks and the probe.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeout.CancelAfter(SaveTimeout);
            // Every 150 ms the route is re-checked while waiting. A closed connection rethrows
            // what Closed yields. Aspect example: route 1920x1080 and file 1280x720 give ratio
            // 1.0, within 2%; a 1080x1920 file gives about 0.32 and fails. A cancel from the
            // timeout, not the caller, becomes TimeoutException.
            try { while (!save.Completion.Task.IsCompleted) { var wait = await Task.WhenAny(save.Completion.Task, connection.Closed, Task.Delay(150, timeout.Token)).WaitAsync(timeout.Token); if (wait == connection.Closed) throw await connection.Closed; await RequireRouteAsync(timeout.Token); } await RequireRouteAsync(timeout.Token); var path = await save.Completion.Task; if (!Path.IsPathFullyQualified(path) || !File.Exists(path) || File.GetLastWriteTimeUtc(path) < requestedAt.AddMilliseconds(-50)) throw new ObsException("Streamlabs reported an old or unavailable replay file. Mark the clip again after checking the chosen output."); if (probe is not null) { var measured = await probe(path, timeout.Token); if (route.Width <= 0 || route.Height <= 0 || measured.Width <= 0 || measured.Height <= 0 || Math.Abs((double)measured.Width / measured.Height / (route.Width / (double)route.Height) - 1) > .02) throw new ObsException("The saved replay aspect does not match the chosen Streamlabs output. Check Horizontal/Vertical and keep any recording rescale proportional, then mark the clip again."); await RequireRouteAsync(timeout.Token); } RequireUnchanged(); return path; } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { throw new TimeoutException("Streamlabs did not report a saved replay in time."); }
        } catch (TimeoutException) { throw new TimeoutException("Streamlabs did not report a saved replay in time."); }
        finally { using (saves.EnterScope()) activeSave = null; commands.Release(); }
    }
    public Task<ObsAudioReadiness> CheckAudioAsync(CancellationToken cancellationToken = default) => Task.FromResult(UncheckedAudio);
    /// <summary>
    /// Unhooks the handler before disposing the connection, so no event reaches this instance
    /// during disposal.
    /// </summary>
    public ValueTask DisposeAsync() { connection.EventReceived -= OnEvent; return connection.DisposeAsync(); }
    /// <summary>
    /// An outside stop or offline status after a start marks the route lost and fails any active
    /// save. For file writes, each non-blank path is remembered even without an accepted save. A
    /// repeated path completes nothing and the save keeps waiting; a blank or non-string path fails
    /// an accepted save.
    /// </summary>
    private void OnEvent(string key, JsonElement data) { if (connection.IsSubscription(key, Streaming, ReplayStatusChange)) { if (startRequested && !stopRequested && data.ValueKind == JsonValueKind.String && data.GetString() is "stopping" or "offline") { routeLost = true; using (saves.EnterScope()) activeSave?.Fail(new ObsException("Streamlabs replay stopped or restarted outside this capture session. Reconnect before capturing again.")); } return; } if (!connection.IsSubscription(key, Streaming, ReplayFileWrite)) return; var path = data.ValueKind == JsonValueKind.String ? data.GetString() : null; var valid = !string.IsNullOrWhiteSpace(path); using (saves.EnterScope()) { var completed = valid && Remember(path!); var currentSave = activeSave; if (currentSave?.Accepted != true) return; if (completed) currentSave.Completion.TrySetResult(path!); else if (!valid) currentSave.Fail(new ObsException("Streamlabs finished saving but did not report a file.")); } }
    /// <summary>
    /// Returns false for a path already reported. Example: after 64 distinct paths, adding a 65th
    /// evicts the first, which could then count as new again.
    /// </summary>
    private bool Remember(string path) { if (!reportedPaths.Add(path)) return false; reportedOrder.Enqueue(path); if (reportedOrder.Count > RememberedPaths) reportedPaths.Remove(reportedOrder.Dequeue()); return true; }
    /// <summary>
    /// Continuations run asynchronously so completing from an event doesn't run the saver inline
    /// under the lock; reading Exception marks a failure observed even if nobody awaits it.
    /// </summary>
    private sealed class ReplaySave { public bool Accepted { get; set; } public TaskCompletionSource<string> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously); public void Fail(Exception error) { Completion.TrySetException(error); _ = Completion.Task.Exception; } }
}
