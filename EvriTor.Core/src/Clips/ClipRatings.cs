/*
 * Stores each account's star rating per clip in a local SQLite table and reconciles it with the
 * account service through an optimistic revision scheme. SetAsync records a local change with a
 * fresh mutation id and the revision it was based on, then hands it to PushAsync. RefreshAsync
 * pulls the remote value only when nothing is pending. SyncPendingAsync retries every unconflicted
 * pending change. A conflicting remote value is parked in the conflict columns until the user
 * calls SetAsync again or UseAccountValue. Get derives the status string from the row's columns.
 */
using EvriTor.Core.Accounts;
using EvriTor.Contracts;
using Microsoft.Data.Sqlite;

namespace EvriTor.Core.Clips;

/// <summary>The user's shown rating and whether it is private, synchronized, or being reconciled.</summary>
public sealed record RatingState(int? Stars, string Status, int? ConflictStars);

/// <summary>Durable per-account clip ratings, kept private for clips without an account record.</summary>
public sealed partial class ClipRatings(string databasePath, IAccountRecordsClient? client)
{
    private readonly SemaphoreSlim sync = new(1);

    /// <summary>
    /// Mirrors one table row: Revision is the last known remote revision, MutationId marks an
    /// unsent local change, and Expected is the revision that change was based on.
    /// </summary>
    private sealed record Row(int? Stars, long Revision, string? MutationId, long? Expected, int? ConflictStars, long? ConflictRevision);

    /// <summary>
    /// Each call opens a new unpooled connection and first creates the database folder if it is
    /// missing.
    /// </summary>
    private SqliteConnection Open()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Must run before the other methods, since they all assume the table exists.
    /// </summary>
    public void Initialize()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
        CREATE TABLE IF NOT EXISTS account_ratings (account TEXT NOT NULL, clip_id TEXT NOT NULL, stars INTEGER, revision INTEGER NOT NULL DEFAULT 0,
            mutation_id TEXT, expected INTEGER, conflict_stars INTEGER, conflict_revision INTEGER, PRIMARY KEY(account, clip_id));
        """;
        command.ExecuteNonQuery();
    }

    private Row? Read(string account, string clipId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT stars,revision,mutation_id,expected,conflict_stars,conflict_revision FROM account_ratings WHERE account=$account AND clip_id=$clip";
        command.Parameters.AddWithValue("$account", account);
        command.Parameters.AddWithValue("$clip", clipId);
        using var reader = command.ExecuteReader();
        int? Int(int i) => reader.IsDBNull(i) ? null : reader.GetInt32(i);
        long? Long(int i) => reader.IsDBNull(i) ? null : reader.GetInt64(i);
        if (!reader.Read()) return null;
        return new Row(Int(0), reader.GetInt64(1), reader.IsDBNull(2) ? null : reader.GetString(2), Long(3), Int(4), Long(5));
    }

    private void Execute(string sql, string account, string clipId, params (string Name, object? Value)[] values)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$account", account);
        command.Parameters.AddWithValue("$clip", clipId);
        foreach (var value in values) command.Parameters.AddWithValue(value.Name, value.Value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    public RatingState Get(string account, string clipId)
    {
        var row = Read(account, clipId);
        // Without a row, a clip that has a remote id counts as saved, meaning there is simply no
        // rating yet.
        if (row is null) return new(null, AccountRecordsClient.RemoteId(clipId) is null ? "local" : "saved", null);
        // A conflict outranks every other status, so a parked remote value is never hidden behind
        // "pending" or "local".
        if (row.ConflictRevision is not null) return new(row.Stars, "conflict", row.ConflictStars);
        if (AccountRecordsClient.RemoteId(clipId) is null) return new(row.Stars, "local", null);
        return new(row.Stars, row.MutationId is null ? "saved" : "pending", null);
    }

    public async Task<RatingState> SetAsync(string account, string clipId, int? stars, CancellationToken token = default)
    {
        // A null value is allowed and clears the rating; only non-null values outside 1 to 5 are
        // rejected.
        if (stars is < 1 or > 5) throw new ArgumentOutOfRangeException(nameof(stars));
        // The base revision is the conflicting remote revision when resolving a conflict, or the
        // current revision when starting a new change. A change already pending keeps its original
        // base. A new row starts from base 0.
        Execute("""
        INSERT INTO account_ratings(account,clip_id,stars,mutation_id,expected) VALUES($account,$clip,$stars,$mutation,0)
        ON CONFLICT(account,clip_id) DO UPDATE SET stars=$stars, mutation_id=$mutation,
            expected=CASE WHEN conflict_revision IS NOT NULL THEN conflict_revision WHEN mutation_id IS NULL THEN revision ELSE expected END,
            conflict_stars=NULL, conflict_revision=NULL
        """, account, clipId, ("$stars", stars), ("$mutation", Guid.NewGuid().ToString("D")));
        await PushAsync(account, clipId, token);
        return Get(account, clipId);
    }

    /// <summary>
    /// Does nothing unless a conflict is parked; otherwise it accepts the remote stars and revision
    /// and drops the pending change.
    /// </summary>
    public RatingState UseAccountValue(string account, string clipId)
    {
        Execute("""
        UPDATE account_ratings SET stars=conflict_stars, revision=conflict_revision, mutation_id=NULL, expected=NULL, conflict_stars=NULL, conflict_revision=NULL
        WHERE account=$account AND clip_id=$clip AND conflict_revision IS NOT NULL
        """, account, clipId);
        return Get(account, clipId);
    }

    public async Task<RatingState> RefreshAsync(string account, string clipId, CancellationToken token = default)
    {
        // A pending local change is pushed instead of pulled, so a remote read cannot overwrite
        // it.
        if (Read(account, clipId)?.MutationId is not null) { await PushAsync(account, clipId, token); return Get(account, clipId); }
        if (client is null || AccountRecordsClient.RemoteId(clipId) is not { } remoteId) return Get(account, clipId);
        try
        {
            var remote = await client.GetRatingAsync(account, remoteId, token);
            // The update applies only when no change is pending and the remote revision is not
            // older. For example, local revision 4 accepts remote 4 or 5 but ignores 3.
            Execute("""
            INSERT INTO account_ratings(account,clip_id,stars,revision) VALUES($account,$clip,$stars,$revision)
            ON CONFLICT(account,clip_id) DO UPDATE SET stars=$stars, revision=$revision WHERE mutation_id IS NULL AND revision<=$revision
            """, account, clipId, ("$stars", remote.Stars), ("$revision", remote.Revision));
        }
        catch (AccountRecordsException)
        {
        }
        return Get(account, clipId);
    }

    public async Task SyncPendingAsync(string account, CancellationToken token = default)
    {
        // The ids are collected and the reader closed before any push runs, so no connection is
        // held open across the awaits.
        var ids = new List<string>();
        using (var connection = Open())
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT clip_id FROM account_ratings WHERE account=$account AND mutation_id IS NOT NULL AND conflict_revision IS NULL";
            command.Parameters.AddWithValue("$account", account);
            using var reader = command.ExecuteReader();
            while (reader.Read()) ids.Add(reader.GetString(0));
        }
        foreach (var id in ids) await PushAsync(account, id, token);
    }
}
