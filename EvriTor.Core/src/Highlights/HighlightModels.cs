/*
 * Holds the data passed into highlight analysis (transcript, sampled frames, candidate clips) and
 * the clips that come back. It also defines the analyzer contract, and a demo analyzer that echoes
 * candidates without calling any AI.
 */
using System.Text.Json.Serialization;

namespace EvriTor.Core.Highlights;

public sealed record SuggestedClip(double Start, double End, string Reason)
{
    /// <summary>
    /// JsonIgnore keeps this derived text out of serialized output. The hh format shows only the
    /// hours within a day, so 90000 seconds formats as "01:00:00".
    /// </summary>
    [JsonIgnore]
    public string Range => $"{TimeSpan.FromSeconds(Start):hh\\:mm\\:ss} – {TimeSpan.FromSeconds(End):hh\\:mm\\:ss}";
}

public sealed record FrameSample(double Time, string JpegBase64, double Motion, double AudioEnergy);
public sealed record AnalysisRequest(
    string RequestId,
    double Duration,
    IReadOnlyList<Speech.CaptionSegment> Transcript,
    IReadOnlyList<FrameSample> Frames,
    IReadOnlyList<SuggestedClip> Candidates,
    HighlightOptions? Options = null,
    string? SourceIdentity = null,
    bool RetryConfirmed = false);
public interface IHighlightAnalyzer
{
    /// <summary>
    /// Implementers that don't override these defaults report "demo-v1", no usage, and a validation
    /// that does nothing.
    /// </summary>
    string CacheVersion => "demo-v1";
    Task<IReadOnlyList<SuggestedClip>> AnalyzeAsync(AnalysisRequest request, CancellationToken cancellationToken);
    AnalysisUsage? LastUsage => null;
    void ValidateConfiguration() { }
}

public sealed class DemoHighlightAnalyzer : IHighlightAnalyzer
{
    public Task<IReadOnlyList<SuggestedClip>> AnalyzeAsync(AnalysisRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Fewer than three candidates yields fewer clips. Each `with` copy keeps Start and End and
        // rewrites only Reason.
        return Task.FromResult<IReadOnlyList<SuggestedClip>>(request.Candidates.Take(3).Select(candidate => candidate with { Reason = "Local demo · " + candidate.Reason + " (no AI called)" }).ToArray());
    }
}
