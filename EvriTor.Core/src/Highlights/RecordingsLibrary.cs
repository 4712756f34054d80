/*
 * Records hold a highlight request's options and a recording job's progress state.
 */
namespace EvriTor.Core.Highlights;

public sealed record HighlightOptions(string Query = "", int TargetSeconds = 30)
{
    public void Validate()
    {
        // Only 30- or 60-second targets pass, so 45 throws. Queries may run up to 300 characters.
        if (Query.Length > 300 || TargetSeconds is not (30 or 60)) throw new ArgumentException("Choose 30 or 60 seconds and describe the moments in 300 characters or less.");
    }
}
public sealed record RecordingJob(string RecordingId, HighlightOptions Options, string State = "running", string Message = "Preparing recording…", double CompletedSeconds = 0, double TotalSeconds = 0, string? AnalysisId = null, bool RetryConfirmed = false, string? ErrorCode = null);
