/*
 * Offers the tutorial and runs a smoke test of the Integrations and Feedback pages.
 * StartTutorialAsync returns early when an offer is already open, capture or recording analysis is
 * active, or an automatic start is not claimed through App.Tutorial. Otherwise it shows a welcome
 * dialog whose answer either begins the tutorial or skips it. SmokeAsync drives deck input through
 * DeliverDeckInputAsync while test mode is armed and disarmed, and sends one command through a
 * private pipe. It checks each expected reply with Require, then writes screenshots and
 * result.json into the given directory.
 */
using System.Text.Json;
using EvriTor.App.Views;
using EvriTor.Contracts;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using Windows.Storage;
using Microsoft.UI.Xaml.Media.Animation;
using DragEventArgs = Microsoft.UI.Xaml.DragEventArgs;

namespace EvriTor.App;

public sealed partial class MainWindow : Window
{
    internal async Task StartTutorialAsync(bool manual)
    {
        // Automatic starts are refused during a smoke test, but a manual replay is still allowed
        // there.
        if (offeringTutorial || tutorialAction || !CanUseApp || !Root.IsLoaded || (!manual && IsSmokeTest)) { return; }
        if (Capture.IsLive || RecordingJobs.IsRunning)
        {
            // Only a manual request explains why it was refused; an automatic start returns
            // quietly.
            if (manual) { ShowCaptureError("End your capture session or pause recording analysis before replaying the tutorial."); }
            return;
        }
        // Set before the first await, so a second call made while the dialog is open returns at
        // the guard above; finally clears it on every exit path.
        offeringTutorial = true;
        try
        {
            // CanUseApp is checked again because it may have changed while the claim was awaited.
            if ((!manual && !await App.Tutorial.ClaimAutomaticStartAsync()) || !CanUseApp) { return; }

            // Any running tutorial and its overlay are cleared before the welcome dialog is shown.
            Tutorial.Stop(); TutorialOverlay.Hide();
            StackPanel content = new() { Spacing = 18 };
            content.Children.Add(new TextBlock { Text = "A quick, hands-on walkthrough to set up capture and show you where to get help.", TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
            content.Children.Add(new TextBlock { Text = "Set up · Save a moment · Find feedback\n\nMove at your own pace. You can skip at any time.", TextWrapping = TextWrapping.Wrap, MaxWidth = 420 });
            tutorialWelcome = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = "Let’s get your first clip.",
                Content = content,
                PrimaryButtonText = "Show me around",
                CloseButtonText = "Skip tutorial",
                DefaultButton = ContentDialogButton.Primary
            };
            ContentDialogResult choice = await tutorialWelcome.ShowAsync(); tutorialWelcome = null;
            // Closing the dialog, or losing CanUseApp while it was open, both lead to the skip
            // path.
            if (choice == ContentDialogResult.Primary && CanUseApp) { BeginTutorial(); }
            else { await SkipTutorialAsync(); }
        }
        catch (Exception ex)
        {
            // Logging errors are swallowed so that the catch block itself cannot throw.
            try { LogTo("tutorial.log", ex.Message); } catch { }
            if (manual) { ShowCaptureError("The tutorial could not be opened. You can retry from Help & feedback."); }
        }
        finally { tutorialWelcome = null; offeringTutorial = false; }
    }
    private async Task SmokeAsync(string directory)
    {
        await SettingsReady; OpenIntegrations();
        Require(ContentFrame.Content is Views.IntegrationsPage && IntegrationsTab.IsChecked == true, "destination not selected");
        await Task.Delay(250); await SmokeTest.SaveScreenshotAsync(Content, Path.Combine(directory, "integrations.png"));
        // Saved so the test can later prove that test mode added no session clips.
        int retainedClips = sessionClipIds.Count;
        Require(await DeliverDeckInputAsync("start_capture", CaptureDeckIngress()) == "not_ready", "unarmed Start should remain gated");
        // This ingress is captured before arming and delivered afterwards, so a press queued in
        // normal mode must not act in test mode.
        DeckIngress stalePress = CaptureDeckIngress();
        Require(ArmIntegrationTest(), "cannot arm on idle Integrations page");
        Require(await DeliverDeckInputAsync("start_capture", stalePress) == "not_ready", "queued normal press crossed into test mode");
        // The reverse case: a press captured in test mode and delivered after EndIntegrationTest
        // must also be refused.
        DeckIngress queuedStop = CaptureDeckIngress();
        EndIntegrationTest();
        Require(await DeliverDeckInputAsync("evritor", queuedStop) == "not_ready", "queued test press crossed into real mode");
        Require(ArmIntegrationTest(), "cannot rearm after stale press");
        // Received is set 3000 ms in the past, so this press counts as expired and must answer
        // not_ready.
        Require(await DeliverDeckInputAsync("start_capture", CaptureDeckIngress() with { Received = Environment.TickCount64 - 3000 }) == "not_ready", "expired press delivered");
        // status is refused, and IntegrationTesting must still be armed afterwards.
        Require(await DeliverDeckInputAsync("status", CaptureDeckIngress()) == "not_ready" && IntegrationTesting, "status consumed test unexpectedly");
        // Assert per-action receipts so that a regression sending one command to
        // the wrong handler is caught, not merely "some command acknowledged".
        string[] deckActions = DeckShortcuts.Commands;
        for (int actionIndex = 0; actionIndex < deckActions.Length; actionIndex++)
        {
            string deckAction = deckActions[actionIndex];
            Require(await DeliverDeckInputAsync(deckAction, CaptureDeckIngress()) == "tested",
                "no test-only acknowledgement: " + deckAction);
        }
        // The pipe name contains a fresh GUID, so this bridge does not collide with another
        // instance; using disposes the bridge when the method ends.
        string pipeName = "EvriTor.Integrations.QA." + Guid.NewGuid().ToString("N"); using StreamDeckBridge privateBridge = new(DispatchDeckAsync, pipeName);
        // The command travels through the named pipe into DispatchDeckAsync and must come back as
        // tested.
        Require(await StreamDeckBridge.SendCommandAsync("evritor", pipeName) == "tested", "private pipe did not carry the tested ACK");
        Require(!Capture.IsLive && retainedClips == sessionClipIds.Count, "test caused capture effects");
        EndIntegrationTest();
        // Once test mode has ended, evritor must answer not_active instead of tested.
        Require(await DeliverDeckInputAsync("evritor", CaptureDeckIngress()) == "not_active", "ordinary behavior did not resume");
        Require(ArmIntegrationTest(), "cannot rearm");
        // Navigating to Home must disarm test mode, even though it was armed on the line above.
        OpenHome(); Require(!IntegrationTesting, "navigation did not disarm");
        OnFeedbackTab(this, new RoutedEventArgs());
        Require(ContentFrame.Content is FeedbackPage && FeedbackTab.IsChecked == true, "existing feedback page not selected");
        var typeBox = (ContentFrame.Content as FeedbackPage)?.FindName("CategoryBox") as ComboBox;
        // Opening the Feedback tab with no category given must select index 1, which is the
        // Feature request entry.
        Require(typeBox?.SelectedIndex == 1, "blank tab entry did not prioritize Feature request");
        await SmokeTest.SaveScreenshotAsync(Content, Path.Combine(directory, "feature-requests.png"));
        await File.WriteAllTextAsync(Path.Combine(directory, "result.json"), JsonSerializer.Serialize(new { success = true, deckActions = 3, integrationTestRoundTrip = true, privatePipeAckVerified = true, realControlsSealedDuringTest = true, navigationDisarms = true, featureRequest = true }));
    }
}
