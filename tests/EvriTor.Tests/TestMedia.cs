using EvriTor.Core.Media;

namespace EvriTor.Tests;

/// <summary>Short videos that the tests make with the machine's ffmpeg.</summary>
internal static class TestMedia
{
    /// <summary>3 s of a 160x120 test picture with a 440 Hz tone.</summary>
    public const string Clip = "-f lavfi -i testsrc=size=160x120:rate=30:duration=3 -f lavfi -i sine=frequency=440:duration=3 -c:a aac -shortest";

    public static async Task<string> VideoAsync(string path, string input = Clip, string ffmpeg = "ffmpeg")
    {
        await MediaProcessor.RunAsync(ffmpeg,
            ["-hide_banner", "-loglevel", "error", "-nostdin", "-y", .. input.Split(' '), "-c:v", "libx264", "-pix_fmt", "yuv420p", path],
            CancellationToken.None);
        return path;
    }
}
