using EvriTor.Core.Media;
using EvriTor.Core.Speech;

namespace EvriTor.Core.Clips;

/// <summary>
/// Library edits that write new files: MP4 exports recorded as export jobs, edited previews and
/// ranges saved as new Library clips. The source clip is only ever read.
/// </summary>
public sealed class ClipEditing(ClipStore store, MediaProcessor media, string libraryDirectory, Func<string?> exportFolder)
{
    /// <summary>The chosen export folder, or the Library's Exports folder when none is chosen.</summary>
    public string ExportDirectory => exportFolder() ?? Path.Combine(libraryDirectory, "Exports");

    /// <summary>
    /// Renders the range (or the creator's kept pieces) to a new MP4 in the export folder, or to
    /// the chosen destination. The job is recorded as exporting and ends ready, failed or
    /// cancelled; the destination only ever names a complete file.
    /// </summary>
    public async Task<ExportJob> ExportAsync(ClipRecord clip, double start, double end, CancellationToken cancellationToken,
        IReadOnlyList<CaptionSegment>? captions = null, OutputAspectRatio aspectRatio = OutputAspectRatio.Original,
        VideoCropPosition? crop = null, string? destination = null, bool burnCaptions = false, IProgress<double>? progress = null,
        IReadOnlyList<EditSegment>? segments = null, FacecamLayout? facecam = null, IReadOnlyList<ReframeKey>? reframe = null,
        IReadOnlyList<TextOverlay>? texts = null, IReadOnlyList<ZoomPunch>? zooms = null, SoundEdit? sound = null, ColorLook? color = null)
    {
        var input = clip.FilePath ?? throw new FileNotFoundException("This clip has no video file.");
        MediaProcessor.ValidateRange(start, end, clip.Duration);
        string output;
        if (destination is null)
        {
            Directory.CreateDirectory(ExportDirectory);
            output = ExportNaming.Unique(ExportDirectory, ExportNaming.FileName(clip, aspectRatio, burnCaptions && captions is { Count: > 0 }));
        }
        else output = Path.GetFullPath(destination);
        // Like a saved copy, an export may never replace the clip or the replay it came from.
        if (ClipFiles.Same(output, input) || clip.SourcePath is not null && ClipFiles.Same(output, clip.SourcePath))
            throw new IOException("Choose another file. An export can't replace the clip or its original replay.");
        var job = new ExportJob(Guid.NewGuid().ToString("N"), clip.Id, "exporting", output, start, end);
        store.StartExport(job);
        var partial = output + ".partial";
        try
        {
            await media.RenderAsync(input, partial, segments ?? [new EditSegment(start, end)], cancellationToken, captions, burnCaptions,
                aspectRatio, crop, facecam, reframe, progress, texts, zooms, sound, color);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(partial, output, overwrite: true);
            store.FinishExport(job.Id, "ready", null);
            return job with { Status = "ready" };
        }
        catch (OperationCanceledException)
        {
            store.FinishExport(job.Id, "cancelled", null);
            throw;
        }
        catch (Exception exception)
        {
            store.FinishExport(job.Id, "failed", exception.Message);
            throw;
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    /// <summary>
    /// Renders the creator edit to a scratch file for playback. Captions are burned in, since the
    /// caption overlay is hidden while the rendered preview plays; no export job is recorded.
    /// </summary>
    public async Task RenderCreatorPreviewAsync(ClipRecord clip, string output, IReadOnlyList<EditSegment> segments,
        CancellationToken cancellationToken, IReadOnlyList<CaptionSegment>? captions = null,
        OutputAspectRatio aspectRatio = OutputAspectRatio.Original, VideoCropPosition? crop = null, FacecamLayout? facecam = null,
        IReadOnlyList<ReframeKey>? reframe = null, IProgress<double>? progress = null, IReadOnlyList<TextOverlay>? texts = null,
        IReadOnlyList<ZoomPunch>? zooms = null, SoundEdit? sound = null, ColorLook? color = null)
    {
        var input = clip.FilePath ?? throw new FileNotFoundException("This clip has no video file.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        await media.RenderAsync(input, output, segments, cancellationToken, captions, true, aspectRatio, crop, facecam, reframe,
            progress, texts, zooms, sound, color);
    }

    /// <summary>
    /// Trims the range into the Library as a new clip ("split"). A failed or cancelled save leaves
    /// neither a file nor a Library entry.
    /// </summary>
    public async Task<ClipRecord> SaveRangeAsClipAsync(ClipRecord clip, double start, double end, CancellationToken cancellationToken)
    {
        var input = clip.FilePath ?? throw new FileNotFoundException("This clip has no video file.");
        MediaProcessor.ValidateRange(start, end, clip.Duration);
        var id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(libraryDirectory);
        var destination = Path.Combine(libraryDirectory, id + ".mp4");
        var partial = destination + ".partial";
        var begun = false;
        try
        {
            await media.TrimAsync(input, partial, start, end, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(partial, destination);
            store.Begin(id, "split");
            begun = true;
            return await store.CompleteAsync(id, input, destination, end - start);
        }
        catch
        {
            if (begun) store.Delete(id);
            if (File.Exists(destination)) File.Delete(destination);
            throw;
        }
        finally
        {
            if (File.Exists(partial)) File.Delete(partial);
        }
    }

    /// <summary>Whether the clip's file lives inside the Library folder, so the app made it and may delete it.</summary>
    public static bool IsOwnedFile(ClipRecord clip, string libraryDirectory)
    {
        if (clip.FilePath is null) return false;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(libraryDirectory)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(clip.FilePath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deletes the Library copy, then the clip's records. A file outside the Library is never
    /// deleted; a file that can't be deleted keeps the records.
    /// </summary>
    public static void DeleteOwnedClip(ClipStore store, ClipRecord clip, string libraryDirectory)
    {
        if (IsOwnedFile(clip, libraryDirectory) && File.Exists(clip.FilePath)) File.Delete(clip.FilePath);
        store.Delete(clip.Id);
    }

    /// <summary>Unlists a clip whose video lives elsewhere; the file stays on disk.</summary>
    public static void RemoveFromLibrary(ClipStore store, ClipRecord clip) => store.Delete(clip.Id);
}
