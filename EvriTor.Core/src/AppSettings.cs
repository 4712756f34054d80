/*
 * Holds the user's saved preferences as an immutable record, serializes edits to them, and manages
 * an imported custom cue sound whose file name is recorded in those preferences. AppSettingsEditor
 * keeps the in-memory Current copy and replaces it only after SettingsStore has saved the new
 * value. CustomCueSoundStore copies an audio file into its directory under a random name and asks
 * the injected validateAudio callback for its duration. It then records the selection through the
 * editor and deletes the file it replaces. Each semaphore admits one operation at a time, and an
 * import or reset holds the store's lock while it calls into the editor.
 */
using System.Text.Json.Serialization;
using EvriTor.Core.Clips;

namespace EvriTor.Core;

/// <summary>
/// Properties are init-only, so changes are made with `with` expressions that produce a new record.
/// The initializers here are the values a missing settings file or a missing JSON property yields.
/// </summary>
public sealed record AppSettings
{
    /// <summary>
    /// Validate accepts only 1, so a file written with any other number fails to load.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public AppTheme Theme { get; init; } = AppTheme.Dark;
    public string? ObsExecutable { get; init; }
    public CaptureAppKind CaptureApp { get; init; } = CaptureAppKind.Obs;
    public string? StreamlabsExecutable { get; init; }
    public StreamlabsOutputOrientation StreamlabsOutput { get; init; } =
        StreamlabsOutputOrientation.Horizontal;
    /// <summary>
    /// Null means no replay length has been chosen. A set value is passed to ReplayLength.Validate
    /// when the settings are checked.
    /// </summary>
    public int? ReplayLengthSeconds { get; init; }
    public string? MicrophoneName { get; init; }
    public bool CueSoundEnabled { get; init; } = true;
    /// <summary>
    /// CustomCueSoundStore.OwnedPath checks FileName before any use. A value that is not 32 hex
    /// digits plus .wav or .mp3 is treated as no custom sound.
    /// </summary>
    public CueSoundSelection? CustomCueSound { get; init; }
    public bool VoiceTriggerEnabled { get; init; } = true;
    public bool AiDisclosureAccepted { get; init; }
    public bool HostedAiDisclosureAccepted { get; init; }
    public bool EditorFocusPreferred { get; init; }
    public string? ExportFolder { get; init; }

    /// <summary>
    /// Runs on every load and before every save in SettingsStore, so a bad value is rejected both
    /// from disk and from an update callback. Enum.IsDefined catches numbers that map to no named
    /// member.
    /// </summary>
    public void Validate()
    {
        if (ReplayLengthSeconds is { } length) ReplayLength.Validate(length);
        if (SchemaVersion != 1)
            throw new InvalidDataException("These settings were saved by a different version of EvriTor.");
        if (!Enum.IsDefined<AppTheme>(Theme))
            throw new InvalidDataException("The saved appearance is not recognized.");
        if (!Enum.IsDefined<CaptureAppKind>(CaptureApp))
            throw new InvalidDataException("The saved capture application is not recognized.");
        if (!Enum.IsDefined<StreamlabsOutputOrientation>(StreamlabsOutput))
            throw new InvalidDataException("The saved Streamlabs output is not recognized.");
        // Null means no folder has been chosen. A set value must be fully qualified, so "exports"
        // or "C:exports" is rejected while "C:\exports" passes.
        if (ExportFolder is not null &&
            (string.IsNullOrWhiteSpace(ExportFolder) || !Path.IsPathFullyQualified(ExportFolder)))
            throw new InvalidDataException("The saved exports folder is not a full folder path.");
    }
}

public sealed record CueSoundSelection(string FileName, string DisplayName);

/// <summary>
/// Callers read Current, and change it only through UpdateAsync.
/// </summary>
public sealed class AppSettingsEditor(SettingsStore store)
{
    /// <summary>
    /// Admits one load or update at a time, so two updates can't both start from the same Current
    /// and lose one change.
    /// </summary>
    private readonly SemaphoreSlim edits = new(1);

    /// <summary>
    /// Holds defaults until LoadAsync has run.
    /// </summary>
    public AppSettings Current { get; private set; } = new();

    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        await edits.WaitAsync(cancellationToken);
        try { Current = await store.LoadAsync(cancellationToken); }
        finally { edits.Release(); }
    }

    /// <summary>
    /// The update function receives the latest Current while the lock is held. Current is assigned
    /// only after SaveAsync completes, so if the function, validation or the write throws, Current
    /// keeps its old value.
    /// </summary>
    public async Task UpdateAsync(Func<AppSettings, AppSettings> update,
                                  CancellationToken cancellationToken = default)
    {
        await edits.WaitAsync(cancellationToken);
        try
        {
            var next = update(Current);
            await store.SaveAsync(next, cancellationToken);
            Current = next;
        }
        finally { edits.Release(); }
    }
}

