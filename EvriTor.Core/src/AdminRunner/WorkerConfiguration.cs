/*
 * Holds the worker's Codex executable path and its repository map, and persists them as
 * worker.json inside a private state directory. StatePath requires an absolute directory without
 * linked ancestors, and Validate checks the repository names, the executable and that no
 * repository overlaps the state directory. SaveAsync and LoadAsync both normalize the state path
 * and validate the record before writing it or returning it.
 */
using System.Text.Json;

namespace EvriTor.Core.AdminRunner;

public sealed record WorkerConfiguration(
    string CodexExecutable,
    Dictionary<string, string> Repositories)
{
     /// <summary>
     /// Web defaults give camelCase, case-insensitive property names, and the same options serve
     /// saving and loading.
     /// </summary>
     private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    public static string StatePath(string directory)
    {
        if (!Path.IsPathFullyQualified(directory)) throw new WorkerException("invalid_input");
        var resolved = Path.GetFullPath(directory);
        SafeSourceArchive.RejectLinkAncestors(resolved);
        return resolved;
    }
    public void Validate(string state)
    {
        WorkerValidation.Repositories(Repositories.Keys.ToArray());
        if (!Path.IsPathFullyQualified(CodexExecutable) || !File.Exists(CodexExecutable))
            throw new WorkerException("invalid_input");
        foreach (var path in Repositories.Values)
        {
            if (!Path.IsPathFullyQualified(path) || !Directory.Exists(path))
                throw new WorkerException("invalid_repository");
            SafeSourceArchive.RejectLinkAncestors(path);
            var repository = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var root = Path.TrimEndingDirectorySeparator(StatePath(state));
            // A repository equal to, containing or inside the state root is rejected; the
            // separator suffix stops /a/repo2 from matching /a/repo.
            if (repository == root || root.StartsWith(repository + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                repository.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new WorkerException("invalid_repository");
        }
    }
    public async Task SaveAsync(string state, CancellationToken token)
    {
        state = StatePath(state);
        Validate(state);
        // An existing non-empty directory is reused only if it already holds worker.json, so an
        // unrelated directory is not written into.
        if (Directory.Exists(state) && !File.Exists(Path.Combine(state, "worker.json")) &&
            Directory.EnumerateFileSystemEntries(state).Any())
            throw new WorkerException("invalid_input");
        if (!Directory.Exists(state)) Directory.CreateDirectory(state);
        // The directory gets owner-only 0700 permissions, and the file gets 0600 after writing.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(state, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var file = Path.Combine(state, "worker.json");
        // A worker.json that is a link is refused instead of being written through.
        if (File.Exists(file) && new FileInfo(file).LinkTarget is not null) throw new WorkerException("invalid_input");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(this, Json), token);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
    public static async Task<WorkerConfiguration> LoadAsync(string state, CancellationToken token)
    {
        state = StatePath(state);
        var info = new FileInfo(Path.Combine(state, "worker.json"));
        // Missing files, files over 16 KiB and links are rejected before any bytes are read.
        if (!info.Exists || info.Length > 16 * 1024 || info.LinkTarget is not null) throw new WorkerException("invalid_input");
        try
        {
            // A JSON null is rejected, and malformed JSON is mapped to invalid_input by the catch
            // below.
            var result = JsonSerializer.Deserialize<WorkerConfiguration>(await File.ReadAllBytesAsync(info.FullName, token), Json)
                ?? throw new WorkerException("invalid_input");
            result.Validate(state);
            return result;
        }
        catch (JsonException) { throw new WorkerException("invalid_input"); }
    }
}
