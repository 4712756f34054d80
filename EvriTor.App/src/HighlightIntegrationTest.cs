/*
 * Drives the highlight workflow end to end through the running app's own pages. It reads a video
 * path from highlight-test.json, imports that video, and runs analysis with pause and resume. It
 * then saves an edited range and checks caching, cancellation, missing input, the daily limit and
 * the narrow layout. Buttons are pressed through UI automation invoke patterns, and every
 * asynchronous effect is awaited by UntilAsync polling, which turns a timeout into an IOException
 * carrying the failure text. Later checks rely on state built by earlier steps, such as the single
 * imported recording, the remaining analysis allowance and exact telemetry counts, so the steps
 * must keep this order. On success it writes result.json; any failed check throws instead.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using EvriTor.App.Views;
using EvriTor.Core.Clips;
using EvriTor.Core.Highlights;
using EvriTor.Core.Media;
using EvriTor.Core.Telemetry;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Media.Playback;

namespace EvriTor.App;

internal static class HighlightIntegrationTest
{
    public static async Task RunAsync(MainWindow window, Frame frame, string directory)
    {
        using var config = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(directory, "highlight-test.json")));
        var video = config.RootElement.GetProperty("video").GetString()!;
        // The hash is taken before import or processing so the comparison near the end can prove
        // the source file's bytes were never modified.
        var hash = SHA256.HashData(await File.ReadAllBytesAsync(video));
        window.OpenRecordings();
        // The pause gives navigation time to replace the frame content, since the cast below
        // throws if the page has not appeared yet.
        await Task.Delay(300);
        var page = (RecordingsPage)frame.Content;
        await page.ImportAsync(video);
        // Exactly one recording is required because later steps read Recordings()[0] as the
        // imported video.
        if (window.Clips.Recordings().Count != 1) throw new IOException("Recording import failed.");
        await UntilAsync(() => page.PreviewReady, 15, "Imported recording did not load in the player.");
        await VideoViewerIntegrationTest.VerifyFullScreenAsync(window, page, directory);
        await ReframeIntegrationTest.VerifyAsync(window, page, directory, video);
        if (((FrameworkElement)page.FindName("SearchOptions")).Visibility != Visibility.Collapsed) throw new IOException("Search setup is visible before it is requested.");
        await Task.Delay(500);
        await TrimTimelineIntegrationTest.VerifyFramesAsync(page);
        var recordingPreview = (MediaPlayerElement)page.FindName("Preview");
        var allowNoPoster = config.RootElement.TryGetProperty("allowNoPoster", out var allow) && allow.GetBoolean();
        // Passes on a poster bitmap with nonzero size, or on a null poster when the config sets
        // allowNoPoster to true.
        await UntilAsync(() => recordingPreview.PosterSource is BitmapSource image && image.PixelWidth > 0 && image.PixelHeight > 0 || allowNoPoster && recordingPreview.PosterSource is null, 15, "Recording poster did not load.");
        var poster = recordingPreview.PosterSource as BitmapSource;
        var naturalSession = recordingPreview.MediaPlayer.PlaybackSession;
        var source = await new MediaProcessor(window.MediaTools.Ffmpeg, window.MediaTools.Ffprobe).ProbeAsync(video);
        var sourceRatio = (double)source.Width / source.Height;
        // With no poster the source ratio is reused, so only the finiteness check on the source
        // can fail.
        var posterRatio = poster is null ? sourceRatio : (double)poster.PixelWidth / poster.PixelHeight;
        // The tolerance is 3 percent. A 1920x1080 source (1.778) with a 640x360 poster gives 1.0
        // and passes, while a 640x480 poster (1.333) gives 0.75, a deviation of 0.25, and fails. A
        // zero source height makes the ratio non-finite and fails.
        if (!double.IsFinite(sourceRatio) || Math.Abs(posterRatio / sourceRatio - 1) > .03)
            throw new IOException($"Recording poster changed the source aspect ratio: poster={poster?.PixelWidth}x{poster?.PixelHeight}, source={naturalSession.NaturalVideoWidth}x{naturalSession.NaturalVideoHeight}.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "ready.png"));

        Invoke(page, "FindButton");
        await UntilAsync(() => ((FrameworkElement)page.FindName("SearchOptions")).Visibility == Visibility.Visible, 5, "Find highlights did not open search options.");
        Invoke(page, "AnalyzeButton");
        ContentDialog? disclosure = null;
        // The assignment inside the lambda keeps the dialog found on the successful poll, so it
        // can be captured and its Continue button pressed below.
        await UntilAsync(() => (disclosure = OpenDialog(page)) is not null, 5, "First-use AI disclosure did not appear.");
        await Task.Delay(250);
        await SmokeTest.SaveScreenshotAsync(disclosure!, Path.Combine(directory, "ai-disclosure.png"));
        ((IInvokeProvider)new ButtonAutomationPeer(FindButton(disclosure!, "PrimaryButton") ?? throw new IOException("AI disclosure has no Continue action.")).GetPattern(PatternInterface.Invoke)).Invoke();
        // Pressing the disclosure's primary button must both start the job and persist acceptance
        // in settings, checked right after.
        await UntilAsync(() => window.RecordingJobs.IsRunning, 5, "Analysis did not start.");
        if (!window.Settings.AiDisclosureAccepted) throw new IOException("AI disclosure acceptance was not saved.");
        Invoke(page, "PauseButton");
        await UntilAsync(() => window.RecordingJobs.Current?.State == "paused", 30, "Analysis did not pause.");
        // While analysis is paused, neither the Find button nor the search options may be shown.
        if (((FrameworkElement)page.FindName("FindButton")).Visibility != Visibility.Collapsed || ((FrameworkElement)page.FindName("SearchOptions")).Visibility != Visibility.Collapsed) throw new IOException("Paused analysis competes with search setup.");
        await Task.Delay(150);
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "paused.png"));
        Invoke(page, "ResumeButton");
        await UntilAsync(() => window.RecordingJobs.IsRunning, 5, "Analysis did not resume.");
        Invoke(page, "DoneButton");
        await UntilAsync(() => frame.Content is HomePage, 5, "Background navigation did not finish.");
        if (frame.Content is not HomePage) throw new IOException("Done did not return Home.");
        // Analysis keeps running after Done leaves the page, so this polls the stored recording
        // for Results for up to 120 seconds.
        await UntilAsync(() => window.Clips.Recordings()[0].Results is not null, 120, "Local analysis did not finish.");
        // Awaiting the job's completion keeps later steps from racing the end of the background
        // job.
        await window.RecordingJobs.Completion;
        window.OpenRecordings();
        await Task.Delay(300);
        page = (RecordingsPage)frame.Content;
        await Task.Delay(200);
        var recording = window.Clips.Recordings()[0];
        // Stored suggestions are validated against the recording duration, and between one and
        // five must survive.
        var results = HighlightWorkflow.ValidateSuggestions(JsonSerializer.Deserialize<SuggestedClip[]>(recording.Results!), recording.Duration);
        if (results.Count is < 1 or > 5) throw new IOException("Unexpected suggestion count.");
        ((Expander)page.FindName("PreciseTiming")).IsExpanded = true;
        // Precise timing is expanded first so the editor layout check and the start and end boxes
        // below work with it open.
        await EditorLayoutIntegrationTest.VerifyAsync(window, page, directory, video);
        TrimTimelineIntegrationTest.Verify(page);
        ((NumberBox)page.FindName("StartBox")).Value = 1;
        ((NumberBox)page.FindName("EndBox")).Value = 4;
        // The range was just set to 1 to 4 seconds. The player is then placed at 4, the range end,
        // so Preview must jump back and play strictly inside 1.1 to 3.9 seconds.
        await UntilAsync(() => page.PreviewReady, 15, "Review player did not load.");
        var reviewPlayer = ((MediaPlayerElement)page.FindName("Preview")).MediaPlayer;
        reviewPlayer.PlaybackSession.Position = TimeSpan.FromSeconds(4);
        Invoke(page, "PreviewButton");
        await UntilAsync(() => { var position = reviewPlayer.PlaybackSession.Position.TotalSeconds; return position > 1.1 && position < 3.9; }, 5, $"Replay did not restart inside the selected range (state {reviewPlayer.PlaybackSession.PlaybackState}, position {reviewPlayer.PlaybackSession.Position}).");
        reviewPlayer.Pause();
        Invoke(page, "SaveButton");
        // Saving runs asynchronously, so this waits until any clip reports the status ready.
        await UntilAsync(() => window.Clips.List().Any(clip => clip.Status == "ready"), 60, "Selected range was not saved.");
        var clip = window.Clips.List().First(item => item.Status == "ready");
        var telemetryStore = new TelemetryStore(Path.Combine(App.Paths.Root, "telemetry.sqlite"));
        var events = telemetryStore.Events();
        // Pause and resume must not add a second start or save event: exactly one feature_used and
        // one clip_created are expected.
        if (events.Count(item => item.Name == "feature_used") != 1 || events.Count(item => item.Name == "clip_created") != 1) throw new IOException("Recording start/save telemetry was missing or duplicated after pause/resume.");
        var info = await new MediaProcessor(window.MediaTools.Ffmpeg, window.MediaTools.Ffprobe).ProbeAsync(clip.FilePath);
        // The edited range is 4 - 1 = 3 seconds, and the probed output may differ by at most 0.15
        // seconds.
        if (Math.Abs(info.Duration - 3) > .15) throw new IOException("Saved highlight duration did not match the edited range.");
        var afterHash = SHA256.HashData(await File.ReadAllBytesAsync(video));
        if (!hash.SequenceEqual(afterHash)) throw new IOException("Original recording changed.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "recordings.png"));
        // The current size is kept so the window can be restored after the narrow layout check.
        var previousSize = window.AppWindow.Size;
        // At 680x820 the page must switch to the Browse button and collapse the wide recording
        // browser.
        window.AppWindow.Resize(new SizeInt32(680, 820));
        await Task.Delay(300);
        if (((FrameworkElement)page.FindName("BrowseButton")).Visibility != Visibility.Visible) throw new IOException("Narrow layout lost recording navigation.");
        if (((FrameworkElement)page.FindName("RecordingBrowser")).Visibility != Visibility.Collapsed) throw new IOException("Narrow layout kept the wide recording browser.");
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "recordings-narrow.png"));
        window.AppWindow.Resize(previousSize);

        // EmptyAnalyzer returns no suggestions, and the workflow must pass that empty list through
        // rather than fail.
        if ((await window.Highlights.AnalyzeAsync(recording, new EmptyAnalyzer(), null, CancellationToken.None)).Count != 0) throw new IOException("Empty result handling failed.");
        try
        {
            // An already canceled token must make PrepareAsync throw OperationCanceledException.
            // If it returns instead, the IOException below is not caught by this handler and ends
            // the test.
            await window.Highlights.PrepareAsync(recording, null, new CancellationToken(true));
            throw new IOException("Cancellation was ignored.");
        }
        catch (OperationCanceledException)
        {
        }
        try
        {
            // A with copy points the recording at a file that does not exist, and saving it must
            // raise FileNotFoundException.
            await window.Highlights.SaveAsync(recording with { Path = Path.Combine(directory, "missing.mp4") }, results[0], CancellationToken.None);
            throw new IOException("Missing input was accepted.");
        }
        catch (FileNotFoundException)
        {
        }

        // Re-analyzing the unchanged recording should be answered from cached results, so neither
        // the allowance nor the feature_used count may change.
        window.Clips.SaveRecording(recording);
        var remaining = window.Analysis.Remaining;
        var startsBeforeCache = telemetryStore.Events().Count(item => item.Name == "feature_used");
        await window.Highlights.AnalyzeAsync(recording, window.Analysis, null, CancellationToken.None);
        if (window.Analysis.Remaining != remaining) throw new IOException("Reopening the same search used another analysis.");
        if (telemetryStore.Events().Count(item => item.Name == "feature_used") != startsBeforeCache) throw new IOException("Reopening cached results emitted another feature start.");
        Invoke(page, "FindMoreButton");
        ((TextBox)page.FindName("QueryBox")).Text = "second search";
        await UntilAsync(() => page.PreviewReady, 15, "Recording preview was not ready for the crop draft.");
        ((ComboBox)page.FindName("AspectBox")).SelectedIndex = 2;
        // The short delay lets the aspect change reach the crop overlay before it is dragged.
        await Task.Delay(150);
        var cropOverlay = (ReframeOverlay)page.FindName("CropOverlay");
        cropOverlay.BeginDrag();
        cropOverlay.DragBy(-40, 30);
        cropOverlay.EndDrag(false);
        var draftPlayer = ((MediaPlayerElement)page.FindName("Preview")).MediaPlayer;
        // The player's normalized source rect after the drag is the framing draft that must
        // survive the next search.
        var cropBeforeSearch = draftPlayer.PlaybackSession.NormalizedSourceRect;
        Invoke(page, "AnalyzeButton");
        // The job must complete for the new query even though an unsaved crop draft exists.
        await UntilAsync(() => window.RecordingJobs.Current?.State == "completed" && window.RecordingJobs.Current.Options?.Query == "second search", 120, "A crop-only draft blocked analysis or its new results.");
        await window.RecordingJobs.Completion;
        // After new results arrive, the aspect choice, the crop rect, the unsaved trim flag and a
        // non-empty suggestion list must all remain.
        if (((ComboBox)page.FindName("AspectBox")).SelectedIndex != 2 || ((MediaPlayerElement)page.FindName("Preview")).MediaPlayer.PlaybackSession.NormalizedSourceRect != cropBeforeSearch || !page.HasUnsavedTrim || ((ListView)page.FindName("Suggestions")).Items.Count == 0) throw new IOException("Updating suggestions discarded the framing draft or hid results.");
        ((ComboBox)page.FindName("AspectBox")).SelectedIndex = 0;
        // This is the third counted analysis (the cached reopen did not count), so it must leave
        // zero remaining.
        await window.Highlights.AnalyzeAsync(recording, window.Analysis, null, CancellationToken.None, new HighlightOptions("third search", 30));
        if (window.Analysis.Remaining != 0) throw new IOException("Three analyses did not exhaust the allowance.");
        // Leaving for Home and returning reloads the recordings page, so the fourth attempt starts
        // from fresh page state.
        window.OpenHome();
        window.OpenRecordings();
        await Task.Delay(200);
        page = (RecordingsPage)frame.Content;
        Invoke(page, "FindMoreButton");
        ((TextBox)page.FindName("QueryBox")).Text = "fourth search";
        Invoke(page, "AnalyzeButton");
        // With the allowance spent, the fourth search must fail with the error code daily_limit.
        await UntilAsync(() => window.RecordingJobs.Current?.ErrorCode == "daily_limit", 30, "Fourth analysis was not limited.");
        ContentDialog? limit = null;
        await UntilAsync(() => (limit = OpenDialog(page)) is not null, 5, "Daily-limit explanation did not appear.");
        await Task.Delay(250);
        await SmokeTest.SaveScreenshotAsync(limit!, Path.Combine(directory, "daily-limit.png"));
        ((IInvokeProvider)new ButtonAutomationPeer(FindButton(limit!, "PrimaryButton") ?? throw new IOException("The daily limit has no Pro interest action.")).GetPattern(PatternInterface.Invoke)).Invoke();
        // Pressing the limit dialog's primary button replaces its content with a thank-you text,
        // which is polled for here.
        await UntilAsync(() => limit!.Content?.ToString()?.Contains("Thanks for your interest", StringComparison.Ordinal) == true, 5, "Explicit Pro interest was not saved locally.");
        if (await window.Telemetry.ProInterestAsync() == Core.Telemetry.ProInterestState.Unavailable) throw new IOException("Pro interest was not persisted.");
        await SmokeTest.SaveScreenshotAsync(limit!, Path.Combine(directory, "pro-interest.png"));
        events = telemetryStore.Events();
        // Each of the limit and interest events must be recorded exactly once.
        if (events.Count(item => item.Name == "analysis_limit_reached") != 1 || events.Count(item => item.Name == "pro_interest_expressed") != 1) throw new IOException("Daily-limit/Pro interest telemetry is missing or duplicated.");
        limit!.Hide();
        await Task.Delay(200);
        // A failed search must leave the earlier suggestions visible and savable.
        if (((FrameworkElement)page.FindName("ResultsPanel")).Visibility != Visibility.Visible || !((Button)page.FindName("SaveButton")).IsEnabled) throw new IOException("A failed search hid the previous usable suggestions.");
        window.OpenLibrary();
        await Task.Delay(300);
        await ((LibraryPage)frame.Content).VerifyPlaybackAsync();
        await SmokeTest.SaveScreenshotAsync((FrameworkElement)window.Content, Path.Combine(directory, "saved-highlight.png"));
        // The recording editor's telemetry sequence is checked as the listed event names, from
        // import through export.
        await EditorTelemetryIntegrationChecks.Verify("recording", directory, ["import_started", "import_completed", "editor_opened", "trim_changed", "export_started", "export_completed"]);
        var result = Path.Combine(directory, "result.json");
        // The flags summarize every stage that passed, alongside the suggestion count, the probed
        // clip duration and the saved clip path.
        await File.WriteAllTextAsync(result, JsonSerializer.Serialize(new { ok = true, output = true, disclosure = true, scoped = true, suggestions = results.Count, canonical = true, duration = info.Duration, preview = true, pauseResume = true, timeline = true, withinLimits = true, narrow = true, draftCrop = true, cancel = true, empty = true, dailyLimit = true, cachedSearch = true, proInterest = true, recordingPoster = true, path = clip.FilePath }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Scans the popups open on the page's XamlRoot and returns the first ContentDialog found
    /// inside any of them, or null if none is open.
    /// </summary>
    private static ContentDialog? OpenDialog(Page page)
        => VisualTreeHelper.GetOpenPopupsForXamlRoot(page.XamlRoot).Select(popup => FindDialog(popup.Child)).FirstOrDefault(dialog => dialog is not null);

    /// <summary>
    /// Depth-first search through the visual tree for a Button whose Name matches. It is used to
    /// reach a dialog's PrimaryButton, which the page's FindName cannot see, and returns null when
    /// there is no match.
    /// </summary>
    private static Button? FindButton(DependencyObject node, string name)
    {
        if (node is Button { Name: var candidate } && candidate == name) return (Button)node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            if (FindButton(VisualTreeHelper.GetChild(node, i), name) is { } button) return button;
        return null;
    }

    /// <summary>
    /// Presses a named page button through its automation peer, as a user would, but first fails
    /// with a message naming the button if it is disabled.
    /// </summary>
    private static void Invoke(Page page, string name)
    {
        var button = (Button)page.FindName(name);
        if (!button.IsEnabled) throw new IOException(name + " is disabled.");
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    }

    /// <summary>
    /// Depth-first search for the first ContentDialog. A null node, which a popup without a child
    /// gives, returns null.
    /// </summary>
    private static ContentDialog? FindDialog(DependencyObject? node)
    {
        if (node is ContentDialog dialog) return dialog;
        if (node is null) return null;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            if (FindDialog(VisualTreeHelper.GetChild(node, i)) is { } nested) return nested;
        return null;
    }

    /// <summary>
    /// Analyzer that always completes with an empty suggestion list, used to exercise empty-result
    /// handling.
    /// </summary>
    private sealed class EmptyAnalyzer : IHighlightAnalyzer
    {
        public Task<IReadOnlyList<SuggestedClip>> AnalyzeAsync(AnalysisRequest request, CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<SuggestedClip>>([]);
    }

    /// <summary>
    /// Checks the condition before any delay, so an already true condition returns at once.
    /// Otherwise it polls every 200 ms and checks the timeout only after a false result. With
    /// seconds = 5 that is about 25 polls, and the real wait can exceed the limit by one interval
    /// plus the time the condition takes.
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
}