/// <summary>
/// directory holds the copied sound files. validateAudio returns a duration in seconds for a file
/// path, which ImportAsync checks against MaximumSeconds.
/// </summary>
public sealed class CustomCueSoundStore(string directory, AppSettingsEditor settings,
    Func<string, CancellationToken, Task<double>> validateAudio)
{
    public const long MaximumBytes = 5L * 1024 * 1024;
    public const double MaximumSeconds = 10;
    private readonly SemaphoreSlim changes = new(1);

    /// <summary>
    /// Returns null when no custom sound is selected, when its name fails OwnedPath, or when the
    /// file no longer exists.
    /// </summary>
    public string? ResolvePath()
    {
        var path = OwnedPath(settings.Current.CustomCueSound);
        return path is not null && File.Exists(path) ? path : null;
    }

    public async Task ImportAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        // The extension check is case-insensitive, so "Cue.WAV" is accepted and stored as ".wav".
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension is not (".wav" or ".mp3"))
            throw new InvalidDataException("Choose a WAV or MP3 audio file.");
        await changes.WaitAsync(cancellationToken);
        string? created = null;
        try
        {
            // The stored name is a fresh GUID in N format (32 digits) plus the extension, 36
            // characters in all, which is the form OwnedPath requires. The source's own file name
            // is kept only for display.
            var selection = new CueSoundSelection(Guid.NewGuid().ToString("N") + extension,
                Path.GetFileName(sourcePath));
            Directory.CreateDirectory(directory);
            created = OwnedPath(selection)!;
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read,
                FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // The stream length gives an early refusal. The running total below is checked
                // again because the bytes actually read can differ from the reported length.
                if (source.Length > MaximumBytes || source.Length == 0)
                    throw new InvalidDataException("Choose an audio file up to 5 MB that is not empty.");
                // CreateNew fails rather than overwrite a file that already has this name.
                await using var target = new FileStream(created, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 65536, FileOptions.Asynchronous);
                var buffer = new byte[65536];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    total += read;
                    if (total > MaximumBytes)
                        throw new InvalidDataException("Choose an audio file up to 5 MB.");
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                if (total == 0) throw new InvalidDataException("Choose an audio file that is not empty.");
                await target.FlushAsync(cancellationToken);
            }
            // The duration is taken from the finished copy after both streams are closed. For
            // example, 10.0 passes, while 10.5, 0, NaN or infinity are rejected.
            var duration = await validateAudio(created, cancellationToken);
            if (!double.IsFinite(duration) || duration <= 0 || duration > MaximumSeconds)
                throw new InvalidDataException("Choose a sound between 0 and 10 seconds long.");
            // Last point where cancellation stops the import before the selection is saved.
            cancellationToken.ThrowIfCancellationRequested();
            var previous = settings.Current.CustomCueSound;
            await settings.UpdateAsync(current => current with { CustomCueSound = selection },
                cancellationToken);
            // Clearing created once the settings hold the new name keeps the finally block from
            // deleting the now-selected file. The old file is deleted only after the save has
            // succeeded.
            created = null;
            DeleteOwned(previous);
        }
        finally
        {
            // On any failure the partial or rejected copy is removed, and errors from that
            // deletion are ignored.
            if (created is not null) TryDelete(created);
            changes.Release();
        }
    }

    /// <summary>
    /// The selection is cleared before the old file is deleted, so a failed save leaves both the
    /// setting and the file in place.
    /// </summary>
    public async Task ResetAsync(CancellationToken cancellationToken = default)
    {
        await changes.WaitAsync(cancellationToken);
        try
        {
            var previous = settings.Current.CustomCueSound;
            await settings.UpdateAsync(current => current with { CustomCueSound = null },
                cancellationToken);
            DeleteOwned(previous);
        }
        finally { changes.Release(); }
    }

    /// <summary>
    /// Returns a path only when FileName has exactly the generated shape: 32 hex digits in N
    /// format, followed by .wav or .mp3. A name containing separators or ".." therefore can never
    /// resolve outside the directory.
    /// </summary>
    private string? OwnedPath(CueSoundSelection? selection)
    {
        var name = selection?.FileName;
        if (name is null || name.Length != 36 || !Guid.TryParseExact(name[..32], "N", out _) ||
            name[32..] is not (".wav" or ".mp3"))
            return null;
        return Path.Combine(Path.GetFullPath(directory), name);
    }

    private void DeleteOwned(CueSoundSelection? selection)
    {
        if (OwnedPath(selection) is { } path) TryDelete(path);
    }

    /// <summary>
    /// Deletion is best-effort: a locked or protected file is left behind rather than failing the
    /// operation.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
