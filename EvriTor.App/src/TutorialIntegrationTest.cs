/*
 * Drives the real main window through onboarding and throws InvalidOperationException at the first
 * broken expectation. RunAsync opens the tutorial and picks the capture workflow through the Home
 * buttons. It then checks the coach in a narrow window and around the feedback page, skips,
 * replays and walks the recording path, reading the persisted status in App.Tutorial back after
 * each skip. VerifyReadyCaptureAndLiveBackAsync then attaches the in-memory TutorialCaptureBackend
 * to run a live session under the coach. Buttons are pressed through automation peers, and fixed
 * delays let navigation and layout settle between steps.
 */
using System.Text.Json;
using EvriTor.App.Views;
using EvriTor.Core;
using EvriTor.Core.Onboarding;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvriTor.Core.Clips;
using EvriTor.Core.Obs;
namespace EvriTor.App;
internal static class TutorialIntegrationTest
{
    /// <summary>
    /// Requires a window with no tutorial running. Screenshots and the JSON result are written to
    /// directory.
    /// </summary>
    public static async Task RunAsync(MainWindow window, Frame frame, string directory)
    {
        var coach = (TutorialCoach)((FrameworkElement)window.Content).FindName("TutorialOverlay");
        if (window.Tutorial.IsActive || coach.Visibility is Visibility.Visible)
            throw new InvalidOperationException("An automated test must not receive an automatic tutorial.");
        // Read before anything changes, so the skip check can tell a user who already completed
        // the tutorial from one who has not.
        var initialStatus = await App.Tutorial.ReadStatusAsync();
        window.BeginTutorial();
        // A fixed pause gives navigation and the coach layout time to settle, because the checks
        // below read state directly afterwards.
        await Task.Delay(180);
        if (frame.Content is not HomePage home || coach.Visibility is not Visibility.Visible
            || window.Tutorial.Step is not TutorialStep.ChooseWorkflow)
            throw new InvalidOperationException("The tutorial did not open on the real Home controls.");
        // On the workflow choice step, Next must stay disabled until a workflow is picked.
        if (((Button)coach.FindName("NextButton")).IsEnabled)
            throw new InvalidOperationException("Tutorial advanced without a workflow choice.");
        Invoke((FrameworkElement)home.FindName("CaptureEntryButton"));
        await Task.Delay(180);
        // Choosing capture must move to ConnectCapture, aim the coach at the real app picker, open the
        // setup expander, and keep Next disabled until a real connection exists.
        if (window.Tutorial.Step is not TutorialStep.ConnectCapture
            || !ReferenceEquals(coach.Target, home.CaptureControls.FindName("CaptureAppPicker"))
            || !((Expander)home.FindName("CaptureSetup")).IsExpanded
            || ((Button)coach.FindName("NextButton")).IsEnabled)
            throw new InvalidOperationException("The setup coach must point at real controls and wait for an actual connection.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "tutorial-connect.png"));
        // Shrinks the window to 680 by 860 to check that the coach card still fits inside the
        // content.
        window.AppWindow.Resize(new(680, 860));
        await Task.Delay(180);
        var card = (Border)coach.FindName("Coach");
        // Maps the card's own rectangle into window-content coordinates. The right and bottom
        // edges may pass the content size by one unit.
        var bounds = card.TransformToVisual(window.Content).TransformBounds(new(0, 0,
            card.ActualWidth, card.ActualHeight));
        if (bounds.Left < 0 || bounds.Top < 0
            || bounds.Right > ((FrameworkElement)window.Content).ActualWidth + 1 || bounds.Bottom > ((FrameworkElement)window.Content).ActualHeight + 1)
            throw new InvalidOperationException("The tutorial controls overflow the narrow window.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "tutorial-narrow.png"));
        // The coach must hide while the feedback page is open and reappear on Home while the
        // tutorial is still active.
        window.OpenFeedback();
        await Task.Delay(120);
        if (coach.Visibility is Visibility.Visible)
            throw new InvalidOperationException("A setup coach must not cover a feedback draft.");
        window.OpenHome();
        await Task.Delay(120);
        if (coach.Visibility is not Visibility.Visible)
            throw new InvalidOperationException("Returning Home must restore the active coach.");
        Invoke((FrameworkElement)coach.FindName("SkipButton"));
        // A skip keeps a Completed status and otherwise records Skipped. For example, an initial
        // null or Skipped status expects Skipped, while an initial Completed expects Completed.
        await WaitForSkipAsync(window, coach, initialStatus == TutorialStatus.Completed
            ? TutorialStatus.Completed : TutorialStatus.Skipped);
        // If ClaimAutomaticStartAsync returns true here, a skipped tutorial could still be offered
        // automatically.
        if (window.Tutorial.IsActive || coach.Visibility is Visibility.Visible
            || await App.Tutorial.ClaimAutomaticStartAsync())
            throw new InvalidOperationException("Skip must close onboarding and suppress future automatic offers.");

        // Marks the tutorial completed, then checks that a manual start still works and that
        // skipping the replay leaves Completed intact.
        await App.Tutorial.CompleteAsync();
        window.BeginTutorial();
        await Task.Delay(120);
        if (!window.Tutorial.IsActive)
            throw new InvalidOperationException("Completed users must still be able to replay manually.");
        Invoke((FrameworkElement)coach.FindName("SkipButton"));
        await WaitForSkipAsync(window, coach, TutorialStatus.Completed);
        if (await App.Tutorial.ReadStatusAsync() != TutorialStatus.Completed
            || await App.Tutorial.ClaimAutomaticStartAsync())
            throw new InvalidOperationException("A skipped replay must never reset a completed tutorial.");

        // Exercise the library short-circuit explicitly. No imported media is needed.
        window.BeginTutorial();
        // The tutorial is driven straight to the recording path through its API, so no clip has to
        // be imported; Back from feedback must then land on UseRecording on the recordings page.
        window.Tutorial.ChooseWorkflow(TutorialWorkflow.Recording);
        window.Tutorial.NoteRecordingImported();
        // Every readiness flag is false, so advancing here cannot depend on a capture connection,
        // audio or a visible feedback page.
        window.Tutorial.Continue(new(Connected: false, RecordingAudioReady: false,
            FeedbackVisible: false));
        window.OpenFeedback();
        await Task.Delay(120);
        Invoke((FrameworkElement)coach.FindName("BackButton"));
        await Task.Delay(180);
        if (window.Tutorial.Step is not TutorialStep.UseRecording
            || frame.Content is not RecordingsPage || coach.Visibility is not Visibility.Visible)
            throw new InvalidOperationException("Back from recording feedback must restore the recording coach and page.");
        // Skips so that no tutorial is running when the live-capture check begins its own.
        Invoke((FrameworkElement)coach.FindName("SkipButton"));
        await Task.Delay(120);

        await VerifyReadyCaptureAndLiveBackAsync(window, frame, coach);

        // Written only after every assertion passes.
        await File.WriteAllTextAsync(Path.Combine(directory, "tutorial-result.json"), JsonSerializer.Serialize(
            new { Skipped = true, Initial = initialStatus?.ToString(), SetupAutomatic = true, NarrowWindow = true,
                DraftsAndNavigationGuarded = true, CompletedReplayPreserved = true, BackClampedToLibrary = true,
                LiveBackEndedStopped = true }));
    }

    /// <summary>
    /// In-memory capture backend that reports connected until disposed, a fixed replay
    /// configuration and configured audio, so Home sees a capture that is ready without an external
    /// app. Start and stop only flip the replay state, and saving throws because this fixture
    /// records nothing.
    /// </summary>
    private sealed class TutorialCaptureBackend : ICaptureBackend
    {
        public string AppName => "OBS";
        public bool IsConnected { get; private set; } = true;
        /// <summary>
        /// Holds the enum default until StartReplayAsync sets Running.
        /// </summary>
        private ReplayState state;
        public Task<ReplayConfiguration> ReadReplayConfigurationAsync(
            CancellationToken cancellationToken = default) => Task.FromResult(new ReplayConfiguration(true, 30));
        public Task<ReplayState> ReadReplayStateAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(state);
        public Task StartReplayAsync(CancellationToken cancellationToken = default)
        {
            state = ReplayState.Running;
            return Task.CompletedTask;
        }
        public Task StopReplayAsync(CancellationToken cancellationToken = default)
        {
            state = ReplayState.Offline;
            return Task.CompletedTask;
        }
        public Task<string> SaveReplayAsync(CancellationToken cancellationToken = default)
            => throw new NotSupportedException("This UI fixture never captures media.");
        public Task<ObsAudioReadiness> CheckAudioAsync(CancellationToken cancellationToken = default)
            => Task.FromResult(new ObsAudioReadiness(ObsAudioState.Configured, "Test recording route configured"));
        public ValueTask DisposeAsync()
        {
            IsConnected = false;
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Runs a live session under the coach. Choosing capture must only reveal setup, and the entry
    /// button then starts capture at Save a moment. Back must keep the session running and retarget
    /// the coach at End session, and End session must stop it. The settings and the backend
    /// attachment are restored in finally, even when a check throws.
    /// </summary>
    private static async Task VerifyReadyCaptureAndLiveBackAsync(MainWindow window, Frame frame, TutorialCoach coach)
    {
        var original = window.Settings;
        // Voice trigger is turned off through a record copy, and original is saved back in
        // finally.
        await window.SaveSettingsAsync(original with { VoiceTriggerEnabled = false });
        await window.Capture.AttachAsync(new TutorialCaptureBackend());
        try
        {
            window.BeginTutorial();
            await Task.Delay(150);
            var home = (HomePage)frame.Content;
            if (!home.CaptureControls.ReadyToStart)
                throw new InvalidOperationException("The ready-capture tutorial fixture is not ready.");
            Invoke((FrameworkElement)home.FindName("CaptureEntryButton"));
            await Task.Delay(120);
            if (window.Capture.IsLive || window.Tutorial.Step is not TutorialStep.ConnectCapture
                || !((Expander)home.FindName("CaptureSetup")).IsExpanded)
                throw new InvalidOperationException("Choosing a ready capture workflow must reveal setup without starting a session.");
            Invoke((FrameworkElement)coach.FindName("NextButton"));
            await Task.Delay(120);
            // Two Next presses, with TutorialAudioOpened called between them, are expected to
            // reach the Save a moment step.
            window.TutorialAudioOpened();
            Invoke((FrameworkElement)coach.FindName("NextButton"));
            await Task.Delay(120);
            Invoke((FrameworkElement)home.FindName("CaptureEntryButton"));
            // Polls up to 100 times at 20 ms, about 2 seconds, for the session to go live.
            for (var i = 0; i < 100 && !window.Capture.IsLive; i++) await Task.Delay(20);
            if (!window.Capture.IsLive)
                throw new InvalidOperationException("Start capture must work at the Save a moment step.");
            Invoke((FrameworkElement)coach.FindName("BackButton"));
            await Task.Delay(120);
            if (!window.Capture.IsLive || window.Tutorial.Step is not TutorialStep.SaveMoment
                || !ReferenceEquals(coach.Target, home.SessionView.FindName("EndSessionButton")))
                throw new InvalidOperationException("Back during capture must preserve the session and point at the visible End session control.");
            Invoke((FrameworkElement)home.SessionView.FindName("EndSessionButton"));
            for (var i = 0; i < 100 && window.Capture.IsLive; i++) await Task.Delay(20);
            if (window.Capture.IsLive)
                throw new InvalidOperationException("The explicit End session action did not stop capture.");
            Invoke((FrameworkElement)coach.FindName("SkipButton"));
            await Task.Delay(20);
            // Content is compared as text with EntryLabel, so the button must show the plain label
            // as soon as the coach is skipped.
            var entryText = ((Button)home.FindName("CaptureEntryButton")).Content?.ToString();
            if (entryText != home.CaptureControls.EntryLabel)
                throw new InvalidOperationException("Skipping must immediately restore the real capture entry label.");
        }
        finally
        {
            // Capture is stopped before the backend is detached, and the original settings are
            // saved last.
            await window.Capture.StopAsync();
            await window.Capture.DetachAsync();
            await window.SaveSettingsAsync(original);
        }
    }

    /// <summary>
    /// Presses a control through its automation Invoke pattern, the same route that accessibility
    /// clients use.
    /// </summary>
    private static void Invoke(FrameworkElement control) =>
        ((IInvokeProvider)FrameworkElementAutomationPeer.CreatePeerForElement(control)
            .GetPattern(PatternInterface.Invoke)).Invoke();

    /// <summary>
    /// Polls up to 100 times at 20 ms until the tutorial is inactive, the coach is hidden and the
    /// persisted status equals expected. The status is read only after both UI checks pass, because
    /// &amp;&amp; short-circuits.
    /// </summary>
    private static async Task WaitForSkipAsync(MainWindow window, TutorialCoach coach, TutorialStatus expected)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (!window.Tutorial.IsActive && coach.Visibility is not Visibility.Visible
                && await App.Tutorial.ReadStatusAsync() == expected)
                return;
            await Task.Delay(20);
        }
        throw new InvalidOperationException("The tutorial choice was not persisted.");
    }
}
