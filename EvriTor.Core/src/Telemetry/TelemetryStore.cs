/*
 * Persists telemetry events in a SQLite receipts table keyed by event key, each row holding the
 * event's JSON payload and a delivery state. Each method opens its own unpooled connection,
 * creating the database folder first, and disposes it before returning. Initialize must run first
 * because it creates the table and copies rows from an older telemetry_events table. A caller
 * claims a key before sending, which stores the row as 'sending', then records the outcome by
 * event id with Finish. The queries read payloads back, count undelivered rows and report
 * pro-interest state per account.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace EvriTor.Core.Telemetry;

public sealed record TelemetryEvent(string Id, string Name, string AccountId, DateTimeOffset Timestamp, Dictionary<string, object?> Properties);

public sealed class TelemetryStore
{
    private readonly string databasePath;
    public TelemetryStore(string databasePath) => this.databasePath = databasePath;
    private SqliteConnection Open()
    {
        // GetFullPath makes a bare file name resolve against the current directory, so
        // GetDirectoryName yields that folder.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!);
        // With pooling off, disposing the connection really closes the file. DefaultTimeout gives
        // each command one second before it fails.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false, DefaultTimeout = 1 }.ToString());
        connection.Open();
        return connection;
    }
    public void Initialize()
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS telemetry_receipts (
    event_key TEXT PRIMARY KEY, id TEXT NOT NULL UNIQUE, name TEXT NOT NULL,
    account TEXT NOT NULL, payload TEXT, state TEXT NOT NULL);
""";
        cmd.ExecuteNonQuery();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='telemetry_events'";
        // The copy runs only when the older table exists. INSERT OR IGNORE skips keys or ids
        // already present, so running Initialize again adds no duplicates.
        if (Convert.ToInt32(cmd.ExecuteScalar()) != 0)
        {
            // Any old state other than 'delivered' becomes 'legacy_unsent', which UndeliveredCount
            // still counts.
            cmd.CommandText = """
INSERT OR IGNORE INTO telemetry_receipts(event_key,id,name,account,payload,state)
SELECT event_key,id,name,account,payload,
    CASE WHEN state='delivered' THEN 'delivered' ELSE 'legacy_unsent' END FROM telemetry_events;
""";
            cmd.ExecuteNonQuery();
        }
    }
    public bool Claim(string key, TelemetryEvent item)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // OR IGNORE turns a clash on event_key or on the unique id into zero changed rows rather
        // than an exception, so Claim returns false.
        cmd.CommandText = "INSERT OR IGNORE INTO telemetry_receipts(event_key,id,name,account,payload,state) VALUES($key,$id,$name,$account,$payload,'sending')";
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$id", item.Id);
        cmd.Parameters.AddWithValue("$name", item.Name);
        cmd.Parameters.AddWithValue("$account", item.AccountId);
        // The whole event is stored as JSON. Events, Receipt and InterestEvent rebuild it from
        // this column.
        cmd.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(item));
        return cmd.ExecuteNonQuery() == 1; // an identical key is the same compiled record, not a new action
    }
    public void Finish(string id, string state)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // This matches on id, not event_key. The UNIQUE id column means at most one row changes,
        // and an unknown id changes nothing.
        cmd.CommandText = "UPDATE telemetry_receipts SET state=$state WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.Parameters.AddWithValue("$state", state);
        cmd.ExecuteNonQuery();
    }
    public IReadOnlyList<TelemetryEvent> Events()
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // This takes the 1000 most recently inserted rows, then reorders them oldest first by
        // event Timestamp. With 1200 rows, the first 200 inserted are left out.
        cmd.CommandText = "SELECT payload FROM telemetry_receipts WHERE payload IS NOT NULL ORDER BY rowid DESC LIMIT 1000";
        using var reader = cmd.ExecuteReader();
        var items = new List<TelemetryEvent>();
        while (reader.Read()) items.Add(JsonSerializer.Deserialize<TelemetryEvent>(reader.GetString(0))!);
        return items.OrderBy(item => item.Timestamp).ToArray();
    }
    public int UndeliveredCount()
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // Counts rows in 'sending', 'legacy_unsent' or any other state besides 'delivered'.
        cmd.CommandText = "SELECT COUNT(*) FROM telemetry_receipts WHERE state!='delivered'";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }
    public (TelemetryEvent Event, string State)? Receipt(string key)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // event_key is the primary key, so at most one row matches. No match returns null.
        cmd.CommandText = "SELECT payload, state FROM telemetry_receipts WHERE event_key=$key AND payload IS NOT NULL";
        cmd.Parameters.AddWithValue("$key", key);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? (JsonSerializer.Deserialize<TelemetryEvent>(reader.GetString(0))!, reader.GetString(1)) : null;
    }
    public TelemetryEvent? InterestEvent(string account)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        // ExecuteScalar reads only the first column of the first returned row. If no row matches
        // it gives null, and so does this method.
        cmd.CommandText = "SELECT payload FROM telemetry_receipts WHERE account=$account AND name='pro_interest_expressed'";
        cmd.Parameters.AddWithValue("$account", account);
        return cmd.ExecuteScalar() is string json ? JsonSerializer.Deserialize<TelemetryEvent>(json) : null;
    }
    public ProInterestState Interest(string account)
    {
        using var connection = Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT state FROM telemetry_receipts WHERE account=$account AND name='pro_interest_expressed'";
        cmd.Parameters.AddWithValue("$account", account);
        // A matching row that is not 'delivered', whatever its state, reports Pending. A
        // NULL state is not a string and reports Unavailable.
        return cmd.ExecuteScalar() is string state
            ? (state == "delivered" ? ProInterestState.Delivered : ProInterestState.Pending)
            : ProInterestState.Unavailable;
    }
}
