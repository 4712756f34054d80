/*
 * Drives the whole save path against fake capture apps, using a real ClipStore in a temporary
 * directory and a one-second ffmpeg test video as the replay buffer file. The peer is either an
 * OBS WebSocket peer or a Streamlabs named-pipe peer. Each save test hands SaveAsync a delegate
 * that attaches a backend. SaveAsync then starts capture, marks once, and checks the stored record
 * plus the library file's name, bytes and probed duration. The class is its own IClipValidator, so
 * clip durations come from ffprobe on the copied file.
 */
using System.IO.Pipes;
using System.Text.Json;
using EvriTor.Core;
using EvriTor.Core.Clips;
using EvriTor.Core.Media;
using EvriTor.Core.Obs;
using EvriTor.Core.Streamlabs;
using EvriTor.Tests.Obs;

namespace EvriTor.Tests.Capture;

/// <summary>
/// The app's save path: the capture app's backend attached to a CaptureSession over a real
/// ClipStore, capture started, a mark saved from the replay buffer into the library.
/// </summary>
public sealed class ReplaySaveTests : IAsyncLifetime, IClipValidator
{
    /// <summary>
    /// Used both to validate imported clips and to read the width and height that the Streamlabs
    /// backend asks for.
    /// </summary>
    private static readonly MediaProcessor Media = new("ffmpeg", "ffprobe");
    /// <summary>
    /// Each test instance gets its own temporary directory for the buffer video, the SQLite library
    /// and the Library folder.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("evritor-capture-").FullName;
    private string video = "";
    private ClipStore store = null!;

    public async Task InitializeAsync()
    {
        // lavfi's testsrc at 64x48 and 15 fps for one second gives a small real video, so the
        // duration probed after the save falls near 1.0.
        video = await TestMedia.VideoAsync(Path.Combine(directory, "buffer.mp4"), "-f lavfi -i testsrc=size=64x48:rate=15:duration=1");
        store = new ClipStore(Path.Combine(directory, "library.sqlite"));
        // The store is initialized once per test, before any CaptureSession uses it.
        store.Initialize();
    }

    /// <summary>
    /// Recursive delete removes the library database and every copied clip along with the
    /// directory.
    /// </summary>
    public Task DisposeAsync()
    {
        Directory.Delete(directory, true);
        return Task.CompletedTask;
    }

    /// <summary>What MediaClipValidator measures in the app, read here with ffprobe.</summary>
    public async Task<double> ValidateAsync(string path, CancellationToken cancellationToken) => (await Media.ProbeAsync(path, cancellationToken)).Duration;

    /// <summary>
    /// attach connects the session to a backend. expectedSource is the path the app should report
    /// for the saved replay, and the stored record must keep it as SourcePath.
    /// </summary>
    private async Task SaveAsync(Func<CaptureSession, Task> attach, string expectedSource)
    {
        await using var capture = new CaptureSession(store, Path.Combine(directory, "Library"), this);
        await attach(capture);
        await capture.StartAsync();
        // A single mark with source "button"; a null result would mean the mark was dropped as a
        // repeat.
        var clip = await capture.MarkAsync("button");
        Assert.NotNull(clip);
        var stored = Assert.Single(store.List());
        // The record must be ready and must hold both the app's reported path and the library
        // copy's path.
        Assert.Equal(("ready", expectedSource, clip.FilePath), (stored.Status, stored.SourcePath, stored.FilePath));
        // The copy is named after the clip id and keeps the source's .mp4 extension.
        Assert.Equal(Path.Combine(directory, "Library", clip.Id + ".mp4"), clip.FilePath);
        // Byte equality with the buffer video means the import copies the replay without
        // re-encoding it.
        Assert.Equal(File.ReadAllBytes(video), File.ReadAllBytes(clip.FilePath!));
        // ffprobe's duration of the one-second test video, with 0.1 s of slack either way.
        Assert.InRange(clip.Duration, 0.9, 1.1);
    }

