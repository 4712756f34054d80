/*
 * Drives one capture app connection through attach, start, mark and stop, and turns each mark into
 * a clip copied into the library folder. A single-slot semaphore serialises the operations. Most
 * calls try it without waiting and then return, report busy or throw, while StopAsync and
 * CheckAudioAsync wait their turn. MarkAsync asks the backend to save its replay and records
 * progress in ClipStore, then ImportAsync copies, validates and completes the clip. RetryAsync
 * repeats that import for a failed clip, and Notify sets Status and raises Changed for listeners.
 */
using EvriTor.Core.Obs;

namespace EvriTor.Core.Clips;

public sealed class CaptureSession : IAsyncDisposable
{
    private readonly ClipStore store;
    private readonly string libraryDirectory;
    private readonly IClipValidator validator;
    private readonly Telemetry.ProductTelemetry? telemetry;
    private readonly TimeProvider time;
    /// <summary>
    /// Held by one operation at a time; WaitAsync(0) tries it without blocking, so a second caller
    /// backs off instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1);
    private ICaptureBackend? connection;
    /// <summary>
    /// True only when StartAsync itself started the replay buffer from Offline, so StopAsync stops
    /// only replay it started and leaves a buffer already running in the app alone.
    /// </summary>
    private bool ownsReplay;
    /// <summary>
    /// Set once the replay configuration checks out during attach, cleared on detach, disconnect or
    /// failure, and combined with the backend's own flag in IsConnected.
    /// </summary>
    private bool ready;
    /// <summary>
    /// MinValue lets the first mark pass the two-second spacing check in MarkAsync.
    /// </summary>
    private DateTimeOffset lastMark = DateTimeOffset.MinValue;
    public int ReplaySeconds { get; private set; } = 30;
    /// <summary>
    /// Increases on every attach attempt, including failed ones, and on every detach, so a holder
    /// of an older value can tell the backend was replaced.
    /// </summary>
    public int ConnectionGeneration { get; private set; }
    public bool IsLive { get; private set; }
    public bool IsConnected => ready && (connection?.IsConnected ?? false);
    public string AppName => connection?.AppName ?? "OBS";
    public bool Busy { get; private set; }
    public ObsAudioReadiness Audio { get; private set; } = ObsAudioReadiness.Unknown;
    public string Status { get; private set; } = "Set up OBS to start saving live moments.";
    public event Action? Changed;
    public event Action<string>? MarkAccepted;
    public CaptureSession(ClipStore store, string libraryDirectory, IClipValidator validator, TimeProvider? clock = null, Telemetry.ProductTelemetry? telemetry = null)
    {
        this.store = store;
        this.libraryDirectory = libraryDirectory;
        this.validator = validator;
        this.telemetry = telemetry;
        time = clock ?? TimeProvider.System;
    }

    private void Notify(string status)
    {
        Status = status;
        Changed?.Invoke();
    }

    public Task AttachAsync(IObsConnection next)
        => AttachAsync(new ObsCaptureBackend(next));

    public async Task AttachAsync(ICaptureBackend next)
    {
        // Short-circuiting means the semaphore is tried only when not live and not busy; the
        // incoming backend is disposed on each rejected call because the session never took it
        // over.
        if (IsLive || Busy || !await operation.WaitAsync(0))
        {
            await next.DisposeAsync();
            throw new ObsException("Stop capture or wait for the current operation before changing the " + next.AppName + " connection.");
        }
        Busy = true;
        ready = false;
        Audio = ObsAudioReadiness.Unknown;
        try
        {
            // The previous backend is disposed first; if reading configuration or audio then
            // fails, the new one is disposed too and the session is left with no connection.
            if (connection is not null) await connection.DisposeAsync();
            connection = next;
            ConnectionGeneration++;
            ownsReplay = false;
            var configuration = await connection.ReadReplayConfigurationAsync();
            ReplaySeconds = configuration.Seconds;
            if (!configuration.Enabled || ReplaySeconds <= 0)
                throw new ObsException(AppName + " needs replay setup. Choose Set up " + AppName + " when outputs are idle. Your current stream or recording will not be interrupted.");
            ready = true;
            Audio = await connection.CheckAudioAsync();
            Notify($"{AppName} is ready · {ReplaySeconds} seconds of replay history.");
        }
        catch
        {
            await next.DisposeAsync();
            connection = null;
            throw;
        }
        finally
        {
            Busy = false;
            operation.Release();
            // Raised even after a failure so listeners see Busy cleared; on success Notify has
            // already raised it once.
            Changed?.Invoke();
        }
    }

