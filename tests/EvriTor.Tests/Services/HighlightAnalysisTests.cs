/*
 * Tests the highlight services with scripted HTTP. LocalAnalysisService calls the Responses API
 * through OpenAiHighlightAnalyzer and records attempts in AnalysisStore. HostedAnalysisService
 * submits to a backend through HostedAnalysisClient and polls for the result. HighlightWorkflow
 * imports a real video and cuts it with ffmpeg. All tests share one TelemetryStore, so limit and
 * clip events can be read back. Each request holds two transcript segments, and the query word
 * picks which one yields a clip.
 */
using System.Net;
using System.Text.Json;
using EvriTor.Contracts;
using EvriTor.Core.Accounts;
using EvriTor.Core.Clips;
using EvriTor.Core.Highlights;
using EvriTor.Core.Media;
using EvriTor.Core.Speech;
using EvriTor.Core.Telemetry;
using static EvriTor.Tests.Services.ServiceHandler;

namespace EvriTor.Tests.Services;

/// <summary>The analysis services as MainWindow builds them: LocalAnalysisService over OpenAiHighlightAnalyzer in test runs, HostedAnalysisService over HostedAnalysisClient otherwise.</summary>
public sealed class HighlightAnalysisTests : IDisposable
{
    const string Owner = "firebase-1";
    readonly string directory = Directory.CreateTempSubdirectory("evritor-analysis-").FullName;
    /// <summary>
    /// Telemetry database in the temp directory; tests read recorded events back from it.
    /// </summary>
    readonly TelemetryStore receipts;
    readonly ProductTelemetry telemetry;

    public HighlightAnalysisTests()
    {
        receipts = new(Path.Combine(directory, "telemetry.sqlite"));
        var identity = new TelemetryIdentitySource();
        // The owner identity is set, so telemetry events are recorded.
        identity.Set(new(Owner, true));
        telemetry = new(receipts, identity, "1.0.0");
    }

    public void Dispose() => Directory.Delete(directory, true);

    string Library => Path.Combine(directory, "library.sqlite");

    /// <summary>
    /// Each call gets a fresh request id. The segments at 10–14 s and 60–62 s hold the text that
    /// the query is matched against.
    /// </summary>
    static AnalysisRequest Request(string query) => new(Guid.NewGuid().ToString("N"), 90,
        [new(10, 14, "what a clutch play"), new(60, 62, "good game everyone")], [], [], new(query, 30), "source-hash");

    /// <summary>
    /// Counts daily-limit events recorded so far.
    /// </summary>
    int LimitEvents => receipts.Events().Count(item => item.Name == "analysis_limit_reached");

    /// <summary>Answers the Responses API with one clip around each transcript segment that holds the query.</summary>
    static HttpResponseMessage OpenAi(ServiceRequest request)
    {
        Assert.Equal(("https://api.openai.com/v1/responses", "Bearer test-key"), (request.Uri.ToString(), request.Auth));
        // The analyzer's input is a JSON string inside the first message's first content part, and
        // parsing it gives the query and the segments.
        using var input = JsonDocument.Parse(request.Json.GetProperty("input")[0].GetProperty("content")[0].GetProperty("text").GetString()!);
        var query = input.RootElement.GetProperty("query").GetString()!;
        // A clip spans 2 s before the segment start to 28 s after it, so a segment at 10 gives
        // 8–38.
        var clips = input.RootElement.GetProperty("segments").EnumerateArray()
            .Where(segment => segment.GetProperty("Text").GetString()!.Contains(query))
            .Select(segment => new { start = segment.GetProperty("Start").GetDouble() - 2, end = segment.GetProperty("Start").GetDouble() + 28, reason = "Mentions " + query })
            .ToArray();
        // The clips travel as serialized text inside an output_text item.
        var text = JsonSerializer.Serialize(new { clips });
        return Json(new { id = "response-1", status = "completed", usage = new { input_tokens = 100, output_tokens = 20 },
            output = new[] { new { type = "message", content = new[] { new { type = "output_text", text } } } } });
    }

