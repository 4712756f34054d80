/*
 * Holds a clip's manual edits as an immutable record, checks them against a source duration, keeps
 * an undo/redo history of whole snapshots, and turns edit segments into an FFmpeg filter graph
 * string. Callers replace whole projects through CreatorEditHistory.Apply, which compares
 * serialized JSON to skip edits that change nothing. EditRenderGraph.Build places each segment on
 * cumulative 60 fps frame counts and 48 kHz sample counts. It then concatenates the pieces and
 * passes the picture through a filter and an optional composition fragment, both supplied by the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace EvriTor.Core.Media;

/// <summary>The complete set of manual edits applied to a clip.</summary>
public sealed record CreatorEditProject
{
    public const int SchemaVersion = 1;
    public const int MaximumSegments = 128;
    public const int MaxJsonLength = 1_000_000;
    /// <summary>A project with no edits: every value at its default.</summary>
    public static CreatorEditProject Empty { get; } = new();

    public ImmutableArray<EditSegment> Segments { get; init; } = ImmutableArray<EditSegment>.Empty;
    public ImmutableArray<ZoomPunch> Zooms { get; init; } = ImmutableArray<ZoomPunch>.Empty;
    public ImmutableArray<TextOverlay> Texts { get; init; } = ImmutableArray<TextOverlay>.Empty;
    public CaptionLook CaptionLook { get; init; } = new(CaptionStyle.Classic, .82, .055, TextColor.Yellow, false);
    public ColorLook Color { get; init; } = new(LookFilter.None, 0, 1, 1, 0, 0);
    public SoundEdit Sound { get; init; } = new();
    public FacecamLayout Facecam { get; init; } = new(false, .72, .04, .26, .30, .36, true);
    public ImmutableArray<ReframeKey> Reframe { get; init; } = ImmutableArray<ReframeKey>.Empty;
    public double FadeIn { get; init; }
    public double FadeOut { get; init; }

    /// <summary>
    /// Reports whether anything differs from the property defaults. Each comparison restates a
    /// default literal, so changing an initializer above also means changing the matching literal
    /// here. A track counts as untouched when its volume is 1 and cleanup is 0, with track 0
    /// unmuted and every other index muted.
    /// </summary>
    [JsonIgnore]
    public bool IsActive =>
        !Segments.IsDefaultOrEmpty || !Zooms.IsDefaultOrEmpty || !Texts.IsDefaultOrEmpty ||
        CaptionLook != new CaptionLook(CaptionStyle.Classic, .82, .055, TextColor.Yellow, false) ||
        Color != new ColorLook(LookFilter.None, 0, 1, 1, 0, 0) || Sound.Volume != 1 || Sound.Music is not null || Sound.Voiceover is not null ||
        !Sound.Tracks.IsDefaultOrEmpty && Sound.Tracks.Any(t => t.Volume != 1 || t.Muted != (t.Index > 0) || t.Cleanup != 0) ||
        Facecam.Enabled || !Reframe.IsDefaultOrEmpty || FadeIn > 0 || FadeOut > 0;

    /// <summary>
    /// With no segments, the whole trimmed range plays once at speed 1 as a single piece carrying
    /// the clip id; otherwise the stored segments are returned as they are and the arguments are
    /// ignored.
    /// </summary>
    public IReadOnlyList<EditSegment> EffectiveSegments(Guid clipId, double trimStart, double trimEnd) =>
        Segments.IsDefaultOrEmpty ? ImmutableArray.Create(new EditSegment(clipId, trimStart, trimEnd, 1)) : Segments;

    /// <summary>
    /// Throws ArgumentException at the first bad value and never corrects anything. Bad values
    /// include NaN or infinity, nulls, default (uninitialized) arrays, undefined enum values and
    /// oversized collections; sourceDuration itself must be finite and positive.
    /// </summary>
    public void Validate(double sourceDuration)
    {
        In(sourceDuration, double.Epsilon, double.MaxValue);
        if (Segments.IsDefault || Zooms.IsDefault || Texts.IsDefault || Reframe.IsDefault || Sound is null || Sound.Tracks.IsDefault ||
            CaptionLook is null || Color is null || Facecam is null ||
            Segments.Length > MaximumSegments || Zooms.Length > 256 || Texts.Length > 256 || Reframe.Length > 4096 || Sound.Tracks.Length > 64) throw Bad();
        const double epsilon = .000_001;
        var ids = new HashSet<Guid>();
        // One set spans segments, zooms and texts, so an id may not repeat across those kinds
        // either, and Guid.Empty is refused.
        void Identity(Guid id) { if (id == Guid.Empty || !ids.Add(id)) throw Bad(); }
        foreach (var segment in Segments)
        {
            if (segment is null) throw Bad();
            Identity(segment.Id);
            In(segment.Start, 0, sourceDuration);
            // Each segment must last at least EditTimeline.MinimumPiece, with one microsecond of
            // slack on that length and on the source end to absorb rounding.
            In(segment.End, segment.Start + EditTimeline.MinimumPiece - epsilon, sourceDuration + epsilon);
            In(segment.Speed, .25, 4);
        }
        var last = -1d;
        foreach (var key in Reframe)
        {
            if (key is null || key.Time <= last) throw Bad();
            In(key.Time, 0, sourceDuration + epsilon); In(key.FocusX, 0, 1); In(key.FocusY, 0, 1); last = key.Time;
        }
        // Upper bound for output-timeline times: the slowest speed of .25 stretches a piece
        // fourfold, and several segments can each cover the source. For a 10 s source with 3
        // segments this is 4 × 10 × 3 = 120 s.
        var maximum = 4 * sourceDuration * Math.Max(1, Segments.Length);
        foreach (var zoom in Zooms)
        {
            if (zoom is null) throw Bad();
            Identity(zoom.Id);
            Span(zoom.Start, zoom.End, maximum);
            In(zoom.Scale, 1.05, 3); In(zoom.FocusX, 0, 1); In(zoom.FocusY, 0, 1);
        }
        foreach (var text in Texts)
        {
            if (text is null || text.Text is null || text.Text.Length > 4096 || !Enum.IsDefined(text.Style) || !Enum.IsDefined(text.Motion) || !Enum.IsDefined(text.Color)) throw Bad();
            Identity(text.Id);
            Span(text.Start, text.End, maximum);
            In(text.X, 0, 1); In(text.Y, 0, 1); In(text.Size, .02, .25);
        }
        if (!Enum.IsDefined(CaptionLook.Style) || !Enum.IsDefined(CaptionLook.Highlight) ||
            !Enum.IsDefined(Color.Filter))
            throw Bad();
        In(CaptionLook.Y, 0, 1); In(CaptionLook.Size, .01, .25);
        In(Color.Brightness, -.5, .5); In(Color.Contrast, .4, 1.8); In(Color.Saturation, 0, 2.5);
        In(Color.Warmth, -1, 1); In(Color.Vignette, 0, 1);
        In(Sound.Volume, 0, 2);
        var trackIndices = new HashSet<int>();
        foreach (var track in Sound.Tracks)
        {
            if (track is null || track.Index is < 0 or >= 64 || !trackIndices.Add(track.Index) || track.Name?.Length > 128) throw Bad();
            In(track.Volume, 0, 2); In(track.Cleanup, 0, 1);
        }
        if (Sound.Music is { } music) { AssetPath(music.Path); In(music.Start, 0, maximum); In(music.Volume, 0, 2); In(music.ClipVolume, 0, 2); }
        if (Sound.Voiceover is { } voice) { AssetPath(voice.Path); In(voice.Start, 0, maximum); In(voice.Volume, 0, 2); }
        In(Facecam.X, 0, 1); In(Facecam.Y, 0, 1); In(Facecam.Width, .05, 1); In(Facecam.Height, .05, 1); In(Facecam.Share, .15, .60);
        In(FadeIn, 0, 3); In(FadeOut, 0, 3);
    }

    internal static string Serialize(CreatorEditProject project) => System.Text.Json.JsonSerializer.Serialize(project);
    /// <summary>
    /// A JSON literal null deserializes to null and becomes the same ArgumentException; the result
    /// is not passed through Validate.
    /// </summary>
    internal static CreatorEditProject Deserialize(string payload) =>
        System.Text.Json.JsonSerializer.Deserialize<CreatorEditProject>(payload) ?? throw Bad();
    private static void Span(double start, double end, double max) { In(start, 0, max); In(end, 0, max); if (end <= start) throw Bad(); }
    private static void In(double value, double min, double max) { if (!double.IsFinite(value) || value < min || value > max) throw Bad(); }
    private static ArgumentException Bad() => new("An edit item is invalid or outside the permitted range.");
    /// <summary>
    /// Asset paths must be fully qualified local paths. Relative paths, paths starting with two
    /// backslashes, control characters and lengths over 4096 are rejected.
    /// </summary>
    private static void AssetPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length > 4096 || path.Any(char.IsControl) ||
            !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) throw Bad();
    }
}

/// <summary>
/// Linear undo/redo over whole project snapshots: applying a new edit discards the redo stack, and
/// at most 100 earlier states are kept.
/// </summary>
public sealed class CreatorEditHistory
{
    private const int Limit = 100;
    private readonly LinkedList<CreatorEditProject> past = [];
    private readonly Stack<CreatorEditProject> future = [];
    public CreatorEditHistory(CreatorEditProject current) => Current = current;
    public CreatorEditProject Current { get; private set; }
    public bool CanUndo => past.Count > 0;
    public bool CanRedo => future.Count > 0;
    public bool Apply(CreatorEditProject next)
    {
        ArgumentNullException.ThrowIfNull(next);
        // Record equality compares ImmutableArray members by array instance, so projects with the
        // same content are caught by comparing their JSON instead. An unchanged project adds no
        // history entry and returns false.
        if (ReferenceEquals(next, Current) || CreatorEditProject.Serialize(next) == CreatorEditProject.Serialize(Current)) return false;
        past.AddLast(Current);
        // Past the cap the oldest snapshot is dropped from the front, so the 101st edit forgets
        // the very first state.
        if (past.Count > Limit) past.RemoveFirst();
        Current = next; future.Clear(); return true;
    }
    public CreatorEditProject Undo()
    {
        if (past.Last is not { } previous) return Current;
        future.Push(Current); Current = previous.Value; past.RemoveLast(); return Current;
    }
    public CreatorEditProject Redo()
    {
        if (!future.TryPop(out var next)) return Current;
        past.AddLast(Current); Current = next; return Current;
    }
}

/// <summary>A deterministic signed-frame-unit timeline for the selected video and master audio rates.</summary>
internal static class EditRenderGraph
{
    public const int VideoRate = 60;
    private const int AudioRate = 48_000;

    /// <summary>
    /// Input i of the command must be segment i, because the stage labels select streams by
    /// position. When audioLanes is given, each segment's audio comes from CreatorAudioGraph, and a
    /// null result throws.
    /// </summary>
    internal static string Build(
        IReadOnlyList<EditSegment> segments,
        bool audio,
        string pictureFilter,
        string? composedPicture = null,
        IReadOnlyList<CreatorAudioLane>? audioLanes = null)
    {
        var stages = new List<string>();
        double sourceElapsed = 0;
        long videoElapsed = 0, audioElapsed = 0;
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            // Each stage's length is the difference of rounded cumulative counts, so rounding
            // errors never add up. Two 0.51 s segments at 60 fps give round(30.6) = 31 frames,
            // then 61 − 31 = 30, for a total of 61 = round(1.02 × 60).
            sourceElapsed += segment.OutputDuration;
            var nextVideo = Units(sourceElapsed, VideoRate);
            var nextAudio = Units(sourceElapsed, AudioRate);
            // The source range is retimed by speed and its last frame is cloned for 0.2 s so the
            // final trim is never short. The result is then resampled to 60 fps and cut to exactly
            // the computed frame count.
            stages.Add($"[{i}:v:0]trim=duration={MediaProcessor.Seconds(segment.Duration)},setpts=(PTS-STARTPTS)/{MediaProcessor.Seconds(segment.SafeSpeed)},tpad=stop_mode=clone:stop_duration=0.2,fps={VideoRate},trim=end_frame={nextVideo - videoElapsed}[v{i}]");
            // Without lanes, the segment's first audio stream is resampled to 48 kHz, retimed,
            // padded with silence and cut to the exact sample count, matching the video cut.
            if (audio && audioLanes is { })
                stages.Add(CreatorAudioGraph.BuildSegment(i, audioLanes, segment.Duration, segment.SafeSpeed, $"a{i}", nextAudio - audioElapsed) ??
                    throw new ArgumentException("The selected audio tracks are not available.", nameof(audioLanes)));
            else if (audio)
                stages.Add($"[{i}:a:0]atrim=duration={MediaProcessor.Seconds(segment.Duration)},aresample={AudioRate}:async=1:first_pts=0,{Tempo(segment.SafeSpeed)},apad,atrim=end_sample={nextAudio - audioElapsed},asetpts=N/SR/TB[a{i}]");
            videoElapsed = nextVideo; audioElapsed = nextAudio;
        }
        var inputs = string.Concat(Enumerable.Range(0, segments.Count).Select(i => $"[v{i}]"));
        // After concatenation, timestamps are rebuilt as frame index over 60 fps, then
        // pictureFilter produces [picture]. Without composedPicture, that picture passes unchanged
        // to [outv].
        stages.Add($"{inputs}concat=n={segments.Count}:v=1:a=0,setpts=N/({VideoRate}*TB),{pictureFilter}[picture]");
        stages.Add((composedPicture ?? "[picture]null") + "[outv]");
        if (audio)
        {
            var audioInputs = string.Concat(Enumerable.Range(0, segments.Count).Select(i => $"[a{i}]"));
            stages.Add($"{audioInputs}concat=n={segments.Count}:v=0:a=1,asetpts=N/SR/TB[outa]");
        }
        return string.Join(';', stages);
    }

    private static long Units(double seconds, int rate) =>
        checked((long)Math.Round(seconds * rate, MidpointRounding.AwayFromZero));
    /// <summary>
    /// Chains atempo factors, each between 0.5 and 2, whose product equals speed: 4 becomes
    /// atempo=2,atempo=2 and 0.25 becomes atempo=0.5,atempo=0.5. Invariant formatting keeps the
    /// decimal separator a dot.
    /// </summary>
    private static string Tempo(double speed)
    {
        var tempos = new List<string>();
        while (speed < .5) { tempos.Add("atempo=0.5"); speed *= 2; }
        while (speed > 2) { tempos.Add("atempo=2"); speed /= 2; }
        tempos.Add("atempo=" + speed.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture));
        return string.Join(',', tempos);
    }
}
