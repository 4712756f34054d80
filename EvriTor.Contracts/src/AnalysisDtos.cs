/*
 * Immutable records for a clip-analysis exchange: a request with duration, timed transcript parts,
 * Base64 JPEG frames, a query and target seconds, wrapped with a request id and contract version,
 * and a status reporting state, clips, expiry and error.
 */
namespace EvriTor.Contracts;

public sealed record TranscriptPart(double Start, double End, string Text);
public sealed record AnalysisImage(double Time, string JpegBase64);
public sealed record SubmitAnalysis(
    double Duration,
    TranscriptPart[] Transcript,
    AnalysisImage[] Frames,
    string Query = "",
    int TargetSeconds = 30);

public sealed record AnalysisSubmission(string RequestId, SubmitAnalysis Input, int ContractVersion = 1);

public sealed record ClipSuggestion(double Start, double End, string Reason);

public sealed record AnalysisStatus(
    string RequestId,
    string State,
    ClipSuggestion[]? Clips = null,
    DateTimeOffset? ResultsExpireAt = null,
    string? ErrorCode = null);
