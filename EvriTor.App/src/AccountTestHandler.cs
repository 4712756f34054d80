/*
 * Stands in for the network behind an HttpClient, answering account calls by the ending of the
 * request path with fixed JSON or a bare status. Login returns 401 unless the request body
 * contains the fixture password. Logout, verification and password-reset calls get 204, and any
 * path not matched throws.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace EvriTor.App;

internal sealed class AccountTestHandler : HttpMessageHandler
{
protected override async Task<HttpResponseMessage> SendAsync(
HttpRequestMessage request,
CancellationToken token)
{
var path = request.RequestUri!.AbsolutePath;
object body;
// Suffixes are tried in order, and the first match wins.
if (path.EndsWith("register"))
body = new { outcome = "verification_required" };
else if (path.EndsWith("login"))
{
var requestBody = await request.Content!.ReadAsStringAsync(token);
// This is an ordinal substring search over the raw body, so the JSON is never parsed.
if (!requestBody.Contains("fixture-password", StringComparison.Ordinal))
return new HttpResponseMessage(HttpStatusCode.Unauthorized);
body = new
{
token = new string('a', 43),
user = new { id = "gateway-native", email = "native@example.com", displayName = "Native tester" },
};
}
else if (path.EndsWith("me"))
body = new { user = new { id = "gateway-native", email = "native@example.com", displayName = "Native tester" } };
else if (path.EndsWith("accounts:signInWithPassword"))
body = new { localId = "firebase-native", idToken = "native-id-token", refreshToken = "native-refresh-token", expiresIn = "3600" };
else if (path.EndsWith("accounts:lookup"))
body = new { users = new[] { new { localId = "firebase-native", email = "native@example.com", emailVerified = true } } };
else if (path.EndsWith("logout") ||
path.EndsWith("verification") ||
path.EndsWith("password-reset"))
{
// No body is attached to the 204 reply.
return new HttpResponseMessage(HttpStatusCode.NoContent);
}
else
throw new InvalidOperationException("Unexpected native account request.");

// Default serializer options keep the anonymous property names as written, for example localId and
// expiresIn.
return new HttpResponseMessage(HttpStatusCode.OK)
{
Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
};
}
}
