/*
 * Both public entry points go through ReadVideoAsync: ValidateAsync returns its seconds, and
 * ReadVideoDimensionsAsync returns its width and height. ReadVideoAsync turns the player's
 * MediaOpened and MediaFailed events into one task result.
 */
using EvriTor.Core.Clips;

namespace EvriTor.App;

/// <summary>
/// Replay validation backed by the platform media stack: a muted, non-playing
/// temporary player opens the file within a bounded time, requires real video
/// dimensions, and reports the natural duration.
/// </summary>
internal sealed class MediaClipValidator : IClipValidator
{
    public async Task<double> ValidateAsync(string path, CancellationToken cancellationToken) =>
        (await ReadVideoAsync(path, cancellationToken)).Seconds;

    internal static async Task<(int Width, int Height)> ReadVideoDimensionsAsync(string path, CancellationToken cancellationToken)
    {
        var value = await ReadVideoAsync(path, cancellationToken);
        return (value.Width, value.Height);
    }

    private static async Task<(double Seconds, int Width, int Height)> ReadVideoAsync(string path, CancellationToken cancellationToken)
    {
        var player = new Windows.Media.Playback.MediaPlayer { AutoPlay = false, IsMuted = true };
        using (player)
        {
            Windows.Media.Core.MediaSource source = Windows.Media.Core.MediaSource.CreateFromUri(new Uri(path));
            using (source)
            {
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside the media event handler.
                var opened = new TaskCompletionSource<(double Seconds, int Width, int Height)>(TaskCreationOptions.RunContinuationsAsynchronously);
                player.MediaOpened += (_, _) =>
                {
                    var session = player.PlaybackSession;
                    // A file that opens with a zero width or height is rejected, even if it has a
                    // duration.
                    if (session.NaturalVideoWidth == 0 || session.NaturalVideoHeight == 0)
                    {
                        opened.TrySetException(new IOException("The replay contains no playable video."));
                        return;
                    }
                    // NaturalVideoWidth and NaturalVideoHeight are unsigned, so checked casts
                    // throw OverflowException rather than wrap to a negative int.
                    opened.TrySetResult((session.NaturalDuration.TotalSeconds, checked((int)session.NaturalVideoWidth), checked((int)session.NaturalVideoHeight)));
                };
                player.MediaFailed += (_, _) => opened.TrySetException(new IOException("Windows couldn't play this replay. Check the OBS recording format/codec; the original file is preserved."));
                // Both handlers are attached before Source is set, so an immediate open or failure
                // cannot be missed.
                player.Source = source;
                // WaitAsync throws TimeoutException after 15 seconds, or
                // OperationCanceledException on cancellation. Because events use TrySet, a late
                // event cannot change the result.
                return await opened.Task.WaitAsync(TimeSpan.FromSeconds(15), cancellationToken);
            }
        }
    }
}
