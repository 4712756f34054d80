/*
 * Checks how Streamlabs output settings are parsed into a replay plan, and how StreamlabsSetup
 * prepares the chosen display against a fake Streamlabs pipe. Parse tests build form JSON in
 * memory with Form and Value. Setup tests start a Peer whose answers come from properties the test
 * can change between PrepareAsync calls. Every write the peer receives is recorded in Writes, and
 * the backup file that setup leaves in the temporary directory is read back to check what it
 * saved.
 */
using System.IO.Pipes;
using System.Text.Json;
using EvriTor.Core;
using EvriTor.Core.Obs;
using EvriTor.Core.Streamlabs;

namespace EvriTor.Tests.Capture;

/// <summary>The replay output and route rules that StreamlabsSetup and the capture backend read.</summary>
public sealed class StreamlabsOutputTests : IDisposable
{
    /// <summary>
    /// Backup directory handed to PrepareAsync; the single-output test expects exactly one file in
    /// it afterwards.
    /// </summary>
    readonly string backups = Directory.CreateTempSubdirectory("evritor-streamlabs-").FullName;

    public void Dispose() => Directory.Delete(backups, true);

    /// <summary>
    /// Shapes an Output settings form: each argument is one group, serialized as a formData entry
    /// that holds its parameters array.
    /// </summary>
    static JsonElement Form(params object[][] groups) => JsonSerializer.SerializeToElement(new
    {
        type = "Output",
        formData = groups.Select(parameters => new { parameters })
    });

    /// <summary>
    /// A parameter with a plain value field; tests write currentValue entries by hand where they
    /// need them.
    /// </summary>
    static object Value(string name, object value) => new { name, value };

    [Fact]
    public void OutputSettingsPlanOnlyTheChangesReplayNeedsAndRefuseAmbiguousForms()
    {
        // Parses with a requested length of 60 seconds. RecRBTime is given only as currentValue
        // 30, and it is still read as the current length.
        var settings = StreamlabsOutputSettings.Parse(Form(
            [Value("Mode", "Simple"), Value("RecQuality", "HQ"), Value("StreamEncoder", "x264")],
            [Value("RecRB", false), new { name = "RecRBTime", currentValue = 30 }, Value("RecRBSize", 100)]), 60);
        Assert.Equal(("Simple", false, 30, true), (settings.Mode, settings.ReplayEnabled, settings.ReplaySeconds, settings.Supported));
        // RequiredPatch lists what must change: replay on, length 60, and RecRBSize raised from
        // 100 to 512. PatchedValues holds the values those keys had before the patch.
        Assert.Equal(new Dictionary<string, object?> { ["RecRB"] = true, ["RecRBTime"] = 60, ["RecRBSize"] = 512 }, settings.RequiredPatch);
        Assert.Equal(new Dictionary<string, object?> { ["RecRB"] = false, ["RecRBTime"] = 30, ["RecRBSize"] = 100 }, settings.PatchedValues);

        object[] replay = [Value("RecRB", true), Value("RecRBTime", 30)];
        // With only the form given, a buffer already on at 30 seconds with RecRBSize 0 and Stream
        // quality yields an empty patch.
        Assert.Empty(StreamlabsOutputSettings.Parse(Form([Value("Mode", "Simple"), Value("RecQuality", "Stream"), .. replay, Value("RecRBSize", 0)])).RequiredPatch);
        // Advanced mode is supported only with the Standard recording type, and Simple mode is
        // refused at Lossless quality.
        Assert.False(StreamlabsOutputSettings.Parse(Form([Value("Mode", "Advanced"), Value("RecType", "FFmpeg"), .. replay])).Supported);
        Assert.False(StreamlabsOutputSettings.Parse(Form([Value("Mode", "Simple"), Value("RecQuality", "Lossless"), .. replay])).Supported);
        Assert.True(StreamlabsOutputSettings.Parse(Form([Value("Mode", "Advanced"), Value("RecType", "Standard"), .. replay])).Supported);

        // A field reported twice, two disagreeing values, a fractional length or no mode can't be read safely.
        Assert.Throws<ObsException>(() => StreamlabsOutputSettings.Parse(Form([Value("Mode", "Simple"), .. replay], [Value("RecRB", false)])));
        Assert.Throws<ObsException>(() => StreamlabsOutputSettings.Parse(Form([Value("Mode", "Simple"), new { name = "RecRB", value = true, currentValue = false }, Value("RecRBTime", 30)])));
        Assert.Throws<ObsException>(() => StreamlabsOutputSettings.Parse(Form([Value("Mode", "Simple"), Value("RecRB", true), Value("RecRBTime", 30.5)])));
        Assert.Throws<ObsException>(() => StreamlabsOutputSettings.Parse(Form([.. replay])));
        // 601 seconds is over the replay length limit, which throws a different exception from the
        // unreadable-form cases.
        Assert.Throws<InvalidDataException>(() => StreamlabsOutputSettings.Parse(Form([Value("Mode", "Simple"), .. replay]), 601));
    }

