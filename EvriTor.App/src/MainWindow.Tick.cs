/*
 * The window's periodic tick keeps the app's status current. When the app can't be used, it may
 * lock the account. Otherwise it reports the listening state, refreshes OBS and capture every
 * third tick, flushes issues every sixtieth tick, turns voice off when capture isn't live, and
 * refreshes the page being shown. The same partial class imports a picked recording once the
 * recordings page has loaded, asks before discarding unsaved trim edits, and advances the tutorial
 * to a closing welcome dialog.
 */
using System;
using System.Threading.Tasks;
using EvriTor.App.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace EvriTor.App;

public sealed partial class MainWindow : Window
{
    private async void OnTick(object? sender, object e)
    {
        if (!CanUseApp)
        {
            // Locking starts only for a signed-in user without access, and not while a sign-out or
            // account transition is already pending.
            if (Account.User is not null && !Account.HasAccess && !SignOutPending && !accountTransition)
                await LockAccountAsync();
            return;
        }
        // An async void handler returns at its first await, so the timer can fire again mid-tick;
        // overlapping ticks are dropped, and the finally block clears the flag.
        if (captureTick) return;
        captureTick = true;
        try
        {
            try
            {
                await Telemetry.ListeningActiveAsync(
                    VoiceListening && Capture.IsLive && !VoiceChanging && (voice?.IsHealthy ?? false));

                // The counter only advances on ticks that get past both guards: for example, the
                // 3rd, 6th and 9th such ticks refresh capture.
                if (++ticks % 3 == 0)
                {
                    if (ObsWorkflow is not null) await ObsWorkflow.RefreshAsync();
                    try
                    {
                        await Capture.RefreshAsync();
                        await SyncReplayLengthAsync();
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // The issue is recorded and then rethrown so the outer catch still shows
                        // the message; a cancellation skips the report but is still shown.
                        ReportIssue("capture", "capture_failed", null);
                        throw;
                    }
                }

                // This uses the same counter, so tick 60 both refreshes capture and flushes
                // issues.
                if (ticks % 60 == 0) FlushIssues();

                // Voice is switched off when capture stops, except while it is being tested or
                // changed.
                if (!Capture.IsLive && voice is not null && !VoiceTesting && !VoiceChanging)
                    await SetVoiceAsync(false, 0, false, false);

                (ContentFrame.Content as HomePage)?.RefreshStatus();
                (ContentFrame.Content as SettingsPage)?.RefreshStatus();
                (ContentFrame.Content as IntegrationsPage)?.RefreshStatus();
                RefreshActivity();
                RefreshUpdate();
                RefreshTutorial();
            }
            catch (Exception ex)
            {
                ShowCaptureError(ex.Message);
            }
        }
        finally
        {
            captureTick = false;
        }
    }

    internal async Task ChooseRecordingAsync()
    {
        if (!CanUseApp) return;
        var picker = new FileOpenPicker();
        foreach (string type in new[] { ".mp4", ".mkv", ".mov", ".webm", ".avi", ".ts" })
            picker.FileTypeFilter.Add(type);
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        try
        {
            StorageFile file = await picker.PickSingleFileAsync();
            // The app may have become unusable while the picker was open.
            if (file is null || !CanUseApp) return;
            OpenRecordings();
            var page = (RecordingsPage)ContentFrame.Content;
            // The page may not have loaded yet after navigation, so the import waits for its
            // Loaded event; the handler removes itself so it completes the wait only once.
            if (!page.IsLoaded)
            {
                var ready = new TaskCompletionSource();
                RoutedEventHandler? handler = null;
                handler = (_, _) =>
                {
                    page.Loaded -= handler;
                    ready.TrySetResult();
                };
                page.Loaded += handler;
                await ready.Task;
            }
            await page.ImportAsync(file.Path);
        }
        catch (Exception ex)
        {
            ShowCaptureError(ex.Message);
        }
    }

    private async Task ConfirmDiscardTrimAsync(ITrimDraftPage draft, Action continuation)
    {
        // The flag stays set while the dialog is up, and the finally block clears it even if
        // showing the dialog throws.
        trimGuardOpen = true;
        try
        {
            try
            {
                var result = await new ContentDialog
                {
                    XamlRoot = Content.XamlRoot,
                    Title = "Discard unsaved changes?",
                    Content = "This clip has unsaved edits. Keep editing to save them, or discard these changes.",
                    PrimaryButtonText = "Discard changes",
                    CloseButtonText = "Keep editing",
                    DefaultButton = ContentDialogButton.Close,
                }.ShowAsync();
                if (result == ContentDialogResult.Primary)
                {
                    draft.DiscardTrim();
                    // The flag is cleared before the continuation runs, so the continuation sees
                    // the guard closed.
                    trimGuardOpen = false;
                    continuation();
                }
            }
            catch (Exception ex)
            {
                ShowCaptureError("Keep editing. " + ex.Message);
            }
        }
        finally
        {
            trimGuardOpen = false;
        }
    }

    private async Task ContinueTutorialAsync()
    {
        if (tutorialAction || !Tutorial.IsActive || !CanUseApp) return;
        tutorialAction = true;
        try
        {
            try
            {
                // A false result leaves the tutorial where it is; if it is still active
                // afterwards, the next step is revealed; otherwise it has finished.
                if (!Tutorial.Continue(TutorialReadiness())) return;
                if (Tutorial.IsActive)
                {
                    RevealTutorialStep();
                    return;
                }
                TutorialOverlay.Hide();
                await App.Tutorial.CompleteAsync(default);
                if (!CanUseApp) return;
                var welcome = new ContentDialog
                {
                    XamlRoot = Root.XamlRoot,
                    Title = "You’re ready to clip.",
                    Content = "Open Help & feedback whenever you need to report a Bug or suggest a Feature request. You can also replay this tutorial there. It won’t open automatically again.",
                    CloseButtonText = "Start using EvriTor",
                };
                // The reference is held only while the welcome dialog is open.
                tutorialWelcome = welcome;
                await welcome.ShowAsync();
                tutorialWelcome = null;
            }
            catch (Exception ex)
            {
                // Logging failures are swallowed so the tutorial is still stopped and hidden.
                try
                {
                    LogTo("tutorial.log", ex.Message);
                }
                catch
                {
                }
                Tutorial.Stop();
                TutorialOverlay.Hide();
            }
        }
        finally
        {
            tutorialAction = false;
        }
    }
}
