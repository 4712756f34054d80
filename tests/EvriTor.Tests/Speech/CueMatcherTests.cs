using EvriTor.Core.Speech;

namespace EvriTor.Tests.Speech;

public sealed class CueMatcherTests
{
    static int Count(string text) => CueMatcher.Matches(text).Count;

    [Fact]
    public void CommandsCountUnlessNegatedInTheirClauseOrNarratingAClick()
    {
        Assert.Equal([(4, 13)], CueMatcher.Matches("Ok, clip that"));
        Assert.Equal([1, 1, 1, 1, 0, 0, 0], new[] { "clipdat", "clip-that", "Evritor, don't stop", "clip that button", "clipboard that", "clip thatch", "eclipse" }.Select(Count));
        // A negation among the last six words of the clause cancels; one further back or in an earlier sentence does not.
        Assert.Equal([0, 0, 0, 1, 1], new[] { "don't clip that", "we can’t really clip that", "no no no wait for it, clip that",
            "no I think that was a great round honestly clip that", "Never mind. Clip that" }.Select(Count));
        // "click that" followed by another word is narration; at the end of a phrase it is a command.
        Assert.Equal([0, 1, 1, 1], new[] { "click that button", "click that", "click that!", "click that, then" }.Select(Count));

        Assert.Equal([new CueSpan(2.0, 2.6)], CueMatcher.Find([new(0, 0.3, " Don't"), new(0.3, 0.6, " clip"), new(0.6, 0.9, " that."),
            new(2.0, 2.3, " Click"), new(2.3, 2.6, " that"), new(2.6, 2.7, "!")]));
        Assert.Equal([new CueSpan(1.0, 1.5)], CueMatcher.Find([new(0.5, 1.0, " so"), new(1.0, 1.25, " clip"), new(1.25, 1.5, "dat")]));
    }
}
