/*
 * Defines the error type used across highlight analysis and the limits a request must meet before
 * it is sent. Validate checks options, duration, transcript and frames in that order, and the
 * thrown Code tells oversized input ("input_limit") from malformed input ("invalid_input").
 */
using System.Text.Json;
using EvriTor.Core.Speech;
namespace EvriTor.Core.Highlights;
public sealed record AnalysisUsage(string? ResponseId,int InputTokens,int OutputTokens);
/// <summary>
/// Code is a short reason callers branch on; MayHaveBeenBilled marks failures after which an
/// analysis may already have been used.
/// </summary>
public sealed class AiAnalysisException(string code,string message,bool mayHaveBeenBilled=false):Exception(message)
{
    public string Code{get;}=code;
    public bool MayHaveBeenBilled{get;}=mayHaveBeenBilled;
}
public static class AnalysisLimits
{
    public const int TranscriptCharacters=120_000,TranscriptSegments=6_000,Images=12,ImageBytes=65_536,OutputTokens=2_000,TimeoutSeconds=90;
    public const string Model="gpt-6-luna";
    public const string Version="luna-full-transcript-v1";
    public static void Validate(AnalysisRequest request)
    {
        (request.Options??new HighlightOptions("",30)).Validate();
        if(!double.IsFinite(request.Duration)||request.Duration is <1 or >10_800)
            throw new AiAnalysisException("input_limit","Choose a recording between one second and three hours.");
        // Lengths are summed as long so a very large transcript cannot overflow before the
        // comparison.
        if(request.Transcript.Count>TranscriptSegments||request.Transcript.Sum(s=>(long)s.Text.Length)>TranscriptCharacters)
            throw new AiAnalysisException("input_limit","This transcript is too large for one analysis. Choose a shorter recording; your saved transcript is kept.");
        foreach(var segment in request.Transcript)
            if(!double.IsFinite(segment.Start)||!double.IsFinite(segment.End)||segment.Start<0||segment.End<=segment.Start||segment.End>request.Duration)
                throw new AiAnalysisException("invalid_input","The saved transcript has invalid timing. Transcribe the recording again.");
        if(request.Frames.Count>Images)throw new AiAnalysisException("input_limit","This analysis contains too many images.");
        foreach(var frame in request.Frames)
        {
            // Cheap pre-check before decoding: (65536+2)/3*4 = 87384 is the longest base64 text
            // that 65536 bytes can produce.
            if(!double.IsFinite(frame.Time)||frame.Time<0||frame.Time>request.Duration||frame.JpegBase64.Length>(ImageBytes+2)/3*4)
                throw new AiAnalysisException("input_limit","A selected image exceeded the analysis limits.");
            // An oversized decoded image is rethrown as FormatException, so it gets
            // "invalid_input" rather than "input_limit".
            try{if(Convert.FromBase64String(frame.JpegBase64).Length>ImageBytes)throw new FormatException();}
            catch(FormatException){throw new AiAnalysisException("invalid_input","A selected image could not be read.");}
        }
    }
}
