/*
 * Drives the capture lifecycle: it connects a capture app (OBS or Streamlabs), starts and stops
 * capture sessions with or without voice, answers deck commands, and applies settings changes. The
 * `captureLifecycle` semaphore lets only one connect, start or end-session operation run at a
 * time. Connect and deck end-session try it without waiting and fail fast, while the start methods
 * queue for it. The `CaptureConfigurationBusy` and `deckBusy` flags make deck commands answer
 * "busy" while other work is running. Every settings change goes through `UpdateSettingsAsync`,
 * which then reapplies theme and cue-sound state.
 */
using EvriTor.Core;
using EvriTor.Core.Highlights;
using EvriTor.Core.Obs;
using EvriTor.Core.Speech;
using EvriTor.App.Views;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using NAudio.Wave;
using System.Runtime.CompilerServices;
using Windows.Graphics.Capture;
using WinRT;

namespace EvriTor.App;

public sealed partial class MainWindow : Window
{
    private static readonly object logGate = new object();

    /// <summary>
    /// With prepare, this stores the installation's executable in settings and starts a new setup
    /// workflow. Without it, it only connects the existing host and writes no settings.
    /// </summary>
    public async Task ConnectCaptureAsync(
        CaptureAppInstallation installation,
        bool prepare = true)
    {
        // This return comes before the semaphore is taken, so nothing needs releasing here.
        if (!CanUseApp)
        {
            return;
        }

        // A zero timeout makes the wait return false at once when the gate is held, so a
        // concurrent operation throws instead of queuing behind it.
        if (!await captureLifecycle.WaitAsync(0))
        {
            throw new ObsException(
                "Wait for the current capture operation before changing connections.");
        }

        // While this flag is set, `InvokeDeckAsync` answers "busy".
        CaptureConfigurationBusy = true;
        try
        {
            if (Capture.IsLive || Capture.Busy ||
                (ObsWorkflow?.Pending ?? false) ||
                (ObsWorkflow?.Busy ?? false))
            {
                throw new ObsException(
                    "End capture and finish or cancel setup before changing connections.");
            }

            // The installation must belong to the app currently chosen in settings, or the wrong
            // executable field would be saved.
            if (installation.App != Settings.CaptureApp)
            {
                throw new ObsException(
                    "The selected capture app changed. Choose its installation again.");
            }

            SelectedCapture = installation;
            SelectedObs = installation.App == CaptureAppKind.Obs
                ? installation.AsObs()
                : null;
            if (prepare)
            {
                await UpdateSettingsAsync(current => installation.App == CaptureAppKind.Obs
                    ? current with { ObsExecutable = installation.Executable }
                    : current with { StreamlabsExecutable = installation.Executable });
            }

            // `CanUseApp` is checked again after the settings await. If it is now false, the
            // method returns without connecting, and the finally block still releases the gate.
            if (!CanUseApp)
            {
                return;
            }

            var host = CaptureSetupHost(installation);
            if (!prepare)
            {
                if (host is ObsSetupHost obs)
                {
                    await obs.ConnectAsync();
                }
                else
                {
                    // Any host that is not OBS is cast to `StreamlabsSetupHost`, so a host of
                    // another type would throw `InvalidCastException`.
                    await ((StreamlabsSetupHost)host).ConnectAsync();
                }
            }
            else
            {
                ObsWorkflow = new ObsSetupWorkflow(
                    host,
                    telemetry: installation.App == CaptureAppKind.Obs
                        ? Telemetry
                        : null);
                await ObsWorkflow.StartAsync();
            }

            SettingsWarning.IsOpen = false;
        }
        finally
        {
            // The finally block runs on every path after the gate was acquired, including the
            // early return and thrown exceptions.
            CaptureConfigurationBusy = false;
            captureLifecycle.Release();
            RefreshActivity();
        }
    }

    /// <summary>
    /// Wraps an OBS installation and connects with prepare false, so settings stay unchanged and no
    /// setup workflow is created.
    /// </summary>
    public Task TryAttachObsAsync(ObsInstallation installation) =>
        ConnectCaptureAsync(CaptureAppInstallation.FromObs(installation), prepare: false);

