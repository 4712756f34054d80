/*
 * Signs in to Firebase Authentication with email and password, renews ID tokens when they are near
 * expiry, and checks that the account still has the expected email, is verified and is not
 * disabled. SignInAsync and RefreshAsync both end with VerifyAsync, while RefreshForBackendAsync
 * only renews. Every call goes through RequestAsync, which checks the configured key, applies a
 * 15-second timeout, caps replies at 32,768 bytes and maps failures to AccountException codes such
 * as "signed_out", "rate_limit", "timeout" and "network".
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvriTor.Core.Accounts;
public sealed partial class FirebaseAuthClient(
    HttpClient http,
    FirebaseClientConfiguration configuration,
    TimeProvider? clock = null)
{
    private readonly HttpClient http = http;
    private FirebaseClientConfiguration configuration = configuration;
    /// <summary>
    /// Expiry checks and computed expiry times read this clock; without one, the system clock is
    /// used.
    /// </summary>
    private readonly TimeProvider time = clock ?? TimeProvider.System;

    public async Task<FirebaseCredential> SignInAsync(string email, string password, CancellationToken token)
    {
        using var response = await RequestAsync(
            false,
            "accounts:signInWithPassword",
            new { email, password, returnSecureToken = true },
            token);
        var credential = ReadCredential(response.RootElement, false);
        await VerifyAsync(credential, email, token);
        return credential;
    }

    public async Task<FirebaseCredential> RefreshAsync(
        FirebaseCredential credential, string email, CancellationToken token)
    {
        credential = await RefreshForBackendAsync(credential, token);
        await VerifyAsync(credential, email, token);
        return credential;
    }

    public async Task<FirebaseCredential> RefreshForBackendAsync(
        FirebaseCredential credential, CancellationToken token)
    {
        // Renews only when the token expires within five minutes. A token expiring at 12:04 is
        // renewed when checked at 12:00, while one expiring at 12:06 is returned as is.
        if (credential.ExpiresAt <= time.GetUtcNow().AddMinutes(5))
        {
            using var refreshed = await RequestAsync(
                true, "token", new { refreshToken = credential.RefreshToken }, token);
            var next = ReadCredential(refreshed.RootElement, true);
            // A refresh that names a different user id is rejected as an invalid reply rather than
            // switching accounts.
            if (next.Uid != credential.Uid) throw InvalidResponse();
            credential = next;
        }
        return credential;
    }

    /// <summary>
    /// Requires exactly one user with the credential's uid and this email (case ignored) who is
    /// verified and not disabled. A missing "disabled" field counts as enabled.
    /// </summary>
    private async Task VerifyAsync(
        FirebaseCredential credential, string email, CancellationToken token)
    {
        using var response = await RequestAsync(false, "accounts:lookup", new { idToken = credential.IdToken }, token);
        try
        {
            var users = response.RootElement.GetProperty("users");
            if (users.GetArrayLength() != 1) throw InvalidResponse();
            var user = users[0];
            if (user.GetProperty("localId").GetString() != credential.Uid ||
                !string.Equals(user.GetProperty("email").GetString(), email,
                    StringComparison.OrdinalIgnoreCase) ||
                !user.GetProperty("emailVerified").GetBoolean() ||
                (user.TryGetProperty("disabled", out var disabled) && disabled.GetBoolean()))
            {
                throw new AccountException("signed_out", "This account is no longer available or verified. Please sign in again.");
            }
        }
        catch (Exception ex) when (
            ex is JsonException or InvalidOperationException or
            KeyNotFoundException)
        {
            throw InvalidResponse();
        }
    }

    /// <summary>
    /// Sign-in replies name their fields localId, idToken, refreshToken and expiresIn; token
    /// refresh replies use user_id, id_token, refresh_token and expires_in. The lifetime arrives
    /// as a string of seconds and is counted from now.
    /// </summary>
    private FirebaseCredential ReadCredential(JsonElement root, bool refresh)
    {
        try
        {
            var uid = root.GetProperty(refresh ? "user_id" : "localId").GetString();
            var idToken = root.GetProperty(refresh ? "id_token" : "idToken").GetString();
            var refreshToken = root.GetProperty(refresh ? "refresh_token" : "refreshToken").GetString();
            // The lifetime must parse as a positive integer. "3600" gives an expiry one hour after
            // now by this class's clock, while "0" or "abc" fails.
            if (string.IsNullOrEmpty(uid) || string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(refreshToken) ||
                !int.TryParse(root.GetProperty(refresh ? "expires_in" : "expiresIn").GetString(), out var seconds) ||
                seconds <= 0)
                throw InvalidResponse();
            return new FirebaseCredential(uid, idToken, refreshToken, time.GetUtcNow().AddSeconds(seconds));
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException)
        {
            throw InvalidResponse();
        }
    }

    private static AccountException InvalidResponse() => new(
        "response", "Firebase returned an unexpected account response. Please sign in again.");

    private async Task<JsonDocument> RequestAsync(
        bool refresh, string action, object body, CancellationToken token)
    {
        var key = configuration.ApiKey;
        // Fails before any network call when the project id equals the literal checked here, or
        // the key is not 20 to 100 letters, digits, '_' or '-'.
        if (configuration.ProjectId == "your-firebase-project-id" ||
            key == null || !Regex.IsMatch(key, "^[A-Za-z0-9_-]{20,100}$"))
        {
            throw new AccountException("configuration", "This build is missing its Firebase account configuration.");
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        // Refresh posts a form-encoded refresh grant to the secure-token endpoint; every other
        // action posts JSON to the identity endpoint.
        var endpoint = refresh
            ? "https://securetoken.googleapis.com/v1/"
            : "https://identitytoolkit.googleapis.com/v1/";
        using var request = new HttpRequestMessage(
            HttpMethod.Post, endpoint + action + "?key=" + Uri.EscapeDataString(key));
        // The refresh token is read back out of the anonymous body by serializing it, so the
        // refreshToken property name must match what RefreshForBackendAsync passes.
        request.Content = refresh
            ? new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] =
                    JsonSerializer.SerializeToElement(body).GetProperty("refreshToken").GetString()!
            })
            : JsonContent.Create(body);
        try
        {
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                // 400 and 401 mean the password or refresh token was refused, so the user must
                // sign in again. 429 is rate limiting, and anything else counts as unavailable.
                var signedOut = response.StatusCode is
                    HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized;
                throw new AccountException(
                    signedOut ? "signed_out"
                        : response.StatusCode == HttpStatusCode.TooManyRequests ? "rate_limit" : "unavailable",
                    signedOut
                        ? "Your Firebase sign-in could not be renewed. Please sign in again."
                        : "Firebase account access is temporarily unavailable. Please try again later.");
            }
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var bytes = new MemoryStream();
            var buffer = new byte[4096];
            int count;
            // Checking the running total before each write stops at 32,768 bytes. For example,
            // 30,000 bytes held plus a 4,096-byte chunk exceeds the cap.
            while ((count = await stream.ReadAsync(buffer, timeout.Token)) != 0)
            {
                if (bytes.Length + count > 32_768) throw InvalidResponse();
                bytes.Write(buffer, 0, count);
            }
            return JsonDocument.Parse(bytes.ToArray());
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new AccountException("timeout", "The Firebase account check timed out. Please try again.");
        }
        catch (HttpRequestException)
        { throw new AccountException("network", "Couldn't reach Firebase. Check your connection and try again."); }
        catch (IOException)
        { throw new AccountException("network", "The Firebase connection was interrupted. Try again."); }
        catch (JsonException) { throw InvalidResponse(); }
    }
}
