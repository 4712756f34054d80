/*
 * Drives AccountClient and FirebaseAuthClient, sharing one HttpClient, against a scripted handler
 * that plays both the account gateway on host accounts.example and the Firebase endpoints. The
 * handler's answers depend on fields the tests flip between calls. verified gates gateway login
 * and Firebase's emailVerified, unavailable makes every gateway call return 503, and sessions
 * holds the gateway tokens still valid. Each simulated app start builds a fresh client with
 * Client(), while the MemorySessionStore outlives those starts, so a later client restores what an
 * earlier one saved.
 */
using System.Net;
using System.Text.Json;
using EvriTor.Core.Accounts;
using static EvriTor.Tests.Services.ServiceHandler;

namespace EvriTor.Tests.Services;

/// <summary>AccountClient with FirebaseAuthClient on one HttpClient, as MainWindow builds them, against the account gateway and Firebase.</summary>
public sealed class AccountClientTests
{
    const string Email = "player@example.com", Password = "correct horse battery";
    /// <summary>
    /// Gateway tokens issued by login and not yet logged out. /api/auth/me accepts a bearer only if
    /// it is in this set, so clearing the set makes saved sessions look revoked.
    /// </summary>
    readonly HashSet<string> sessions = [];
    readonly MemorySessionStore store = new();
    readonly ServiceHandler service;
    /// <summary>
    /// Switches read by Answer on every request, so flipping them between calls changes what the
    /// same client sees next.
    /// </summary>
    bool verified, unavailable;
    /// <summary>
    /// Counts Firebase id tokens issued by sign-in and refresh: the first is id-token-1 and the
    /// next refresh yields id-token-2.
    /// </summary>
    int idTokens;

    public AccountClientTests() => service = new(Answer);

    AccountClient Client()
    {
        // Both clients share this HttpClient, so every gateway and Firebase request goes through
        // the one handler.
        var http = new HttpClient(service);
        return new(http, store, new FirebaseAuthClient(http, new("evritor-test-project", "test-api-key-0123456789")));
    }

    HttpResponseMessage Answer(ServiceRequest request)
    {
        var user = new { id = "gateway-1", email = Email, displayName = "Player One" };
        // Drops the "Bearer " prefix, leaving the token; null when the request carried no
        // Authorization header.
        var bearer = request.Auth?["Bearer ".Length..];
        // A gateway call gets 503 when unavailable is set or when its x-evritor-client header
        // lacks "desktop". Firebase hosts skip this check.
        if (request.Uri.Host == "accounts.example" && (unavailable || !request.Headers.GetValues("x-evritor-client").Contains("desktop")))
            return new(HttpStatusCode.ServiceUnavailable);
        switch (request.Path)
        {
            case "/api/auth/register":
                return Json(new { outcome = "verification_required", verificationSent = true });
            // Case order matters here. A wrong password gets 401 before verification is checked,
            // and only a right password on a verified account reaches the token case.
            case "/api/auth/login" when request.Json.GetProperty("password").GetString() != Password:
                return new(HttpStatusCode.Unauthorized);
            case "/api/auth/login" when !verified:
                return Json(new { outcome = "verification_required" });
            case "/api/auth/login":
                // A 32-hex-digit GUID padded with 'x' to 43 characters.
                var token = Guid.NewGuid().ToString("N").PadRight(43, 'x');
                sessions.Add(token);
                return Json(new { token, user });
            case "/api/auth/me":
                return sessions.Contains(bearer!) ? Json(new { user }) : new(HttpStatusCode.Unauthorized);
            case "/api/auth/logout":
                sessions.Remove(bearer!);
                return new(HttpStatusCode.NoContent);
            case "/v1/accounts:signInWithPassword":
                // An expiresIn of 60 seconds is the near-expiry token that the restart below
                // refreshes.
                return Json(new { localId = "firebase-1", idToken = "id-token-" + ++idTokens, refreshToken = "refresh-token-1", expiresIn = "60" });
            case "/v1/accounts:lookup":
                return Json(new { users = new[] { new { localId = "firebase-1", email = Email, emailVerified = verified } } });
            // Refresh is answered only for this exact form body; any other body falls through to
            // the exception.
            case "/v1/token" when request.Body == "grant_type=refresh_token&refresh_token=refresh-token-1":
                return Json(new { user_id = "firebase-1", id_token = "id-token-" + ++idTokens, refresh_token = "refresh-token-1", expires_in = "3600" });
        }
        // Unscripted requests fail the test instead of getting a default answer.
        throw new InvalidOperationException("Unexpected account request " + request.Uri);
    }

