using System.Text.Json;
using System.Text.Json.Serialization;
using EvriTor.Core.Highlights;

namespace EvriTor.Core.Media;

/// <summary>One sampled grayscale frame.</summary>
public sealed record ReframeFrame(double Time, byte[] Luma, bool Discontinuity = false);
