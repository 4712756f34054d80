using System.Text.RegularExpressions;

namespace EvriTor.Core.Speech;

/// <summary>
/// One recognized token and when it was spoken, in audio-stream-relative seconds.
/// </summary>
public sealed record SpeechToken(double Start, double End, string Text);

/// <summary>A detected cue's spoken range in the same audio-stream coordinates.</summary>
public sealed record CueSpan(double Start, double End);

/// <summary>
/// Recognized text together with its timed tokens.
/// </summary>
public sealed record SpeechResult(
    string Text,
    IReadOnlyList<SpeechToken> Tokens);

/// <summary>
/// Decides whether recognized speech is commanding EvriTor to save, skipping
/// commands that are negated earlier in the same clause.
/// </summary>
public static class CueMatcher
{
    // The wake word "evritor" that the app tells users to say, or either verb followed by "that"
    // or a misheard form of it, optionally separated by whitespace or a hyphen.
    static readonly Regex Command = new(
        @"\b(?:evritor|(?<verb>clip|click)(?:\s+|-)?(?:that|tha|dat|da))\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // "click that" followed by another word is narration, not a command.
    static readonly Regex ClickContinuation = new(
        @"^\s+\p{L}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Matched only in the text before the command, so "evritor, don't stop" still counts.
    /// </summary>
    static readonly Regex Negation = new(
        @"\b(?:don['’]?t|dont|do\s+not|didn['’]?t|did\s+not|never|not|no|stop|"
        + @"shouldn['’]?t|should\s+not|can['’]?t|cannot|won['’]?t)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matched command text ranges in text coordinates. A command is skipped
    /// when a negation appears among the last six words of its clause.
    /// </summary>
    public static IReadOnlyList<(int Start, int End)> Matches(string text)
    {
        var matches = new List<(int Start, int End)>();
        foreach (Match match in Command.Matches(text))
        {
            // "click that" followed by whitespace and a letter, as in "click that button", is
            // skipped; "evritor" is not tested this way.
            if (match.Groups["verb"].Value.Equals("click", StringComparison.OrdinalIgnoreCase)
                && ClickContinuation.IsMatch(text[(match.Index + match.Length)..]))
                continue;
            string before = text[..match.Index];
            // The clause starts after the last . ! ? ; or newline; with none, boundary is -1 and
            // the whole prefix is used.
            int boundary = before.LastIndexOfAny(['.', '!', '?', ';', '\n']);
            string segment = before[(boundary + 1)..];
            MatchCollection words = Regex.Matches(segment, @"\S+");
            // With more than six words, the clause is cut to begin at the sixth word from its end,
            // so "no" seven words back does not cancel the command.
            if (words.Count > 6) segment = segment[words[^6].Index..];
            if (!Negation.IsMatch(segment))
                matches.Add((match.Index, match.Index + match.Length));
        }
        return matches;
    }

    /// <summary>
    /// Where each detected command is spoken. Text coordinates come from
    /// concatenating tokens in order, and each match is reported as a single
    /// span from the earliest token it overlaps through the latest token's end.
    /// </summary>
    public static IReadOnlyList<CueSpan> Find(
        IReadOnlyList<SpeechToken> tokens)
    {
        var joined = new System.Text.StringBuilder();
        var ranges = new List<(int Start, int End, SpeechToken Token)>();
        foreach (var token in tokens)
        {
            // Tokens are joined with no separator, so token text must carry its own spacing for
            // word boundaries to match.
            int start = joined.Length;
            joined.Append(token.Text);
            ranges.Add((start, joined.Length, token));
        }

        return Matches(joined.ToString())
            .Select(match =>
            {
                var covered = ranges.Where(range =>
                    range.End > match.Start && range.Start < match.End)
                    .ToArray();
                // A match always overlaps at least one token because the text comes only from
                // tokens, so First and Last always find one.
                return new CueSpan(covered.First().Token.Start,
                                   covered.Last().Token.End);
            })
            .ToArray();
    }

}