    [Fact]
    public async Task SingleOutputServesOnlyHorizontalAndTurnsReplayOn()
    {
        // Single output, no go-live settings reported, and the replay buffer off.
        var peer = new Peer(dual: false, recording: null) { ReplayEnabled = false };
        await using (var connection = await StreamlabsConnection.ConnectAsync(peer.Pipe))
        {
            // Without Dual Output there is no vertical canvas to record.
            Assert.Equal(ObsPreparation.ManualRequired, await StreamlabsSetup.PrepareAsync(connection, backups, StreamlabsOutputOrientation.Vertical));
            // Horizontal only needs the replay buffer turned on.
            Assert.Equal(ObsPreparation.Ready, await StreamlabsSetup.PrepareAsync(connection, backups, StreamlabsOutputOrientation.Horizontal));
        }
        await peer.Serving.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(peer.ReplayEnabled);
        // Only the settings patch was written, so the refused vertical attempt changed nothing.
        Assert.Equal(["SettingsService.setSettingsPatch"], peer.Writes);
        using var backup = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(backups))));
        // The backup keeps the mode and the one value the patch replaced. Recording, which the
        // peer never reported, and the untouched highlighter are both null.
        Assert.Equal("""{"mode":"Simple","values":{"RecRB":false},"recording":null,"recordingPresent":true,"aiHighlighter":null}""", backup.RootElement.GetRawText());
    }

    [Fact]
    public async Task VerticalNeedsTheAiHighlighterOffWhileBothRecordingsCountAsHorizontal()
    {
        // Dual output with vertical recording and the AI highlighter on.
        var peer = new Peer(dual: true, recording: "vertical") { AiHighlighter = true };
        await using (var connection = await StreamlabsConnection.ConnectAsync(peer.Pipe))
        {
            // Vertical becomes ready once the highlighter is switched off, and that is the first
            // write.
            Assert.Equal(ObsPreparation.Ready, await StreamlabsSetup.PrepareAsync(connection, backups, StreamlabsOutputOrientation.Vertical));
            Assert.Equal(["HighlighterService.setAiHighlighter"], peer.Writes);
            // A recording setting of both satisfies horizontal without any further write.
            peer.Recording = "both";
            Assert.Equal(ObsPreparation.Ready, await StreamlabsSetup.PrepareAsync(connection, backups, StreamlabsOutputOrientation.Horizontal));
            // A replay running on the other display blocks the change that vertical would need.
            peer.VerticalReplay = "running";
            Assert.Equal(ObsPreparation.OutputsActive, await StreamlabsSetup.PrepareAsync(connection, backups, StreamlabsOutputOrientation.Vertical));
        }
        await peer.Serving.WaitAsync(TimeSpan.FromSeconds(5));
        // The later prepares added no writes, and the highlighter stays off.
        Assert.Equal(["HighlighterService.setAiHighlighter"], peer.Writes);
        Assert.False(peer.AiHighlighter);
    }

    /// <summary>Streamlabs Desktop's pipe answering from a few settings the test changes.</summary>
    sealed class Peer
    {
        public string Pipe { get; } = "slobs-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// setSettingsPatch flips this flag, so a later fetch reports replay as already on.
        /// </summary>
        public bool ReplayEnabled { get; set; } = true;
        public bool AiHighlighter { get; set; }
        /// <summary>
        /// When null, StreamSettingsService.state reports goLiveSettings as null.
        /// </summary>
        public string? Recording { get; set; }
        public string VerticalReplay { get; set; } = "offline";
        public List<string> Writes { get; } = [];
        public Task Serving { get; }

        public Peer(bool dual, string? recording)
        {
            Recording = recording;
            Serving = ServeAsync(dual);
        }

        /// <summary>
        /// Read calls return from the switch. Anything that falls past it is a write, recorded in
        /// order, and only the two known writes are accepted.
        /// </summary>
        object? Answer(string call, JsonElement args, bool dual)
        {
            var display = new { streaming = "offline", recording = "offline", replayBuffer = "offline", replayBufferTime = "1" };
            switch (call)
            {
                case "SettingsService.fetchSettingsFromObs":
                    // Simple mode at Small quality with a 20-second buffer; RecRB follows
                    // ReplayEnabled.
                    return Form([Value("Mode", "Simple"), Value("RecQuality", "Small"), Value("RecRB", ReplayEnabled), Value("RecRBTime", 20)]);
                case "StreamingService.getModel":
                    return new { dualOutputMode = dual, info = new { }, streamingStatus = "offline", recordingStatus = "offline", replayBufferStatus = "offline",
                        status = dual ? (object)new { horizontal = display, vertical = display with { replayBuffer = VerticalReplay } } : new { horizontal = display } };
                case "DualOutputService.state":
                    return new { dualOutputMode = dual, isLoading = false, videoSettings = new { activeDisplays = new { horizontal = true, vertical = dual },
                        horizontal = new { outputWidth = 1920, outputHeight = 1080 }, vertical = new { outputWidth = 1080, outputHeight = 1920 } } };
                case "StreamSettingsService.protectedModeEnabled":
                    return true;
                case "HighlighterService.state":
                    return new { useAiHighlighter = AiHighlighter };
                case "StreamSettingsService.state":
                    return new { goLiveSettings = Recording is null ? null : new { recording = Recording } };
            }
            Writes.Add(call);
            // The patch argument nests its values under Output, and RecRB there becomes the new
            // ReplayEnabled.
            if (call == "SettingsService.setSettingsPatch") ReplayEnabled = args[0].GetProperty("Output").GetProperty("RecRB").GetBoolean();
            else if (call == "HighlighterService.setAiHighlighter") AiHighlighter = args[0].GetBoolean();
            else throw new InvalidOperationException("Unexpected " + call);
            return null;
        }

        async Task ServeAsync(bool dual)
        {
            await using var server = new NamedPipeServerStream(Pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await server.WaitForConnectionAsync();
            using var reader = new StreamReader(server);
            // Reads one JSON request per line until the client closes the pipe, then completes
            // Serving.
            while (await reader.ReadLineAsync() is { } line)
            {
                var request = JsonDocument.Parse(line).RootElement;
                var parameters = request.GetProperty("params");
                // Calls are keyed as resource.method, the same form that Writes records.
                var result = Answer(parameters.GetProperty("resource").GetString() + "." + request.GetProperty("method").GetString(), parameters.GetProperty("args"), dual);
                // Each answer echoes the request id and ends with a newline.
                await server.WriteAsync((byte[])[.. JsonSerializer.SerializeToUtf8Bytes(new { jsonrpc = "2.0", id = request.GetProperty("id").GetInt64(), result }), (byte)'\n']);
            }
        }
    }
}
