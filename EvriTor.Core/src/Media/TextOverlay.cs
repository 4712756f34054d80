/*
 * Describes a timed on-screen caption with position, size, style, motion and color. PresenceAt
 * works out fade-in and fade-out progress from the time window and turns it into opacity, scale
 * and rise for the chosen motion.
 */
namespace EvriTor.Core.Media;

using System.Text.Json.Serialization;

public sealed record TextOverlay
{
    [JsonConstructor]
    public TextOverlay(
        Guid Id,
        string Text,
        double Start,
        double End,
        double X = 0.5,
        double Y = 0.22,
        double Size = 0.075,
        TextStyle Style = TextStyle.Bold,
        TextMotion Motion = TextMotion.Pop,
        TextColor Color = TextColor.White)
    {
        this.Id = Id;
        this.Text = Text;
        this.Start = Start;
        this.End = End;
        this.X = X;
        this.Y = Y;
        this.Size = Size;
        this.Style = Style;
        this.Motion = Motion;
        this.Color = Color;
    }

    /// <summary>
    /// Generates a fresh Id and keeps every other setting at its default.
    /// </summary>
    public TextOverlay(string text, double start, double end) : this(Guid.NewGuid(), text, start, end)
    {
    }

    public Guid Id { get; init; }
    public string Text { get; init; }
    public double Start { get; init; }
    public double End { get; init; }
    public double X { get; init; }
    public double Y { get; init; }
    public double Size { get; init; }
    public TextStyle Style { get; init; }
    public TextMotion Motion { get; init; }
    public TextColor Color { get; init; }

    public OverlayPresence? PresenceAt(double time)
    {
        // The overlay is absent before Start, at or after End, for a NaN or infinite time, or when
        // the window is empty or inverted.
        if (!double.IsFinite(time) || time < Start || time >= End || End <= Start)
        {
            return null;
        }

        var duration = End - Start;
        // Fade-in lasts at most 0.25 s and fade-out at most 0.2 s, each capped at a third of the
        // duration; a 0.3 s overlay uses 0.1 s for both.
        var inProgress = Math.Min(1, (time - Start) / Math.Min(0.25, duration / 3d));
        var outProgress = Math.Min(1, (End - time) / Math.Min(0.2, duration / 3d));
        var edge = Math.Min(inProgress, outProgress);
        // Pop reaches full opacity 2.5 times faster than it fades out, grows from scale 0.6 to
        // 1.08 at 70% in-progress, then settles to 1; Rise starts offset by 0.04 and eases to 0
        // cubically.
        return Motion switch
        {
            TextMotion.Fade => new OverlayPresence(edge, 1, 0),
            TextMotion.Pop => new OverlayPresence(Math.Min(1, Math.Min(2.5 * inProgress, outProgress)), inProgress < 0.7 ? 0.6 + (0.48 * inProgress / 0.7) : 1.08 - (0.08 * (inProgress - 0.7) / 0.3), 0),
            TextMotion.Rise => new OverlayPresence(edge, 1, Math.Pow(1 - inProgress, 3) * 0.04),
            _ => new OverlayPresence(1, 1, 0)
        };
    }

    public void Deconstruct(
        out Guid Id,
        out string Text,
        out double Start,
        out double End,
        out double X,
        out double Y,
        out double Size,
        out TextStyle Style,
        out TextMotion Motion,
        out TextColor Color)
    {
        Id = this.Id;
        Text = this.Text;
        Start = this.Start;
        End = this.End;
        X = this.X;
        Y = this.Y;
        Size = this.Size;
        Style = this.Style;
        Motion = this.Motion;
        Color = this.Color;
    }
}
