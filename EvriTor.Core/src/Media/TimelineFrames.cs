using System.Security.Cryptography;
using System.Text;

namespace EvriTor.Core.Media;

/// <summary>
/// Filmstrip frames, waveform pictures and Library thumbnails made by ffmpeg and kept in a cache
/// folder, so reopening a clip or view reads files instead of decoding again.
/// </summary>
public static class TimelineFrames
{
    private const int Count = 10;

    /// <summary>
    /// Ten JPEG frames from the middles of ten equal slots of the view. The cache key is the
    /// source identity (path, length, write time) and the view, so a changed file is decoded anew.
    /// Null when ffmpeg could take no frame.
    /// </summary>
    public static async Task<IReadOnlyList<byte[]>?> CreateAsync(string ffmpeg, string source, string cacheRoot, TrimRange view,
        CancellationToken cancellationToken, string? identity = null)
    {
        var folder = Path.Combine(cacheRoot, Key(source, view, identity));
        if (!Enumerable.Range(0, Count).All(index => File.Exists(Frame(folder, index))))
        {
            // Written into a scratch folder that is moved into place whole, so the cache never
            // holds half a strip.
            var scratch = folder + "." + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(scratch);
            try
            {
                // One input per frame with a fast seek before it, so long clips are not decoded
                // from the start.
                List<string> arguments = ["-hide_banner", "-loglevel", "error", "-nostdin", "-y"];
                for (var index = 0; index < Count; index++)
                    arguments.AddRange(["-ss", MediaProcessor.Seconds(view.Start + (index + .5) * view.Length / Count), "-i", source]);
                for (var index = 0; index < Count; index++)
                    arguments.AddRange(["-map", $"{index}:v:0", "-frames:v", "1", "-vf", "scale=-2:96", "-q:v", "5", Frame(scratch, index)]);
                await MediaProcessor.RunAsync(ffmpeg, arguments, cancellationToken);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.Move(scratch, folder);
            }
            finally
            {
                if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
            }
        }
        List<byte[]> frames = [];
        for (var index = 0; index < Count; index++)
            if (File.Exists(Frame(folder, index))) frames.Add(await File.ReadAllBytesAsync(Frame(folder, index), cancellationToken));
        return frames.Count == 0 ? null : frames;
    }

    /// <summary>A PNG of the first audio track's waveform across the view; null when none was drawn.</summary>
    public static Task<byte[]?> WaveformAsync(string ffmpeg, string source, string cacheRoot, TrimRange view,
        CancellationToken cancellationToken, string? identity = null) =>
        CachedAsync(ffmpeg, Path.Combine(cacheRoot, Key(source, view, identity) + ".png"),
        [
            "-ss", MediaProcessor.Seconds(view.Start), "-t", MediaProcessor.Seconds(view.Length), "-i", source,
            "-filter_complex", "[0:a:0]aformat=channel_layouts=mono,showwavespic=s=1200x80:colors=0xC8CDD4[wave]",
            "-map", "[wave]", "-frames:v", "1", "-f", "image2", "-c:v", "png",
        ], cancellationToken);

    /// <summary>A JPEG of the clip's middle frame for the Library list; null when none was taken.</summary>
    public static async Task<byte[]?> ThumbnailAsync(string ffmpeg, string source, double duration, string cacheRoot, string id,
        CancellationToken cancellationToken)
    {
        var folder = Path.Combine(cacheRoot, "Thumbnails", id);
        var info = new FileInfo(source);
        // The name carries the file's identity; a relocated or replaced video gets a new picture
        // and the old one is dropped.
        var path = Path.Combine(folder, Hash(info.FullName + "|" + info.Length + "|" + info.LastWriteTimeUtc.Ticks) + ".jpg");
        if (!File.Exists(path) && Directory.Exists(folder))
            foreach (var stale in Directory.GetFiles(folder)) File.Delete(stale);
        var at = double.IsFinite(duration) && duration > 0 ? duration / 2 : 0;
        return await CachedAsync(ffmpeg, path,
            ["-ss", MediaProcessor.Seconds(at), "-i", source, "-map", "0:v:0", "-frames:v", "1", "-vf", "scale=320:-2", "-q:v", "5", "-f", "image2", "-c:v", "mjpeg"],
            cancellationToken);
    }

    public static void DeleteThumbnail(string cacheRoot, string id)
    {
        var folder = Path.Combine(cacheRoot, "Thumbnails", id);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>Runs ffmpeg into a .partial file and keeps it only once complete and not empty.</summary>
    private static async Task<byte[]?> CachedAsync(string ffmpeg, string path, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                await MediaProcessor.RunAsync(ffmpeg, ["-hide_banner", "-loglevel", "error", "-nostdin", "-y", .. arguments, partial], cancellationToken);
                if (!File.Exists(partial) || new FileInfo(partial).Length == 0) return null;
                File.Move(partial, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(partial)) File.Delete(partial);
            }
        }
        return await File.ReadAllBytesAsync(path, cancellationToken);
    }

    private static string Frame(string folder, int index) => Path.Combine(folder, $"frame{index}.jpg");

    private static string Key(string source, TrimRange view, string? identity) =>
        Hash($"{identity ?? Path.GetFullPath(source)}|{MediaProcessor.Seconds(view.Start)}|{MediaProcessor.Seconds(view.End)}");

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..32];
}
