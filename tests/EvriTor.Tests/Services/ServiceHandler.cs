/*
 * Provides an in-process HTTP handler for tests. Each request an HttpClient sends is captured as a
 * ServiceRequest, stored in Requests, and passed to the test's answer function, whose response is
 * returned directly. The Json helper builds JSON responses with web serializer defaults, matching
 * the camelCase property names the clients read.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace EvriTor.Tests.Services;

/// <summary>Answers a client's HTTP requests in-process from the test's own state and keeps every request it saw.</summary>
sealed class ServiceHandler(Func<ServiceRequest, HttpResponseMessage> answer) : HttpMessageHandler
{
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public List<ServiceRequest> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // The body is read into a string before the answer runs, so tests can inspect it
        // afterwards. A request without content is stored with an empty body.
        var seen = new ServiceRequest(request.Method, request.RequestUri!, request.Headers.Authorization?.ToString(),
            request.Content is null ? "" : await request.Content.ReadAsStringAsync(token), request.Headers);
        Requests.Add(seen);
        return answer(seen);
    }

    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value, Web), Encoding.UTF8, "application/json") };
}

sealed record ServiceRequest(HttpMethod Method, Uri Uri, string? Auth, string Body, System.Net.Http.Headers.HttpRequestHeaders Headers)
{
    public string Path => Uri.AbsolutePath;
    /// <summary>
    /// Parses Body again on each access. An empty body makes JsonDocument.Parse throw.
    /// </summary>
    public JsonElement Json => JsonDocument.Parse(Body).RootElement;
}
