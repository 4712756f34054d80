/*
 * Holds at most one signed-in account session for the app. Sign-in posts to the account service,
 * pairs the returned 43-character token with a credential from the firebase client, validates both
 * and writes them through the session store before keeping them. Every operation that reads or
 * replaces the session waits on one semaphore, so restore, sign-in, checks, access requests and
 * sign-out run one at a time. CheckAsync re-reads the user from the service, refreshes the
 * credential and rewrites storage; its failures either mark the client offline or clear the
 * session. Most locked operations raise Changed when they finish, whether they succeeded or threw.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvriTor.Core.Accounts;

public sealed class AccountClient
{
    public static readonly Uri Service = new("https://accounts.example/");
    private readonly HttpClient http;
    private readonly IAccountSessionStore storage;
    private readonly FirebaseAuthClient firebase;
    /// <summary>
    /// Capacity of one, so a background check and a sign-out cannot interleave their writes to
    /// session and storage.
    /// </summary>
    private readonly SemaphoreSlim operation = new(1);
    private readonly TimeProvider time;
    /// <summary>
    /// Null when signed out; otherwise set from a restored session that passed ValidSession, a new
    /// sign-in, or a refresh of the current session.
    /// </summary>
    private AccountSession? session;

    public AccountClient(HttpClient http, IAccountSessionStore storage, FirebaseAuthClient firebase, TimeProvider? clock = null)
    {
        this.http = http;
        this.storage = storage;
        this.firebase = firebase;
        time = clock ?? TimeProvider.System;
    }

    public AccountUser? User => session?.User;
    /// <summary>
    /// Uses the injected clock, so access lapses at the stored expiry without any server call;
    /// CheckAsync's rewrite keeps ExpiresAt unchanged, so checks never extend it.
    /// </summary>
    public bool HasAccess => session != null && session.ExpiresAt > time.GetUtcNow();
    public bool IsOffline { get; private set; }
    public string? Notice { get; private set; }
    public event Action? Changed;

    public async Task RestoreAsync(CancellationToken token = default)
    {
        await operation.WaitAsync(token);
        try
        {
            AccountSession? restored;
            // A read failure of any kind leaves the stored data in place and the client signed
            // out, with a notice asking the user to sign in again.
            try { restored = await storage.ReadAsync(); }
            catch { Notice = "Your saved sign-in could not be opened. Please sign in again."; return; }
            if (restored is null) return;
            // A stored session with the wrong origin, a malformed token, a mismatched credential
            // or an expiry outside the next 30 days is deleted rather than used.
            if (!ValidSession(restored)) { await storage.ClearAsync(); return; }
            // The session is set before CheckAsync because the check reads the field; unavailable,
            // network or timeout failures keep it and mark the client offline, while an expired
            // session or signed_out is cleared inside CheckAsync and other errors propagate.
            session = restored; try { await CheckAsync(token); }
            catch (AccountException error) when (error.Code is "unavailable" or "network" or "timeout")
            { IsOffline = true; Notice = "Account service unavailable. Your local tools are available; AI needs an online account check."; }
        }
        finally { operation.Release(); Changed?.Invoke(); }
    }

    /// <summary>
    /// The result's first value says verification is still required and the second whether the
    /// service reported sending a verification message; a completed sign-in returns (false, false).
    /// </summary>
    public async Task<AccountResult> SignInAsync(string email, string password, bool register = false, string? displayName = null, CancellationToken token = default)
    {
        // Input is checked before waiting on the lock, so bad input fails without queuing; the
        // lowercased email is what is sent and later compared with the returned user.
        email = Email(email); ValidatePassword(password, register);
        if (register && (string.IsNullOrWhiteSpace(displayName) || displayName.Trim().Length > 80))
            throw new AccountException("input", "Enter a display name of 80 characters or fewer.");
        await operation.WaitAsync(token);
        try
        {
            // Only one account is held, so a second sign-in must follow SignOutAsync.
            if (session != null) throw new AccountException("signed_in", "Sign out before using another account.");
            object body = register ? new { email, password, displayName = displayName!.Trim() } : new { email, password };
            using var response = await RequestAsync(register ? "register" : "login", HttpMethod.Post, body, token: token);
            var root = response.RootElement;
            // A verification-required outcome returns before any token is read or stored, leaving
            // the client signed out.
            if (root.TryGetProperty("outcome", out var outcome) && outcome.GetString() == "verification_required")
                return new(true, root.TryGetProperty("verificationSent", out var sent) && sent.ValueKind == JsonValueKind.True);
            var user = ReadUser(root); var secret = root.GetProperty("token").GetString() ?? "";
            // The token must be exactly 43 URL-safe base64 characters, the same pattern
            // ValidSession enforces on restore.
            if (!Regex.IsMatch(secret, "^[A-Za-z0-9_-]{43}$")) throw InvalidResponse();
            FirebaseCredential credential;
            try { credential = await firebase.SignInAsync(email, password, token); }
            catch (Exception error) { await RevokeBestEffortAsync(secret); ExceptionDispatchInfo.Capture(error).Throw(); return default; }
            // The service's user must match the email used to sign in, and a firebase UID it
            // already knows must equal the credential's; either mismatch revokes the token and
            // fails.
            if (!string.Equals(user.Email, email, StringComparison.OrdinalIgnoreCase) ||
                (user.FirebaseUid != null && user.FirebaseUid != credential.Uid))
            { await RevokeBestEffortAsync(secret); throw InvalidResponse(); }
            user = user with { FirebaseUid = credential.Uid };
            // Expiry is set locally to 30 days from now, the upper bound ValidSession accepts, so
            // a restore passes the time check only until then.
            var next = new AccountSession(Service.AbsoluteUri, secret, user, time.GetUtcNow().AddDays(30), credential);
            if (!ValidSession(next)) throw InvalidResponse();
            // Storage is written before the field is set, so cancellation or a storage failure
            // revokes the server session and leaves the client signed out.
            try { token.ThrowIfCancellationRequested(); await storage.WriteAsync(next); }
            catch (OperationCanceledException) { await RevokeBestEffortAsync(secret); throw; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { await RevokeBestEffortAsync(secret); throw new AccountException("storage", "Windows could not securely save your sign-in. Check access to your app folder and try again."); }
            session = next; IsOffline = false; Notice = null; return new(false, false);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { throw InvalidResponse(); }
        finally { operation.Release(); Changed?.Invoke(); }
    }

    public async Task SendVerificationAsync(string email, string password, CancellationToken token = default)
    {
        email = Email(email); ValidatePassword(password, false);
        using var unused = await RequestAsync("verification", HttpMethod.Post, new { email, password }, token: token);
    }

    public async Task ResetPasswordAsync(string email, CancellationToken token = default)
    {
        email = Email(email);
        using var unused = await RequestAsync("password-reset", HttpMethod.Post, new { email }, token: token);
    }

    /// <summary>
    /// Throws whatever CheckAsync throws, so callers can use it as a gate before online features;
    /// success also refreshes and stores the credential.
    /// </summary>
    public async Task RequireOnlineAsync(CancellationToken token = default)
    {
        await operation.WaitAsync(token);
        try { await CheckAsync(token); }
        finally { operation.Release(); Changed?.Invoke(); }
    }

    public async Task<BackendAccess> GetBackendAccessAsync(CancellationToken token = default)
    {
        await operation.WaitAsync(token);
        // forBackend selects RefreshForBackendAsync; the null-forgiving accesses rely on
        // CheckAsync having thrown when no session is held.
        try { await CheckAsync(token, forBackend: true); return new(session!.User.UsageScope, session.Credential!.IdToken); }
        finally { operation.Release(); Changed?.Invoke(); }
    }

    public async Task<GatewayAccess> GetGatewayAccessAsync(CancellationToken token = default)
    {
        await operation.WaitAsync(token);
        // Returns the account service token itself rather than the firebase ID token.
        try { await CheckAsync(token); return new(session!.User.UsageScope, session.Token); }
        finally { operation.Release(); Changed?.Invoke(); }
    }

    public async Task<BackendAccess> GetReportingAccessAsync(CancellationToken token = default)
    {
        await operation.WaitAsync(token);
        try
        {
            // Unlike the other access methods, this skips the service's me check and only
            // refreshes the credential for backend use.
            var current = session;
            if (current == null || !HasAccess) throw new AccountException("signed_out", "Please sign in again to connect reports.");
            var credential = await firebase.RefreshForBackendAsync(current.Credential!, token);
            // A refresh yielding a different UID is rejected without clearing the session.
            if (credential.Uid != current.User.FirebaseUid) throw new AccountException("identity", "The reporting account changed. Please sign in again.");
            // Storage is rewritten only when the refreshed credential does not equal the current
            // one, and the field is replaced only after that write succeeds.
            if (credential != current.Credential)
            {
                var refreshed = current with { Credential = credential };
                try { token.ThrowIfCancellationRequested(); await storage.WriteAsync(refreshed); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                { throw new AccountException("storage", "Your sign-in could not be securely updated."); }
                session = refreshed;
            }
            return new(current.User.UsageScope, credential.IdToken);
        }
        finally { operation.Release(); }
    }

    /// <summary>
    /// Runs only while operation is held: fails fast on a locally expired session, fetches the
    /// current user, insists the id, email and any known firebase UID are unchanged, refreshes the
    /// credential and stores the result before replacing session.
    /// </summary>
    private async Task CheckAsync(CancellationToken token, bool forBackend = false)
    {
        var current = session;
        // An expired session is deleted and reported as signed_out without a network call.
        if (current == null || !HasAccess) { await ClearAsync(); throw new AccountException("signed_out", "Please sign in again to continue."); }
        // A signed_out code (a 401 while a token was sent) clears the session; any other
        // AccountException, including a user mismatch, marks the client offline; parse and storage
        // errors are rethrown as response or storage errors without either.
        try
        {
            using var response = await RequestAsync("me", HttpMethod.Get, null, current.Token, token);
            var user = ReadUser(response.RootElement);
            if (user.Id != current.User.Id || !string.Equals(user.Email, current.User.Email, StringComparison.OrdinalIgnoreCase) ||
                (user.FirebaseUid != null && user.FirebaseUid != current.User.FirebaseUid)) throw InvalidResponse();
            var credential = forBackend ? await firebase.RefreshForBackendAsync(current.Credential!, token) : await firebase.RefreshAsync(current.Credential!, user.Email, token);
            if (credential.Uid != current.User.FirebaseUid) throw InvalidResponse();
            // The stored UID is unchanged here, since the previous line proved the credential's
            // UID equal to it.
            var refreshed = current with { User = user with { FirebaseUid = credential.Uid }, Credential = credential };
            await storage.WriteAsync(refreshed); session = refreshed;
            IsOffline = false; Notice = null;
        }
        catch (AccountException error) when (error.Code == "signed_out") { await ClearAsync(); throw; }
        catch (AccountException) { IsOffline = true; throw; }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { throw InvalidResponse(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw new AccountException("storage", "Your sign-in could not be securely updated. Please try again."); }
    }

    public async Task SignOutAsync()
    {
        await operation.WaitAsync();
        try
        {
            var secret = session?.Token;
            // Clearing happens before revocation, so a failed revoke still leaves this PC signed
            // out; if clearing throws, revocation is not attempted.
            await ClearAsync();
            if (secret != null) await RevokeBestEffortAsync(secret);
        }
        finally { operation.Release(); Changed?.Invoke(); }
    }

    private async Task ClearAsync()
    {
        // In-memory state is reset before storage is cleared, so even when storage throws, the
        // client reports signed out for this run.
        session = null; IsOffline = false; Notice = null;
        try { await storage.ClearAsync(); }
        catch { throw new AccountException("storage", "Windows could not clear the saved session. Sign-out must be retried before closing the app."); }
    }

    private async Task RevokeBestEffortAsync(string secret)
    {
        // Swallows every failure and only sets a notice, so it can run on sign-out and on paths
        // that are already failing without replacing their error.
        try { using var _ = await RequestAsync("logout", HttpMethod.Post, new { }, secret); }
        catch { Notice = "Signed out on this PC. The server session could not be revoked and will expire automatically."; }
    }

    /// <summary>
    /// Requires the current service origin, a 43-character URL-safe token, a valid user whose
    /// firebase UID equals the credential's, bounded ID and refresh token lengths, and an expiry in
    /// (now, now + 30 days]. Example: a session written 31 days ago expired a day ago and fails.
    /// </summary>
    private bool ValidSession(AccountSession value) => value.Origin == Service.AbsoluteUri &&
        Regex.IsMatch(value.Token ?? "", "^[A-Za-z0-9_-]{43}$") && ValidUser(value.User) &&
        value.User.FirebaseUid != null && value.Credential != null && value.Credential.Uid == value.User.FirebaseUid &&
        value.Credential.IdToken?.Length is >= 10 and <= 16384 && value.Credential.RefreshToken?.Length is >= 10 and <= 4096 &&
        value.ExpiresAt > time.GetUtcNow() && value.ExpiresAt <= time.GetUtcNow().AddDays(30);
    /// <summary>
    /// A null firebase UID passes here, so service responses without one are accepted; ValidSession
    /// adds the non-null requirement for stored sessions.
    /// </summary>
    private static bool ValidUser(AccountUser? user) => user != null && !string.IsNullOrWhiteSpace(user.Id) && user.Id.Length <= 128 &&
        !string.IsNullOrWhiteSpace(user.Email) && user.Email.Length <= 254 && !string.IsNullOrWhiteSpace(user.DisplayName) && user.DisplayName.Length <= 80 &&
        (user.FirebaseUid == null || Regex.IsMatch(user.FirebaseUid, "^[A-Za-z0-9_-]{1,128}$"));
    /// <summary>
    /// Property names match case-insensitively; a missing user property throws
    /// KeyNotFoundException, which the callers' catch blocks turn into a response error.
    /// </summary>
    private static AccountUser ReadUser(JsonElement root) { var user = JsonSerializer.Deserialize<AccountUser>(root.GetProperty("user"), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); if (user == null || !ValidUser(user)) throw InvalidResponse(); return user; }
    private static string Email(string email) { email = email.Trim().ToLowerInvariant(); if (email.Length > 254 || !Regex.IsMatch(email, @"^\S+@[^\s@]+\.[^\s@]+$")) throw new AccountException("input", "Enter a valid email address."); return email; }
    /// <summary>
    /// The 256 limit counts UTF-8 bytes while the 12-character registration minimum counts chars,
    /// so 12 two-byte letters pass both checks at 24 bytes; sign-in only requires a non-empty
    /// password.
    /// </summary>
    private static void ValidatePassword(string password, bool register) { if (string.IsNullOrEmpty(password) || Encoding.UTF8.GetByteCount(password) > 256 || (register && password.Length < 12)) throw new AccountException("input", register ? "Use a password of at least 12 characters (at most 256 bytes)." : "Enter your password (at most 256 bytes)."); }
    private static AccountException InvalidResponse() => new("response", "The account service returned an unexpected response. Please try again.");
    /// <summary>
    /// Sends one request with a 15-second limit linked to the caller's token and returns the parsed
    /// body, which the caller must dispose.
    /// </summary>
    private async Task<JsonDocument> RequestAsync(string action, HttpMethod method, object? body, string? secret = null, CancellationToken token = default)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token); timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var request = new HttpRequestMessage(method, new Uri(Service, "api/auth/" + action)); request.Headers.Add("x-evritor-client", "desktop"); request.Headers.Add("x-evritor-edition", "core");
        if (secret != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        if (body != null) request.Content = JsonContent.Create(body);
        // Cancellation caused only by the 15-second timer becomes timeout while the caller's own
        // cancellation propagates; transport errors become network.
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                // A 401 means rejected credentials when no token was sent and a dead session when
                // one was; 429 and 409 have their own codes and every other failure status becomes
                // unavailable.
                var code = response.StatusCode == HttpStatusCode.Unauthorized ? (secret == null ? "credentials" : "signed_out") : response.StatusCode == HttpStatusCode.TooManyRequests ? "rate_limit" : response.StatusCode == HttpStatusCode.Conflict ? "conflict" : "unavailable";
                var message = response.StatusCode == HttpStatusCode.Unauthorized ? (secret == null ? "Email or password was not accepted." : "Your session has expired or was revoked. Please sign in again.") : response.StatusCode == HttpStatusCode.TooManyRequests ? "Too many account requests. Wait and try again later." : response.StatusCode == HttpStatusCode.Conflict ? "This account could not be created. Try signing in or resetting your password; new accounts may be temporarily unavailable." : "The account service is temporarily unavailable. Please try again shortly.";
                throw new AccountException(code, message);
            }
            // A 204 yields an empty object so callers can read it like any other body.
            if (response.StatusCode == HttpStatusCode.NoContent) return JsonDocument.Parse("{}");
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var bytes = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var read = await stream.ReadAsync(buffer, timeout.Token);
                if (read == 0) break;
                // With 4096-byte reads, four full reads reach exactly 16384 bytes and any further
                // data makes the response invalid.
                if (bytes.Length + read > 16384) throw InvalidResponse(); bytes.Write(buffer, 0, read);
            }
            return JsonDocument.Parse(bytes.ToArray());
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new AccountException("timeout", "The account request timed out. Please try again."); }
        catch (HttpRequestException) { throw new AccountException("network", "Couldn't reach the account service. Check your connection and try again."); }
        catch (JsonException) { throw InvalidResponse(); }
    }
}
