/*
 * Routes creator workspace commands and inspector edits for the selected clip into an undoable
 * project history. OnCreatorCommand handles tool, selection and seek changes, and builds new
 * segment lists that are applied as a single history step. Overlay edits go through
 * CommitCreatorOverlay, which validates against the clip duration before applying. The layout,
 * look and overlay inspectors are each created once, wired to handlers, and refreshed from
 * history.Current on each refresh. Project changes release the creator preview player first, and
 * action following runs asynchronously through a cancellation source published in
 * editCancellation.
 */
using System.Collections.Immutable;
using EvriTor.Core.Clips;
using EvriTor.Core.Media;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace EvriTor.App.Views;

public sealed partial class LibraryPage : Page, ITrimDraftPage
{
    /// <summary>
    /// Commands are ignored unless a history exists, the trim is loaded, no work is running and the
    /// selected clip is the one the workspace holds. Segment-changing cases only set next. Seek,
    /// overlay delete, Save, AddText and AddZoom return early and skip the shared apply and refresh
    /// at the end.
    /// </summary>
    private void OnCreatorCommand(CreatorWorkspaceCommand command)
    {
        var history = creatorHistory;
        if (history is null || !trimLoaded || Working || Selected?.Id != creatorClipId) return;
        var current = CurrentCreatorSegments();
        var project = history.Current;
        IReadOnlyList<EditSegment>? next = null;
        switch (command.Kind)
        {
            // SelectTool with any other tool, or with no tool, matches no case and only refreshes
            // the workspace.
            case CreatorCommandKind.SelectTool when command.Tool is CreatorTool.Text
                or CreatorTool.CutAndSpeed
                or CreatorTool.Layout
                or CreatorTool.Look
                or CreatorTool.Captions
                or CreatorTool.Sound
                or CreatorTool.Trim:
                creatorTool = command.Tool.Value;
                // Every tool except Look drops the preview player.
                if (creatorTool != CreatorTool.Look) ReleaseCreatorPreview();
                if (creatorTool == CreatorTool.Sound) _ = ProbeCreatorSoundAsync();
                if (creatorTool == CreatorTool.Captions) CaptionsSection.IsExpanded = true;
                DetailViewport.ChangeView(null, 0, null, true);
                // Entering CutAndSpeed syncs the creator playhead to the current playback
                // position, or to 0 when there is no player.
                if (creatorTool == CreatorTool.CutAndSpeed) OnCreatorSourcePosition(player?.PlaybackSession.Position.TotalSeconds ?? 0);
                break;
            case CreatorCommandKind.SelectItem when command.ItemId is { } item:
                creatorSelection = item;
                creatorSelectedLane = command.Lane;
                // Overlay lanes switch to the Text tool because RefreshCreatorInspector shows the
                // overlay inspector, which serves both text and zoom cues, only for that tool.
                if (command.Lane is CreatorLane.Text or CreatorLane.Zoom) creatorTool = CreatorTool.Text;
                break;
            case CreatorCommandKind.Seek when command.Value is { } time:
                SeekCreator(time);
                return;
            case CreatorCommandKind.Split:
                // Splitting needs the CutAndSpeed tool and fewer pieces than MaximumCreatorPieces.
                // The split time is the command value, falling back to the playhead, and a null
                // result from Split means no change.
                if (creatorTool == CreatorTool.CutAndSpeed && current.Count < MaximumCreatorPieces &&
                    EditTimeline.Split(current, command.Value ?? creatorPlayhead) is { } split)
                {
                    next = split;
                    // After the split, the piece Locate reports at the split time becomes the
                    // selection on the Video lane.
                    if (EditTimeline.Locate(split, command.Value ?? creatorPlayhead) is { } located)
                    {
                        creatorSelection = split[located.Index].Id;
                        creatorSelectedLane = CreatorLane.Video;
                    }
                }
                break;
            // Text and Zoom deletes go to the overlay path. A delete on any other lane, or with no
            // lane, falls to the next case and removes a timeline segment.
            case CreatorCommandKind.Delete when command.ItemId is { } id && command.Lane is CreatorLane.Text or CreatorLane.Zoom:
                DeleteCreatorOverlay(id, command.Lane.Value);
                return;
            case CreatorCommandKind.Delete when command.ItemId is { } id:
                // A null result from Remove leaves the segments and the selection as they were.
                if (EditTimeline.Remove(current, id) is { } removed)
                {
                    next = removed;
                    creatorSelection = null;
                    creatorSelectedLane = null;
                }
                break;
            case CreatorCommandKind.SetSpeed when command.ItemId is { } id && command.Value is { } speed:
                var resized = EditTimeline.SetSpeed(current, id, speed);
                // Only a speed change that alters the segments produces a history step.
                if (!resized.SequenceEqual(
                        current)) next = resized;
                break;
            case CreatorCommandKind.Undo:
                // The preview is released only when an undo will actually happen. Undo is still
                // called either way.
                if (history.CanUndo) ReleaseCreatorPreview();
                history.Undo();
                break;
            case CreatorCommandKind.Redo:
                if (history.CanRedo) ReleaseCreatorPreview();
                history.Redo();
                break;
            case CreatorCommandKind.Save:
                OnSaveReview(this, new());
                return;
            case CreatorCommandKind.AddText or CreatorCommandKind.AddZoom:
                AddCreatorOverlay(command.Kind == CreatorCommandKind.AddText, command.Value ?? creatorPlayhead);
                return;
        }
        // The new segments are copied into the project captured before the switch, producing one
        // history step.
        if (next is not null)
        {
            ReleaseCreatorPreview();
            history.Apply(project with {Segments = [.. next]});
        }
        RefreshCreatorWorkspace();
    }

