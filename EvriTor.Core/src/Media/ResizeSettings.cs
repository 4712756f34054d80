using System.Text.Json.Serialization;

namespace EvriTor.Core.Media;

/// <summary>
/// Face-cam region + size for export (and preview): the normalised source region of the face-cam and the share of the
/// final frame height it occupies.
/// </summary>
public sealed record FacecamLayout
{
	/// <summary>Whether the overlay stage is active at all.</summary>
	public bool Enabled { get; init; }

	/// <summary>Left edge of the source face-cam region, normalised (0..1).</summary>
	public double X { get; init; } = 0.72;

	/// <summary>Top edge of the source face-cam region, normalised (0..1).</summary>
	public double Y { get; init; } = 0.04;

	/// <summary>Width of the source face-cam region, normalised (0..1).</summary>
	public double Width { get; init; } = 0.26;

	/// <summary>Height of the source face-cam region, normalised (0..1).</summary>
	public double Height { get; init; } = 0.3;

	/// <summary>Output face-cam height as a fraction of the final frame height (0..1).</summary>
	public double Share { get; init; } = 0.36;

	/// <summary>Whether the face-cam overlay is rendered on top.</summary>
	public bool OnTop { get; init; } = true;

	/// <summary>The effective (clamped) face-cam share - <see cref="Share"/> bounded to 0.15..0.6, falling back to the default when not finite.</summary>
	[JsonIgnore]
	public double SafeShare => double.IsFinite(Share) ? Math.Clamp(Share, 0.15, 0.6) : 0.36;

	/// <summary>The face-cam source region <c>(X, Y, W, H)</c> with the size clamped + the origin kept inside the frame.</summary>
	[JsonIgnore]
	public (double X, double Y, double W, double H) Region
	{
		get
		{
			// Non-finite sizes fall back to the defaults; finite ones keep at least 0.05 so the
			// region never collapses.
			var width = double.IsFinite(Width) ? Math.Clamp(Width, 0.05, 1.0) : 0.26;
			var height = double.IsFinite(Height) ? Math.Clamp(Height, 0.05, 1.0) : 0.3;
			// The origin is clamped after the size, so the region never spills past the frame;
			// e.g. X 0.9 with width 0.26 becomes 0.74. A non-finite origin falls back to 0, not
			// the default.
			return (Math.Clamp(double.IsFinite(X) ? X : 0, 0, 1 - width), Math.Clamp(double.IsFinite(Y) ? Y : 0, 0, 1 - height), width, height);
		}
	}
	public FacecamLayout(bool Enabled = false, double X = 0.72, double Y = 0.04, double Width = 0.26, double Height = 0.3, double Share = 0.36, bool OnTop = true) => (this.Enabled, this.X, this.Y, this.Width, this.Height, this.Share, this.OnTop) = (Enabled, X, Y, Width, Height, Share, OnTop);
	public void Deconstruct(out bool Enabled, out double X, out double Y, out double Width, out double Height, out double Share, out bool OnTop) => (Enabled, X, Y, Width, Height, Share, OnTop) = (this.Enabled, this.X, this.Y, this.Width, this.Height, this.Share, this.OnTop);
}

/// <summary>One auto-reframe focus key - a time (s) and the focus position to centre the vertical crop on there.</summary>
public sealed record ReframeKey(double Time, double FocusX, double FocusY = 0.5)
{
	/// <summary>Interpolate the focus at <paramref name="time"/> over <paramref name="keys"/> (sorted by Time), clamped to the first/last key. <see langword="null"/> when there are no keys.</summary>
	public static VideoCropPosition? FocusAt(double time, IReadOnlyList<ReframeKey> keys)
	{
		// A NaN or infinite time gives no focus rather than snapping to an end key.
		if (!double.IsFinite(time) || keys.Count == 0) return null;
		// Times before the first key hold its focus.
		if (time <= keys[0].Time) return new VideoCropPosition(keys[0].FocusX, keys[0].FocusY);
		for (int index = 1; index < keys.Count; index++)
		{
			var from = keys[index - 1];
			var to = keys[index];
			// The first key at or after the time closes the segment; e.g. keys at 0 s (0.2) and 4
			// s (0.6) give 0.3 at 1 s.
			if (time <= to.Time)
			{
				// A zero-length span (two keys at the same time) yields 0, so the earlier key wins
				// instead of dividing by zero.
				var span = to.Time > from.Time ? (time - from.Time) / (to.Time - from.Time) : 0;
				return new VideoCropPosition(from.FocusX + ((to.FocusX - from.FocusX) * span), from.FocusY + ((to.FocusY - from.FocusY) * span));
			}
		}
		// Times past the last key hold its focus.
		return new VideoCropPosition(keys[^1].FocusX, keys[^1].FocusY);
	}
}
