using System.IO.Compression;

namespace EvriTor.Core.Media;

/// <summary>Verified, pinned FFmpeg build (ffmpeg and ffprobe) used for every local video task.</summary>
public sealed class MediaTools
{
    /// <summary>The pinned build; the per-user copy lives in a folder of this name.</summary>
    private const string Version = "ffmpeg-8.0.1-essentials_build";
    private const string Url = "https://github.com/GyanD/codexffmpeg/releases/download/8.0.1/ffmpeg-8.0.1-essentials_build.zip";
    private const long Bytes = 106_259_850;
    private const string Sha256 = "E2AAEAA0FDBC397D4794828086424D4AAA2102CEF1FB6874F6FFD29C0B88B673";

    private readonly string directory;
    private readonly string? bundle;
    private readonly SemaphoreSlim install = new(1);

    public MediaTools(string root, string? bundledRoot)
    {
        directory = root;
        bundle = bundledRoot;
    }

    private string BundledDirectory => Path.Combine(bundle ?? Path.Combine(AppContext.BaseDirectory, "Tools"), Version);

    /// <summary>A complete bundled copy takes precedence over the per-user one, as for speech.</summary>
    private string DirectoryPath => IsComplete(BundledDirectory) ? BundledDirectory : Path.Combine(directory, Version);

    /// <summary>verified.txt is written last during install, so it marks a finished layout.</summary>
    private static bool IsComplete(string directory) =>
        File.Exists(Path.Combine(directory, "ffmpeg.exe")) &&
        File.Exists(Path.Combine(directory, "ffprobe.exe")) &&
        File.Exists(Path.Combine(directory, "verified.txt"));
    public string Ffmpeg => Path.Combine(DirectoryPath, "ffmpeg.exe");
    public string Ffprobe => Path.Combine(DirectoryPath, "ffprobe.exe");
    public bool Available => IsComplete(DirectoryPath);

    /// <summary>Downloads, verifies and unpacks the pinned build; progress reports the downloaded fraction.</summary>
    public async Task InstallAsync(IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Installs run one at a time; a second caller returns at the Available check afterwards.
        await install.WaitAsync(cancellationToken);
        string? staging = null;
        try
        {
            if (Available) return;
            Directory.CreateDirectory(directory);
            // Assembled in a fresh staging folder and moved into place in one step, so a failed or
            // cancelled install never leaves a half-filled tools directory.
            staging = Path.Combine(directory, "media-download-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            var archive = Path.Combine(staging, "ffmpeg.zip");
            await Speech.SpeechTools.DownloadAsync(Url, archive, Bytes, Sha256, cancellationToken, progress, "Video tools");
            await Task.Run(() =>
            {
                using var zip = ZipFile.OpenRead(archive);
                // Only the two programs are kept; any other layout is rejected before publishing.
                foreach (var name in new[] { "ffmpeg.exe", "ffprobe.exe" })
                    (zip.GetEntry($"{Version}/bin/{name}") ?? throw new IOException("Video tools layout was unexpected."))
                        .ExtractToFile(Path.Combine(staging, name));
            }, cancellationToken);
            File.Delete(archive);
            cancellationToken.ThrowIfCancellationRequested();
            await File.WriteAllTextAsync(Path.Combine(staging, "verified.txt"), Version, cancellationToken);
            var target = Path.Combine(directory, Version);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(staging, target);
            staging = null; // moved
        }
        finally
        {
            ScratchCleanup.DeleteDirectory(staging);
            install.Release();
        }
    }
}
