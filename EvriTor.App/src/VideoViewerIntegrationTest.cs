/*
 * Checks a viewer page's MediaPlayerElement named Preview by pressing its real buttons through
 * automation peers and polling playback and window state. VerifyFullScreenAsync waits for media to
 * open, then checks that full screen keeps the same player, position and play state and restores
 * the previous presenter. VerifyTrimControlsAsync needs a player that already exists and drives
 * the start and end boxes and selection playback. Failures are thrown as IOException, and
 * UntilAsync bounds each wait at 15 seconds.
 */
using System.Diagnostics;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Playback;

namespace EvriTor.App;

/// <summary>
/// Visual and control verification.
/// </summary>
internal static class VideoViewerIntegrationTest
{
    public static async Task VerifyFullScreenAsync(MainWindow window, Page page, string directory)
    {
        var preview = (MediaPlayerElement)page.FindName("Preview");
        // NaturalDuration turns positive only once media has opened. The null-conditional keeps
        // the check false while no player exists.
        await UntilAsync(() => preview.MediaPlayer?.PlaybackSession.NaturalDuration > TimeSpan.Zero,
            "Video did not open.");
        var player = preview.MediaPlayer!;
        // The player is muted and paused at 1 s, so a position within 0.5 s afterwards shows that
        // full screen neither sought nor started playback.
        player.IsMuted = true;
        player.Pause();
        player.PlaybackSession.Position = TimeSpan.FromSeconds(1);
        await Task.Delay(250);
        var position = player.PlaybackSession.Position;
        // Remembered so that exit is compared with the presenter used before, not with a fixed
        // kind.
        var presenter = window.AppWindow.Presenter.Kind;

        Invoke(page, "FullScreenButton");
        await UntilAsync(() => preview.IsFullWindow
            && window.AppWindow.Presenter.Kind is AppWindowPresenterKind.FullScreen,
            "Full screen did not fill the monitor.");
        if (!ReferenceEquals(player, preview.MediaPlayer))
            throw new IOException("Full screen replaced the player.");
        if (Math.Abs((player.PlaybackSession.Position - position).TotalSeconds) > 0.5
            || player.PlaybackSession.PlaybackState is MediaPlaybackState.Playing)
            throw new IOException("Full screen changed the paused playback position or state.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content,
            Path.Combine(directory, $"{page.GetType().Name}-fullscreen.png"));

        // The overlay is close, not a global transport control.
        preview.IsFullWindow = false;
        // Exit goes through IsFullWindow rather than the button, yet the window must still return
        // to its earlier presenter.
        await UntilAsync(() => window.AppWindow.Presenter.Kind == presenter,
            "Full screen did not restore the previous presenter.");
        if (((Button)page.FindName("FullScreenButton")).FocusState == FocusState.Unfocused)
            throw new IOException("Full screen did not return keyboard focus to its button.");

        // Entering and exiting window full screen must neither pause playback
        // nor interrupt it. The player object itself must survive unchanged.
        player.Play();
        await UntilAsync(() => player.PlaybackSession.PlaybackState is MediaPlaybackState.Playing,
            "Playback did not start.");
        Invoke(page, "FullScreenButton");
        await UntilAsync(() => preview.IsFullWindow
            && window.AppWindow.Presenter.Kind is AppWindowPresenterKind.FullScreen,
            "Playing media did not enter full screen.");
        Invoke(page, "FullScreenButton");
        await UntilAsync(() => !preview.IsFullWindow && window.AppWindow.Presenter.Kind == presenter,
            "Playing media did not exit full screen.");
        if (!ReferenceEquals(player, preview.MediaPlayer) || player.PlaybackSession.PlaybackState
            is not MediaPlaybackState.Playing)
            throw new IOException("Full screen interrupted playing media.");
        player.Pause();

        // Also exercise overlapped maximize and restore.
        if (window.AppWindow.Presenter is OverlappedPresenter overlapped
            && overlapped.State is OverlappedPresenterState.Restored)
        {
            // Only a window in the restored overlapped state runs this part. After full screen it
            // must be maximized again, and it is then restored to leave the window as found.
            overlapped.Maximize();
            await Task.Delay(200);
            Invoke(page, "FullScreenButton");
            await UntilAsync(() => preview.IsFullWindow, "Maximized viewer did not enter full screen.");
            Invoke(page, "FullScreenButton");
            await UntilAsync(() => !preview.IsFullWindow, "Maximized viewer did not exit full screen.");
            if (window.AppWindow.Presenter is not OverlappedPresenter { State: OverlappedPresenterState.Maximized } maximized)
                throw new IOException("Full screen lost the maximized window state.");
            maximized.Restore();
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Starts from a 1 to 7 second range and ends with 2 to 7 set again.
    /// </summary>
    public static async Task VerifyTrimControlsAsync(Page page)
    {
        var preview = (MediaPlayerElement)page.FindName("Preview");
        var session = preview.MediaPlayer!.PlaybackSession;
        var start = (NumberBox)page.FindName("StartBox");
        var end = (NumberBox)page.FindName("EndBox");
        start.Value = 1;
        end.Value = 7;

        session.Position = TimeSpan.FromSeconds(2.5);
        await Task.Delay(200);
        Invoke(page, "SetStartButton");
        // Start must land within 0.1 of 2.5 while end stays exactly 7.
        if (Math.Abs(start.Value - 2.5) > .1 || end.Value != 7)
            throw new IOException("Set start changed the wrong boundary.");
        session.Position = TimeSpan.FromSeconds(4);
        await Task.Delay(200);
        Invoke(page, "SetEndButton");
        if (Math.Abs(end.Value - 4) > .1)
            throw new IOException("Set end did not use the current position.");

        Invoke(page, "PlaySelectionButton");
        await UntilAsync(() => session.PlaybackState is MediaPlaybackState.Playing,
            "Selected range did not play.");
        // Playing the 2.5 to 4 selection must end paused within 0.15 s of the end value.
        await UntilAsync(() => session.PlaybackState is MediaPlaybackState.Paused
            && Math.Abs(session.Position.TotalSeconds - end.Value) < .15,
            "Playback did not stop at the selected end.");

        Invoke(page, "BackButton");
        await Task.Delay(150);
        // From about 4 s, stepping back five seconds gives −1, which must clamp to 0, with at most
        // 0.1 allowed.
        if (session.Position.TotalSeconds > .1)
            throw new IOException("Back five seconds did not clamp at zero.");

        // Pressing play selection twice while playing beyond the selection
        // must still finish paused at the selected end.
        session.Position = TimeSpan.FromSeconds(9);
        preview.MediaPlayer.Play();
        await UntilAsync(() => session.Position.TotalSeconds >= 9,
            "Playback beyond the selection did not start.");
        // Two quick presses while playing at 9 s, past the 4 s end, must still finish paused at
        // the end.
        Invoke(page, "PlaySelectionButton");
        Invoke(page, "PlaySelectionButton");
        await UntilAsync(() => session.PlaybackState is MediaPlaybackState.Paused
            && Math.Abs(session.Position.TotalSeconds - end.Value) < .15,
            "Repeated selection playback did not stop at the selected end.");

        // Editing the range must clear stale selection state and replay from start.
        start.Value = 2;
        end.Value = 7;
        Invoke(page, "PlaySelectionButton");
        // A position between 2.2 and 6 shows that playback restarted from the new start of 2
        // before the manual seek.
        await UntilAsync(() => session.PlaybackState is MediaPlaybackState.Playing
            && session.Position.TotalSeconds is > 2.2 and < 6,
            "Selection did not restart before native seeking.");
        // A seek past the end of 7 must let playback run freely beyond 9.25 instead of snapping
        // back to the selection.
        session.Position = TimeSpan.FromSeconds(9);
        await UntilAsync(() => session.PlaybackState is MediaPlaybackState.Playing
            && session.Position.TotalSeconds > 9.25,
            "Native seeking beyond the selected end remained trapped in selection playback.");
        preview.MediaPlayer.Pause();

        // A media element may stop exactly at its natural end. Selection playback
        // must reach the selected end as a pause, not restart from the start.
        start.Value = Math.Max(0, session.NaturalDuration.TotalSeconds - .8);
        // For a 10 s clip the range is 9.2 to 10, and a clip shorter than 0.8 s starts at 0. The
        // pause must land within 0.2 s of the end.
        end.Value = session.NaturalDuration.TotalSeconds;
        Invoke(page, "PlaySelectionButton");
        await UntilAsync(() => session.PlaybackState is MediaPlaybackState.Paused
            && Math.Abs(session.Position.TotalSeconds - end.Value) < .2,
            "A selection ending at the video's natural end did not finish paused.");
        // Restores the 2 to 7 range so that later checks start from known values.
        start.Value = 2;
        end.Value = 7;
    }

    /// <summary>
    /// A disabled button throws instead of being invoked, so the failure reports that control's
    /// name.
    /// </summary>
    internal static void Invoke(Page page, string name)
    {
        var button = (Button)page.FindName(name);
        if (!button.IsEnabled) throw new IOException($"{name} is disabled.");
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    }

    /// <summary>
    /// The condition is tested before any delay, so a condition that is already true returns at
    /// once. Otherwise it is rechecked every 100 ms until 15 s have passed.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition, string message)
    {
        var elapsed = Stopwatch.StartNew();
        while (!condition())
        {
            if (elapsed.Elapsed.TotalSeconds > 15) throw new IOException(message);
            await Task.Delay(100);
        }
    }
}
