/*
 * Records how far the getting-started tutorial has progressed, in a small versioned JSON file
 * under the profile root. Every public operation runs one at a time under a semaphore. Each change
 * is written to a temporary file that is then moved into place. InitializeAsync creates the file
 * once. ClaimAutomaticStartAsync moves a Pending tutorial to Offered exactly once. Complete and
 * Skip record a final state but never replace Completed. A missing, unreadable, malformed or
 * wrong-version file reads as no status.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvriTor.Core.Onboarding;

public sealed class TutorialStore
{
    /// <summary>
    /// Statuses are stored by name; a numeric status makes the read fail and come back as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter<TutorialStatus>(allowIntegerValues: false) },
    };

    private readonly string root;
    private readonly SemaphoreSlim gate = new(1);

    public TutorialStore(string profileRoot)
    {
        // The path is resolved once, so later changes to the current directory do not move the
        // file.
        root = Path.GetFullPath(profileRoot);
    }

    private string FilePath => Path.Combine(root, "getting-started.json");

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Any existing entry at the path, even a directory, leaves things as they are, so a
            // restart never resets progress.
            if (File.Exists(FilePath) || Directory.Exists(FilePath))
            {
                return;
            }

            // A profile root that already has entries is treated as an existing install, so its
            // tutorial starts as ExistingUser rather than Pending.
            var existing = Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any();
            // Because overwrite is false, a file that appeared after the check makes the move
            // throw rather than be replaced.
            await WriteAsync(existing ? TutorialStatus.ExistingUser : TutorialStatus.Pending, overwrite: false, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<TutorialStatus?> ReadStatusAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try { return await ReadAsync(cancellationToken); }
        finally { gate.Release(); }
    }

    public async Task<bool> ClaimAutomaticStartAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A null status from a missing or corrupt file also returns false, so only a readable
            // Pending file is ever claimed.
            if (await ReadAsync(cancellationToken) != TutorialStatus.Pending) return false;
            await WriteAsync(TutorialStatus.Offered, overwrite: true, cancellationToken);
            return true;
        }
        finally { gate.Release(); }
    }

    public Task CompleteAsync(CancellationToken cancellationToken = default) => FinishAsync(TutorialStatus.Completed, cancellationToken);
    public Task SkipAsync(CancellationToken cancellationToken = default) => FinishAsync(TutorialStatus.Skipped, cancellationToken);

    private async Task FinishAsync(TutorialStatus status, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Completed is final: a later Skip keeps it, while Skipped or Offered can still move
            // to Completed.
            if (await ReadAsync(cancellationToken) == TutorialStatus.Completed) return;
            await WriteAsync(status, overwrite: true, cancellationToken);
        }
        finally { gate.Release(); }
    }

    private async Task<TutorialStatus?> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(FilePath)) return null;
        try
        {
            await using var input = File.OpenRead(FilePath);
            var state = await JsonSerializer.DeserializeAsync<State>(input, JsonOptions, cancellationToken);
            // Only version 1 with a defined status counts. Anything else reads as null, as if
            // there were no file.
            return state is { Version: 1 } && Enum.IsDefined(state.Status) ? state.Status : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private async Task WriteAsync(TutorialStatus status, bool overwrite, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(root);
        // A unique temporary name beside the target keeps concurrent writers apart and makes the
        // move a rename in the same directory.
        var temporaryPath = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            { await JsonSerializer.SerializeAsync(output, new State(1, status), JsonOptions, cancellationToken); await output.FlushAsync(cancellationToken); }
            // Cancellation after the write but before the move leaves the old file untouched and
            // the temporary file deleted.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, FilePath, overwrite);
        }
        finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
    }

    /// <summary>
    /// Both properties are required, so a file missing either fails to deserialize and reads as
    /// null.
    /// </summary>
    private sealed record State([property: JsonRequired] int Version, [property: JsonRequired] TutorialStatus Status);
}
