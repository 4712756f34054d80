using EvriTor.Core.Media;

namespace EvriTor.Tests.Media;

/// <summary>Reads rendered pictures and sound back with the machine's ffmpeg.</summary>
internal static class RenderedVideo
{
    /// <summary>The frame at a time, scaled by area to width x height, as bytes of the pixel format (gray, rgb24).</summary>
    public static Task<byte[]> FrameAsync(string video, double time, int width, int height, string format = "gray") =>
        RawAsync(video, ["-ss", MediaProcessor.Seconds(time), "-i", video, "-frames:v", "1", "-vf", $"scale={width}:{height}:flags=area,format={format}", "-f", "rawvideo"], "." + time);

    /// <summary>The loudest sample of the first audio track, 0 to 32767.</summary>
    public static async Task<int> PeakAsync(string video)
    {
        var pcm = await RawAsync(video, ["-i", video, "-map", "0:a:0", "-ac", "1", "-c:a", "pcm_s16le", "-f", "s16le"], ".pcm");
        return Enumerable.Range(0, pcm.Length / 2).Max(index => Math.Abs((int)BitConverter.ToInt16(pcm, index * 2)));
    }

    /// <summary>
    /// A stand-in ffmpeg that keeps a copy of the graph and text files RenderAsync leaves in its scratch folder, then
    /// runs the real ffmpeg without the two options Debian's ffmpeg 5.1 lacks (scale reset_sar, drawtext text_align).
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public static async Task<string> KeepingFfmpegAsync(string directory)
    {
        var script = Path.Combine(directory, "keeping-ffmpeg.sh");
        await File.WriteAllTextAsync(script, $"#!/bin/sh\ncp *.txt '{directory}/'\n" +
            "sed -i 's/:reset_sar=1//g; s/:text_align=C//g' graph.txt\nexec ffmpeg \"$@\"\n");
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return script;
    }

    private static async Task<byte[]> RawAsync(string video, string[] arguments, string suffix)
    {
        var file = video + suffix + ".raw";
        await MediaProcessor.RunAsync("ffmpeg", ["-hide_banner", "-loglevel", "error", "-nostdin", "-y", .. arguments, file], CancellationToken.None);
        return await File.ReadAllBytesAsync(file);
    }
}
