/*
 * Keeps a local SQLite ledger of AI analysis attempts, with one row per request id holding its
 * account, UTC day, cache key, state, results and usage. Reserve runs its checks in one
 * transaction and then inserts a reserved row: reusable completed results, conflicting or
 * unconfirmed earlier attempts, and the daily allowance. Finish later moves that row to another
 * state. Rows in any state except rejected count toward the day's limit. Initialize must run
 * first, and its recovery pass turns rows left mid-flight by a crash into uncertain or rejected
 * ones.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace EvriTor.Core.Highlights;

/// <summary>
/// Server accounting is authoritative. This ledger is crash recovery and a
/// conservative local fail-closed limit.
/// </summary>
public sealed class AnalysisStore(string databasePath, TimeProvider? clock = null)
{
    public const int DailyLimit = 3;

    /// <summary>
    /// UTC calendar day used to bucket rows, so the allowance rolls over at UTC midnight rather
    /// than at local midnight.
    /// </summary>
    private string Day => (clock ?? TimeProvider.System).GetUtcNow().ToString("yyyy-MM-dd");
    /// <summary>
    /// Start of the next UTC day: at 23:10 UTC it is the midnight fifty minutes later.
    /// </summary>
    public DateTimeOffset NextReset => (clock ?? TimeProvider.System).GetUtcNow().UtcDateTime.Date.AddDays(1);

    /// <summary>
    /// Each call opens its own unpooled connection, creating the database folder first, so every
    /// public method is self-contained and closes the file when it is done.
    /// </summary>
    private SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        var builder = new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        return connection;
    }

    public void Initialize(bool recoverInterrupted = false)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS ai_analyses (
                id TEXT PRIMARY KEY, account TEXT NOT NULL, day TEXT NOT NULL, cache_key TEXT NOT NULL,
                state TEXT NOT NULL, results TEXT, usage TEXT);
            CREATE INDEX IF NOT EXISTS ai_account_day ON ai_analyses(account,day);
            CREATE INDEX IF NOT EXISTS ai_cache ON ai_analyses(account,cache_key);
            """;
        command.ExecuteNonQuery();
        // A dispatched row may have reached the provider and been billed, so it becomes uncertain
        // and keeps counting. A reserved row never left this machine, so it becomes rejected and
        // frees its slot.
        if (recoverInterrupted)
        {
            command.CommandText = """
                UPDATE ai_analyses SET state='uncertain' WHERE state='dispatched';
                UPDATE ai_analyses SET state='rejected' WHERE state='reserved';
                """;
            command.ExecuteNonQuery();
        }
    }

    public int Remaining(string account)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM ai_analyses WHERE account=$account AND day=$day AND state!='rejected'";
        command.Parameters.AddWithValue("$account", account);
        command.Parameters.AddWithValue("$day", Day);
        // Clamped at zero: four counted rows against a limit of three report 0, not -1.
        return Math.Max(0, DailyLimit - Convert.ToInt32(command.ExecuteScalar()));
    }

    public IReadOnlyList<SuggestedClip>? Reserve(string account, string key, AnalysisRequest request)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.Parameters.AddWithValue("$account", account);
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$id", request.RequestId);
        command.Parameters.AddWithValue("$day", Day);
        // The newest completed result for the same input is returned without using an allowance or
        // writing a row; the transaction is disposed without a commit.
        command.CommandText = "SELECT results FROM ai_analyses WHERE account=$account AND cache_key=$key AND state='completed' ORDER BY rowid DESC LIMIT 1";
        if (command.ExecuteScalar() is string cached)
        {
            return JsonSerializer.Deserialize<SuggestedClip[]>(cached);
        }
        // A request id may only be reused for the same account and key after a rejected attempt,
        // and INSERT OR REPLACE then overwrites that row.
        command.CommandText = "SELECT COUNT(*) FROM ai_analyses WHERE id=$id AND (account!=$account OR cache_key!=$key OR state!='rejected')";
        if (Convert.ToInt32(command.ExecuteScalar()) > 0)
            throw RetryRequired();
        // The same input still reserved or dispatched means another attempt is in flight.
        command.CommandText = "SELECT COUNT(*) FROM ai_analyses WHERE account=$account AND cache_key=$key AND state IN ('dispatched','reserved')";
        if (Convert.ToInt32(command.ExecuteScalar()) > 0)
            throw RetryRequired();
        command.CommandText = "SELECT COUNT(*) FROM ai_analyses WHERE account=$account AND cache_key=$key AND state='uncertain'";
        if (Convert.ToInt32(command.ExecuteScalar()) > 0 && !request.RetryConfirmed)
            throw RetryRequired();
        // Counts every non-rejected row today, including uncertain and in-flight ones, so with
        // three such rows the next request is refused.
        command.CommandText = "SELECT COUNT(*) FROM ai_analyses WHERE account=$account AND day=$day AND state!='rejected'";
        if (Convert.ToInt32(command.ExecuteScalar()) >= DailyLimit)
            throw new AiAnalysisException("daily_limit", "You've used today's three analyses. Your allowance resets at midnight UTC. Saved suggestions and local editing remain available. Paid plans aren't available yet.", false);
        command.CommandText = "INSERT OR REPLACE INTO ai_analyses(id,account,day,cache_key,state) VALUES($id,$account,$day,$key,'reserved')";
        command.ExecuteNonQuery();
        transaction.Commit();
        // Null tells the caller that a fresh reserved row exists and the provider must be called.
        return null;
    }

    private static AiAnalysisException RetryRequired() =>
        new("retry_confirmation", "An earlier attempt may have used credits. Start a new attempt only if you want to use another analysis.", true);

    public void Finish(
        string id,
        string state,
        IReadOnlyList<SuggestedClip>? results = null,
        AnalysisUsage? usage = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Writes all three columns on every call, so a Finish without results or usage clears
        // them; an unknown id updates nothing.
        command.CommandText = "UPDATE ai_analyses SET state=$state,results=$results,usage=$usage WHERE id=$id";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$results", results is null ? DBNull.Value : JsonSerializer.Serialize(results));
        command.Parameters.AddWithValue("$usage", usage is null ? DBNull.Value : JsonSerializer.Serialize(usage));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the JSON of the inputs plus the provider's version string. Any
    /// changed field or version gives a new key, so older cached results are bypassed, and missing
    /// options hash as the default built here.
    /// </summary>
    public static string CacheKey(AnalysisRequest request, string version) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new
            {
                request.SourceIdentity, request.Duration, request.Transcript,
                request.Frames, Options = request.Options ?? new HighlightOptions("", 30), Version = version,
            }))));
}
