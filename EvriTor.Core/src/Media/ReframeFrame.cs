using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvriTor.Core.Highlights;

namespace EvriTor.Core.Media;

/// <summary>One sampled grayscale frame.</summary>
public sealed record ReframeFrame(double Time, byte[] Luma, bool Discontinuity = false);

/// <summary>
/// Follows the action for a cropped or facecam layout: each kept piece is sampled as small
/// grayscale frames, the picture change between neighbouring frames marks where things move, and
/// every second of source with movement gives one focus key that centres the crop on it.
/// </summary>
public sealed class AutoReframe(string ffmpeg, string ffprobe)
{
    private const int Width = 64, Height = 36, Rate = 4;
    /// <summary>Gray differences up to this are encoder noise, not movement.</summary>
    private const int Noise = 12;

    public async Task<ImmutableArray<ReframeKey>> AnalyzeAsync(string path, IReadOnlyList<EditSegment> segments, OutputAspectRatio aspect,
        CancellationToken cancellationToken, IProgress<double>? progress = null, FacecamLayout? facecam = null)
    {
        var info = await new MediaProcessor(ffmpeg, ffprobe).ProbeAsync(path, cancellationToken);
        var scratch = Path.Combine(Path.GetTempPath(), "EvriTor-reframe-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            List<ReframeFrame> frames = [];
            for (var index = 0; index < segments.Count; index++)
            {
                var segment = segments[index];
                var file = Path.Combine(scratch, index + ".gray");
                await MediaProcessor.RunAsync(ffmpeg, ["-hide_banner", "-loglevel", "error", "-nostdin", "-y",
                    "-ss", MediaProcessor.Seconds(segment.Start), "-t", MediaProcessor.Seconds(segment.Duration), "-i", path,
                    "-map", "0:v:0", "-vf", $"fps={Rate},scale={Width}:{Height},format=gray", "-f", "rawvideo", file], cancellationToken);
                var pixels = await File.ReadAllBytesAsync(file, cancellationToken);
                // The first frame of every piece starts afresh: the piece before it is not its past.
                for (var frame = 0; (frame + 1) * Width * Height <= pixels.Length; frame++)
                    frames.Add(new(Math.Min(segment.End, segment.Start + (double)frame / Rate),
                        pixels[(frame * Width * Height)..((frame + 1) * Width * Height)], frame == 0));
                progress?.Report((index + 1d) / segments.Count);
            }
            return Keys(frames, info, aspect, facecam);
        }
        finally
        {
            Directory.Delete(scratch, true);
        }
    }

    private static ImmutableArray<ReframeKey> Keys(IReadOnlyList<ReframeFrame> frames, MediaInfo info, OutputAspectRatio aspect, FacecamLayout? facecam)
    {
        // The crop's share of the source, as EditRenderLayout cuts it: the gameplay band of the
        // portrait facecam layout, otherwise the largest crop of the chosen shape.
        double cropWidth, cropHeight;
        var camera = aspect == OutputAspectRatio.Portrait && facecam is { Enabled: true } ? facecam.Region : ((double X, double Y, double W, double H)?)null;
        if (camera is not null)
        {
            var canvas = VideoFraming.Canvas(info.Width, info.Height, aspect);
            var (width, height) = EditRenderLayout.FillCrop(info.Width, info.Height, canvas.Width, canvas.Height - EditRenderLayout.CameraBand(canvas.Height, facecam!));
            (cropWidth, cropHeight) = (width / (double)info.Width, height / (double)info.Height);
        }
        else
        {
            var crop = VideoFraming.SourceCrop(info.Width, info.Height, aspect, new());
            (cropWidth, cropHeight) = (crop.Width / (double)info.Width, crop.Height / (double)info.Height);
        }
        // Per second of source: movement-weighted sums of x, y and time.
        var seconds = new SortedDictionary<long, (double X, double Y, double Weight, double Time, int Frames)>();
        for (var index = 1; index < frames.Count; index++)
        {
            var (previous, current) = (frames[index - 1], frames[index]);
            if (current.Discontinuity) continue;
            double sumX = 0, sumY = 0, weight = 0;
            for (var y = 0; y < Height; y++)
                for (var x = 0; x < Width; x++)
                {
                    var (u, v) = ((x + .5) / Width, (y + .5) / Height);
                    // The webcam moves all the time; its picture has its own band and is no action.
                    if (camera is { } region && u >= region.X && u < region.X + region.W && v >= region.Y && v < region.Y + region.H) continue;
                    var change = Math.Abs(current.Luma[y * Width + x] - previous.Luma[y * Width + x]) - Noise;
                    if (change <= 0) continue;
                    sumX += u * change; sumY += v * change; weight += change;
                }
            if (weight == 0) continue;
            var second = (long)Math.Floor(current.Time);
            var sum = seconds.GetValueOrDefault(second);
            seconds[second] = (sum.X + sumX, sum.Y + sumY, sum.Weight + weight, sum.Time + current.Time, sum.Frames + 1);
        }
        // The crop is centred on the movement, kept inside the frame; a crop as large as the frame
        // has no room to move and stays centred.
        static double Position(double centre, double size) => size >= 1 ? .5 : Math.Clamp((centre - size / 2) / (1 - size), 0, 1);
        return [.. seconds.Values.Select(sum => new ReframeKey(sum.Time / sum.Frames,
            Position(sum.X / sum.Weight, cropWidth), Position(sum.Y / sum.Weight, cropHeight)))];
    }
}
