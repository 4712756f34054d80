/*
 * Exercises the SQLite-backed clip store from end to end. Each test instance gets a fresh
 * temporary folder holding a library database, and the constructor initializes the store before
 * any other call. The first test follows clip rows through saving, interrupted work, renaming,
 * relocation, review and deletion. The second test checks that exports, transcripts, transcript
 * chunks, recordings and recording jobs are each keyed and ordered independently. Dispose deletes
 * the folder along with the database, so no state carries from one test to the next.
 */
using EvriTor.Core.Clips;
using EvriTor.Core.Highlights;
using EvriTor.Core.Media;

namespace EvriTor.Tests.Clips;

public sealed class ClipStoreTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives every test instance its own folder, so no two instances share a
    /// database file.
    /// </summary>
    readonly string directory = Directory.CreateTempSubdirectory("evritor-store-").FullName;
    readonly ClipStore store;

    public ClipStoreTests()
    {
        store = new ClipStore(Path.Combine(directory, "library.sqlite"));
        // Initialize must run before any other store call; the first test calls it a second time
        // to act out reopening the library.
        store.Initialize();
    }

    public void Dispose() => Directory.Delete(directory, true);

    /// <summary>
    /// Single throws when the id is missing or appears twice, so every lookup also asserts that the
    /// clip exists exactly once.
    /// </summary>
    ClipRecord Clip(string id) => store.List().Single(clip => clip.Id == id);

    [Fact]
    public async Task ReopeningFailsUnfinishedWorkAndClipRowsKeepTheirReviewUntilDeleted()
    {
        var video = Path.Combine(directory, "clip.mp4");
        File.WriteAllText(video, "video");
        // Begin opens a clip row as unfinished. CompleteAsync finishes "kept" with its written
        // file, while "interrupted" is left unfinished on purpose.
        store.Begin("kept", "voice");
        await store.CompleteAsync("kept", video, video, 4);
        store.Begin("interrupted", "button");
        // This export stays in the exporting state, so the next Initialize finds unfinished work
        // of both kinds.
        store.StartExport(new ExportJob("export-1", "kept", "exporting", Path.Combine(directory, "out.mp4"), 0, 4));
        // Initializing again works like reopening the app: unfinished saves and exports become
        // failures with a message, and the finished clip stays ready with no error.
        store.Initialize();
        Assert.Equal(("failed", "Save interrupted. Retry if the original replay is available."), (Clip("interrupted").Status, Clip("interrupted").Error));
        Assert.Equal(("failed", "Export interrupted. Retry from the original clip."), store.LatestExport("kept") is { } export ? (export.Status, export.Error) : default);
        Assert.Equal(("ready", null), (Clip("kept").Status, Clip("kept").Error));

        // Renaming trims the ends and collapses each run of spaces, tabs and newlines into a
        // single space.
        store.Rename("kept", "  Ace \t clutch\n round  ");
        Assert.Equal("Ace clutch round", Clip("kept").Title);
        // The input is 124 characters: 119 x's, a space and "tail". The expected name keeps only
        // the 119 x's and drops the trailing word and the space before it.
        store.Rename("kept", new string('x', 119) + " tail");
        Assert.Equal(new string('x', 119), Clip("kept").Name);
        // A blank name clears Name to null instead of storing spaces.
        store.Rename("kept", "   ");
        Assert.Null(Clip("kept").Name);
        // Renaming an id that has no row throws IOException.
        Assert.Throws<IOException>(() => store.Rename("gone", "Name"));
        // Relocate receives a path relative to the current directory. The clip must then hold the
        // full path, be ready again and have its error cleared.
        store.Relocate("interrupted", Path.GetRelativePath(Environment.CurrentDirectory, video), 4);
        Assert.Equal(("ready", video, null), (Clip("interrupted").Status, Clip("interrupted").FilePath, Clip("interrupted").Error));

        // A clip with no saved review returns the default ClipReview rather than null.
        Assert.Equal(new ClipReview(), store.Review("kept"));
        store.SetDecision("kept", "Keep");
        Assert.Equal(new ClipReview(Decision: "Keep"), store.Review("kept"));
        var review = new ClipReview(4, "Cut", 1, 3, "nice", OutputAspectRatio.Portrait, new VideoCropPosition(0.25, 0.75));
        // The last argument is the clip's 4 s duration, which bounds the review range; an End of
        // 4.5 is rejected below.
        store.SaveReview("kept", review, 4);
        // Only the decision and transcript change on their own; stars, range and framing stay.
        store.SetDecision("kept", "Keep");
        store.SetClipTranscript("kept", null);
        Assert.Equal(review with { Decision = "Keep", Transcript = null }, store.Review("kept"));
        // Decisions maps clip id to decision and lists only clips that have one, so "interrupted"
        // is absent.
        Assert.Equal(new Dictionary<string, string> { ["kept"] = "Keep" }, store.Decisions());
        Assert.Throws<ArgumentException>(() => store.SaveReview("kept", review with { End = 4.5 }, 4));
        // Only the known decision words are accepted, so "Maybe" throws ArgumentException.
        Assert.Throws<ArgumentException>(() => store.SetDecision("kept", "Maybe"));

        // Transcripts are keyed by video id and model name, not by clip id, so deleting the clip
        // leaves this one in place.
        store.SaveTranscript("kept-video", "base", "[]");
        store.Delete("kept");
        // Delete removes the clip's export and review along with its row, while the transcript
        // stored under "kept-video" survives.
        Assert.Equal((null, new ClipReview(), "[]"), (store.LatestExport("kept"), store.Review("kept"), store.Transcript("kept-video", "base")));
        Assert.Equal("interrupted", Assert.Single(store.List()).Id);
    }

    [Fact]
    public void ExportsTranscriptsAndRecordingsAreKeptUnderTheirOwnKeys()
    {
        // Two exports of one clip: LatestExport returns "second", which was started and finished
        // last, together with the failure status and message set by FinishExport.
        store.StartExport(new ExportJob("first", "clip", "exporting", "/exports/a.mp4", 0, 2));
        store.StartExport(new ExportJob("second", "clip", "exporting", "/exports/b.mp4", 1, 3));
        store.FinishExport("first", "ready", null);
        store.FinishExport("second", "failed", "Disk full.");
        Assert.Equal(new ExportJob("second", "clip", "failed", "/exports/b.mp4", 1, 3, "Disk full."), store.LatestExport("clip"));

        // Saving the same video and model again replaces the text. Another model is a separate
        // entry, and a video with nothing saved returns null.
        store.SaveTranscript("video-1", "base", "[1]");
        store.SaveTranscript("video-1", "small", "[2]");
        store.SaveTranscript("video-1", "base", "[3]");
        Assert.Equal(("[3]", "[2]", null), (store.Transcript("video-1", "base"), store.Transcript("video-1", "small"), store.Transcript("video-2", "base")));
        // Chunk keys add the start time to the video and model. Saving 29.5 twice keeps the last
        // text, and a model with no chunks returns null.
        store.SaveTranscriptChunk("video-1", "base", 0, "[a]");
        store.SaveTranscriptChunk("video-1", "base", 29.5, "[b]");
        store.SaveTranscriptChunk("video-1", "base", 29.5, "[c]");
        Assert.Equal(("[a]", "[c]", null), (store.TranscriptChunk("video-1", "base", 0), store.TranscriptChunk("video-1", "base", 29.5), store.TranscriptChunk("video-1", "small", 0)));

        // Recordings are upserted by id: the second save of "one" replaces its hash and its data.
        store.SaveRecording(new Recording("one", "/videos/one.mp4", 60, null!, null!));
        store.SaveRecording(new Recording("two", "/videos/two.mp4", 90, "hash-2", null!));
        store.SaveRecording(new Recording("one", "/videos/one.mp4", 60, "hash-1", "[]"));
        // An updated recording keeps its place; the newest added comes first.
        Assert.Equal([new Recording("two", "/videos/two.mp4", 90, "hash-2", null!), new Recording("one", "/videos/one.mp4", 60, "hash-1", "[]")], store.Recordings());

        // Recording jobs are also upserted by recording id, and the second save of "one" replaces
        // its state and completed seconds.
        store.SaveRecordingJob(new RecordingJob("one", new HighlightOptions()));
        store.SaveRecordingJob(new RecordingJob("two", new HighlightOptions("aces", 60)));
        store.SaveRecordingJob(new RecordingJob("one", new HighlightOptions(), "paused", CompletedSeconds: 30));
        // A job saved again moves to the front.
        Assert.Equal([new RecordingJob("one", new HighlightOptions(), "paused", CompletedSeconds: 30), new RecordingJob("two", new HighlightOptions("aces", 60))], store.RecordingJobs());
    }
}
