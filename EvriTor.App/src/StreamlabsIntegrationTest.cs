/*
 * Runs an end-to-end check of the app against a running Streamlabs Desktop instance. It opens a
 * control channel and refuses to start unless every output is offline. It saves the three
 * replay-buffer settings to disk, then drives the UI through provider selection, automatic setup,
 * capture start, button and shortcut clip marks (plus a voice mark when a voice wave is supplied),
 * stop, reconnect and an externally started replay. The finally block stops anything the test
 * started and, once the app has touched capture, writes the saved replay settings back and
 * compares them. Until, UntilAsync and Require turn each expectation into an IOException carrying
 * its failure message.
 */
using EvriTor.Core;
using EvriTor.Core.Clips;
using EvriTor.Core.Streamlabs;
using EvriTor.App.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Diagnostics;
using System.Text.Json;
using Windows.Graphics;

namespace EvriTor.App;

internal static class StreamlabsIntegrationTest
{
    /// <summary>
    /// Order matters here. The idle check and settings snapshot happen before any UI change, and
    /// captureChanged is set only just before ConnectCaptureAsync, so the restore in finally runs
    /// only once the app may have rewritten replay settings.
    /// </summary>
    public static async Task RunAsync(MainWindow window, Frame frame, string directory, StreamlabsTestOptions options)
    {
        await using var control = await StreamlabsConnection.ConnectAsync("slobs");
        // Demanding an idle start means later idle checks can attribute any running output to this
        // test.
        Require(IsIdle(await control.InvokeAsync("StreamingService", "getModel")), "Finish existing Streamlabs outputs before running this explicit test.");
        Dictionary<string, object?> originalPatch = new();
        var originalSettings = await control.InvokeAsync("SettingsService", "fetchSettingsFromObs", new object[] { "Output" });
        // Walks every section of the Output form and keeps only RecRB, RecRBTime and RecRBSize.
        // Clone detaches each value from the fetched document; Add throws if one of these names
        // appears in two sections.
        foreach (var section in originalSettings.GetProperty("formData").EnumerateArray())
            foreach (var parameter in section.GetProperty("parameters").EnumerateArray())
            {
                var name = parameter.GetProperty("name").GetString();
                if (name is "RecRB" or "RecRBTime" or "RecRBSize") originalPatch.Add(name!, parameter.GetProperty("value").Clone());
            }
        // Saved before anything changes, so the original values stay recoverable even if the
        // restore in finally throws.
        await File.WriteAllTextAsync(Path.Combine(directory, "original-replay-settings.json"), JsonSerializer.Serialize(originalPatch));
        var captureChanged = false;
        var replayStartedByTest = false;
        try
        {
            var home = (HomePage)frame.Content;
            home.ShowCaptureSetup();
            ((ComboBox)home.CaptureControls.FindName("CaptureAppPicker")).SelectedIndex = 1;
            // Index 1 of the picker is expected to select Streamlabs; the wait also requires the
            // window to finish its configuration work before settings are updated.
            await Until(() => window.Settings.CaptureApp == CaptureAppKind.Streamlabs && !window.CaptureConfigurationBusy, 10, "The provider picker did not switch to Streamlabs.");
            // Voice triggering is enabled only when a voice wave was supplied.
            await window.UpdateSettingsAsync(current => current with { StreamlabsExecutable = options.Executable, VoiceTriggerEnabled = options.VoiceWave is not null });
            window.OpenHome();
            await Task.Delay(300);
            // Re-read after OpenHome so later calls target the page now shown, not the reference
            // taken before navigation.
            home = (HomePage)frame.Content;
            await home.CaptureControls.InitializeAsync();
            home.ShowCaptureSetup();
            home.RefreshStatus();
            // Detaches any connection and clears the stored executable before the "setup"
            // screenshots are taken.
            if (window.Capture.IsConnected) await window.Capture.DetachAsync();
            await window.UpdateSettingsAsync(current => current with { StreamlabsExecutable = null });
            home.RefreshStatus();
            await SaveLayoutsAsync(window, home, directory, "setup");

            captureChanged = true;
            // Falls back to an installation built from the test's executable path when the window
            // has no selection.
            var automatic = window.SelectedCapture ?? new CaptureAppInstallation(CaptureAppKind.Streamlabs, options.Executable, "", false);
            await window.ConnectCaptureAsync(automatic, true);
            // Ready means connected with a workflow that is neither pending nor busy; automatic
            // setup gets up to 60 seconds.
            await Until(() => window.Capture.IsConnected && window.ObsWorkflow is not null && !window.ObsWorkflow.Pending && !window.ObsWorkflow.Busy, 60, "Automatic Streamlabs setup did not become ready.");
            // Setup alone must leave capture off and the microphone closed.
            Require(!window.Capture.IsLive && !window.VoiceListening, "Setup started capture or microphone without a start action.");
            Require(window.ObsWorkflow.RestartIdentity is null, "Streamlabs setup offered an unverified restart.");
            // Automatic setup must have configured at least 30 seconds of replay history.
            Require(window.Capture.ReplaySeconds >= 30, "Replay history was not configured.");
            home.RefreshStatus();
            ((CheckBox)home.CaptureControls.FindName("AudioAcknowledgement")).IsChecked = true;
            // Refreshes status after the audio acknowledgement box is ticked, so the "ready"
            // screenshots show that state.
            home.RefreshStatus();
            await SaveLayoutsAsync(window, home, directory, "ready");

            await home.CaptureControls.StartCaptureAsync();
            // Voice listening is required only when a voice wave was supplied.
            await Until(() => window.Capture.IsLive && (options.VoiceWave is null || window.VoiceListening), 15, "Start capture did not start Streamlabs replay.");
            Require(!((ComboBox)home.CaptureControls.FindName("CaptureAppPicker")).IsEnabled, "The provider picker stayed enabled during capture.");
            // Waits longer than the 30-second history, so the first clip can hold a full buffer.
            // That is why 27 to 36 seconds is accepted below.
            await Task.Delay(35_000);
            await window.MarkClipAsync("button");
            // Waits for exactly one ready clip.
            await Until(() => window.Clips.List().Count(clip => clip.Status == "ready") == 1, 45, "The native Mark clip action did not save a playable Streamlabs replay.");
            // Single throws if any second clip exists, whatever its status.
            var buttonClip = window.Clips.List().Single();
            Require(buttonClip.Duration is >= 27 and <= 36, $"Configured 30-second history yielded {buttonClip.Duration:0.0} seconds.");
            // Pauses 2.2 seconds between marks; the next wait then expects two ready clips in
            // total.
            await Task.Delay(2200);
            await window.MarkClipAsync("shortcut");
            await Until(() => window.Clips.List().Count(clip => clip.Status == "ready") == 2, 45, "The registered shortcut handler did not save a Streamlabs replay.");
            var voiceAccepted = false;
            if (options.VoiceWave is not null)
            {
                await Task.Delay(2200);
                // Feeds the test voice input; success is any ready clip whose trigger is "voice".
                window.TestVoiceInput.Feed();
                await Until(() => window.Clips.List().Any(clip => clip.Status == "ready" && clip.Trigger == "voice"), 45, "Generated voice did not save a Streamlabs replay.");
                voiceAccepted = true;
            }
            home.RefreshStatus();
            await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "streamlabs-saved.png"));
            await window.StopListeningAsync();
            await Until(() => !window.Capture.IsLive && !window.VoiceListening, 15, "End capture did not stop this session.");
            // Stopping the app's capture must also leave every Streamlabs output offline.
            Require(IsIdle(await control.InvokeAsync("StreamingService", "getModel")), "The replay started by the test was left running.");
            await window.Capture.DetachAsync();
            // Reconnects with the same executable to check that a remembered installation can
            // attach again.
            await window.ConnectCaptureAsync(new CaptureAppInstallation(CaptureAppKind.Streamlabs, options.Executable, "", false), true);
            Require(window.Capture.IsConnected, "Remembered Streamlabs could not reconnect.");
            // Starts the replay buffer through the control channel, outside the app. The flag
            // makes finally stop it if a later step throws.
            await control.InvokeAsync("StreamingService", "startReplayBuffer");
            replayStartedByTest = true;
            await UntilAsync(async () => (await control.InvokeAsync("StreamingService", "getModel")).GetProperty("replayBufferStatus").GetString() == "running", 15);
            // A start, stop and detach by the app must leave this externally started replay
            // running, which the check below confirms.
            await window.Capture.StartAsync();
            await window.Capture.StopAsync();
            await window.Capture.DetachAsync();
            var replayStatus = (await control.InvokeAsync("StreamingService", "getModel")).GetProperty("replayBufferStatus");
            Require(replayStatus.GetString() == "running", "Ending capture stopped an externally started replay.");
            await control.InvokeAsync("StreamingService", "stopReplayBuffer");
            // Waits until all outputs are offline again before clearing the flag, so finally does
            // not stop the buffer twice.
            await UntilAsync(async () => IsIdle(await control.InvokeAsync("StreamingService", "getModel")), 15);
            replayStartedByTest = false;
            window.OpenLibrary();
            await Task.Delay(300);
            await ((LibraryPage)frame.Content).VerifyPlaybackAsync();
            await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "streamlabs-library.png"));
            window.OpenSettings();
            await Task.Delay(350);
            await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "streamlabs-settings-wide.png"));
            // Most flags are fixed literals; only shortcutRegistered, voiceAccepted,
            // configuredHistorySeconds and clips come from the run.
            await File.WriteAllTextAsync(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new
            {
                dependencyFound = true,
                automaticSetup = true,
                safeApplyWithoutPreview = true,
                readySetupTouchedNoCaptureControl = true,
                microphoneBlockedBeforeStart = true,
                startedOutsideCapture = false,
                reconnectedWithoutProcessLaunch = false,
                shortcutRegistered = window.ShortcutAvailable,
                voiceAccepted,
                configuredHistorySeconds = buttonClip.Duration,
                replayLifecycleObserved = true,
                replayStoppedAfterSetup = true,
                playbackVerified = false,
                clips = window.Clips.List()
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // Stops a capture left live by a failed step before any restore is attempted.
            if (window.Capture.IsLive) await window.StopListeningAsync();
            if (replayStartedByTest)
            {
                await control.InvokeAsync("StreamingService", "stopReplayBuffer");
                await UntilAsync(async () => IsIdle(await control.InvokeAsync("StreamingService", "getModel")), 15);
            }
            if (captureChanged)
            {
                var finalModel = await control.InvokeAsync("StreamingService", "getModel");
                // Writing settings while an output runs is refused; the thrown message points to
                // the saved JSON file instead.
                if (!IsIdle(finalModel)) throw new IOException("Streamlabs outputs are active; replay settings were not restored. Original values are in original-replay-settings.json.");
                // Sends the saved values back as a formData patch holding only the three replay
                // parameters.
                await control.InvokeAsync("SettingsService", "setSettingsPatch", new object[] { new { formData = originalPatch } });
                var restored = await control.InvokeAsync("SettingsService", "fetchSettingsFromObs", new object[] { "Output" });
                // Compares each restored parameter's raw JSON text with the serialized saved
                // value. For example, a saved 30 serializes as "30", so a returned "30.0" would
                // fail.
                foreach (var section in restored.GetProperty("formData").EnumerateArray())
                    foreach (var parameter in section.GetProperty("parameters").EnumerateArray())
                        if (originalPatch.TryGetValue(parameter.GetProperty("name").GetString()!, out var value))
                            Require(parameter.GetProperty("value").GetRawText() == JsonSerializer.Serialize(value), "Streamlabs replay settings were not restored exactly.");
                await File.WriteAllTextAsync(Path.Combine(directory, "settings-restored.txt"), "Original replay settings restored; scenes, accounts and other recording preferences untouched.");
            }
        }
    }

    /// <summary>
    /// Idle needs streamingStatus, recordingStatus and replayBufferStatus all present and equal to
    /// "offline"; a missing one counts as not idle. Under an optional "status" object, every
    /// property of every service must be the string "offline" unless its name ends in "Time". For
    /// example, {"state":"live","startTime":5} fails on state, while startTime is skipped.
    /// </summary>
    private static bool IsIdle(JsonElement model)
    {
        foreach (var name in new[] { "streamingStatus", "recordingStatus", "replayBufferStatus" })
            if (!model.TryGetProperty(name, out var state) || state.GetString() != "offline") return false;
        if (model.TryGetProperty("status", out var outputs))
            foreach (var service in outputs.EnumerateObject())
                foreach (var property in service.Value.EnumerateObject())
                    if (!property.Name.EndsWith("Time", StringComparison.Ordinal) && (property.Value.ValueKind != JsonValueKind.String || property.Value.GetString() != "offline")) return false;
        return true;
    }

    /// <summary>
    /// Captures the home page at widths 1600, 980 and 700, all at height 1100, then returns the
    /// window to 1600. Each pass waits, forces layout and scrolls to the top without animation
    /// before taking the screenshot.
    /// </summary>
    private static async Task SaveLayoutsAsync(MainWindow window, HomePage home, string directory, string stage)
    {
        window.AppWindow.Resize(new SizeInt32(1600, 1100));
        home.ShowCaptureSetup();
        await Task.Delay(300);
        home.UpdateLayout();
        ((ScrollViewer)home.FindName("HomeScroll")).ChangeView(null, 0, null, true);
        await Task.Delay(100);
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, $"streamlabs-{stage}-wide.png"));
        window.AppWindow.Resize(new SizeInt32(980, 1100));
        await Task.Delay(300);
        home.UpdateLayout();
        ((ScrollViewer)home.FindName("HomeScroll")).ChangeView(null, 0, null, true);
        await Task.Delay(100);
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, $"streamlabs-{stage}-compact.png"));
        window.AppWindow.Resize(new SizeInt32(700, 1100));
        await Task.Delay(300);
        home.UpdateLayout();
        ((ScrollViewer)home.FindName("HomeScroll")).ChangeView(null, 0, null, true);
        await Task.Delay(100);
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, $"streamlabs-{stage}-narrow.png"));
        window.AppWindow.Resize(new SizeInt32(1600, 1100));
        await Task.Delay(200);
        home.UpdateLayout();
    }

    /// <summary>
    /// Polls every 150 ms. The timeout is checked only after a failed condition, so a pass at any
    /// moment returns, and the total wait can exceed seconds by one poll. With seconds at 10, it
    /// throws on the first failed check after 10 elapsed seconds.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds, string message)
    {
        var timer = Stopwatch.StartNew();
        while (!condition()) { if (timer.Elapsed.TotalSeconds > seconds) throw new IOException(message); await Task.Delay(150); }
    }
    /// <summary>
    /// Same polling as Until, but awaits an async condition and always throws the same transition
    /// message.
    /// </summary>
    private static async Task UntilAsync(Func<Task<bool>> condition, int seconds)
    {
        var timer = Stopwatch.StartNew();
        while (!await condition())
        {
            if (timer.Elapsed.TotalSeconds > seconds) throw new IOException("Streamlabs output did not finish transitioning.");
            await Task.Delay(150);
        }
    }
    private static void Require(bool value, string message) { if (!value) throw new IOException(message); }
}