    [Fact]
    public async Task RegisterSignInRestoreAndSignOut()
    {
        var client = Client();
        Assert.Equal(new AccountResult(true, true), await client.SignInAsync(Email, Password, register: true, displayName: "Player One"));
        // The handler answers the wrong password with 401, which surfaces as AccountException code
        // "credentials".
        Assert.Equal("credentials", (await Assert.ThrowsAsync<AccountException>(() => client.SignInAsync(Email, "wrong password"))).Code);
        verified = true;

        // The script ignores the email, so this shows only that padded, mixed-case input is not
        // rejected before it is sent.
        Assert.Equal(new AccountResult(false), await client.SignInAsync(" Player@Example.com ", Password));
        // UsageScope is the Firebase localId, not the gateway's user id gateway-1.
        Assert.Equal(("firebase-1", true), (client.User!.UsageScope, client.HasAccess));

        // The next start restores the saved session: the gateway confirms it and the Firebase token, near expiry, is renewed.
        var restarted = Client();
        await restarted.RestoreAsync();
        var access = await restarted.GetBackendAccessAsync();
        // id-token-2 proves the restart refreshed: sign-in issued id-token-1 and the /v1/token
        // call issued the next one.
        Assert.Equal(("firebase-1", "id-token-2", false), (access.AccountId, access.IdToken, restarted.IsOffline));
        // The renewed token is also written back to the session store.
        Assert.Equal("id-token-2", (await store.ReadAsync())!.Credential.IdToken);

        await restarted.SignOutAsync();
        // Sign-out leaves no user and no stored session, and its /api/auth/logout call removed the
        // gateway token from sessions.
        Assert.Equal((null, null, 0), (restarted.User, await store.ReadAsync(), sessions.Count));
    }

    [Fact]
    public async Task RestoreKeepsTheSessionOfflineButDropsARevokedOne()
    {
        verified = true;
        await Client().SignInAsync(Email, Password);

        // With the gateway down, restore keeps the saved session, marks it offline and sets a
        // notice instead of signing out.
        unavailable = true;
        var offline = Client();
        await offline.RestoreAsync();
        Assert.Equal((true, true), (offline.IsOffline, offline.HasAccess));
        Assert.NotNull(offline.Notice);

        unavailable = false;
        // Emptying sessions makes /api/auth/me answer 401. Restore then throws "signed_out" and
        // clears the store.
        sessions.Clear();
        var revoked = Client();
        Assert.Equal("signed_out", (await Assert.ThrowsAsync<AccountException>(() => revoked.RestoreAsync())).Code);
        Assert.Equal((false, null), (revoked.HasAccess, await store.ReadAsync()));
    }
}

/// <summary>Keeps the session as JSON bytes, as the app's protected store does before encrypting them.</summary>
sealed class MemorySessionStore : IAccountSessionStore
{
    byte[]? saved;
    /// <summary>
    /// When nothing is saved, returns null forced through the non-nullable type. Otherwise each
    /// read deserializes a new object from the bytes.
    /// </summary>
    public Task<AccountSession> ReadAsync() => Task.FromResult(saved is null ? null! : JsonSerializer.Deserialize<AccountSession>(saved)!);
    /// <summary>
    /// Keeping bytes rather than the object makes these tests fail if AccountSession does not
    /// round-trip through System.Text.Json.
    /// </summary>
    public Task WriteAsync(AccountSession session) { saved = JsonSerializer.SerializeToUtf8Bytes(session); return Task.CompletedTask; }
    public Task ClearAsync() { saved = null; return Task.CompletedTask; }
}
