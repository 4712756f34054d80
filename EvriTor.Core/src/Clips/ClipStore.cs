/*
 * Persists a clip library in one SQLite file: clips, their reviews and framing, saved edit
 * projects, export attempts, cached transcripts, recording jobs and recordings. Initialize must
 * run first, because every other method assumes the tables and the clips name column exist. A clip
 * row moves from 'saving' (Begin) to a final state through Update or CompleteAsync, and Initialize
 * marks rows still 'saving' or 'exporting' as failed. Each public method works through its own
 * short-lived connection from Open. Writes that touch several tables run inside a single
 * transaction, so a failure leaves none of them applied.
 */
using System.Text.Json;
using EvriTor.Core.Highlights;
using EvriTor.Core.Media;
using EvriTor.Core.Telemetry;
using Microsoft.Data.Sqlite;
namespace EvriTor.Core.Clips;
/// <summary>
/// The database path is kept as given and is only read by Open, so a relative path resolves against
/// the process's current directory at each call.
/// </summary>
public sealed class ClipStore(string databasePath)
{
    /// <summary>
    /// Creates the database folder before connecting so SQLite can create the file on first use.
    /// Pooling is off, so disposing the returned connection, which the caller owns, closes the file
    /// instead of parking it in a pool.
    /// </summary>
    SqliteConnection Open()
    { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(databasePath))!); var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false }.ToString()); connection.Open(); return connection; }
    /// <summary>
    /// Safe to call repeatedly: every CREATE uses IF NOT EXISTS, the two UPDATEs only touch rows
    /// left mid-operation, and the column addition is guarded by a lookup.
    /// </summary>
    public void Initialize()
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        // One script creates all tables. The CHECK on review_framing forces crop_x and crop_y to
        // be both NULL or both set, which Review relies on when it builds the crop. Transcripts
        // are keyed by identity and model, and chunks add the offset to that key.
        command.CommandText = @"CREATE TABLE IF NOT EXISTS clips (
  id TEXT PRIMARY KEY, created TEXT NOT NULL, trigger TEXT NOT NULL,
  status TEXT NOT NULL, source_path TEXT, file_path TEXT, duration REAL NOT NULL DEFAULT 0, error TEXT);