    /// <summary>
    /// Look, Sound and Text each have their own inspector refresh. Any other tool except Layout, or
    /// a missing history, clears the inspector.
    /// </summary>
    private void RefreshCreatorInspector()
    {
        if (creatorTool == CreatorTool.Look && creatorHistory is not null)
        {
            RefreshCreatorLookInspector();
            return;
        }
        if (creatorTool == CreatorTool.Sound && creatorHistory is not null)
        {
            RefreshCreatorSoundInspector();
            return;
        }
        if (creatorTool == CreatorTool.Text && creatorHistory is not null)
        {
            RefreshCreatorOverlayInspector();
            return;
        }
        if (creatorTool != CreatorTool.Layout || creatorHistory is null)
        {
            CreatorPanel.SetInspector(null);
            return;
        }
        // Handlers are subscribed only when the inspector is first created, so later refreshes
        // just push new state.
        if (creatorLayoutInspector is null)
        {
            creatorLayoutInspector = new();
            creatorLayoutInspector.FacecamChanged += ApplyCreatorFacecam;
            creatorLayoutInspector.FollowRequested += () => FollowCreatorActionAsync();
            creatorLayoutInspector.CancelFollowRequested += () =>
            {
                // Cancel only touches editCancellation while a follow is running.
                if (creatorFollowing) editCancellation?.Cancel();
            };
            creatorLayoutInspector.ClearFollowRequested += ClearCreatorFollow;
        }
        var portrait = SelectedAspect == OutputAspectRatio.Portrait;
        var project = creatorHistory.Current;
        CreatorPanel.SetInspector(creatorLayoutInspector);
        // A stored creatorFollowStatus wins. The fallback hint appears only when following is
        // impossible and the project has no reframe keys.
        creatorLayoutInspector.Apply(new(
            project.Facecam,
            portrait,
            !Working,
            !Working && CanFollowCreatorAction(project),
            creatorFollowing,
            project.Reframe.Length > 0,
            !CreatorPreviewActive,
            creatorFollowStatus ?? (CanFollowCreatorAction(project) || !project.Reframe.IsEmpty
                ? null
                : "To follow the action, choose Portrait or Square and Crop to fill, or use the portrait facecam layout."),
            creatorClipId));
    }

    /// <summary>
    /// Following needs an existing file and available media tools. It also needs either Portrait or
    /// Square with an export crop set, or Portrait with the facecam enabled. For example, Square
    /// with no crop returns false.
    /// </summary>
    private bool CanFollowCreatorAction(CreatorEditProject project)
    {
        var path = Selected?.FilePath;
        var mediaAvailable = path is not null && File.Exists(path) && window.MediaTools.Available;
        return mediaAvailable && (SelectedAspect is
            OutputAspectRatio.Portrait or OutputAspectRatio.Square &&
            viewer.ExportCrop is not null ||
            SelectedAspect == OutputAspectRatio.Portrait && project.Facecam.Enabled);
    }

    private void ApplyCreatorFacecam(FacecamLayout layout)
    {
        // Facecam changes apply only in Portrait and only when the layout differs from the current
        // one.
        if (Working || SelectedAspect != OutputAspectRatio.Portrait || creatorHistory is not { } history ||
            layout == history.Current.Facecam) return;
        ReleaseCreatorPreview();
        history.Apply(history.Current with {Facecam = layout});
        creatorFollowStatus = "Camera layout updated. Preview the edited clip to check its framing.";
        RefreshCreatorWorkspace();
    }

