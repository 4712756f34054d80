/*
 * Downloads, verifies and locates a pinned local whisper.cpp runtime and models, then uses them to
 * transcribe recordings and short voice captures. SpeechTools prefers a complete bundled copy and
 * otherwise a per-user directory, which InstallAsync fills through a staging folder with size- and
 * SHA-256-checked downloads. Transcription hashes each video to look up saved transcripts in
 * ClipStore; otherwise ffmpeg cuts the audio into 30-second mono 16 kHz WAV windows, whisper-cli
 * runs on each, and each window's result is cached. One single-slot semaphore is shared by
 * recording transcription and live sessions. Static helpers test PCM loudness, read and write WAV
 * containers and render SRT captions.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvriTor.Core.Clips;
using EvriTor.Core.Media;

namespace EvriTor.Core.Speech;

/// <summary>Verified, pinned whisper.cpp runtime and English model.</summary>
public sealed class SpeechTools
{
    /// <summary>Version plus runtime, model and Voice-Activity-Detector hash.</summary>
    public const string ModelVersion = "base.en-a03779c8-whisper-1.9.2";
    public const string VadName = "ggml-silero-v5.1.2.bin";
    /// <summary>
    /// DownloadAsync requires exactly this many bytes and this hash for the detector file.
    /// </summary>
    public const long VadBytes = 885_098;
    public const string VadSha256 = "29940D98D42B91FBD05CE489F3ECF7C72F0A42F027E4875919A28FB4C04EA2CF";
    public const string VadUrl = "https://huggingface.co/ggml-org/whisper-vad/resolve/9ffd54a/ggml-silero-v5.1.2.bin";

    private readonly string directory;
    private readonly string? bundle;
    /// <summary>
    /// Serializes InstallAsync so concurrent installs never share a target folder mid-write.
    /// </summary>
    private readonly SemaphoreSlim install = new(1);

    public SpeechTools(string root, string? bundledRoot = null)
    {
        directory = root;
        bundle = bundledRoot;
    }

    /// <summary>
    /// Falls back to a Tools folder beside the application when no bundled root was given; either
    /// way the ModelVersion subfolder is appended.
    /// </summary>
    private string BundledDirectory => Path.Combine(bundle ?? Path.Combine(AppContext.BaseDirectory, "Tools"), ModelVersion);

    /// <summary>A verified local copy inside a build can even run offline on the first launch.</summary>
    public string DirectoryPath
    {
        get
        {
            // The bundled copy wins only when all five files exist; otherwise the per-user root is
            // used, even if it is still empty.
            if (IsComplete(BundledDirectory)) return BundledDirectory;
            return Path.Combine(directory, ModelVersion);
        }
    }

    /// <summary>
    /// Only presence is checked; verified.txt is written last in staging, so a folder lacking it is
    /// treated as not installed.
    /// </summary>
    private static bool IsComplete(string directory) =>
        File.Exists(Path.Combine(directory, "Release", "whisper-cli.exe")) &&
        File.Exists(Path.Combine(directory, "Release", "whisper-server.exe")) &&
        File.Exists(Path.Combine(directory, VadName)) &&
        File.Exists(Path.Combine(directory, "ggml-base.en.bin")) &&
        File.Exists(Path.Combine(directory, "verified.txt"));
    public string Executable => Path.Combine(DirectoryPath, "Release", "whisper-cli.exe");
    public string ServerExecutable => Path.Combine(DirectoryPath, "Release", "whisper-server.exe");
    public string VadModel => Path.Combine(DirectoryPath, VadName);
    public string Model => Path.Combine(DirectoryPath, "ggml-base.en.bin");
    /// <summary>
    /// Both the local files and the Windows speech runtime must be ready.
    /// </summary>
    public bool Available => IsComplete(DirectoryPath) && WindowsSpeechRuntime.IsReady;

    /// <summary>Ensures the Windows speech runtime, then downloads and verifies the speech runtime and models.</summary>
    public async Task InstallAsync(IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // A second caller waits here; once the first install finishes, the Available check below
        // makes it return without downloading again.
        await install.WaitAsync(cancellationToken);
        string? staging = null;
        try
        {
            // The Windows runtime is ensured even when the whisper files already exist.
            await WindowsSpeechRuntime.EnsureAsync(directory, progress, cancellationToken);
            if (Available) return;
            Directory.CreateDirectory(directory);
            // A fresh GUID folder under the same root as the target keeps retries and concurrent
            // leftovers from colliding.
            staging = Path.Combine(directory, "speech-download-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            progress?.Report("Downloading speech runtime · 8 MB…");
            var archive = Path.Combine(staging, "runtime.zip");
            await DownloadAsync(
                "https://github.com/ggml-org/whisper.cpp/releases/download/v1.9.2/whisper-bin-x64.zip",
                archive,
                8_194_445,
                "49dcc16de826f20bd53d44f947a1ae49dfa81f86cad67a64d80820cb192d674a",
                cancellationToken);
            // Extraction runs on the thread pool; the token only prevents it from starting, not an
            // extraction already under way.
            await Task.Run(() => ZipFile.ExtractToDirectory(archive, staging), cancellationToken);
            // The archive is removed so it is not moved into the installed folder.
            File.Delete(archive);
            progress?.Report("Downloading the English speech model · 148 MB…");
            await DownloadAsync(
                "https://huggingface.co/ggerganov/whisper.cpp/resolve/5359861c739e955e79d9a303bcbc70fb988958b1/ggml-base.en.bin",
                Path.Combine(staging, "ggml-base.en.bin"),
                147_964_211,
                "a03779c86df3323075f5e796cb2ce5029f00ec8869eee3fdfb897afe36c6d002",
                cancellationToken);
            progress?.Report($"Downloading speech detection · 0.9 MB…");
            await DownloadAsync(VadUrl, Path.Combine(staging, VadName), VadBytes, VadSha256, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            // The archive must have produced a Release folder holding whisper-cli.exe.
            if (!File.Exists(Path.Combine(staging, "Release", "whisper-cli.exe"))) throw new IOException("Speech runtime layout was unexpected.");
            foreach (var file in Directory.GetFiles(Path.Combine(staging, "Release")))
            {
                var name = Path.GetFileName(file);
                // Keeps the two executables, whisper.dll and any file whose name starts with
                // "ggml" (ordinal, case-sensitive), deleting the rest of Release.
                if (name is not ("whisper-cli.exe" or "whisper-server.exe" or "whisper.dll") && !Path.GetFileName(file).StartsWith("ggml", StringComparison.Ordinal)) File.Delete(file);
            }
            await File.WriteAllTextAsync(Path.Combine(staging, "verified.txt"), ModelVersion, cancellationToken);
            // The completion sentinel is published only after the whole layout is in place.
            if (Directory.Exists(DirectoryPath)) Directory.Delete(DirectoryPath, true);
            Directory.Move(staging, DirectoryPath);
            // Clearing staging keeps the finally block from handing the now-installed folder to
            // cleanup.
            staging = null; // moved
        }
        finally
        {
            // After a throw or cancellation this receives the partial staging folder; after
            // success it receives null.
            ScratchCleanup.DeleteDirectory(staging);
            // Released in finally so a failed install does not block later attempts.
            install.Release();
        }
    }

    /// <summary>
    /// Streams the response to path, enforces the exact byte length, then hashes the finished file;
    /// progress reports a fraction, e.g. 4,097,222 of 8,194,445 bytes reports 0.5, and label
    /// prefixes each error message.
    /// </summary>
    internal static async Task DownloadAsync(string url, string path, long length, string sha256, CancellationToken cancellationToken, IProgress<double>? progress = null, string label = "Speech")
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        // Reading only headers first lets the body stream to disk instead of buffering up to 148
        // MB in memory.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        using (var output = File.Create(path))
        {
            var buffer = new byte[81_920];
            var total = 0L;
            int count;
            while ((count = await input.ReadAsync(buffer, cancellationToken)) > 0)
            {
                total += count;
                // Fails as soon as the running total passes the expected length, before that chunk
                // is written.
                if (total > length) throw new IOException($"{label} download exceeded its expected size.");
                await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
                progress?.Report((double)total / length);
            }
            // A body shorter than expected fails here, before any hashing.
            if (total != length) throw new IOException($"{label} download was incomplete.");
        }
        // The file is reopened only after the write stream is disposed, so the hash covers every
        // written byte.
        using var file = File.OpenRead(path);
        // Convert.ToHexString yields uppercase, so the comparison ignores case to accept the
        // lowercase hashes passed in.
        if (!Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException($"{label} download checksum mismatch. Retry setup.");
    }
}

/// <summary>
/// Both values are seconds of the source recording; Message is display text.
/// </summary>
public sealed record TranscriptionProgress(double CompletedSeconds, double TotalSeconds, string Message);

/// <summary>
/// Times are seconds, relative to a 30-second window from RecognizeWaveAsync and absolute in the
/// list TranscribeAsync returns.
/// </summary>
public sealed record CaptionSegment(double Start, double End, string Text);

/// <summary>Local offline transcription. Audio remains on this device.</summary>
public sealed class Transcription
{
    /// <summary>
    /// Zero-timeout waits on this slot make a busy caller fail at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim inference = new(1);
    private readonly SpeechTools tools;
    private readonly MediaTools media;
    private readonly ClipStore store;
    private readonly string temporaryRoot;

    public Transcription(SpeechTools tools, MediaTools media, ClipStore store, string temporaryRoot)
    {
        this.tools = tools;
        this.media = media;
        this.store = store;
        this.temporaryRoot = temporaryRoot;
    }

    /// <summary>
    /// checkpoint is invoked before any work, on a cache hit, and before and after each 30-second
    /// window.
    /// </summary>
    public async Task<IReadOnlyList<CaptionSegment>> TranscribeAsync(string video, IProgress<string>? progress, CancellationToken cancellationToken, Action? checkpoint = null, IProgress<TranscriptionProgress>? detail = null)
    {
        if (!tools.Available || !media.Available) throw new IOException("Enable editing and local speech first.");
        // Throws instead of waiting while a live session or another transcription holds the slot.
        if (!await inference.WaitAsync(0, cancellationToken)) throw new IOException("Speech is busy. Stop voice listening before transcribing a recording.");
        // The scratch folder is named per call but created only when recognition is actually
        // needed.
        var directory = Path.Combine(temporaryRoot, Guid.NewGuid().ToString("N"));
        try
        {
            checkpoint?.Invoke();
            using var source = File.OpenRead(video);
            progress?.Report("Checking for a saved transcript…");
            using var hashRead = File.OpenRead(video);
            // The identity is the SHA-256 of the file contents, so a renamed or copied recording
            // finds the same saved transcript.
            var hash = await SHA256.HashDataAsync(hashRead, cancellationToken);
            var identity = Convert.ToHexString(hash);
            // Whole-transcript lookup keyed by content hash and ModelVersion.
            var saved = store.Transcript(identity, SpeechTools.ModelVersion);
            if (saved is not null)
            {
                progress?.Report("Using saved transcript.");
                checkpoint?.Invoke();
                return JsonSerializer.Deserialize<CaptionSegment[]>(saved)!;
            }
            Directory.CreateDirectory(directory);
            var processor = new MediaProcessor(media.Ffmpeg, media.Ffprobe);
            var info = await processor.ProbeAsync(video, cancellationToken);
            // Resume a long recording from its last finished window rather than start over.
            var segments = new List<CaptionSegment>();
            if (info.HasAudio)
            {
                var stopwatch = Stopwatch.StartNew();
                var measuredAudio = 0.0;
                // Windows start at 0, 30, 60 …; for a 75-second recording the offsets are 0, 30
                // and 60, and the last window holds 15 seconds.
                for (var offset = 0.0; offset < info.Duration; offset += 30)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    checkpoint?.Invoke();
                    // Per-window cache keyed by the same identity plus the window offset.
                    var cached = store.TranscriptChunk(identity, SpeechTools.ModelVersion, offset);
                    IReadOnlyList<CaptionSegment> recognized;
                    if (cached is not null)
                    {
                        recognized = JsonSerializer.Deserialize<CaptionSegment[]>(cached)!;
                    }
                    else
                    {
                        progress?.Report($"Transcribing locally · {offset / info.Duration:P0}");
                        // Each window overwrites the same file, which the -y flag permits.
                        var wave = Path.Combine(directory, "audio.wav");
                        // Seeking before -i and limiting to 30 seconds extracts one window as
                        // 16-bit mono 16 kHz PCM, the layout the energy check and whisper-cli
                        // expect.
                        await MediaProcessor.RunAsync(media.Ffmpeg,
                        [
                            "-hide_banner", "-loglevel", "error", "-nostdin", "-y",
                            "-ss", MediaProcessor.Seconds(offset), "-i", video, "-t", "30", "-vn", "-ac", "1", "-ar", "16000", "-c:a", "pcm_s16le", wave,
                        ], cancellationToken);
                        recognized = await RecognizeWaveAsync(wave, directory, cancellationToken);
                        store.SaveTranscriptChunk(identity, SpeechTools.ModelVersion, offset, JsonSerializer.Serialize(recognized));
                        // Only freshly recognized audio counts toward speed, e.g. the 75-second
                        // recording's last window adds 15; cached windows are excluded.
                        measuredAudio += Math.Min(30, info.Duration - offset);
                    }
                    // Shifts window-relative times by the offset, clamps them to the duration and
                    // drops segments that clamping left empty.
                    segments.AddRange(recognized.Select(segment => segment with
                    {
                        Start = Math.Min(info.Duration, offset + segment.Start),
                        End = Math.Min(info.Duration, offset + segment.End),
                    }).Where(segment => segment.End > segment.Start));
                    var completed = Math.Min(info.Duration, offset + 30);
                    // No estimate until 60 seconds are measured; e.g. duration 600, completed 120,
                    // 60 seconds elapsed for 120 measured gives (480 × 60 / 120) / 60 = 4 minutes.
                    var eta = measuredAudio < 60 ? "" : $" · about {Math.Ceiling((info.Duration - completed) * stopwatch.Elapsed.TotalSeconds / measuredAudio / 60)} min remaining";
                    detail?.Report(new TranscriptionProgress(completed, info.Duration, $"Transcribed {TimeSpan.FromSeconds(completed):hh\\:mm\\:ss} / {TimeSpan.FromSeconds(info.Duration):hh\\:mm\\:ss}{eta}"));
                    checkpoint?.Invoke();
                }
            }
            // Saved even when empty, so a recording without audio is also answered from the saved
            // transcript next time.
            store.SaveTranscript(identity, SpeechTools.ModelVersion, JsonSerializer.Serialize(segments));
            return segments;
        }
        finally
        {
            // Runs on every exit, including the saved-transcript return and any failure, so the
            // slot is always released.
            ScratchCleanup.DeleteDirectory(directory);
            inference.Release();
        }
    }

    /// <summary>
    /// Too-short or silent captures return false before a server is started; otherwise one live
    /// session is opened and disposed per call.
    /// </summary>
    public async Task<bool> RecognizeCueAsync(byte[] pcm16, CancellationToken cancellationToken)
    {
        if (!tools.Available || !HasAudibleSamples(pcm16)) return false;
        var session = await OpenLiveSessionAsync(status: null, cancellationToken);
        try
        {
            var result = await session.RecognizeAsync(pcm16, cancellationToken);
            return IsCue(result.Text);
        }
        finally
        {
            await session.DisposeAsync();
        }
    }

    /// <summary>Acquires speech inference and returns a warm local server. Callers must dispose it.</summary>
    public async Task<LiveSpeechSession> OpenLiveSessionAsync(Action<string>? status, CancellationToken cancellationToken)
    {
        if (!tools.Available) throw new IOException("Restore voice support before listening.");
        if (!await inference.WaitAsync(0, cancellationToken))
            throw new IOException("Speech is busy. Wait for recording transcription to pause.");
        // The session receives the only callback that releases the inference slot.
        var session = new LiveSpeechSession(tools, () => inference.Release(), status);
        try
        {
            await session.StartAsync(cancellationToken);
            return session;
        }
        catch
        {
            // Disposes the half-started session before rethrowing, since it holds that release
            // callback.
            await session.DisposeAsync();
            throw;
        }
    }

    /// <summary>English, on the CPU, half the cores up to 4, greedy decoding without temperature fallback.</summary>
    internal static string[] DecodingArguments =>
        ["-l", "en", "-ng", "-t", Math.Clamp(Environment.ProcessorCount / 2, 1, 4).ToString(), "-bs", "1", "-bo", "1", "-nf"];

    private async Task<IReadOnlyList<CaptionSegment>> RecognizeWaveAsync(string wave, string directory, CancellationToken cancellationToken)
    {
        // Gaming audio often contains rests before a cue word, but whisper.cpp
        // may produce no JSON for an all-silence 30-second window. Treat no
        // measurable signal as no speech rather than as a command failure.
        if (!HasSpeechEnergy(PcmFromWave(await File.ReadAllBytesAsync(wave, cancellationToken)))) return [];
        // With -oj and -of, whisper-cli writes its JSON to this prefix plus ".json", which is read
        // below.
        var prefix = Path.Combine(directory, "speech");
        await MediaProcessor.RunAsync(tools.Executable,
        [
            "-m", tools.Model, "-f", wave, .. DecodingArguments, "-oj", "-of", prefix,
        ], cancellationToken);
        using var document = JsonDocument.Parse(await File.ReadAllTextAsync(prefix + ".json", cancellationToken));
        // Converts millisecond offsets to seconds (1500 becomes 1.5), trims text and drops
        // zero-length or blank segments.
        return document.RootElement.GetProperty("transcription").EnumerateArray().Select(segment =>
        {
            var offsets = segment.GetProperty("offsets");
            var text = segment.GetProperty("text").GetString()!.Trim();
            return new CaptionSegment(offsets.GetProperty("from").GetDouble() / 1000, offsets.GetProperty("to").GetDouble() / 1000, text);
        }).Where(segment => segment.End > segment.Start && !string.IsNullOrWhiteSpace(segment.Text)).ToArray();
    }

    public static bool IsCue(string text)
    {
        return CueMatcher.Matches(text).Count > 0;
    }

    /// <summary>Ignore a silent capture rather than presenting it as a failed command.</summary>
    public static bool HasAudibleSamples(byte[] pcm)
    {
        // 3,200 bytes is 1,600 samples, a tenth of a second at 16 kHz mono 16-bit; anything
        // shorter counts as silent.
        if (pcm.Length < 3_200) return false;
        for (var offset = 0; offset + 1 < pcm.Length; offset += 2)
            if (Math.Abs((int)(short)(pcm[offset] | pcm[offset + 1] << 8)) > 2) return true;
        return false;
    }

    /// <summary>Reject continuous quiet loop noise before scanning for a tiny voice cue.</summary>
    public static bool HasSpeechEnergy(byte[] pcm)
    {
        if (pcm.Length < 3_200) return false;
        var sum = 0.0;
        for (var offset = 0; offset + 1 < pcm.Length; offset += 2)
        {
            var sample = (short)(pcm[offset] | pcm[offset + 1] << 8);
            sum += (double)sample * sample;
        }
        // Root-mean-square amplitude over all samples must reach 160; a steady amplitude of 200
        // passes, 100 does not.
        return Math.Sqrt(sum / (pcm.Length / 2)) >= 160;
    }

    public static byte[] PcmFromWave(byte[] bytes)
    {
        // Only the RIFF tag is checked; chunk walking starts at byte 12, past the RIFF header and
        // form type.
        if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF") throw new IOException("Expected PCM WAV audio.");
        var offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            // BitConverter reads the chunk size in host byte order; sizes running past the buffer
            // are rejected.
            var length = BitConverter.ToInt32(bytes, offset + 4);
            if (length < 0 || length > bytes.Length - offset - 8) throw new IOException("Invalid WAV data.");
            if (Encoding.ASCII.GetString(bytes, offset, 4) == "data") return bytes.AsSpan(offset + 8, length).ToArray();
            // Chunks are padded to even sizes, so a 17-byte chunk advances the offset by 8 + 17 +
            // 1 = 26.
            offset += 8 + length + length % 2;
        }
        throw new IOException("WAV audio data is missing.");
    }

    /// <summary>
    /// Writes a 44-byte canonical header for mono 16 kHz 16-bit PCM; the RIFF size 36 + data length
    /// counts everything after the first 8 bytes.
    /// </summary>
    public static byte[] WaveBytes(byte[] pcm)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + pcm.Length);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(16000);
        writer.Write(AudioFormat.BytesPerSecond);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(pcm.Length);
        writer.Write(pcm);
        return stream.ToArray();
    }

    /// <summary>
    /// Keeps segments overlapping [start, end), clips them to it, rebases times to start and
    /// numbers cues from 1; start 10, end 20 and a segment at 8–12 gives 00:00:00,000 --&gt;
    /// 00:00:02,000.
    /// </summary>
    public static string ToSrt(IEnumerable<CaptionSegment> segments, double start, double end)
    {
        var text = new StringBuilder();
        var number = 1;
        foreach (var segment in segments)
        {
            if (!double.IsFinite(segment.Start) || !double.IsFinite(segment.End) || segment.End <= start || segment.Start >= end || segment.End <= segment.Start) continue;
            var cueStart = Math.Max(start, segment.Start) - start;
            var cueEnd = Math.Min(end, segment.End) - start;
            text.AppendLine(number++.ToString())
                .AppendLine($"{Timestamp(cueStart)} --> {Timestamp(cueEnd)}")
                .AppendLine(segment.Text.Replace("\r", " ").Replace("\n", " ").Trim())
                .AppendLine();
        }
        return text.ToString();
    }

    /// <summary>
    /// SRT timestamps separate milliseconds with a comma.
    /// </summary>
    private static string Timestamp(double seconds) => TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss\,fff");
}