    [Fact]
    public async Task ObsReplayBufferSaveLandsInTheLibrary()
    {
        // GetReplayBufferStatus reports this flag, and the StartReplayBuffer answer sets it, so
        // the backend sees replay off before it starts the buffer and on afterwards.
        var running = false;
        // Answers with Simple mode, the replay buffer enabled and 25 for any other profile
        // parameter. It returns no inputs and an empty save answer, and fails anything else. The
        // buffer video is passed as the peer's replay file, which is why the save expects it back
        // as the source.
        await using var peer = new ObsPeer("", (type, data) => type switch
        {
            "GetProfileParameter" => new { parameterValue = data.GetProperty("parameterName").GetString() switch { "Mode" => "Simple", "RecRB" => "true", _ => "25" }, defaultParameterValue = (string?)null },
            "GetInputList" => new { inputs = Array.Empty<object>() },
            "GetReplayBufferStatus" => new { outputActive = running },
            "StartReplayBuffer" => running = true,
            "SaveReplayBuffer" => null,
            _ => new ObsPeer.Failure(204, "Unknown request.")
        }, video);
        // As ObsSetupHost.ConnectAsync joins it.
        var connection = await ObsConnection.ConnectAsync(peer.Port, "");
        await SaveAsync(capture => capture.AttachAsync(connection), video);
    }

