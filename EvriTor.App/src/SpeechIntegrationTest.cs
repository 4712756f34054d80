/*
 * Runs an end-to-end speech check against the live main window, driven by speech-test.json in the
 * given directory. It copies the configured video into the library as a clip and installs media
 * and speech tools through the library page's buttons when they are missing. It then verifies
 * transcription, cue recognition on extracted audio and on silence, and a persistent live session
 * under degraded audio and a killed helper process. After that it checks the cached transcript,
 * caption editing and a subtitle export, and finally writes a screenshot and result.json. Every
 * failed check throws IOException, so result.json appears only after all checks pass.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using EvriTor.App.Views;
using EvriTor.Core.Media;
using EvriTor.Core.Speech;

namespace EvriTor.App;

internal static class SpeechIntegrationTest
{
    public static async Task RunAsync(
        MainWindow window,
        Frame frame,
        string directory)
    {
        // GetProperty throws if "video" is absent; the parsed document stays alive until the
        // method returns, because the live checks still read from it.
        using var config = JsonDocument.Parse(await File.ReadAllTextAsync(
            Path.Combine(directory, "speech-test.json")));
        var video = config.RootElement.GetProperty("video").GetString()!;
        Directory.CreateDirectory(App.Paths.Library);
        var copy = Path.Combine(App.Paths.Library, "speech-fixture.mp4");
        // File.Copy without the overwrite flag throws if speech-fixture.mp4 already exists, so the
        // library must not already hold this fixture.
        File.Copy(video, copy);
        // The clip is registered under the id "speech-fixture", which every later Review,
        // LatestExport and UI step looks up, and is marked ready with the validator's result for
        // the library copy.
        window.Clips.Begin("speech-fixture", "verification");
        window.Clips.Update(
            "speech-fixture",
            "ready",
            video,
            copy,
            await new MediaClipValidator().ValidateAsync(
                copy,
                CancellationToken.None));

        window.OpenLibrary();
        // The pause gives navigation time to replace frame.Content; the cast throws if the frame
        // is not yet showing a LibraryPage.
        await Task.Delay(300);
        var page = (LibraryPage)frame.Content;
        // Tools are installed by pressing the page's own buttons, and each install may take up to
        // 300 seconds before UntilAsync gives up.
        if (!window.MediaTools.Available)
        {
            Invoke(page, "InstallToolsButton");
            await UntilAsync(() => window.MediaTools.Available, 300,
                "Media tools did not install.");
            await Task.Delay(200);
        }
        if (!window.SpeechTools.Available)
        {
            Invoke(page, "SpeechSetupButton");
            await UntilAsync(() => window.SpeechTools.Available, 300,
                "Speech tools did not install.");
            await Task.Delay(200);
        }
        await window.SpeechTools.InstallAsync(null, CancellationToken.None);

        // Timing starts at the button press and ends when a transcript appears, with up to 120
        // seconds allowed; the result is reported as firstTranscriptionSeconds.
        var timer = Stopwatch.StartNew();
        Invoke(page, "TranscribeButton");
        await UntilAsync(
            () => window.Clips.Review("speech-fixture").Transcript is not null,
            120,
            "Transcription did not complete.");
        var transcriptionSeconds = timer.Elapsed.TotalSeconds;
        // The stored transcript is a JSON array of CaptionSegment; all segment texts are joined
        // with spaces before IsCue judges them.
        var captions = JsonSerializer.Deserialize<CaptionSegment[]>(
            window.Clips.Review("speech-fixture").Transcript!)!;
        if (!Transcription.IsCue(string.Join(" ", captions.Select(
            caption => caption.Text))))
        {
            throw new IOException(
                "Generated speech did not contain the expected cue.");
        }
        var wave = Path.Combine(directory, "cue.wav");
        // ffmpeg keeps only the audio (-vn) and writes it as mono, 16000 Hz, signed 16-bit
        // little-endian PCM, the format every later recognition call receives.
        await MediaProcessor.RunAsync(window.MediaTools.Ffmpeg,
            ["-hide_banner", "-loglevel", "error", "-i", video,
             "-vn", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le",
             wave], CancellationToken.None);
        var pcm = Transcription.PcmFromWave(await File.ReadAllBytesAsync(wave));
        timer.Restart();
        var cue = await window.Transcription.RecognizeCueAsync(
            pcm, CancellationToken.None);
        var cueSeconds = timer.Elapsed.TotalSeconds;
        // 128000 zero bytes at 16000 samples per second and 2 bytes per sample make 4 seconds of
        // silence, and these must not count as a cue.
        if (!cue ||
            await window.Transcription.RecognizeCueAsync(
                new byte[128000], CancellationToken.None))
            throw new IOException("Cue or silence check failed.");
        var liveChecks = await VerifyLiveAsync(window, config.RootElement, pcm);

        // A second transcription of the same copy must yield segments equal, by CaptionSegment's
        // Equals, to the first ones, in the same order.
        var cached = await window.Transcription.TranscribeAsync(copy, null, CancellationToken.None);
        if (!captions.SequenceEqual(cached))
            throw new IOException("Cached transcript changed.");

        // Scrolling the list into view lets its items be built, so a TextBox exists in the visual
        // tree for FindTextBox to reach.
        var captionList = (ItemsControl)page.FindName("CaptionList");
        captionList.StartBringIntoView();
        await Task.Delay(200);
        var textBox = FindTextBox(captionList)
            ?? throw new IOException("Caption editor was not rendered.");
        // After a short wait, the first CaptionEdit in ItemsSource must hold the new text, which
        // shows the binding reached the model; FlushCaptionEdits must then write it into the
        // stored transcript.
        textBox.Text = "Edited caption: evritor.";
        await Task.Delay(100);
        var edited = ((IEnumerable<CaptionEdit>)captionList.ItemsSource!).ToArray()[0];
        if (edited.Text != "Edited caption: evritor.")
            throw new IOException("Caption edits did not reach the saved model.");
        page.FlushCaptionEdits();
        if (!window.Clips.Review("speech-fixture").Transcript!
            .Contains("Edited caption: evritor.", StringComparison.Ordinal))
            throw new IOException("Caption edits were not saved.");

        ((NumberBox)page.FindName("StartBox")).Value = 0;
        ((NumberBox)page.FindName("EndBox")).Value = Math.Min(5,
            window.Clips.List().First().Duration);
        // The range set above runs from 0 to at most 5 seconds, capped by the first listed clip's
        // duration, and the export is polled for up to 90 seconds until its status is "ready".
        Invoke(page, "ExportButton");
        await UntilAsync(
            () => window.Clips.LatestExport("speech-fixture")?.Status == "ready",
            90,
            "Caption export failed.");
        var export = window.Clips.LatestExport("speech-fixture")!.OutputPath!;
        // ffprobe reports only subtitle streams (-select_streams s) as JSON, and mov_text is the
        // MP4 text subtitle codec the export must contain.
        var probe = await MediaProcessor.RunAsync(window.MediaTools.Ffprobe,
            ["-v", "error", "-select_streams", "s", "-show_entries",
             "stream=codec_name", "-of", "json", export], CancellationToken.None);
        if (!probe.Contains("mov_text", StringComparison.Ordinal))
            throw new IOException("The export has no subtitle track.");
        ((FrameworkElement)page.FindName("CaptionList")).StartBringIntoView();
        await Task.Delay(300);
        await SmokeTest.SaveScreenshotAsync(
            (FrameworkElement)window.Content,
            Path.Combine(directory, "captions.png"));

        var result = Path.Combine(directory, "result.json");
        // The literal true flags hold because each matching check above throws on failure, so
        // reaching this line proves them.
        var json = JsonSerializer.Serialize(new {
            success = true,
            speechReady = WindowsSpeechRuntime.IsReady,
            firstTranscriptionSeconds = transcriptionSeconds,
            cueLatencySeconds = cueSeconds,
            cueRecognized = cue,
            liveSession = liveChecks,
            cacheReused = true,
            editedSaved = true,
            exportHasSubtitles = true,
            export,
            screenshotSaved = true,
            captions}, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(result, json);
    }

    /// <summary>
    /// Opens one live session and times its warm-up, a first recognition and a repeat, requiring
    /// both to be cues from the same helper process. It then feeds quiet, offset, noisy, steady and
    /// silent audio, runs optional negative and partial-window checks, and kills the helper to
    /// prove the session recovers. The finally block disposes the session and checks that its
    /// helper process has ended.
    /// </summary>
    private static async Task<object> VerifyLiveAsync(
        MainWindow window,
        JsonElement config,
        byte[] pcm)
    {
        var timer = Stopwatch.StartNew();
        var first = await window.Transcription.OpenLiveSessionAsync(null, CancellationToken.None);
        var warmup = timer.Elapsed.TotalSeconds;
        // The helper's process id is tracked so a restart can be detected and the right process
        // checked after disposal.
        var processId = first.ProcessId;
        try
        {
            timer.Restart();
            var result = await first.RecognizeAsync(pcm);
            var cueSeconds = timer.Elapsed.TotalSeconds;
            timer.Restart();
            var repeated = await first.RecognizeAsync(pcm);
            var repeatedSeconds = timer.Elapsed.TotalSeconds;
            if (!Transcription.IsCue(result.Text) ||
                !Transcription.IsCue(repeated.Text) ||
                first.ProcessId != processId)
                throw new IOException(
                    "The persistent model did not recognize repeated commands in one process.");

            // Each 16-bit sample is divided by 10, so a sample of 12000 becomes 1200, stored
            // little-endian as bytes 176 and 4; a trailing odd byte is left unchanged.
            var quiet = (byte[])pcm.Clone();
            for (var index = 0; index + 1 < quiet.Length; index += 2)
            {
                var sample = (short)(BitConverter.ToInt16(quiet, index) / 10);
                quiet[index] = (byte)sample;
                quiet[index + 1] = (byte)(sample >> 8);
            }
            var quietResult = await first.RecognizeAsync(quiet);
            if (!Transcription.IsCue(quietResult.Text))
                throw new IOException(
                    "Quiet generated speech was missed: " + quietResult.Text);
            var offsetQuiet = await first.RecognizeAsync(
                DegradedMicrophone(pcm, noisy: false));
            if (!Transcription.IsCue(offsetQuiet.Text))
                throw new IOException(
                    "Quiet speech with microphone offset was missed: " +
                    offsetQuiet.Text);
            var noisyQuietCommand = await first.RecognizeAsync(
                DegradedMicrophone(pcm, noisy: true));
            if (!Transcription.IsCue(noisyQuietCommand.Text))
                throw new IOException(
                    "Quiet noisy microphone speech was missed: " +
                    noisyQuietCommand.Text);
            // Bytes 176 and 4 form the little-endian value 1200 in every sample, and 96000 bytes
            // hold 48000 samples, which is 3 seconds of a constant offset that must produce no
            // text.
            var steady = new byte[96000];
            for (var index = 0; index < steady.Length; index += 2)
            {
                steady[index] = 176;
                steady[index + 1] = 4;
            }
            var offset = await first.RecognizeAsync(steady);
            if (offset.Text.Length != 0)
                throw new IOException(
                    "Steady electrical microphone offset produced speech.");
            var silence = await first.RecognizeAsync(new byte[96000]);
            if (silence.Text.Length != 0)
                throw new IOException("Silence produced speech.");

            // These checks run only when both commandWave and negativeWave are configured;
            // otherwise negativeRejected is reported as false.
            var negativeRejected = false;
            if (config.TryGetProperty("commandWave", out var commandPath) &&
                config.TryGetProperty("negativeWave", out var negativePath))
            {
                var cueSaves = 0;
                var negativeWave = Transcription.PcmFromWave(
                    await File.ReadAllBytesAsync(negativePath.GetString()!));
                var negative = await first.RecognizeAsync(negativeWave);
                // A negated command must be heard as non-empty text that IsCue still rejects, so
                // empty output does not count as a rejection.
                if (negative.Text.Length == 0 || Transcription.IsCue(negative.Text))
                    throw new IOException(
                        "Negated command was not rejected: " + negative.Text);
                var noisyNegative = await first.RecognizeAsync(DegradedMicrophone(
                    negativeWave, noisy: true));
                if (noisyNegative.Text.Length == 0 ||
                    Transcription.IsCue(noisyNegative.Text))
                    throw new IOException(
                        "A quiet noisy negated command was not rejected: " +
                        noisyNegative.Text);
                var commandWave = Transcription.PcmFromWave(
                    await File.ReadAllBytesAsync(commandPath.GetString()!));
                // The command fixture must stay under 96000 bytes, which is 3 seconds at 16 kHz
                // 16-bit mono.
                if (commandWave.Length >= 96000)
                    throw new IOException(
                        "The final-window fixture must be shorter than three seconds.");
                // The processor recognizes through the live session and counts each call of its
                // second callback. After Add and FinishAsync there must be exactly one call and no
                // stop timeout, and await using disposes the processor when this block ends.
                await using var processor = new VoiceProcessor(
                    first.RecognizeAsync, (_, _) => {
                        cueSaves++;
                        return Task.CompletedTask;
                    }, _ => { }, 3, 2);
                processor.Add(commandWave);
                await processor.FinishAsync();
                if (cueSaves != 1 || processor.StopTimedOut)
                    throw new IOException(
                        "Final partial audio did not produce exactly one command.");
                negativeRejected = true;
            }

            // The working set is read before the helper is killed; the next RecognizeAsync must
            // still find a cue under a new process id.
            using var helper = Process.GetProcessById(processId);
            helper.Refresh();
            var workingSet = helper.WorkingSet64;
            helper.Kill();
            await helper.WaitForExitAsync();
            var recovered = await first.RecognizeAsync(pcm);
            if (first.ProcessId == processId || !Transcription.IsCue(recovered.Text))
                throw new IOException("Speech helper recovery failed.");
            // processId now names the restarted helper, so the finally block checks that process
            // and not the killed one.
            processId = first.ProcessId;
            return new {
                first = warmup, cue = cueSeconds, repeated = repeatedSeconds,
                recoveryWorkingSet = workingSet,
                persistent = true,
                representativeQuiet = true, quietWithNoise = true,
                quietNoisyCommand = true,
                silenceRejected = true, negativeRejected,
                recovery = true};
        }
        finally
        {
            // GetProcessById throws ArgumentException once the process is gone, which counts as
            // success. A process that still exists and has not exited triggers the IOException,
            // which replaces any exception still propagating from the try block.
            await first.DisposeAsync();
            try
            {
                using var disposedProcess = Process.GetProcessById(processId);
                if (!disposedProcess.HasExited)
                    throw new IOException(
                        "Speech helper survived disposal.");
            }
            catch (ArgumentException) { }
        }
    }

    /// <summary>
    /// Maps each sample x to x * 0.02 + 1200, plus noise from -32 to 32 when noisy is set, so 10000
    /// becomes 1400. The fixed seed 17 makes the noise identical on every run, and a trailing odd
    /// byte stays zero.
    /// </summary>
    private static byte[] DegradedMicrophone(byte[] pcm, bool noisy)
    {
        var result = new byte[pcm.Length];
        var random = new Random(17);
        for (var index = 0; index + 1 < pcm.Length; index += 2)
        {
            var scaled = (int)(BitConverter.ToInt16(pcm, index) * 0.02 + 1200 +
                (noisy ? random.Next(-32, 33) : 0));
            result[index] = (byte)scaled;
            result[index + 1] = (byte)(scaled >> 8);
        }
        return result;
    }

    /// <summary>
    /// The button must exist and be enabled; the UI Automation invoke pattern presses it the way
    /// assistive input would, instead of calling handlers directly.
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
    /// Depth-first, pre-order search through the visual tree that returns the first TextBox found,
    /// or null when there is none.
    /// </summary>
    private static TextBox? FindTextBox(DependencyObject parent)
    {
        if (parent is TextBox textBox) return textBox;
        for (var index = 0; index < Microsoft.UI.Xaml.Media.VisualTreeHelper
            .GetChildrenCount(parent); index++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper
                .GetChild(parent, index);
            if (FindTextBox(child) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// The condition is tested before any wait, so one that is already true returns at once.
    /// Polling every 200 ms means the timeout can be overrun by up to one delay plus the time the
    /// condition takes.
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
