namespace EvriTor.Core.Media;

public static class MediaProgress
{
    /// <summary>
    /// Estimates the time left from the rate so far, e.g. 25% done after 30 s leaves "about 2 min
    /// remaining". Empty before 2 s of work or 1% of progress, and once the work is complete, when
    /// an estimate would only jump around.
    /// </summary>
    public static string Remaining(double fraction, TimeSpan elapsed)
    {
        if (!double.IsFinite(fraction) || fraction < .01 || fraction >= 1 || elapsed < TimeSpan.FromSeconds(2)) return "";
        var seconds = elapsed.TotalSeconds * (1 - fraction) / fraction;
        return seconds < 60
            ? $"about {Math.Ceiling(seconds)} sec remaining"
            : $"about {Math.Ceiling(seconds / 60)} min remaining";
    }
}
