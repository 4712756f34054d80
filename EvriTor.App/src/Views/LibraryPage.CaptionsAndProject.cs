/*
 * Keeps a clip's captions and its creator edit project in step with the page, the player and the
 * clip store. Captions arrive as transcript JSON and are wrapped in CaptionEdit objects whose
 * PropertyChanged events feed OnCaptionEdited. Edits are retimed, then saved after a 700 ms pause,
 * while structural commands save at once through SaveCaptionsNow. The creator project is read into
 * a CreatorEditHistory, and savedCreatorProject marks the last stored state.
 * RefreshCreatorWorkspace rebuilds the panel from the history's current project and the trim
 * range, and writes pass through ProjectForWrite and WriteReviewAndCreatorProject. Most caption
 * and creator handlers release an active creator preview and refresh the workspace before changing
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using EvriTor.Core.Clips;
using EvriTor.Core.Media;
using EvriTor.Core.Speech;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using PasteKeyboardModifiers = Windows.System.VirtualKeyModifiers;

namespace EvriTor.App.Views;

public sealed partial class LibraryPage : Page, ITrimDraftPage
{
    /// <summary>
    /// Sets the clip id and clears the dirty flag before rebuilding the list, so later saves target
    /// this clip. A blank transcript or a JSON null gives an empty list. Unlike
    /// CaptionsFromTranscript, malformed JSON here lets JsonException reach the caller.
    /// </summary>
    private void LoadCaptions(string clipId, string? transcript)
    {
        captionsClipId = clipId;
        captionsDirty = false;
        var segments = string.IsNullOrWhiteSpace(transcript)
            ? []
            : JsonSerializer.Deserialize<CaptionSegment[]>(transcript) ?? [];
        ReplaceCaptions(segments);
    }

    /// <summary>Rebuilds the tracked list so every caption update, add,
    /// import, and reset goes through one path.</summary>
    private void ReplaceCaptions(IEnumerable<CaptionSegment> segments)
    {
        // Edits, play, export-option changes and list replacement all release an active creator
        // preview first and refresh the workspace.
        if (CreatorPreviewActive)
        {
            ReleaseCreatorPreview();
            RefreshCreatorWorkspace();
        }
        // Handlers come off the old wrappers before the rebuild, so edits to discarded CaptionEdit
        // objects no longer reach OnCaptionEdited. They are attached only after the new list
        // exists.
        foreach (var caption in captions) caption.PropertyChanged -= OnCaptionEdited;
        captions = [.. segments.Select(segment => new CaptionEdit(segment))];
        foreach (var caption in captions) caption.PropertyChanged += OnCaptionEdited;
        // A new list object is bound on each replacement, so the view rebinds instead of tracking
        // item-level changes.
        CaptionList.ItemsSource = captions;
        UpdateCaptionOverlay(SafePosition());
        // Import and undo can change the list while the Export card is
        // hidden; don't let the shared editor touch controls that may not
        // be constructed yet.
        if (BurnCaptionsBox is not null) UpdateEditing();
    }

    /// <summary>
    /// Normalizes a fresh copy on each call and leaves the tracked wrappers as they are.
    /// </summary>
    private IReadOnlyList<CaptionSegment> CaptionSegments()
        => CaptionEditing.Normalize(captions.Select(caption => caption.Segment));

    /// <summary>
    /// An empty list is stored as null rather than as an empty JSON array, and LoadCaptions reads
    /// null back as an empty list.
    /// </summary>
    private string? CaptionTranscript() => captions.Count == 0
        ? null
        : JsonSerializer.Serialize<IReadOnlyList<CaptionSegment>>(CaptionSegments());

    /// <summary>
    /// Returns null for blank or unparseable text. A stored empty array or JSON null gives an empty
    /// normalized list instead, so callers can tell "no usable transcript" from "no cues".
    /// </summary>
    private static IReadOnlyList<CaptionSegment>? CaptionsFromTranscript(string? transcript)
    {
        if (string.IsNullOrWhiteSpace(transcript)) return null;
        try
        {
            return CaptionEditing.Normalize(
                JsonSerializer.Deserialize<CaptionSegment[]>(transcript) ?? []);
        }
        catch (JsonException)
        {
            // Caption JSON, unlike suggested metadata, must parse exactly.
            return null;
        }
    }

    /// <summary>Changing text or timing saves itself after a settling delay,
    /// so there is no extra step to forget. A short delay instead of saving
    /// on every keystroke or spin tick: typing a sentence would otherwise
    /// queue one save per stroke.</summary>
    private void OnCaptionEdited(object? sender, PropertyChangedEventArgs args)
    {
        // Writing Start and End below raises PropertyChanged again. The retiming flag makes those
        // nested events return at once, so they neither recurse nor restart the timer.
        if (retiming || sender is not CaptionEdit edited) return;

        if (CreatorPreviewActive)
        {
            ReleaseCreatorPreview();
            RefreshCreatorWorkspace();
        }
        if (args.PropertyName is nameof(CaptionEdit.Start) or nameof(CaptionEdit.End))
        {
            // Until the library has measured the clip, there is no upper
            // bound to clip caption times against.
            var duration = Selected?.Duration ?? double.MaxValue;
            // The corrected values are written back only when Retime's result differs from what
            // the user typed.
            var corrected = CaptionEditing.Retime(edited.Segment, edited.Start, edited.End, duration);
            if (corrected.Start != edited.Start || corrected.End != edited.End)
            {
                // NumberBox fires ValueChanged as it normalizes imprecise
                // input. Clipping can change both fields, so guard the
                // synchronous burst rather than reacting to each event.
                retiming = true;
                try
                {
                    edited.Start = corrected.Start;
                    edited.End = corrected.End;
                }
                finally
                {
                    retiming = false;
                }
            }
        }
        // The list is marked dirty before the countdown restarts, so FlushCaptionEdits can still
        // write edits made inside the window. Stop then Start restarts the full 700 ms: keystrokes
        // at 0, 300 and 600 ms produce one save at about 1300 ms.
        captionsDirty = true;
        CaptionSavedStatus.Text = "Saving caption edits…";
        // The timer is created once, on the first edit, and reused after that.
        captionSaveTimer ??= CreateCaptionSaveTimer();
        captionSaveTimer.Stop();
        captionSaveTimer.Start();
        UpdateCaptionOverlay(SafePosition());
    }

    private DispatcherQueueTimer CreateCaptionSaveTimer()
    {
        // A DispatcherQueue timer ticks on the UI thread, so SaveCaptionsNow can touch controls
        // directly.
        var timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(700);
        timer.IsRepeating = false;
        timer.Tick += (_, _) => SaveCaptionsNow();
        return timer;
    }

    /// <summary>Writes any pending caption edit immediately. Strokes typed
    /// inside the debounce window would otherwise be silently lost if the
    /// player navigated away before it fired.</summary>
    internal void FlushCaptionEdits()
    {
        // A clean list is not rewritten.
        if (captionsDirty) SaveCaptionsNow();
    }

    private void SaveCaptionsNow()
    {
        // Stopping the timer first lets an immediate save cancel any pending tick, so the same
        // edits aren't written twice.
        captionSaveTimer?.Stop();
        // With no clip loaded, pending edits are dropped without writing.
        if (captionsClipId is not { } clipId)
        {
            captionsDirty = false;
            return;
        }
        try
        {
            // The transcript is built at write time, so the latest edits are saved even if the
            // countdown started earlier.
            window.Clips.SetClipTranscript(clipId, CaptionTranscript());
            // The flag stays set when the write throws, so a later flush tries again.
            captionsDirty = false;
            // The status line is updated only if the captions still belong to the clip just
            // written.
            if (captionsClipId == clipId)
            {
                CaptionSavedStatus.Text = captions.Count == 0 ? "" : "Caption edits saved on this PC.";
            }
        }
        catch (Exception exception)
        {
            ShowError("Couldn't save caption edits: " + exception.Message);
        }
    }

    /// <summary>
    /// Caption template buttons carry their CaptionEdit as DataContext. Any other sender gives
    /// null.
    /// </summary>
    private CaptionEdit? CaptionFrom(object sender)
        => (sender as FrameworkElement)?.DataContext as CaptionEdit;

    /// <summary>Every caption command replaces the tracked cues wholesale via
    /// <see cref="ReplaceCaptions"/>, which is also what undo and imports
    /// use.</summary>
    private void ApplyCaptionChange(
        Func<IReadOnlyList<CaptionSegment>, int, IReadOnlyList<CaptionSegment>> change,
        object sender)
    {
        var caption = CaptionFrom(sender);
        // Commands do nothing while the page is Working or when the sender has no caption.
        if (caption is null || Working) return;
        try
        {
            int index = captions.IndexOf(caption);
            // The change function receives a raw, un-normalized copy of the segments plus the
            // clicked cue's index.
            ReplaceCaptions(change(captions.Select(caption => caption.Segment).ToList(), index));
            // Structural changes are written immediately rather than through the debounce timer,
            // and SaveCaptionsNow also cancels any pending tick.
            SaveCaptionsNow();
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            ShowError(exception.Message);
        }
    }

    private void OnCaptionSplit(object sender, RoutedEventArgs args)
    {
        // The split point is read once from the viewer and captured by the change function. A
        // failed read reports the error and makes no change.
        double at;
        try
        {
            at = viewer.Position;
        }
        catch (InvalidOperationException exception)
        {
            ShowError(exception.Message);
            return;
        }
        ApplyCaptionChange((segments, index) => CaptionEditing.Split(segments, index, at), sender);
    }

    private void OnCaptionMerge(object sender, RoutedEventArgs args)
        => ApplyCaptionChange(CaptionEditing.MergeWithNext, sender);

    private void OnCaptionDelete(object sender, RoutedEventArgs args)
        => ApplyCaptionChange(CaptionEditing.Delete, sender);

    private void OnCaptionPlay(object sender, RoutedEventArgs args)
    {
        var caption = CaptionFrom(sender);
        if (caption is null) return;
        if (CreatorPreviewActive)
        {
            ReleaseCreatorPreview();
            RefreshCreatorWorkspace();
        }
        // Seeks to the cue's start and toggles playback only when paused, because toggling while
        // playing would pause instead.
        viewer.SeekTo(caption.Start);
        if (!viewer.IsPlaying) viewer.TogglePlayback();
    }

    private void OnShowCaptionsChanged(object sender, RoutedEventArgs args)
        => UpdateCaptionOverlay(SafePosition());

    private void OnCaptionExportOptionChanged(object sender, RoutedEventArgs args)
    {
        if (CreatorPreviewActive)
        {
            ReleaseCreatorPreview();
            RefreshCreatorWorkspace();
        }
        // Burning can only be chosen while captions are included. If captions are not included,
        // the first hint is shown whatever the burn box holds.
        BurnCaptionsBox.IsEnabled = IncludeCaptionsBox.IsChecked == true;
        CaptionExportHint.Text = IncludeCaptionsBox.IsChecked != true
            ? "Exports won't include captions."
            : BurnCaptionsBox.IsChecked == true
                ? "Captions are drawn into the picture, so they show everywhere and can't be turned off."
                : "Without burning, captions are a subtitle track viewers can turn on in their player.";
    }

    private void UpdateCaptionOverlay(double position)
    {
        // The overlay can be null before its control is constructed.
        if (CaptionOverlay is null) return;
        if (CreatorPreviewActive)
        {
            CaptionOverlay.Visibility = Visibility.Collapsed;
            return;
        }
        // The text is null when the overlay box is unchecked, there are no cues, or no clip is
        // loaded. Otherwise it is the cue active at the given position.
        string? text = ShowCaptionsOnVideoBox.IsChecked == true
                       && captions.Count > 0
                       && loadedClipId is not null
            ? CaptionEditing.At(captions.Select(caption => caption.Segment), position)?.Text
            : null;
        if (string.IsNullOrWhiteSpace(text))
        {
            CaptionOverlay.Visibility = Visibility.Collapsed;
            return;
        }
        // Only reassign when the cue text actually changed. This runs on
        // every playback tick, and resetting Text on an unchanged string
        // would needlessly thrash XAML text layout during playback.
        var trimmed = text.Trim();
        if (CaptionOverlayText.Text != trimmed)
        {
            CaptionOverlayText.Text = trimmed;
        }
        CaptionOverlay.Visibility = Visibility.Visible;
    }

    private double SafePosition()
    {
        try
        {
            // Returns NaN instead of throwing when there is no media player or its session can't
            // be read.
            return Preview.MediaPlayer?.PlaybackSession.Position.TotalSeconds ?? double.NaN;
        }
        catch
        {
            return double.NaN;
        }
    }

    /// <summary>
    /// Dirty means the current project differs, by Equals, from the last saved one. With no history
    /// loaded, the project is never dirty.
    /// </summary>
    private bool CreatorDirty => creatorHistory is not null
        && !Equals(creatorHistory.Current, savedCreatorProject);

    private void LoadCreatorProject(ClipRecord clip)
    {
        // A missing stored project becomes an empty CreatorEditProject. On a read failure,
        // creatorReadFailed is set, which makes RefreshCreatorWorkspace hide the panel and
        // ProjectForWrite refuse to write.
        creatorClipId = clip.Id;
        try
        {
            savedCreatorProject = window.Clips.GetEditProject(clip.Id) ?? new CreatorEditProject();
            creatorHistory = new CreatorEditHistory(savedCreatorProject);
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or InvalidDataException or IOException
                or JsonException or SqliteException)
        {
            // Corrupt or newer edit JSON must not replace the source on save
            // or erase the clip's valid trim.
            creatorReadFailed = true;
            ShowError("This clip's saved edit couldn't be opened. " +
                      "Its video is unchanged. " + exception.Message);
        }
        RefreshCreatorWorkspace();
    }

    private void ResetCreatorProject()
    {
        // Clears every piece of creator state, including the read-failure flag, and returns to the
        // Trim tool.
        ReleaseCreatorPreview();
        creatorHistory = null;
        savedCreatorProject = null;
        creatorClipId = null;
        creatorSelection = null;
        creatorSelectedLane = null;
        creatorReadFailed = false;
        creatorPlayhead = 0;
        creatorTool = CreatorTool.Trim;
        creatorFollowStatus = null;
        ResetCreatorSound();
        if (CreatorPanel is not null) CreatorPanel.Visibility = Visibility.Collapsed;
    }

    private void DiscardCreatorProject()
    {
        // Does nothing until a project is loaded. Rebuilding the history from the saved project
        // also drops undo and redo steps, but the current tool is kept.
        if (savedCreatorProject is null) return;
        ReleaseCreatorPreview();
        creatorHistory = new CreatorEditHistory(savedCreatorProject);
        creatorSelection = null;
        creatorSelectedLane = null;
        creatorPlayhead = 0;
        RefreshCreatorWorkspace();
    }

    /// <summary>
    /// GUID-formatted ids are parsed directly. Any other id maps to the first 16 bytes of the
    /// SHA-256 of its UTF-8 text, so the same id always yields the same GUID.
    /// </summary>
    private static Guid TimelineClipId(string id) => Guid.TryParse(id, out var parsed) ? parsed
        : new Guid(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)).AsSpan(0, 16));

    private IReadOnlyList<EditSegment> CurrentCreatorSegments()
    {
        // Returns no pieces until the trim is loaded, a history exists and a clip id is set.
        if (!trimLoaded || creatorHistory is null || creatorClipId is not { } clipId)
            return [];
        var range = Timeline.Session.Range;
        // Render always exports this segment list as the final cut, no
        // matter which tool is selected.
        var project = creatorHistory.Current;
        var segments = project.EffectiveSegments(TimelineClipId(clipId), range.Start, range.End);
        // Explicit cut pieces are also clamped to the trim range. Without explicit pieces,
        // EffectiveSegments' result is returned unchanged.
        if (!project.Segments.IsEmpty) return ConstrainCreatorSegments(segments, range.Start, range.End);
        return segments;
    }

    private void CreatorTrimChanged()
    {
        ReleaseCreatorPreview();
        RefreshCreatorWorkspace();
    }

    private EvriTor.Core.Media.CreatorEditProject? ProjectForWrite(
        ClipReview review, double duration)
    {
        // A failed read blocks every write, so the unreadable stored edit is never overwritten.
        if (creatorReadFailed)
            throw new InvalidOperationException(
                "The saved clip edit couldn't be opened. It has not been replaced.");
        var project = creatorHistory?.Current;
        // Compare by value rather than identity, so an untouched project
        // doesn't save an empty edit row on every metadata change.
        if (project is null || Equals(project, new EvriTor.Core.Media.CreatorEditProject())) return null;
        if (!project.Segments.IsEmpty)
        {
            // An open-ended trim ends at the clip duration. Pieces 2–10 and 12–20 with a trim of
            // 5–15 become 5–10 and 12–15.
            var end = review.End ?? duration;
            var kept = ConstrainCreatorSegments(project.Segments, review.Start, end)
                .ToImmutableArray();
            if (kept.IsEmpty)
            {
                // A trim that removes every cut piece is not "no selection":
                // exporting the whole window would cut the cut, not the trim.
                throw new InvalidOperationException(
                    "The trim excludes every kept piece. Expand the trim or undo the cut before saving.");
            }
            // The project is replaced only when clamping changed a piece, so an unchanged project
            // stays the same instance.
            if (!kept.SequenceEqual(project.Segments)) project = project with { Segments = kept };
        }
        // Validation runs on the clamped project, and anything it throws reaches the caller before
        // any write happens.
        project.Validate(duration);
        return project;
    }

    private static IReadOnlyList<EditSegment> ConstrainCreatorSegments(
        IReadOnlyList<EditSegment> pieces, double start, double end)
        => pieces
            .Select(segment => segment with
            {
                Start = Math.Max(segment.Start, start),
                End = Math.Min(segment.End, end)
            })
            // A slider endpoint can overlap a piece by less than the model's
            // minimum; keep the valid part or dissolve the tiny remainder.
            .Where(segment => segment.End - segment.Start >= .099999)
            .ToArray();

    /// <summary>Export segments to use for this clip: the clip's saved
    /// cut list when it has one, otherwise — only when something below
    /// actually enabled preprocessing — a plain preview-to-trim span.
    /// An untouched clip exports with no preprocessing at all.</summary>
    private static IReadOnlyList<EditSegment>? ProjectSegmentsForExport(
        CreatorEditProject? project, ClipRecord? clip = null, ClipReview? review = null)
    {
        if (project is not null)
        {
            // Explicit cut pieces win outright.
            if (!project.Segments.IsEmpty) return project.Segments;

            // These checks are what count as enabled preprocessing. Without a clip and a review,
            // the result is null even when one of them is set.
            if (project.Facecam.Enabled
                || !project.Reframe.IsEmpty
                || !project.Texts.IsEmpty
                || !project.Zooms.IsEmpty
                || project.Color != new ColorLook()
                || project.Sound.Volume != 1
                || !project.Sound.Tracks.IsEmpty
                || project.Sound.Music is not null
                || project.Sound.Voiceover is not null)
            {
                if (clip is null || review is null) return null;
                return project.EffectiveSegments(
                    TimelineClipId(clip.Id), review.Start, review.End ?? clip.Duration);
            }
        }
        // Returns null both for a null project and for an untouched one.
        return null;
    }

    /// <summary>Saves the review together with the edit project when one is
    /// loaded, so a review save never drops an unsaved edit; every review
    /// save in the page should funnel through it.</summary>
    private void WriteReviewAndCreatorProject(
        ClipRecord clip, ClipReview review, double duration, CreatorEditProject? project)
    {
        if (creatorHistory is not null)
        {
            // The review and the edit are written by one call. The project, or an empty one when
            // it is null, becomes the history's current state if it differs. savedCreatorProject
            // then matches it, so CreatorDirty turns false.
            window.Clips.SaveReviewAndEdit(clip.Id, review, project, duration);
            var persisted = project ?? new CreatorEditProject();
            if (!Equals(creatorHistory.Current, persisted)) creatorHistory.Apply(persisted);
            savedCreatorProject = creatorHistory.Current;
        }
        else
        {
            window.Clips.SaveReview(clip.Id, review, duration);
        }
        RefreshCreatorWorkspace();
    }

    private void RefreshCreatorWorkspace()
    {
        // Returns before the panel control exists. The inspector and metadata sections refresh
        // even when the panel is then hidden.
        if (CreatorPanel is null) return;
        RefreshEditorInspectorSections();
        RefreshEditorMediaMetadata();
        var history = creatorHistory;
        // With no history, an unloaded trim or a failed read, only the plain trim timeline is
        // shown.
        if (history is null || !trimLoaded || creatorReadFailed)
        {
            CreatorPanel.Visibility = Visibility.Collapsed;
            if (Timeline is not null) Timeline.Visibility = Visibility.Visible;
            CreatorSourceNotice.Visibility = CreatorPreviewControls.Visibility = Visibility.Collapsed;
            return;
        }
        var cuts = CurrentCreatorSegments();
        bool withCuts = creatorTool == CreatorTool.CutAndSpeed;
        bool textTool = creatorTool == CreatorTool.Text;
        // The Trim tool shows the regular trim Timeline. Every other tool hides it and shows the
        // creator preview controls.
        bool showTimeline = creatorTool != CreatorTool.Trim;
        double duration = EvriTor.Core.Media.EditTimeline.Duration(cuts);
        creatorPlayhead = Math.Clamp(creatorPlayhead, 0, duration);
        CreatorPanel.Visibility = Visibility.Visible;
        Timeline.Visibility = showTimeline ? Visibility.Collapsed : Visibility.Visible;
        CreatorPreviewControls.Visibility = showTimeline ? Visibility.Visible : Visibility.Collapsed;
        CreatorSourceNotice.Visibility = showTimeline && !CreatorPreviewActive
            ? Visibility.Visible : Visibility.Collapsed;
        // Render needs a non-Trim tool, an idle page, available media tools and at least one
        // piece.
        CreatorRenderButton.IsEnabled = showTimeline && !Working && window.MediaTools.Available && cuts.Count > 0;
        // Video items run from each piece's output start to that start plus its OutputDuration.
        // Text and zoom items use their own Start and End.
        double[] output = EvriTor.Core.Media.EditTimeline.Starts(cuts);
        List<CreatorWorkspaceItem> items = [];
        if (showTimeline)
        {
            items.AddRange(cuts.Select((piece, index) => new CreatorWorkspaceItem(
                piece.Id, CreatorLane.Video, output[index], output[index] + piece.OutputDuration,
                $"Piece {index + 1}", piece.SafeSpeed, piece.Start, piece.End)));
            items.AddRange(history.Current.Texts.Select(cue => new CreatorWorkspaceItem(
                cue.Id, CreatorLane.Text, cue.Start, cue.End, cue.Text, 1)));
            items.AddRange(history.Current.Zooms.Select(zoom => new CreatorWorkspaceItem(
                zoom.Id, CreatorLane.Zoom, zoom.Start, zoom.End, "Zoom", 1)));
        }
        // A selection whose item is gone from its lane is cleared.
        if (showTimeline && !items.Any(item => item.Id == creatorSelection && item.Lane == creatorSelectedLane))
        {
            creatorSelection = null;
            creatorSelectedLane = null;
        }
        RefreshCreatorInspector();
        // Splitting needs the cut tool, room under MaximumCreatorPieces, and a playhead inside a
        // piece with at least MinimumPiece of source time on each side.
        bool canSplit = withCuts
            && cuts.Count < MaximumCreatorPieces
            && EvriTor.Core.Media.EditTimeline.Locate(cuts, creatorPlayhead) is { } locatedSplit
            && locatedSplit.Source - cuts[locatedSplit.Index].Start >= EvriTor.Core.Media.EditTimeline.MinimumPiece
            && cuts[locatedSplit.Index].End - locatedSplit.Source >= EvriTor.Core.Media.EditTimeline.MinimumPiece;
        // The cut tool allows split, delete and speed. The text tool allows delete and adding text
        // or zoom, and other tools allow none.
        CreatorCapabilities capabilities = withCuts
            ? CreatorCapabilities.Split | CreatorCapabilities.Delete | CreatorCapabilities.Speed
            : textTool
                ? CreatorCapabilities.Delete | CreatorCapabilities.AddText | CreatorCapabilities.AddZoom
                : 0;
        // Delete is offered for a selected text or zoom item, or with the cut tool only while more
        // than one piece remains.
        CreatorPanel.Apply(new CreatorWorkspaceState(
            creatorTool,
            [CreatorTool.Trim, CreatorTool.CutAndSpeed, CreatorTool.Text, CreatorTool.Captions,
             CreatorTool.Look, CreatorTool.Sound, CreatorTool.Layout],
            items, showTimeline ? duration : 0, creatorPlayhead, creatorSelection, creatorSelectedLane, canSplit,
            creatorSelectedLane is CreatorLane.Text or CreatorLane.Zoom || withCuts && cuts.Count > 1,
            showTimeline && history.CanUndo,
            showTimeline && history.CanRedo, showTimeline && HasUnsavedTrim, false, Working, capabilities));
    }

    private void OnCreatorSourcePosition(double source)
    {
        // Source positions are ignored in Trim, during a preview, or when not finite. A position
        // that maps to no output time leaves the playhead where it is.
        if (creatorTool == CreatorTool.Trim || CreatorPreviewActive || !double.IsFinite(source)) return;
        if (EvriTor.Core.Media.EditTimeline.OutputTime(CurrentCreatorSegments(), source) is not { } output) return;
        creatorPlayhead = output;
        RefreshCreatorWorkspace();
    }

    private void SeekCreator(double output)
    {
        var cuts = CurrentCreatorSegments();
        // A non-finite target becomes 0, and the value is clamped to the cut duration.
        creatorPlayhead = Math.Clamp(double.IsFinite(output) ? output : 0, 0, EvriTor.Core.Media.EditTimeline.Duration(cuts));
        // A running preview is seeked in output time, once its duration is known. Otherwise the
        // output time is mapped back to a source time for the main viewer.
        if (creatorPreviewPlayer is { } active)
        {
            active.Pause();
            if (active.PlaybackSession.NaturalDuration > TimeSpan.Zero)
                active.PlaybackSession.Position = TimeSpan.FromSeconds(creatorPlayhead);
        }
        else if (EvriTor.Core.Media.EditTimeline.Locate(cuts, creatorPlayhead) is { } located)
        {
            viewer.PauseForGesture();
            viewer.SeekTo(located.Source);
        }
        RefreshCreatorWorkspace();
    }
}