    [Fact]
    public async Task LocalAnalysisIsStoredReusedAndLimitedPerDay()
    {
        var openAi = new ServiceHandler(OpenAi);
        var store = new AnalysisStore(Library);
        store.Initialize(recoverInterrupted: true);
        int authorized = 0;
        // authorized counts calls to the last delegate. It stays at 1 after the stored answer
        // below, so the delegate runs only when a request is sent.
        var analysis = new LocalAnalysisService(store, new OpenAiHighlightAnalyzer(new HttpClient(openAi), () => "test-key"), () => Owner,
            telemetry, _ => { authorized++; return Task.CompletedTask; });

        var request = Request("clutch");
        // "clutch" matches only the segment at 10, which gives one clip, 8–38.
        Assert.Equal([new SuggestedClip(8, 38, "Mentions clutch")], await analysis.AnalyzeAsync(request, default));
        // The same evidence under a new request id is answered from the store and spends nothing.
        Assert.Equal([new SuggestedClip(8, 38, "Mentions clutch")], await analysis.AnalyzeAsync(request with { RequestId = Guid.NewGuid().ToString("N") }, default));
        // One model call and one authorization, with one of three daily uses spent.
        Assert.Equal((2, 1, 1), (analysis.Remaining, openAi.Requests.Count, authorized));

        await analysis.AnalyzeAsync(Request("good"), default);
        await analysis.AnalyzeAsync(Request("game"), default);
        // The fourth distinct analysis is refused without a request: daily_limit, not billed, no
        // fourth call, and one limit event.
        var limited = await Assert.ThrowsAsync<AiAnalysisException>(() => analysis.AnalyzeAsync(Request("play"), default));
        Assert.Equal(("daily_limit", false, 0, 3, 1), (limited.Code, limited.MayHaveBeenBilled, analysis.Remaining, openAi.Requests.Count, LimitEvents));
    }

    [Fact]
    public async Task LocalFailureAfterDispatchNeedsConfirmationBeforeAnotherUse()
    {
        var status = HttpStatusCode.InternalServerError;
        // Starts at 500, so the first dispatch fails after reaching the service.
        var openAi = new ServiceHandler(request => status == HttpStatusCode.OK ? OpenAi(request) : Json(new { error = new { code = "server_error" } }, status));
        var store = new AnalysisStore(Library);
        store.Initialize();
        var analysis = new LocalAnalysisService(store, new OpenAiHighlightAnalyzer(new HttpClient(openAi), () => "test-key"), () => Owner);

        var request = Request("clutch");
        var uncertain = await Assert.ThrowsAsync<AiAnalysisException>(() => analysis.AnalyzeAsync(request, default));
        // A failure after dispatch is "uncertain" and may have been billed, so it still counts and
        // 2 uses remain.
        Assert.Equal(("uncertain", true, 2), (uncertain.Code, uncertain.MayHaveBeenBilled, analysis.Remaining));
        var again = request with { RequestId = Guid.NewGuid().ToString("N") };
        // The same evidence under a new id is refused until the retry is confirmed.
        Assert.Equal("retry_confirmation", (await Assert.ThrowsAsync<AiAnalysisException>(() => analysis.AnalyzeAsync(again, default))).Code);

        status = HttpStatusCode.OK;
        // The confirmed retry dispatches again and is counted: 1 use left after two model calls.
        Assert.Single(await analysis.AnalyzeAsync(again with { RetryConfirmed = true }, default));
        Assert.Equal((1, 2), (analysis.Remaining, openAi.Requests.Count));
    }

