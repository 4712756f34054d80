/*
 * Turns a local recording into suggested highlight ranges and exports a chosen range as a
 * standalone library video. ImportAsync probes the file and saves a Recording whose SHA-256
 * identity decides whether earlier results survive. AnalyzeAsync runs PrepareAsync, which
 * transcribes, picks transcript candidates and samples frames with motion and audio scores into a
 * bounded AnalysisRequest. It then passes that request to an analyzer and stores the validated
 * suggestions as JSON on the recording. SaveAsync trims one suggestion into the library only while
 * the file still hashes to the stored identity. PrepareAsync and SaveAsync share one semaphore, so
 * a second call while either runs fails at once instead of waiting.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using EvriTor.Core.Clips;
using EvriTor.Core.Media;
using EvriTor.Core.Speech;
using EvriTor.Core.Telemetry;
namespace EvriTor.Core.Highlights;

public sealed class HighlightWorkflow
{
    private ClipStore store;

    private MediaTools tools;

    private Transcription transcription;

    /// <summary>
    /// Parent folder for the per-run scratch directories that PrepareAsync creates and deletes.
    /// </summary>
    private string workRoot;

    /// <summary>
    /// Folder that receives exported .mp4 clips; SaveAsync creates it on demand.
    /// </summary>
    private string library;

    /// <summary>
    /// Optional; when null, AnalyzeAsync reports no start event.
    /// </summary>
    private ProductTelemetry? telemetry;
    public HighlightWorkflow(ClipStore store, MediaTools tools, Transcription transcription, string workRoot, string library, ProductTelemetry? telemetry = null)
    {
        this.store = store;
        this.tools = tools;
        this.transcription = transcription;
        this.workRoot = workRoot;
        this.library = library;
        this.telemetry = telemetry;
    }

    // Allow only one analysis or trim operation at a time.
    private readonly SemaphoreSlim operation = new(1);

    /// <summary>
    /// Builds a fresh MediaProcessor on each access from the current tool paths.
    /// </summary>
    private MediaProcessor Media => new(tools.Ffmpeg, tools.Ffprobe);

    /// <summary>Copy the original recording once, then store the local preview.</summary>
    public async Task<Recording> ImportAsync(string path, CancellationToken cancellationToken)
    {
        if (!tools.Available)
            throw new IOException("Enable editing tools before importing a recording.");

        path = Path.GetFullPath(path);
        MediaInfo info = await Media.ProbeAsync(path, cancellationToken);
        // Duration is in seconds: anything under 1 s or over 10800 s (three hours) is refused
        // before the file is hashed.
        if (info.Duration is < 1 or > 10800)
            throw new IOException("Choose a recording between one second and three hours for this preview.");

        // Re-importing the same path, compared case-insensitively, reuses the existing id instead
        // of minting a new one.
        Recording? existing = store.Recordings().FirstOrDefault(recording => recording.Path.Equals(path, StringComparison.OrdinalIgnoreCase));
        string identity = await IdentityAsync(path, cancellationToken);

        // Earlier Results carry over only when the new hash equals the stored one, so an edited
        // file at the same path starts with none.
        Recording recording = new(existing?.Id ?? Guid.NewGuid().ToString("N"), path, info.Duration, identity, existing?.Identity == identity ? existing.Results : null); 
        store.SaveRecording(recording);
        return recording;
    }

    /// <summary>Extract the bounded local evidence sent for remote analysis.</summary>
    public async Task<AnalysisRequest> PrepareAsync(Recording recording, IProgress<string>? progress, CancellationToken cancellationToken, HighlightOptions? options = null, Action? checkpoint = null, IProgress<TranscriptionProgress>? detail = null, Func<Task>? processingStarted = null)
    {
        // Default options are an empty query and a 30-second target length.
        options ??= new HighlightOptions("", 30);
        options.Validate();
        // A zero timeout tries the gate without waiting, so a busy workflow fails at once; this
        // throw comes before the try, so only a successful acquisition is released in the finally.
        if (!await operation.WaitAsync(0, cancellationToken))
            throw new IOException("Wait for the current recording task to finish.");
        string directory = Path.Combine(workRoot, Guid.NewGuid().ToString("N"));
        try
        {
            using FileStream readable = File.OpenRead(recording.Path);
            Directory.CreateDirectory(directory);
            MediaInfo info = await Media.ProbeAsync(recording.Path, cancellationToken);
            if (info.Duration > 10800)
                throw new IOException("The recording exceeds the three-hour preview limit.");

            cancellationToken.ThrowIfCancellationRequested();
            // processingStarted runs after the probe and the duration check but before
            // transcription, so a start is reported only for a recording that passed them.
            if (processingStarted is not null) await processingStarted();
            var transcript = await transcription.TranscribeAsync(recording.Path, progress, cancellationToken, checkpoint, detail);
            // Checks the transcript against the request limits, using a placeholder id with no
            // frames or candidates, before any frame is extracted.
            AnalysisLimits.Validate(new AnalysisRequest("preparation", info.Duration, transcript, Array.Empty<FrameSample>(), Array.Empty<SuggestedClip>(), options));
            checkpoint?.Invoke();
            var speechCandidates = SelectTranscriptCandidates(transcript, info.Duration, options);

            progress?.Report("Sampling a few images and audio moments locally…");
            List<FrameSample> frames = new();
            byte[]? previous = null;
            // One frame per speech candidate, otherwise one per 15 s clamped to 1–12; 100 s gives
            // ceil(6.67) = 7 frames and 300 s gives 12.
            int count = speechCandidates.Count > 0 ? speechCandidates.Count : Math.Clamp((int)Math.Ceiling(info.Duration / 15), 1, 12);
            for (int index = 0; index < count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                checkpoint?.Invoke();
                // Speech frames sit at each candidate's midpoint, and evenly spaced frames sit at
                // slot centres: frame 0 of 7 over 100 s lands at 0.5 × 100 / 7 ≈ 7.14 s, capped
                // 0.1 s before the end.
                double at = speechCandidates.Count > 0 ? (speechCandidates[index].Start + speechCandidates[index].End) / 2 : Math.Min(info.Duration - 0.1, (index + 0.5) * info.Duration / count);
                // The same three scratch files are overwritten on every pass, which works because
                // -y is set and each file is read before the next extraction.
                string jpeg = Path.Combine(directory, "frame.jpg"), gray = Path.Combine(directory, "frame.gray"), wave = Path.Combine(directory, "sample.wav");
                // A single ffmpeg run seeks to the moment and splits the video into a
                // 320-pixel-wide JPEG for the analyzer and a 64×36 grayscale raw frame (2304
                // bytes) for motion scoring.
                List<string> extraction = new() { "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-ss", MediaProcessor.Seconds(at),
                    "-i", recording.Path, "-filter_complex", "[0:v]split=2[a][b];[a]scale=320:-2[j];[b]scale=64:36,format=gray[g]",
                    "-map", "[j]", "-frames:v", "1", "-q:v", "5", jpeg, "-map", "[g]", "-frames:v", "1", "-f", "rawvideo", gray };
                // Without an audio stream no WAV is requested, and energy stays 0.
                if (info.HasAudio) extraction.AddRange(new[] { "-map", "0:a:0", "-t", "1", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", wave });
                await MediaProcessor.RunAsync(tools.Ffmpeg, extraction, cancellationToken);
                byte[] pixels = await File.ReadAllBytesAsync(gray, cancellationToken), image = await File.ReadAllBytesAsync(jpeg, cancellationToken);
                if (image.Length > AnalysisLimits.ImageBytes) throw new IOException("A sampled image exceeded the size limit.");
                // Motion is the mean absolute per-pixel difference from the previous sampled
                // frame, scaled to 0–1; the first frame scores 0, and candidate frames follow
                // score order, not time order.
                double motion = previous is null ? 0 : pixels.Zip(previous, (left, right) => Math.Abs(left - right) / 255.0).Average();
                previous = pixels;
                double energy = 0;
                if (info.HasAudio)
                {
                    byte[] pcm = Transcription.PcmFromWave(await File.ReadAllBytesAsync(wave, cancellationToken));
                    // Reads little-endian signed 16-bit samples and sums their magnitudes divided
                    // by 32768, so a constant sample of 16384 contributes 0.5 each.
                    for (int offset = 0; offset + 1 < pcm.Length; offset += 2) energy += Math.Abs((int)(short)(pcm[offset] | pcm[offset + 1] << 8)) / 32768.0;
                    // Averaging over the sample count gives 0–1, and Max(1, …) keeps an empty PCM
                    // buffer at 0 instead of dividing 0 by 0 into NaN.
                    energy /= Math.Max(1, pcm.Length / 2);
                }
                frames.Add(new(at, Convert.ToBase64String(image), motion, energy));
            }

            // Transcript matches and a few moments give the connected analyzer distinct evidence without decoding every frame.
            var candidates = speechCandidates.Count > 0 || !string.IsNullOrWhiteSpace(options.Query)
                ? speechCandidates.ToArray()
                : frames.OrderByDescending(frame => frame.Motion + frame.AudioEnergy).Select(frame => RangeAround(frame.Time, info.Duration, options.TargetSeconds)).Distinct().Take(5).ToArray();
            // The hash is taken after transcription and sampling; if it differs from the stored
            // identity, the saved Results are cleared because they describe older content.
            string identity = await IdentityAsync(recording.Path, cancellationToken);
            store.SaveRecording(recording with { Duration = info.Duration, Identity = identity, Results = recording.Identity == identity ? recording.Results : null });
            checkpoint?.Invoke();
            // The request gets a fresh id here, which AnalyzeAsync may replace with its caller's.
            AnalysisRequest request = new(Guid.NewGuid().ToString("N"), info.Duration, transcript, frames, candidates, options, identity);
            AnalysisLimits.Validate(request);
            return request;
        }
        finally
        {
            // Scratch files and the gate are released on success, failure and cancellation alike.
            ScratchCleanup.DeleteDirectory(directory);
            operation.Release();
        }
    }
    /// <summary>Center a readable AI fallback range without exceeding a finite recording.</summary>
    private static SuggestedClip RangeAround(double center, double duration, int targetSeconds = 30)
    {
        // Length is the target capped at the recording, and the start is clamped so the range
        // stays inside it: centre 95 s, target 30 and duration 100 give 70–100, while a 20 s
        // recording gives 0–20.
        double length = Math.Min(targetSeconds, duration);
        double start = Math.Clamp(center - length / 2, 0, duration - length);
        return new(start, start + length, "Local motion/audio sample");
    }

    /// <summary>Build deterministic local candidates around matching or interesting transcript speech.</summary>
    public static IReadOnlyList<SuggestedClip> SelectTranscriptCandidates(IReadOnlyList<CaptionSegment> transcript, double duration, HighlightOptions options)
    {
        options.Validate();
        // Query words are lowercase runs of letters and digits with duplicates removed, so "Goal,
        // goal 2" yields goal and 2.
        string[] words = Regex.Matches(options.Query.ToLowerInvariant(), @"[\p{L}\p{N}]+")
            .Select(match => match.Value)
            .Distinct()
            .ToArray();
        // Each segment scores the number of distinct query words it contains as whole words,
        // ignoring case.
        var scored = transcript
            .Select((segment, index) => new
            {
                Segment = segment,
                Index = index,
                Score = words.Count(word => Regex.IsMatch(segment.Text, @"\b" + Regex.Escape(word) + @"\b", RegexOptions.IgnoreCase))
            });
        // With words, only matching segments remain, best first and ties in transcript order;
        // without words, segments whose index is a multiple of Count/5 come first, so 20 segments
        // put 0, 4, 8, 12 and 16 ahead and spread the picks.
        scored = words.Length > 0
            ? scored.Where(item => item.Score > 0).OrderByDescending(item => item.Score)
            : scored.OrderBy(item => item.Index % Math.Max(1, transcript.Count / 5));

        List<SuggestedClip> candidates = new();
        foreach (var item in scored)
        {
            SuggestedClip range = RangeAround((item.Segment.Start + item.Segment.End) / 2, duration, options.TargetSeconds);
            // A range is skipped when it shares more than half its length with a range already
            // kept; 10–40 and 25–55 overlap by exactly 15 s and are both kept.
            if (candidates.Any(other => Math.Min(other.End, range.End) - Math.Max(other.Start, range.Start) > (range.End - range.Start) / 2))
                continue;
            candidates.Add(range with
            {
                Reason = words.Length > 0
                    ? "Matches words in your description; review the context."
                    : "Speech sample from this recording; review the context."
            });
            if (candidates.Count == 5) break;
        }
        return candidates;
    }

    /// <summary>Accept at most five local, finite, trim-ready suggested ranges.</summary>
    public static IReadOnlyList<SuggestedClip> ValidateSuggestions(IEnumerable<SuggestedClip> suggestions, double duration)
    {
        // Taking six detects more than five suggestions without enumerating a longer sequence.
        SuggestedClip[] items = suggestions.Take(6).ToArray();
        if (items.Length > 5)
            throw new InvalidDataException("The analyzer returned too many suggestions.");
        foreach (SuggestedClip suggestion in items)
        {
            MediaProcessor.ValidateRange(suggestion.Start, suggestion.End, duration);
            // Each range may last at most 120 s, with a tiny tolerance for floating-point error,
            // and needs a non-blank reason of at most 500 characters.
            if (suggestion.End - suggestion.Start > 120.000000001 || string.IsNullOrWhiteSpace(suggestion.Reason) || suggestion.Reason.Length > 500)
                throw new InvalidDataException("The analyzer returned an invalid suggestion.");
        }
        return items;
    }

    /// <summary>Submit the explicit, bounded analysis preparation to the configured remote analyzer.</summary>
    public async Task<IReadOnlyList<SuggestedClip>> AnalyzeAsync(
        Recording recording, IHighlightAnalyzer analyzer, IProgress<string>? progress, CancellationToken cancellationToken,
        HighlightOptions? options = null, Action? checkpoint = null, IProgress<TranscriptionProgress>? detail = null,
        string? requestId = null, bool retryConfirmed = false)
    {
        // The telemetry callback exists only when both a request id and telemetry are present, and
        // PrepareAsync invokes it just before transcription.
        AnalysisRequest request = await PrepareAsync(
            recording, progress, cancellationToken, options, checkpoint, detail,
            requestId is not null && telemetry is not null ? () => telemetry.RecordingHighlightsStartedAsync(requestId) : null);
        // A caller-supplied request id replaces the generated one, and the retry flag travels with
        // it to the analyzer.
        request = request with
        {
            RequestId = requestId ?? request.RequestId,
            RetryConfirmed = retryConfirmed
        };
        checkpoint?.Invoke();
        progress?.Report("Finding moments with AI…");
        IReadOnlyList<SuggestedClip> suggestions = ValidateSuggestions(
            await analyzer.AnalyzeAsync(request, cancellationToken), request.Duration);
        cancellationToken.ThrowIfCancellationRequested();
        // The stored recording is re-read because PrepareAsync saved a newer copy with its
        // identity; Single throws if the id is missing or repeated.
        Recording current = store.Recordings().Single(item => item.Id == recording.Id);
        store.SaveRecording(current with { Results = System.Text.Json.JsonSerializer.Serialize(suggestions) });
        return suggestions;
    }

    /// <summary>Export one local review range to Library as an ordinary standalone video.</summary>
    public async Task<ClipRecord> SaveAsync(Recording recording, SuggestedClip suggestion, CancellationToken cancellationToken,
        OutputAspectRatio aspectRatio = OutputAspectRatio.Original, VideoCropPosition? crop = null)
    {
        if (!await operation.WaitAsync(0, cancellationToken))
            throw new IOException("Wait for the current recording task to finish.");
        string? partial = null;
        string? id = null;
        try
        {
            // Checked with the same rules as analyzer output, against the duration stored on the
            // recording.
            ValidateSuggestions(new[] { suggestion }, recording.Duration);
            using FileStream readable = File.OpenRead(recording.Path);
            // Saving needs a stored identity that still equals the file's current hash; a missing
            // identity or a changed file both demand a new analysis.
            if (recording.Identity is null || await IdentityAsync(recording.Path, cancellationToken) != recording.Identity)
                throw new IOException("The recording changed. Analyze it again before saving.");
            id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(library);
            // The trim writes to a .partial sibling that is moved into place only after success,
            // so the .mp4 name only ever holds a complete file.
            string destination = Path.Combine(library, id + ".mp4"); partial = destination + ".partial";
            // The store entry goes from begun to saving, then to completed, or to failed in the
            // catch.
            store.Begin(id, "highlight");
            store.Update(id, "saving", recording.Path);
            await Media.TrimAsync(recording.Path, partial, suggestion.Start, suggestion.End, cancellationToken, aspectRatio: aspectRatio, crop: crop);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(partial, destination);
            return await store.CompleteAsync(id, recording.Path, destination, suggestion.End - suggestion.Start, telemetry);
        }
        catch (Exception exception)
        {
            // A store entry to mark as failed exists only once an id has been assigned; the
            // exception is rethrown unchanged.
            if (id is not null) store.Update(id, "failed", recording.Path, error: "Retry the range from Recordings. " + exception.Message);
            throw;
        }
        finally
        {
            // After a successful move the partial path no longer exists; after a failure this
            // removes the incomplete output.
            ScratchCleanup.DeleteFile(partial);
            operation.Release();
        }
    }

    /// <summary>
    /// Identity is the uppercase hex SHA-256 of the whole file contents, so any byte change yields
    /// a new identity even when the name and size stay the same.
    /// </summary>
    private static async Task<string> IdentityAsync(string path, CancellationToken cancellationToken)
    {
        await using FileStream file = File.OpenRead(path);
        byte[] hash = await SHA256.HashDataAsync(file, cancellationToken);
        return Convert.ToHexString(hash);
    }
}
