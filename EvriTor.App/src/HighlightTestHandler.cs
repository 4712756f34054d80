/*
 * Answers every request in process, without sending it anywhere, with a fixed successful response.
 * It reads a JSON context embedded as text in the request body and returns one clip suggestion
 * built from that context's duration and query.
 */
using System.Net;
using System.Text.Json;

namespace EvriTor.App;

internal sealed class HighlightTestHandler : HttpMessageHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body must contain input[0].content[0].text holding a JSON string; a missing property
        // or index throws here.
        using var bodyJson = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
        var userText = bodyJson.RootElement
            .GetProperty("input")[0]
            .GetProperty("content")[0]
            .GetProperty("text")
            .GetString();

        using var context = JsonDocument.Parse(userText!);
        var duration = context.RootElement.GetProperty("duration").GetDouble();
        // The query is optional and defaults to empty, so the reason then ends with a trailing
        // space.
        var query = context.RootElement.TryGetProperty("query", out var queryProperty) ? queryProperty.GetString() : "";
        var suggestions = new[]
        {
            new
            {
                // The end is capped at thirty: a duration of 12.5 gives end 12.5, while 90 gives
                // 30.
                start = 0,
                end = Math.Min(30, duration),
                reason = $"Test fixture suggestion; no AI called. {query}"
            }
        };

        var response = JsonSerializer.Serialize(new
        {
            id = "test-response",
            status = "completed",
            usage = new { input_tokens = 0, output_tokens = 0 },
            output = new object[]
            {
                new
                {
                    type = "message",
                    content = new object[]
                    {
                        new
                        {
                            // The clips are serialized to a string inside the response JSON, so a
                            // reader must parse twice.
                            type = "output_text",
                            text = JsonSerializer.Serialize(new { clips = suggestions })
                        }
                    }
                }
            }
        });

        // The status is always OK and token usage is zero.
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(response)
        };
    }
}
