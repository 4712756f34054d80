namespace EvriTor.Core.Speech;

/// <summary>
/// Turns cues found in overlapping windows into stream-relative spans, reporting a cue heard in two
/// windows once.
/// </summary>
public sealed class CueTracker
{
    private double heardUntil = double.NegativeInfinity;

    public IReadOnlyList<CueSpan> Accept(AudioWindow window, SpeechResult result)
    {
        var accepted = new List<CueSpan>();
        foreach (var span in CueMatcher.Find(result.Tokens))
        {
            var cue = new CueSpan(window.Offset + span.Start, window.Offset + span.End);
            // A span overlapping an already reported cue is the same words seen again in the
            // overlap of the next window.
            if (cue.Start < heardUntil) continue;
            heardUntil = cue.End;
            accepted.Add(cue);
        }
        return accepted;
    }
}