    private Task<string> DispatchDeckAsync(string command, CancellationToken token)
    {
        // Ingress is captured on the calling thread before the work is queued.
        var ingress = CaptureDeckIngress();
        // `RunContinuationsAsynchronously` keeps the caller's continuation from running inline
        // inside the dispatcher callback.
        var done = new TaskCompletionSource<string>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        if (!DispatcherQueue.TryEnqueue(async () =>
            {
                // Cancellation is checked only before delivery starts. Once delivery is under way
                // it runs to completion.
                if (token.IsCancellationRequested)
                {
                    done.TrySetCanceled(token);
                    return;
                }

                done.TrySetResult(await DeliverDeckInputAsync(
                    command, ingress, defaultClipShortcut: false));
            }))
        {
            // `TryEnqueue` returns false when the dispatcher queue rejects the work.
            return Task.FromResult("not_ready");
        }

        // `WaitAsync` lets the caller stop waiting on cancellation even if the queued delivery
        // still finishes.
        return done.Task.WaitAsync(token);
    }

    /// <summary>
    /// Maps a deck command to a status string. Readiness is checked first, then busy state.
    /// "status" is read-only and does not set `deckBusy`.
    /// </summary>
    private async Task<string> InvokeDeckAsync(string command)
    {
        if (!SettingsReady.IsCompletedSuccessfully || !CanUseApp)
        {
            return "not_ready";
        }

        if (deckBusy || Capture.Busy || CaptureConfigurationBusy ||
            VoiceTesting || VoiceChanging)
        {
            return "busy";
        }

        if (command == "status")
        {
            // Example: when not live and the frame shows a page other than `HomePage`, the result
            // is "not_ready".
            return Capture.IsLive
                ? "active"
                : ContentFrame.Content is HomePage page && page.CaptureControls.ReadyToStart
                    ? "ready"
                    : "not_ready";
        }

        deckBusy = true;
        try
        {
            switch (command)
            {
                case "start_capture":
                    if (Capture.IsLive)
                    {
                        return "already_active";
                    }

                    if (ContentFrame.Content is not HomePage page)
                    {
                        return "not_ready";
                    }

                    // Status is refreshed first so that `ReadyToStart` reflects the current state.
                    page.CaptureControls.RefreshStatus();
                    if (!page.CaptureControls.ReadyToStart)
                    {
                        return "not_ready";
                    }

                    await page.CaptureControls.StartCaptureAsync(startOnly: true);
                    // Success is judged by whether capture is live afterwards, not by whether the
                    // call threw.
                    return Capture.IsLive ? "accepted" : "failed";

                case "evritor":
                    if (!Capture.IsLive)
                    {
                        return "not_active";
                    }

                    // Example: with 3 clips before marking and 4 after, the result is "accepted".
                    // An unchanged count gives "failed".
                    var before = sessionClipIds.Count;
                    await MarkClipAsync("shortcut");
                    return sessionClipIds.Count > before ? "accepted" : "failed";

                case "end_session":
                    if (!Capture.IsLive)
                    {
                        return "not_active";
                    }

                    // `StopListeningAsync` does not take the gate itself, so it is acquired here
                    // without waiting.
                    if (!await captureLifecycle.WaitAsync(0))
                    {
                        return "busy";
                    }

                    try
                    {
                        await StopListeningAsync();
                    }
                    finally
                    {
                        captureLifecycle.Release();
                    }

                    return Capture.IsLive ? "failed" : "accepted";

                default:
                    return "failed";
            }
        }
        catch (Exception error)
        {
            // Any exception is shown to the user and reported to the deck as "failed".
            ShowCaptureError(error.Message);
            return "failed";
        }
        finally
        {
            // This runs on every path, including the early returns inside the switch, so the deck
            // is never left marked busy.
            deckBusy = false;
            RefreshLiveCapture();
        }
    }

