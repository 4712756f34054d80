/*
 * Reads and writes AppSettings as indented JSON at one path, validating on both load and save.
 * Saving writes a uniquely named temporary file beside the target, then moves it over the target,
 * so the settings file is replaced whole.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvriTor.Core;

public sealed class SettingsStore
{
    /// <summary>
    /// AppTheme values are read and written by their names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter<AppTheme>() },
    };
    private readonly string filePath;

    public SettingsStore(string filePath) => this.filePath = filePath;

    public async Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file is not an error, and first run simply gets the defaults.
        if (!File.Exists(filePath)) return new AppSettings();
        await using var input = File.OpenRead(filePath);
        // A file holding the JSON literal null deserializes to null and is reported as empty.
        var settings = await JsonSerializer.DeserializeAsync<AppSettings>(
            input, JsonOptions, cancellationToken)
            ?? throw new InvalidDataException("The settings file is empty.");
        settings.Validate();
        return settings;
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        settings.Validate();
        var fullPath = Path.GetFullPath(filePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var temporaryPath = fullPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(temporaryPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(output, settings, JsonOptions, cancellationToken);
                await output.FlushAsync(cancellationToken);
            }
            // A cancellation that arrives after the write still stops before the move, so the
            // existing file is left as it was.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, fullPath, overwrite: true);
        }
        finally
        {
            // Removes the temporary file in every case where the move did not happen.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }
}
