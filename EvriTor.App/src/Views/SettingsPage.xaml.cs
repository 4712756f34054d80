/*
 * Settings page that reads its starting values from the main window's settings and services, then
 * sends each change back through the window and repaints the affected controls. The sound controls
 * share the soundBusy flag. Each sound operation sets it first and clears it in a finally block,
 * and RefreshSound turns it into enabled or disabled buttons. The ready flag keeps the cue-sound
 * toggle handler from saving while the page sets the toggle itself. RefreshStatus is public so
 * callers outside the page can repaint the account, telemetry and update sections at any time.
 */
using EvriTor.Core;
using EvriTor.Core.Accounts;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace EvriTor.App.Views;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Source of every setting, service and action on this page; handlers read the current settings
    /// from it and never keep their own copy.
    /// </summary>
    private readonly MainWindow window;
    private readonly CaptureControls captureControls;
    /// <summary>
    /// ready stays false until the constructor has finished and again while a failed save restores
    /// the toggle. soundBusy is true while a sound pick, import or reset is in progress.
    /// </summary>
    private bool ready, soundBusy;

    /// <summary>
    /// Rebuilds the status text from current service state, so it can be called repeatedly without
    /// side effects.
    /// </summary>
    public void RefreshStatus()
    {
        captureControls.RefreshStatus();
        TelemetryStatus.Visibility = window.TelemetryIdentity.Current?.IsTest == true ? Visibility.Visible : Visibility.Collapsed;
        TelemetryStatus.Text = window.Telemetry.LastStatus;
        AccountName.Text = window.Account.User is { } user ? $"{user.DisplayName} · {user.Email}" : "Isolated test account";
        AccountState.Text = window.Account.IsOffline
            ? "Offline · local tools are available. AI requires a connection."
            : "Signed in · clips and library stay on this PC.";
        var updates = window.Updates;
        var restartBlocker = window.UpdateRestartBlocker;
        // Three cases: no update service gives the "off" text. A downloaded version with a restart
        // blocker gives the status followed by the blocker, for example "Ready. Finish recording
        // first". Otherwise only the status is shown.
        UpdateStatus.Text = updates is null
            ? "Updates are off for dev builds and test profiles."
            : updates.ReadyVersion is not null && restartBlocker is not null
                ? $"{updates.Status} {restartBlocker}"
                : updates.Status;
        // The progress bar shows only while a download percentage is known, and it falls back to 0
        // when there is none.
        UpdateProgress.Visibility = updates?.DownloadPercent is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateProgress.Value = updates?.DownloadPercent ?? 0;
        // Check and Restart never show together: Check shows until a version is ready, and Restart
        // shows after that.
        CheckUpdatesButton.Visibility = updates?.ReadyVersion is null ? Visibility.Visible : Visibility.Collapsed;
        CheckUpdatesButton.IsEnabled = updates is not null && !updates.Checking;
        RestartUpdateButton.Visibility = updates?.ReadyVersion is null ? Visibility.Collapsed : Visibility.Visible;
        RestartUpdateButton.IsEnabled = restartBlocker is null;
    }

    private async void OnCheckUpdates(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // Does nothing when updates are disabled. Status changes reach the page only through later
        // RefreshStatus calls.
        if (window.Updates is { } updates)
            await updates.CheckAsync(CancellationToken.None);
    }

    private void OnRestartUpdate(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => window.RestartToUpdate();

    /// <summary>
    /// InitializeComponent has to run before any named control is touched. Setting the toggle's
    /// starting value before ready becomes true stops that change from being saved back.
    /// </summary>
    public SettingsPage(MainWindow window)
    {
        this.window = window;
        InitializeComponent();
        captureControls = new CaptureControls(window, settingsMode: true);
        CaptureHost.Content = captureControls;
        // The picker's item order has to match the AppTheme values, because the index is cast
        // straight to the enum.
        ThemePicker.SelectedIndex = (int)window.Settings.Theme;
        LibraryPath.Text = App.Paths.Library;
        ShowExportsFolder();
        // ToString(3) keeps major.minor.build, for example "1.4.2". A missing version or "0.0.0"
        // is shown as a dev build.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        VersionLabel.Text = version is null or "0.0.0" ? "EvriTor (dev build)" : $"EvriTor {version}";
        CueSoundToggle.IsOn = window.Settings.CueSoundEnabled;
        RefreshSound();
        // Warns when a custom sound is configured but its file can no longer be resolved.
        if (window.Settings.CustomCueSound is not null && window.CustomCueSounds.ResolvePath() is null)
            ShowSoundStatus(InfoBarSeverity.Warning, "Your custom sound is unavailable. Using the EvriTor default until you choose another sound.");
        ready = true;
        RefreshStatus();
    }

    private void OnOpenFeedback(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => window.OpenFeedback();

    private async void OnCueSoundChanged(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // Ignores changes made by the constructor or by the rollback below.
        if (!ready) return;
        // Disabled during the save so the user can't queue a second toggle. RefreshSound in the
        // finally block turns it back on.
        CueSoundToggle.IsEnabled = false;
        try { await window.UpdateSettingsAsync(current => current with { CueSoundEnabled = CueSoundToggle.IsOn }); }
        catch (Exception exception)
        {
            // ready is cleared around the rollback, so putting IsOn back to the saved value
            // doesn't start another save.
            ready = false;
            CueSoundToggle.IsOn = window.Settings.CueSoundEnabled;
            ready = true;
            window.ShowCaptureError("Couldn't save the sound preference: " + exception.Message);
        }
        finally { RefreshSound(); }
    }

    private void RefreshSound()
    {
        // A null or empty display name falls back to the default label.
        CustomSoundName.Text = window.Settings.CustomCueSound?.DisplayName is { Length: > 0 } name ? name : "EvriTor default";
        CueSoundToggle.IsEnabled = !soundBusy;
        ChooseSoundButton.IsEnabled = !soundBusy;
        // Preview is offered only while cue sounds are turned on.
        PreviewSoundButton.IsEnabled = !soundBusy && window.Settings.CueSoundEnabled;
        ResetSoundButton.IsEnabled = !soundBusy && window.Settings.CustomCueSound is not null;
    }

    private void ShowSoundStatus(InfoBarSeverity severity, string message)
    {
        SoundStatus.Severity = severity;
        SoundStatus.Message = message;
        SoundStatus.IsOpen = true;
    }

    private void OnPreviewSound(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // A false result means nothing played at all, so the page reports a playback problem
        // instead of a missing file.
        if (!window.PlayCueSound())
        {
            ShowSoundStatus(InfoBarSeverity.Warning, "Couldn't play the sound. Check your Windows audio output and try again.");
            return;
        }
        // A "default" result while a custom sound is configured means the custom file was skipped
        // and the built-in sound played instead.
        if (window.LastCueSoundKind == "default" && window.Settings.CustomCueSound is not null)
            ShowSoundStatus(InfoBarSeverity.Warning, "Your custom sound is unavailable. Playing the EvriTor default.");
    }

    private async void OnChooseSound(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // Stops a second picker from opening while any sound operation is running.
        if (soundBusy) return;
        soundBusy = true;
        RefreshSound();
        try
        {
            var picker = new FileOpenPicker { FileTypeFilter = { ".wav", ".mp3" } };
            // A desktop WinUI picker has to be tied to the owning window handle before it is
            // shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
            var file = await picker.PickSingleFileAsync();
            // A null file means the user cancelled, and the current sound is kept.
            if (file is not null) await ImportSoundAsync(file.Path);
        }
        catch (Exception) { ShowSoundStatus(InfoBarSeverity.Error, "Couldn't open the sound file. Choose a local WAV or MP3 and try again."); }
        finally { soundBusy = false; RefreshSound(); }
    }

    /// <summary>
    /// Sets and clears soundBusy itself, so it works whether or not a picker started it.
    /// </summary>
    internal async Task ImportSoundAsync(string path)
    {
        soundBusy = true;
        RefreshSound();
        try
        {
            await window.ImportCueSoundAsync(path);
            ShowSoundStatus(InfoBarSeverity.Success, "Custom sound saved. It plays when your voice command is accepted.");
        }
        catch (InvalidDataException exception) { ShowSoundStatus(InfoBarSeverity.Error, exception.Message); }
        catch (Exception) { ShowSoundStatus(InfoBarSeverity.Error, "Couldn't save this sound. Your previous sound is unchanged. Check file access and try again."); }
        finally { soundBusy = false; RefreshSound(); }
    }

    private async void OnResetSound(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        if (soundBusy) return;
        soundBusy = true;
        RefreshSound();
        try
        {
            await window.ResetCueSoundAsync();
            ShowSoundStatus(InfoBarSeverity.Success, "EvriTor default sound restored.");
        }
        catch (Exception) { ShowSoundStatus(InfoBarSeverity.Error, "Couldn't restore the default. Your previous sound is unchanged. Try again."); }
        finally { soundBusy = false; RefreshSound(); }
    }

    /// <summary>
    /// The button stays disabled until the sign-out attempt finishes, whatever the outcome.
    /// </summary>
    private async void OnSignOut(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        SignOutButton.IsEnabled = false;
        try { await window.SignOutAccountAsync(); }
        catch (AccountException exception)
        {
            // The account error is shown only while the window's content is still a
            // FrameworkElement.
            if (window.Content is Microsoft.UI.Xaml.FrameworkElement)
                window.ShowCaptureError(exception.Message);
        }
        catch
        {
            window.ShowCaptureError("Couldn't finish signing out. Use Retry sign-out on the sign-in screen.");
        }
        finally { SignOutButton.IsEnabled = true; }
    }

    private async void OnSave(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        SaveButton.IsEnabled = false;
        try
        {
            // Saves only the theme. Every other setting on this page is saved as soon as it
            // changes.
            await window.UpdateSettingsAsync(current => current with { Theme = (AppTheme)ThemePicker.SelectedIndex });
            SaveStatus.Severity = InfoBarSeverity.Success;
            SaveStatus.Message = "Appearance saved.";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            SaveStatus.Severity = InfoBarSeverity.Error;
            SaveStatus.Message = "Couldn't save your settings. Check folder access and try again.";
        }
        finally
        {
            SaveStatus.IsOpen = true;
            SaveButton.IsEnabled = true;
        }
    }

    private async void OnOpenLibrary(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        try
        {
            // Creates the library folder first, so a missing folder can still be opened.
            Directory.CreateDirectory(App.Paths.Library);
            var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(App.Paths.Library);
            // A false launch result is turned into an IOException, so it shows the same message as
            // an access failure.
            if (!await Windows.System.Launcher.LaunchFolderAsync(folder))
                throw new IOException("Folder could not be opened.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or COMException)
        {
            SaveStatus.Severity = InfoBarSeverity.Error;
            SaveStatus.Message = "Couldn't open the library folder. Check folder access and try again.";
            SaveStatus.IsOpen = true;
        }
    }

    private void ShowExportsFolder()
    {
        // Shows the folder actually in use, which may be the default rather than a saved choice.
        ExportsPath.Text = window.Editing.ExportDirectory;
        // Reset is offered only while a custom export folder is saved.
        ResetExportsButton.Visibility = window.Settings.ExportFolder is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void OnChangeExports(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        ChangeExportsButton.IsEnabled = false;
        try
        {
            var picker = new FolderPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary, FileTypeFilter = { "*" } };
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
            // Cancelling returns early, and the finally block still turns the button back on.
            if (await picker.PickSingleFolderAsync() is not { } folder) return;
            // The full path is stored, so later exports don't depend on the current directory.
            var path = Path.GetFullPath(folder.Path);
            // A folder the app can't write to is refused here, with the
            // previous choice left in place.
            var check = Path.Combine(path, ".evritor-write-check-" + Guid.NewGuid().ToString("N"));
            // Writes a uniquely named probe file and deletes it again; if either step fails, the
            // exception is caught below and the setting is left unchanged.
            await File.WriteAllTextAsync(check, "ok");
            File.Delete(check);
            await window.UpdateSettingsAsync(current => current with { ExportFolder = path });
            ShowExportsFolder();
            ShowFolderStatus(InfoBarSeverity.Success, "New exports will be saved here. Existing files stay in their current folders.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or COMException or InvalidDataException)
        {
            ShowFolderStatus(InfoBarSeverity.Error, "EvriTor can't save files in that folder. Choose another folder; exports still go to the previous one.");
        }
        finally
        {
            ChangeExportsButton.IsEnabled = true;
        }
    }

    private async void OnResetExports(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        try
        {
            // A null ExportFolder makes exports go back to the library's default Exports folder.
            await window.UpdateSettingsAsync(current => current with { ExportFolder = null });
            ShowExportsFolder();
            ShowFolderStatus(InfoBarSeverity.Success, "Exports will be saved in the Library's Exports folder again.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            ShowFolderStatus(InfoBarSeverity.Error, "Couldn't save the setting. " + exception.Message);
        }
    }

    private async void OnOpenExports(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        try
        {
            var folder = window.Editing.ExportDirectory;
            Directory.CreateDirectory(folder); // gone if the user deleted it; recreated so the open works
            // As in OnOpenLibrary, a false result is raised as an IOException so the same message
            // is shown.
            if (!await Windows.System.Launcher.LaunchFolderPathAsync(folder))
                throw new IOException("Folder could not be opened.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or COMException)
        {
            ShowFolderStatus(InfoBarSeverity.Error, "Couldn't open the exports folder. Check that it still exists, or choose another.");
        }
    }

    /// <summary>
    /// Writes to the same SaveStatus bar that OnSave and OnOpenLibrary use, so the most recent
    /// message replaces any earlier one.
    /// </summary>
    private void ShowFolderStatus(InfoBarSeverity severity, string message)
    {
        SaveStatus.Severity = severity;
        SaveStatus.Message = message;
        SaveStatus.IsOpen = true;
    }
}