    public async Task DetachAsync()
    {
        if (IsLive || Busy || !await operation.WaitAsync(0))
            throw new ObsException("End capture and wait for the current operation before changing capture apps.");
        try
        {
            if (connection is not null) await connection.DisposeAsync();
            ConnectionGeneration++;
            connection = null;
            ownsReplay = false;
            ready = false;
            Audio = ObsAudioReadiness.Unknown;
            Notify("Choose your capture app, then set up capture.");
        }
        finally { operation.Release(); }
    }

    public async Task<ReplayLengthSyncResult> SyncReplayLengthAsync(int seconds, string backupDirectory, CancellationToken cancellationToken = default)
    {
        // Validated before the lock is tried, so a bad length is rejected even while another
        // operation runs.
        ReplayLength.Validate(seconds);
        if (!await operation.WaitAsync(0, cancellationToken)) return ReplayLengthSyncResult.OutputsActive;
        Busy = true;
        try
        {
            if (!IsConnected) return ReplayLengthSyncResult.Unavailable;
            if (IsLive) return ReplayLengthSyncResult.OutputsActive;
            var result = await connection!.SetReplayLengthAsync(seconds, backupDirectory, cancellationToken);
            // Any result other than Applied is returned unchanged, without rereading the
            // configuration.
            if (result is not ReplayLengthSyncResult.Applied) return result;
            var configuration = await connection.ReadReplayConfigurationAsync(cancellationToken);
            // Reading the configuration back means ReplaySeconds changes only to a length the app
            // confirms; asking for 60 and reading back 30 throws and keeps the old value.
            if (!configuration.Enabled || configuration.Seconds != seconds) throw new ObsException(AppName + " did not confirm the requested clip length. Retry when ready.");
            ReplaySeconds = configuration.Seconds;
            Notify($"{AppName} is ready · {ReplaySeconds}-second replay buffer.");
            return result;
        }
        finally { Busy = false; operation.Release(); Changed?.Invoke(); }
    }

    public async Task StartAsync()
    {
        // A concurrent operation makes this a silent no-op rather than an error.
        if (!await operation.WaitAsync(0)) return;
        Busy = true;
        try
        {
            if (!IsConnected) throw new ObsException("Connect to " + AppName + " first.");
            var replayState = await connection!.ReadReplayStateAsync();
            if (replayState is ReplayState.Starting or ReplayState.Stopping) throw new ObsException("Check the replay state in " + AppName + " before starting capture.");
            // Only an Offline buffer is started here and claimed as owned; a Running or Saving
            // buffer is reused without ownership.
            if (replayState == ReplayState.Offline) { ownsReplay = true; await connection.StartReplayAsync(); }
            bool active = false;
            // Polls up to 25 times with 200 ms pauses, about five seconds, treating Saving like
            // Running.
            for (var attempt = 0; attempt < 25 && !active; attempt++)
            {
                var state = await connection.ReadReplayStateAsync();
                active = state is ReplayState.Running or ReplayState.Saving;
                if (!active) await Task.Delay(200);
            }
            if (!active) throw new ObsException(AppName + " has not started its replay buffer. Check the " + AppName + " output settings.");
            IsLive = true;
            Notify("Capture started. Early clips may be shorter while replay history builds.");
        }
        catch
        {
            // A buffer this call started is stopped on any failure, with stop errors swallowed so
            // the original exception surfaces.
            if (ownsReplay && connection?.IsConnected == true) try { await connection.StopReplayAsync(); } catch { }
            ownsReplay = false;
            throw;
        }
        finally { Busy = false; operation.Release(); Changed?.Invoke(); }
    }