    public async Task StartListeningAsync(int microphone)
    {
        await captureLifecycle.WaitAsync();
        try
        {
            if (!CanUseApp)
            {
                throw new InvalidOperationException("Sign in before starting capture.");
            }

            if (!SpeechTools.Available)
            {
                throw new IOException("Set up listening first.");
            }

            var microphones = AvailableMicrophones();
            // Example: with two microphones, only 0 and 1 are accepted. A value of 2 throws.
            if (microphone < 0 || microphone >= microphones.Count)
            {
                throw new IOException("Choose an available microphone, then retry.");
            }

            // Recording jobs are paused, the microphone name is saved and replay length is synced,
            // all before capture starts.
            await RecordingJobs.PauseForListeningAsync();
            await UpdateSettingsAsync(current =>
                current with { MicrophoneName = microphones[microphone] });
            await SyncReplayLengthCoreAsync();

            try
            {
                await Capture.StartAsync();
                if (!CanUseApp)
                {
                    throw new InvalidOperationException("Sign in before starting capture.");
                }

                await SetVoiceAsync(true, microphone);
                BeginSession();
                SettingsWarning.IsOpen = false;
            }
            catch (Exception error)
            {
                // Cancellation is not reported as an issue, but it still rolls back voice and
                // capture before rethrowing.
                if (error is not OperationCanceledException)
                {
                    ReportIssue("capture", "capture_failed");
                }

                await SetVoiceAsync(false, 0);
                await Capture.StopAsync();
                throw;
            }
        }
        finally
        {
            captureLifecycle.Release();
        }
    }

    /// <summary>
    /// Resets per-session state. Clearing `sessionClipIds` gives the "evritor" deck command a fresh
    /// count to compare against.
    /// </summary>
    private void BeginSession()
    {
        SessionStarted = DateTimeOffset.UtcNow;
        sessionClipIds.Clear();
        LatestMark = null;
        OpenHome();
        if (ContentFrame.Content is HomePage page)
        {
            page.RefreshStatus();
        }
    }

    /// <summary>
    /// Starts capture without voice. If sign-in is lost after starting, capture is stopped and the
    /// method returns quietly instead of throwing.
    /// </summary>
    public async Task StartButtonCaptureAsync()
    {
        await captureLifecycle.WaitAsync();
        try
        {
            if (!CanUseApp)
            {
                throw new InvalidOperationException("Sign in before starting capture.");
            }

            await SyncReplayLengthCoreAsync();
            await Capture.StartAsync();
            if (!CanUseApp)
            {
                await Capture.StopAsync();
                return;
            }

            BeginSession();
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            ReportIssue("capture", "capture_failed");
            throw;
        }
        finally
        {
            captureLifecycle.Release();
        }
    }

    /// <summary>
    /// `Capture.StopAsync` runs even when turning voice off throws, and that exception still
    /// propagates.
    /// </summary>
    public async Task StopListeningAsync()
    {
        try
        {
            await SetVoiceAsync(false, 0, finish: true);
        }
        finally
        {
            await Capture.StopAsync();
        }
    }

    public Task SaveSettingsAsync(AppSettings settings) =>
        UpdateSettingsAsync(_ => settings);

    /// <summary>
    /// `Settings` is read after the editor applies the update, so the cue-sound and theme steps see
    /// the new values.
    /// </summary>
    public async Task UpdateSettingsAsync(Func<AppSettings, AppSettings> update)
    {
        await settingsEditor.UpdateAsync(update);
        if (!Settings.CueSoundEnabled)
        {
            cueSound.Stop();
        }

        ApplyTheme();
        SettingsWarning.IsOpen = false;
    }

    /// <summary>
    /// Any theme value other than Light or Dark falls back to `ElementTheme.Default`.
    /// </summary>
    private void ApplyTheme() => Root.RequestedTheme = Settings.Theme switch
    {
        AppTheme.Light => ElementTheme.Light,
        AppTheme.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default
    };

    /// <summary>
    /// Throws an `InvalidOperationException` whose message is the given context, prefixed, when
    /// success is false.
    /// </summary>
    internal static void Require(bool success, string context)
    {
        if (!success)
        {
            throw new global::System.InvalidOperationException("Integrations smoke: " + context);
        }
    }

    private readonly record struct DeckIngress(
        long Epoch, bool Test, long Received, bool Valid);

    internal sealed partial record MarkConfirmation(
        TimeSpan Offset,
        string Title,
        string Message,
        Microsoft.UI.Xaml.Controls.InfoBarSeverity Severity);
}