    private void ClearCreatorFollow()
    {
        // This clears only the reframe keys. The viewer's static crop is not touched here.
        if (Working || creatorHistory is not { } history || history.Current.Reframe.IsEmpty) return;
        ReleaseCreatorPreview();
        history.Apply(history.Current with {Reframe = []});
        creatorFollowStatus = "Action following removed. The static crop is unchanged.";
        RefreshCreatorWorkspace();
    }

    /// <summary>
    /// Runs AutoReframe over the kept segments and, if it finds key frames, stores them as the
    /// project's Reframe in one history step. Every outcome writes creatorFollowStatus.
    /// </summary>
    private async Task FollowCreatorActionAsync()
    {
        if (Working || creatorHistory is not { } history || !CanFollowCreatorAction(history.Current) ||
            Selected is not { FilePath: { } path } clip) return;
        var current = CurrentCreatorSegments();
        if (current.Count == 0) return;
        var aspect = SelectedAspect;
        using var cancellation = new CancellationTokenSource();
        // Publishing the source lets CancelFollowRequested cancel this analysis. The finally block
        // clears it again.
        editCancellation = cancellation;
        captionActivity = false;
        creatorFollowing = true;
        creatorFollowStatus = "Looking for action in the kept pieces…";
        UpdateEditing();
        try
        {
            var keys = await new AutoReframe(window.MediaTools.Ffmpeg, window.MediaTools.Ffprobe)
                .AnalyzeAsync(path, current, aspect, cancellation.Token, null, history.Current.Facecam);
            cancellation.Token.ThrowIfCancellationRequested();
            // The result is dropped if the page was hidden, the selection changed, or the history
            // was replaced while awaiting.
            if (!visible || Selected?.Id != clip.Id || !ReferenceEquals(history, creatorHistory)) return;
            if (keys.IsEmpty)
            {
                creatorFollowStatus = "No clear action found. The previous framing is unchanged.";
                return;
            }
            var next = history.Current with {Reframe = [.. keys]};
            // If Validate throws, the general catch below reports the error and leaves the history
            // unchanged.
            next.Validate(clip.Duration);
            ReleaseCreatorPreview();
            history.Apply(next);
            creatorFollowStatus = "Action-following crop added. Create an edited preview to check it.";
        }
        catch (OperationCanceledException)
        {
            creatorFollowStatus = "Action analysis cancelled. The previous framing is unchanged.";
        }
        catch (Exception error)
        {
            creatorFollowStatus = "Couldn't analyze the video. The previous framing is unchanged.";
            // The error dialog appears only while the page is visible, but the status message is
            // always set.
            if (visible) ShowError(error.Message);
        }
        finally
        {
            creatorFollowing = false;
            editCancellation = null;
            if (visible) UpdateEditing();
        }
    }

    private void RefreshCreatorLookInspector()
    {
        if (creatorHistory is not { } history) return;
        if (creatorLookInspector is null)
        {
            creatorLookInspector = new();
            creatorLookInspector.LookChanged += color =>
            {
                // Apply returns whether the history changed, and the preview is released only in
                // that case. A Validate ArgumentException is shown and nothing is applied.
                if (Working || creatorHistory is not { } history || Selected is not { } selected) return;
                try
                {
                    var next = history.Current with {Color = color};
                    next.Validate(selected.Duration);
                    if (history.Apply(next)) ReleaseCreatorPreview();
                    RefreshCreatorWorkspace();
                }
                catch (ArgumentException error)
                {
                    ShowError(error.Message);
                }
            };
        }
        CreatorPanel.SetInspector(creatorLookInspector);
        creatorLookInspector.Apply(new(history.Current.Color, !Working,
            Enum.GetValues<LookFilter>(), !CreatorPreviewActive, creatorClipId, null,
            CreatorLookControls.All));
    }