    public async Task StopAsync()
    {
        // Unlike most operations this waits for the lock, so a stop queues behind an in-flight
        // mark instead of being dropped.
        await operation.WaitAsync();
        Busy = true;
        try
        {
            if (ownsReplay && IsConnected)
            {
                await connection!.StopReplayAsync();
                // Reads the state up to 25 times; the 25th read that is not Offline throws
                // straight away, without a final delay.
                for (var attempt = 0; attempt < 25; attempt++)
                {
                    if (await connection.ReadReplayStateAsync() == ReplayState.Offline) break;
                    if (attempt == 24) throw new ObsException(AppName + " is still stopping replay capture. Check " + AppName + " before retrying.");
                    await Task.Delay(200);
                }
            }
            ownsReplay = false;
            IsLive = false;
            Notify("Capture stopped. Your saved clips are in Library.");
        }
        catch when (connection?.IsConnected != true)
        {
            ownsReplay = false;
            IsLive = false;
            ready = false;
            Notify("Capture ended locally. Check replay in " + AppName + ", then reconnect to the chosen output.");
            throw;
        }
        finally { Busy = false; operation.Release(); Changed?.Invoke(); }
    }

    public async Task RefreshAsync()
    {
        // Does not set Busy, and skips the refresh entirely when another operation holds the lock.
        if (!await operation.WaitAsync(0)) return;
        try
        {
            if (!IsConnected)
            {
                Audio = ObsAudioReadiness.Unknown;
                // Only the first refresh after a drop notifies, since it clears both flags that
                // trigger the message.
                if (IsLive || ready)
                {
                    IsLive = false;
                    ready = false;
                    Notify(AppName + " disconnected. Reconnect to resume capture. Check " + AppName + " if replay capture is still running.");
                }
                return;
            }
            var replayState = await connection!.ReadReplayStateAsync();
            if (IsLive && replayState == ReplayState.Offline)
            {
                IsLive = false;
                ownsReplay = false;
                Notify(AppName + " replay capture stopped. Start listening again when you’re ready.");
            }
            // While idle, configuration and audio are rechecked so changes made in the app show
            // before the next start.
            if (!IsLive)
            {
                var configuration = await connection.ReadReplayConfigurationAsync();
                if (!configuration.Enabled || configuration.Seconds <= 0)
                    throw new ObsException("Finish replay setup in " + AppName + ", then reconnect.");
                ReplaySeconds = configuration.Seconds;
                Audio = await connection.CheckAudioAsync();
            }
        }
        catch (TimeoutException) when (connection?.IsConnected == true)
        {
            Notify("Waiting for " + AppName + " to respond. Check its window if capture is taking longer.");
            return;
        }
        catch
        {
            IsLive = false;
            ready = false;
            Notify(AppName + " disconnected. Reconnect to resume capture. Check " + AppName + " if replay capture is still running.");
            return;
        }
        finally { operation.Release(); }
    }

    public async Task CheckAudioAsync()
    {
        await operation.WaitAsync();
        // Audio is updated without Notify, so Changed is not raised here.
        try { Audio = IsConnected ? await connection!.CheckAudioAsync() : ObsAudioReadiness.Unknown; }
        finally { operation.Release(); }
    }