    [Fact]
    public async Task HostedAnalysisIsPolledStoredAndItsDailyLimitShown()
    {
        var analyses = new Dictionary<string, SubmitAnalysis>();
        int used = 0;
        var service = new ServiceHandler(request =>
        {
            // Every hosted call carries the id token and the owner in X-EvriTor-Installation.
            Assert.Equal(("Bearer id-token", Owner), (request.Auth, request.Headers.GetValues("X-EvriTor-Installation").Single()));
            var now = DateTimeOffset.UtcNow;
            // The allowance is three a day minus submissions so far, resetting at the start of the
            // next day.
            if (request.Path == "/v1/allowance")
                return Json(new Allowance(3 - used, now.Date.AddDays(1), true, "", 3, used, now, "luna-full-transcript-v1"));
            // After one submission, each later POST is refused with daily_limit.
            if (request.Method == HttpMethod.Post && used == 1)
                return Json(new ErrorEnvelope("daily_limit", "Today's analyses are used."), HttpStatusCode.Forbidden);
            if (request.Method == HttpMethod.Post)
            {
                var submission = JsonSerializer.Deserialize<AnalysisSubmission>(request.Body, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
                analyses[submission.RequestId] = submission.Input;
                used++;
                // Submission answers "dispatching", so the clips come only from a status poll.
                return Json(new AnalysisStatus(submission.RequestId, "dispatching"));
            }
            // A status poll ends in the request id. Its answer starts a 30 s clip at the first
            // segment, so 10 gives 10–40.
            var id = request.Uri.Segments[^1];
            var part = analyses[id].Transcript[0];
            return Json(new AnalysisStatus(id, "completed", [new(part.Start, part.Start + 30, "Hosted: " + part.Text)]));
        });
        var store = new HostedAnalysisStore(Library);
        store.Initialize();
        var analysis = new HostedAnalysisService(store, new HostedAnalysisClient(new HttpClient(service), _ => Task.FromResult(new BackendAccess(Owner, "id-token"))),
            () => Owner, telemetry);

        // A hyphenated "D" GUID replaces the default id.
        var request = Request("clutch") with { RequestId = Guid.NewGuid().ToString("D") };
        Assert.Equal([new SuggestedClip(10, 40, "Hosted: what a clutch play")], await analysis.AnalyzeAsync(request, default));
        // Remaining can be 2 only if the allowance was read after the submission. With that read,
        // the POST and one poll, there are three requests.
        Assert.Equal(((int?)2, 3), (analysis.Remaining, service.Requests.Count));
        // A completed request is answered from the store without asking the service again.
        Assert.Single(await analysis.AnalyzeAsync(request, default));
        // The count is unchanged, so the stored answer needed no allowance or status call.
        Assert.Equal(3, service.Requests.Count);

        var limited = await Assert.ThrowsAsync<AiAnalysisException>(() => analysis.AnalyzeAsync(Request("good") with { RequestId = Guid.NewGuid().ToString("D") }, default));
        // The service's message becomes the exception message, and the limit is recorded once.
        Assert.Equal(("daily_limit", "Today's analyses are used.", 1), (limited.Code, limited.Message, LimitEvents));
    }

    [Fact]
    public async Task AnImportedRecordingRangeIsSavedToTheLibraryWhileTheFileIsUnchanged()
    {
        // The tools folder as MediaTools installs it, holding the machine's ffmpeg.
        var tools = Path.Combine(directory, "Tools", "ffmpeg-8.0.1-essentials_build");
        Directory.CreateDirectory(tools);
        // The links point at the machine's /usr/bin ffmpeg and ffprobe.
        File.CreateSymbolicLink(Path.Combine(tools, "ffmpeg.exe"), "/usr/bin/ffmpeg");
        File.CreateSymbolicLink(Path.Combine(tools, "ffprobe.exe"), "/usr/bin/ffprobe");
        File.WriteAllText(Path.Combine(tools, "verified.txt"), "");
        var media = new MediaTools(Path.Combine(directory, "Tools"), null);
        // The clip template's duration is raised from 3 to 4 seconds.
        var video = await TestMedia.VideoAsync(Path.Combine(directory, "session.mp4"), TestMedia.Clip.Replace("duration=3", "duration=4"), media.Ffmpeg);
        var clips = new ClipStore(Library);
        clips.Initialize();
        var workflow = new HighlightWorkflow(clips, media, new Transcription(new SpeechTools(directory), media, clips, Path.Combine(directory, "SpeechWork")),
            Path.Combine(directory, "AnalysisWork"), Path.Combine(directory, "Library"), telemetry);

        var recording = await workflow.ImportAsync(video, default);
        Assert.Equal(recording, Assert.Single(clips.Recordings()));
        // Saving cuts seconds 1 to 3 from the imported file.
        var clip = await workflow.SaveAsync(recording, new SuggestedClip(1, 3, "Mentions clutch"), default);
        Assert.Equal(("ready", "highlight", video), (clip.Status, clip.Trigger, clip.SourcePath));
        // The cut lasts about 2 seconds, within 0.2 s either way.
        Assert.InRange((await new MediaProcessor(media.Ffmpeg, media.Ffprobe).ProbeAsync(clip.FilePath)).Duration, 1.8, 2.2);
        Assert.Equal("recording_highlights", receipts.Events().Single(item => item.Name == "clip_created").Properties["feature"]?.ToString());

        // Appending bytes changes the file, so a second save from the same import is refused and
        // the library keeps only the first clip.
        await File.AppendAllTextAsync(video, "edited");
        var changed = await Assert.ThrowsAsync<IOException>(() => workflow.SaveAsync(recording, new SuggestedClip(1, 3, "Mentions clutch"), default));
        Assert.Equal(("The recording changed. Analyze it again before saving.", clip), (changed.Message, Assert.Single(clips.List())));
    }
}
