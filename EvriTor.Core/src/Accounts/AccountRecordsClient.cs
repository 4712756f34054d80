/*
 * Sends the signed-in account's clip ratings and feedback reports to a hosted HTTP service, and
 * keeps a local SQLite table of feedback drafts, unsent reports and sent reports.
 * AccountRecordsClient routes every call through SendAsync. SendAsync fetches backend access,
 * stops if the signed-in account differs from the owner the caller passed, attaches a bearer token
 * and turns each failure into an AccountRecordsException. FeedbackReports keeps one draft per
 * account. When sending, it claims a submission id in an 'unsent' row before the network call, so
 * a repeated send reuses that id. Only after the service accepts does it mark the row sent and
 * drop the account's drafts and other unsent rows.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

using EvriTor.Contracts;
using EvriTor.Core.Highlights;
using Microsoft.Data.Sqlite;

namespace EvriTor.Core.Accounts;

public sealed class AccountRecordsClient(HttpClient http, Func<CancellationToken, Task<BackendAccess>> access) : IAccountRecordsClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, for both request
    /// bodies and replies.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Normalizes a GUID-shaped id to lowercase hyphenated form, or returns null when it does not
    /// parse. For example, "{6F9619FF-8B86-D011-B42D-00C04FC964FF}" becomes
    /// "6f9619ff-8b86-d011-b42d-00c04fc964ff".
    /// </summary>
    public static string? RemoteId(string clipId) =>
        Guid.TryParse(clipId, out var id) ? id.ToString("D") : null;

    /// <summary>
    /// The four public calls differ only in verb, path and body. Ids are interpolated into the path
    /// as given, without escaping.
    /// </summary>
    public Task<ClipRating> GetRatingAsync(
        string owner, string clipId, CancellationToken token) =>
        SendAsync<ClipRating>(
            owner,
            HttpMethod.Get,
            $"v1/clip-ratings/{clipId}",
            null,
            token);

    public Task<ClipRating> PutRatingAsync(
        string owner,
        string clipId,
        RatingMutation mutation,
        CancellationToken token) =>
        SendAsync<ClipRating>(
            owner,
            HttpMethod.Put,
            $"v1/clip-ratings/{clipId}",
            mutation,
            token);

    /// <summary>
    /// PUT to a caller-chosen submission id means a repeated send of the same report targets the
    /// same resource; FeedbackReports reuses its claimed id for this.
    /// </summary>
    public Task<FeedbackReceipt> PutFeedbackAsync(
        string owner,
        string submissionId,
        SubmitFeedback report,
        CancellationToken token) =>
        SendAsync<FeedbackReceipt>(
            owner,
            HttpMethod.Put,
            $"v1/feedback/{submissionId}",
            report,
            token);

    public Task<FeedbackReceipt> DeleteFeedbackAsync(
        string owner,
        string submissionId,
        CancellationToken token) =>
        SendAsync<FeedbackReceipt>(
            owner,
            HttpMethod.Delete,
            $"v1/feedback/{submissionId}",
            null,
            token);

    /// <summary>
    /// Every outcome is either a deserialized T or an AccountRecordsException that carries a code,
    /// an HTTP-style status and text the caller can show.
    /// </summary>
    async Task<T> SendAsync<T>(
        string owner, HttpMethod method, string path, object? body, CancellationToken token)
    {
        BackendAccess current;
        // A failure to obtain access becomes status 401 with the account error's code prefixed;
        // for example, "signed_out" becomes "account_signed_out".
        try { current = await access(token); }
        catch (AccountException e)
        { throw new AccountRecordsException($"account_{e.Code}", 401, e.Message); }
        // Stops one account's records from being written with another account's token when the
        // sign-in changed between the caller reading owner and this call.
        if (current.AccountId != owner) throw new AccountRecordsException(
            "account_changed", 401, "The signed-in account changed.");
        // The linked source fires after 20 seconds or when the caller cancels. The final catch
        // tells these apart by checking the caller's own token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var message = new HttpRequestMessage(method, new Uri(HostedAnalysisClient.Service, path));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.IdToken);
        if (body is not null) message.Content = JsonContent.Create(body, options: Json);
        try
        {
            using var response = await http.SendAsync(message, timeout.Token);
            var bytes = await response.Content.ReadAsByteArrayAsync(timeout.Token);
            // Replies over 65,536 bytes are rejected with status 502, whether the HTTP status was
            // a success or not.
            if (bytes.Length > 65_536) throw new AccountRecordsException(
                "invalid_response", 502, "The service returned an unexpected response.");
            if (!response.IsSuccessStatusCode)
            {
                ApiError? error = null;
                // An error body that is not JSON leaves error null, so the code falls back to
                // "http_" plus the status, such as "http_503".
                try { error = JsonSerializer.Deserialize<ApiError>(bytes, Json); }
                catch (JsonException) { }
                var status = (int)response.StatusCode;
                var code = error?.Code ?? "http_" + status;
                // 401 or 403 asks for a new sign-in, 429 asks the user to wait, and any 500 or
                // above reports the service as unavailable. Other statuses, such as 400 or 404,
                // get the generic text.
                var guidance = status switch
                {
                    401 or 403 => "Sign in again to sync with your account.",
                    429 => "The service is busy. Try again in a minute.",
                    >= 500 => "EvriTor's service is temporarily unavailable.",
                    _ => "The service couldn't accept this request.",
                };
                // The error body's CurrentRating, when present, travels with the exception.
                throw new AccountRecordsException(code, status, guidance, error?.CurrentRating);
            }
            // A JSON "null" reply deserializes to null and is treated as an invalid response.
            return JsonSerializer.Deserialize<T>(bytes, Json)
                ?? throw new AccountRecordsException("invalid_response", 502,
                    "The service returned an unexpected response.");
        }
        catch (Exception e) when (e is HttpRequestException or IOException or JsonException
            || e is OperationCanceledException && !token.IsCancellationRequested)
        { throw new AccountRecordsException("offline", 0, "Couldn't reach EvriTor's service."); }
    }
}

public sealed record FeedbackDraft(string Category, string Description, bool MayContact);
/// <summary>
/// AcceptedAt is parsed back from the round-trip ("O") text that SendAsync stores.
/// </summary>
public sealed record SentReport(string Id, string Category, DateTimeOffset AcceptedAt);

/// <summary>
/// Each method opens and disposes its own connection, so no connection is shared between calls.
/// Initialize must run first so the table exists. With a null client, only SendAsync and
/// DeleteAsync fail.
/// </summary>
public sealed class FeedbackReports(string databasePath, IAccountRecordsClient? client)
{
    /// <summary>
    /// Validate accepts only these exact lowercase values.
    /// </summary>
    public static readonly string[] Categories = ["bug", "feature", "support", "other"];

    SqliteConnection Open()
    {
        // The folder is created first because opening can create a missing database file but not a
        // missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        // With pooling off, disposing a connection actually closes the database file.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Pooling = false,
        }.ToString());
        connection.Open();
        return connection;
    }

    public void Initialize()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // seq gives insertion order. id stays NULL for drafts, and UNIQUE allows many NULLs. The
        // partial unique index allows at most one draft per account, and SaveDraft's ON CONFLICT
        // targets it.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS feedback_reports (seq INTEGER PRIMARY KEY, account TEXT NOT NULL, id TEXT UNIQUE, state TEXT NOT NULL,
                category TEXT NOT NULL, description TEXT NOT NULL, may_contact INTEGER NOT NULL, app_version TEXT NOT NULL, accepted_at TEXT);
            CREATE UNIQUE INDEX IF NOT EXISTS feedback_draft ON feedback_reports(account) WHERE state='draft';
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Every query is scoped to one account through $account. Callers add their other parameters to
    /// the returned command and dispose it.
    /// </summary>
    static SqliteCommand Command(SqliteConnection connection, string sql, string account)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$account", account);
        return command;
    }

    public FeedbackDraft? Draft(string account)
    {
        using var connection = Open();
        // Returns the account's draft if there is one, otherwise the newest unsent report, so the
        // text of a failed send shows up again. state='draft' evaluates to 1 for the draft row,
        // and DESC puts it first.
        using var command = Command(connection,
            "SELECT category,description,may_contact FROM feedback_reports WHERE account=$account AND state IN ('draft','unsent') ORDER BY state='draft' DESC, seq DESC LIMIT 1",
            account);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new FeedbackDraft(reader.GetString(0), reader.GetString(1), reader.GetInt64(2) != 0)
            : null;
    }

    public bool HasUnsent(string account)
    {
        using var connection = Open();
        using var command = Command(connection,
            "SELECT COUNT(*) FROM feedback_reports WHERE account=$account AND state='unsent'", account);
        // True when any report was claimed for sending but never recorded as accepted.
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    public void SaveDraft(string account, FeedbackDraft draft, string appVersion)
    {
        using var connection = Open();
        // The conflict target matches the partial index, so a second save updates the account's
        // existing draft instead of adding a row.
        using var command = Command(connection,
            """
            INSERT INTO feedback_reports(account,state,category,description,may_contact,app_version) VALUES($account,'draft',$category,$description,$contact,$version)
            ON CONFLICT(account) WHERE state='draft' DO UPDATE SET category=$category, description=$description, may_contact=$contact, app_version=$version
            """, account);
        command.Parameters.AddWithValue("$category", draft.Category);
        command.Parameters.AddWithValue("$description", draft.Description);
        command.Parameters.AddWithValue("$contact", draft.MayContact ? 1 : 0);
        command.Parameters.AddWithValue("$version", appVersion);
        command.ExecuteNonQuery();
    }

    public IReadOnlyList<SentReport> Sent(string account)
    {
        using var connection = Open();
        using var command = Command(connection,
            "SELECT id,category,accepted_at FROM feedback_reports WHERE account=$account AND state='sent' ORDER BY seq DESC LIMIT 20", account);
        using var reader = command.ExecuteReader();
        var results = new List<SentReport>();
        while (reader.Read())
            results.Add(new SentReport(reader.GetString(0), reader.GetString(1), DateTimeOffset.Parse(reader.GetString(2))));
        return results;
    }

    /// <summary>
    /// A 4,001-character description fails and 4,000 passes. A null description fails the
    /// whitespace check before Length is read.
    /// </summary>
    public static void Validate(FeedbackDraft draft, string appVersion)
    {
        if (!Categories.Contains(draft.Category)) throw new ArgumentException("Choose a report type.");
        if (string.IsNullOrWhiteSpace(draft.Description))
            throw new ArgumentException("Describe what happened before sending.");
        if (draft.Description.Length > 4000)
            throw new ArgumentException("Keep the description under 4,000 characters.");
        if (string.IsNullOrWhiteSpace(appVersion) || appVersion.Length > 64)
            throw new ArgumentException("The app version is unavailable.");
    }

    public async Task<FeedbackReceipt> SendAsync(
        string account, FeedbackDraft draft, string appVersion, CancellationToken token = default)
    {
        // Validation runs before any row is written, so invalid input leaves the database
        // unchanged.
        Validate(draft, appVersion);
        var report = new SubmitFeedback(draft.Category, draft.Description, appVersion, draft.MayContact);
        // Claim returns the id of an identical unsent report if there is one, so sending again
        // after a failure uses the same submission id. The row is written before the client check,
        // so even without a client the report stays unsent for Draft and HasUnsent.
        var id = Claim(account, report);
        if (client is null) throw new AccountRecordsException("offline", 0, "Couldn't reach EvriTor's service.");
        FeedbackReceipt receipt;
        try { receipt = await client.PutFeedbackAsync(account, id, report, token); }
        catch (AccountRecordsException e) when (e.Code == "submission_conflict")
        {
            Remove(account, id);
            id = Claim(account, report);
            receipt = await client.PutFeedbackAsync(account, id, report, token);
        }
        // A reply with any state other than "accepted" leaves the unsent row in place.
        if (receipt.State != "accepted")
            throw new AccountRecordsException("not_accepted", 409, "The service didn't accept this report.");
        using var connection = Open();
        // The transaction makes marking this row sent and deleting the account's draft and other
        // unsent rows take effect together, so Draft returns null after a successful send.
        using var transaction = connection.BeginTransaction();
        using var command = Command(connection,
            "UPDATE feedback_reports SET state='sent', accepted_at=$accepted WHERE account=$account AND id=$id;" +
            "DELETE FROM feedback_reports WHERE account=$account AND state IN ('draft','unsent');", account);
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$accepted", receipt.AcceptedAt.ToString("O"));
        command.ExecuteNonQuery();
        transaction.Commit();
        return receipt;
    }

    public async Task DeleteAsync(string account, string id, CancellationToken token = default)
    {
        if (client is null) throw new AccountRecordsException("offline", 0, "Couldn't reach EvriTor's service.");
        try { await client.DeleteFeedbackAsync(account, id, token); }
        catch (AccountRecordsException e) when (e.Status == 404) { }
        Remove(account, id);
    }

    string Claim(string account, SubmitFeedback report)
    {
        using var connection = Open();
        // Lookup and insert share one transaction. When a match is found, the method returns
        // without committing, and disposing the read-only transaction rolls it back with no
        // effect.
        using var transaction = connection.BeginTransaction();
        using var command = Command(connection,
            """
            SELECT id FROM feedback_reports WHERE account=$account AND state='unsent' AND category=$category AND description=$description
                AND may_contact=$contact AND app_version=$version ORDER BY seq DESC LIMIT 1
            """, account);
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$category", report.Category);
        command.Parameters.AddWithValue("$description", report.Description);
        command.Parameters.AddWithValue("$contact", report.MayContact ? 1 : 0);
        command.Parameters.AddWithValue("$version", report.AppVersion);
        if (command.ExecuteScalar() is string existing) return existing;
        // Version 7 GUIDs begin with a timestamp, so later ids sort after earlier ones.
        var id = Guid.CreateVersion7().ToString("D");
        // The same command is reused, so $account, $category, $description, $contact and $version
        // carry over, and only $id is added.
        command.CommandText = "INSERT INTO feedback_reports(account,id,state,category,description,may_contact,app_version) VALUES($account,$id,'unsent',$category,$description,$contact,$version)";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Deletes the row with this account and id in any state.
    /// </summary>
    void Remove(string account, string id)
    {
        using var connection = Open();
        using var command = Command(connection, "DELETE FROM feedback_reports WHERE account=$account AND id=$id", account);
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }
}
