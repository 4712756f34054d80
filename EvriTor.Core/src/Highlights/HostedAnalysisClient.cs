/*
 * Calls the hosted analysis service over HTTP to read the caller's allowance, submit an analysis
 * and poll its status. Every call goes through SendAsync, which attaches a freshly obtained bearer
 * token and the installation owner and limits both time and response size. SendAsync also turns
 * any unreadable or unexpected reply into one recovery error. GetAllowanceAsync or Validate then
 * checks each reply before returning it, so callers see only consistent values or an
 * AiAnalysisException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvriTor.Contracts;
namespace EvriTor.Core.Highlights;

/// <summary>HTTP adapter for the controlled Cloud Run service; requests are idempotent by a stable client request ID.</summary>
public sealed class HostedAnalysisClient : IHostedAnalysisClient
{
    /// <summary>
    /// Base address; its trailing slash lets relative paths such as v1/analyses resolve beneath it.
    /// </summary>
    public static readonly Uri Service = new("https://analysis-service.example/");

    private HttpClient http;

    /// <summary>
    /// Called before every request, so each request carries the token current at that moment.
    /// </summary>
    private Func<CancellationToken, Task<Accounts.BackendAccess>> access;

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public HostedAnalysisClient(HttpClient http, Func<CancellationToken, Task<Accounts.BackendAccess>> access)
    {
        this.http = http;
        this.access = access;
    }

    /// <summary>
    /// Normalizes any parsable GUID to the hyphenated form, so the 32-digit ids made locally
    /// compare equal to the ids the service echoes; anything else asks for a new analysis.
    /// </summary>
    private static string Id(string value) =>
        Guid.TryParse(value, out Guid id) ? id.ToString("D") : throw new AiAnalysisException("invalid_input", "Start a new recording analysis.");

    public async Task<Allowance> GetAllowanceAsync(string owner, CancellationToken token)
    {
        Allowance value = await SendAsync<Allowance>(owner, HttpMethod.Get, "v1/allowance", null, token);
        // The allowance must add up and reset within two days after server time: limit 10, used 3
        // and remaining 7 passes, while remaining 8 fails.
        if (value.Limit < 1 || value.Remaining < 0 || value.Used < 0 || value.Used + value.Remaining != value.Limit ||
            value.ResetsAt <= value.ServerTime || value.ResetsAt > value.ServerTime.AddDays(2) || string.IsNullOrWhiteSpace(value.AnalysisVersion))
            throw Invalid();
        return value;
    }

    public async Task<AnalysisStatus> SubmitAsync(string owner, AnalysisRequest request, CancellationToken token)
    {
        // Local limits are checked again before upload.
        AnalysisLimits.Validate(request);
        // Only duration, transcript, JPEGs, query and target length are sent, while motion, energy
        // and local candidates stay local; missing options send an empty query and 30 seconds.
        var payload = new SubmitAnalysis(request.Duration,
            request.Transcript.Select(p => new TranscriptPart(p.Start, p.End, p.Text)).ToArray(),
            request.Frames.Select(p => new AnalysisImage(p.Time, p.JpegBase64)).ToArray(),
            request.Options?.Query ?? string.Empty,
            request.Options?.TargetSeconds ?? 30);
        string id = Id(request.RequestId);
        return Validate(await SendAsync<AnalysisStatus>(owner, HttpMethod.Post, "v1/analyses",
            new AnalysisSubmission(id, payload, 1), token), id);
    }

    public async Task<AnalysisStatus> GetAsync(string owner, string id, CancellationToken token)
    {
        id = Id(id);
        return Validate(await SendAsync<AnalysisStatus>(owner, HttpMethod.Get, "v1/analyses/" + id, null, token), id);
    }

    private static AnalysisStatus Validate(AnalysisStatus value, string id)
    {
        // The reply must echo the same id and be in one of six known states, and a completed reply
        // must carry clips.
        if (value.RequestId != id || value.State is not ("reserved" or "dispatching" or "completed" or "rejected-before-paid" or "uncertain" or "expired") ||
            (value.State == "completed" && value.Clips is null)) throw Invalid();
        return value;
    }
    private static AiAnalysisException Invalid() => new("recovery_pending", "The analysis service returned an unexpected response. Resume to check the original request without submitting another analysis.", true);

    private async Task<T> SendAsync<T>(string owner, HttpMethod method, string path, object? body, CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 75-second limit covers token retrieval, sending and reading the body, and the
        // caller's token can still cancel sooner.
        timeout.CancelAfter(TimeSpan.FromSeconds(75));
        using HttpRequestMessage message = new(method, new Uri(Service, path));
        Accounts.BackendAccess auth = await access(timeout.Token);
        message.Headers.TryAddWithoutValidation("Authorization", "Bearer " + auth.IdToken);
        message.Headers.TryAddWithoutValidation("X-EvriTor-Installation", owner);
        if (body is not null) message.Content = JsonContent.Create(body, options: Json);
        using HttpResponseMessage response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using MemoryStream bounded = new();
        byte[] buffer = new byte[8192];
        // The body is read in 8 KiB chunks and rejected as invalid once it passes 128 KiB, so an
        // oversized reply is never fully buffered.
        for (int count, total = 0; (count = await stream.ReadAsync(buffer, timeout.Token)) > 0; ) {
            total += count; if (total > 128 * 1024) throw Invalid(); bounded.Write(buffer, 0, count); }
        byte[] bytes = bounded.ToArray();
        if (response.IsSuccessStatusCode)
        {
            // Parse failures become the recovery error, but cancellation still propagates.
            try { return JsonSerializer.Deserialize<T>(bytes, Json)!; }
            catch (Exception exception) when (exception is not OperationCanceledException) { throw Invalid(); }
        }
        try
        {
            ErrorEnvelope? problem = JsonSerializer.Deserialize<ErrorEnvelope>(bytes, Json);
            // A well-formed error envelope becomes an AiAnalysisException with its code and
            // message, and the final flag is true when Retry-After is given or the status is 429
            // or 503.
            if (ErrorEnvelope.IsValid(problem, response.StatusCode))
                throw new AiAnalysisException(problem!.Code, problem.Message, problem.RetryAfterSeconds is not null || response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable);
        }
        catch (AiAnalysisException) { throw; }
        catch (Exception exception) when (exception is not OperationCanceledException) { }
        // Any error body that is not a valid envelope ends in the same recovery error.
        throw Invalid();
    }
}

/// <summary>
/// Error body of the hosted service. It counts only on an error status, with a short code, a
/// message to show and, when given, a positive Retry-After in seconds.
/// </summary>
public sealed record ErrorEnvelope(string Code, string Message, int? RetryAfterSeconds = null)
{
    /// <summary>
    /// Code and message must both be non-blank, with the code up to 64 characters and the message
    /// up to 1000; a Retry-After of zero or less rejects the envelope.
    /// </summary>
    public static bool IsValid(ErrorEnvelope? value, HttpStatusCode status) =>
        value is not null && (int)status >= 400 &&
        !string.IsNullOrWhiteSpace(value.Code) && value.Code.Length <= 64 &&
        !string.IsNullOrWhiteSpace(value.Message) && value.Message.Length <= 1000 &&
        value.RetryAfterSeconds is null or > 0;
}