    public async Task<ClipRecord?> MarkAsync(string trigger, CancellationToken cancellationToken = default)
    {
        if (!await operation.WaitAsync(0, cancellationToken)) return null;
        try
        {
            if (!IsLive || !IsConnected) throw new ObsException("Start listening or button capture before marking a clip.");
            // Marks within two seconds of the last accepted one return null, and lastMark moves
            // before saving, so a failed save also starts the window: after a mark at 10.0 s, one
            // at 11.5 s is ignored and one at 12.0 s is accepted.
            if (time.GetUtcNow() - lastMark < TimeSpan.FromSeconds(2)) return null;
            lastMark = time.GetUtcNow();
            var id = Guid.NewGuid().ToString("N");
            // The record exists before the app is asked to save, so a failure below can mark it
            // failed with its message.
            store.Begin(id, trigger);
            Busy = true;
            Notify("Mark received. Waiting for " + AppName + " to save the replay…");
            string? source = null;
            try
            {
                MarkAccepted?.Invoke(trigger);
                source = await connection!.SaveReplayAsync(cancellationToken);
                // The source path is stored while importing so RetryAsync can reuse it if the
                // import fails.
                store.Update(id, "saving", source, null, 0);
                return await ImportAsync(id, source, cancellationToken);
            }
            catch (Exception ex)
            {
                // source is still null when SaveReplayAsync itself failed, which leaves RetryAsync
                // nothing to import.
                store.Update(id, "failed", source, null, 0, ex.Message);
                Notify("Clip was not saved to Library. See Library for the error and recovery options.");
                throw;
            }
        }
        finally
        {
            Busy = false;
            operation.Release();
            Changed?.Invoke();
        }
    }
    private async Task<ClipRecord> ImportAsync(string id, string source, CancellationToken cancellationToken)
    {
        // Checked before anything is written, so these failures leave nothing to clean up.
        if (!Path.IsPathFullyQualified(source) || !File.Exists(source) || new FileInfo(source).Length == 0)
            throw new IOException(AppName + " reported a replay, but its file is missing or empty.");
        var extension = Path.GetExtension(source).ToLowerInvariant();
        if (extension is not ".mp4" and not ".mkv" and not ".mov" and not ".flv" and not ".ts") throw new IOException("This replay format is not supported by the preview.");
        Directory.CreateDirectory(libraryDirectory);
        // For id abc and source Replay.MKV the copy is written to abc.mkv.partial in the library
        // folder and then renamed to abc.mkv.
        var destination = Path.Combine(libraryDirectory, id + extension);
        var temporary = destination + ".partial";
        try
        {
            Notify("Replay saved by " + AppName + ". Checking the video…");
            await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true))
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                await input.CopyToAsync(output, cancellationToken);
            // Renaming only after the full copy keeps a half-written file from ever sitting under
            // the final name.
            File.Move(temporary, destination, overwrite: true);
            var duration = await validator.ValidateAsync(destination, cancellationToken);
            // Rejects NaN, infinite, zero and negative durations from the validator.
            if (!double.IsFinite(duration) || duration <= 0) throw new IOException("The replay has no playable video duration.");
            var clip = await store.CompleteAsync(id, source, destination, duration, telemetry);
            Notify($"Clip saved · {duration:0.0} seconds. Open Library to preview or save a copy.");
            return clip;
        }
        catch
        {
            // A copy that failed validation or completion is removed, so the library holds no file
            // for a failed clip.
            if (File.Exists(destination)) File.Delete(destination);
            throw;
        }
        finally
        {
            // After a successful move the partial file is gone, so this only removes an
            // interrupted copy.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public async Task RetryAsync(ClipRecord clip)
    {
        if (!await operation.WaitAsync(0)) return;
        try
        {
            // Only failed clips whose stored source file still exists can be retried; the throw
            // sits inside the try so the lock is still released.
            if (clip.Status != "failed" || clip.SourcePath is null || !File.Exists(clip.SourcePath))
                throw new IOException("The original replay is unavailable. This clip cannot be recovered.");
            Busy = true;
            store.Update(clip.Id, "saving", clip.SourcePath, null, 0);
            try
            {
                // Runs without cancellation under the same id, so the existing record is reused
                // rather than a new one added.
                await ImportAsync(clip.Id, clip.SourcePath, CancellationToken.None);
            }
            catch (Exception ex)
            {
                store.Update(clip.Id, "failed", clip.SourcePath, null, 0, ex.Message);
                throw;
            }
        }
        finally
        {
            Busy = false;
            operation.Release();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Disposes the backend only; it takes no lock and does not stop a replay buffer this session
    /// started.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (connection is not null) await connection.DisposeAsync();
    }
}

public sealed record ClipReview(int Stars = 0, string Decision = "Unreviewed", double Start = 0, double? End = null, string? Transcript = null, Media.OutputAspectRatio AspectRatio = Media.OutputAspectRatio.Original, Media.VideoCropPosition? Crop = null);