UPDATE clips SET status='failed', error='Save interrupted. Retry if the original replay is available.' WHERE status='saving';
CREATE TABLE IF NOT EXISTS reviews (clip_id TEXT PRIMARY KEY, stars INTEGER NOT NULL DEFAULT 0, decision TEXT NOT NULL DEFAULT 'Unreviewed', start REAL NOT NULL DEFAULT 0, end REAL, transcript TEXT);
CREATE TABLE IF NOT EXISTS review_framing (clip_id TEXT PRIMARY KEY, aspect TEXT NOT NULL DEFAULT 'Original', crop_x REAL, crop_y REAL, CHECK ((crop_x IS NULL) = (crop_y IS NULL)));
CREATE TABLE IF NOT EXISTS edit_projects (clip_id TEXT PRIMARY KEY, schema_version INTEGER NOT NULL, payload TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS exports (id TEXT PRIMARY KEY, clip_id TEXT NOT NULL, status TEXT NOT NULL, output_path TEXT NOT NULL, start REAL NOT NULL, end REAL NOT NULL, error TEXT);
UPDATE exports SET status='failed', error='Export interrupted. Retry from the original clip.' WHERE status='exporting';
CREATE TABLE IF NOT EXISTS transcripts (identity TEXT NOT NULL, model TEXT NOT NULL, segments TEXT NOT NULL, PRIMARY KEY(identity,model));
CREATE TABLE IF NOT EXISTS transcript_chunks (identity TEXT NOT NULL, model TEXT NOT NULL, offset REAL NOT NULL, segments TEXT NOT NULL, PRIMARY KEY(identity,model,offset));
CREATE TABLE IF NOT EXISTS recording_jobs (recording_id TEXT PRIMARY KEY, data TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS recordings (id TEXT PRIMARY KEY, path TEXT NOT NULL, duration REAL NOT NULL, identity TEXT, results TEXT);";
        command.ExecuteNonQuery();
        using var pragma = connection.CreateCommand(); pragma.CommandText = "SELECT COUNT(*) FROM pragma_table_info('clips') WHERE name='name'";
        if (Convert.ToInt64(pragma.ExecuteScalar()) == 0) { using var alter = connection.CreateCommand(); alter.CommandText = "ALTER TABLE clips ADD COLUMN name TEXT"; alter.ExecuteNonQuery(); }
    }

    /// <summary>
    /// Starts a clip in 'saving' with a UTC round-trip timestamp. These fixed-format UTC strings
    /// sort as text in time order, which List uses. A repeated id breaks the primary key and the
    /// insert throws.
    /// </summary>
    public void Begin(string id, string trigger)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO clips (id,created,trigger,status) VALUES ($id,$created,$trigger,'saving')";
        command.Parameters.AddWithValue("$id", id); command.Parameters.AddWithValue("$created", DateTimeOffset.UtcNow.ToString("O")); command.Parameters.AddWithValue("$trigger", trigger);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Overwrites all five columns together, so an omitted argument writes NULL or a zero duration
    /// rather than keeping the old value. An unknown id matches no row and passes silently.
    /// </summary>
    public void Update(string id, string status, string? source, string? path = null, double duration = 0, string? error = null)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "UPDATE clips SET status=$status,source_path=$source,file_path=$path,duration=$duration,error=$error WHERE id=$id";
        command.Parameters.AddWithValue("$id", id); command.Parameters.AddWithValue("$status", status); command.Parameters.AddWithValue("$source", source ?? (object)DBNull.Value); command.Parameters.AddWithValue("$path", path ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$duration", duration); command.Parameters.AddWithValue("$error", error ?? (object)DBNull.Value); command.ExecuteNonQuery();
    }

    /// <summary>
    /// Checks the output before marking it ready. A missing or zero-byte file, or a duration of
    /// NaN, infinity or 0, throws IOException and leaves the row unchanged.
    /// </summary>
    public async Task<ClipRecord> CompleteAsync(string id, string source, string path, double duration, ProductTelemetry? telemetry = null)
    {
        if (!File.Exists(path) || new FileInfo(path).Length == 0 || !double.IsFinite(duration) || duration <= 0)
            throw new IOException("The saved clip is missing, empty, or has no valid duration.");
        // Reloads the whole library and picks the one row. Single throws if the id is gone. The
        // row is already ready at that point, so a later telemetry failure does not undo it.
        Update(id, "ready", source, path, duration); var clip = List().Single(item => item.Id == id);
        if (telemetry is not null) { await telemetry.ClipSavedAsync(clip); }
        return clip;
    }

    /// <summary>
    /// Newest first by the created text. Nullable columns become null, and name is the column that
    /// Initialize may have added afterwards.
    /// </summary>
    public IReadOnlyList<ClipRecord> List()
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,created,trigger,status,source_path,file_path,duration,error,name FROM clips ORDER BY created DESC";
        using var reader = command.ExecuteReader(); List<ClipRecord> clips = [];
        while (reader.Read()) clips.Add(new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5), reader.GetDouble(6), reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8)));
        return clips;
    }

    /// <summary>
    /// Stores whatever ClipTriggers.NormalizeName returns, and a null result clears the name. Zero
    /// affected rows means the id is absent, which is reported as IOException.
    /// </summary>
    public void Rename(string id, string name)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "UPDATE clips SET name=$name WHERE id=$id"; command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$name", ClipTriggers.NormalizeName(name) ?? (object)DBNull.Value);
        if (command.ExecuteNonQuery() == 0) throw new IOException("This clip is no longer in the library.");
    }

    /// <summary>
    /// Points a clip at a different file and makes it ready again, clearing any error. Unlike
    /// CompleteAsync this does not reject an empty file, and source_path is left as it was.
    /// </summary>
    public void Relocate(string id, string path, double duration)
    {
        if (!File.Exists(path) || !double.IsFinite(duration) || duration <= 0) throw new IOException("Choose a video with a known duration.");
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "UPDATE clips SET file_path=$path,duration=$duration,status='ready',error=NULL WHERE id=$id";
        command.Parameters.AddWithValue("$id", id); command.Parameters.AddWithValue("$path", Path.GetFullPath(path)); command.Parameters.AddWithValue("$duration", duration);
        if (command.ExecuteNonQuery() == 0) throw new IOException("This clip is no longer in the library.");
    }

    /// <summary>
    /// Maps clip id to decision for every reviews row. A clip with no reviews row is absent from
    /// the map. Rows created only by SetClipTranscript show the column default 'Unreviewed'.
    /// </summary>
    public IReadOnlyDictionary<string, string> Decisions()
    {
        using var connection = Open(); using var command = connection.CreateCommand(); command.CommandText = "SELECT clip_id,decision FROM reviews";
        using var reader = command.ExecuteReader(); Dictionary<string, string> result = [];
        while (reader.Read()) result[reader.GetString(0)] = reader.GetString(1);
        return result;
    }

    /// <summary>
    /// Only the three known decisions pass. The upsert creates a row with default stars and range
    /// when none exists, and otherwise changes only decision. The clip's existence is not checked.
    /// </summary>
    public void SetDecision(string id, string decision)
    {
        if (decision is not ("Unreviewed" or "Keep" or "Cut")) throw new ArgumentException("Invalid review.");
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO reviews (clip_id,decision) VALUES ($id,$decision) ON CONFLICT(clip_id) DO UPDATE SET decision=$decision";
        command.Parameters.AddWithValue("$id", id); command.Parameters.AddWithValue("$decision", decision); command.ExecuteNonQuery();
    }

    /// <summary>
    /// Same upsert pattern as SetDecision but for the transcript only. Passing null clears it and
    /// leaves the other review fields unchanged.
    /// </summary>
    public void SetClipTranscript(string id, string? transcript)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO reviews (clip_id,transcript) VALUES ($id,$transcript) ON CONFLICT(clip_id) DO UPDATE SET transcript=$transcript";
        command.Parameters.AddWithValue("$id", id); command.Parameters.AddWithValue("$transcript", transcript ?? (object)DBNull.Value); command.ExecuteNonQuery();
    }

    /// <summary>
    /// LEFT JOIN makes framing optional: with no framing row, aspect reads NULL and becomes
    /// Original with no crop. crop_y is read only when crop_x is set, which the table CHECK makes
    /// consistent. With no reviews row, a default unreviewed review over the whole clip is
    /// returned. An aspect text that is not an enum name makes Enum.Parse throw.
    /// </summary>
    public ClipReview Review(string id)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "SELECT stars,decision,start,end,transcript,aspect,crop_x,crop_y FROM reviews LEFT JOIN review_framing USING(clip_id) WHERE clip_id=$id";
        command.Parameters.AddWithValue("$id", id); using var reader = command.ExecuteReader();
        return reader.Read() ? new(reader.GetInt32(0), reader.GetString(1), reader.GetDouble(2), reader.IsDBNull(3) ? null : reader.GetDouble(3), reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? OutputAspectRatio.Original : Enum.Parse<OutputAspectRatio>(reader.GetString(5)), reader.IsDBNull(6) ? null : new VideoCropPosition(reader.GetDouble(6), reader.GetDouble(7))) : new(0, "Unreviewed", 0, null, null, OutputAspectRatio.Original, null);
    }

    /// <summary>
    /// Validates against the caller's duration before opening the file. The transaction keeps the
    /// reviews and review_framing writes together. Unlike SaveReviewAndEdit, the stored clip
    /// duration is not consulted.
    /// </summary>
    public void SaveReview(string id, ClipReview review, double duration)
    {
        ValidateReview(review, duration);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        WriteReview(connection, transaction, id, review);
        transaction.Commit();
    }

    /// <summary>
    /// Stars must be 0 to 5 and the decision one of the three names. A null End stands for the clip
    /// end, so Start 2, End null and duration 30 is checked as the range 2 to 30.
    /// </summary>
    static void ValidateReview(ClipReview review, double duration)
    {
        if (review.Stars is < 0 or > 5 || review.Decision is not ("Unreviewed" or "Keep" or "Cut"))
            throw new ArgumentException("Invalid review.");
        MediaProcessor.ValidateRange(review.Start, review.End ?? duration, duration);
        // Enum.IsDefined rejects values cast from integers that name no OutputAspectRatio member.
        if (!Enum.IsDefined(review.AspectRatio)) throw new ArgumentOutOfRangeException(nameof(review), "Invalid output shape.");
        if (review.Crop is not null) VideoFraming.Validate(review.Crop);
    }

    /// <summary>
    /// Runs both upserts as one command text sharing named parameters, inside the caller's
    /// transaction. A null Crop writes NULL to both coordinates, which satisfies the table CHECK.
    /// </summary>
    static void WriteReview(SqliteConnection connection, SqliteTransaction transaction, string id, ClipReview review)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO reviews (clip_id,stars,decision,start,end,transcript) VALUES ($id,$stars,$decision,$start,$end,$transcript) ON CONFLICT(clip_id) DO UPDATE SET stars=$stars,decision=$decision,start=$start,end=$end,transcript=$transcript;\n" +
            "INSERT INTO review_framing (clip_id,aspect,crop_x,crop_y) VALUES ($id,$aspect,$cropX,$cropY) ON CONFLICT(clip_id) DO UPDATE SET aspect=$aspect,crop_x=$cropX,crop_y=$cropY;";
        command.Parameters.AddWithValue("$aspect", review.AspectRatio.ToString());
        command.Parameters.AddWithValue("$cropX", (object?)review.Crop?.X ?? DBNull.Value); command.Parameters.AddWithValue("$cropY", (object?)review.Crop?.Y ?? DBNull.Value);
        command.Parameters.AddWithValue("$id", id); command.Parameters.AddWithValue("$stars", review.Stars); command.Parameters.AddWithValue("$decision", review.Decision); command.Parameters.AddWithValue("$start", review.Start); command.Parameters.AddWithValue("$end", (object?)review.End ?? DBNull.Value); command.Parameters.AddWithValue("$transcript", review.Transcript ?? (object)DBNull.Value); command.ExecuteNonQuery();
    }

    /// <summary>
    /// The inner join with clips makes an edit whose clip row is gone read as null, as does a clip
    /// with no edit. The version must match exactly.
    /// </summary>
    public CreatorEditProject? GetEditProject(string id)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "SELECT schema_version, length(payload), payload, clips.duration\nFROM edit_projects JOIN clips ON clips.id = edit_projects.clip_id WHERE clip_id = $id";
        command.Parameters.AddWithValue("$id", id); using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        if (reader.GetInt32(0) != CreatorEditProject.SchemaVersion) throw new IOException("This edit was saved by an unsupported version of EvriTor.");
        // length(payload) is computed in SQL, so an oversized payload is rejected before the
        // string is loaded into memory.
        if (reader.GetInt64(1) > CreatorEditProject.MaxJsonLength) throw new IOException("The saved edit is too large.");
        // The project is validated against the stored clip duration. Parse and validation failures
        // are rethrown as IOException with the cause kept as the inner exception.
        try { var project = CreatorEditProject.Deserialize(reader.GetString(2)); project.Validate(reader.GetDouble(3)); return project; }
        catch (Exception exception) when (exception is JsonException or ArgumentException or NotSupportedException) { throw new IOException("The saved edit could not be read. The source video and review are unchanged.", exception); }
    }

    /// <summary>
    /// The project is validated twice: against the caller's duration while building the payload,
    /// and against the clip row's duration inside the transaction. An unknown clip throws, and the
    /// transaction is disposed without a commit, so nothing is written.
    /// </summary>
    public void SaveEditProject(string id, CreatorEditProject project, double duration)
    {
        ArgumentNullException.ThrowIfNull(project);
        var payload = EditPayload(project, duration);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        ValidateClipDuration(connection, transaction, id, project);
        WriteEdit(connection, transaction, id, payload);
        transaction.Commit();
    }

    /// <summary>Validates and persists both parts together so a mixed save cannot partially succeed.</summary>
    public void SaveReviewAndEdit(string id, ClipReview review, CreatorEditProject? project, double duration)
    {
        // A first check against the caller's duration fails fast before the database is opened.
        ValidateReview(review, duration);
        var payload = project is null ? null : EditPayload(project, duration);
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // Reads the stored duration inside the transaction and validates the project against it,
        // so the checks and the writes see the same clip row.
        var clipDuration = ValidateClipDuration(connection, transaction, id, project);
        // Rechecks the review against the stored duration, because the caller's value may differ
        // from the row.
        ValidateReview(review, clipDuration);
        WriteReview(connection, transaction, id, review);
        // A null project deletes any saved edit, so passing null clears the edit in the same
        // commit as the review.
        WriteEdit(connection, transaction, id, payload);
        transaction.Commit();
    }

    /// <summary>
    /// The size limit applies to the serialized text, so a project that validates can still be
    /// rejected here with ArgumentException.
    /// </summary>
    static string EditPayload(CreatorEditProject project, double duration)
    {
        project.Validate(duration);
        var payload = CreatorEditProject.Serialize(project);
        if (payload.Length > CreatorEditProject.MaxJsonLength) throw new ArgumentException("This edit is too large.", nameof(project));
        return payload;
    }

    /// <summary>
    /// ExecuteScalar returns null when the clip row is missing. duration is a NOT NULL REAL, so a
    /// present row yields a double and anything else means the clip is gone.
    /// </summary>
    static double ValidateClipDuration(SqliteConnection connection, SqliteTransaction transaction, string id, CreatorEditProject? project)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction; command.CommandText = "SELECT duration FROM clips WHERE id=$id;"; command.Parameters.AddWithValue("$id", id);
        var result = command.ExecuteScalar();
        var duration = result is double value ? value : throw new ArgumentException("This clip is no longer in the Library.", nameof(id));
        project?.Validate(duration);
        return duration;
    }

    /// <summary>
    /// Either removes the edit or upserts it stamped with the current SchemaVersion, which
    /// GetEditProject later requires to match.
    /// </summary>
    static void WriteEdit(SqliteConnection connection, SqliteTransaction transaction, string id, string? payload)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction; command.Parameters.AddWithValue("$id", id);
        if (payload is null) command.CommandText = "DELETE FROM edit_projects WHERE clip_id=$id;";
        else
        {
            command.CommandText = "INSERT INTO edit_projects (clip_id,schema_version,payload) VALUES ($id,$version,$payload)\nON CONFLICT(clip_id) DO UPDATE SET schema_version=$version,payload=$payload;";
            command.Parameters.AddWithValue("$version", CreatorEditProject.SchemaVersion); command.Parameters.AddWithValue("$payload", payload);
        }
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Deletes outside any transaction. An id with no edit is a no-op.
    /// </summary>
    public void ClearEditProject(string id)
    {
        using var connection = Open(); using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM edit_projects WHERE clip_id=$id;"; command.Parameters.AddWithValue("$id", id); command.ExecuteNonQuery();
    }

    /// <summary>
    /// Records the job as given, with error left NULL. A repeated job id breaks the primary key and
    /// throws.
    /// </summary>
    public void StartExport(ExportJob job)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO exports(id,clip_id,status,output_path,start,end) VALUES($id,$clip,$status,$path,$start,$end)";
        command.Parameters.AddWithValue("$id", job.Id); command.Parameters.AddWithValue("$clip", job.ClipId); command.Parameters.AddWithValue("$status", job.Status); command.Parameters.AddWithValue("$path", job.OutputPath); command.Parameters.AddWithValue("$start", job.Start); command.Parameters.AddWithValue("$end", job.End);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Sets the final status and error. An unknown id matches no row and is ignored.
    /// </summary>
    public void FinishExport(string id, string status, string? error)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "UPDATE exports SET status=$status,error=$error WHERE id=$id";
        command.Parameters.AddWithValue("$id", id); command.Parameters.AddWithValue("$status", status); command.Parameters.AddWithValue("$error", error ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Ordering by rowid picks the most recently inserted export for the clip, whatever its status.
    /// Null means the clip was never exported.
    /// </summary>
    public ExportJob? LatestExport(string clipId)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,clip_id,status,output_path,start,end,error FROM exports WHERE clip_id=$clip ORDER BY rowid DESC LIMIT 1";
        command.Parameters.AddWithValue("$clip", clipId);
        using var reader = command.ExecuteReader();
        return reader.Read() ? new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetDouble(4), reader.GetDouble(5), reader.IsDBNull(6) ? null : reader.GetString(6)) : null;
    }

    /// <summary>
    /// Removes the clip's exports, edit, framing and review before the clip row itself, all in one
    /// transaction. Transcripts, recording jobs, recordings and any files on disk are left alone.
    /// An unknown id deletes nothing and does not throw.
    /// </summary>
    public void Delete(string id)
    {
        using var connection = Open(); using var transaction = connection.BeginTransaction(); using var command = connection.CreateCommand(); command.Transaction = transaction;
        command.CommandText = "DELETE FROM exports WHERE clip_id=$id; DELETE FROM edit_projects WHERE clip_id=$id; DELETE FROM review_framing WHERE clip_id=$id; DELETE FROM reviews WHERE clip_id=$id; DELETE FROM clips WHERE id=$id;";
        command.Parameters.AddWithValue("$id", id); command.ExecuteNonQuery(); transaction.Commit();
    }

    /// <summary>
    /// Cache lookup by identity and model. With no row, ExecuteScalar yields null and so does the
    /// as cast.
    /// </summary>
    public string? Transcript(string identity, string model)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT segments FROM transcripts WHERE identity=$id AND model=$model";
        command.Parameters.AddWithValue("$id", identity);
        command.Parameters.AddWithValue("$model", model);
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// INSERT OR REPLACE overwrites the segments already stored for the same identity and model.
    /// </summary>
    public void SaveTranscript(string identity, string model, string segments)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO transcripts(identity,model,segments) VALUES($id,$model,$segments)";
        command.Parameters.AddWithValue("$id", identity);
        command.Parameters.AddWithValue("$model", model);
        command.Parameters.AddWithValue("$segments", segments);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The offset is matched as an exact REAL, so a lookup finds a chunk only with the very double
    /// that was saved. For example, 30.0 will not find a chunk stored at 29.9999.
    /// </summary>
    public string? TranscriptChunk(string identity, string model, double offset)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT segments FROM transcript_chunks WHERE identity=$id AND model=$model AND offset=$offset";
        command.Parameters.AddWithValue("$id", identity);
        command.Parameters.AddWithValue("$model", model);
        command.Parameters.AddWithValue("$offset", offset);
        return command.ExecuteScalar() as string;
    }

    public void SaveTranscriptChunk(string identity, string model, double offset, string segments)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO transcript_chunks(identity,model,offset,segments) VALUES($id,$model,$offset,$segments)";
        command.Parameters.AddWithValue("$id", identity);
        command.Parameters.AddWithValue("$model", model);
        command.Parameters.AddWithValue("$offset", offset);
        command.Parameters.AddWithValue("$segments", segments);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The whole job is stored as JSON. INSERT OR REPLACE deletes the old row and inserts a new one
    /// with a new rowid, so a re-saved job moves to the front of RecordingJobs.
    /// </summary>
    public void SaveRecordingJob(RecordingJob job)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR REPLACE INTO recording_jobs(recording_id,data) VALUES($id,$data)";
        command.Parameters.AddWithValue("$id", job.RecordingId);
        command.Parameters.AddWithValue("$data", JsonSerializer.Serialize(job));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Newest rowid first. A row whose JSON cannot be read makes the deserializer throw and fails
    /// the whole listing.
    /// </summary>
    public IReadOnlyList<RecordingJob> RecordingJobs()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT data FROM recording_jobs ORDER BY rowid DESC";
        using var reader = command.ExecuteReader();
        var jobs = new List<RecordingJob>();
        while (reader.Read()) jobs.Add(JsonSerializer.Deserialize<RecordingJob>(reader.GetString(0))!);
        return jobs;
    }

    /// <summary>
    /// Uses ON CONFLICT DO UPDATE rather than INSERT OR REPLACE, so an updated recording keeps its
    /// rowid and its place in Recordings.
    /// </summary>
    public void SaveRecording(Recording recording)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO recordings(id,path,duration,identity,results) VALUES($id,$path,$duration,$identity,$results) ON CONFLICT(id) DO UPDATE SET path=$path,duration=$duration,identity=$identity,results=$results";
        command.Parameters.AddWithValue("$id", recording.Id);
        command.Parameters.AddWithValue("$path", recording.Path);
        command.Parameters.AddWithValue("$duration", recording.Duration);
        command.Parameters.AddWithValue("$identity", recording.Identity ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$results", recording.Results ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns at most the 100 highest rowids. Older recordings stay stored but are not returned
    /// here.
    /// </summary>
    public IReadOnlyList<Recording> Recordings()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id,path,duration,identity,results FROM recordings ORDER BY rowid DESC LIMIT 100";
        using var reader = command.ExecuteReader();
        var result = new List<Recording>();
        while (reader.Read()) result.Add(new Recording(reader.GetString(0), reader.GetString(1), reader.GetDouble(2), reader.IsDBNull(3) ? null : reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4)));
        return result;
    }
}

/// <summary>One export attempt of a clip range; Status is exporting, ready, failed or cancelled.</summary>
public sealed record ExportJob(string Id, string ClipId, string Status, string OutputPath, double Start, double End, string? Error = null);
