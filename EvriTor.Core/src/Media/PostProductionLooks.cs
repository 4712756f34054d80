/*
 * Records describing post-production looks: colour grading values, caption styling, and timed zoom
 * punches. A ZoomPunch ramps its zoom in and out with a smooth envelope, and its scale is clamped
 * when it is evaluated rather than when it is constructed.
 */
namespace EvriTor.Core.Media;

using System.Text.Json.Serialization;

public sealed record ColorLook(
    LookFilter Filter = LookFilter.None,
    double Brightness = 0,
    double Contrast = 1,
    double Saturation = 1,
    double Warmth = 0,
    double Vignette = 0);

public sealed record CaptionLook(
    CaptionStyle Style = CaptionStyle.Classic,
    double Y = 0.82,
    double Size = 0.055,
    TextColor Highlight = TextColor.Yellow,
    bool Uppercase = false);

public sealed record ZoomPunch
{
    /// <summary>
    /// Used by JSON deserialization so that the stored Id is kept. The other constructor always
    /// generates a fresh Guid.
    /// </summary>
    [JsonConstructor]
    public ZoomPunch(Guid Id, double Start, double End, double Scale = 1.5, double FocusX = 0.5, double FocusY = 0.5)
    {
        this.Id = Id;
        this.Start = Start;
        this.End = End;
        this.Scale = Scale;
        this.FocusX = FocusX;
        this.FocusY = FocusY;
    }

    public ZoomPunch(double start, double end, double scale = 1.5, double focusX = 0.5, double focusY = 0.5)
        : this(Guid.NewGuid(), start, end, scale, focusX, focusY)
    {
    }

    public Guid Id { get; init; }

    public double Start { get; init; }

    public double End { get; init; }

    public double Scale { get; init; }

    public double FocusX { get; init; }

    public double FocusY { get; init; }

    /// <summary>
    /// Outside [Start, End], for an empty or reversed range, or for a non-finite time, the amount
    /// is 0.
    /// </summary>
    public double AmountAt(double time)
    {
        if (!double.IsFinite(time) || time < Start || time > End || End <= Start)
        {
            return 0.0;
        }
        // Each ramp lasts at most 0.3 s or a third of the span. For Start 1 and End 2 the ramp is
        // 0.3; at time 1.15 the value is 0.5, and smoothstep gives 0.5 × 0.5 × 2 = 0.5.
        var ramp = Math.Min(0.3, (End - Start) / 3.0);
        var value = Math.Clamp(Math.Min((time - Start) / ramp, (End - time) / ramp), 0.0, 1.0);
        return value * value * (3.0 - 2.0 * value);
    }

    /// <summary>
    /// Scale is clamped to 1.05–3, or becomes 1.5 if it is non-finite. The result then blends from
    /// 1 up to that scale according to AmountAt.
    /// </summary>
    public double ScaleAt(double time) =>
        1.0 + ((double.IsFinite(Scale) ? Math.Clamp(Scale, 1.05, 3.0) : 1.5) - 1.0) * AmountAt(time);

    public void Deconstruct(out Guid Id, out double Start, out double End, out double Scale, out double FocusX, out double FocusY)
    {
        Id = this.Id;
        Start = this.Start;
        End = this.End;
        Scale = this.Scale;
        FocusX = this.FocusX;
        FocusY = this.FocusY;
    }
}
