/*
 * Shows whether capture can start and drives the steps to get there: connecting the capture app,
 * confirming recording audio, choosing a command microphone or turning voice off, and setting the
 * replay length. Nearly all state lives on the owning MainWindow. Most handlers change something
 * there and then call RefreshStatus, which rebuilds every label, visibility and enabled flag and
 * raises StatusChanged so hosts can read EntryLabel, EntryStatus and ReadyToStart. Handlers
 * usually set working and refresh before awaiting, then clear it in finally, so controls stay
 * disabled while an operation runs. The refreshing and reloading flags keep selection events
 * caused by the control's own updates from being saved as user choices.
 */
using EvriTor.Core;
using EvriTor.Core.Clips;
using EvriTor.Core.Obs;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvriTor.App.Views;

public sealed partial class CaptureControls : UserControl
{
    /// <summary>
    /// Owning window that holds settings, the capture session, the setup workflow and voice state;
    /// this control reads them on every refresh instead of keeping copies.
    /// </summary>
    private readonly MainWindow window;
    /// <summary>
    /// Fixed at construction; shows the settings section and hides Mark clip and shortcut status.
    /// </summary>
    private readonly bool settingsMode;
    /// <summary>
    /// True while one of this control's handlers is awaiting; RefreshStatus folds it into busy,
    /// which disables most controls.
    /// </summary>
    private bool working;
    /// <summary>
    /// Set when the replay length text was edited but not yet committed; while set, RefreshStatus
    /// leaves the input alone so the typed value is not overwritten.
    /// </summary>
    private bool replayLengthDirty;
    /// <summary>
    /// Set only inside ReloadMicrophones so OnMicrophoneChanged ignores the selection changes
    /// caused by replacing the list.
    /// </summary>
    private bool reloading;
    /// <summary>
    /// Makes InitializeAsync run once; selection handlers also check it so events raised during
    /// construction do not write settings.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Set for the whole of RefreshStatus, which assigns SelectedIndex, IsOn and Text; handlers
    /// return early while it is set so those assignments are not treated as edits.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// Audio state last seen by RefreshStatus; when it differs or the connection drops, the
    /// acknowledgement box is cleared, so an acknowledgement applies only to the state the user
    /// saw. Setting it to null forces that reset on the next refresh.
    /// </summary>
    private ObsAudioState? displayedAudioState;
    /// <summary>
    /// Seconds for the first four replay length items, in the same order; index 4 is Custom and has
    /// no entry here.
    /// </summary>
    private static readonly int[] ReplayPresets = [15, 30, 60, 120];
    /// <summary>
    /// Replaces every exact "OBS" substring with the current capture app name, so one set of
    /// literal strings serves both capture apps.
    /// </summary>
    private string AppName(string value) => value.Replace("OBS", window.CaptureAppName, StringComparison.Ordinal);

    /// <summary>
    /// Non-null only while a speech tools download runs; its presence switches SetupButton to
    /// cancelling and shows CancelDownloadButton. The handler that started the download disposes
    /// and clears it.
    /// </summary>
    private CancellationTokenSource? download;
    /// <summary>
    /// Detected installations plus any remembered or picked executable; the list is replaced, never
    /// changed in place.
    /// </summary>
    private IReadOnlyList<CaptureAppInstallation> installations;
    /// <summary>
    /// Non-null only while the restart confirmation dialog is open.
    /// </summary>
    internal ContentDialog? RestartDialog { get; private set; }
    internal event Action? StatusChanged;
    internal bool ReadyToStart { get; private set; }

    /// <summary>
    /// True only when the user ticked the box, not when audio was verified as configured.
    /// </summary>
    internal bool TutorialAudioAcknowledged => AudioAcknowledgement.IsChecked == true;

    /// <summary>
    /// Expands the options section and scrolls the Show button into view without animation.
    /// </summary>
    internal void ShowTutorialCaptureOptions()
    {
        CaptureOptions.IsExpanded = true;
        ShowObsButton.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
    }

    /// <summary>
    /// The pickers' SelectedIndex is set by casting the saved enum, so each item list must stay in
    /// the enum's numeric order. Installations are detected here and again in InitializeAsync once
    /// settings are ready, because settings may still be loading at this point.
    /// </summary>
    public CaptureControls(MainWindow window, bool settingsMode = false, bool entryMode = false)
    {
        this.window = window;
        this.settingsMode = settingsMode;
        installations = window.DetectCaptureInstallations();
        InitializeComponent();
        ReplayLengthPresets.ItemsSource = new[] { "15 seconds", "30 seconds", "60 seconds", "120 seconds", "Custom" };
        CaptureAppPicker.ItemsSource = new[] { "OBS Studio", "Streamlabs Desktop" };
        CaptureAppPicker.SelectedIndex = (int)window.Settings.CaptureApp;
        StreamlabsOutputPicker.ItemsSource = new[] { "Horizontal", "Vertical" };
        StreamlabsOutputPicker.SelectedIndex = (int)window.Settings.StreamlabsOutput;
        StartCaptureButton.Visibility = entryMode ? Visibility.Collapsed : Visibility.Visible;
        SettingsControls.Visibility = settingsMode ? Visibility.Visible : Visibility.Collapsed;
        CaptureOptions.IsExpanded = settingsMode;
        ReloadMicrophones();
        ReloadInstallations();
        // Cancelling here makes a running download end with OperationCanceledException in the
        // handler that started it.
        Unloaded += (_, _) => download?.Cancel();
        RefreshStatus();
    }

