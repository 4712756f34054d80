/*
 * Checks AnalysisStore, a SQLite ledger that reserves, finishes and counts analysis attempts per
 * account, across restarts and a UTC day change. Calling Initialize again with recoverInterrupted
 * plays a restart. Reserved work is then dropped uncounted, while dispatched work stays counted
 * and needs confirmation before a retry. The test clock starts an hour before midnight UTC, so one
 * Advance crosses the day boundary.
 */
using EvriTor.Core.Highlights;

namespace EvriTor.Tests.Services;

public sealed class AnalysisStoreTests
{
    [Fact]
    public void TheLedgerRecoversAfterACrashAndCountsPerUtcDay()
    {
        var clock = new TestClock(new DateTimeOffset(2025, 1, 1, 23, 0, 0, TimeSpan.Zero));
        var database = Path.Combine(Path.GetTempPath(), "evritor-ledger-" + Guid.NewGuid().ToString("N") + ".sqlite");
        var store = new AnalysisStore(database, clock);
        store.Initialize();
        AnalysisRequest Request(string id, bool confirmed = false) => new(id, 90, [], [], [], null, "source-hash", confirmed);
        // As the next two asserts show, the key changes with the version but not with the request
        // id or the options.
        var key = AnalysisStore.CacheKey(Request("any"), "v1");
        Assert.Equal(key, AnalysisStore.CacheKey(Request("other") with { Options = new HighlightOptions() }, "v1"));
        Assert.NotEqual(key, AnalysisStore.CacheKey(Request("any"), "v2"));
        string Refused(AnalysisRequest request, string account = "owner") =>
            Assert.Throws<AiAnalysisException>(() => store.Reserve(account, key, request)).Code;

        // Null means no cached clips and the attempt is now reserved. The allowance is three per
        // day, so Remaining falls to 2.
        Assert.Null(store.Reserve("owner", key, Request("first")));
        // A reserved attempt blocks another on the same evidence.
        Assert.Equal(("retry_confirmation", 2), (Refused(Request("second")), store.Remaining("owner")));
        // Reserved work never left the device: after a crash it is rejected and not counted, and its id may be used again.
        store.Initialize(recoverInterrupted: true);
        Assert.Equal(3, store.Remaining("owner"));
        // After recovery, another account using the same key and id is still refused.
        Assert.Equal("retry_confirmation", Refused(Request("first"), "someone-else"));
        Assert.Null(store.Reserve("owner", key, Request("first")));
        store.Finish("first", "dispatched");
        // Dispatched work may have been billed: after a crash it counts and needs confirmation.
        store.Initialize(recoverInterrupted: true);
        // The dispatched attempt stays counted at 2 left, and both its own id and a new one need
        // confirmation.
        Assert.Equal(("retry_confirmation", "retry_confirmation", 2), (Refused(Request("first")), Refused(Request("third")), store.Remaining("owner")));
        Assert.Null(store.Reserve("owner", key, Request("third", confirmed: true)));
        store.Finish("third", "completed", [new SuggestedClip(1, 31, "Ace")]);
        // Completed work keeps its count: 3 minus first and third leaves 1.
        Assert.Equal(1, store.Remaining("owner"));

        clock.Advance(3600);
        // 23:00 plus one hour is midnight UTC, so the count is back to 3 and the next reset is the
        // midnight after.
        Assert.Equal((3, new DateTimeOffset(2025, 1, 3, 0, 0, 0, TimeSpan.Zero)), (store.Remaining("owner"), store.NextReset));
        // A new id on a key with completed results returns the stored clips and spends nothing.
        Assert.Equal([new SuggestedClip(1, 31, "Ace")], store.Reserve("owner", key, Request("fourth")));
        Assert.Equal(3, store.Remaining("owner"));
        File.Delete(database);
    }
}
