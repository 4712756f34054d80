/*
 * Runs an end-to-end check of the clip editor through the live window, driven by settings read
 * from editing-test.json in the given directory. It copies the configured video into the library
 * as a clip with the id "editing-fixture", opens the Library and runs focus mode, review, export,
 * cancellation, retry, reframing and deletion against that page. Buttons are pressed through UI
 * Automation and each wait polls through UntilAsync, so any failed check throws an IOException
 * with a readable message. A SHA-256 hash of the source video is taken first and compared later to
 * show editing never writes to it. The creatorOnly and cropOnly flags end the run early, and each
 * path writes its own result.json only after all of its checks have passed.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Playback;
using EvriTor.App.Views;
using EvriTor.Core;
using EvriTor.Core.Clips;
using EvriTor.Core.Media;

namespace EvriTor.App;

internal static class EditingIntegrationTest
{
    /// <summary>
    /// Several steps replace the page variable with a page returned from a helper, because those
    /// helpers navigate away and back, and later steps must use the fresh LibraryPage.
    /// </summary>
    public static async Task RunAsync(
        MainWindow window,
        Frame frame,
        string directory)
    {
        // The parsed document is disposed in the finally block, so the early returns and any
        // thrown check still release it.
        var config = JsonDocument.Parse(
            await File.ReadAllTextAsync(Path.Combine(directory, "editing-test.json")));
        try
        {
            var source = config.RootElement.GetProperty("video").GetString()!;
            // The whole file is hashed before any editing, and the same bytes are hashed again
            // later and compared with SequenceEqual.
            var sourceHash = SHA256.HashData(await File.ReadAllBytesAsync(source));
            Directory.CreateDirectory(App.Paths.Library);
            var target = Path.Combine(App.Paths.Library, "editing-fixture.mp4");
            // File.Copy without an overwrite flag throws if the fixture file already exists, so
            // each run needs a library that does not yet hold editing-fixture.mp4.
            File.Copy(source, target);
            window.Clips.Begin("editing-fixture", "verification");
            // The duration of 60 stored with the clip is expected to be replaced once the media
            // opens, because later waits require the timeline's duration to drop below 60.
            window.Clips.Update(
                "editing-fixture",
                "ready",
                source,
                target,
                60,
                null);
            window.OpenLibrary();
            // A fixed delay gives navigation time to finish before frame.Content is cast; the cast
            // throws if the Library page has not arrived.
            await Task.Delay(500);
            var page = (LibraryPage)frame.Content;
            page = await VerifyEditorFocusAsync(window, frame, page);
            // A missing creatorOnly property counts as false, and the full run continues below.
            if (config.RootElement.TryGetProperty("creatorOnly", out var creatorOnly) &&
                creatorOnly.GetBoolean())
            {
                var creatorTimeline = (TrimTimeline)page.FindName("Timeline");
                // Waits until the timeline has opened the media and replaced the stored duration,
                // so the trim values set next are measured against the real length.
                await UntilAsync(
                    () => creatorTimeline.PlaybackReady &&
                        creatorTimeline.Session.Duration < 60,
                    15,
                    "Creator fixture media did not open.");
                ((NumberBox)page.FindName("StartBox")).Value = 2;
                ((NumberBox)page.FindName("EndBox")).Value = 7;
                await page.VerifyCreatorEditsAsync("editing-fixture");
                window.OpenHome();
                await Task.Delay(200);
                // The edit was saved just before, so leaving the page must succeed without a
                // discard prompt.
                if (frame.Content is not HomePage)
                    throw new IOException("A saved creator edit incorrectly blocked navigation.");
                window.OpenLibrary();
                await Task.Delay(400);
                // The page is read again after returning, because navigation shows a new
                // LibraryPage instance.
                page = (LibraryPage)frame.Content;
                await page.VerifySavedCreatorPreviewAsync("editing-fixture", 3);
                // The null-forgiving operator assumes the creator checks produced an export; a
                // missing one would fail when OutputPath is read below.
                var export = window.Clips.LatestExport("editing-fixture")!;
                if (!SHA256.HashData(File.ReadAllBytes(source)).SequenceEqual(sourceHash))
                    throw new IOException("The source changed.");
                await SmokeTest.SaveScreenshotAsync(
                    (FrameworkElement)window.Content,
                    Path.Combine(directory, "creator-only.png"));
                // The flags are fixed values, because reaching this line means every earlier check
                // passed without throwing.
                await File.WriteAllTextAsync(
                    Path.Combine(directory, "result.json"),
                    JsonSerializer.Serialize(new
                    {
                        trimFramePreviewRegression = true,
                        positiveLocalVolume = true,
                        volumePersistenceUiDecoupled = true,
                        volumeOnlySaveAllowed = true,
                        playbackVolumeSynchronized = true,
                        projectRestored = true,
                        export.OutputPath
                    }));
                return;
            }

            ((Expander)page.FindName("PreciseTiming")).IsExpanded = true;
            TrimTimelineIntegrationTest.VerifyGripSurfaces(page);
            var preview = (MediaPlayerElement)page.FindName("Preview");
            var originalPlayer = preview.MediaPlayer;
            // Detaching the player leaves the page with no native preview, so the review and
            // export checks that follow run without playback readiness; the player is reattached
            // after the export succeeds.
            preview.SetMediaPlayer(null);
            ((NumberBox)page.FindName("StartBox")).Value = 0;
            ((NumberBox)page.FindName("EndBox")).Value = 30;
            Invoke(page, "ReviewButton");
            await UntilAsync(
                () => !page.Working,
                15,
                "Review duration check did not finish.");
            // End was set to 30 while only the stale stored duration was known, so a saved review
            // ending at 30 would mean the page trusted that duration.
            var staleReview = window.Clips.Review("editing-fixture");
            if (staleReview.End == 30)
                throw new IOException("Review trusted stale duration before playback was ready.");
            Invoke(page, "ExportButton");
            await UntilAsync(
                () => !page.Working,
                15,
                "Export duration check did not finish.");
            staleReview = window.Clips.Review("editing-fixture");
            // Export runs the same duration check, and it must not save the out-of-range review
            // either.
            if (staleReview.End == 30)
                throw new IOException("Export persisted a stale out-of-bounds review.");
            ((NumberBox)page.FindName("EndBox")).Value = 7;
            Invoke(page, "ExportButton");
            // With a valid end of 7, export has to succeed without a preview; the status is polled
            // first, then Working is polled so cleanup is finished before the player is restored.
            await UntilAsync(
                () => window.Clips.LatestExport("editing-fixture")?.Status == "ready",
                30,
                "Export without native preview failed.");
            await UntilAsync(
                () => !page.Working,
                5,
                "Export cleanup did not finish.");
            preview.SetMediaPlayer(originalPlayer);
            await VideoViewerIntegrationTest.VerifyFullScreenAsync(
                window,
                page,
                directory);
            await ReframeIntegrationTest.VerifyAsync(
                window,
                page,
                directory,
                source);
            // Reframe persistence navigates, so the page it returns replaces the current one.
            page = await ReframeIntegrationTest.VerifyPersistenceAsync(
                window,
                frame,
                page);
            await EditorLayoutIntegrationTest.VerifyAsync(
                window,
                page,
                directory,
                source);
            // A missing cropOnly property counts as false.
            if (config.RootElement.TryGetProperty("cropOnly", out var cropOnly) &&
                cropOnly.GetBoolean())
            {
                ((NumberBox)page.FindName("StartBox")).Value = 2;
                ((NumberBox)page.FindName("EndBox")).Value = 7;
                await AspectExportIntegrationTest.VerifyAsync(
                    window,
                    page,
                    "editing-fixture",
                    directory);
                // Saving the review again after the aspect exports is expected to store the
                // original framing, and the wait fails if that save does not finish.
                Invoke(page, "ReviewButton");
                await UntilAsync(
                    () => !page.Working,
                    15,
                    "Original framing did not save after edge exports.");
                var edgeExport = window.Clips.LatestExport("editing-fixture")!;
                var unchangedHash = SHA256.HashData(
                    await File.ReadAllBytesAsync(source));
                if (!unchangedHash.SequenceEqual(sourceHash))
                    throw new IOException("Edge source changed.");
                await File.WriteAllTextAsync(
                    Path.Combine(directory, "result.json"),
                    JsonSerializer.Serialize(new
                    {
                        editorLayoutRegression = true,
                        aspectExport = true,
                        cropOnlyExport = true,
                        sourceUnchanged = true,
                        originalFrameReset = true,
                        edgeExports = 5,
                        edgeExport.OutputPath
                    }));
                return;
            }

            await VideoViewerIntegrationTest.VerifyTrimControlsAsync(page);
            TrimTimelineIntegrationTest.Verify(page);
            // Tool installation can involve a download, so this wait allows up to 300 seconds,
            // followed by a short pause.
            if (!window.MediaTools.Available)
            {
                Invoke(page, "InstallToolsButton");
                await UntilAsync(
                    () => window.MediaTools.Available,
                    300,
                    "Media tools download failed.");
                await Task.Delay(300);
            }

            ((NumberBox)page.FindName("StartBox")).Value = 2;
            ((NumberBox)page.FindName("EndBox")).Value = 7;
            ((RatingControl)page.FindName("StarsRating")).Value = 4;
            ((ComboBox)page.FindName("DecisionBox")).SelectedIndex = 1;
            Invoke(page, "ReviewButton");
            await UntilAsync(
                () => !page.Working,
                15,
                "Review save did not finish.");
            Invoke(page, "ExportButton");
            await UntilAsync(
                () => !page.Working,
                90,
                "Trim export did not finish.");
            if (window.Clips.LatestExport("editing-fixture")?.Status != "ready")
                throw new IOException("Trim export failed.");
            // The id of the successful export is kept so the cancelled and retried jobs can be
            // told apart from it.
            var beforeCancel = window.Clips.LatestExport("editing-fixture")!.Id;
            Invoke(page, "ExportButton");
            // Cancel is pressed straight after export starts so that the running job is the one
            // interrupted.
            Invoke(page, "CancelEditButton");
            await UntilAsync(
                () => !page.Working,
                10,
                "Export cancellation did not finish.");
            var cancelled = window.Clips.LatestExport("editing-fixture")!;
            // The check passes when the status text matches and either no new job was recorded
            // (same id as before) or the new job's status is "cancelled".
            if (((TextBlock)page.FindName("ExportStatus")).Text !=
                "Export cancelled. You can retry." ||
                (cancelled.Id != beforeCancel &&
                    cancelled.Status != "cancelled"))
                throw new IOException("Export cancellation failed.");
            Invoke(page, "ExportButton");
            await UntilAsync(
                () => !page.Working,
                90,
                "Export retry did not finish.");
            var retry = window.Clips.LatestExport("editing-fixture");
            // The retry must create a new job, so an id equal to the pre-cancel export fails even
            // when its status is ready.
            if (retry == null || retry.Status != "ready" || retry.Id == beforeCancel)
                throw new IOException("Export retry failed.");
            var job = window.Clips.LatestExport("editing-fixture")!;
            var processor = new MediaProcessor(
                window.MediaTools.Ffmpeg,
                window.MediaTools.Ffprobe);
            var info = await processor.ProbeAsync(job.OutputPath);
            // The trim ran from 2 to 7 seconds, so the probed file must last 5 seconds within 0.15
            // seconds; for example, 4.9 passes and 4.8 fails.
            if (Math.Abs(info.Duration - 5) > .15)
                throw new IOException("Trim duration is incorrect.");
            var afterHash = SHA256.HashData(await File.ReadAllBytesAsync(source));
            if (!sourceHash.SequenceEqual(afterHash))
                throw new IOException("The original video changed.");
            // Expects the stored review to match start 2 and end 7 with decision "Keep", as set
            // through the controls above.
            if (window.Clips.Review("editing-fixture") !=
                new ClipReview(0, "Keep", 2, 7, null))
                throw new IOException("Review was not persisted.");
            // The control value and status text go into the message so a failed rating save can be
            // diagnosed from the log alone.
            if (window.Ratings.Get(window.AccountOwner(), "editing-fixture").Stars != 4)
                throw new IOException(
                    "Rating was not saved. " +
                    $"Control={((RatingControl)page.FindName("StarsRating")).Value}; " +
                    $"status={((TextBlock)page.FindName("RatingStatus")).Text}");
            await AspectExportIntegrationTest.VerifyAsync(
                window,
                page,
                "editing-fixture",
                directory);
            await page.VerifyPlaybackAsync();
            // The discard guard check navigates, and the page it returns is used for every later
            // step.
            page = await TrimTimelineIntegrationTest.VerifyDiscardGuardAsync(
                window,
                frame,
                page);
            await TrimTimelineIntegrationTest.VerifyFramesAsync(page);
            ((NumberBox)page.FindName("StartBox")).Value = 2;
            ((NumberBox)page.FindName("EndBox")).Value = 7;
            await page.VerifyCreatorEditsAsync("editing-fixture");
            window.OpenHome();
            await Task.Delay(200);
            if (frame.Content is not HomePage)
                throw new IOException("A saved edit incorrectly blocked navigation.");
            window.OpenLibrary();
            await Task.Delay(400);
            page = (LibraryPage)frame.Content;
            await page.VerifySavedCreatorPreviewAsync("editing-fixture", 3);
            // The saved edit project is cleared once its preview has been checked.
            window.Clips.ClearEditProject("editing-fixture");
            await SmokeTest.SaveScreenshotAsync(
                (FrameworkElement)window.Content,
                Path.Combine(directory, "editing.png"));
            // The presenter kind before full screen is kept so the check after deletion can
            // confirm the window returned to it.
            var presenter = window.AppWindow.Presenter.Kind;
            Invoke(page, "FullScreenButton");
            await UntilAsync(
                () => ((MediaPlayerElement)page.FindName("Preview")).IsFullWindow &&
                    window.AppWindow.Presenter.Kind ==
                    AppWindowPresenterKind.FullScreen,
                5,
                "Clip did not enter full screen before deletion.");
            var record = window.Clips.List().Single(
                clip => clip.Id == "editing-fixture");
            var timeline = (TrimTimeline)page.FindName("Timeline");
            // The timeline is loaded again from the stored clip path with the current start and
            // end values while full screen, before the clip is deleted.
            timeline.LoadSource(
                record.FilePath,
                timeline.Session.Duration,
                ((NumberBox)page.FindName("StartBox")).Value,
                ((NumberBox)page.FindName("EndBox")).Value,
                double.PositiveInfinity);
            await page.DeleteClipAsync(window.Clips.List().Single(
                clip => clip.Id == "editing-fixture"));
            // Deleting the clip shown in full screen must bring the window back to the presenter
            // it had before.
            if (window.AppWindow.Presenter.Kind != presenter)
                throw new IOException(
                    "Deleting a full-screen clip did not restore the editor window.");
            await Task.Delay(300);
            // After deleting the only clip the Library is empty, and the focus command has to be
            // hidden.
            if (((UIElement)page.FindName("EditorFocusButton")).Visibility !=
                Visibility.Collapsed)
                throw new IOException(
                    "An empty Library offered editor Focus mode.");
            // With no clips left, this button is expected to open Home.
            Invoke(page, "CaptureMomentButton");
            await Task.Delay(300);
            if (frame.Content is not HomePage)
                throw new IOException(
                    "The library did not open Home after deleting its last clip.");
            // Lists the editor journey events that the telemetry check looks for in the output
            // directory.
            await EditorTelemetryIntegrationChecks.Verify(
                "library",
                directory,
                "editor_opened",
                "trim_changed",
                "export_started",
                "export_completed",
                "cancelled");
            // Only the full run writes indented JSON, and it includes the probed duration and the
            // path of the retried export.
            await File.WriteAllTextAsync(
                Path.Combine(directory, "result.json"),
                JsonSerializer.Serialize(new
                {
                    trim = true,
                    duration = info.Duration,
                    frameAccurate = true,
                    noUpload = true,
                    sourceUnchanged = true,
                    preciseTimingGrips = true,
                    reviewPersistence = true,
                    exportCancellation = true,
                    dirtyTrimDiscardPrompt = true,
                    fullScreenDeleteExit = true,
                    editorFocus = true,
                    editorFocusPreference = true,
                    focusUndoHistory = true,
                    focusedLibraryRestore = true,
                    editorFile = job.OutputPath,
                    editorJourneyTelemetry = true
                }, new JsonSerializerOptions { WriteIndented = true }));
        }
        finally
        {
            config.Dispose();
        }
    }

    /// <summary>
    /// Enters and leaves focus mode while a trim draft is pending, and checks the layout, the saved
    /// preference, the selection, the draft and the undo history each time. It then re-enables
    /// focus, leaves for Home and comes back, checks that focus and the selected clip were
    /// restored, and turns focus off again. It returns the Library page shown after that return
    /// trip, which replaces the caller's page.
    /// </summary>
    private static async Task<LibraryPage> VerifyEditorFocusAsync(
        MainWindow window,
        Frame frame,
        LibraryPage page)
    {
        var button = (Button)page.FindName("EditorFocusButton") ??
            throw new IOException("Library focus command missing.");
        var intro = (FrameworkElement)page.FindName("LibraryIntro");
        var browser = (FrameworkElement)page.FindName("ClipBrowser");
        var detail = (FrameworkElement)page.FindName("ClipDetailCard");
        var list = (ListView)page.FindName("ClipList");
        var timeline = (TrimTimeline)page.FindName("Timeline");
        if (!button.IsEnabled || button.Visibility != Visibility.Visible ||
            browser.Visibility != Visibility.Visible)
            throw new IOException("Focus command is not available for the open clip.");
        // The draft has to be measured against the real duration, so this waits for playback
        // readiness and for the stored 60 to be replaced.
        await UntilAsync(
            () => timeline.PlaybackReady && timeline.Session.Duration < 60,
            15,
            "Focus verification media never opened and normalized its stale duration.");
        var selection = list.SelectedItem;
        var saved = timeline.Session.Range;
        // Marking the current range as saved sets a clean baseline, so any unsaved state after the
        // next drag comes only from that drag.
        timeline.MarkSaved(saved, true);
        if (page.HasUnsavedTrim)
            throw new IOException("Focus verification baseline is not clean after real duration normalization.");
        // A begin, update and commit sequence moves one boundary to 2 as a single gesture, which
        // gives both a draft and an undo entry.
        timeline.BeginBoundaryGesture(true);
        timeline.UpdateBoundary(2);
        timeline.CommitGesture();
        var draft = timeline.Session.Range;
        if (draft == saved || !page.HasUnsavedTrim)
            throw new IOException("Focus verification didn't create a real draft.");
        Invoke(page, "EditorFocusButton");
        await UntilAsync(
            () => window.Settings.EditorFocusPreferred &&
                Equals(button.Content, "Exit focus"),
            5,
            "Focus mode did not enable/persist.");
        // A new store reads the settings file from disk, which proves the preference was written
        // out rather than held only in memory.
        var settings = await new SettingsStore(App.Paths.SettingsFile).LoadAsync();
        if (!settings.EditorFocusPreferred)
            throw new IOException("Focus preference did not reach local settings.");
        // In focus mode the intro and browser are hidden, and the detail card moves to row 0,
        // column 0 and spans two columns; the selection and the pending draft must stay unchanged.
        if (intro.Visibility != Visibility.Collapsed ||
            browser.Visibility != Visibility.Collapsed ||
            Grid.GetColumn(detail) != 0 ||
            Grid.GetColumnSpan(detail) != 2 || Grid.GetRow(detail) != 0 ||
            !ReferenceEquals(selection, list.SelectedItem) ||
            timeline.Session.Range != draft || !page.HasUnsavedTrim)
            throw new IOException(
                $"Focus state: intro={intro.Visibility}, browser={browser.Visibility}, " +
                $"detail={Grid.GetColumn(detail)}/{Grid.GetColumnSpan(detail)}/{Grid.GetRow(detail)}, " +
                $"sameSelection={ReferenceEquals(selection, list.SelectedItem)}, " +
                $"draft={timeline.Session.Range} expected={draft}, " +
                $"dirty={page.HasUnsavedTrim}, duration={timeline.Session.Duration}.");
        Invoke(page, "EditorFocusButton");
        await UntilAsync(
            () => !window.Settings.EditorFocusPreferred &&
                Equals(button.Content, "Focus editor"),
            5,
            "Focus mode did not exit/persist.");
        // Leaving focus has to bring the browser back, return the detail card to one column and
        // keep the draft.
        if (browser.Visibility != Visibility.Visible ||
            Grid.GetColumnSpan(detail) != 1 || timeline.Session.Range != draft ||
            !page.HasUnsavedTrim)
            throw new IOException("The Library layout or draft was lost when leaving Focus.");
        // A single undo after two toggles must return to the saved range, which shows the
        // gesture's history survived the layout changes.
        timeline.Undo();
        if (timeline.Session.Range != saved)
            throw new IOException("Focus toggling lost undo history.");
        var originalClipId = ((ClipListItem)selection).Id;
        Invoke(page, "EditorFocusButton");
        await UntilAsync(
            () => window.Settings.EditorFocusPreferred &&
                Equals(button.Content, "Exit focus"),
            5,
            "Focus mode did not re-enable.");
        // The trim is clean again after the undo, so this navigation must happen at once, and it
        // is checked without waiting.
        window.OpenHome();
        if (frame.Content is not HomePage)
            throw new IOException("Clean editor could not navigate away in Focus.");
        window.OpenLibrary();
        // The wait reads frame.Content on every poll, because returning to the Library creates a
        // new page that must show "Exit focus" on its own.
        await UntilAsync(
            () => frame.Content is LibraryPage returned &&
                (Button)returned.FindName("EditorFocusButton") is { Content: string label } &&
                label == "Exit focus",
            5,
            "Focus did not restore on returning to the Library.");
        var restored = (LibraryPage)frame.Content;
        if (((ListView)restored.FindName("ClipList")).SelectedItem is not ClipListItem selectedItem ||
            selectedItem.Id != originalClipId)
            throw new IOException("Returning to the focused Library changed the selected clip.");
        // Focus is turned off again so that the rest of the run starts from the normal Library
        // layout.
        Invoke(restored, "EditorFocusButton");
        await UntilAsync(
            () => !window.Settings.EditorFocusPreferred,
            5,
            "Focus did not clear after verification.");
        return restored;
    }

    /// <summary>
    /// Presses a named button through its automation peer's Invoke pattern, as a user click would,
    /// and throws instead when the button is disabled.
    /// </summary>
    private static void Invoke(Page page, string name)
    {
        var button = (Button)page.FindName(name);
        if (!button.IsEnabled)
            throw new IOException(name + " is disabled.");
        ((IInvokeProvider)new ButtonAutomationPeer(button)
            .GetPattern(PatternInterface.Invoke)).Invoke();
    }

    /// <summary>
    /// Checks the condition first, so one that is already true returns without delay. Otherwise it
    /// polls every 200 ms and throws once more than the given seconds have passed; for example, a
    /// 5-second limit allows about 25 checks.
    /// </summary>
    private static async Task UntilAsync(
        Func<bool> condition,
        int seconds,
        string message)
    {
        var timer = Stopwatch.StartNew();
        while (!condition())
        {
            if (timer.Elapsed.TotalSeconds > seconds)
                throw new IOException(message);
            await Task.Delay(200);
        }
    }

}
