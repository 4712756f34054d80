namespace EvriTor.Core.Clips;

/// <summary>One Library row: the clip with its review decision, rating and whether its file is on disk.</summary>
public sealed record ClipListEntry(ClipRecord Clip, string Decision, int? Stars, bool FileAvailable);

/// <summary>The Library list's search, filter and sort.</summary>
public static class ClipLibraryView
{
    /// <summary>
    /// Keeps entries whose title contains the search text (case-insensitive) and that pass the
    /// filter, then sorts them. Ties fall back to newest first.
    /// </summary>
    public static IReadOnlyList<ClipListEntry> Apply(IEnumerable<ClipListEntry> entries, string? search, ClipFilter filter, ClipSort sort)
    {
        var text = search?.Trim() ?? "";
        var matches = entries.Where(entry =>
            (text.Length == 0 || entry.Clip.Title.Contains(text, StringComparison.CurrentCultureIgnoreCase)) && filter switch
            {
                ClipFilter.Unreviewed or ClipFilter.Keep or ClipFilter.Cut => entry.Decision == filter.ToString(),
                ClipFilter.Rated => entry.Stars is > 0,
                // Same rule as the row's "Missing" badge: a ready clip whose file is gone.
                ClipFilter.Missing => entry.Clip.Status == "ready" && !entry.FileAvailable,
                _ => true
            });
        // Created is a fixed-width UTC round-trip string, so ordinal order is time order.
        var newest = matches.OrderByDescending(entry => entry.Clip.Created, StringComparer.Ordinal);
        return [.. sort switch
        {
            ClipSort.Oldest => matches.OrderBy(entry => entry.Clip.Created, StringComparer.Ordinal),
            ClipSort.HighestRated => newest.OrderByDescending(entry => entry.Stars ?? 0),
            ClipSort.Longest => newest.OrderByDescending(entry => entry.Clip.Duration),
            ClipSort.Shortest => newest.OrderBy(entry => entry.Clip.Duration),
            ClipSort.Name => newest.OrderBy(entry => entry.Clip.Title, StringComparer.CurrentCultureIgnoreCase),
            _ => newest
        }];
    }

    public static string StarsText(int? stars) => stars is 1 ? "1 star" : stars is { } number ? number + " stars" : "unrated";
}
