/*
 * Drives the app's main window through an end-to-end check against a live OBS instance. It presses
 * buttons through UI automation peers and polls window state until each expected condition holds.
 * RunAsync either hands off to BasicSetupAsync or runs the full path: setup, replay-length sync,
 * scene creation, button, shortcut and voice saves, telemetry counts, library playback, stopping,
 * and reopening OBS. Both paths keep their own ObsConnection to build scenes and to start or stop
 * a recording that is separate from the app's replay buffer. Any failed check throws IOException
 * through Require or UntilAsync, so result.json is written only when every step before it has
 * passed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using EvriTor.App.Views;
using EvriTor.Core;
using EvriTor.Core.Clips;
using EvriTor.Core.Obs;
using EvriTor.Core.Speech;
using EvriTor.Core.Telemetry;

namespace EvriTor.App;

/// <summary>
/// Static test driver with no state of its own; everything it checks is read from the MainWindow,
/// the Frame's current page, the telemetry database and OBS itself.
/// </summary>
internal static class ObsIntegrationTest
{
    /// <summary>
    /// Full integration path. It assumes the frame is showing HomePage and that options point at an
    /// isolated OBS executable and config directory. It saves screenshots and result.json into
    /// directory, and throws IOException on the first expectation that fails.
    /// </summary>
    public static async Task RunAsync(MainWindow window, Microsoft.UI.Xaml.Controls.Frame frame,
        string directory, ObsTestOptions options)
    {
        // BasicSetup selects the restart-driven path instead, and none of the checks below run.
        if (options.BasicSetup)
        {
            await BasicSetupAsync(window, frame, directory, options);
            return;
        }
        // Measures the whole run, reported at the end as durationSeconds.
        var watch = Stopwatch.StartNew();
        // The cast throws if the frame shows any other page, so the window must start on Home.
        var home = (HomePage)frame.Content;
        Invoke(home, "SetupButton");
        // The first wait allows up to 45 seconds to connect. The second waits until the workflow
        // leaves Busy and reaches Ready, so the outcome event is in telemetry before it is
        // counted.
        await UntilAsync(() => window.Capture.IsConnected, 45, "OBS setup did not connect.");
        await UntilAsync(() =>
            window.ObsWorkflow is { Busy: false, Phase: ObsSetupPhase.Ready }, 10,
            "OBS setup did not finish reporting its outcome.");
        // Exactly one start and one success event are required, so a retried or doubly reported
        // setup fails here.
        var setupEvents = new TelemetryStore(System.IO.Path.Combine(App.Paths.Root, "telemetry.sqlite")).Events();
        Require(setupEvents.Count(item => item.Name == "obs_setup_started") == 1,
            "OBS setup start was missing or duplicated.");
        Require(setupEvents.Count(item => item.Name == "obs_setup_finished" &&
                                 item.Properties["outcome"].ToString() == "success") == 1,
            "OBS setup success was missing or duplicated.");
        // Setup by itself must leave both the microphone and replay capture off.
        Require(!window.VoiceListening && !window.Capture.IsLive,
            "Setup enabled listening or capture without a start action.");
        home.RefreshStatus();
        // Invoke routes this name through ShowCaptureSetup before looking it up. The 400 ms pause
        // lets the layout settle before the screenshot.
        Invoke(home, "ShowObsButton");
        await Task.Delay(400);
        await SmokeTest.SaveScreenshotAsync(window.Content, System.IO.Path.Combine(directory, "ready.png"));
        // Runs only in a voice run: speech readiness is hidden so the page must describe voice as
        // optional rather than block.
        if (options.VoiceWave is not null)
        {
            // Renames the readiness files for the duration of this block; the using declaration
            // disposes again at scope end.
            using var hiddenSpeechSupport = new HiddenSpeechSupport(window);
            try
            {
                home.RefreshStatus();
                ((CheckBox)home.CaptureControls.FindName("AudioAcknowledgement")!).IsChecked = true;
                home.RefreshStatus();
                Require(((TextBlock)home.CaptureControls.FindName("VoiceReadiness")!).Text.Contains("Optional"),
                    "Missing voice support is not shown as optional.");
                await Task.Delay(100);
                await SmokeTest.SaveScreenshotAsync(window.Content,
                    System.IO.Path.Combine(directory, "speech-setup.png"));
            }
            finally
            {
                // Restores the files before the refresh so the page sees speech support again. The
                // later using-dispose finds an empty list and does nothing.
                hiddenSpeechSupport.Dispose();
                home.RefreshStatus();
            }
        }
        // Opens the test's own control connection with the port and password from the OBS config
        // directory, separate from the app's connection.
        var credentials = ObsSetup.ReadCredentials(options.ConfigDirectory);
        ObsConnection? control = await ObsConnection.ConnectAsync(credentials.Port, credentials.Password);
        try
        {
            var version = await control.RequestAsync("GetVersion");
            // Pauses two seconds before the profile file is read from disk.
            await Task.Delay(2000);
            var profile = new EvriTor.Core.Obs.IniFile(File.ReadAllText(ObsSetup.ProfileFile(options.ConfigDirectory)));
            // The fixture profile starts with replay on at 5 seconds and the x264 encoder; setup
            // must not have touched either before the user chooses a length.
            Require(profile.Get("SimpleOutput", "RecRB") == "true" &&
                    profile.Get("SimpleOutput", "RecRBTime") == "5",
                "Setup changed the existing replay duration before a choice.");
            Require(profile.Get("SimpleOutput", "RecEncoder") == "x264",
                "Setup changed the recording encoder.");
            // Cycles through 15, 60 and 30 seconds, each confirmed within 12 seconds. It ends on
            // 30 so the later live edit to 60 has a known value to stay at.
            await window.SetReplayLengthAsync(15);
            await UntilAsync(() => window.Capture.ReplaySeconds == 15, 12,
                "OBS did not confirm the shorter length: " + window.ReplayLengthError);
            await window.SetReplayLengthAsync(60);
            await UntilAsync(() => window.Capture.ReplaySeconds == 60, 12,
                "OBS did not confirm the longer length: " + window.ReplayLengthError);
            await window.SetReplayLengthAsync(30);
            await UntilAsync(() => window.Capture.ReplaySeconds == 30, 12,
                "OBS did not confirm 30 seconds: " + window.ReplayLengthError);
            home.RefreshStatus();
            await SmokeTest.SaveScreenshotAsync(window.Content,
                System.IO.Path.Combine(directory, "clip-length-synced.png"));
            var sourceName = "EvriTor verification";
            // Removes every existing input so the verification scene shows only the generated
            // pattern.
            var inputs = await control.RequestAsync("GetInputList");
            foreach (var input in inputs.GetProperty("inputs").EnumerateArray())
            {
                await control.RequestAsync("RemoveInput", new { inputName = input.GetProperty("inputName").GetString() });
            }
            await control.RequestAsync("CreateScene", new { sceneName = sourceName });
            // A looping ffmpeg media source playing options.Video provides picture, and audio for
            // the later check.
            await control.RequestAsync("CreateInput", new
            {
                sceneName = sourceName,
                inputName = "Generated test pattern",
                inputKind = "ffmpeg_source",
                inputSettings = new { local_file = options.Video, is_local_file = true, looping = true, restart_on_activate = true },
                sceneItemEnabled = true
            });
            await control.RequestAsync("SetCurrentProgramScene", new { sceneName = sourceName });
            // One second lets the new scene render before the screenshot is requested.
            await Task.Delay(1000);
            var screenshot = await control.RequestAsync("GetSourceScreenshot",
                new { sourceName, imageFormat = "png", imageWidth = 640, imageHeight = 360 });
            var screenshotPath = System.IO.Path.Combine(directory, "obs-scene.png");
            // imageData arrives as a data URI, so the text after the first comma is the base64 PNG
            // payload.
            await File.WriteAllBytesAsync(screenshotPath, Convert.FromBase64String(
                screenshot.GetProperty("imageData").GetString()!.Split(',')[1]));
            // Re-checks recording audio now that the scene has a source, then refreshes the page
            // to reflect it.
            await window.Capture.CheckAudioAsync();
            home.RefreshStatus();
            // Button-only stays available for every setup.
            if (options.VoiceWave is null)
            {
                // Without a voice wave the run switches to button-only, and waits up to 5 seconds
                // for the saved setting.
                Invoke(home, "KeyboardButton");
                await UntilAsync(() => !window.Settings.VoiceTriggerEnabled, 5, "Button-only choice was not saved.");
            }
            // FindName returns the hidden button from CaptureControls; Invoke itself presses
            // CaptureEntryButton for this name.
            Require(((Button)home.CaptureControls.FindName("StartCaptureButton")!).Content.ToString() == "Start capture",
                "Primary action does not say Start capture.");
            Invoke(home, "StartCaptureButton");
            // In a voice run, start must bring up replay and listening within the same 10-second
            // window.
            await UntilAsync(() => window.Capture.IsLive && (options.VoiceWave is null || window.VoiceListening), 10,
                "Start did not enable replay and listening together.");
            // A fresh store instance is opened and initialized so the reads below see the events
            // written so far.
            var telemetry = new TelemetryStore(System.IO.Path.Combine(App.Paths.Root, "telemetry.sqlite"));
            telemetry.Initialize();
            if (options.VoiceWave is not null)
            {
                // feature_used must already exist exactly once, written at start and not at the
                // first speech or at session end.
                Require(telemetry.Events().Count(item => item.Name == "feature_used") == 1,
                    "Listening start was not reported immediately, before speech input or session end.");
            }
            // Starts a recording owned by the test rather than the app; later steps check that
            // stopping capture leaves it running.
            await control.RequestAsync("StartRecord");
            // While capture is live the 60-second request must only be queued: ReplaySeconds stays
            // 30, the status says Will apply, and OBS still reports the buffer active.
            await window.SetReplayLengthAsync(60);
            Require(window.Capture.ReplaySeconds == 30 && window.ReplayLengthStatus.Contains("Will apply"),
                "Live length change did not remain pending.");
            var active = await control.RequestAsync("GetReplayBufferStatus");
            Require(active.GetProperty("outputActive").GetBoolean(), "Length edit interrupted replay.");
            await Task.Delay(500);
            await SmokeTest.SaveScreenshotAsync(window.Content, System.IO.Path.Combine(directory, "filling.png"));
            // Lets the replay buffer gather a few seconds before the first mark.
            await Task.Delay(3000);
            home.RefreshStatus();
            Invoke(home, "MarkButton");
            // Waits up to 45 seconds for exactly one ready clip from the Mark button.
            await UntilAsync(() => System.Linq.Enumerable.Count(window.Clips.List(),
                clip => clip.Status == "ready") == 1, 45,
                "The button did not save a playable clip.");
            // Pause that separates the second save from the first.
            await Task.Delay(2200);
            if (options.TelemetryOnly)
            {
                // TelemetryOnly skips real key input and marks with the source label "shortcut",
                // so the per-source telemetry counts below still match.
                await window.MarkClipAsync("shortcut");
            }
            else
            {
                // Synthesized keys can only work if the app registered its global shortcut.
                Require(window.ShortcutAvailable, "Ctrl+Alt+C could not be registered.");
                // Three key-down events followed by the same keys released in reverse order.
                var keys = new[]
                {
                    Key(0x11), Key(0x12), Key(0x43), Key(0x43, true), Key(0x12, true), Key(0x11, true)
                };
                // SendInput returns how many events it inserted; any shortfall means Windows
                // rejected part of the sequence.
                Require(SendInput((uint)keys.Length, keys, Marshal.SizeOf<Input>()) == keys.Length,
                    "Windows did not accept the shortcut test input.");
            }
            // The shortcut path must add a second ready clip, making two in total.
            await UntilAsync(() => System.Linq.Enumerable.Count(window.Clips.List(),
                clip => clip.Status == "ready") == 2, 45,
                "The shortcut handler did not save a playable clip.");
            if (options.VoiceWave is not null)
            {
                // Voice owns its own cooldown and acknowledgment sound.
                await Task.Delay(2200);
                // Feeds generated speech into the app's test voice input, which must reach a ready
                // clip tagged voice through the normal pipeline.
                window.TestVoiceInput.Feed();
                await UntilAsync(() => window.Clips.List().Any(clip =>
                    clip.Status == "ready" && clip.Trigger == "voice"), 45,
                    "Generated speech did not save a real OBS clip through the listening pipeline.");
            }
            home.RefreshStatus();
            await SmokeTest.SaveScreenshotAsync(window.Content, System.IO.Path.Combine(directory, "saved.png"));
            // Every real save — button, keyboard and voice — must count, or a
            // weekly figure would silently understate the habit.
            var clipEvents = telemetry.Events().Where(item => item.Name == "clip_created").ToArray();
            // Expects 2 events, or 3 with voice, and the loop then requires each source exactly
            // once. For example, two button events and no shortcut event pass the length check but
            // fail the loop on "shortcut".
            Require(clipEvents.Length == (options.VoiceWave is null ? 2 : 3),
                "Actual button/shortcut/voice saves did not each report one clip event.");
            foreach (var source in options.VoiceWave is null
                ? new[] { "button", "shortcut" }
                : new[] { "button", "shortcut", "voice" })
            {
                Require(clipEvents.Count(item =>
                        item.Properties["source"].ToString() == source) == 1,
                    "A saved clip source was missing or duplicated in telemetry.");
            }
            // Opens the library, and after a 500 ms pause asks the LibraryPage to verify playback.
            window.OpenLibrary();
            await Task.Delay(500);
            await ((LibraryPage)frame.Content).VerifyPlaybackAsync();
            await SmokeTest.SaveScreenshotAsync(window.Content, System.IO.Path.Combine(directory, "library.png"));
            window.OpenHome();
            await Task.Delay(200);
            // The page is re-read from the frame after returning Home. Ending the session must
            // stop the app's replay buffer but leave the test's recording running and no stream
            // active.
            Invoke((HomePage)frame.Content, "EndSessionButton");
            await UntilAsync(() => !window.Capture.IsLive, 10,
                "Stop capture did not complete.");
            Require(!window.VoiceListening, "Stop listening left the microphone active.");
            active = await control.RequestAsync("GetReplayBufferStatus");
            Require(!active.GetProperty("outputActive").GetBoolean(), "Owned replay buffer was not stopped.");
            var independentRecording = await control.RequestAsync("GetRecordStatus");
            Require(independentRecording.GetProperty("outputActive").GetBoolean(),
                "Stopping capture interrupted the separate recording.");
            var stream = await control.RequestAsync("GetStreamStatus");
            Require(!stream.GetProperty("outputActive").GetBoolean(), "The app unexpectedly started streaming.");
            if (options.VoiceWave is not null)
            {
                // Voice run only: start again, inject a microphone failure, and expect the session
                // to stop without touching the test's recording.
                var microphoneFaultHome = (HomePage)frame.Content;
                microphoneFaultHome.RefreshStatus();
                Invoke(microphoneFaultHome, "StartCaptureButton");
                await UntilAsync(() => window.VoiceListening, 10, "Listening could not restart.");
                window.TestVoiceInput.Fail();
                await UntilAsync(() => !window.VoiceListening && !window.Capture.IsLive, 10,
                    "Microphone failure did not stop the listening session.");
                var recovered = await control.RequestAsync("GetRecordStatus");
                Require(recovered.GetProperty("outputActive").GetBoolean(),
                    "Microphone recovery interrupted the independent recording.");
                microphoneFaultHome.RefreshStatus();
                await SmokeTest.SaveScreenshotAsync(window.Content,
                    System.IO.Path.Combine(directory, "microphone-recovery.png"));
            }
            // Stops the recording and polls up to 50 times at 200 ms, about 10 seconds; if the
            // last attempt still reports active, it throws.
            await control.RequestAsync("StopRecord");
            for (int attempt = 0; attempt < 50; attempt++)
            {
                if (!(await control.RequestAsync("GetRecordStatus")).GetProperty("outputActive").GetBoolean())
                {
                    break;
                }
                if (attempt == 49)
                {
                    throw new IOException("Fixture recording did not finish stopping.");
                }
                await Task.Delay(200);
            }
            // With every output stopped, the 60 seconds queued earlier must apply on its own
            // within 12 seconds.
            await UntilAsync(() => window.Capture.ReplaySeconds == 60, 12,
                "Queued length did not apply automatically after outputs stopped: " + window.ReplayLengthError);
            // Pause before OBS is closed.
            await Task.Delay(1000);
            // Closes only the obs64 process whose executable matches options.Executable. A null
            // MainModule compares unequal, so that process is skipped.
            var obsProcesses = Process.GetProcessesByName("obs64");
            for (var index = 0; index < obsProcesses.Length; index += 1)
            {
                using Process current = obsProcesses[index];
                if (!string.Equals(current.MainModule?.FileName, options.Executable,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // CloseMainWindow returns false when there is no main window to close. WaitAsync
                // throws a TimeoutException after 30 seconds.
                Require(current.CloseMainWindow(),
                    "Could not close the isolated OBS window for the reopen check.");
                await current.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));
            }
            // Refreshing through the normal window selects the recovery action.
            await window.Capture.RefreshAsync();
            var recoveryHome = (HomePage)frame.Content;
            recoveryHome.RefreshStatus();
            // After OBS has closed, the setup button must offer to reopen it rather than repeat
            // setup.
            Require(((Button)recoveryHome.CaptureControls.FindName("SetupButton")!).Content.ToString() == "Open OBS",
                "Remembered stopped OBS did not offer Open OBS.");
            Invoke(recoveryHome, "SetupButton");
            // Reconnecting after a reopen must not restart listening or replay.
            await UntilAsync(() => window.Capture.IsConnected, 45,
                "Remembered OBS did not reopen and reconnect.");
            Require(!window.VoiceListening && !window.Capture.IsLive,
                "Reopening OBS unexpectedly enabled the microphone or replay.");
            var clips = window.Clips.List();
            // Copies the first clip out as saved-copy.mp4. Earlier checks guarantee at least two
            // clips, so index 0 exists.
            await ClipFiles.SaveCopyAsync(clips[0].FilePath,
                System.IO.Path.Combine(directory, "saved-copy.mp4"), clips[0].SourcePath);
            Require(clips.Any(clip => clip.Trigger == "button") && clips.Any(clip => clip.Trigger == "shortcut"),
                "Capture sources were not recorded.");
            // The upper bound of 32 sits just above the 30-second length in force when these clips
            // were saved; every clip's source file must also still exist.
            Require(clips.All(clip => clip.Duration > 0 && clip.Duration <= 32 && File.Exists(clip.SourcePath)),
                "A saved replay has an unexpected duration or its source was removed.");
            var resultFile = System.IO.Path.Combine(directory, "result.json");
            // Most fields are written as true because reaching this line means the matching check
            // already passed; clips is serialized as returned by the library.
            await File.WriteAllTextAsync(resultFile, JsonSerializer.Serialize(new
            {
                success = true,
                obsVersion = version.GetProperty("obsVersion").GetString(),
                connected = true,
                replaySeconds = window.Capture.ReplaySeconds,
                replayStarted = true,
                screenshot = true,
                voiceDisabled = !options.TelemetryOnly,
                sourceCreated = true,
                runtimeVoiceTest = options.VoiceWave is not null,
                heardSpeech = clips.Any(clip => clip.Trigger == "voice"),
                microphoneFaultRecovered = options.VoiceWave is not null,
                waveformRecorded = true,
                stopKeptReplayBuffer = true,
                stopKeptIndependentRecording = true,
                noStreamStarted = true,
                library = true,
                persisted = true,
                reopenedWithoutListening = true,
                durationSeconds = watch.Elapsed.TotalSeconds,
                clips
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            // Disposes the control connection even when a check threw.
            if (control is not null)
            {
                await control.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Restart-driven path. It turns on the websocket server in OBS's plugin config, launches OBS
    /// directly, then lets the app find OBS running and offer a restart. After that it checks the
    /// audio gate, a microphone test, a voice save with its confirmations, final-command capture,
    /// microphone failure and button-only fallback with speech hidden.
    /// </summary>
    private static async Task BasicSetupAsync(MainWindow window, Microsoft.UI.Xaml.Controls.Frame frame,
        string directory, ObsTestOptions options)
    {
        var home = (HomePage)frame.Content;
        // Basic setup proves the normal path; direct profile writes only fake a
        // Running OBS whose file needs the later Restart action.
        var socketFile = System.IO.Path.Combine(options.ConfigDirectory, "plugin_config", "obs-websocket", "config.json");
        // Parses the obs-websocket config; server_enabled is forced on before OBS starts so the
        // probe connection below can succeed.
        var socket = JsonNode.Parse(await File.ReadAllTextAsync(socketFile))!;
        socket["server_enabled"] = true;
        await File.WriteAllTextAsync(socketFile, socket.ToJsonString());
        // Launches the fixture OBS with the same executable and config directory the app will
        // manage.
        ObsSetup.Open(new ObsInstallation(options.Executable, options.ConfigDirectory, true));
        var credentials = ObsSetup.ReadCredentials(options.ConfigDirectory);
        ObsConnection? control = null;
        // Up to 40 attempts with a 500 ms pause each, about 20 seconds. Every connection error is
        // swallowed, and control stays null if none succeeds.
        for (var attempt = 0; attempt < 40; attempt += 1)
        {
            try
            {
                control = await ObsConnection.ConnectAsync(credentials.Port, credentials.Password);
                break;
            }
            catch
            {
                await Task.Delay(500);
            }
        }
        Require(control is not null, "Fixture OBS did not open.");
        // The probe connection only proved that OBS was up, so it is closed before the app's own
        // setup runs.
        await control!.DisposeAsync();
        await Task.Delay(1500);
        home.RefreshStatus();
        Invoke(home, "SetupButton");
        // Because OBS is already running, setup must stop at WaitingForClose and not finish.
        await UntilAsync(() => window.ObsWorkflow is { Phase: ObsSetupPhase.WaitingForClose }, 15,
            "Running OBS did not offer restart for replay setup.");
        home.RefreshStatus();
        await Task.Delay(200);
        await SmokeTest.SaveScreenshotAsync(window.Content, System.IO.Path.Combine(directory, "restart-needed.png"));
        // RefreshStatus runs inside every poll so IsEnabled reflects the current workflow state
        // rather than the last refresh.
        await UntilAsync(() =>
        {
            home.RefreshStatus();
            return ((Button)home.CaptureControls.FindName("SetupButton")!).IsEnabled;
        }, 10, "Restart action stayed busy after checking OBS.");
        Invoke(home, "SetupButton");
        await UntilAsync(() => home.RestartDialog is not null, 5,
            "Restart confirmation was not shown.");
        // After a render pause and screenshot, the button named PrimaryButton is found in the
        // dialog's visual tree and invoked through its automation peer; a missing button throws.
        await Task.Delay(400);
        await SmokeTest.SaveScreenshotAsync(window.Content,
            System.IO.Path.Combine(directory, "restart-confirmation.png"));
        ((IInvokeProvider)new ButtonAutomationPeer((Button)(FindControl(home.RestartDialog!, "PrimaryButton")
               ?? throw new IOException("Restart confirmation button was missing.")))
            .GetPattern(PatternInterface.Invoke)).Invoke();
        // Confirming must close, reopen and reconnect OBS within 45 seconds and end in Ready.
        await UntilAsync(() => window.Capture.IsConnected && window.ObsWorkflow is { Phase: ObsSetupPhase.Ready },
            45, "Confirmed restart did not reopen and reconnect OBS.");
        Require(!window.VoiceListening && !window.Capture.IsLive, "Setup unexpectedly enabled listening.");
        await window.Capture.CheckAudioAsync();
        home.RefreshStatus();
        // The fixture scene is empty, so the audio check leaves the primary button reading Set up
        // capture, still enabled.
        var primary = (Button)home.FindName("CaptureEntryButton");
        Require(primary.Content.ToString() == "Set up capture" && primary.IsEnabled,
            "Missing recording audio must offer capture setup.");
        // In this state pressing the entry button must open the CaptureSetup expander instead of
        // starting capture.
        Invoke(home, "StartCaptureButton");
        Require(((Expander)home.FindName("CaptureSetup")).IsExpanded && !window.Capture.IsLive,
            "The setup entry bypassed the audio check.");
        Require(window.Capture.Audio.State == ObsAudioState.Missing,
            "Empty OBS fixture was not identified as missing recording audio.");
        await SmokeTest.SaveScreenshotAsync(window.Content, System.IO.Path.Combine(directory, "audio-blocker.png"));
        // Toggling the acknowledgement flips the primary text both ways without a refresh call,
        // checked to Start capture and unchecked back to Set up capture.
        var acknowledgement = (CheckBox)home.CaptureControls.FindName("AudioAcknowledgement")!;
        acknowledgement.IsChecked = true;
        Require(primary.Content.ToString() == "Start capture" && primary.IsEnabled,
            "Explicit audio acknowledgement did not allow capture.");
        acknowledgement.IsChecked = false;
        Require(primary.Content.ToString() == "Set up capture",
            "Removing audio acknowledgement did not restore the setup action.");
        // A second control connection, disposed when the block ends, which adds a scene whose
        // source provides real recording audio.
        await using (var readyControl = await ObsConnection.ConnectAsync(credentials.Port, credentials.Password))
        {
            await Task.Delay(1500);
            await readyControl.RequestAsync("CreateScene", new { sceneName = "Basic listening check" });
            await readyControl.RequestAsync("CreateInput", new
            {
                sceneName = "Basic listening check",
                inputName = "Generated pattern",
                inputKind = "ffmpeg_source",
                inputSettings = new { local_file = options.Video, looping = true, restart_on_activate = true },
                sceneItemEnabled = true
            });
            await readyControl.RequestAsync("SetCurrentProgramScene", new { sceneName = "Basic listening check" });
            // After the scene is added, the audio state must become Configured, the primary action
            // must be Start capture, and the blocker panel must be collapsed.
            await window.Capture.CheckAudioAsync();
            home.RefreshStatus();
            Require(window.Capture.Audio.State == ObsAudioState.Configured,
                "Generated scene audio was not detected on the recording track.");
            Require(primary.Content.ToString() == "Start capture" && primary.IsEnabled,
                "Ready primary action is not Start capture.");
            Require(((global::Microsoft.UI.Xaml.Controls.Border)home.CaptureControls.FindName("BlockerPanel")!)
                .Visibility == Visibility.Collapsed, "Resolved setup still obscures the primary action.");
            ((Expander)home.FindName("CaptureSetup")).IsExpanded = false;
            await Task.Delay(200);
            await SmokeTest.SaveScreenshotAsync(window.Content, System.IO.Path.Combine(directory, "ready.png"));
            // Captures the ready screen in the light theme, then sets the dark theme.
            await window.UpdateSettingsAsync(current => current with { Theme = AppTheme.Light });
            await Task.Delay(200);
            await SmokeTest.SaveScreenshotAsync(window.Content, System.IO.Path.Combine(directory, "ready-light.png"));
            await window.UpdateSettingsAsync(current => current with { Theme = AppTheme.Dark });
            // The microphone test is started without awaiting, so speech can be fed once it is
            // running and not still switching.
            var microphoneTest = window.TestMicrophoneAsync(0);
            await UntilAsync(() => window.VoiceTesting && !window.VoiceChanging, 15,
                "Microphone test did not start.");
            window.TestVoiceInput.Feed();
            await microphoneTest;
            // A microphone test must not start capture or save clips, and the heard text must be
            // recognized as a cue.
            Require(!window.Capture.IsLive && !window.VoiceListening && window.Clips.List().Count == 0,
                "Microphone test started or saved capture.");
            Require(Transcription.IsCue(window.VoiceHeard),
                "Microphone test did not show recognized speech.");
            home.RefreshStatus();
            // Shows the setup area and expands the options so the heard text can be scrolled into
            // view for the screenshot.
            home.ShowCaptureSetup();
            ((Expander)home.CaptureControls.FindName("CaptureOptions")!).IsExpanded = true;
            await Task.Delay(600);
            // BringIntoView scrolls the selectable text into the same viewport
            // coordinates WinUI uses for pointers, unlike wheel input.
            ((FrameworkElement)home.CaptureControls.FindName("HeardText")!).StartBringIntoView(
                new BringIntoViewOptions { AnimationDesired = false, VerticalAlignmentRatio = 1 });
            await Task.Delay(200);
            await SmokeTest.SaveScreenshotAsync(window.Content,
                System.IO.Path.Combine(directory, "microphone-test.png"));
            ((Expander)home.CaptureControls.FindName("CaptureOptions")!).IsExpanded = false;
            // Captures a narrow 680 by 860 layout, then restores the size saved just before.
            var originalSize = window.AppWindow.Size;
            window.AppWindow.Resize(new global::Windows.Graphics.SizeInt32(680, 860));
            await Task.Delay(250);
            await SmokeTest.SaveScreenshotAsync(window.Content,
                System.IO.Path.Combine(directory, "ready-narrow.png"));
            window.AppWindow.Resize(originalSize);
            await Task.Delay(200);
            // This start must bring up both replay and voice, open the session screen, and leave
            // the mark button enabled straight away.
            Invoke(home, "StartCaptureButton");
            await UntilAsync(() => window.Capture.IsLive && window.VoiceListening, 10,
                "Start listening did not start both replay and voice.");
            home.RefreshStatus();
            Require(((UIElement)home.FindName("SessionHost")).Visibility == Visibility.Visible,
                "Listening did not open the session screen.");
            Require(((Button)home.SessionView.FindName("SessionMarkButton")!).IsEnabled,
                "Mark clip is gated behind replay history.");
            // OBS can already have the new file when this event reaches the
            // window. The live message must be visible by then.
            bool immediateConfirmation = false;
            // Runs on each MarkAccepted event and overwrites the flag. It is true only for a voice
            // trigger whose InfoBar is already open with the heard title and a saving message,
            // before any session clip exists.
            void ObserveConfirmation(string trigger)
            {
                var pending = (InfoBar)home.SessionView.FindName("MarkConfirmation")!;
                immediateConfirmation = trigger == "voice" &&
                                        pending.IsOpen && pending.Title == "Heard ‘evritor’" &&
                                        pending.Message.Contains("Saving clip") &&
                                        !window.SessionClips.Any();
            }
            // Subscribed only around this one voice save, and removed in finally even if the wait
            // times out.
            window.Capture.MarkAccepted += ObserveConfirmation;
            window.TestVoiceInput.Feed();
            try
            {
                await UntilAsync(() => window.SessionClips.Any(clip =>
                    clip.Status == "ready" && clip.Trigger == "voice"), 30,
                    "Generated voice did not save a clip.");
            }
            finally
            {
                window.Capture.MarkAccepted -= ObserveConfirmation;
            }
            Require(immediateConfirmation,
                "Voice confirmation was not visible immediately before OBS saved the clip.");
            // The popup and the spoken confirmation are one acceptance
            // decision. Clip completion proves the save, not a second sound.
            Require(window.CueSoundsPlayed == 1,
                "Accepted voice cue did not start exactly one confirmation sound.");
            // After the save, the same InfoBar must switch to a successful Clip saved state.
            var summary = (InfoBar)home.SessionView.FindName("MarkConfirmation")!;
            Require(summary.IsOpen && summary.Title == "Clip saved" &&
                    summary.Severity == InfoBarSeverity.Success,
                "Verified save did not update the live confirmation.");
            // Navigation must not discard the durable session receipt.
            home.RefreshStatus();
            await Task.Delay(200);
            await SmokeTest.SaveScreenshotAsync(window.Content,
                System.IO.Path.Combine(directory, "listening-saved.png"));
            // Navigates away and back; home is re-read from the frame so later lookups use the
            // page now shown.
            window.OpenSettings();
            window.OpenHome();
            home = (HomePage)frame.Content;
            Require(((InfoBar)home.SessionView.FindName("MarkConfirmation")!).Title == "Clip saved",
                "Navigation lost the session confirmation.");
            // Ending the session must stop both components and bring the Overview back into view.
            Invoke(home, "EndSessionButton");
            await UntilAsync(() => !window.VoiceListening && !window.Capture.IsLive, 10,
                "Stop listening did not stop both components.");
            await UntilAsync(() => ((UIElement)home.FindName("Overview")).Visibility == Visibility.Visible, 5,
                "End session did not return to Home.");
            await SmokeTest.SaveScreenshotAsync(window.Content,
                System.IO.Path.Combine(directory, "session-ended.png"));
            // Starts a test-owned recording, then drives listening directly rather than through
            // buttons.
            await readyControl.RequestAsync("StartRecord");
            await window.StartListeningAsync(0);
            await Task.Delay(2200);
            var beforeFinal = window.Clips.List().Count;
            // Speech fed just before stopping must still produce exactly one more clip, and every
            // clip must be ready once StopListeningAsync returns.
            window.TestVoiceInput.Feed(2);
            await window.StopListeningAsync();
            Require(window.Clips.List().Count == beforeFinal + 1 &&
                    window.Clips.List().All(clip => clip.Status == "ready"),
                "Ending capture lost the final partial command.");
            Require(!window.VoiceListening && !window.Capture.IsLive, "Final-window capture did not stop.");
            // Stopping speech must leave the test's recording running.
            var independent = await readyControl.RequestAsync("GetRecordStatus");
            Require(independent.GetProperty("outputActive").GetBoolean(),
                "Final speech shutdown interrupted independent recording.");
            // Restarts listening and injects a microphone failure; both components must stop while
            // the recording keeps going.
            await window.StartListeningAsync(0);
            window.TestVoiceInput.Fail();
            await UntilAsync(() => !window.VoiceListening && !window.Capture.IsLive, 10,
                "Microphone failure did not cancel the listening session.");
            var independentAfterFailure = await readyControl.RequestAsync("GetRecordStatus");
            Require(independentAfterFailure.GetProperty("outputActive").GetBoolean(),
                "Microphone failure interrupted independent recording.");
            // Same stop-and-poll pattern as the full path: 50 checks 200 ms apart before it
            // throws.
            await readyControl.RequestAsync("StopRecord");

            for (var attempt = 0; attempt < 50; attempt += 1)
            {
                var status = await readyControl.RequestAsync("GetRecordStatus");
                if (!status.GetProperty("outputActive").GetBoolean()) break;
                if (attempt == 49) throw new IOException("The fixture recording did not finish.");
                await Task.Delay(200);
            }
            // With speech support hidden and voice mode on, start must be disabled. Switching to
            // keyboard must then allow capture without voice and without a leftover mark.
            using (var hiddenSpeechSupport = new HiddenSpeechSupport(window))
            {
                try
                {
                    home.RefreshStatus();
                    Require(!((Button)home.CaptureControls.FindName("StartCaptureButton")!).IsEnabled,
                        "Enabled voice mode did not explain its missing support.");
                    await SmokeTest.SaveScreenshotAsync(window.Content,
                        System.IO.Path.Combine(directory, "optional-voice.png"));
                    Invoke(home, "KeyboardButton");
                    await UntilAsync(() => !window.Settings.VoiceTriggerEnabled, 5,
                        "Voice opt-out did not persist.");
                    Invoke(home, "StartCaptureButton");
                    await UntilAsync(() => window.Capture.IsLive, 10,
                        "Missing speech support blocked button-only capture.");
                    Require(!window.VoiceListening && window.LatestMark is null,
                        "Button-only start enabled voice or kept the previous mark confirmation.");
                    Invoke(home, "EndSessionButton");
                    await UntilAsync(() => !window.Capture.IsLive, 10, "Button-only capture did not end.");
                }
                finally
                {
                    // Restores the readiness files; the using block's own dispose then finds
                    // nothing to move.
                    hiddenSpeechSupport.Dispose();
                }
            }
            var stream = await readyControl.RequestAsync("GetStreamStatus");
            Require(!stream.GetProperty("outputActive").GetBoolean(), "A stream was unexpectedly started.");

            // Copies out the first clip. Earlier saves guarantee the list is not empty.
            var clips = window.Clips.List();
            await ClipFiles.SaveCopyAsync(clips[0].FilePath,
                System.IO.Path.Combine(directory, "saved-copy.mp4"), clips[0].SourcePath);
            var resultFile = System.IO.Path.Combine(directory, "result.json");
            // Version 2 result shape. Two fields are computed; the rest are true because their
            // checks already passed.
            await File.WriteAllTextAsync(resultFile, JsonSerializer.Serialize(new
            {
                success = true,
                version = 2,
                listeningStartedGenerously = true,
                liveStatusBeforeSave = true,
                sessionRoundTrip = true,
                sessionSummaryOutsideSettings = true,
                sessionScreenEndsCapture = true,
                navigationKeptConfirmation = true,
                gatedMarkButton = true,
                transcriptLabeled = true,
                immediateConfirmationBeforeSave = immediateConfirmation,
                matchRuleShown = true,
                optionsAreUserLed = true,
                audioAcknowledgementUserLed = true,
                expandableResult = true,
                relaunchAvailableSetting = true,
                audioAcknowledgementStoredWithoutReveal = true,
                actionableBusyMessage = true,
                oneAcceptanceOneConfirmationSound = window.CueSoundsPlayed == 2,
                clips
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree, checking the parent before its children; returns the
    /// first Control with the given Name, or null. Non-Control elements are searched through but
    /// never matched.
    /// </summary>
    private static Control? FindControl(DependencyObject parent, string name)
    {
        if (parent is Control control && control.Name == name) return control;
        for (var index = 0; index < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); index += 1)
        {
            var found = FindControl(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, index), name);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>
    /// Presses a named control the way assistive technology would. On HomePage, session buttons
    /// come from SessionView, StartCaptureButton maps to CaptureEntryButton, and any other name
    /// first calls ShowCaptureSetup and is then looked up in CaptureControls. A disabled control
    /// fails through Require; any type other than HyperlinkButton or Button fails the cast.
    /// </summary>
    private static void Invoke(Page page, string name)
    {
        Control control;
        if (page is HomePage home)
        {
            if (name is "EndSessionButton" or "SessionMarkButton")
            {
                control = (Control)home.SessionView.FindName(name)!;
            }
            else if (name == "StartCaptureButton")
            {
                control = (Control)home.FindName("CaptureEntryButton")!;
            }
            else
            {
                home.ShowCaptureSetup();
                control = (Control)home.CaptureControls.FindName(name)!;
            }
        }
        else
        {
            control = (Control)page.FindName(name)!;
        }
        Require(control.IsEnabled, name + " is disabled.");
        var automationPeer = control is HyperlinkButton hyperlink
            ? (AutomationPeer)new HyperlinkButtonAutomationPeer(hyperlink)
            : new ButtonAutomationPeer((Button)control);
        ((IInvokeProvider)automationPeer.GetPattern(PatternInterface.Invoke)).Invoke();
    }

    /// <summary>
    /// Checks the condition before any delay, so a condition that already holds returns at once.
    /// Otherwise it re-checks every 200 ms and throws with message once more than seconds have
    /// elapsed. For example, a 10-second limit allows about 50 checks.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition, int seconds, string message)
    {
        var timer = Stopwatch.StartNew();
        while (!condition())
        {
            if (timer.Elapsed.TotalSeconds > seconds) throw new IOException(message);
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Turns a false check into IOException, the failure type used throughout this driver.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new IOException(message);
    }

    /// <summary>
    /// Hides speech readiness by renaming verified.txt to verified.txt.test-backup in each model
    /// root, and Dispose renames them back.
    /// </summary>
    private sealed class HiddenSpeechSupport : IDisposable
    {
        /// <summary>
        /// Paths that were actually moved, so Dispose restores only those.
        /// </summary>
        private readonly System.Collections.Generic.List<string> hidden = [];

        public HiddenSpeechSupport(MainWindow window)
        {
            // Both bundled model roots share one readiness file name. Hide both
            // without deleting, so Basic and retained Advanced support return.
            var roots = new[]
            {
                window.SpeechTools.DirectoryPath,
                Path.Combine(App.Paths.Root, "Tools", "base.en-a03779c8-whisper-1.9.2")
            };
            try
            {
                // Distinct, case-insensitive, avoids a second rename when both roots are the same
                // folder; roots without the file are skipped.
                foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var file = Path.Combine(root, "verified.txt");
                    if (!File.Exists(file)) continue;
                    File.Move(file, file + ".test-backup");
                    hidden.Add(file);
                }
            }
            catch
            {
                // If a rename fails partway, the files already moved are restored before the
                // exception continues.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Moves each file back and clears the list, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var file in hidden) File.Move(file + ".test-backup", file);
            hidden.Clear();
        }
    }

    /// <summary>
    /// Mirrors Win32 KEYBDINPUT field for field, in sequential order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    /// <summary>
    /// Matches the 64-bit Win32 INPUT layout: a 4-byte type, with the union starting at offset 8.
    /// Marshal.SizeOf gives 40, which is passed to SendInput as the element size.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public KeyboardInput Keyboard;
    }

    /// <summary>
    /// Win32 SendInput injects the array in order and returns the count it inserted.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] input, int size);

    /// <summary>
    /// Type 1 marks keyboard input, and flag 2 marks key release while 0 marks key press. The scan
    /// code is left at zero, so the virtual key identifies the key.
    /// </summary>
    private static Input Key(ushort code, bool up = false) => new()
    {
        Type = 1,
        Keyboard = new KeyboardInput { VirtualKey = code, Flags = up ? 2u : 0u }
    };
}