    [Fact]
    public async Task StreamlabsReplaySaveLandsInTheLibrary()
    {
        // Single output, so only the horizontal display exists; the peer writes each saved replay
        // to Replay.mp4 in the test directory.
        var peer = new StreamlabsPeer(video, Path.Combine(directory, "Replay.mp4"), dual: false);
        var connection = await StreamlabsConnection.ConnectAsync(peer.Pipe);
        // As StreamlabsSetupHost.ConnectAsync joins it.
        await connection.SubscribeAsync("StreamingService", "replayBufferFileWrite");
        // The last argument reads a saved file's pixel width and height through ffprobe.
        await SaveAsync(capture => capture.AttachAsync(new StreamlabsCaptureBackend(connection, StreamlabsOutputOrientation.Horizontal,
            async (path, token) => await Media.ProbeAsync(path, token) is var info ? (info.Width, info.Height) : default)), peer.Saved);
        // Serving ends when the client side of the pipe closes. Awaiting it rethrows any error the
        // peer raised and times out after five seconds.
        await peer.Serving.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task StreamlabsSetupPointsTheRecordingAtTheChosenDisplay()
    {
        // Dual output, with the go-live recording setting starting at vertical.
        var peer = new StreamlabsPeer(video, Path.Combine(directory, "Replay.mp4"), dual: true);
        // Disposing the connection closes the pipe so the peer's read loop can end.
        await using (var connection = await StreamlabsConnection.ConnectAsync(peer.Pipe))
            Assert.Equal(ObsPreparation.Ready, await StreamlabsSetup.PrepareAsync(connection, Path.Combine(directory, "backups"), StreamlabsOutputOrientation.Horizontal));
        await peer.Serving.WaitAsync(TimeSpan.FromSeconds(5));
        // Preparing for horizontal rewrote the recording setting, and the single backup file keeps
        // the vertical value it replaced.
        Assert.Equal("horizontal", peer.Recording);
        Assert.Contains("\"recording\":\"vertical\"", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(directory, "backups")))));
    }

    /// <summary>
    /// Streamlabs Desktop's JSON-RPC over its pipe with a Simple replay buffer; .NET on Unix maps a
    /// pipe name to the socket /tmp/CoreFxPipe_&lt;name&gt; (the app's name is "slobs").
    /// </summary>
    private sealed class StreamlabsPeer
    {
        /// <summary>
        /// A fresh pipe name per peer keeps parallel tests from reaching each other's server.
        /// </summary>
        public string Pipe { get; } = "slobs-" + Guid.NewGuid().ToString("N");
        public string Saved { get; }
        public string Recording { get; private set; } = "vertical";
        public Task Serving { get; }

        public StreamlabsPeer(string video, string saved, bool dual)
        {
            Saved = saved;
            Serving = ServeAsync(video, dual);
        }

        private async Task ServeAsync(string video, bool dual)
        {
            // One server instance with asynchronous I/O, limited to the current user; each test
            // has a single client connection.
            await using var server = new NamedPipeServerStream(Pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await server.WaitForConnectionAsync();
            using var reader = new StreamReader(server);
            // Replay status and time reported by getModel. startReplayBuffer moves them from
            // offline and "1" to running and "2".
            var (replay, time) = ("offline", "1");
            // Every outgoing message is one JSON object followed by a newline, the same framing
            // the ReadLineAsync loop expects for requests.
            async Task SendAsync(object message) => await server.WriteAsync((byte[])[.. JsonSerializer.SerializeToUtf8Bytes(message), (byte)'\n']);
            // ReadLineAsync returns null when the client closes the pipe, which ends the loop and
            // completes Serving.
            while (await reader.ReadLineAsync() is { } line)
            {
                using var request = JsonDocument.Parse(line);
                var id = request.RootElement.GetProperty("id").GetInt64();
                var method = request.RootElement.GetProperty("method").GetString();
                var args = request.RootElement.GetProperty("params").GetProperty("args");
                // Per-display status; in dual mode the vertical copy always shows replay as
                // offline.
                var display = new { streaming = "offline", recording = "offline", replayBuffer = replay, replayBufferTime = time };
                // Dispatches on resource and method. Subscriptions get a SUBSCRIPTION descriptor,
                // settings describe a Simple 25-second replay buffer, and setGoLiveSettings stores
                // and returns the new recording value. startReplayBuffer updates the replay tuple,
                // and any other call throws, which faults Serving.
                object? result = (request.RootElement.GetProperty("params").GetProperty("resource").GetString(), method) switch
                {
                    ("StreamingService", "replayBufferStatusChange" or "replayBufferFileWrite") => new { _type = "SUBSCRIPTION", resourceId = "StreamingService." + method, emitter = "STREAM" },
                    ("SettingsService", "fetchSettingsFromObs") => new { type = "Output", formData = new[] { new { parameters = new object[] {
                        new { name = "Mode", value = "Simple" }, new { name = "RecQuality", value = "Stream" }, new { name = "RecRB", value = true }, new { name = "RecRBTime", value = 25 } } } } },
                    ("StreamingService", "getModel") => new { dualOutputMode = dual, info = new { }, streamingStatus = "offline", recordingStatus = "offline", replayBufferStatus = replay,
                        status = dual ? (object)new { horizontal = display, vertical = display with { replayBuffer = "offline" } } : new { horizontal = display } },
                    ("DualOutputService", "state") => new { dualOutputMode = dual, isLoading = false, videoSettings = new { activeDisplays = new { horizontal = true, vertical = dual }, horizontal = new { outputWidth = 1920, outputHeight = 1440 } } },
                    ("StreamSettingsService", "protectedModeEnabled") => true,
                    ("HighlighterService", "state") => new { useAiHighlighter = false },
                    ("StreamSettingsService", "state") => new { goLiveSettings = new { recording = Recording } },
                    ("StreamSettingsService", "setGoLiveSettings") => Recording = args[0].GetProperty("recording").GetString()!,
                    ("StreamingService", "startReplayBuffer") => (replay, time) = ("running", "2"),
                    ("StreamingService", "saveReplay") => null,
                    var unknown => throw new InvalidOperationException($"Unexpected {unknown}")
                };
                // Every request, saveReplay included, is answered with its own id before any file
                // is written.
                await SendAsync(new { jsonrpc = "2.0", id, result });
                if (method != "saveReplay") continue;
                // Streamlabs writes the file when asked, then reports it on the file-write stream.
                File.WriteAllBytes(Saved, File.ReadAllBytes(video));
                // The event carries no id, so it arrives as a notification on the subscribed
                // stream rather than an answer; its data is the saved file's path.
                await SendAsync(new { jsonrpc = "2.0", result = new { _type = "EVENT", emitter = "STREAM", resourceId = "StreamingService.replayBufferFileWrite", data = Saved } });
            }
        }
    }
}
