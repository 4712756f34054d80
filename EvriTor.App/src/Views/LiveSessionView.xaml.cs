/*
 * Shows the live capture screen by copying the window's current session state into its controls
 * whenever Refresh runs, and sends button and toggle actions back to the window. Refresh runs once
 * when the view is built and again after each handler finishes, so the screen catches up with the
 * window after every action. The refreshing flag marks when Refresh itself is setting controls, so
 * the sound toggle does not save that value back. The ending flag keeps both buttons disabled
 * while the session stops.
 */
using EvriTor.Core;
using EvriTor.Core.Clips;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.ViewManagement;

namespace EvriTor.App.Views;

public sealed partial class LiveSessionView : UserControl
{
    private readonly MainWindow window;
    /// <summary>
    /// clipCount starts at -1 so the first Refresh always assigns the list, even an empty one.
    /// displayedMark is compared to the window's latest mark by reference.
    /// </summary>
    private bool refreshing, ending; private int clipCount = -1; private MainWindow.MarkConfirmation? displayedMark; private Storyboard? confirmationAnimation;
    public LiveSessionView(MainWindow window)
    {
        this.window = window; InitializeComponent(); Refresh();
    }
    public void Refresh()
    {
        refreshing = true;
        SessionTitle.Text = window.VoiceListening ? "Listening" : "Live capture";
        ElapsedText.Text = window.SessionStarted is { } start
            ? $"{DateTimeOffset.UtcNow - start:hh\\:mm\\:ss} · {window.CaptureAppName} replay active" : "";
        MicrophoneText.Text = window.VoiceListening ? "Microphone · " + window.Settings.MicrophoneName
            : "Microphone off · button and shortcut capture";
        MicrophoneMeter.Value = window.MicrophoneLevel;
        SpeechStatus.Text = window.VoiceStatus;
        SpeechStatus.Visibility = window.VoiceListening || window.VoiceChanging ? Visibility.Visible : Visibility.Collapsed;
        HeardText.Text = window.VoiceHeard.Length > 0 ? "What it heard: “" + window.VoiceHeard + "”" : "";
        HeardText.Visibility = window.VoiceHeard.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        VoiceWarningText.Text = window.VoiceWarning;
        VoiceWarningText.Visibility = window.VoiceWarning.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        SoundToggle.IsOn = window.Settings.CueSoundEnabled;
        SessionMarkButton.IsEnabled = window.Capture.IsLive && window.Capture.IsConnected && !window.Capture.Busy && !ending && !window.VoiceChanging;
        EndSessionButton.IsEnabled = !window.Capture.Busy && !ending && !window.VoiceChanging;
        SessionStatus.Text = window.Capture.Status; SessionReplayLength.Text = window.ReplayLengthStatus;
        // A new confirmation object restarts the banner even if its text is unchanged, and null
        // closes it. Opacity is set back to 1 first, so a stopped animation cannot leave the
        // banner faded.
        if (!ReferenceEquals(displayedMark, window.LatestMark))
        {
            displayedMark = window.LatestMark; confirmationAnimation?.Stop();
            MarkConfirmation.Opacity = 1; MarkConfirmation.IsOpen = displayedMark is not null;
            if (displayedMark is { } confirmation) { MarkConfirmation.Title = confirmation.Title; MarkConfirmation.Message = confirmation.Message; MarkConfirmation.Severity = confirmation.Severity;
                // The 250 ms fade from 0.4 to 1 runs only when system animations are on. Otherwise
                // the banner stays at full opacity.
                if (new UISettings().AnimationsEnabled) { DoubleAnimation animation = new() { From = .4, To = 1, Duration = new(TimeSpan.FromMilliseconds(250)) }; Storyboard.SetTarget(animation, MarkConfirmation); Storyboard.SetTargetProperty(animation, nameof(UIElement.Opacity)); confirmationAnimation = new(); confirmationAnimation.Children.Add(animation); confirmationAnimation.Begin(); }
            }
        }
        CaptureHint.Text = (window.VoiceListening ? "Or say ‘evritor’. " : "")
            + (window.ShortcutAvailable ? "Ctrl+Alt+C also saves a moment." : "The keyboard shortcut is unavailable. Use Mark clip.");
        IReadOnlyList<ClipRecord> clips = window.SessionClips;
        // ItemsSource is reassigned only when the clip count changes, so the list is not rebound
        // on every refresh.
        if (clips.Count != clipCount) { clipCount = clips.Count; SessionClipsList.ItemsSource = clips; }
        ClipsTitle.Text = $"Clips this session · {clips.Count}";
        refreshing = false;
    }
    private async void OnMark(object sender, RoutedEventArgs args) { await window.MarkClipAsync("button"); Refresh(); }
    private async void OnEnd(object sender, RoutedEventArgs args)
    {
        // Setting ending before Refresh disables both buttons while listening stops. The finally
        // block clears it whether or not stopping failed.
        ending = true; Refresh();
        try { await window.StopListeningAsync(); window.OpenHome(); }
        catch (Exception exception) { window.ShowCaptureError(exception.Message); }
        finally { ending = false; Refresh(); }
    }
    private async void OnSoundChanged(object sender, RoutedEventArgs args)
    {
        // Skips the change event raised when Refresh sets IsOn, so only a toggle by the user saves
        // settings.
        if (refreshing) return;
        try { await window.UpdateSettingsAsync(current => current with { CueSoundEnabled = SoundToggle.IsOn }); }
        catch (Exception exception) { window.ShowCaptureError(exception.Message); Refresh(); }
    }
    private void OnClipLength(object sender, RoutedEventArgs args) => window.OpenSettings();
    private void OnLibrary(object sender, RoutedEventArgs args) => window.OpenLibrary();
}
