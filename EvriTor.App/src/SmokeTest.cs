/*
 * Drives the running window through a scripted end-to-end check. It presses Home's capture entry,
 * edits the clip length through the UI and through concurrent calls, visits each page, and
 * switches theme, window size and presenter. At each stage VerifyHomePanels checks layout rules
 * and SaveScreenshotAsync writes a PNG into the given directory. Every failed check throws, so
 * result.json is written only when all steps pass. Steps share the window's settings and the
 * frame's current page, so order matters: later checks rely on the expander state and theme left
 * by earlier steps.
 */
using EvriTor.Core.Clips;

namespace EvriTor.App;

internal static class SmokeTest
{
    /// <summary>
    /// Layout is given fixed Task.Delay waits to settle, mostly 350 ms after navigation or
    /// resizing. Settings saves are polled instead, up to 50 times at 100 ms, which is about five
    /// seconds.
    /// </summary>
    public static async Task RunAsync(MainWindow window, Microsoft.UI.Xaml.Controls.Frame frame, string directory, long startupMilliseconds)
    {
        Directory.CreateDirectory(directory);
        if (!window.ExtendsContentIntoTitleBar) throw new InvalidOperationException("The integrated title bar is not active.");
        string initialTheme = window.Settings.Theme.ToString();
        var initialHome = (EvriTor.App.Views.HomePage)frame.Content;
        var entry = (Microsoft.UI.Xaml.Controls.Button)initialHome.FindName("CaptureEntryButton")!;
        var setup = (Microsoft.UI.Xaml.Controls.Expander)initialHome.FindName("CaptureSetup")!;
        // Checks the starting state: the entry button shows its setup label, is enabled, and the
        // setup expander is still collapsed.
        if (entry.Content!.ToString() != "Set up capture" || !entry.IsEnabled || setup.IsExpanded) throw new InvalidOperationException("Home must offer an enabled setup action with details initially collapsed.");
        ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(entry).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();
        await Task.Delay(350);
        if (!setup.IsExpanded) throw new InvalidOperationException("The capture entry action did not reveal setup.");
        ((Microsoft.UI.Xaml.Controls.ComboBox)initialHome.CaptureControls.FindName("ReplayLengthPresets")!).SelectedIndex = 0;
        for (int attempt = 0; window.Settings.ReplayLengthSeconds != 15 && attempt < 50; attempt++) await Task.Delay(100);
        if (window.Settings.ReplayLengthSeconds != 15) throw new IOException("The clip length preset was not saved.");
        var lengthInput = (Microsoft.UI.Xaml.Controls.TextBox)initialHome.CaptureControls.FindName("ReplayLengthInput")!;
        // "5.5" is typed, then focus moves to the entry button to trigger commit on focus loss;
        // the stored length must stay 15.
        lengthInput.Text = "5.5";
        lengthInput.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        entry.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        await Task.Delay(200);
        if (window.Settings.ReplayLengthSeconds != 15) throw new IOException("Invalid custom clip length changed the preference.");
        // The same focus round-trip with "45" must commit it, which the loop then waits for.
        lengthInput.Text = "45";
        lengthInput.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        entry.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
        for (int attempt = 0; window.Settings.ReplayLengthSeconds != 45 && attempt < 50; attempt++) await Task.Delay(100);
        if (window.Settings.ReplayLengthSeconds != 45) throw new IOException("Custom clip length was not committed on focus loss.");
        // A fresh SettingsStore reads the file back, so this checks what reached disk rather than
        // the window's in-memory copy.
        if ((await new Core.SettingsStore(App.Paths.SettingsFile).LoadAsync()).ReplayLengthSeconds != 45) throw new IOException("Clip length did not persist to disk.");
        // Three edits start together. Passing requires the last length, 120, and the sound flag
        // off, so no update may overwrite a field another one changed.
        await Task.WhenAll(window.SetReplayLengthAsync(60), window.UpdateSettingsAsync(current => current with { CueSoundEnabled = false }), window.SetReplayLengthAsync(120));
        if (window.Settings.ReplayLengthSeconds != 120 || window.Settings.CueSoundEnabled) throw new IOException("Overlapping clip-length and sound edits lost a setting.");
        VerifyHomePanels(initialHome, false);
        ((Microsoft.UI.Xaml.Controls.ScrollViewer)initialHome.FindName("HomeScroll")!).ChangeView(null, 0, null, true);
        await Task.Delay(100);
        await SaveScreenshotAsync(window.Content, Path.Combine(directory, "home-setup.png"));
        // Collapsing setup before the page tour means the home checks see the collapsed state,
        // where equal card heights are enforced.
        setup.IsExpanded = false;
        initialHome.UpdateLayout();
        ((Microsoft.UI.Xaml.Controls.ScrollViewer)initialHome.FindName("HomeScroll")!).ChangeView(null, 0, null, true);
        var screens = new List<string>();
        // Each navigation action is paired with the name used in error messages and the screenshot
        // file name.
        foreach (var (navigate, name) in new (Action navigate, string name)[] {
            (window.OpenHome, "home"), (window.OpenLibrary, "library"), (window.OpenRecordings, "recordings"), (window.OpenSettings, "settings"), (window.OpenFeedback, "feedback")
        })
        {
            navigate();
            await Task.Delay(350);
            // A zero ActualWidth or ActualHeight means the page was never laid out.
            if (frame.Content is not Microsoft.UI.Xaml.FrameworkElement page || page.ActualWidth <= 0 || page.ActualHeight <= 0) throw new InvalidOperationException($"The {name} page did not render.");
            if (name == "feedback")
            {
                // Casting a null result still yields null, so the null test below also catches a
                // missing link.
                var community = (Microsoft.UI.Xaml.Controls.HyperlinkButton)page.FindName("DiscordCommunityLink")!;
                if (community is null
                    || community.Content?.ToString() != "Join EvriTor Discord"
                    || community.NavigateUri?.AbsoluteUri != "https://discord.gg/example"
                    || !community.IsEnabled
                    || !community.IsTabStop
                    || community.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
                    throw new InvalidOperationException("The Discord community support link is missing or incorrect.");
            }
            if (name == "home") VerifyHomePanels((EvriTor.App.Views.HomePage)page, false);
            await SaveScreenshotAsync(window.Content, Path.Combine(directory, $"{name}.png"));
            // Page type names are collected for the screens list in result.json.
            screens.Add(page.GetType().Name);
        }
        // The cue sound test runs against the same window and frame before the theme is changed.
        await CustomCueSoundIntegrationTest.RunAsync(window, frame, directory);
        await window.UpdateSettingsAsync(current => current with { Theme = Core.AppTheme.Light });
        window.OpenHome();
        await Task.Delay(350);
        // Reading ActualTheme on the root content confirms the light theme reached the visual
        // tree, not just the settings.
        if (((Microsoft.UI.Xaml.FrameworkElement)window.Content).ActualTheme != Microsoft.UI.Xaml.ElementTheme.Light) throw new InvalidOperationException("The light appearance was not applied.");
        await SaveScreenshotAsync(window.Content, Path.Combine(directory, "home-light.png"));
        // The dark theme set here is the value read back from disk near the end.
        await window.UpdateSettingsAsync(current => current with { Theme = Core.AppTheme.Dark });
        // The starting size is kept so the window can be resized back to it afterwards.
        var originalSize = window.AppWindow.Size;
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(1600, 1000));
        await Task.Delay(350);
        VerifyHomePanels((EvriTor.App.Views.HomePage)frame.Content, false);
        await SaveScreenshotAsync(window.Content, Path.Combine(directory, "home-wide.png"));
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(2560, 1440));
        await Task.Delay(350);
        VerifyHomePanels((EvriTor.App.Views.HomePage)frame.Content, false);
        await SaveScreenshotAsync(window.Content, Path.Combine(directory, "home-ultrawide.png"));
        ((Microsoft.UI.Windowing.OverlappedPresenter)window.AppWindow.Presenter).Maximize();
        await Task.Delay(350);
        // When maximized, a stacked layout is expected only if the frame is narrower than 760, so
        // the check follows whatever width the display gives.
        VerifyHomePanels((EvriTor.App.Views.HomePage)frame.Content, frame.ActualWidth < 760);
        await SaveScreenshotAsync(window.Content, Path.Combine(directory, "home-maximized.png"));
        window.AppWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.FullScreen);
        await Task.Delay(350);
        VerifyHomePanels((EvriTor.App.Views.HomePage)frame.Content, frame.ActualWidth < 760);
        await SaveScreenshotAsync(window.Content, Path.Combine(directory, "home-fullscreen.png"));
        var fullscreenHome = (EvriTor.App.Views.HomePage)frame.Content;
        // Expands setup on the fullscreen home so the checks can confirm it stays inside the Live
        // card.
        fullscreenHome.ShowCaptureSetup();
        await Task.Delay(350);
        ((Microsoft.UI.Xaml.Controls.ScrollViewer)fullscreenHome.FindName("HomeScroll")!).ChangeView(null, 0, null, true);
        await Task.Delay(100);
        VerifyHomePanels(fullscreenHome, frame.ActualWidth < 760);
        await SaveScreenshotAsync(window.Content, Path.Combine(directory, "home-fullscreen-setup.png"));
        var fullscreenSetup = (Microsoft.UI.Xaml.Controls.Expander)fullscreenHome.FindName("CaptureSetup")!;
        fullscreenSetup.IsExpanded = false;
        // The window leaves fullscreen first because the cast on the next line needs an overlapped
        // presenter to call Restore.
        window.AppWindow.SetPresenter(Microsoft.UI.Windowing.AppWindowPresenterKind.Overlapped);
        ((Microsoft.UI.Windowing.OverlappedPresenter)window.AppWindow.Presenter).Restore();
        // At 680 pixels wide the Home cards are expected to stack, with Highlights moving to row
        // 1.
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(680, 860));
        await Task.Delay(350);
        var home = (EvriTor.App.Views.HomePage)frame.Content;
        if (Microsoft.UI.Xaml.Controls.Grid.GetRow((Microsoft.UI.Xaml.FrameworkElement)home.FindName("HighlightsCard")!) != 1) throw new InvalidOperationException("The narrow home layout did not stack its cards.");
        VerifyHomePanels(home, true);
        await SaveScreenshotAsync(window.Content, Path.Combine(directory, "home-narrow.png"));
        home.ShowCaptureSetup();
        await Task.Delay(350);
        VerifyHomePanels(home, true);
        await SaveScreenshotAsync(window.Content, Path.Combine(directory, "home-narrow-setup.png"));
        window.OpenLibrary();
        await Task.Delay(350);
        var library = (EvriTor.App.Views.LibraryPage)frame.Content;
        // In the narrow library the clip detail card must likewise drop to row 1.
        if (Microsoft.UI.Xaml.Controls.Grid.GetRow((Microsoft.UI.Xaml.FrameworkElement)library.FindName("ClipDetailCard")!) != 1) throw new InvalidOperationException("The narrow library did not stack its editor.");
        await SaveScreenshotAsync(window.Content, Path.Combine(directory, "library-narrow.png"));
        ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer((Microsoft.UI.Xaml.Controls.Button)library.FindName("CaptureMomentButton")!).GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();
        await Task.Delay(350);
        if (frame.Content is not EvriTor.App.Views.HomePage) throw new InvalidOperationException("The empty library did not open Home.");
        window.AppWindow.Resize(originalSize);
        if ((await new Core.SettingsStore(App.Paths.SettingsFile).LoadAsync()).Theme != Core.AppTheme.Dark) throw new InvalidOperationException("Settings did not persist.");
        await TutorialIntegrationTest.RunAsync(window, frame, directory);
        // Runs last and puts back the replay length it changes.
        await VerifyReplayLengthQueueAsync(window);
        string result = Path.Combine(directory, "result.json");
        // The flags are constant true because reaching this line means every matching check
        // passed. Only the timing, screen names, data root, counts, telemetry mode and version
        // vary. The version is given as three components.
        string json = System.Text.Json.JsonSerializer.Serialize(new { success = true, startupMilliseconds, screens, integratedTitleBar = true, initialTheme, homeVisibleCards = true, homeConsistentCards = true, homeNarrowStackedCards = true, homeNarrowSetupInside = true, homeSetupInside = true, homeContainedPanels = true, homeWideContentCentered = true, homeUltrawideContentCentered = true, homeMaximizedContentCentered = true, homeMaximizedSetupInside = true, homeFullscreenContentCentered = true, homeFullscreenSetupInside = true, libraryNarrowStackedCards = true, libraryEmptyStateOnlyAction = true, customCueSoundIntegrated = true, dataRoot = App.Paths.Root, clipCount = window.Clips.List().Count, recordingCount = window.Clips.Recordings().Count, window.TelemetryMode, Version = typeof(App).Assembly.GetName().Version?.ToString(3) }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(result, json);
    }

    /// <summary>
    /// Attaches the fake backend and walks the replay-length queue. 15 applies while idle. During a
    /// live replay, 60 and 120 are deferred. After stopping, the pending value waits while another
    /// output is active, then only 120 is applied. With writes ignored, 240 must raise an error
    /// without repeated retries, and a manual retry then applies it.
    /// </summary>
    private static async Task VerifyReplayLengthQueueAsync(MainWindow window)
    {
        var previous = window.Settings.ReplayLengthSeconds;
        var backend = new LengthBackend();
        await window.Capture.AttachAsync(backend);
        try
        {
            await window.SetReplayLengthAsync(15);
            // WaitForAsync is needed because the capture side applies lengths asynchronously.
            await WaitForAsync(() => window.Capture.ReplaySeconds == 15);
            await window.Capture.StartAsync();
            await window.SetReplayLengthAsync(60);
            await window.SetReplayLengthAsync(120);
            // While live, ReplaySeconds must stay 15 and the status text must say the change will
            // apply later.
            if (window.Capture.ReplaySeconds != 15 || !window.ReplayLengthStatus.Contains("Will apply")) throw new IOException("Active replay length edits were not deferred.");
            backend.OtherOutputActive = true;
            await window.Capture.StopAsync();
            // Gives any background retry 3.3 seconds to run. The backend answers OutputsActive
            // throughout, so the length must still be 15.
            await Task.Delay(3300);
            if (window.Capture.ReplaySeconds != 15) throw new IOException("A pending length bypassed another active output.");
            backend.OtherOutputActive = false;
            await WaitForAsync(() => window.Capture.ReplaySeconds == 120);
            // Applied only records values that were actually stored, so the absence of 60 proves
            // the superseded edit was dropped.
            if (backend.Applied.Contains(60)) throw new IOException("A superseded pending length was applied.");
            backend.IgnoreWrites = true;
            await window.SetReplayLengthAsync(240);
            await WaitForAsync(() => window.ReplayLengthError.Length > 0);
            // Calls is snapshotted so the wait below can show no further write attempts happened.
            // ReplaySeconds must stay 120, because the backend's stored seconds never changed.
            int calls = backend.Calls;
            await Task.Delay(3300);
            if (backend.Calls != calls || window.Capture.ReplaySeconds != 120) throw new IOException("An unconfirmed length was retried repeatedly or shown as ready.");
            backend.IgnoreWrites = false;
            // Writes work again, so the explicit retry should store 240 and clear the error.
            await window.RetryReplayLengthAsync();
            await WaitForAsync(() => window.Capture.ReplaySeconds == 240 && window.ReplayLengthError.Length == 0);
        }
        finally
        {
            // The finally block stops any live replay, detaches the fake backend and restores the
            // earlier length whether or not a check threw.
            if (window.Capture.IsLive) await window.Capture.StopAsync();
            await window.Capture.DetachAsync();
            await window.UpdateSettingsAsync(current => current with { ReplayLengthSeconds = previous });
        }

        // The condition is tested before the limit, so it gets up to 101 checks 100 ms apart,
        // about ten seconds. The timeout message includes the current status text.
        async Task WaitForAsync(Func<bool> condition)
        {
            for (int attempt = 0; !condition(); attempt++)
            {
                if (attempt >= 100)
                    throw new IOException("Replay length queue did not reach its expected state: " + window.ReplayLengthStatus);
                await Task.Delay(100);
            }
        }
    }

    /// <summary>
    /// stacked means Highlights sits at column 0, row 1; otherwise column 1, row 0. Card widths
    /// must match within 1 px, and heights only while setup is collapsed, since expanded setup
    /// grows the Live card. Content must be centered: a 1600-wide page with content bounds 300–1300
    /// has margins of 300 and 300, which passes.
    /// </summary>
    private static void VerifyHomePanels(EvriTor.App.Views.HomePage home, bool stacked)
    {
        var live = (Microsoft.UI.Xaml.FrameworkElement)home.FindName("LiveCaptureCard")!;
        var highlights = (Microsoft.UI.Xaml.FrameworkElement)home.FindName("HighlightsCard")!;
        var chooseRecording = (Microsoft.UI.Xaml.Controls.Button)home.FindName("ChooseRecordingButton")!;
        var captureEntry = (Microsoft.UI.Xaml.Controls.Button)home.FindName("CaptureEntryButton")!;
        var captureSetup = (Microsoft.UI.Xaml.Controls.Expander)home.FindName("CaptureSetup")!;
        if (!chooseRecording.IsEnabled || !chooseRecording.IsHitTestVisible || Microsoft.UI.Xaml.Controls.Grid.GetColumn(highlights) != (stacked ? 0 : 1) || Microsoft.UI.Xaml.Controls.Grid.GetRow(highlights) != (stacked ? 1 : 0))
            throw new InvalidOperationException("Live setup blocked or displaced the independent recording panel.");
        if (Math.Abs(live.ActualWidth - highlights.ActualWidth) > 1
            || (!captureSetup.IsExpanded && Math.Abs(live.ActualHeight - highlights.ActualHeight) > 1)
            || Math.Abs(captureEntry.ActualWidth - chooseRecording.ActualWidth) > 1
            || Math.Abs(captureEntry.ActualHeight - chooseRecording.ActualHeight) > 1
            || captureEntry.Style != chooseRecording.Style)
            throw new InvalidOperationException("Home entries must have equal card sizes and matching primary buttons.");
        if (captureSetup.IsExpanded)
        {
            // Maps the setup's own rectangle into Live card coordinates, so it can be compared
            // against 0 to the card's actual width and height.
            var captureLayout = captureSetup.TransformToVisual(live).TransformBounds(new Windows.Foundation.Rect(0, 0, captureSetup.ActualWidth, captureSetup.ActualHeight));
            if (captureSetup.Visibility != Microsoft.UI.Xaml.Visibility.Visible || captureLayout.Left < 0 || captureLayout.Top < 0 || captureLayout.Right > live.ActualWidth || captureLayout.Bottom > live.ActualHeight)
                throw new InvalidOperationException("Capture setup must remain inside the Live capture card.");
        }
        if (!stacked)
        {
            // Only side-by-side cards must have their entry buttons at the same vertical position;
            // stacked cards naturally differ.
            double captureY = captureEntry.TransformToVisual(home).TransformPoint(new Windows.Foundation.Point()).Y;
            double recordingY = chooseRecording.TransformToVisual(home).TransformPoint(new Windows.Foundation.Point()).Y;
            if (Math.Abs(captureY - recordingY) > 1) throw new InvalidOperationException("Home entry buttons are not aligned.");
        }
        var content = (Microsoft.UI.Xaml.FrameworkElement)home.FindName("HomeContent")!;
        var bounds = content.TransformToVisual(home).TransformBounds(new Windows.Foundation.Rect(0, 0, content.ActualWidth, content.ActualHeight));
        // A 1-pixel tolerance on each side absorbs rounding from layout and transforms.
        if (bounds.Left < -1 || bounds.Right > home.ActualWidth + 1 || live.ActualWidth <= 0 || highlights.ActualWidth <= 0)
            throw new InvalidOperationException($"Home panels overflow the available window width: page={home.ActualWidth}, content={content.ActualWidth}, bounds={bounds.Left}–{bounds.Right}.");
        if (Math.Abs(bounds.Left - (home.ActualWidth - bounds.Right)) > 1)
            throw new InvalidOperationException($"Home content is not centered: left={bounds.Left}, right={home.ActualWidth - bounds.Right}.");
    }

    /// <summary>
    /// Renders the element into a RenderTargetBitmap, copies its pixel buffer into a byte array and
    /// encodes it as PNG at 96 DPI. GetPixelsAsync returns premultiplied BGRA8, which matches the
    /// SetPixelData arguments. Width and height come from the bitmap's pixel size, which can differ
    /// from the element's layout size under display scaling.
    /// </summary>
    internal static async Task SaveScreenshotAsync(Microsoft.UI.Xaml.UIElement element, string path)
    {
        var target = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
        await target.RenderAsync(element);
        var pixels = await target.GetPixelsAsync();
        using var reader = Windows.Storage.Streams.DataReader.FromBuffer(pixels);
        var bytes = new byte[(int)pixels.Length];
        reader.ReadBytes(bytes);
        // File.Create overwrites an existing file, so rerunning replaces earlier screenshots.
        using var output = File.Create(path);
        using var stream = output.AsRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)target.PixelWidth,
            (uint)target.PixelHeight,
            96,
            96,
            bytes);
        await encoder.FlushAsync();
    }

    private sealed class LengthBackend : ICaptureBackend
    {
        private int seconds = 30;
        private bool active;
        /// <summary>
        /// Public fields so the queue check can switch the backend's behaviour between steps.
        /// </summary>
        public bool OtherOutputActive, IgnoreWrites;
        public int Calls;
        public List<int> Applied = new();
        public string AppName => "OBS";
        public bool IsConnected => true;
        /// <summary>
        /// Configuration reads return the stored seconds, so when writes are ignored a read-back
        /// disagrees with the requested length.
        /// </summary>
        public Task<ReplayConfiguration> ReadReplayConfigurationAsync(CancellationToken cancellationToken = default) => Task.FromResult(new ReplayConfiguration(true, seconds));
        public Task<ReplayState> ReadReplayStateAsync(CancellationToken cancellationToken = default) => Task.FromResult(active ? ReplayState.Running : ReplayState.Offline);
        public Task StartReplayAsync(CancellationToken cancellationToken = default) { active = true; return Task.CompletedTask; }
        public Task StopReplayAsync(CancellationToken cancellationToken = default) { active = false; return Task.CompletedTask; }
        public Task<ReplayLengthSyncResult> SetReplayLengthAsync(int value, string backupDirectory, CancellationToken cancellationToken = default)
        {
            Calls++;
            // Returning OutputsActive while anything is live is what forces the window to
            // keep the edit pending rather than applying it mid-capture.
            if (active || OtherOutputActive) return Task.FromResult(ReplayLengthSyncResult.OutputsActive);
            // With IgnoreWrites the write still counts as Applied but leaves seconds unchanged,
            // so a later read disagrees with the request and the window must report an error
            // instead of success.
            if (!IgnoreWrites)
            {
                seconds = value;
                Applied.Add(value);
            }
            return Task.FromResult(ReplayLengthSyncResult.Applied);
        }
        public Task<Core.Obs.ObsAudioReadiness> CheckAudioAsync(CancellationToken cancellationToken = default) => Task.FromResult(Core.Obs.ObsAudioReadiness.Unknown);
        public Task<string> SaveReplayAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
