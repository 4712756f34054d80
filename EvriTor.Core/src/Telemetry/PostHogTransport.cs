/*
 * Sends one telemetry event to a PostHog ingestion origin as a JSON POST and turns the HTTP reply
 * into a TelemetryDelivery. The constructor checks the origin and token once and fixes the capture
 * endpoint. SendAsync then reuses the injected HttpClient for each call and limits each request to
 * two seconds on top of the caller's token.
 */
namespace EvriTor.Core.Telemetry;

using System.Net.Http.Json;

public sealed class PostHogTransport : ITelemetryTransport
{
   private readonly HttpClient http;
   private readonly Uri endpoint;
   private readonly string projectToken;
   public PostHogTransport(HttpClient http, Uri host, string projectToken)
   {
      if (host.Scheme != Uri.UriSchemeHttps || host.AbsolutePath != "/" ||
         !string.IsNullOrEmpty(host.UserInfo) || !string.IsNullOrEmpty(host.Query) || !string.IsNullOrEmpty(host.Fragment))
         throw new ArgumentException("Use the confirmed HTTPS ingestion origin.", nameof(host));
      if (string.IsNullOrWhiteSpace(projectToken) || projectToken.StartsWith("phx_", StringComparison.Ordinal))
         throw new ArgumentException("A PostHog project token is required.", nameof(projectToken));
      this.http = http;
      endpoint = new Uri(host, "/i/v0/e/");
      this.projectToken = projectToken;
   }
   public async Task<TelemetryDelivery> SendAsync(TelemetryEvent item, CancellationToken cancellationToken)
   {
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      timeout.CancelAfter(TimeSpan.FromSeconds(2));
      using var response = await http.PostAsJsonAsync(
         endpoint,
         new { api_key = projectToken, @event = item.Name, distinct_id = item.AccountId, timestamp = item.Timestamp.ToUniversalTime().ToString("O"), uuid = item.Id, properties = item.Properties },
         timeout.Token);
      // Codes 200 to 202 and 204 count as accepted. Any other code becomes failure text, so 404
      // gives "http_404".
      var success = response.StatusCode is >= System.Net.HttpStatusCode.OK and <= System.Net.HttpStatusCode.Accepted
         or System.Net.HttpStatusCode.NoContent;
      return new TelemetryDelivery(success, success ? null : "http_" + (int)response.StatusCode);
   }
}
