/*
 * Checks the library list view. Apply combines a trimmed, case-insensitive search on clip names
 * with a decision or availability filter and a sort. SaveCopyAsync copies a clip without
 * overwriting the replay it came from. Entries set only the id, creation time, name, duration,
 * decision, stars and availability.
 */
using EvriTor.Core.Clips;

namespace EvriTor.Tests.Editing;

public sealed class ClipLibraryViewTests
{
    private static ClipListEntry Entry(string id, string created, string name, double duration, string decision, int? stars, bool available = true) =>
        new(new ClipRecord(id, created, "button", "ready", "", "", duration, "", name), decision, stars, available);

    [Fact]
    public void SearchFilterAndSortCombine()
    {
        ClipListEntry[] entries =
        [
            Entry("a", "2025-01-01T10:00:00.0000000+00:00", "Boss fight", 30, "Keep", 3),
            Entry("b", "2025-01-02T10:00:00.0000000+00:00", "boss clutch", 12, "Keep", 5),
            Entry("c", "2025-01-03T10:00:00.0000000+00:00", "Boss intro", 50, "Cut", 4),
            Entry("d", "2025-01-04T10:00:00.0000000+00:00", "Lobby", 20, "Unreviewed", null),
            Entry("e", "2025-01-05T10:00:00.0000000+00:00", "Boss ending", 8, "Keep", 3, available: false),
        ];

        string Ids(string search, ClipFilter filter, ClipSort sort) =>
            string.Concat(ClipLibraryView.Apply(entries, search, filter, sort).Select(entry => entry.Clip.Id));

        // " BOSS " matches a, b, c and e. The Keep filter drops c, and newest first gives e, b, a,
        // which includes the unavailable clip.
        Assert.Equal("eba", Ids(" BOSS ", ClipFilter.Keep, ClipSort.Newest));
        // Equal ratings fall back to newest first.
        Assert.Equal("bcea", Ids("", ClipFilter.Rated, ClipSort.HighestRated));
        // Longest first orders the durations 50, 30, 20, 12 and 8 seconds.
        Assert.Equal("cadbe", Ids("", ClipFilter.All, ClipSort.Longest));
        // The name sort ignores case: boss clutch, Boss ending, Boss fight, Boss intro.
        Assert.Equal("beac", Ids("boss", ClipFilter.All, ClipSort.Name));
        // Missing keeps only the entries marked unavailable.
        Assert.Equal("e", Ids("", ClipFilter.Missing, ClipSort.Oldest));
        // Unreviewed keeps only d, the clip whose decision is "Unreviewed".
        Assert.Equal("d", Ids("", ClipFilter.Unreviewed, ClipSort.Shortest));
    }

    [Fact]
    public async Task SavedCopiesNeverReplaceTheClipOrItsReplay()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var clip = Path.Combine(directory.FullName, "clip.mp4");
            var replay = Path.Combine(directory.FullName, "replay.mp4");
            await File.WriteAllTextAsync(clip, "clip");
            await File.WriteAllTextAsync(replay, "replay");

            var copy = Path.Combine(directory.FullName, "copy.mp4");
            // The third argument is the replay path; a copy to any other path receives the clip's
            // content.
            await ClipFiles.SaveCopyAsync(clip, copy, replay);
            Assert.Equal("clip", await File.ReadAllTextAsync(copy));

            // A destination equal to the replay throws IOException and leaves the replay's content
            // unchanged.
            await Assert.ThrowsAsync<IOException>(() => ClipFiles.SaveCopyAsync(clip, replay, replay));
            Assert.Equal("replay", await File.ReadAllTextAsync(replay));
        }
        finally { directory.Delete(true); }
    }
}