    /// <summary>
    /// Defaults until the constructor's RefreshStatus call replaces them.
    /// </summary>
    internal bool EntryIsEnabled { get; private set; }
    internal string EntryLabel { get; private set; } = "Set up capture";
    internal string EntryStatus { get; private set; } = "OBS connection needed";

    /// <summary>
    /// With restore the saved setting wins; otherwise the current selection wins, falling back to
    /// the saved name. The first microphone is auto-picked only when there was no previous name at
    /// all: with names [A, B], a previous name of null selects A, while a saved name C that is no
    /// longer present leaves nothing selected.
    /// </summary>
    private void ReloadMicrophones(bool restore = false)
    {
        reloading = true;
        var names = window.AvailableMicrophones();
        var previous = restore ? window.Settings.MicrophoneName : MicrophonePicker.SelectedItem as string ?? window.Settings.MicrophoneName;
        MicrophonePicker.ItemsSource = names;
        MicrophonePicker.SelectedIndex = names.ToList().FindIndex(name => name == previous);
        if (MicrophonePicker.SelectedIndex < 0 && previous is null && names.Count > 0) MicrophonePicker.SelectedIndex = 0;
        reloading = false;
    }

    /// <summary>
    /// Works out which executable to select the same way microphones do, then selects it by path
    /// or, failing that, the only entry when exactly one exists. The picker is shown only with two
    /// or more entries, and the download link only with none.
    /// </summary>
    private void ReloadInstallations(bool restore = false)
    {
        var saved = window.Settings.CaptureApp == CaptureAppKind.Obs ? window.Settings.ObsExecutable : window.Settings.StreamlabsExecutable;
        var remembered = restore ? window.SelectedCapture?.Executable ?? saved : (InstallationPicker.SelectedItem as CaptureAppInstallation)?.Executable ?? window.SelectedCapture?.Executable ?? saved;
        // A remembered executable that still exists on disk but was not detected is appended. Its
        // configuration folder is the obs-studio folder under application data for OBS and empty
        // for the other app.
        if (remembered is not null && File.Exists(remembered) && installations.All(item => item.Executable != remembered))
            installations = [.. installations, new(window.Settings.CaptureApp, remembered, window.Settings.CaptureApp == CaptureAppKind.Obs ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio") : "")];
        InstallationPicker.ItemsSource = installations;
        InstallationPicker.SelectedIndex = installations.ToList().FindIndex(item => item.Executable == remembered);
        if (InstallationPicker.SelectedIndex < 0 && installations.Count == 1) InstallationPicker.SelectedIndex = 0;
        InstallationPicker.Visibility = installations.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        DownloadObs.Visibility = installations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Falls back to the window's current installation when the picker has no selection.
    /// </summary>
    private CaptureAppInstallation? Selected => InstallationPicker.SelectedItem as CaptureAppInstallation ?? window.SelectedCapture;
    /// <summary>
    /// Null means no executable is saved for the current capture app; RefreshStatus uses this to
    /// choose between a first-time setup label and Open or Reconnect.
    /// </summary>
    private string? SavedCaptureExecutable => window.Settings.CaptureApp == CaptureAppKind.Obs ? window.Settings.ObsExecutable : window.Settings.StreamlabsExecutable;
    /// <summary>
    /// False when no installation is selected; otherwise the answer comes from that installation's
    /// setup host.
    /// </summary>
    private bool ObsRunning => Selected is { } installation && window.CaptureSetupHost(installation).Running;
    private async void OnLoaded(object sender, RoutedEventArgs args) => await InitializeAsync();

    /// <summary>
    /// initialized is set before the first await, so a second Loaded event returns at once. After
    /// settings are ready it re-detects and restores selections, then tries to connect to a capture
    /// app that is already running, unless this is a smoke test, a connection exists or a setup
    /// workflow is pending. A failed automatic connection is swallowed, so the normal setup button
    /// is offered instead.
    /// </summary>
    internal async Task InitializeAsync()
    {
        if (initialized) return;
        initialized = true;
        await window.SettingsReady;
        installations = window.DetectCaptureInstallations();
        ReloadInstallations(restore: true);
        ReloadMicrophones(restore: true);
        RefreshStatus();
        if (!window.IsSmokeTest && !window.Capture.IsConnected && window.ObsWorkflow?.Pending != true && Selected is { } detected && ObsRunning)
        {
            working = true;
            RefreshStatus();
            try { await window.ConnectCaptureAsync(detected); }
            catch { }
            finally { working = false; RefreshStatus(); }
        }
    }

    /// <summary>
    /// Recomputes the whole view from window state. It must stay free of side effects on settings
    /// because it runs after almost every event and from download progress callbacks.
    /// </summary>
    public void RefreshStatus()
    {
        refreshing = true;
        var capture = window.Capture;
        var workflow = window.ObsWorkflow;
        var setupPending = workflow?.Pending == true;
        var restartPending = workflow?.RestartIdentity is not null;
        var showObsAction = workflow?.Phase is ObsSetupPhase.Opening or ObsSetupPhase.WaitingForOutputs or ObsSetupPhase.WaitingForClose or ObsSetupPhase.Closing or ObsSetupPhase.Connecting;
        // Any running operation here, in the window, in the capture session or in the workflow, or
        // settings that are still loading, counts as busy.
        var busy = working || window.CaptureConfigurationBusy || window.VoiceTesting || window.VoiceChanging || capture.Busy || workflow?.Busy == true || !window.SettingsReady.IsCompleted;
        var voiceOn = window.Settings.VoiceTriggerEnabled;
        // A microphone counts only when speech tools are installed and one is selected.
        var microphone = window.SpeechTools.Available && MicrophonePicker.SelectedIndex >= 0;
        var recordingReady = capture.IsConnected && capture.Audio.State == ObsAudioState.Configured;
        if (displayedAudioState != capture.Audio.State || !capture.IsConnected) { displayedAudioState = capture.Audio.State; AudioAcknowledgement.IsChecked = false; }
        // Audio counts as acceptable when verified as configured or when the user ticked the box
        // to continue without verification.
        var acknowledged = recordingReady || AudioAcknowledgement.IsChecked == true;
        // Example: connected, audio configured, voice on but speech tools missing gives false, so
        // Start stays disabled; turning voice off makes it true.
        var voiceReady = capture.IsConnected && acknowledged && (!voiceOn || microphone);
        VoiceTriggerToggle.IsOn = voiceOn; VoiceTriggerToggle.IsEnabled = !busy && !capture.IsLive;
        StartCaptureButton.Content = capture.IsLive ? "End capture" : "Start capture";
        StartCaptureButton.IsEnabled = !busy && !setupPending && (capture.IsLive || voiceReady);
        ReadyToStart = voiceReady && !setupPending;
        EntryLabel = ReadyToStart ? "Start capture" : setupPending ? "Continue setup" : "Set up capture";
        // When not ready, the entry is enabled as soon as settings have loaded so the user can
        // open setup.
        EntryIsEnabled = ReadyToStart ? StartCaptureButton.IsEnabled : window.SettingsReady.IsCompleted;
        // The first matching condition wins: setup in progress, then connection, audio, voice
        // setup, busy, and finally the ready text, which depends on whether voice is on.
        EntryStatus = setupPending ? "OBS setup in progress" : !capture.IsConnected ? workflow?.Phase == ObsSetupPhase.Failed ? "OBS setup needs attention" : "OBS connection needed" : !acknowledged ? "Recording audio needs checking" : voiceOn && !microphone ? "Voice trigger needs setup · Optional" : busy ? "Preparing capture…" : voiceOn ? "Ready to capture · Button, shortcut, or voice" : "Ready to capture · Button and shortcut";
        ReadinessTitle.Text = capture.IsLive ? "Capture is active" : voiceReady && !setupPending ? "Ready to capture" : "Before you start";
        ObsReadiness.Text = capture.IsConnected ? "✓ OBS · Connected" : setupPending ? "○ OBS · Setup in progress" : "○ OBS · Connection needed";
        AudioReadiness.Text = capture.IsConnected ? recordingReady ? "✓ Recording audio · Source configured in OBS" : AudioAcknowledgement.IsChecked == true ? "○ Recording audio · Continuing without verification" : capture.Audio.State == ObsAudioState.Missing ? "! Recording audio · No source ready to record" : "! Recording audio · Needs checking in OBS" : "○ Recording audio · Connect OBS to check";
        VoiceReadiness.Text = !voiceOn ? "○ Voice trigger · Off · Button and shortcut capture" : microphone ? $"✓ Voice trigger · {MicrophonePicker.SelectedItem}" : "○ Voice trigger · Optional · Setup needed";
        BlockerPanel.Visibility = !capture.IsLive && (!voiceReady || setupPending) ? Visibility.Visible : Visibility.Collapsed;
        BlockerTitle.Text = !capture.IsConnected || setupPending ? "Connect OBS to start capturing" : !acknowledged ? "Check recording audio before you start" : "Set up voice, or continue without it";
        // Chosen by priority: cancelling the download, waiting, restart, Show, setup progress,
        // then connection, audio, voice support and microphone steps, and finally Capture options
        // when nothing is missing.
        SetupButton.Content = download is not null ? "Cancel download" : working ? "Please wait…" : restartPending ? workflow?.Phase == ObsSetupPhase.Closing ? "Try closing OBS again" : "Restart OBS & finish setup" : showObsAction ? "Show OBS" : setupPending ? workflow?.Phase == ObsSetupPhase.Opening ? "Waiting for OBS outputs…" : workflow?.StartupSlow == true ? "Waiting for OBS…" : "Opening OBS…" : !capture.IsConnected ? workflow?.Phase == ObsSetupPhase.Failed ? "Retry setup" : SavedCaptureExecutable is null ? "Set up OBS" : ObsRunning ? "Reconnect OBS" : "Open OBS" : !acknowledged ? "Set up audio in OBS" : !window.SpeechTools.Available ? "Restore voice support" : MicrophonePicker.SelectedIndex < 0 ? MicrophonePicker.Items.Count == 0 ? "Refresh microphones" : "Choose microphone" : "Capture options";
        // When idle, disconnected and a capture executable is saved, this label takes precedence
        // over the restart and Show labels chosen above.
        if (!working && download is null && !capture.IsConnected && !setupPending && workflow?.Phase != ObsSetupPhase.Failed && SavedCaptureExecutable is not null) SetupButton.Content = ObsRunning ? "Reconnect OBS" : "Open OBS";
        // While a download runs, the button stays enabled so it can cancel; otherwise it needs
        // not-busy, and during pending setup only the phases that offer Show.
        SetupButton.IsEnabled = download is not null ||
            (!busy && (!setupPending || showObsAction));
        SetupHint.Visibility = !capture.IsConnected && !setupPending && !busy && Selected is not null ? Visibility.Visible : Visibility.Collapsed;
        // The wording depends on whether the app is running or the selected installation's setup
        // host reports no profile.
        if (SetupHint.Visibility == Visibility.Visible && Selected is { } selectedInstallation) SetupHint.Text = ObsRunning || !window.CaptureSetupHost(selectedInstallation).HasProfile
            ? "Automatic OBS setup · We’ll handle the connection and replay settings."
            : "One-click OBS setup · Connection and replay settings handled for you.";
        AudioAcknowledgement.Visibility = capture.IsConnected && !recordingReady && !setupPending ? Visibility.Visible : Visibility.Collapsed;
        AudioAcknowledgement.IsEnabled = !busy;
        MarkButton.Visibility = !settingsMode && capture.IsLive ? Visibility.Visible : Visibility.Collapsed;
        ShortcutStatus.Visibility = !settingsMode && capture.IsLive ? Visibility.Visible : Visibility.Collapsed;
        InstallSpeechButton.IsEnabled = !busy && !capture.IsLive;
        InstallSpeechButton.Visibility = window.SpeechTools.Available ? Visibility.Collapsed : Visibility.Visible;
        ManualButton.IsEnabled = !busy && !capture.IsLive;
        // One assignment sets both controls; choosing another installation is allowed only while
        // disconnected and idle.
        ChooseObsButton.IsEnabled = InstallationPicker.IsEnabled = !busy && !setupPending && !capture.IsConnected && !capture.IsLive;
        MarkButton.IsEnabled = !busy && capture.IsLive && capture.IsConnected;
        KeyboardButton.Visibility = capture.IsConnected && !capture.IsLive && voiceOn && !microphone && acknowledged ? Visibility.Visible : Visibility.Collapsed;
        KeyboardButton.IsEnabled = !busy && !setupPending;
        ShowObsButton.IsEnabled = ObsRunning;
        CancelSetupButton.Visibility = setupPending ? Visibility.Visible : Visibility.Collapsed; CancelSetupButton.IsEnabled = !busy;
        // Arms are checked in order, so a pending workflow's message always shows first. Once
        // capture is live, any session status other than one starting with "Capture started" is
        // shown as is; otherwise the text depends on whether voice listening is active.
        CaptureStatus.Text = (workflow, capture) switch
        {
            ({ Pending: true }, _) => workflow.Message,
            ({ Phase: ObsSetupPhase.Failed }, { IsConnected: false }) => workflow.Message,
            (_, { IsLive: false }) when capture.IsConnected && acknowledged && (!voiceOn || microphone) => "Ready. Start capture to save moments by button, shortcut, or voice.",
            (_, { IsLive: false }) when capture.IsConnected && acknowledged => "Voice commands are optional. Choose a command microphone or restore voice support, or continue with the button and shortcut.",
            (_, { IsLive: false }) when capture.IsConnected => capture.Audio.Detail + " In OBS, add your microphone or computer audio, unmute it, and check the recording tracks. The command microphone alone does not add sound to clips.",
            (_, { IsLive: false }) => "OBS saves the video and audio for your clips. Connect it once, then start capture here.",
            (_, { Status: var status }) when !status.StartsWith("Capture started", StringComparison.Ordinal) => status,
            (_, _) when !window.VoiceListening => "Capture is on. Mark a clip or use the shortcut. Early clips may be shorter.",
            _ => "Listening for ‘evritor’. Early clips may be shorter.",
        };
        ShortcutStatus.Text = window.ShortcutAvailable ? "Save with Mark clip or Ctrl+Alt+C while capture is active." : "Shortcut unavailable in this session. Use Mark clip.";
        VoiceStatusText.Text = window.VoiceStatus;
        HeardText.Text = window.VoiceHeard.Length > 0 ? $"What it heard: “{window.VoiceHeard}”" : "";
        HeardText.Visibility = window.VoiceHeard.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        VoiceWarningText.Text = window.VoiceWarning;
        VoiceWarningText.Visibility = window.VoiceWarning.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        TestMicrophoneButton.Content = window.VoiceTesting ? "Cancel microphone test" : "Test microphone · 8 seconds";
        TestMicrophoneButton.IsEnabled = window.VoiceTesting || (!busy && !capture.IsLive && microphone);
        TestMicrophoneMeter.Visibility = window.VoiceTesting ? Visibility.Visible : Visibility.Collapsed;
        TestMicrophoneMeter.Value = window.MicrophoneLevel;
        MicrophonePicker.IsEnabled = RefreshMicrophonesButton.IsEnabled = !busy && !capture.IsLive;
        SpeechNotice.Visibility = window.SpeechTools.Available ? Visibility.Collapsed : Visibility.Visible;
        SetupProgress.Visibility = string.IsNullOrEmpty(SetupProgress.Text) ? Visibility.Collapsed : Visibility.Visible;
        CancelDownloadButton.Visibility = download is null ? Visibility.Collapsed : Visibility.Visible;
        CaptureAppPicker.SelectedIndex = (int)window.Settings.CaptureApp;
        CaptureAppPicker.IsEnabled = !busy && !setupPending && !capture.IsLive;
        StreamlabsOutputOptions.Visibility = window.Settings.CaptureApp == CaptureAppKind.Streamlabs ? Visibility.Visible : Visibility.Collapsed;
        StreamlabsOutputPicker.SelectedIndex = (int)window.Settings.StreamlabsOutput;
        StreamlabsOutputPicker.IsEnabled = !busy && !setupPending && !capture.IsLive;
        ManualObsConnection.Visibility = window.Settings.CaptureApp == CaptureAppKind.Obs ? Visibility.Visible : Visibility.Collapsed;
        ShowObsButton.Content = $"Show {window.CaptureAppName}";
        ChooseObsButton.Content = $"Choose {window.CaptureAppName} application";
        InstallationPicker.Header = $"{window.CaptureAppName} installation";
        DownloadObs.Content = $"Download {window.CaptureAppName}";
        DownloadObs.NavigateUri = new(window.Settings.CaptureApp == CaptureAppKind.Obs ? "https://obsproject.com/download" : "https://streamlabs.com/desktop-app");
        RecordingAudioHint.Text = $"Your selected microphone listens for commands. Audio in saved clips comes from {window.CaptureAppName}.";
        // Applied after all texts above are built so their literal "OBS" wording names the
        // selected app; SetupButton and EntryStatus get the same treatment below.
        foreach (var text in new[] { ObsReadiness, AudioReadiness, BlockerTitle, SetupHint, CaptureStatus }) text.Text = AppName(text.Text);
        SetupButton.Content = AppName(SetupButton.Content?.ToString() ?? "");
        EntryStatus = AppName(EntryStatus);
        // The replay length view is synced only when there is no pending edit and the box is
        // unfocused. A saved value falls back to the connected session's replay seconds. Examples:
        // 60 selects preset index 2, 45 selects Custom (4), and no value clears the selection.
        if (!replayLengthDirty && ReplayLengthInput.FocusState == FocusState.Unfocused)
        {
            var length = window.Settings.ReplayLengthSeconds ?? (capture.IsConnected ? capture.ReplaySeconds : null);
            ReplayLengthInput.Text = length?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
            var preset = length is { } value ? Array.IndexOf(ReplayPresets, value) : -1;
            ReplayLengthPresets.SelectedIndex = preset >= 0 ? preset : length.HasValue ? 4 : -1;
        }
        ReplayLengthStatusText.Text = window.ReplayLengthStatus;
        // Editing is allowed only after settings loaded successfully, not merely completed, and
        // only when the window allows use of the app.
        ReplayLengthInput.IsEnabled = ReplayLengthPresets.IsEnabled = window.SettingsReady.IsCompletedSuccessfully && window.CanUseApp;
        RetryReplayLengthButton.Visibility = window.ReplayLengthError.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        RetryReplayLengthButton.IsEnabled = !busy && capture.IsConnected;
        // Cleared before StatusChanged so listeners that change controls trigger normal handling.
        refreshing = false;
        StatusChanged?.Invoke();
    }

    /// <summary>
    /// The four presets write their value into the text box and commit it at once; Custom only
    /// moves focus to the text box for typing.
    /// </summary>
    private async void OnReplayLengthPreset(object sender, SelectionChangedEventArgs args)
    {
        if (refreshing || !window.SettingsReady.IsCompletedSuccessfully) return;
        if (ReplayLengthPresets.SelectedIndex is >= 0 and < 4)
        {
            ReplayLengthInput.Text = ReplayPresets[ReplayLengthPresets.SelectedIndex].ToString(System.Globalization.CultureInfo.InvariantCulture);
            replayLengthDirty = true;
            await CommitReplayLengthAsync();
        }
        else if (ReplayLengthPresets.SelectedIndex == 4) ReplayLengthInput.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Ignored during refresh because RefreshStatus writes this text itself; a real edit marks it
    /// dirty and hides any old validation message.
    /// </summary>
    private void OnReplayLengthTextChanged(object sender, TextChangedEventArgs args)
    {
        if (refreshing) return;
        replayLengthDirty = true;
        ReplayLengthValidation.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Commits on focus loss only when there is an unsaved edit.
    /// </summary>
    private async void OnReplayLengthLostFocus(object sender, RoutedEventArgs args)
    {
        if (replayLengthDirty) await CommitReplayLengthAsync();
    }

    /// <summary>
    /// Enter commits even without an edit and is marked handled so it goes no further.
    /// </summary>
    private async void OnReplayLengthKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
    {
        if (args.Key != Windows.System.VirtualKey.Enter) return;
        args.Handled = true;
        await CommitReplayLengthAsync();
    }

    /// <summary>
    /// A value ReplayLength.TryParse rejects shows the message and leaves the dirty flag set, so
    /// the next focus loss tries again. dirty is cleared before saving and set again if saving
    /// throws, keeping the failed value in the box for another attempt.
    /// </summary>
    private async Task CommitReplayLengthAsync()
    {
        if (!window.SettingsReady.IsCompletedSuccessfully) return;
        if (!ReplayLength.TryParse(ReplayLengthInput.Text, out var seconds))
        {
            ReplayLengthValidation.Text = "Choose a whole number from 5 to 600 seconds.";
            ReplayLengthValidation.Visibility = Visibility.Visible;
            return;
        }
        replayLengthDirty = false;
        ReplayLengthValidation.Visibility = Visibility.Collapsed;
        try { await window.SetReplayLengthAsync(seconds); }
        catch (Exception error) { replayLengthDirty = true; ReplayLengthValidation.Text = "Couldn’t save clip length. " + error.Message; ReplayLengthValidation.Visibility = Visibility.Visible; }
        RefreshStatus();
    }

    /// <summary>
    /// Asks the window to retry and then refreshes to show its new replay length status.
    /// </summary>
    private async void OnRetryReplayLength(object sender, RoutedEventArgs args)
    {
        await window.RetryReplayLengthAsync();
        RefreshStatus();
    }

    /// <summary>
    /// Focuses the setup button when a blocker is shown and the button can be used; otherwise it
    /// focuses the options section.
    /// </summary>
    internal void FocusSetupAction()
    {
        if (BlockerPanel.Visibility == Visibility.Visible && SetupButton.IsEnabled) SetupButton.Focus(FocusState.Programmatic);
        else CaptureOptions.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Does the step the current SetupButton label offers, in the same priority: cancel a download,
    /// end live capture, confirm a restart, show the app during setup, then audio, speech tools and
    /// microphone steps while connected, or connect when disconnected.
    /// </summary>
    private async void OnSetup(object sender, RoutedEventArgs args)
    {
        // Only cancels; the handler that started the download sees the cancellation, then cleans
        // up and refreshes.
        if (download is not null) { download.Cancel(); return; }
        working = true; RefreshStatus();
        try
        {
            if (window.Capture.IsLive) { await window.StopListeningAsync(); return; }
            if (window.ObsWorkflow?.RestartIdentity is { } identity) { await ConfirmRestartAsync(identity); return; }
            if (window.ObsWorkflow?.Pending == true)
            { ShowObs(); return; }
            if (window.Capture.IsConnected)
            {
                if (window.Capture.Audio.State != ObsAudioState.Configured && AudioAcknowledgement.IsChecked != true)
                {
                    ShowObs();
                    return;
                }
                if (!window.SpeechTools.Available) { await InstallSpeechAsync(); return; }
                if (MicrophonePicker.SelectedIndex < 0)
                {
                    ReloadMicrophones();
                    SetupProgress.Text = MicrophonePicker.Items.Count == 0 ? "Connect a microphone and check Windows microphone access, then refresh." : "Choose your command microphone below.";
                    CaptureOptions.IsExpanded = true;
                    MicrophonePicker.Focus(FocusState.Programmatic);
                    return;
                }
                CaptureOptions.IsExpanded = true;
                return;
            }
            // Re-detection is skipped in smoke tests so test setup keeps its installation list.
            if (!window.IsSmokeTest) { installations = window.DetectCaptureInstallations(); ReloadInstallations(); }
            // With no installation found, the user is asked to pick the executable.
            if (Selected is { } detected) { await window.ConnectCaptureAsync(detected, true); return; }
            await ChooseObsAsync();
        }
        catch (OperationCanceledException) { SetupProgress.Text = "Download cancelled. You can retry setup."; }
        catch (Exception error) { window.ShowCaptureError(error.Message); }
        finally { download?.Dispose(); download = null; working = false; RefreshStatus(); }
    }

    /// <summary>
    /// Does nothing when no installation is known; otherwise brings the app forward and reports to
    /// the tutorial that the audio step was opened.
    /// </summary>
    private void ShowObs()
    {
        if (Selected is { } installation)
        {
            window.ShowCaptureApp(installation);
            window.TutorialAudioOpened();
        }
    }

    /// <summary>
    /// The workflow is captured before the dialog opens. After the user confirms, it must still be
    /// the window's current workflow and capture must not be live; otherwise an ObsException is
    /// thrown for OnSetup to report. Cancel is the default button, so Enter does not restart.
    /// </summary>
    private async Task ConfirmRestartAsync(string identity)
    {
        var workflow = window.ObsWorkflow;
        RestartDialog = new ContentDialog { XamlRoot = XamlRoot, Title = "Restart OBS?", Content = "This will close and reopen OBS. Any active stream or recording will stop. We’ll apply your connection and replay settings, then reconnect automatically.", PrimaryButtonText = "Restart OBS & finish setup", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
        try
        {
            if (await RestartDialog.ShowAsync() != ContentDialogResult.Primary) return;
            if (!ReferenceEquals(workflow, window.ObsWorkflow) || window.Capture.IsLive) throw new ObsException("OBS setup changed. Check the current state before restarting.");
            workflow.Restart(identity);
        }
        finally { RestartDialog = null; }
    }
    private void OnShowObs(object sender, RoutedEventArgs args) { try { ShowObs(); } catch (Exception error) { window.ShowCaptureError(error.Message); } }
    /// <summary>
    /// Cancels the pending workflow if there is one, then refreshes whether or not one existed.
    /// </summary>
    private async void OnCancelSetup(object sender, RoutedEventArgs args) { if (window.ObsWorkflow is not null) await window.ObsWorkflow.CancelAsync(); RefreshStatus(); }

    private void OnCancelDownload(object sender, RoutedEventArgs args) => download?.Cancel();
    private void OnRefreshMicrophones(object sender, RoutedEventArgs args) { ReloadMicrophones(); RefreshStatus(); }

    /// <summary>
    /// Works as a toggle: during a test it cancels; otherwise it tests the microphone at the
    /// selected index.
    /// </summary>
    private async void OnTestMicrophone(object sender, RoutedEventArgs args)
    {
        if (window.VoiceTesting) { window.CancelMicrophoneTest(); return; }
        try { await window.TestMicrophoneAsync(MicrophonePicker.SelectedIndex); }
        catch (Exception error) { window.ShowCaptureError(error.Message); }
        finally { RefreshStatus(); }
    }

    /// <summary>
    /// Ignores selection changes from list reloads and any that arrive before initialization, and
    /// saves only a real string selection by copying the settings with the new name.
    /// </summary>
    private async void OnMicrophoneChanged(object sender, SelectionChangedEventArgs args)
    {
        if (reloading || !initialized || !window.SettingsReady.IsCompleted) return;
        try
        {
            if (MicrophonePicker.SelectedItem is string name) await window.UpdateSettingsAsync(current => current with { MicrophoneName = name });
        }
        catch (Exception error) { window.ShowCaptureError(error.Message); }
        RefreshStatus();
    }

    /// <summary>
    /// Creates the cancellation source before the first refresh so the Cancel download labels
    /// appear at once. Each progress message updates the text and refreshes. Errors and
    /// cancellation propagate, and the caller must dispose and clear download.
    /// </summary>
    private async Task InstallSpeechAsync()
    {
        download = new();
        RefreshStatus();
        SetupProgress.Text = "Downloading local speech tools (156 MB; a missing Microsoft runtime adds up to 19 MB)…";
        await window.SpeechTools.InstallAsync(new Progress<string>(message => { SetupProgress.Text = message; RefreshStatus(); }), download.Token);
        SetupProgress.Text = "Voice support is ready. Choose Start capture when you’re ready.";
    }

    /// <summary>
    /// Runs the install outside OnSetup with the same cleanup, so cancellation shows a retry
    /// message rather than an error.
    /// </summary>
    private async void OnInstallSpeech(object sender, RoutedEventArgs args)
    {
        working = true; RefreshStatus();
        try { await InstallSpeechAsync(); }
        catch (OperationCanceledException) { SetupProgress.Text = "Download cancelled. You can retry setup."; }
        catch (Exception error) { window.ShowCaptureError(error.Message); }
        finally { download?.Dispose(); download = null; working = false; RefreshStatus(); }
    }

    /// <summary>
    /// The file picker must be tied to the window handle before use in a desktop app. Cancelling
    /// the picker returns null and nothing changes. For OBS only obs64.exe is accepted; for the
    /// other app either of two names is accepted, compared case-insensitively. The new entry is
    /// added, deduplicated by executable path, selected and connected.
    /// </summary>
    private async Task ChooseObsAsync()
    {
        var picker = new Windows.Storage.Pickers.FileOpenPicker { FileTypeFilter = { ".exe" } };
        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
        var file = await picker.PickSingleFileAsync();
        if (file is null) return;
        var obs = window.Settings.CaptureApp == CaptureAppKind.Obs;
        if (obs ? !string.Equals(file.Name, "obs64.exe", StringComparison.OrdinalIgnoreCase) : new[] { "Streamlabs OBS.exe", "Streamlabs Desktop.exe" }.Contains(file.Name, StringComparer.OrdinalIgnoreCase) == false)
            throw new IOException(obs ? "Choose OBS’s obs64.exe application." : "Choose the Streamlabs OBS.exe or Streamlabs Desktop.exe application.");
        var installation = new CaptureAppInstallation(window.Settings.CaptureApp, file.Path,
            obs ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio") : "");
        installations = installations.Append(installation).DistinctBy(item => item.Executable).ToArray();
        InstallationPicker.ItemsSource = installations;
        InstallationPicker.SelectedItem = installation;
        await window.ConnectCaptureAsync(installation, true);
    }

    /// <summary>
    /// Any failure, including a rejected file name, is shown through the window's capture error
    /// display.
    /// </summary>
    private async void OnChooseObs(object sender, RoutedEventArgs args) { working = true; RefreshStatus(); try { await ChooseObsAsync(); } catch (Exception error) { window.ShowCaptureError(error.Message); } finally { working = false; RefreshStatus(); } }

    /// <summary>
    /// Available only for OBS. The port must be a finite whole number, so NaN and fractions are
    /// rejected. A pending setup workflow is cancelled first, then the new connection is attached
    /// to the window's capture session. The password box is cleared only after attaching succeeds,
    /// so a failed attempt keeps it for retrying.
    /// </summary>
    private async void OnManualConnect(object sender, RoutedEventArgs args)
    {
        working = true; RefreshStatus();
        try
        {
            if (window.Settings.CaptureApp != CaptureAppKind.Obs) throw new ObsException("Manual OBS connection is available only when OBS Studio is selected.");
            if (!double.IsFinite(PortBox.Value) || PortBox.Value % 1 != 0) throw new ObsException("Enter a whole-number port between 1 and 65535.");
            if (window.ObsWorkflow is not null) await window.ObsWorkflow.CancelAsync();
            var session = window.Capture;
            var connection = await ObsConnection.ConnectAsync((int)PortBox.Value, PasswordInput.Password);
            await session.AttachAsync(connection);
            PasswordInput.Password = "";
        }
        catch (Exception error) { window.ShowCaptureError(error.Message); }
        finally { working = false; RefreshStatus(); }
    }

    /// <summary>
    /// The index is cast to the enum, so item order must match. Changes made by RefreshStatus and
    /// choices of the current app are ignored. After switching, installations are re-detected, the
    /// picker's source is cleared before reloading so old entries are dropped, and the audio
    /// acknowledgement is reset because it referred to the other app.
    /// </summary>
    private async void OnCaptureAppChanged(object sender, SelectionChangedEventArgs args)
    {
        if (refreshing || !initialized || !window.SettingsReady.IsCompleted || CaptureAppPicker.SelectedIndex < 0) return;
        var selected = (CaptureAppKind)CaptureAppPicker.SelectedIndex;
        if (selected == window.Settings.CaptureApp) return;
        working = true;
        try
        {
            await window.SwitchCaptureAppAsync(selected);
            window.TutorialCaptureAppChanged();
            installations = window.DetectCaptureInstallations();
            InstallationPicker.ItemsSource = null;
            AudioAcknowledgement.IsChecked = false;
            displayedAudioState = null;
            ReloadInstallations(restore: true);
        }
        catch (Exception error) { window.ShowCaptureError(error.Message); }
        finally { working = false; RefreshStatus(); }
    }

    /// <summary>
    /// Only indexes 0 and 1 map to an orientation; anything else, including no selection, is
    /// ignored. A successful switch resets the audio acknowledgement like an app change.
    /// </summary>
    private async void OnStreamlabsOutputChanged(object sender, SelectionChangedEventArgs args)
    {
        if (refreshing || !initialized || !window.SettingsReady.IsCompleted || StreamlabsOutputPicker.SelectedIndex is < 0 or > 1) return;
        var selected = (StreamlabsOutputOrientation)StreamlabsOutputPicker.SelectedIndex;
        if (selected == window.Settings.StreamlabsOutput) return;
        working = true; RefreshStatus();
        try
        {
            await window.SwitchStreamlabsOutputAsync(selected);
            AudioAcknowledgement.IsChecked = false;
            displayedAudioState = null;
        }
        catch (Exception error) { window.ShowCaptureError(error.Message); }
        finally { working = false; RefreshStatus(); }
    }
    /// <summary>
    /// Turns voice off in settings so capture needs only the button and shortcut.
    /// </summary>
    private async void OnKeyboardCapture(object sender, RoutedEventArgs args)
    {
        working = true; RefreshStatus();
        try { await window.UpdateSettingsAsync(current => current with { VoiceTriggerEnabled = false }); }
        catch (Exception error) { window.ShowCaptureError(error.Message); }
        finally { working = false; RefreshStatus(); }
    }

    /// <summary>
    /// Used by the audio acknowledgement box; skipped during refresh because RefreshStatus can
    /// clear IsChecked itself.
    /// </summary>
    private void OnReadinessChoice(object sender, RoutedEventArgs args) { if (!refreshing) RefreshStatus(); }

    /// <summary>
    /// The toggle value is read before RefreshStatus, which resets IsOn from the still-unchanged
    /// settings.
    /// </summary>
    private async void OnVoiceTriggerChanged(object sender, RoutedEventArgs args)
    {
        if (refreshing || !initialized || !window.SettingsReady.IsCompleted) return;
        working = true; var enabled = VoiceTriggerToggle.IsOn; RefreshStatus();
        try { await window.UpdateSettingsAsync(current => current with { VoiceTriggerEnabled = enabled }); }
        catch (Exception error) { window.ShowCaptureError(error.Message); }
        finally { working = false; RefreshStatus(); }
    }

    private async void OnStartCapture(object sender, RoutedEventArgs args) => await StartCaptureAsync();

    /// <summary>
    /// Ends live capture unless startOnly is set. Otherwise it checks audio, clears working and
    /// refreshes, and returns if that check disabled Start or, with startOnly, capture became live
    /// meanwhile. Then it starts voice listening on the selected microphone or button-only capture,
    /// depending on the voice setting.
    /// </summary>
    internal async Task StartCaptureAsync(bool startOnly = false)
    {
        if (!StartCaptureButton.IsEnabled) return;
        working = true; RefreshStatus();
        try
        {
            if (window.Capture.IsLive) { if (!startOnly) await window.StopListeningAsync(); return; }
            await window.Capture.CheckAudioAsync();
            working = false; RefreshStatus();
            if (!StartCaptureButton.IsEnabled || startOnly && window.Capture.IsLive) return;
            working = true; RefreshStatus();
            if (window.Settings.VoiceTriggerEnabled) await window.StartListeningAsync(MicrophonePicker.SelectedIndex);
            else await window.StartButtonCaptureAsync();
        }
        catch (Exception error) { window.ShowCaptureError(error.Message); }
        finally { working = false; RefreshStatus(); }
    }

    /// <summary>
    /// Marks a clip with "button" as its source and then refreshes the status text.
    /// </summary>
    private async void OnMark(object sender, RoutedEventArgs args) { await window.MarkClipAsync("button"); RefreshStatus(); }
}
