/*
 * Runs clip editing against real ffmpeg and ffprobe on a short generated video. The tests cover a
 * trimmed and cropped export, a cancelled export, an export aimed at the clip's own file, saving a
 * range as a new library clip, and deletion that is limited to files inside the Library folder.
 * Each test instance has its own temporary folder with a fresh store and a Library subfolder.
 * ClipAsync writes the video outside the Library and records it through Begin and then
 * CompleteAsync, the order the store needs before the clip can be edited.
 */
using EvriTor.Core.Clips;
using EvriTor.Core.Media;
using EvriTor.Tests.Media;

namespace EvriTor.Tests.Editing;

public sealed class ClipEditingTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("evritor-editing-").FullName;
    private readonly ClipStore store;

    public ClipEditingTests()
    {
        store = new ClipStore(Path.Combine(directory, "library.sqlite"));
        store.Initialize();
    }

    public void Dispose() => Directory.Delete(directory, true);

    private string Library => Path.Combine(directory, "Library");

    /// <summary>
    /// Builds a ClipEditing over the shared store with the given ffmpeg path; the final callback
    /// here always returns null.
    /// </summary>
    private ClipEditing Editing(string ffmpeg = "ffmpeg") => new(store, new MediaProcessor(ffmpeg, "ffprobe"), Library, () => null);

    /// <summary>A 3 s, 160x120 clip with sound, recorded in the store from outside the Library.</summary>
    private async Task<ClipRecord> ClipAsync()
    {
        var path = await TestMedia.VideoAsync(Path.Combine(directory, "replay.mp4"));
        return await Record("replay", path, 3);
    }

    private async Task<ClipRecord> Record(string id, string path, double duration)
    {
        store.Begin(id, "button");
        // The same path serves as both the clip file and its source replay.
        return await store.CompleteAsync(id, path, path, duration);
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task ExportsATrimmedCropIntoTheExportFolderAsAReadyJob()
    {
        var clip = await ClipAsync();
        // Debian's ffmpeg 5.1 has no scale reset_sar, which the crop graph asks for; this stand-in
        // keeps the graph ffmpeg was given and runs it without that option.
        var ffmpeg = await RenderedVideo.KeepingFfmpegAsync(directory);

        // Exports 0.5–2.5 s of the 3 s clip as a square, with crop position (0, .5).
        var job = await Editing(ffmpeg).ExportAsync(clip, .5, 2.5, CancellationToken.None,
            aspectRatio: OutputAspectRatio.Square, crop: new VideoCropPosition(0, .5));

        Assert.Equal(job, store.LatestExport(clip.Id));
        Assert.Equal(("ready", Path.Combine(Library, "Exports")), (job.Status, Path.GetDirectoryName(job.OutputPath)));
        Assert.EndsWith(" 1x1.mp4", job.OutputPath);
        // The 160x120 source gives a 120x120 square, the largest that fits its height, starting at
        // x 0. It is then scaled to 160x160, so the output keeps the source width.
        Assert.Contains("crop=120:120:0:0:exact=1,scale=160:160:reset_sar=1", await File.ReadAllTextAsync(Path.Combine(directory, "graph.txt")));
        var info = await new MediaProcessor("ffmpeg", "ffprobe").ProbeAsync(job.OutputPath);
        Assert.Equal((160, 160, true), (info.Width, info.Height, info.HasAudio));
        Assert.InRange(info.Duration, 1.9, 2.1);
        // Once the job is ready, no .partial file may remain in the export folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(Library, "Exports"), "*.partial"));
    }

    [Fact]
    public async Task ACancelledExportIsRecordedAsCancelledAndLeavesNoFile()
    {
        var clip = await ClipAsync();
        // A token that is already cancelled makes the export throw, yet a job row is still written
        // with the status cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Editing().ExportAsync(clip, 0, 2, new CancellationToken(true)));
        var job = store.LatestExport(clip.Id)!;
        Assert.Equal("cancelled", job.Status);
        Assert.False(File.Exists(job.OutputPath));
    }

    [Fact]
    public async Task AnExportCannotReplaceItsOwnClip()
    {
        var clip = await ClipAsync();
        // An export aimed at the clip's own file throws IOException before any job row is written.
        await Assert.ThrowsAsync<IOException>(() => Editing().ExportAsync(clip, 0, 2, CancellationToken.None, destination: clip.FilePath));
        Assert.Null(store.LatestExport(clip.Id));
    }

    [Fact]
    public async Task SavesARangeAsANewPlayableLibraryClip()
    {
        var clip = await ClipAsync();

        // Saving 1–2.5 s creates a clip of about 1.5 s with the trigger "split". Its source is the
        // original clip's file, and its file is written directly into the Library folder.
        var saved = await Editing().SaveRangeAsClipAsync(clip, 1, 2.5, CancellationToken.None);

        Assert.Equal(saved, store.List().Single(record => record.Id == saved.Id));
        Assert.Equal(("split", "ready", clip.FilePath, Library), (saved.Trigger, saved.Status, saved.SourcePath, Path.GetDirectoryName(saved.FilePath)));
        var info = await new MediaProcessor("ffmpeg", "ffprobe").ProbeAsync(saved.FilePath);
        Assert.True(info.HasAudio);
        Assert.InRange(info.Duration, 1.4, 1.6);
    }

    [Fact]
    public async Task OnlyFilesInsideTheLibraryAreDeletedWithTheirClip()
    {
        Directory.CreateDirectory(Library);
        // "Library2" shares the Library's name as a prefix but is another folder.
        Directory.CreateDirectory(Library + "2");
        foreach (var file in new[] { Path.Combine(Library, "owned.mp4"), Path.Combine(Library + "2", "outside.mp4") })
            await File.WriteAllBytesAsync(file, [1]);
        var owned = await Record("owned", Path.Combine(Library, "owned.mp4"), 1);
        var outside = await Record("outside", Path.Combine(Library + "2", "outside.mp4"), 1);

        // Ownership must compare whole folder paths, not string prefixes, or the file in Library2
        // would count as inside Library.
        Assert.Equal((true, false), (ClipEditing.IsOwnedFile(owned, Library), ClipEditing.IsOwnedFile(outside, Library)));
        // Both calls remove the row from the store, but a file is deleted from disk only when it
        // lies inside the Library.
        ClipEditing.DeleteOwnedClip(store, owned, Library);
        ClipEditing.DeleteOwnedClip(store, outside, Library);

        Assert.Equal((false, true), (File.Exists(owned.FilePath), File.Exists(outside.FilePath)));
        Assert.Empty(store.List());
    }
}