    private void RefreshCreatorOverlayInspector()
    {
        if (creatorHistory is not { } history) return;
        if (creatorOverlayInspector is null)
        {
            creatorOverlayInspector = new();
            creatorOverlayInspector.TextChanged += ApplyCreatorText;
            creatorOverlayInspector.ZoomChanged += ApplyCreatorZoom;
        }
        // Overlay times are measured on the edited timeline, so the inspector gets the total
        // duration of the current segments.
        var duration = EditTimeline.Duration(CurrentCreatorSegments());
        var project = history.Current;
        // The text cue goes to the inspector only when the Text lane is selected, and the zoom cue
        // only for the Zoom lane; otherwise each is null.
        var text = creatorSelectedLane == CreatorLane.Text
            ? project.Texts.FirstOrDefault(cue => cue.Id == creatorSelection)
            : null;
        var zoom = creatorSelectedLane == CreatorLane.Zoom
            ? project.Zooms.FirstOrDefault(cue => cue.Id == creatorSelection)
            : null;
        CreatorPanel.SetInspector(creatorOverlayInspector);
        creatorOverlayInspector.Apply(new(duration, text, zoom, !Working, Enum.GetValues<TextStyle>(),
            Enum.GetValues<TextMotion>(), Enum.GetValues<TextColor>(), creatorClipId));
    }

    /// <summary>
    /// Adds a 2-second text or 1-second zoom cue starting near the requested time. Durations under
    /// 0.1 s or non-finite values do nothing.
    /// </summary>
    private void AddCreatorOverlay(bool text, double requestedTime)
    {
        if (Working || creatorHistory is not { } history) return;
        var duration = EditTimeline.Duration(CurrentCreatorSegments());
        if (!double.IsFinite(duration) || duration < 0.1 || !double.IsFinite(requestedTime)) return;
        // For example, with duration 10 and requested 12, start clamps to 9.9 and a text end is
        // min(10, 11.9) = 10.
        var start = Math.Clamp(requestedTime, 0, Math.Max(0, duration - 0.1));
        var end = Math.Min(duration, start + (text ? 2 : 1));
        var project = history.Current;
        // Each lane holds at most 256 cues. At the cap the add is silently skipped.
        if (text && project.Texts.Length < 256)
        {
            var cue = new TextOverlay("Your text", start, end);
            CommitCreatorOverlay(project with {Texts = project.Texts.Add(cue)}, cue.Id, CreatorLane.Text);
        }
        else if (!text && project.Zooms.Length < 256)
        {
            var cue = new ZoomPunch(start, end, 1.5, 0.5, 0.5);
            CommitCreatorOverlay(project with {Zooms = project.Zooms.Add(cue)}, cue.Id, CreatorLane.Zoom);
        }
    }

    private void ApplyCreatorText(TextOverlay value)
    {
        // Inspector edits for a cue that no longer exists are ignored.
        if (creatorHistory is not { } history || !history.Current.Texts.Any(cue => cue.Id == value.Id)) return;
        // The matching cue is replaced in place, so cue order is kept.
        CommitCreatorOverlay(history.Current with
        {
            Texts = [.. history.Current.Texts.Select(cue => cue.Id == value.Id ? value : cue)],
        }, value.Id, CreatorLane.Text);
    }

    private void ApplyCreatorZoom(ZoomPunch value)
    {
        if (creatorHistory is not { } history || !history.Current.Zooms.Any(cue => cue.Id == value.Id)) return;
        CommitCreatorOverlay(history.Current with
        {
            Zooms = [.. history.Current.Zooms.Select(cue => cue.Id == value.Id ? value : cue)],
        }, value.Id, CreatorLane.Zoom);
    }

    private void DeleteCreatorOverlay(Guid id, CreatorLane lane)
    {
        if (creatorHistory is not { } history) return;
        var project = history.Current;
        // An unknown id leaves the list unchanged, but it still commits and clears the selection.
        project = lane == CreatorLane.Text
            ? project with {Texts = [.. project.Texts.Where(cue => cue.Id != id)]}
            : project with {Zooms = [.. project.Zooms.Where(cue => cue.Id != id)]};
        CommitCreatorOverlay(project, null, null);
    }

    /// <summary>
    /// Validation runs against the source clip duration. On failure an error is shown and neither
    /// the history nor the selection changes.
    /// </summary>
    private void CommitCreatorOverlay(CreatorEditProject project, Guid? selected, CreatorLane? lane)
    {
        if (Working || creatorHistory is not { } history || Selected is not { } clip) return;
        try
        {
            project.Validate(clip.Duration);
        }
        catch (ArgumentException error)
        {
            ShowError(error.Message);
            return;
        }
        if (history.Apply(project)) ReleaseCreatorPreview();
        // The selection is updated even when Apply reports no change.
        creatorSelection = selected;
        creatorSelectedLane = lane;
        RefreshCreatorWorkspace();
    }

    /// <summary>
    /// True while a creator preview player exists. Inspectors receive its negation as an enabled
    /// flag.
    /// </summary>
    private bool CreatorPreviewActive => creatorPreviewPlayer is not null;
}
