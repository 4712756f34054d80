/*
 * Backs the main window's tutorial overlay, capture-app selection and voice capture, and exposes
 * the services that pages read from the window. For the tutorial, RevealTutorialStep moves to the
 * page the current step needs. RefreshTutorial then picks a target control and wording for that
 * step, using the readiness snapshot built by TutorialReadiness. For voice, SetVoiceAsync is the
 * single path that starts or stops a VoiceCapture, one call at a time through the voiceOperation
 * gate. A voiceGeneration counter lets callbacks from an older session recognise that they are
 * stale. DispatchCueAsync moves voice cues onto the UI thread to mark clips, and
 * TestMicrophoneAsync runs a short test session through the same SetVoiceAsync path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvriTor.App.Views;
using EvriTor.Core;
using EvriTor.Core.Accounts;
using EvriTor.Core.Admin;
using EvriTor.Core.AdminWork;
using EvriTor.Core.Clips;
using EvriTor.Core.Highlights;
using EvriTor.Core.Media;
using EvriTor.Core.Obs;
using EvriTor.Core.Onboarding;
using EvriTor.Core.Speech;
using EvriTor.Core.Telemetry;
using EvriTor.Core.Updates;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT.Interop;
using Windows.UI;

namespace EvriTor.App;

public sealed partial class MainWindow : Window
{
    public AppSettings Settings => settingsEditor.Current;
    internal Task SettingsReady => settingsReady.Task;
    public ClipStore Clips { get; }
    public CaptureSession Capture { get; }
    public ClipEditing Editing { get; }
    public Transcription Transcription { get; }
    public HighlightWorkflow Highlights { get; }
    public RecordingJobs RecordingJobs { get; }
    public IAnalysisService Analysis { get; }
    public ClipRatings Ratings { get; }
    public FeedbackReports Feedback { get; }
    public ProductTelemetry Telemetry { get; }
    /// <summary>
    /// Gives "off" when no telemetry configuration exists, "development" when the configuration is
    /// a test one, and "production" otherwise.
    /// </summary>
    internal string TelemetryMode => telemetryConfiguration is null
        ? "off" : telemetryConfiguration.IsTest ? "development" : "production";
    public AccountClient Account { get; }
    public AdminWorkspace Admin { get; }
    public AdminWorkWorkspace AdminWork { get; }
    public bool SignOutPending { get; private set; }
    /// <summary>
    /// True only in smoke-test mode, and only when the smoke directory contains auth-test.json, so
    /// smoke runs can opt into real account checks.
    /// </summary>
    internal bool VerifyAccounts => smokeDirectory is not null
        && File.Exists(Path.Combine(smokeDirectory, "auth-test.json"));
    /// <summary>
    /// Always false during an account transition or a pending sign-out. Otherwise a smoke test that
    /// is not verifying accounts passes without an account, and every other run needs
    /// Account.HasAccess.
    /// </summary>
    public bool CanUseApp => !accountTransition && !SignOutPending
        && ((IsSmokeTest && !VerifyAccounts) || Account.HasAccess);
    internal AppUpdates Updates { get; }
    /// <summary>
    /// After the tutorial records the new app, the step is revealed again so the overlay text picks
    /// up the new CaptureAppName.
    /// </summary>
    internal void TutorialCaptureAppChanged()
    {
        Tutorial.NoteCaptureAppChanged();
        RevealTutorialStep();
    }

    private TutorialReadiness TutorialReadiness()
    {
        // A live connection does not count as connected while an OBS setup workflow is still
        // pending.
        bool connected = Capture.IsConnected && !(ObsWorkflow?.Pending ?? false);
        // Recording audio counts as ready if the capture app reports it configured, or if the user
        // acknowledged audio on the home page's capture controls without verification.
        bool audioReady = Capture.Audio.State == ObsAudioState.Configured
            || (ContentFrame.Content is HomePage home && home.CaptureControls.TutorialAudioAcknowledged);
        return new TutorialReadiness(connected, audioReady, ContentFrame.Content is FeedbackPage);
    }

    private async Task SkipTutorialAsync()
    {
        // The overlay is stopped and hidden before the skip is persisted, so the UI reacts at once
        // even if SkipAsync is slow or fails.
        Tutorial.Stop();
        TutorialOverlay.Hide();
        (ContentFrame.Content as HomePage)?.RefreshStatus();
        try
        {
            await App.Tutorial.SkipAsync(CancellationToken.None);
        }
        catch (Exception failure)
        {
            try
            {
                LogTo("tutorial.log", failure.Message);
            }
            catch
            {
                // Logging is best effort.
            }
        }
    }

    private void StopTutorial()
    {
        Tutorial.Stop();
        TutorialOverlay.Hide();
        tutorialWelcome?.Hide();
    }

    private void RevealTutorialStep()
    {
        // Nothing is navigated when the tutorial is inactive or the app is blocked behind sign-in.
        if (!Tutorial.IsActive || !CanUseApp)
        {
            return;
        }
        if (Tutorial.Step == TutorialStep.UseRecording)
        {
            OpenRecordings();
        }
        // Every step from ChooseWorkflow through SaveMoment lives on Home. From ConnectCapture
        // onward, the capture setup is opened only while no session is live, and CheckAudio also
        // expands the capture options.
        if (Tutorial.Step is >= TutorialStep.ChooseWorkflow and <= TutorialStep.SaveMoment)
        {
            OpenHome();
            if (ContentFrame.Content is HomePage home && !Capture.IsLive
                && Tutorial.Step is >= TutorialStep.ConnectCapture and <= TutorialStep.SaveMoment)
            {
                home.ShowCaptureSetup();
                if (Tutorial.Step == TutorialStep.CheckAudio)
                {
                    home.CaptureControls.ShowTutorialCaptureOptions();
                }
            }
        }
        // The first refresh uses the page as it is now. The queued refresh runs later on the UI
        // queue, giving a newly shown page time to load, then scrolls the target into view without
        // animation.
        RefreshTutorial();
        DispatcherQueue.TryEnqueue(() =>
        {
            RefreshTutorial();
            TutorialOverlay.Target?.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
        });
    }

    internal void RefreshTutorial()
    {
        // The overlay is hidden while the tutorial is inactive, the app is unusable, the root is
        // not yet loaded, or the welcome prompt is still open.
        if (!Tutorial.IsActive || !CanUseApp || !Root.IsLoaded || tutorialWelcome is not null)
        {
            TutorialOverlay.Hide();
            return;
        }
        object page = ContentFrame.Content;
        // Home hosts every step. The recordings page also hosts the overlay in the recording
        // workflow, and the feedback page hosts it on the feedback step; any other page hides it.
        if (page is not HomePage
            && !(Tutorial.Workflow == TutorialWorkflow.Recording && page is RecordingsPage)
            && !(Tutorial.Step == TutorialStep.Feedback && page is FeedbackPage))
        {
            TutorialOverlay.Hide();
            return;
        }
        HomePage? home = page as HomePage;
        CaptureControls? controls = home?.CaptureControls;
        // HomeTab is only a starting value. Every case reassigns target, and FindName lookups may
        // still yield null when the named element is absent.
        FrameworkElement? target = HomeTab;
        string title, body, action, note;
        TutorialReadiness readiness = TutorialReadiness();
        switch (Tutorial.Step)
        {
            case TutorialStep.ChooseWorkflow:
                target = home?.FindName("Cards") as FrameworkElement;
                title = "How will you make clips?";
                body = "For live moments, choose Set up capture. Already have a video? Choose recording gets you started without OBS.";
                action = "Click one of the two starting buttons.";
                note = "Nothing starts automatically. Skip whenever you want.";
                break;
            case TutorialStep.ConnectCapture:
                target = controls?.FindName("CaptureAppPicker") as FrameworkElement;
                title = "Connect your capture app.";
                body = "Choose OBS Studio or Streamlabs Desktop, then use the setup button below. Finish any first-time screens in "
                    + CaptureAppName + ", then return here.";
                // The action line switches once the readiness snapshot reports a connection,
                // telling the user they can press Next.
                action = readiness.Connected
                    ? CaptureAppName + " is connected. Select Next."
                    : "Use Set up " + CaptureAppName + " and wait for Connected.";
                note = "Keep your scenes. Existing recording and restart safeguards still apply.";
                break;
            case TutorialStep.CheckAudio:
                target = controls?.FindName("CaptureOptions") as FrameworkElement;
                title = "Make sure your clips have sound.";
                body = "Select Show " + CaptureAppName
                    + " and check the recording audio. The command microphone is separate from the sound in clips. Voice trigger is optional; turn it off for button and shortcut capture.";
                // There are three stages here: the capture app not yet opened, then opened but
                // with unverified audio, then ready.
                action = !Tutorial.AudioOpened
                    ? "Select Show " + CaptureAppName + ", check audio there, then return."
                    : !readiness.RecordingAudioReady
                        ? "Audio is unverified. Check your tracks, or explicitly choose Continue without verified recording audio."
                        : "After checking the recording audio, select Next.";
                note = "A connected app does not prove that a particular sound is present. Confirm your recording tracks.";
                break;
            case TutorialStep.SaveMoment:
                // While live, the overlay points at the session's Mark clip button; otherwise it
                // points at the button that starts capture.
                target = Capture.IsLive
                    ? home?.SessionView.FindName("SessionMarkButton") as FrameworkElement
                    : home?.FindName("CaptureEntryButton") as FrameworkElement;
                title = Capture.IsLive || Tutorial.ClipSaved ? "Now save a moment." : "Start your capture session.";
                body = Capture.IsLive || Tutorial.ClipSaved
                    ? "Click Mark clip, or press Ctrl+Alt+C if the shortcut is available. With voice enabled, you can also say ‘evritor’."
                    : "Click Start capture. If voice setup blocks you, choose Use button and shortcut only, or finish your microphone setup.";
                action = Tutorial.ClipSaved
                    ? "Your first clip was saved. Select Next."
                    : Capture.IsLive ? "Save a moment with Mark clip." : "Click Start capture when you are ready.";
                note = "Early clips can be shorter while replay history builds.";
                break;
            case TutorialStep.UseRecording:
                if (page is RecordingsPage recordings)
                {
                    FrameworkElement? browse = recordings.FindName("BrowseButton") as FrameworkElement;
                    // The Browse button is preferred only while it is visible; otherwise the
                    // overlay falls back to the Choose button.
                    target = browse is { Visibility: Visibility.Visible }
                        ? browse : recordings.FindName("ChooseButton") as FrameworkElement;
                }
                else
                {
                    target = home?.FindName("ChooseRecordingButton") as FrameworkElement;
                }
                title = "Start with your recording.";
                body = "Choose a video, then use Find highlights to describe the moments you want. Review the suggestions and choose Save clip for the ones you like.";
                action = Tutorial.RecordingImported
                    ? "Recording imported. You can continue without running an analysis."
                    : "Choose recording, or Add recording, to import a video.";
                note = "Finding AI highlights uses your daily allowance. Running an analysis is optional for this tutorial.";
                break;
            // Handles the Feedback step and any step not listed above. It points at the feedback
            // category box once that page is open, or at the Feedback tab before it.
            default:
                target = page is FeedbackPage feedback
                    ? feedback.FindName("CategoryBox") as FrameworkElement : FeedbackTab;
                title = "Have a bug or a good idea?";
                body = "Open the Feature Requests tab. Choose Bug to report a problem or Feature request to suggest an improvement.";
                action = readiness.FeedbackVisible
                    ? "You found it. You can finish without sending a report."
                    : "Click the message icon at the top right.";
                note = "No report needs to be written or sent to finish the tutorial.";
                break;
        }
        // A live session overrides the text of the first three steps with a pointer to End
        // session, because those steps cannot be redone while capturing.
        if (Capture.IsLive && Tutorial.Step is >= TutorialStep.ChooseWorkflow and <= TutorialStep.CheckAudio)
        {
            target = home?.SessionView.FindName("EndSessionButton") as FrameworkElement;
            title = "Your capture is still running.";
            body = "Going Back keeps your session running. Choose End session if you want to review setup or recording audio, or use Next to return to saving moments.";
            action = Tutorial.CanContinue(readiness)
                ? "Continue with Next, or end the session to review setup."
                : "End the session to choose a workflow.";
            note = "The tutorial never stops a capture session for you.";
        }
        // The last argument comes from Tutorial.CanContinue with the same readiness snapshot used
        // for the wording, so the text and the Next state agree.
        TutorialOverlay.Show(target, Tutorial.StepNumber, Tutorial.StepCount, title, body, action, note,
            Tutorial.CanContinue(readiness));
    }

    internal ObsTestOptions? ObsTest { get; }
    internal StreamlabsTestOptions? StreamlabsTest { get; }
    /// <summary>
    /// OBS test options win when both OBS and Streamlabs test options carry a voice wave.
    /// </summary>
    private string? VerificationVoiceWave
        => ObsTest?.VoiceWave ?? StreamlabsTest?.VoiceWave;
    /// <summary>
    /// With a generated test wave, the device list is a single placeholder entry, so microphone
    /// index 0 selects the generated input.
    /// </summary>
    internal IReadOnlyList<string> AvailableMicrophones() => VerificationVoiceWave is null
        ? VoiceCapture.Microphones()
        : new[] { "Generated test speech (no microphone)" };
    internal GeneratedVoiceInput? TestVoiceInput { get; private set; }
    public ObsSetupWorkflow? ObsWorkflow { get; private set; }
    public ObsInstallation? SelectedObs { get; private set; }
    public CaptureAppInstallation? SelectedCapture { get; private set; }
    public string CaptureAppName => Settings.CaptureApp == CaptureAppKind.Streamlabs ? "Streamlabs" : "OBS";
    /// <summary>
    /// Returns instances of whichever app the user has previously selected.
    /// </summary>
    public IReadOnlyList<CaptureAppInstallation> DetectCaptureInstallations()
    {
        // Only the app kind chosen in Settings is searched; the other app's installations are
        // never returned here.
        if (Settings.CaptureApp == CaptureAppKind.Streamlabs)
        {
            return CaptureAppInstallation.DetectStreamlabs();
        }
        // In OBS test mode, the preconfigured ObsInstallations list replaces real detection.
        IReadOnlyList<ObsInstallation> detected = ObsTest is null
            ? ObsSetup.Detect() : ObsInstallations;
        return detected
            .Select(CaptureAppInstallation.FromObs)
            .ToArray();
    }
    /// <summary>
    /// Constructs the right setup host for a given installation.
    /// </summary>
    internal IObsSetupHost CaptureSetupHost(CaptureAppInstallation installation) => installation.App == CaptureAppKind.Streamlabs
        ? new StreamlabsSetupHost(this, installation)
        : new ObsSetupHost(this, installation.AsObs());
    /// <summary>
    /// Streamlabs is shown through a fresh host instance, while OBS uses the static
    /// ObsSetupHost.Show with the OBS view of the installation.
    /// </summary>
    internal void ShowCaptureApp(CaptureAppInstallation installation)
    {
        if (installation.App == CaptureAppKind.Streamlabs)
        {
            new StreamlabsSetupHost(this, installation).Show();
            return;
        }
        ObsSetupHost.Show(installation.AsObs());
    }
    public IReadOnlyList<ObsInstallation> ObsInstallations { get; }
    public bool CaptureConfigurationBusy { get; private set; }
    public DateTimeOffset? SessionStarted { get; private set; }
    public double MicrophoneLevel => voice?.Level ?? 0;
    public IReadOnlyList<ClipRecord> SessionClips
    {
        get
        {
            // The whole clip store is listed and filtered by this session's ids on every read, so
            // callers should cache the result rather than read it repeatedly.
            return Clips.List().Where(clip => sessionClipIds.Contains(clip.Id)).ToArray();
        }
    }
    internal MarkConfirmation? LatestMark { get; private set; }
    public bool VoiceTesting { get; private set; }
    public bool VoiceChanging { get; private set; }
    public string? VoiceHeard => voice?.Feedback.Heard ?? lastHeard;
    /// <summary>
    /// A non-empty warning from live feedback wins. Otherwise the input warning is used, and after
    /// the capture stops, the warning saved at stop time.
    /// </summary>
    public string? VoiceWarning => voice?.Feedback.Warning is { Length: > 0 } warning
        ? warning : voice?.InputWarning ?? lastVoiceWarning;
    public bool VoiceListening => voice is not null && !VoiceTesting;
    /// <summary>
    /// While a change is in progress or voice is off, the locally stored status is shown instead of
    /// the capture's live status.
    /// </summary>
    public string VoiceStatus => VoiceChanging || voice is null
        ? voiceStatus : voice.Feedback.Status;
    public async Task SetVoiceAsync(bool enabled, int microphone = 0,
        bool finish = false, bool test = false)
    {
        // Enabling is refused before taking the gate; disabling is always allowed so sign-out and
        // errors can still stop the microphone.
        if (enabled && !CanUseApp)
        {
            throw new InvalidOperationException("Sign in before using the microphone.");
        }
        // Serialises start and stop calls, so two callers never both replace the voice field.
        await voiceOperation.WaitAsync();
        VoiceChanging = true;
        try
        {
            VoiceCapture? previous = voice;
            if (previous is not null)
            {
                Telemetry.ListeningStopped();
                voiceStatus = finish ? "Finishing listening…" : "Stopping microphone…";
                // A plain stop bumps the generation at once, so cues still queued for this session
                // are dropped. A finish keeps it until FinishAsync returns, so final commands can
                // still mark clips.
                if (!finish)
                {
                    voiceGeneration++;
                }
                try
                {
                    if (finish)
                    {
                        await previous.FinishAsync();
                    }
                    // The heard text and warning are copied out so VoiceHeard and VoiceWarning
                    // still show them once voice is null.
                    lastHeard = previous.Feedback.Heard;
                    lastVoiceWarning = previous.Feedback.Warning;
                    if (previous.StopTimedOut)
                    {
                        lastVoiceWarning = "The final speech check timed out; a last command may have been missed.";
                    }
                }
                finally
                {
                    // This runs even if FinishAsync throws, so the old capture is always detached
                    // and disposed and its callbacks go stale.
                    voiceGeneration++;
                    voice = null;
                    await previous.DisposeAsync();
                }
            }
            VoiceTesting = false;
            voiceStatus = "Voice capture is off.";
            if (!enabled)
            {
                return;
            }
            // These checks run after the old session is stopped, so a refused enable leaves voice
            // off rather than half-running.
            if (!SpeechTools.Available)
            {
                throw new IOException("Set up listening on Home first.");
            }
            if (!test && !Capture.IsLive)
            {
                throw new IOException("Start capture before enabling the microphone.");
            }
            // Callbacks capture this number. For example, a session started as generation 4
            // ignores a late message once a stop has raised the counter to 5.
            int generation = ++voiceGeneration;
            VoiceTesting = test;
            lastHeard = "";
            lastVoiceWarning = "";
            string? generatedWave = VerificationVoiceWave;
            TestVoiceInput = generatedWave is null ? null : new GeneratedVoiceInput(generatedWave);
            // Test sessions discard cues; real sessions route each cue through DispatchCueAsync
            // with the session's generation.
            voice = await VoiceCapture.StartAsync(microphone, Transcription, (_, token) => test
                ? Task.CompletedTask : DispatchCueAsync(generation, token),
                message => DispatcherQueue.TryEnqueue(async () =>
                {
                    if (generation != voiceGeneration)
                    {
                        return;
                    }
                    microphoneTest?.Cancel();
                    try
                    {
                        try
                        {
                            await SetVoiceAsync(false);
                        }
                        finally
                        {
                            if (!test)
                            {
                                await Capture.StopAsync();
                            }
                        }
                    }
                    catch (Exception failure)
                    {
                        ShowCaptureError(failure.Message);
                    }
                    // Set last, because the inner SetVoiceAsync(false) overwrites voiceStatus with
                    // the voice-off text.
                    voiceStatus = lastVoiceWarning = message;
                }),
                message => DispatcherQueue.TryEnqueue(() =>
                {
                    if (generation == voiceGeneration)
                    {
                        voiceStatus = message;
                    }
                }), voiceLifetime.Token, TestVoiceInput);
            // Listening telemetry is sent only for real sessions that actually started, with a
            // fresh id each time.
            if (!test && voice.IsRunning)
            {
                await Telemetry.ListeningStartedAsync(Guid.NewGuid().ToString("N"));
            }
        }
        finally
        {
            VoiceChanging = false;
            // If StartAsync threw and left voice null, the testing flag is cleared so no caller
            // sees a test that is not running.
            if (voice is null)
            {
                VoiceTesting = false;
            }
            voiceOperation.Release();
        }
    }

    /// <summary>
    /// Returns a task that completes once the mark has finished on the UI thread. The task is
    /// cancelled if the token fires first, or if the UI queue refuses the work.
    /// </summary>
    private Task DispatchCueAsync(int generation, CancellationToken token)
    {
        // RunContinuationsAsynchronously keeps the awaiting voice pipeline from resuming inline
        // inside the UI callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenRegistration registration = token.Register(
            () => completion.TrySetCanceled(token));
        bool queued = DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                // Once the work has started, cancellation can no longer complete the task early;
                // disposing the registration a second time in finally is harmless.
                registration.Dispose();
                // This is rechecked on the UI thread, because voice may have stopped or restarted
                // between queuing and running.
                if (!token.IsCancellationRequested && generation == voiceGeneration
                    && VoiceListening)
                {
                    await MarkClipAsync("voice");
                }
                completion.TrySetResult();
            }
            catch (Exception failure)
            {
                completion.TrySetException(failure);
            }
            finally
            {
                registration.Dispose();
            }
        });
        if (!queued)
        {
            registration.Dispose();
            completion.TrySetCanceled();
        }
        return completion.Task;
    }

    public void CancelMicrophoneTest() => microphoneTest?.Cancel();
    public async Task TestMicrophoneAsync(int microphone)
    {
        if (!CanUseApp)
        {
            return;
        }
        // A test cannot overlap a live session, a pending voice change or another test; such calls
        // return silently.
        if (Capture.IsLive || VoiceTesting || VoiceChanging || microphoneTest is not null)
        {
            return;
        }
        // Background recording jobs are paused before the microphone is opened for listening.
        await RecordingJobs.PauseForListeningAsync();
        // Linked to the voice lifetime, so closing the window also cancels the test.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(voiceLifetime.Token);
        microphoneTest = cancellation;
        try
        {
            await SetVoiceAsync(true, microphone, test: true);
            // The test listens for eight seconds unless it is cancelled through
            // CancelMicrophoneTest or the lifetime token.
            await Task.Delay(TimeSpan.FromSeconds(8), cancellation.Token);
            string summary = voice?.TestSummary ?? "Microphone test ended.";
            // The summary is read first, and the finish stop lets final speech processing fill
            // lastHeard before the outcome message is chosen.
            await SetVoiceAsync(false, finish: true);
            voiceStatus = summary + (lastHeard is { Length: > 0 }
                ? " Test complete." : " No speech was recognized. Say ‘evritor’ and try again.");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            await SetVoiceAsync(false);
            voiceStatus = "Microphone test cancelled.";
        }
        finally
        {
            // Makes sure a test session never keeps running when an unexpected exception escapes.
            if (VoiceTesting)
            {
                await SetVoiceAsync(false);
            }
            // Cleared before the using block disposes the token source, so CancelMicrophoneTest
            // never touches a disposed source.
            microphoneTest = null;
        }
    }

    /// <summary>
    /// False when no hotkey object exists or its registration failed.
    /// </summary>
    public bool ShortcutAvailable => hotkey?.Registered == true;
    public bool IsSmokeTest => smokeDirectory is not null;
}
