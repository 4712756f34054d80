/*
 * Exercises HighlightWorkflow's two checks in one test: picking 30-second transcript clips, with
 * or without a search query, and validating externally supplied suggestions. The query case shows
 * clips centred on matching captions, clamped to the recording, ordered with the segment holding
 * the most query words first. A segment that falls inside an already chosen clip adds no clip of
 * its own. The validation case pins the limits on count, length, reason text and end time, and
 * which exception type each breach raises.
 */
using EvriTor.Core.Highlights;
using EvriTor.Core.Speech;

namespace EvriTor.Tests.Services;

public sealed class HighlightCandidatesTests
{
    [Fact]
    public void CandidatesFollowTheQueryWithoutMostlyRepeatingAndSuggestionsStayBounded()
    {
        CaptionSegment[] transcript = [new(10, 12, "an ace"), new(100, 102, "ACE and a clutch"), new(105, 107, "clutch again"), new(200, 202, "aces everywhere"), new(290, 292, "clutch")];
        const string Matching = "Matches words in your description; review the context.";
        // Worked numbers: segment 100–102 has centre 101, so its clip is 86–116; segment 10–12
        // gives −4–26, shifted to 0–30; segment 290–292 gives 276–306, shifted back to 270–300.
        // The segment at 105 lies inside 86–116 and adds nothing.
        Assert.Equal([new SuggestedClip(86, 116, Matching), new SuggestedClip(0, 30, Matching), new SuggestedClip(270, 300, Matching)],
            HighlightWorkflow.SelectTranscriptCandidates(transcript, 300, new HighlightOptions("Ace, clutch!")));
        const string Sample = "Speech sample from this recording; review the context.";
        // Without a query, samples are spread over the whole recording rather than taken from its start.
        var speech = Enumerable.Range(0, 10).Select(index => new CaptionSegment(5 + 20 * index, 7 + 20 * index, "words")).ToArray();
        // Speech segments sit at 5, 25, … 185 s in a 200 s recording, yet five clips start at 0,
        // 31, 71, 111 and 151.
        Assert.Equal([0.0, 31, 71, 111, 151], HighlightWorkflow.SelectTranscriptCandidates(speech, 200, new HighlightOptions()).Select(clip => clip.Start));
        Assert.Equal(Sample, HighlightWorkflow.SelectTranscriptCandidates(speech, 200, new HighlightOptions())[0].Reason);
        // A query of 301 characters is rejected as an argument error before any clip is chosen.
        Assert.Throws<ArgumentException>(() => HighlightWorkflow.SelectTranscriptCandidates(transcript, 300, new HighlightOptions(new string('q', 301))));

        // 120 s is an accepted clip length, and a clip ending exactly at the 131 s duration is in
        // range.
        SuggestedClip[] fine = [new(0, 120, "Two minutes"), new(130, 131, "A second")];
        Assert.Equal(fine, HighlightWorkflow.ValidateSuggestions(fine, 131));
        // Six suggestions are too many. Here they are also identical copies.
        Assert.Throws<InvalidDataException>(() => HighlightWorkflow.ValidateSuggestions(Enumerable.Repeat(new SuggestedClip(0, 1, "Again"), 6), 131));
        Assert.Throws<InvalidDataException>(() => HighlightWorkflow.ValidateSuggestions([new(0, 121, "Too long")], 131));
        // A reason that is only whitespace counts as blank.
        Assert.Throws<InvalidDataException>(() => HighlightWorkflow.ValidateSuggestions([new(0, 1, " ")], 131));
        // An end past the duration is an argument error rather than InvalidDataException, unlike
        // the content faults above.
        Assert.Throws<ArgumentException>(() => HighlightWorkflow.ValidateSuggestions([new(130, 132, "Past the end")], 131));
    }
}
